/*
 * Forces each of four named selectable items in the paired XAML into the checked state when it is
 * clicked, after InitializeComponent creates them.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
	/// <summary>
	/// Interaction logic for BatterySideBarView.xaml
	/// </summary>
	public partial class BatterySideBarView : UserControl
	{
		public BatterySideBarView()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Setting IsChecked after the click keeps the item checked even if the click would
		/// otherwise have cleared it, so clicking the current item again leaves it selected.
		/// </summary>
		private void BatteryPackStatus_Click(object sender, RoutedEventArgs e)
		{
			BatteryPackStatus.IsChecked = true;
		}

		private void BatteryPackID_Click(object sender, RoutedEventArgs e)
		{
			BatteryPackID.IsChecked = true;
		}

		private void BatteryUsageData_Click(object sender, RoutedEventArgs e)
		{
			BatteryUsageData.IsChecked = true;
		}

		private void BatteryCycleLoggedData_Click(object sender, RoutedEventArgs e)
		{
			BatteryCycleLoggedData.IsChecked = true;
		}
	}
}

/*
 * Builds a user control that is made only from its paired XAML markup, loaded by the
 * InitializeComponent call in the constructor.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
	/// <summary>
	/// Interaction logic for BatteryUsageDataView.xaml
	/// </summary>
	public partial class BatteryUsageDataView : UserControl
	{
		public BatteryUsageDataView()
		{
			InitializeComponent();
		}
	}
}

/*
 * Provides a user control that is built solely by loading its paired XAML markup in the
 * constructor through InitializeComponent.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
	/// <summary>
	/// Interaction logic for BatteryPackIDView.xaml
	/// </summary>
	public partial class BatteryPackIDView : UserControl
	{
		public BatteryPackIDView()
		{
			InitializeComponent();
		}
	}
}

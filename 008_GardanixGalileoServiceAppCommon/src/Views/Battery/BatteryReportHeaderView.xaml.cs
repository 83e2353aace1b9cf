/*
 * Creates a user control whose constructor does nothing beyond calling InitializeComponent, so
 * everything it shows comes from the paired XAML markup.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery

{
	/// <summary>
	/// Interaction logic for BatteryReportHeaderView.xaml
	/// </summary>
	public partial class BatteryReportHeaderView : UserControl
	{
		public BatteryReportHeaderView()
		{
			InitializeComponent();
		}
	}
}

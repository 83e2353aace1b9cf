using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
	/// <summary>
	/// Interaction logic for BatteryView.xaml
	/// </summary>
	public partial class BatteryView : UserControl
	{
		/// <summary>
		/// Named elements must exist before Caliburn.Micro binds ContentView and the waiting
		/// indicator.
		/// </summary>
		public BatteryView()
		{
			InitializeComponent();
		}
	}
}

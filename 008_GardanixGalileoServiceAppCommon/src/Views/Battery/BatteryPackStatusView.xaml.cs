/*
 * A WPF user control whose content comes only from its XAML, not from code here.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
    /// <summary>
    /// Interaction logic for BatteryPackStatusView.xaml
    /// </summary>
    public partial class BatteryPackStatusView : UserControl
    {
        public BatteryPackStatusView()
        {
            // Builds the control's elements from its markup, so it must run before they are used.
            InitializeComponent();
        }
    }
}

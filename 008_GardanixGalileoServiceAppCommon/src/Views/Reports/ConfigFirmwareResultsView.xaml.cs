/*
 * A WPF user control with no behaviour in code; its constructor only loads the XAML markup through
 * InitializeComponent, nothing more.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for ConfigFirmwareResultsView.xaml
    /// </summary>
    public partial class ConfigFirmwareResultsView : UserControl
    {
        public ConfigFirmwareResultsView()
        {
            InitializeComponent();
        }
    }
}

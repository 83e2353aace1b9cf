/*
 * A WPF user control that holds no code behaviour; what it shows comes from its XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationSidebarView.xaml
    /// </summary>
    public partial class ConfigurationSidebarView : UserControl
    {
        public ConfigurationSidebarView()
        {
            // Creates the control's elements from its markup; without this call it stays empty.
            InitializeComponent();
        }
    }
}

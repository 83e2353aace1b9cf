/*
 * A WPF user control whose content is declared only in XAML, with no logic here.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigurationHeaderView.xaml
    /// </summary>
    public partial class ConfigurationHeaderView : UserControl
    {
        public ConfigurationHeaderView()
        {
            // Builds the XAML's elements; named ones are null until this call has run.
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control with an empty code-behind; its XAML describes its contents.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigOptionsGridView.xaml
    /// </summary>
    public partial class ConfigOptionsGridView : UserControl
    {
        public ConfigOptionsGridView()
        {
            // Loads the markup into this instance; skipping it leaves the control blank.
            InitializeComponent();
        }
    }
}

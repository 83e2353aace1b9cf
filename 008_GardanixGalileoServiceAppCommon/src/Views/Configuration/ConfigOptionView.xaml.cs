/*
 * A WPF user control adding no behaviour in code; its look comes from its XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for ConfigOptionView.xaml
    /// </summary>
    public partial class ConfigOptionView : UserControl
    {
        public ConfigOptionView()
        {
            // Creates the elements declared in the XAML so the control has content.
            InitializeComponent();
        }
    }
}

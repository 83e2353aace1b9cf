/*
 * A WPF user control with no logic in code; its XAML sets what it shows.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for AttributesView.xaml
    /// </summary>
    public partial class AttributesView : UserControl
    {
        public AttributesView()
        {
            // Builds the elements from the markup; without it nothing is displayed.
            InitializeComponent();
        }
    }
}

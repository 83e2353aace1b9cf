using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing
{
    /// <summary>
    /// Interaction logic for GaugeView.xaml
    /// </summary>
    public partial class GaugeView : UserControl
    {
        public GaugeView()
        {
            // Loads the XAML layout; this view has no further code-behind logic.
            InitializeComponent();
        }
    }
}

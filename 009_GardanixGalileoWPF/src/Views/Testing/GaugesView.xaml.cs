using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing
{
    /// <summary>
    /// Interaction logic for GaugesView.xaml
    /// </summary>
    public partial class GaugesView : UserControl
    {
        public GaugesView()
        {
            // Loads the XAML layout; this view has no further code-behind logic.
            InitializeComponent();
        }
    }
}

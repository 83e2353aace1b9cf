/*
 * Code-behind for a WPF user control whose layout comes from its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing
{
    /// <summary>
    /// Interaction logic for CompositeGaugeView.xaml
    /// </summary>
    public partial class CompositeGaugeView : UserControl
    {
        public CompositeGaugeView()
        {
            // Loads the compiled XAML; without this call the control renders empty.
            InitializeComponent();
        }
    }
}

/*
 * Code-behind for a WPF user control whose layout and bindings live in its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing.TestSequence
{
    /// <summary>
    /// Interaction logic for SummaryView.xaml
    /// </summary>
    public partial class SummaryView : UserControl
    {
        public SummaryView()
        {
            // Loads the compiled XAML so named elements and bindings exist before use.
            InitializeComponent();
        }
    }
}

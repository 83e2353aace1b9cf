/*
 * A WPF user control with no logic in code; its constructor only builds the XAML markup's content
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for VisualBuildSheetView.xaml
    /// </summary>
    public partial class VisualBuildSheetView : UserControl
    {
        public VisualBuildSheetView()
        {
            InitializeComponent();
        }
    }
}

/*
 * WPF user control code-behind; its visible content is defined in the matching XAML markup.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware {
    /// <summary>
    /// Interaction logic for FirmwareSelectionView.xaml
    /// </summary>
    public partial class FirmwareSelectionView : UserControl {
        public FirmwareSelectionView() {
            // Builds the XAML-defined elements, so they exist before anything uses them.
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control with no handlers in code; its constructor just calls InitializeComponent to
 * build the XAML content.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.FirmwarePackager
{
    /// <summary>
    /// Interaction logic for FirmwareFileView.xaml
    /// </summary>
    public partial class FirmwareFileView : UserControl
    {
        public FirmwareFileView()
        {
            InitializeComponent();
        }
    }
}

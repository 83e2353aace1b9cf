/*
 * A WPF user control with no handlers in code; the constructor just builds its XAML content
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateItemView.xaml
    /// </summary>
    public partial class FirmwareUpdateItemView : UserControl
    {
        public FirmwareUpdateItemView()
        {
            InitializeComponent();
        }
    }
}

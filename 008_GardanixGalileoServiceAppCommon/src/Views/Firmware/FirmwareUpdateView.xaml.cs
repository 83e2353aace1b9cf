/*
 * Code-behind of a WPF user control; its only work is the constructor's InitializeComponent call,
 * which loads the XAML markup.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware
{
    /// <summary>
    /// Interaction logic for FirmwareUpdateView.xaml
    /// </summary>
    public partial class FirmwareUpdateView : UserControl
    {
        public FirmwareUpdateView()
        {
            InitializeComponent();
        }
    }
}

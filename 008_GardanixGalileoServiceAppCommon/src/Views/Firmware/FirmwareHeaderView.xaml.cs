/*
 * A WPF user control whose code-behind holds just a constructor, which builds the XAML-defined
 * tree through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware
{
    /// <summary>
    /// Interaction logic for FirmwareHeaderView.xaml
    /// </summary>
    public partial class FirmwareHeaderView : UserControl
    {
        public FirmwareHeaderView()
        {
            InitializeComponent();
        }
    }
}

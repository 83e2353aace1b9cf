/*
 * Code-behind of a WPF user control; the constructor only loads the paired XAML markup through
 * InitializeComponent, nothing else.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.FirmwarePackager
{
    /// <summary>
    /// Interaction logic for PackageTargetView.xaml
    /// </summary>
    public partial class PackageTargetView : UserControl
    {
        public PackageTargetView()
        {
            InitializeComponent();
        }
    }
}

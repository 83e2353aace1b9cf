/*
 * Code-behind of a WPF user control: the constructor only loads its XAML content by calling
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.FirmwarePackager
{
    /// <summary>
    /// Interaction logic for PackagerView.xaml
    /// </summary>
    public partial class PackagerView : UserControl
    {
        public PackagerView()
        {
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control whose code holds just a constructor that builds the XAML-defined tree through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.FirmwarePackager
{
    /// <summary>
    /// Interaction logic for PackagerHeaderView.xaml
    /// </summary>
    public partial class PackagerHeaderView : UserControl
    {
        public PackagerHeaderView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.IDrive
{
    /// <summary>
    /// Interaction logic for IDriveView.xaml
    /// </summary>
    public partial class IDriveView : UserControl
    {
        public IDriveView()
        {
            InitializeComponent();
        }
    }
}

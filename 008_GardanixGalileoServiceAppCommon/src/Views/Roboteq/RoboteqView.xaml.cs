using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Roboteq
{
    /// <summary>
    /// Interaction logic for RoboteqView.xaml
    /// </summary>
    public partial class RoboteqView : UserControl
    {
        public RoboteqView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Device
{
    /// <summary>
    /// Interaction logic for UtilityView.xaml
    /// </summary>
    public partial class UtilityView : UserControl
    {
        public UtilityView()
        {
            InitializeComponent();
        }
    }
}

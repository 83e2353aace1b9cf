using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware
{
    /// <summary>
    /// Interaction logic for ModuleView.xaml
    /// </summary>
    public partial class ModuleView : UserControl
    {
        public ModuleView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of a WPF user control; its constructor only loads the paired XAML markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for MachineConfigView.xaml
    /// </summary>
    public partial class MachineConfigView : UserControl
    {
        public MachineConfigView()
        {
            InitializeComponent();
        }
    }
}

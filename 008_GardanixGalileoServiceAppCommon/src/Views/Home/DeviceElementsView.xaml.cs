/*
 * A WPF user control with no logic in code; its constructor only loads the XAML markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Home
{
    /// <summary>
    /// Interaction logic for DeviceElementsView.xaml
    /// </summary>
    public partial class DeviceElementsView : UserControl
    {
        public DeviceElementsView()
        {
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control with no handlers in code; the constructor only loads its XAML markup via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.SystemLog
{
    /// <summary>
    /// Interaction logic for SystemLogView.xaml
    /// </summary>
    public partial class SystemLogView : UserControl
    {
        public SystemLogView()
        {
            InitializeComponent();
        }
    }
}

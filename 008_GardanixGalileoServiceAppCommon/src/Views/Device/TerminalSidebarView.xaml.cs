/*
 * A WPF user control with no handlers in code; its constructor only calls InitializeComponent to
 * load the XAML markup.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Device
{
    /// <summary>
    /// Interaction logic for TerminalSidebarView.xaml
    /// </summary>
    public partial class TerminalSidebarView : UserControl
    {
        public TerminalSidebarView()
        {
            InitializeComponent();
        }
    }
}

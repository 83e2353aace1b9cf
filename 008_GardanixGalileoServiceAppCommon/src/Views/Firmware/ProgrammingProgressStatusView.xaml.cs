/*
 * A WPF user control with no behaviour in code; the constructor only builds the content from its
 * XAML through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware
{
    /// <summary>
    /// Interaction logic for ProgrammingProgressStatusView.xaml
    /// </summary>
    public partial class ProgrammingProgressStatusView : UserControl
    {
        public ProgrammingProgressStatusView()
        {
            InitializeComponent();
        }
    }
}

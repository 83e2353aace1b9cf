using Caliburn.Micro;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Device;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Device
{
    /// <summary>
    /// Interaction logic for TerminalView.xaml
    /// </summary>
    public partial class TerminalView : UserControl
    {
        public TerminalView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Keys typed on the command line go to the view model, which sends the command on Enter.
        /// </summary>
        void TerminalCommand_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            ((TerminalViewModel)DataContext).TerminalKeyPress(new ActionExecutionContext { Source = TerminalCommand, EventArgs = e });
        }
    }
}

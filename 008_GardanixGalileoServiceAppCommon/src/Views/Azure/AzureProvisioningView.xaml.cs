/*
 * When the application's main window starts closing, the provisioning view stops its repeated
 * status checks.
 */
using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Azure
{
    public partial class AzureProvisioningView
    {
        public AzureProvisioningView()
        {
            InitializeComponent();

            System.Windows.Application.Current.MainWindow.Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object send, CancelEventArgs e)
        {
            // Raising the button's Click routed event runs its Click handlers as if the user had
            // clicked it.
            StopRetryingToCheckStatus.RaiseEvent(
                new System.Windows.RoutedEventArgs(ButtonBase.ClickEvent));
        }
    }
}

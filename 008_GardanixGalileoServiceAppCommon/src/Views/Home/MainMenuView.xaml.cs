using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Home
{
    /// <summary>
    /// Interaction logic for MainMenuView.xaml
    /// </summary>
    public partial class MainMenuView : UserControl
    {
        public MainMenuView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// A menu button passes its own item to the view model, which publishes the item's content.
        /// </summary>
        void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            ((MainMenuViewModel)DataContext).MenuClick((MainMenuItem)((FrameworkElement)sender).DataContext);
        }
    }
}

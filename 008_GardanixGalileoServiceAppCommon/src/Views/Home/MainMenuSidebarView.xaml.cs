/*
 * Code-behind of a WPF user control whose constructor just builds the XAML-defined content by
 * calling InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Home
{
    /// <summary>
    /// Interaction logic for MainMenuSidebarView.xaml
    /// </summary>
    public partial class MainMenuSidebarView : UserControl
    {
        public MainMenuSidebarView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of a WPF user control whose constructor only loads the XAML content by calling
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for ErrorPopupView.xaml
    /// </summary>
    public partial class ErrorPopupView : UserControl
    {
        public ErrorPopupView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of a WPF user control; its constructor only calls InitializeComponent to build the
 * XAML content.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.NewBoardWizard
{
    /// <summary>
    /// Interaction logic for CompleteView.xaml
    /// </summary>
    public partial class CompleteView : UserControl
    {
        public CompleteView()
        {
            InitializeComponent();
        }
    }
}

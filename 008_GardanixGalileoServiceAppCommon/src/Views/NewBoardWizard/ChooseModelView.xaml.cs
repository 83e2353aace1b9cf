/*
 * A WPF user control with no handlers in code; the constructor only loads its XAML markup via
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.NewBoardWizard
{
    /// <summary>
    /// Interaction logic for ChooseModelView.xaml
    /// </summary>
    public partial class ChooseModelView : UserControl
    {
        public ChooseModelView()
        {
            InitializeComponent();
        }
    }
}

/*
 * Code-behind of a WPF user control: the constructor only builds the paired XAML content by
 * calling InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.NewBoardWizard
{
    /// <summary>
    /// Interaction logic for NewBoardWizardView.xaml
    /// </summary>
    public partial class NewBoardWizardView : UserControl
    {
        public NewBoardWizardView()
        {
            InitializeComponent();
        }
    }
}

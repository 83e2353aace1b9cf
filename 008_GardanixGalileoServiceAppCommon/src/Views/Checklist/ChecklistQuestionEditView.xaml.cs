/*
 * A WPF user control carrying no logic in code; everything it shows is described in XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionEditView.xaml
    /// </summary>
    public partial class ChecklistQuestionEditView : UserControl
    {
        public ChecklistQuestionEditView()
        {
            // Loads the XAML; leaving this out would give a control with nothing inside it.
            InitializeComponent();
        }
    }
}

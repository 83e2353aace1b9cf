/*
 * A WPF user control whose code-behind adds nothing beyond construction; what it displays and
 * binds is declared in its XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionLocationAssignmentView.xaml
    /// </summary>
    public partial class ChecklistQuestionLocationAssignmentView : UserControl
    {
        public ChecklistQuestionLocationAssignmentView()
        {
            // Creates the controls declared in the XAML; without it the control renders empty.
            InitializeComponent();
        }
    }
}

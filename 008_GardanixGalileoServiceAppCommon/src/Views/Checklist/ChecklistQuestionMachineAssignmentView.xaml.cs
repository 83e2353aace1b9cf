/*
 * A WPF user control holding no logic of its own; its layout and any bindings are defined in XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionMachineAssignmentView.xaml
    /// </summary>
    public partial class ChecklistQuestionMachineAssignmentView : UserControl
    {
        public ChecklistQuestionMachineAssignmentView()
        {
            // Builds the elements from the XAML markup, which must happen before any of them is
            // reached.
            InitializeComponent();
        }
    }
}

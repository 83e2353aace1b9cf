/*
 * A WPF user control whose code-behind holds only the constructor; its content is set out in its
 * XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionFilterRuleSetView.xaml
    /// </summary>
    public partial class ChecklistQuestionFilterRuleSetView : UserControl
    {
        public ChecklistQuestionFilterRuleSetView()
        {
            // Builds the element tree from the XAML markup; named elements are null before this
            // runs.
            InitializeComponent();
        }
    }
}

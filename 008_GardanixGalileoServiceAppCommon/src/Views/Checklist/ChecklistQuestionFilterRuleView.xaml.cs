/*
 * A WPF user control with no behaviour in code, so its appearance comes wholly from its XAML file.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionFilterRuleView.xaml
    /// </summary>
    public partial class ChecklistQuestionFilterRuleView : UserControl
    {
        public ChecklistQuestionFilterRuleView()
        {
            // Reads the markup and creates its elements; the control shows nothing if this call is
            // skipped.
            InitializeComponent();
        }
    }
}

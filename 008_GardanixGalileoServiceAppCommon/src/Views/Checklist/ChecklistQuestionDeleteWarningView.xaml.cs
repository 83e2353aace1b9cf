/*
 * A WPF user control with an empty code-behind; its layout and any bindings live in its XAML
 * markup.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionDeleteWarningView.xaml
    /// </summary>
    public partial class ChecklistQuestionDeleteWarningView : UserControl
    {
        public ChecklistQuestionDeleteWarningView()
        {
            // Creates the elements described in the XAML and connects any named ones to this
            // instance.
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control with only a constructor in code; its contents are declared in its XAML
 * markup.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionTranslationView.xaml
    /// </summary>
    public partial class ChecklistQuestionTranslationView : UserControl
    {
        public ChecklistQuestionTranslationView()
        {
            // Turns the XAML into live elements; skipping it leaves the control without content.
            InitializeComponent();
        }
    }
}

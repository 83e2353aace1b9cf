/*
 * A WPF user control that has no code behaviour; its XAML defines what appears.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionView.xaml
    /// </summary>
    public partial class ChecklistQuestionView : UserControl
    {
        public ChecklistQuestionView()
        {
            // Loads the XAML, creating the elements this control displays.
            InitializeComponent();
        }
    }
}

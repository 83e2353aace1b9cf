/*
 * A WPF user control that defines nothing in code; its XAML describes everything it displays.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistQuestionImageView.xaml
    /// </summary>
    public partial class ChecklistQuestionImageView : UserControl
    {
        public ChecklistQuestionImageView()
        {
            // Loads the markup into this instance; elements named in the XAML exist only after
            // this.
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control that adds no behaviour in code; its XAML defines what it displays.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistHeaderView.xaml
    /// </summary>
    public partial class ChecklistHeaderView : UserControl
    {
        public ChecklistHeaderView()
        {
            // Without this call the elements declared in the XAML are never created.
            InitializeComponent();
        }
    }
}

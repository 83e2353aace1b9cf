/*
 * A WPF user control with no handlers in code; the constructor just calls InitializeComponent to
 * build its XAML-defined content.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for GenericModalMessageView.xaml
    /// </summary>
    public partial class GenericModalMessageView : UserControl
    {
        public GenericModalMessageView()
        {
            InitializeComponent();
        }
    }
}

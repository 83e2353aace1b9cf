/*
 * Code-behind of a WPF user control; its only work is the constructor's InitializeComponent call,
 * which builds the XAML content.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Testing
{
    /// <summary>
    /// Interaction logic for TestExecutionView.xaml
    /// </summary>
    public partial class TestExecutionView : UserControl
    {
        public TestExecutionView()
        {
            InitializeComponent();
        }
    }
}

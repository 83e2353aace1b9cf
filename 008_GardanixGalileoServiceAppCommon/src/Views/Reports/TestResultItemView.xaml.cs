/*
 * Code-behind of a WPF user control; its constructor only loads the paired XAML markup by calling
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for TestResultItemView.xaml
    /// </summary>
    public partial class TestResultItemView : UserControl
    {
        public TestResultItemView()
        {
            InitializeComponent();
        }
    }
}

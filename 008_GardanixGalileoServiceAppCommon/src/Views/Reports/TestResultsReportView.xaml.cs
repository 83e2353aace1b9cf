/*
 * Code-behind of a WPF user control: the constructor only loads its XAML content via
 * InitializeComponent, nothing else.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for TestResultsReportView.xaml
    /// </summary>
    public partial class TestResultsReportView : UserControl
    {
        public TestResultsReportView()
        {
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control whose code holds nothing but a constructor that builds the XAML-defined tree
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for TestResultsReportHeaderView.xaml
    /// </summary>
    public partial class TestResultsReportHeaderView : UserControl
    {
        public TestResultsReportHeaderView()
        {
            InitializeComponent();
        }
    }
}

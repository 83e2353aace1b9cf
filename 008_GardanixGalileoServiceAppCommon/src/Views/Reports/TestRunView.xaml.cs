using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for TestRunView.xaml
    /// </summary>
    public partial class TestRunView : UserControl
    {
        public TestRunView()
        {
            InitializeComponent();
        }
    }
}

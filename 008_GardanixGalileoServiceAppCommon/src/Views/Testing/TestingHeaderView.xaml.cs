/*
 * A WPF user control whose code holds just a constructor that loads the paired XAML markup through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Testing
{
    /// <summary>
    /// Interaction logic for TestingHeaderView.xaml
    /// </summary>
    public partial class TestingHeaderView : UserControl
    {
        public TestingHeaderView()
        {
            InitializeComponent();
        }
    }
}

using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for SAPValueView.xaml
    /// </summary>
    public partial class SAPValueView : UserControl
    {
        public SAPValueView()
        {
            InitializeComponent();
        }
    }
}

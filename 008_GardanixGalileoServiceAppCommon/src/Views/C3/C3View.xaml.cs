using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.C3
{
    /// <summary>
    /// Interaction logic for C3View.xaml
    /// </summary>
    public partial class C3View : UserControl
    {
        public C3View()
        {
            InitializeComponent();
        }
    }
}

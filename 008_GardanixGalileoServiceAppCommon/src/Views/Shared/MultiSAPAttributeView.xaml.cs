/*
 * A WPF user control whose code-behind is just a constructor building the XAML content through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for MultiSAPAttributeView.xaml
    /// </summary>
    public partial class MultiSAPAttributeView : UserControl
    {
        public MultiSAPAttributeView()
        {
            InitializeComponent();
        }
    }
}

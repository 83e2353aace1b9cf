/*
 * Code-behind of a WPF user control: the constructor only loads the XAML-defined tree by calling
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for MultiSAPValueView.xaml
    /// </summary>
    public partial class MultiSAPValueView : UserControl
    {
        public MultiSAPValueView()
        {
            InitializeComponent();
        }
    }
}

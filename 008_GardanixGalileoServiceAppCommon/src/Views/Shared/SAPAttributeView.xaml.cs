/*
 * A WPF user control with no behaviour in code; its constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Shared
{
    /// <summary>
    /// Interaction logic for SAPAttributeView.xaml
    /// </summary>
    public partial class SAPAttributeView : UserControl
    {
        public SAPAttributeView()
        {
            InitializeComponent();
        }
    }
}

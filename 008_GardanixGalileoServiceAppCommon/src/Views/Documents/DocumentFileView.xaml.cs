/*
 * Code-behind of a WPF user control: the constructor only loads the XAML content through
 * InitializeComponent, nothing more.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Documents
{
    /// <summary>
    /// Interaction logic for DocumentFileView.xaml
    /// </summary>
    public partial class DocumentFileView : UserControl
    {
        public DocumentFileView()
        {
            InitializeComponent();
        }
    }
}

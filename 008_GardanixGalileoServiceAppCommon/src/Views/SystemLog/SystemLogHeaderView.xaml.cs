/*
 * Code-behind of a WPF user control whose constructor just builds the XAML-defined content through
 * InitializeComponent, nothing more.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.SystemLog
{
    /// <summary>
    /// Interaction logic for SystemLogHeaderView.xaml
    /// </summary>
    public partial class SystemLogHeaderView : UserControl
    {
        public SystemLogHeaderView()
        {
            InitializeComponent();
        }
    }
}

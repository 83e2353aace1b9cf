/*
 * Code-behind of a WPF user control whose only work is the constructor's InitializeComponent call,
 * which loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Reports
{
    /// <summary>
    /// Interaction logic for CustomerQualityReportView.xaml
    /// </summary>
    public partial class CustomerQualityReportView : UserControl
    {
        public CustomerQualityReportView()
        {
            InitializeComponent();
        }
    }
}

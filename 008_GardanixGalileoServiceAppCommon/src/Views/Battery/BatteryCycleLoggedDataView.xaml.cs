/*
 * A WPF user control with no code of its own; what it shows is declared in its XAML.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Battery
{
    /// <summary>
    /// Interaction logic for BatteryCycleLoggedDataView.xaml
    /// </summary>
    public partial class BatteryCycleLoggedDataView : UserControl
    {
        public BatteryCycleLoggedDataView()
        {
            // Loads the XAML markup into this instance; without the call the control stays empty.
            InitializeComponent();
        }
    }
}

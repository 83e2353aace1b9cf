/*
 * Code-behind of a WPF user control whose constructor only loads the XAML-defined content by
 * calling InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Firmware
{
    /// <summary>
    /// Interaction logic for ProgrammingProgressView.xaml
    /// </summary>
    public partial class ProgrammingProgressView : UserControl
    {
        public ProgrammingProgressView()
        {
            InitializeComponent();
        }
    }
}

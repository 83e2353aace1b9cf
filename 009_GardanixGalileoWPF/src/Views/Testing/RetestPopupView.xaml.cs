/*
 * Code-behind for a WPF user control whose content is defined in its XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Testing
{
    /// <summary>
    /// Interaction logic for RetestPopupView.xaml
    /// </summary>
    public partial class RetestPopupView : UserControl
    {
        public RetestPopupView()
        {
            // Builds the XAML-defined element tree; skipping it leaves the control blank.
            InitializeComponent();
        }
    }
}

/*
 * A WPF user control whose code does nothing beyond the constructor, which loads its XAML markup
 * through InitializeComponent.
 */
using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for UnrestrictedParameterView.xaml
    /// </summary>
    public partial class UnrestrictedParameterView : UserControl
    {
        public UnrestrictedParameterView()
        {
            InitializeComponent();
        }
    }
}

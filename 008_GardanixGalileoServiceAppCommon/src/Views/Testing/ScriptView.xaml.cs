using System.Windows.Controls;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Testing
{
    /// <summary>
    /// Interaction logic for ScriptView.xaml
    /// </summary>
    public partial class ScriptView : UserControl
    {
        public ScriptView()
        {
            InitializeComponent();
        }
    }
}

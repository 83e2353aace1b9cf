using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Configuration
{
    /// <summary>
    /// Interaction logic for AdvancedConfigurationView.xaml
    /// </summary>
    public partial class AdvancedConfigurationView : UserControl
    {
        public AdvancedConfigurationView()
        {
            InitializeComponent();
        }


        /// <summary>
        /// Double-clicking a row writes that parameter when it was edited, and reads it back from
        /// the machine otherwise.
        /// </summary>
        void Parameters_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var row = Parameters.SelectedItem as ParameterViewModel;
            if (row == null)
                return;
            if (row.ValueIsUpdated)
                ((AdvancedConfigurationViewModel)DataContext).WriteSingleParameter(row);
            else
                ((AdvancedConfigurationViewModel)DataContext).ReadSingleParameter(row);
        }
    }
}

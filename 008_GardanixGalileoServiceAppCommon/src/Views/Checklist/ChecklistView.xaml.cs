using System.Windows;
using System.Windows.Controls;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Checklist
{
    /// <summary>
    /// Interaction logic for ChecklistView.xaml
    /// </summary>
    public partial class ChecklistView : UserControl
    {
        public ChecklistView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Edit and delete act on the selected question, which the view model takes as argument.
        /// </summary>
        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ChecklistViewModel)DataContext;
            viewModel.Edit(viewModel.SelectedQuestion);
        }

        private void WarnDelete_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ChecklistViewModel)DataContext;
            viewModel.WarnDelete(viewModel.SelectedQuestion);
        }
    }
}

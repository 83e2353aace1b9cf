/*
 * Binds Ctrl+S on the test view to saving the selected script of its TestViewModel.
 */
using System;
using System.Windows.Input;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing;

namespace Gardanix.Galileo.ServiceApp.Common.Views.Testing
{
    /// <summary>
    /// Interaction logic for TestView.xaml
    /// </summary>
    public partial class TestView
    {
        public TestView()
        {
            InitializeComponent();
            InputBindings.Add(new KeyBinding(new SaveScriptCommand(this), new KeyGesture(Key.S, ModifierKeys.Control)));
        }

        public class SaveScriptCommand : ICommand
        {
            private TestView view;

            public event EventHandler CanExecuteChanged;

            public SaveScriptCommand(TestView view)
            {
                this.view = view;
            }

            /// <summary>
            /// WPF checks this before running the binding, so Ctrl+S does nothing unless the
            /// DataContext is a TestViewModel with a selected script. Execute also does nothing
            /// when the DataContext is not a TestViewModel.
            /// </summary>
            public bool CanExecute(object parameter)
            {
                return (this.view.DataContext as TestViewModel)?.SelectedScript != null;
            }

            public void Execute(object parameter)
            {
                (this.view.DataContext as TestViewModel)?.SaveScript();
            }
        }
    }
}

// Stand-in for Caliburn.Micro 2.x IWindowManager/WindowManager (WPF): locates and binds the view of a
// view model, wraps it in a Window unless it is one, activates a Screen and closes it with the window.
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public interface IWindowManager
    {
        bool? ShowDialog(object rootModel);
        void ShowWindow(object rootModel);
    }

    public class WindowManager : IWindowManager
    {
        public virtual bool? ShowDialog(object rootModel)
        {
            return CreateWindow(rootModel, true).ShowDialog();
        }

        public virtual void ShowWindow(object rootModel)
        {
            CreateWindow(rootModel, false).Show();
        }

        protected virtual Window CreateWindow(object rootModel, bool isDialog)
        {
            var view = ViewLocator.LocateForModel(rootModel);
            ViewModelBinder.Bind(rootModel, view);

            var window = view as Window ?? new Window { Content = view, SizeToContent = SizeToContent.WidthAndHeight };
            if (rootModel is IHaveDisplayName && BindingOperations.GetBindingBase(window, Window.TitleProperty) == null)
                window.SetBinding(Window.TitleProperty, new Binding("DisplayName") { Source = rootModel, Mode = BindingMode.OneWay });

            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            if (isDialog && owner != null && owner != window)
                window.Owner = owner;

            if (rootModel is Screen screen)
            {
                screen.CloseView = result =>
                {
                    // Setting a dialog's result closes it; a plain window (or no result) is closed.
                    if (isDialog && result != null)
                        window.DialogResult = result;
                    else
                        window.Close();
                };
                window.Closed += (s, e) =>
                {
                    if (screen.IsActive)
                        screen.Deactivate(true);
                };
            }
            (rootModel as IScreen)?.Activate();
            return window;
        }
    }
}

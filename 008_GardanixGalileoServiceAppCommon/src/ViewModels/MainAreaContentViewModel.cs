/*
 * Base for screens in the shell's main area: each supplies sidebar and header views and a home
 * flag, with empty display hooks and no main-menu return on disconnect by default.
 */
using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels
{
    public abstract class MainAreaContentViewModel : PropertyChangedBase
    {
        public abstract object SidebarView { get; }
        public abstract object HeaderView { get; }
        public abstract bool CanNavigateHome { get; }
        public virtual void OnDisplay()
        {

        }
        public virtual void OnHide()
        {

        }
        public virtual bool ReturnToMainMenuOnDisconnect
        {
            get { return false; }
        }
    }
}

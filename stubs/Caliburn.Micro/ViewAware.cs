// Stand-in for Caliburn.Micro 2.x IViewAware/ViewAware: a view model told of the view shown for it,
// with OnViewReady once that view has loaded (the platform says when; no WPF here).
using System;

namespace Caliburn.Micro
{
    public interface IViewAware
    {
        void AttachView(object view);
    }

    public class ViewAware : PropertyChangedBase, IViewAware
    {
        /// <summary>Runs the action once the view has loaded; the platform sets it (default: at once).</summary>
        public static Action<object, System.Action> ExecuteOnFirstLoad = (view, action) => action();

        public virtual void AttachView(object view)
        {
            ExecuteOnFirstLoad(view, () => OnViewReady(view));
        }

        protected virtual void OnViewReady(object view) { }
    }
}

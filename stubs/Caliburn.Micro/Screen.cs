// Stand-in for Caliburn.Micro 2.x Screen: display name, activation, deactivation and closing.
using System;

namespace Caliburn.Micro
{
    public interface IHaveDisplayName
    {
        string DisplayName { get; set; }
    }

    public interface IChild
    {
        object Parent { get; set; }
    }

    public interface IScreen : IHaveDisplayName
    {
        bool IsActive { get; }
        void Activate();
        void Deactivate(bool close);
        void CanClose(Action<bool> callback);
        void TryClose(bool? dialogResult = null);
    }

    public class Screen : ViewAware, IScreen, IChild
    {
        private string _displayName;
        private bool _isActive;

        public Screen()
        {
            _displayName = GetType().FullName;
        }

        public virtual string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; NotifyOfPropertyChange("DisplayName"); }
        }

        public virtual object Parent { get; set; }

        public bool IsActive
        {
            get { return _isActive; }
            private set { _isActive = value; NotifyOfPropertyChange("IsActive"); }
        }

        public bool IsInitialized { get; private set; }

        /// <summary>Set by the window manager to close the view shown for this screen.</summary>
        public Action<bool?> CloseView { get; set; }

        public event EventHandler Activated;
        public event EventHandler<bool> Deactivated;

        public void Activate()
        {
            if (IsActive)
                return;
            if (!IsInitialized)
            {
                IsInitialized = true;
                OnInitialize();
            }
            IsActive = true;
            OnActivate();
            Activated?.Invoke(this, EventArgs.Empty);
        }

        public void Deactivate(bool close)
        {
            // Closing deactivates even a never-initialized screen here; Caliburn.Micro also
            // requires IsInitialized and first raises AttemptingDeactivation, which this stub
            // lacks.
            if (!IsActive && !close)
                return;
            IsActive = false;
            OnDeactivate(close);
            Deactivated?.Invoke(this, close);
        }

        protected virtual void OnInitialize() { }

        protected virtual void OnActivate() { }

        protected virtual void OnDeactivate(bool close) { }

        public virtual void CanClose(Action<bool> callback)
        {
            callback(true);
        }

        public virtual void TryClose(bool? dialogResult = null)
        {
            // The stub checks CanClose itself and closes via CloseView; Caliburn.Micro instead
            // hands the close to a conducting Parent when there is one.
            CanClose(canClose =>
            {
                if (!canClose)
                    return;
                Deactivate(true);
                CloseView?.Invoke(dialogResult);
            });
        }
    }
}

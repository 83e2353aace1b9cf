/*
 * View model for the main pane that exposes its status and a Continue action guarded by
 * CanContinue.
 */
using System.ComponentModel;

namespace Gardanix.Galileo.Library.Application
{
    public interface IMainAreaContentViewModel : INotifyPropertyChanged
    {
        IStatus Status { get; }
        bool    CanContinue { get; }

        void Continue();
    }
}

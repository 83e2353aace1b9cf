/*
 * Backs the error popup. It exposes a list of error texts and reports user actions by publishing
 * events on the aggregator it was given, on the caller's thread.
 */
using Caliburn.Micro;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.WPF.ViewModels.Shared
{
    public class ErrorPopupViewModel : PropertyChangedBase
    {
        IEventAggregator _eventAggregator;

        public ErrorPopupViewModel(IEventAggregator eventAggregator)
        {
            this._eventAggregator = eventAggregator;
        }

        private BindableCollection<string> _ErrorMessages;
        public BindableCollection<string> ErrorMessages
        {
            get { return _ErrorMessages; }
            set
            {
                if (_ErrorMessages != value)
                {
                    _ErrorMessages = value;
                    NotifyOfPropertyChange(() => ErrorMessages);
                }
            }
        }

        public void Close()
        {
            _eventAggregator.PublishOnCurrentThread(new ErrorPopupCloseEvent());
        }

        /// <summary>
        /// ErrorMessages must be assigned before this runs. The local list is emptied before
        /// ClearErrorsEvent goes out, so listeners already see it cleared.
        /// </summary>
        public void ClearErrors()
        {
            this.ErrorMessages.Clear();

            _eventAggregator.PublishOnCurrentThread(new ClearErrorsEvent());
        }
    }
}

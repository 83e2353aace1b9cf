/*
 * Popup view model holding a result string and a visibility flag, each raising change notification
 * only on a real change. Its two actions, Close and Valid, each publish a payload-free event
 * through the injected Caliburn.Micro event aggregator; what happens next is left to subscribers.
 * A designer subclass supplies a parameterless constructor.
 */
using Caliburn.Micro;
using System;
using Gardanix.Galileo.ServiceApp.Common.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public class UploadHourPopUpViewModel : PropertyChangedBase
    {
        // EventAggregator
        private IEventAggregator _eventAggregator;

        public UploadHourPopUpViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);
        }

        private string _UploadHourResult;
        public string UploadHourResult
        {
            get => _UploadHourResult;
            set
            {
                if (_UploadHourResult != value)
                {
                    _UploadHourResult = value; NotifyOfPropertyChange(() => UploadHourResult);
                }
            }
        }
        private bool _UploadHourPopUpIsVisible;
        public bool UploadHourPopUpIsVisible
        {
            get => _UploadHourPopUpIsVisible;
            set
            {
                if (_UploadHourPopUpIsVisible != value)
                {
                    _UploadHourPopUpIsVisible = value; NotifyOfPropertyChange(() => UploadHourPopUpIsVisible);
                }
            }
        }
        /// <summary>
        /// Close Overlay.
        /// </summary>
        public void Close()
        {
            // PublishOnCurrentThread runs subscriber handlers synchronously on the calling thread
            // before Close returns.
            _eventAggregator.PublishOnCurrentThread(new UploadHourPopUpCloseEvent());
        }
        public void Valid()
        {
            // Same synchronous publish as Close, but with UploadHourPopUpValidEvent.
            _eventAggregator.PublishOnCurrentThread(new UploadHourPopUpValidEvent());
        }
    }
    public class UploadHourPopUpDesignerViewModel : UploadHourPopUpViewModel
    {
        public UploadHourPopUpDesignerViewModel() : base(null)
        {
        }
    }
}

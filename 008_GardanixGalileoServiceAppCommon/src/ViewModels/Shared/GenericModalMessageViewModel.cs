/*
 * Holds the title and text of a simple modal message for binding, and raises a change notification
 * only when a value actually changes. OK closes the message by publishing a HideOverlayEvent that
 * carries this view model's runtime type, so the code that shows overlays can tell which one to
 * hide.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.ServiceApp.Common.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class GenericModalMessageViewModel : PropertyChangedBase
    {
        IEventAggregator _eventAggregator;
        public GenericModalMessageViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        private string _Text;
        public string Text
        {
            get { return _Text; }
            set
            {
                if (_Text != value)
                {
                    _Text = value;
                    NotifyOfPropertyChange(() => Text);
                }
            }
        }

        private string _Title;
        public string Title
        {
            get { return _Title; }
            set
            {
                if (_Title != value)
                {
                    _Title = value;
                    NotifyOfPropertyChange(() => Title);
                }
            }
        }

        /// <summary>
        /// Publishes on the current thread. GetType() returns the runtime type, so a derived class
        /// would send its own type rather than this one.
        /// </summary>
        public void OK()
        {
            _eventAggregator.PublishOnCurrentThread(new Events.HideOverlayEvent(GetType()));
        }
    }
}

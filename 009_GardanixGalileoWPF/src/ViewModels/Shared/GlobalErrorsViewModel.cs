/*
 * Gathers errors from machine, application and fault-table events into one bindable list for
 * display. Every new error passes through AddError, which skips it when an equal error is already
 * listed or has been archived. ClearErrors, which also runs on device disconnect, moves the list
 * into the static archive, so a cleared Source:Message pair is not shown again. Fault-table polls
 * also prune listed poll errors whose codes are no longer reported. ErrorCount and ErrorsIsVisible
 * are computed from the list, so every change raises their notifications by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.API.Dashboard.Events;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.WPF.ViewModels.Shared
{
    public class GlobalErrorsViewModel : PropertyChangedBase, IHandle<MachineErrorReceivedEvent>, IHandle<ApplicationFaultEvent>, IHandle<DeviceDisconnectedEvent>, IHandle<FaultTablePollDataReceivedEvent>
    {
        /// <summary>
        /// Shared by every instance. ClearErrors appends to it and AddError reads it.
        /// </summary>
        public static List<ErrorViewModel> ErrorsArchive = new List<ErrorViewModel>();

        IEventAggregator _eventAggregator;

        public GlobalErrorsViewModel(IEventAggregator eventAggregator)
        {
            this._eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);

            Errors = new BindableCollection<ErrorViewModel>();
        }

        BindableCollection<ErrorViewModel> _Errors;
        //This shouldn't have to be locked because it is only changed on the UI thread.
        object padlock = new object(); 
        public BindableCollection<ErrorViewModel> Errors
        {
            get 
            {
                lock (padlock)
                {
                    return _Errors;
                }
            }
            set
            {
                if (_Errors != value)
                {
                    _Errors = value; 
                    NotifyOfPropertyChange(()=>Errors);
                    NotifyOfPropertyChange(() => ErrorsIsVisible);
                    NotifyOfPropertyChange(() => ErrorCount);
                }
            }
        }
        
        public bool ErrorsIsVisible
        {
            get { return Errors != null && Errors.Count > 0; }
        }

        public int ErrorCount
        {
            get
            {
                if (Errors != null)
                {
                    return Errors.Count;
                }
                return 0;
            }
        }
        
        public void ClearErrors()
        {
            // Archiving must come before clearing; otherwise the cleared errors would not be kept
            // and could be added again.
            ErrorsArchive.AddRange(this.Errors);
            this.Errors.Clear();
            NotifyOfPropertyChange(() => ErrorCount);
            NotifyOfPropertyChange(() => ErrorsIsVisible);
        }

        public void ShowErrorPopup()
        {
            _eventAggregator.PublishOnCurrentThread(new ErrorPopupShowEvent());
        }

        public void Handle(MachineErrorReceivedEvent message)
        {
            // A blank message falls back to the number in hex: ErrorNumber 26 gives "Unknown error
            // 0x1A".
            ErrorViewModel error = new ErrorViewModel()
            {
                ErrorCode = message.ErrorMessage,
                ErrorNumber = message.ErrorNumber,
                Message = string.IsNullOrWhiteSpace(message.ErrorMessage) ? String.Format("Unknown error 0x{0}", message.ErrorNumber.ToString("X")) : message.ErrorMessage,
                Source = message.Source,
            };
            AddError(error);
        }

        public void Handle(ApplicationFaultEvent message)
        {
            // A blank Text falls back to naming the source; for example, Source "Motor" gives
            // "Unknown error originated from Motor.".
            ErrorViewModel error = new ErrorViewModel()
            {
                Source = message.Source,
                Message = string.IsNullOrWhiteSpace(message.Text) ? String.Format("Unknown error originated from {0}.", message.Source) : message.Text,
            };

            AddError(error);
        }

        //It is possible but unlikely that a fault could be active at two different addresses simultaneously. This is ignored in the event that fault is at a later address. Likely that the Dashboard online checking will fail before this can occur for another address
        public void Handle(FaultTablePollDataReceivedEvent message)
        {
            //Remove old errors first as the accessor to this is in lock block too
            lock (padlock)
            {
                // The lock is reentrant for the same thread, so reading this.Errors inside it,
                // whose getter takes the same padlock, does not block. A listed poll error is
                // removed when no fault in this message has its ErrorNumber. For example, with
                // listed codes 0x12 and 0x30 and a poll that reports only 0x30, the 0x12 entry is
                // removed.
                if (_Errors != null)
                {
                    List<ErrorViewModel> errorsNotNeeded = this.Errors.Where(vm => vm.IsFaultPollError && !message.Faults.Any(f => f.FaultCode == vm.ErrorNumber)).ToList();
                    if (errorsNotNeeded.Count > 0)
                    {
                        _Errors.RemoveRange(errorsNotNeeded);
                    }
                }
            }

            //Then look to add errors not already in error list.
            foreach (FaultTablePollData data in message.Faults)
            {
                // Each reported fault is rebuilt and offered to AddError, which drops it if it is
                // still listed or archived. Code 18 formatted with X4 gives "0x0012: " followed by
                // the text.
                ErrorViewModel error = new ErrorViewModel()
                {
                    Source = "DashboardAPI",
                    Message = String.Format("0x{0}: {1}", data.FaultCode.ToString("X4"), data.Text),
                    IsFaultPollError = true,
                    ErrorNumber = data.FaultCode
                };
                AddError(error);
            }

            NotifyOfPropertyChange(() => ErrorsIsVisible);
            NotifyOfPropertyChange(() => ErrorCount);
        }
        public void Handle(DeviceDisconnectedEvent message)
        {
            this.ClearErrors();
        }

        /// <summary>
        /// Errors must be non-null here. The list check uses ErrorViewModel.Equals, and the archive
        /// check uses List.Contains, which calls the same override.
        /// </summary>
        private void AddError(ErrorViewModel vm)
        {
            //Only add errors not already there.
            if (!Errors.Any(e => e.Equals(vm)) && !GlobalErrorsViewModel.ErrorsArchive.Contains(vm))
            {
                Errors.Add(vm);
                NotifyOfPropertyChange(() => ErrorsIsVisible);
                NotifyOfPropertyChange(() => ErrorCount);
            }
        }
    }
}

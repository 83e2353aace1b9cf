/*
 * Backs a popup that asks why tests are being run again and reports the chosen reason's ID through
 * a TaskCompletionSource that callers wait on. The constructor loads the reasons for the selected
 * locale's two-letter language code, except in design mode. Submit prefers typed text, which the
 * repository looks up or creates, over a list selection. It completes the task only when it ends
 * up with a reason. Cancel puts the task in the canceled state instead.
 */
using Caliburn.Micro;
using System;
using System.Threading.Tasks;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.WPF.ViewModels.Retesting;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    public class RetestPopupViewModel : PropertyChangedBase
    {
        ITestLoggingRepository _testRepository;
        IApplicationResourcesManager _resources;

        /// <summary>
        /// Completed at most once. Submit uses TrySetResult, so a second submit is ignored, while
        /// SetCanceled throws InvalidOperationException if the task has already finished.
        /// </summary>
        public readonly TaskCompletionSource<int> TaskCompletionSource = new TaskCompletionSource<int>();

        public RetestPopupViewModel(ITestLoggingRepository testRepository, IApplicationResourcesManager resources)
        {
            _testRepository = testRepository;
            _resources = resources;

            // Skipped in the designer, where the design-time subclass passes null dependencies.
            // Reasons then keeps the empty collection from its initializer.
            if(!PlatformProvider.Current.InDesignMode)
                Reasons = new BindableCollection<RetestReason>(testRepository.GetRetestReasons(resources.SelectedLocale.TwoLetterISOLanguageName));
        }

        private BindableCollection<RetestReason> _Reasons = new BindableCollection<RetestReason>();
        public BindableCollection<RetestReason> Reasons
        {
            get { return _Reasons; }
            set
            {
                if (_Reasons != value)
                {
                    _Reasons = value;
                    NotifyOfPropertyChange(() => Reasons);
                }
            }
        }
        
        RetestReason _SelectedReason;
        public RetestReason SelectedReason
        {
            get { return _SelectedReason; }
            set
            {
                _SelectedReason = value;
                NotifyOfPropertyChange(() => SelectedReason);
            }
        }

        string _CurrentReason;
        public string CurrentReason
        {
            get { return _CurrentReason; }
            set
            {
                if (_CurrentReason != value)
                {
                    _CurrentReason = value;
                    NotifyOfPropertyChange(() => CurrentReason);
                }
            }
        }

        public void Cancel()
        {
            TaskCompletionSource.SetCanceled();
        }

        public void Submit()
        {
            //if we type something here we want to select that, otherwise no action.
            RetestReason selectedReason;
            // Text made only of whitespace counts as empty, so the list selection is used instead.
            if (!String.IsNullOrWhiteSpace(CurrentReason))
                selectedReason = _testRepository.GetOrCreateRetestReason(CurrentReason, _resources.SelectedLocale.TwoLetterISOLanguageName);
            else
                selectedReason = SelectedReason;

            // With neither typed text nor a selection, the task stays pending, so the popup stays
            // open.
            if (selectedReason != null)
                TaskCompletionSource.TrySetResult(selectedReason.RetestReasonID);
        }
    }

    public class RetestPopupDesignerViewModel : RetestPopupViewModel
    {
        /// <summary>
        /// Passing null dependencies works only because the base constructor skips the repository
        /// in design mode.
        /// </summary>
        public RetestPopupDesignerViewModel()
            : base(null, null)
        {

        }
    }
}

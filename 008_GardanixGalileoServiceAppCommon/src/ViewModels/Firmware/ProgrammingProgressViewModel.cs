/*
 * Keeps the ordered list of programming steps and their states, updated from the
 * ProgrammingProgressEvent and DatalogDownloadProgressEvent messages it subscribes to. Each step
 * event sets the state of the matching step, marks earlier steps still Ready as Completed, and
 * switches the processing indicator and progress bar; its owner appends steps to Values and reads
 * ProcessingImageIsVisible to decide whether home navigation is allowed.
 */
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.API.Datalog.Events;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    public class ProgrammingProgressViewModel : PropertyChangedBase, IHandle<ProgrammingProgressEvent>, IHandle<DatalogDownloadProgressEvent>
    {
        #region Class Variables

        private IEventAggregator _eventAggregator;

        #endregion

        #region Constructor
        /// <summary>
        /// A null step list gives an empty list; every step starts Ready. In design mode nothing is
        /// subscribed.
        /// </summary>
        public ProgrammingProgressViewModel(IEventAggregator eventAggregator, ITextTranslator translator, params ProgrammingStep[] steps)
        {
            _eventAggregator = eventAggregator;
            if (!PlatformProvider.Current.InDesignMode)
                eventAggregator.Subscribe(this);

            Values = new BindableCollection<ProgrammingProgressStatusViewModel>((steps ?? new ProgrammingStep[]{}).Select(step => new ProgrammingProgressStatusViewModel(translator){Progress = ProgrammingProgress.Ready, Step = step}).ToList());
        }
        #endregion

        #region Support Functions
        /// <summary>
        /// The processing image is turned on first and later branches may turn it off again, so
        /// their order decides the final state.
        /// </summary>
        public void Handle(ProgrammingProgressEvent message)
        {
            if (Values.Any())
            {
                ProcessingImageIsVisible = true;
            }

            if (message.Step == ProgrammingStep.PreparingDevice)
            {
				// Only PreparingDevice events move the progress bar flag: Started shows the bar
				// and hides the image, Completed hides the bar and shows the image.
				_progressVisibility = message.Progress != ProgrammingProgress.Completed;
                ProcessingImageIsVisible = !_progressVisibility;

                NotifyOfPropertyChange(() => ProgressVisibility);
            }


			if (message.Progress == ProgrammingProgress.Completed && message.Step == ProgrammingStep.DisablingModules)
			{
				// Completing DisablingModules publishes ClearErrorsEvent on the same thread before
				// the step list is updated.
				_eventAggregator.PublishOnCurrentThread(new ClearErrorsEvent());
			}

            //Is this the terminal event?

            if (message.Step == ProgrammingStep.NotStarted)
            {
                // NotStarted returns before the loop, so no step state changes.
                ProcessingImageIsVisible = false;
                return;
            }

            if (message.Progress == ProgrammingProgress.Error)
                ProcessingImageIsVisible = false;

            foreach (var v in Values)
            {
                // The comparison uses the enum order of ProgrammingStep: an event for a later step
                // marks every earlier Ready step Completed, while earlier steps already Started or
                // Error stay as they are. A step not in the list changes only the earlier Ready
                // ones.
                if (v.Step < message.Step && v.Progress == ProgrammingProgress.Ready)
                {
                    //This is for state correction because some steps aren't communicated as fully started, meaning it violates our simple
                    //progress model. This keeps show coming correctly for the user and hides some weird state issues, regardless of programming
                    //flow path
                    v.Progress = ProgrammingProgress.Completed;
                }
                else if (v.Step == message.Step)
                {
                    v.Progress = message.Progress;
                }
            }
        }
        #endregion

        #region Properties

        private BindableCollection<ProgrammingProgressStatusViewModel> _Values;
        public BindableCollection<ProgrammingProgressStatusViewModel> Values
        {
            get { return _Values; }
            set
            {
                if (_Values != value)
                {
                    _Values = value;
                    NotifyOfPropertyChange(() => Values);
                }
            }
        }

        private bool _ProcessingImageIsVisible;
        public bool ProcessingImageIsVisible
        {
            get { return _ProcessingImageIsVisible; }
            set {
                if(_ProcessingImageIsVisible != value)
                {
                    _ProcessingImageIsVisible = value;
                    NotifyOfPropertyChange(() => ProcessingImageIsVisible);
                }
            }
        }

        private double _DownloadPercentComplete;
        public double DownloadPercentComplete
        {
            get { return _DownloadPercentComplete; }
            // Values above 1 are stored as 1; ProgressVisibility is notified though it reads only
            // the PreparingDevice flag.
            set { if (_DownloadPercentComplete != value) { if (value > 1) value = 1; _DownloadPercentComplete = value; NotifyOfPropertyChange(() => DownloadPercentComplete); NotifyOfPropertyChange(() => ProgressVisibility); } }
        }

		private bool _progressVisibility = false;
        public Visibility ProgressVisibility
        {
            get { return _progressVisibility == true ? Visibility.Visible : Visibility.Collapsed; }
        }
        #endregion

        public void Handle(DatalogDownloadProgressEvent message)
        {
            DownloadPercentComplete = message.PercentComplete;
            NotifyOfPropertyChange(() => ProgressVisibility);
        }
    }
}

/*
 * Drives the main testing area. Gauge view models show live readings, and a coordinator switches
 * between the gauge screen and the result lists as messages arrive on the event aggregator.
 * GaugeViewModel normalizes incoming values by gauge type and formats them for display.
 * GaugesViewModel fills six slots in order and folds any overflow into a composite gauge in the
 * last slot. TestingViewModel keeps the latest test or retest sequence, shows its display model
 * and publishes the resulting content kind. Retest requests open a reason popup whose completed
 * task starts the whole sequence again. Continue records a pass or minor status on the session and
 * publishes the matching continue event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.WPF.ViewModels.Retesting;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    public class GaugeViewModel : PropertyChangedBase
    {
        IConfigTranslator  _scriptTranslator ;
        public GaugeViewModel(IConfigTranslator scriptTranslator, string title, double minimum, double maximum, GaugeType gaugeType, string stringFormat = null)
        {
            this.Title = title;
            this.Minimum = minimum;
            this.Maximum = maximum;
            GaugeType = gaugeType;
            IsVisible = true;
            _scriptTranslator = scriptTranslator;
            // Enum gauges hold strings, so they start from an empty string rather than null, and
            // the setter maps a null value back to an empty string.
            if (gaugeType == GaugeType.Enum)
                Value = "";
            StringFormat = stringFormat;
        }
        
        public string Title { get; set; }
        public double Minimum { get; set; }
        public double Maximum { get; set; }
        public GaugeType GaugeType { get; set; }
        
        object _Value;
        public object Value
        {
            get { return _Value; }
            set
            {
                // The literal "unchanged" keeps the current value and raises no notification,
                // whatever the gauge type.
                if (value is String && (string)value == "unchanged") return;

                // Binary gauges store 1 or 0. Any IConvertible goes through Convert.ToBoolean, so
                // 1.0 or "True" becomes 1, while null or a non-convertible object becomes 0. A
                // string such as "on" makes Convert.ToBoolean throw FormatException. This branch
                // notifies even when the stored value does not change.
                if (this.GaugeType == GaugeType.Binary)
                {
                    var newValue = false;
                    if (value is IConvertible)
                    {
                        newValue = Convert.ToBoolean(value);
                    }
                    this._Value = newValue ? 1 : 0;
                    NotifyOfPropertyChange(() => Value);
                    NotifyOfPropertyChange(() => ValueFormatted);
                    NotifyOfPropertyChange(() => ValueTranslated);
                }
                else
                {
                    // This compares object references. Boxed numbers are separate instances, so an
                    // equal reading still counts as a change and notifies.
                    if (_Value != value)
                    {
                        // The null-to-empty mapping happens after the comparison, so setting null
                        // on an empty enum gauge still notifies.
                        if (GaugeType == GaugeType.Enum && value == null)
                            value = "";
                        _Value = value;
                        NotifyOfPropertyChange(() => Value);
                        NotifyOfPropertyChange(() => ValueFormatted);
                        NotifyOfPropertyChange(() => ValueTranslated);
                    }
                }
            }
        }

        public string ValueFormatted
        {
            get 
            {
                if (Value == null) return "";
                // StringFormat defaults to "{0:n}". For example, 1234.5 shows as "1,234.50" under
                // en-US culture.
                return String.Format(StringFormat, Value );
            }
        }

        public string ValueTranslated
        {
            get
            {
                if (_scriptTranslator == null)
                    return ValueFormatted;
                // The formatted text itself is the key passed to the translator, so enum readings
                // can appear in the selected language.
                return _scriptTranslator.GetTranslation(string.Format(StringFormat, Value));
            }
        }
        public string LabelFormat
        {
            get
            {
                // Spans under 5 get one decimal in the axis labels, so 0 to 3 shows one decimal,
                // while 0 to 1000 shows whole numbers.
                return (Maximum - Minimum) < 5 ? "{0:0.0}" : "{0:0}";
            }
        }


        public int MajorIntervalCount
        {
            get
            {
                // The span is truncated to an int. For example, 0 to 3.5 gives 3 and so 5
                // intervals, 0 to 7 gives 7 intervals, and 20 to 50 gives 30 and so is capped at
                // 10.
                var intEstimate = (int)(Maximum - Minimum);
                if (intEstimate < 5) return 5;
                else if (intEstimate < 10) return intEstimate;
                else return 10;
            }
        }

        bool _IsVisible;
        public bool IsVisible
        {
            get
            {
                return _IsVisible;
            }
            set
            {
                if (_IsVisible != value)
                {
                    _IsVisible = value;
                    NotifyOfPropertyChange(() => IsVisible);
                }
            }
        }


        string _StringFormat;
        public string StringFormat
        {
            // With no format set, or a null one, "{0:n}" is used.
            get { return _StringFormat ?? "{0:n}"; }
            set {
                if (_StringFormat != value)
                {
                    _StringFormat = value;
                    NotifyOfPropertyChange(() => StringFormat);
                }
            }
        }
    }


    public class GaugeDesignerViewModel : GaugeViewModel
    {
        public GaugeDesignerViewModel()
            : base(null, "Voltage (watts)", 0, 6, GaugeType.Radial )
        {
            Value = null;
        }
    }

    public class CompositeGaugeViewModel : PropertyChangedBase
    {
        public CompositeGaugeViewModel(IEnumerable<GaugeViewModel> gauges)
        {
            this.Gauges = gauges;
            Margin = 20;
        }

        IEnumerable<GaugeViewModel> _Gauges;
        public IEnumerable<GaugeViewModel> Gauges
        {
            get { return _Gauges; }
            set
            {
                if (_Gauges != value)
                {
                    _Gauges = value;
                    NotifyOfPropertyChange(() => Gauges);
                }
            }
        }

        public void AddGauge(GaugeViewModel gauge)
        {
            // Concat builds a new lazy sequence, and the reassignment raises Gauges so the view
            // rebinds. Each added gauge wraps the previous sequence once more.
            Gauges = Gauges.Concat(new GaugeViewModel[] { gauge });
        }

        int _Margin;
        public int Margin
        {
            get
            {
                return _Margin;
            }
            set
            {
                if (_Margin != value)
                {
                    _Margin = value;
                    NotifyOfPropertyChange(() => Margin);
                }
            }
        }
    }

    public class CompositeGaugeDesignerViewModel : CompositeGaugeViewModel
    {
        public CompositeGaugeDesignerViewModel()
            : base(new GaugeViewModel[]{new GaugeViewModel(null, "Voltage (W)", 0, 100, GaugeType.Radial),new GaugeViewModel(null, "Voltage (kW)",0,10, GaugeType.Linear),new GaugeViewModel(null, "Voltage (mW)",0,10000, GaugeType.Radial), }) 
        {    
                
        }
    }

    public class GaugesViewModel : PropertyChangedBase
    {
        public GaugesViewModel()
        {
            // The view binds to the first two gauges, so the designer gets sample gauges there. At
            // run time every slot starts empty.
            if (Execute.InDesignMode)
            {
                Gauge1 = new GaugeViewModel(null, "Voltage (watts)", 0, 1000, GaugeType.Radial);
                Gauge2 = new GaugeViewModel(null, "Voltage (watts)", 20, 50, GaugeType.Linear);
            }
        }
        GaugeViewModel _Gauge1;
        public GaugeViewModel Gauge1
        {
            get
            {
                return this._Gauge1;
            }
            set
            {
                if (this._Gauge1 != value)
                {
                    this._Gauge1 = value;
                    NotifyOfPropertyChange(() => Gauge1);
                }
            }
        }

        GaugeViewModel _Gauge2;
        public GaugeViewModel Gauge2
        {
            get
            {
                return this._Gauge2;
            }
            set
            {
                if (this._Gauge2 != value)
                {
                    this._Gauge2 = value;
                    NotifyOfPropertyChange(() => Gauge2);
                }
            }
        }


        GaugeViewModel _Gauge3;
        public GaugeViewModel Gauge3
        {
            get
            {
                return this._Gauge3;
            }
            set
            {
                if (this._Gauge3 != value)
                {
                    this._Gauge3 = value;
                    NotifyOfPropertyChange(() => Gauge3);
                }
            }
        }

        GaugeViewModel _Gauge4;
        public GaugeViewModel Gauge4
        {
            get
            {
                return this._Gauge4;
            }
            set
            {
                if (this._Gauge4 != value)
                {
                    this._Gauge4 = value;
                    NotifyOfPropertyChange(() => Gauge4);
                }
            }
        }

        GaugeViewModel _Gauge5;
        public GaugeViewModel Gauge5
        {
            get
            {
                return this._Gauge5;
            }
            set
            {
                if (this._Gauge5 != value)
                {
                    this._Gauge5 = value;
                    NotifyOfPropertyChange(() => Gauge5);
                }
            }
        }

        /// <summary>
        /// Typed as object because the slot holds either a single GaugeViewModel or, once more than
        /// six gauges are added, a CompositeGaugeViewModel.
        /// </summary>
        object _Gauge6;
        public object Gauge6
        {
            get
            {
                return this._Gauge6;
            }
            set
            {
                if (this._Gauge6 != value)
                {
                    this._Gauge6 = value;
                    NotifyOfPropertyChange(() => Gauge6);
                }
            }
        }

        internal void AddGauge(GaugeViewModel gauge)
        {
            // Fills the first empty slot, from 1 to 6. A seventh gauge turns slot 6 into a
            // composite of the old sixth gauge and the new one, and later gauges join that
            // composite. For example, an eighth gauge makes the composite hold three.
            if (Gauge1 == null)
                Gauge1 = gauge;
            else if (Gauge2 == null)
                Gauge2 = gauge;
            else if (Gauge3 == null)
                Gauge3 = gauge;
            else if (Gauge4 == null)
                Gauge4 = gauge;
            else if (Gauge5 == null)
                Gauge5 = gauge;
            else if (Gauge6 == null)
                Gauge6 = gauge;
            else if (Gauge6 is CompositeGaugeViewModel)
                (Gauge6 as CompositeGaugeViewModel).AddGauge(gauge);
            else Gauge6 = new CompositeGaugeViewModel(new GaugeViewModel[]{Gauge6 as GaugeViewModel, gauge});
        }
    }

    public class TestingViewModel : PropertyChangedBase, IMainAreaContentViewModel, IResumable,
        IHandle<GaugesViewModel>, IHandle<TestSequenceViewModel> ,
        IHandle<EOLRetestSequenceViewModel>, IHandle<RetestPopupViewModel>, IHandle<DeviceDisconnectedEvent>
    {
        IStatus statusViewModel;
        IEventAggregator eventAggregator;

        TestSequenceViewModel testSequenceViewModel;
        EOLRetestSequenceViewModel retestSequenceViewModel;
        IApplicationSession session;

        public TestingViewModel(IEventAggregator eventAggregator,
            ITestLoggingRepository testRepository,
            IApplicationResourcesManager resourceManager,
            IApplicationSession session)
        {
            this.testRepository = testRepository;
            this.resourceManager = resourceManager;
            this.eventAggregator = eventAggregator;
            this.statusViewModel = new StatusViewModel(this);
            this.session = session;
            // Subscribing in the constructor routes every published GaugesViewModel, test
            // sequence, retest sequence, retest popup and disconnect event to the Handle methods
            // below.
            eventAggregator.Subscribe(this);
        }

        object _ContentView;
        public object ContentView
        {
            get { return _ContentView; }
            set
            {
                if (_ContentView != value)
                {
                    // Sequence view models are kept in fields for Continue, StopTests, RetestAll
                    // and Resume, but the view binds to their DisplayModel instead.
                    if (value is TestSequenceViewModel)
                    {
                        testSequenceViewModel = value as TestSequenceViewModel;
                        _ContentView = testSequenceViewModel.DisplayModel;
                    }
                    else if (value is EOLRetestSequenceViewModel)
                    {
                        retestSequenceViewModel = value as EOLRetestSequenceViewModel;
                        _ContentView = retestSequenceViewModel.DisplayModel;
                    }
                    else
                    {
                        _ContentView = value;
                    }
                    // The kind is computed from the content just assigned and from RetestMode, so
                    // publishing must follow the assignment above.
                    eventAggregator.PublishOnUIThread(statusViewModel.Kind);
                    NotifyOfPropertyChange(() => ContentView);
                    // ContinueIsVisible and CanContinue depend on the content kind. RetestMode's
                    // setter raises no notification, so changing it alone does not refresh these.
                    NotifyOfPropertyChange(() => ContinueIsVisible);
                    NotifyOfPropertyChange(() => CanContinue);
                }

            }
        }

        void IHandle<GaugesViewModel>.Handle(GaugesViewModel message)
        {
            ContentView = message;
        }

        void IHandle<TestSequenceViewModel>.Handle(TestSequenceViewModel message)
        {
            ContentView = message;
        }

        void IHandle<EOLRetestSequenceViewModel>.Handle(EOLRetestSequenceViewModel message)
        {
            ContentView = message;
        }

        /*Retest popup stuff*/
        ITestLoggingRepository testRepository;
        IApplicationResourcesManager resourceManager;

        RetestPopupViewModel _RetestPopupView;
        public RetestPopupViewModel RetestPopupView
        {
            get { return _RetestPopupView; }
            set
            {
                if (_RetestPopupView != value)
                {
                    _RetestPopupView = value;
                    NotifyOfPropertyChange(() => RetestPopupView);
                }
            }
        }

        void IHandle<RetestPopupViewModel>.Handle(RetestPopupViewModel message)
        {
            RetestPopupView = message;
            // The continuation runs whether the popup was submitted or canceled. It clears
            // RetestPopupView, which takes the popup down.
            message.TaskCompletionSource.Task.ContinueWith(t =>
            {
                RetestPopupViewModel result = null;

                //pop the thing down.
                RetestPopupView = null;

                return result;
            });
        }

        public IStatus Status
        {
            get { return statusViewModel; }
        }

        /// <summary>
        /// Derives the content kind from two facts. RetestMode picks the retest or the normal
        /// kinds, and whether the gauge screen is shown picks running or results. For example,
        /// RetestMode set with a sequence display shown gives ReTestingResults.
        /// </summary>
        private class StatusViewModel : PropertyChangedBase, IStatus
        {
            private readonly TestingViewModel testingViewModel;

            public StatusViewModel(TestingViewModel testingViewModel)
            {
                this.testingViewModel = testingViewModel;
            }

            public MainAreaContent Kind
            {
                get
                {
                    if (testingViewModel.RetestMode)
                    {
                        if (testingViewModel.ContentView is GaugesViewModel)
                            return MainAreaContent.ReTesting;
                        else
                            return MainAreaContent.ReTestingResults;
                    }
                    else
                    {
                        if (testingViewModel.ContentView is GaugesViewModel)
                            return MainAreaContent.Testing;
                        else
                            return MainAreaContent.TestResults;
                    }
                }
            }

            public bool ContinueIsVisible
            {
                get
                {
                    // Continue is offered only on result screens, never while gauges are shown.
                    return Kind == MainAreaContent.TestResults ||
                        Kind == MainAreaContent.ReTestingResults;
                }
            }
        }

       

        private bool retestMode = false;
        public bool RetestMode
        {
            get { return retestMode; }
            set
            {
                if (retestMode != value)
                {
                    retestMode = value;
                }
            }
        }

        public bool ContinueIsVisible
        {
            get
            {
                return statusViewModel.ContinueIsVisible;
            }
        }
        public bool CanContinue
        {
            get
            {
                // Caliburn.Micro's naming convention uses CanContinue to enable the Continue
                // action, so the button is usable exactly when it is visible.
                return statusViewModel.ContinueIsVisible;
            }
        }

        public void Continue()
        {
            // This needs the matching sequence to have arrived through ContentView. Otherwise the
            // field is null and the lookup throws.
            if (RetestMode)
            {
                // Records Minor if any row is Minor. Every other mix of row statuses records Pass.
                session.TestingStatus = retestSequenceViewModel.DisplayModel.Values.Any(v => v.Status == TestStatus.Minor)
                    ? TestStatus.Minor : TestStatus.Pass;
                eventAggregator.PublishOnUIThread(new RetestPageContinueEvent());
            }
            else
            {
                session.TestingStatus = testSequenceViewModel.DisplayModel.Values.Any(v => v.Status == TestStatus.Minor)
                    ? TestStatus.Minor : TestStatus.Pass;
                eventAggregator.PublishOnUIThread(new TestingContinueEvent());
            }
        }

      
        public void UpdateCurrentTestStatus(List<TestResult> testResults)
        {
            if (testResults != null)
            {
                foreach (var testResult in testResults)
                {
                    try
                    {
                        // Each result goes to the first row whose Name equals TestName. No match,
                        // or no retest sequence yet, throws inside the try, and that result is
                        // skipped. Details is replaced by a new one-entry list. A missing measured
                        // value shows as 0.00, and N2 rounds 3.456 to 3.46.
                        retestSequenceViewModel.DisplayModel.Values.First(v => v.Name == testResult.TestName).Status = testResult.Status;
                        retestSequenceViewModel.DisplayModel.Values.First(v => v.Name == testResult.TestName).Details = new List<EOLRetestStepViewModel>();
                        retestSequenceViewModel.DisplayModel.Values.First(v => v.Name == testResult.TestName).Details.Add(new EOLRetestStepViewModel(testResult.LogMessage, (testResult.MeasuredValue ?? 0).ToString("N2"), testResult.Condition, testResult.Status));
                    }
                    catch { }
                }
            }
        }

        public void Handle(DeviceDisconnectedEvent message)
        {
            // A disconnected device stops whichever sequences have been received so far.
            StopTests();
        }

        public void StopTests()
        {
            if (this.testSequenceViewModel != null)
                this.testSequenceViewModel.StopTests();
            if (this.retestSequenceViewModel != null)
                this.retestSequenceViewModel.StopTests();
        }

        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public void RetestAll()
        {
            //check to see if this is retest or test
            if (!RetestMode)
            {
                //Bring up popup
                RetestPopupViewModel retestPopup = new RetestPopupViewModel(testRepository, resourceManager);
                eventAggregator.PublishOnUIThread(retestPopup);
                // OnlyOnRanToCompletion means a canceled popup starts nothing, while a submitted
                // reason ID is passed to ExecuteAllTestsAsync. The lambda reads the sequence field
                // when the popup completes, not when it opens.
                retestPopup.TaskCompletionSource.Task.ContinueWith(t => testSequenceViewModel.ExecuteAllTestsAsync(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            else
            {
                RetestPopupViewModel retestPopup = new RetestPopupViewModel(testRepository, resourceManager);
                eventAggregator.PublishOnUIThread(retestPopup);
                // Same flow as above, but the reason ID starts the retest sequence.
                retestPopup.TaskCompletionSource.Task.ContinueWith(t => retestSequenceViewModel.ExecuteAllTestsAsync(t.Result), TaskContinuationOptions.OnlyOnRanToCompletion);
            }
        }

        public void Resume()
        {
            // Resumes only while the gauge screen is up in normal mode and a test sequence exists.
            // ExecuteAllTestsAsync gets null where RetestAll passes a reason ID.
            if (statusViewModel.Kind == MainAreaContent.Testing && testSequenceViewModel != null)
            {
                testSequenceViewModel.ExecuteAllTestsAsync(null);
            }
        }
    }
}

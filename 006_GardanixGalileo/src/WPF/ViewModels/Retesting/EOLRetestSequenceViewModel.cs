/*
 * Drives a retest sequence: each TestFile becomes a numbered EOLRetestViewModel row, and scripts
 * run one at a time through ReTestObject.ExecuteTestAsync. Each finished task's outcome is mapped
 * onto the row's Status and step Details. The display model flattens rows, plus the steps of
 * expanded rows, into AllRows for the grid. One CancellationTokenSource is shared by the sequence
 * loop and the running script; StopTests cancels it and installs a fresh one. The logger receives
 * the rows as Results, and each run is bracketed by StartTestRun and EndTestRun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.WPF.ViewModels.Testing;
using System.Threading;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application ;
using Gardanix.Galileo.Library.Logging ;

namespace Gardanix.Galileo.WPF.ViewModels.Retesting
{
    #region DisplayViewModel

    public class EOLRetestSequenceDisplayViewModel : PropertyChangedBase
    {
        private IList<EOLRetestViewModel> _Values;

        private bool _ShowRetestColumn;

        public EOLRetestSequenceDisplayViewModel() { ShowRetestColumn = true; }

        /// <summary>
        /// AllRows is recomputed on every enumeration: rows A (expanded, two steps) and B yield A,
        /// A's first step, A's second step, B. A change to IsExpanded or Details is only seen after
        /// a notification for AllRows.
        /// </summary>
        public IEnumerable<IEOLRetestRowViewModel> AllRows { get { return Values.SelectMany(r => GetAllRows(r)); } }

        private IEnumerable<IEOLRetestRowViewModel> GetAllRows(EOLRetestViewModel model)
        {
            yield return model;

            // A collapsed row, or one whose Details is empty, contributes only itself.
            if (model.IsExpanded)
            {
                foreach (IEOLRetestRowViewModel child in model.Details)
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Details are replaced or appended without raising any notification, so this is called
        /// after each test to make bindings re-read both the list and the flattened rows.
        /// </summary>
        public void RefreshUI()
        {
            NotifyOfPropertyChange(() => Values);
            NotifyOfPropertyChange(() => AllRows);
        }

        public IList<EOLRetestViewModel> Values
        {
            get { return _Values; }
            set
            {
                // The comparison is by reference, so reassigning the same list after changing it
                // raises nothing; call RefreshUI for that case.
                if (_Values != value)
                {
                    _Values = value;
                    RefreshUI();
                }
            }
        }

        public bool ShowRetestColumn
        {
            get { return _ShowRetestColumn; }
            set
            {
                if (_ShowRetestColumn != value)
                {
                    _ShowRetestColumn = value;
                    NotifyOfPropertyChange(() => ShowRetestColumn);
                }
            }
        }
    }

    #endregion

    public class EOLRetestSequenceViewModel : PropertyChangedBase
    {
        private readonly IEventAggregator eventAggregator;

        private readonly Library.Application.IDialogService dialogService;

        private readonly IMachineController machineInteraction;

        private readonly PythonTesting.ReTestRunLogger logger;

        private readonly IApplicationResourcesManager resourceManager;

        private readonly ITestLoggingRepository testRepository;

        private readonly IConfigTranslator scriptTranslator;

        private readonly Dictionary<string, string> barcodeParameters;

        private CancellationTokenSource cancellationTokenSource;

        public EOLRetestSequenceViewModel(IEventAggregator eventAggregator,
            Library.Application.IDialogService dialogService,
            IMachineController machineInteraction,
            IEnumerable<TestFile> tests,
            PythonTesting.ReTestRunLogger logger,
            ITestLoggingRepository testRepository,
            IApplicationResourcesManager resourceManager,
            IConfigTranslator scriptTranslator,
            Dictionary<string, string> barcodeParameters)
        {
            this.testRepository = testRepository;
            this.resourceManager = resourceManager;
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
            this.machineInteraction = machineInteraction;

            DisplayModel = new EOLRetestSequenceDisplayViewModel();
            // Step numbers come from the position in tests plus one, so the third file is step 3.
            // Each row gets back-references to this sequence, for retesting, and to the display
            // model, for AllRows notifications.
            DisplayModel.Values = tests.Select((t, i) => new EOLRetestViewModel(this, this.DisplayModel, i + 1, t, scriptTranslator)).ToList();
            this.logger = logger;
            this.scriptTranslator = scriptTranslator;
            this.barcodeParameters = barcodeParameters;
            // The logger is given the row list as its Results.
            this.logger.Results = DisplayModel.Values;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public EOLRetestSequenceDisplayViewModel DisplayModel { get; set; }

        public async Task ExecuteAllTestsAsync(int? retestReasonID = null)
        {
            // The token is captured once: StopTests cancels the current source and then replaces
            // it, and this loop keeps watching the cancelled token.
            CancellationToken token = cancellationTokenSource.Token;

            this.logger.RetestReasonID = retestReasonID;
            this.logger.StartTestRun();

            foreach (EOLRetestViewModel model in DisplayModel.Values)
            {
                // Cancellation is checked only between tests. After a break, EndTestRun still
                // runs.
                if (token.IsCancellationRequested) break;
                await ExecuteTestScriptAsync(model);
            }

            this.logger.EndTestRun();
        }

        internal Task ExecuteTestScriptAsync(EOLRetestViewModel model)
        {
            GaugesViewModel gaugesViewModel = new GaugesViewModel();
            this.eventAggregator.PublishOnUIThread(gaugesViewModel);
            // A new Details list is set before the run, so the script's steps and the status
            // mapping below start from an empty list. The gauges view model is published on the UI
            // thread and passed to the script.
            model.Details = new List<EOLRetestStepViewModel>();
            model.Status = TestStatus.Running;

            // The continuation task is what gets returned, so awaiting this call also waits for
            // the status mapping and UI refresh.
            return PythonTesting.ReTestObject.ExecuteTestAsync(gaugesViewModel, model, this.dialogService, this.machineInteraction, this.logger, scriptTranslator, barcodeParameters, model.TestFile.Contents, this.cancellationTokenSource).ContinueWith(t =>
            {
                // A cancelled task sets neither flag and has no Exception, so the row keeps
                // Running status and only the refresh runs.
                bool caughtException = t.Status == TaskStatus.Faulted;
                bool ranToCompletion = t.Status == TaskStatus.RanToCompletion;

                if (t.Exception != null)
                {
                    // If the script raises PythonScriptExitException("Motor stalled"), a Fail step
                    // "Motor stalled" is added and the completed branch then sets the row to Fail.
                    var exitException = t.Exception.InnerExceptions.OfType<PythonTesting.PythonScriptExitException>().FirstOrDefault();
                    if (exitException != null)
                    {
                        caughtException = false;
                        ranToCompletion = true;
                        model.Details.Add(new EOLRetestStepViewModel(exitException.Message, null, null, TestStatus.Fail));
                    }
                }

                if (caughtException)
                {
                    model.Status = TestStatus.Error;
                    // Any other fault sets Error and records the whole aggregate exception text,
                    // including inner exceptions, as one Error step.
                    model.Details.Add(new EOLRetestStepViewModel(t.Exception.ToString(), null, null, TestStatus.Error));
                }
                else if (ranToCompletion)
                {
                    // Failed when any step failed; otherwise a warning wins, else Passed,
                    // including when the script added no steps.
                    if (model.Details.Any(r => r.Status == TestStatus.Fail))
                    {
                        model.Status = TestStatus.Fail;
                    }
                    else if (model.Details.Any(r => r.Status == TestStatus.Warning))
                    {
                        model.Status = TestStatus.Warning;
                    }
                    else
                    {
                        model.Status = TestStatus.Pass;
                    }
                }

                this.DisplayModel.RefreshUI();
                // Publishing the sequence itself lets subscribers react each time one test
                // finishes.
                this.eventAggregator.PublishOnUIThread(this);
            });
        }

        /// <summary>
        /// Opens the retest popup and waits on its TaskCompletionSource. Only when that task ran to
        /// completion is its result used as the reason ID and the single test run, bracketed by
        /// StartTestRun and EndTestRun.
        /// </summary>
        internal void Retest(EOLRetestViewModel testViewModel)
        {
            Testing.RetestPopupViewModel popup = new Testing.RetestPopupViewModel(this.testRepository, this.resourceManager);
            this.eventAggregator.PublishOnUIThread(popup);
            popup.TaskCompletionSource.Task.ContinueWith(async t =>
            {
                this.logger.RetestReasonID = t.Result;
                this.logger.StartTestRun();

                await this.ExecuteTestScriptAsync(testViewModel);
                this.logger.EndTestRun();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void StopTests()
        {
            cancellationTokenSource.Cancel();
            // Tests started after this get an uncancelled source. The source already passed to a
            // running script stays cancelled.
            cancellationTokenSource = new CancellationTokenSource(); // Reset token
        }
    }

    /// <summary>
    /// Designer preview data: null services, three test files with empty contents, fixed statuses,
    /// and sample steps.
    /// </summary>
    public class EOLRetestSequenceDesignerViewModel : EOLRetestSequenceViewModel
    {
        public EOLRetestSequenceDesignerViewModel()
            : base(null, null, null, new[] { "01-First Test", "02-Another Test", "03-Last Test" }.Select(s => new TestFile(s, string.Empty)), new PythonTesting.ReTestRunLogger(null, null), null, null, null, null)
        {
            DisplayModel.Values[0].Status = TestStatus.Fail;
            DisplayModel.Values[1].Status = TestStatus.Warning;
            DisplayModel.Values[2].Status = TestStatus.Running;
            DisplayModel.Values[0].Details = new[] { new EOLRetestStepViewModel("checking motor", "23", "10 < x < 50", TestStatus.Fail) };
            // Expanding the first row puts its one step into AllRows. The second row stays
            // collapsed, so its two steps are hidden.
            DisplayModel.Values[0].IsExpanded = true;
            DisplayModel.Values[1].Details = new[] { new EOLRetestStepViewModel("check 12", "3", "1 < x < 500", TestStatus.Fail), new EOLRetestStepViewModel("check 24", "43", "10 < x < 20", TestStatus.Warning) };
        }
    }
}

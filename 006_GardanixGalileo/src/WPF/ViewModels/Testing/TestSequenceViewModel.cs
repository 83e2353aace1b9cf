/*
 * Runs a test sequence: each TestFile becomes a numbered TestViewModel row, and scripts run one at
 * a time through TestObject.ExecuteTestAsync. Each task's outcome is mapped onto the row's Status
 * and step Details. One CancellationTokenSource is shared by the sequence loop and the running
 * script; StopTests cancels it and installs a fresh one. The logger receives the rows as Results
 * and brackets a full run. TestSequenceDesignerViewModel builds a fixed three-row sample for
 * previews.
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

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    public class TestSequenceViewModel : PropertyChangedBase
    {
        private readonly IEventAggregator eventAggregator;

        private readonly Library.Application.IDialogService dialogService;

        private readonly IMachineController machineInteraction;

        private readonly PythonTesting.TestRunLogger logger;

        private readonly IApplicationResourcesManager resourceManager;

        private readonly ITestLoggingRepository testRepository;

        private readonly Library.Application.IConfigTranslator scriptTranslator;

        private readonly Dictionary<string, string> barcodeParameters;

        private CancellationTokenSource cancellationTokenSource;

        public TestSequenceViewModel(IEventAggregator eventAggregator,
            Library.Application.IDialogService dialogService,
            IMachineController machineInteraction,
            IEnumerable<TestFile> tests,
            PythonTesting.TestRunLogger logger,
            Library.Logging.ITestLoggingRepository testRepository,
            Library.Application.IApplicationResourcesManager resourceManager,
            Library.Application.IConfigTranslator scriptTranslator,
            Dictionary<string, string> barcodeParameters)
        {
            this.testRepository = testRepository;
            this.resourceManager = resourceManager;
            this.eventAggregator = eventAggregator;
            this.dialogService = dialogService;
            this.machineInteraction = machineInteraction;

            DisplayModel = new TestSequenceDisplayViewModel();
            // Step numbers are the position plus one. Each row keeps references to this sequence
            // and the display model, for retests and AllRows notifications.
            DisplayModel.Values = tests.Select((t, i) => new TestViewModel(this, this.DisplayModel, i + 1, t, scriptTranslator)).ToList();
            this.logger = logger;
            this.scriptTranslator = scriptTranslator;
            this.barcodeParameters = barcodeParameters;
            this.logger.Results = DisplayModel.Values;
            cancellationTokenSource = new CancellationTokenSource();
        }

        public TestSequenceDisplayViewModel DisplayModel { get; set; }

        public async Task ExecuteAllTestsAsync(int? retestReasonID = null)
        {
            // Captured once, so the cancel done by StopTests is still seen here after the source
            // is swapped.
            CancellationToken token = cancellationTokenSource.Token;

            this.logger.RetestReasonID = retestReasonID;
            this.logger.StartTestRun();

            foreach (TestViewModel model in DisplayModel.Values)
            {
                // Checked only between tests. A break still reaches EndTestRun.
                if (token.IsCancellationRequested) break;
                await ExecuteTestScriptAsync(model);
            }

            this.logger.EndTestRun();
        }

        internal Task ExecuteTestScriptAsync(TestViewModel model)
        {
            GaugesViewModel gaugesViewModel = new GaugesViewModel();
            this.eventAggregator.PublishOnUIThread(gaugesViewModel);
            // A new Details list ensures the status mapping sees only this run's steps.
            model.Details = new List<TestStepViewModel>();
            model.Status = TestStatus.Running;

            // The returned task is the continuation, so callers wait for the status mapping and
            // the refresh as well.
            return PythonTesting.TestObject.ExecuteTestAsync(gaugesViewModel, model, this.dialogService, this.machineInteraction, this.logger, scriptTranslator, barcodeParameters, model.TestFile.Contents, this.cancellationTokenSource).ContinueWith(t =>
            {
                // A cancelled task sets neither flag, leaving the row in Running.
                bool caughtException = t.Status == TaskStatus.Faulted;
                bool ranToCompletion = t.Status == TaskStatus.RanToCompletion;

                if (t.Exception != null)
                {
                    // A script exit exception turns the fault into completion: its message becomes
                    // a Fail step, so the row ends as Fail.
                    var exitException = t.Exception.InnerExceptions.OfType<PythonTesting.PythonScriptExitException>().FirstOrDefault();
                    if (exitException != null)
                    {
                        caughtException = false;
                        ranToCompletion = true;
                        model.Details.Add(new TestStepViewModel(exitException.Message, null, null, TestStatus.Fail));
                    }
                }

                if (caughtException)
                {
                    model.Status = TestStatus.Error;
                    // Any other fault records the full aggregate exception text as an Error step.
                    model.Details.Add(new TestStepViewModel(t.Exception.ToString(), null, null, TestStatus.Error));
                }
                else if (ranToCompletion)
                {
                    // Failed when any step failed; otherwise Warning or Passed. A run with no steps
                    // counts as Passed.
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

                // Details were changed without notifications, so both Values and AllRows are
                // re-raised before the sequence is published as updated.
                this.DisplayModel.RefreshUI();
                this.eventAggregator.PublishOnUIThread(this);
            });
        }

        internal void Retest(TestViewModel testViewModel)
        {
            RetestPopupViewModel popup = new RetestPopupViewModel(this.testRepository, this.resourceManager);
            this.eventAggregator.PublishOnUIThread(popup);
            // This runs only if the popup's task ran to completion; its result becomes the retest
            // reason ID.
            popup.TaskCompletionSource.Task.ContinueWith(async t =>
            {
                this.logger.RetestReasonID = t.Result;

                await this.ExecuteTestScriptAsync(testViewModel);

                this.logger.EndTestRun();
            }, TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        public void StopTests()
        {
            cancellationTokenSource.Cancel();
            // A new source lets later tests start uncancelled.
            cancellationTokenSource = new CancellationTokenSource(); // Reset token
        }
    }

    /// <summary>
    /// Designer preview: null services, empty test files, preset statuses, and one expanded row.
    /// </summary>
    public class TestSequenceDesignerViewModel : TestSequenceViewModel
    {
        public TestSequenceDesignerViewModel()
            : base(null, null, null, new[] { "01-First Test", "02-Another Test", "03-Last Test" }.Select(s => new TestFile(s, string.Empty)), new PythonTesting.TestRunLogger(null, null), null, null, null, null)
        {
            DisplayModel.Values[0].Status = TestStatus.Fail;
            DisplayModel.Values[1].Status = TestStatus.Warning;
            DisplayModel.Values[2].Status = TestStatus.Running;
            DisplayModel.Values[0].Details = new[] { new TestStepViewModel("checking motor", "23", "10 < x < 50", TestStatus.Fail ) };
            DisplayModel.Values[0].IsExpanded = true;
            DisplayModel.Values[1].Details = new[] { new TestStepViewModel("check 12", "3", "1 < x < 500", TestStatus.Fail), new TestStepViewModel("check 24", "43", "10 < x < 20", TestStatus.Warning) };
        }
    }
}

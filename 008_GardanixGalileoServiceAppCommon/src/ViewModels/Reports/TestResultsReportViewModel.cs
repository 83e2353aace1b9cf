using AutoMapper;
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.Library.Reporting.MachineReports;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.ViewModels.ComponentTracing;
using Gardanix.Galileo.WPF.ViewModels.Testing;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    /// <summary>
    /// Class TestResultsReportViewModel.
    /// </summary>
    /// <seealso cref="Gardanix.Galileo.ServiceApp.Common.ViewModels.MainAreaContentViewModel" />
    public class TestResultsReportViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// The report repository instance for this Test Results report.
        /// </summary>
        private Library.Reporting.IReportRepository _reportRepository;

        /// <summary>
        /// The config translator object
        /// </summary>
        private IConfigTranslator _configTranslator;

        /// <summary>
        /// The checklist repository instance for this Test Results report.
        /// </summary>
        private IChecklistRepository _checklistRepository;

        /// <summary>
        /// The firmware update repository instance for this Test Results report.
        /// </summary>
        private IFirmwareUpdateLogRepository _firmwareUpdateRepository;

        /// <summary>
        /// The results of the selected tests on the machine
        /// </summary>
        private TestResultsReport _currentTestResults;

        /// <summary>
        /// The full checklist results
        /// </summary>
        private List<ChecklistHistoryItem> _currentChecklistResults;

        /// <summary>
        /// The full results of the applied firmware
        /// </summary>
        private ConfigFirmwareResultsViewModel _currentOtherResults;

        /// <summary>
        /// The resources instance for the application.
        /// </summary>
        private IApplicationResourcesManager _resources;

        /// <summary>
        /// The session repository.
        /// </summary>
        private ISessionRepository _sessionRepository;

        /// <summary>
        /// The dialog service instance for the application.
        /// </summary>
        private IDialogService _dialogService;

        /// <summary>
        /// The text translator instance for the application.
        /// </summary>
        private ITextTranslator _textTranslator;

        /// <summary>
        /// The window manager instance
        /// </summary>
        private IWindowManager _windowManager;

        private TestResultsReportHeaderViewModel _headerViewModel;

        /// <summary>
        /// The component trace repository instance for this Component Tracing View.
        /// </summary>
        private IComponentTraceRepsitory _componentTraceRepository;

        /// <summary>
        /// The full component results
        /// </summary>
        private List<ComponentTrace> _currentComponents;

        /// <summary>
        /// Initializes a new instance of the <see cref="TestResultsReportViewModel" /> class.
        /// </summary>
        /// <param name="reportRepository">The report repository.</param>
        /// <param name="checklistRepository">The checklist repository.</param>
        /// <param name="resources">The resources.</param>
        /// <param name="firmwareUpdateRepository">The firmware update repository.</param>
        /// <param name="sessionRepository">The session repository.</param>
        /// <param name="dialogService">The dialog service.</param>
        /// <param name="textTranslator">The text translator.</param>
        /// <param name="windowManager">The window manager.</param>
        public TestResultsReportViewModel(
            IReportRepository reportRepository,
            IChecklistRepository checklistRepository,
            IApplicationResourcesManager resources,
            IFirmwareUpdateLogRepository firmwareUpdateRepository,
            ISessionRepository sessionRepository,
            IDialogService dialogService,
            ITextTranslator textTranslator,
            IWindowManager windowManager,
            USBConnectionManager connectionManager,
            IComponentTraceRepsitory componentTraceRepository)
        {
            _reportRepository = reportRepository;
            _checklistRepository = checklistRepository;
            _firmwareUpdateRepository = firmwareUpdateRepository;
            _sessionRepository = sessionRepository;
            _resources = resources;
            _dialogService = dialogService;
            _windowManager = windowManager;
            _textTranslator = textTranslator;
            _componentTraceRepository = componentTraceRepository;

            // The header receives this instance, and the header's quality report flag is set from
            // LoadReport.
            _headerViewModel = new TestResultsReportHeaderViewModel(this);
            if (connectionManager.IsConnected)
            {
                // The serial number is prefilled only when a machine is connected at construction
                // time. Otherwise the user must enter it.
                SerialNumber = connectionManager.SystemAPI.SystemInfo.MachineSerialNumber;
            }
        }

        /// <summary>
        /// Loads report data based on the serial number
        /// </summary>
        public void LoadReport()
        {
            WaitingImageIsVisible = true;
            // The order matters. Test results must load before the checklist, and both before
            // NoResultsIsVisible and the quality report flag are computed from them.
            LoadTestResults();
            LoadChecklistResults();
            LoadOtherResults();
            LoadComponentResults();
            // Only test and checklist data decide the "no results" state. Firmware logs and traced
            // components are not considered.
            NoResultsIsVisible = !HasTestResults() && !HasChecklistResults();
            WaitingImageIsVisible = false;
            ReportResultsIsChecked = true;
            // This is evaluated after every load so the header shows the print option only when
            // printable data exists.
            _headerViewModel.QualityReportIsVisible = CanPrintCustomerQualityReport;
            // Loading the checklist may have switched the view to the checklist through the
            // SelectedSession setter. Calling this last brings the screen back to the test
            // results.
            ShowTests();
        }

        /// <summary>
        /// Loads the checklist results.
        /// </summary>
        private void LoadChecklistResults()
        {
            _currentChecklistResults = _checklistRepository.GetChecklistHistory(SerialNumber, null).ToList();
            // No history means an empty list and no selection, so HasChecklistResults stays false.
            if (_currentChecklistResults.Count == 0)
            {
                Sessions = new BindableCollection<ChecklistHistoryItem>();
                SelectedSession = null;
                return;
            }

            // Start times are converted to local time in place on the loaded items, before they
            // are bound to the list.
            _currentChecklistResults.ForEach(i => i.Session.UtcStartTime = i.Session.UtcStartTime.ToLocalTime());

            Sessions = new BindableCollection<ChecklistHistoryItem>(_currentChecklistResults);
            // Setting SelectedSession runs ShowChecklist through its setter. That switches
            // ContentView to the checklist and checks the checklist tab.
            SelectedSession = _currentChecklistResults[0];
        }

        /// <summary>
        /// Loads the firmware and config update results
        /// </summary>
        private void LoadOtherResults()
        {
            List<FirmwareUpdateLog> firmwareLogs = _firmwareUpdateRepository.GetFirmwareUpdateLogsBySerial(SerialNumber).ToList();
            EOLSession session = _sessionRepository.GetEOLSessionsByBarcode(SerialNumber).FirstOrDefault();
            // Used as the config barcode when no EOL session exists for this serial number.
            // Otherwise the first session returned supplies it.
            string barcode = ""; 
            if(session != null)
            {
                barcode = session.ConfigBarcodeScan;
            }
            _currentOtherResults = new ConfigFirmwareResultsViewModel(firmwareLogs, _resources, barcode);
        }

        /// <summary>
        /// Loads the component results
        /// </summary>
        private void LoadComponentResults()
        {
            _currentComponents = _componentTraceRepository.SearchComponents(new Library.Logging.ComponentSearch()
            {
                SerialNumber = SerialNumber
            });
        }

        /// <summary>
        /// Loads the test results.
        /// </summary>
        private void LoadTestResults()
        {
            // Cleared first so a translator built for an earlier serial number is not reused when
            // this run's config cannot be loaded. In that case names stay untranslated.
            _configTranslator = null;
            _currentTestResults = _reportRepository.TestResults(new TestResultsReportParams() { SerialNumber = SerialNumber });
            // No runs means an empty list and no selection. The null selection keeps
            // HasTestResults false.
            if (_currentTestResults.TestRuns.Count == 0)
            {
                TestRuns = new BindableCollection<TestRunViewModel>();
                SelectedTestRun = null;
                return;
            }

            // Start times are converted to local time in place on the loaded runs, before their
            // view models are built.
            _currentTestResults.TestRuns.ForEach(r => r.StartTime = r.StartTime.ToLocalTime());

            // Each run is paired with the session whose SessionID matches, or with null when no
            // such session was returned.
            TestRuns = new BindableCollection<TestRunViewModel>(_currentTestResults.TestRuns.Select(r => new TestRunViewModel(r, _currentTestResults.Sessions.FirstOrDefault(s => s.SessionID == r.SessionID))));
            // Setting SelectedTestRun runs ShowTests through its setter. The first run in the
            // repository's order becomes the selection.
            SelectedTestRun = TestRuns[0];

            //Create translator for this specific test sequence
            MachineConfig machineConfig;
            ushort productID;
            // The product ID is read as hexadecimal and must fit in a ushort. For example, "1A2B"
            // gives 6699, while anything above FFFF or not hex fails and skips translation. Only
            // the first run's model and product ID select the config.
            if (ushort.TryParse(SelectedTestRun.HexProductID, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.DefaultThreadCurrentCulture, out productID)
                && _resources.TryLoadMachineConfig(SelectedTestRun.ModelName, productID, out machineConfig))
            {
                _configTranslator = new MachineConfigTranslator(machineConfig, _resources, true);
                foreach (var run in _currentTestResults.TestResultsByRun)
                {
                    foreach (var item in _currentTestResults.TestResultsByRun.Values.SelectMany(v => v))
                    {
                        // Test names and log messages are overwritten in place with their
                        // translations. ShowTests grouping and the report's grouping then work on
                        // the translated text.
                        item.TestName = _configTranslator.GetTranslation(item.TestName);
                        item.LogMessage = _configTranslator.GetTranslation(item.LogMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Shows the checklist.
        /// </summary>
        public void ShowChecklist()
        {
            if (!HasChecklistResults())
            {
                // With no checklist data an empty grid is shown, and the checklist tab is not
                // checked.
                ContentView = new WPF.ViewModels.Checklist.ChecklistGridViewModel(Enumerable.Empty<FullChecklistQuestion>(), new Dictionary<int, ChecklistAnswer>(), _resources, _dialogService, _textTranslator, false);
                return;
            }

            // HasChecklistResults has already confirmed a history item with this SessionID exists,
            // so First cannot throw here.
            ChecklistHistoryItem history = _currentChecklistResults.First(i => i.Session.SessionID == SelectedSession.Session.SessionID);
            // Answers are keyed by question ID, and ToDictionary throws if one history item holds
            // two answers to the same question.
            ContentView = new WPF.ViewModels.Checklist.ChecklistGridViewModel(history.Questions, history.Answers.ToDictionary(k => k.ChecklistQuestionID), _resources, _dialogService, _textTranslator, false);
            ChecklistResultsIsChecked = true;
        }

        /// <summary>
        /// Shows the firmware and config update results
        /// </summary>
        public void ShowOther()
        {
            if (!HasOtherResults())
            {
                // Without loaded results an empty firmware view is shown, and the tab is not
                // checked.
                ContentView = new ConfigFirmwareResultsViewModel(Enumerable.Empty<FirmwareUpdateLog>(), _resources, "");
                return;
            }
            ContentView = _currentOtherResults;
            OtherResultsIsChecked = true;
        }

        /// <summary>
        /// Shows the test results.
        /// </summary>
        public void ShowTests()
        {
            TestSequenceDisplayViewModel displayModel = new WPF.ViewModels.Testing.TestSequenceDisplayViewModel() { ShowRetestColumn = false };

            // An empty test grid is shown when no run is selected or the selected run has no
            // results.
            if (!HasTestResults())
            {
                displayModel.Values = new List<TestViewModel>();
                ContentView = displayModel;
                return;
            }

            // Results of the selected run are grouped by test name, so several rows with the same
            // TestName become one test entry. The entries are numbered from 1 in group order.
            List<IGrouping<string, TestResult>> results = _currentTestResults.TestResultsByRun[SelectedTestRun.TestRunID].GroupBy(t => t.TestName).ToList();

            int resultNumber = 0;
            displayModel.Values = results.Select(r => new TestViewModel(
                sequenceViewModel: null,
                sequenceDisplayModel: displayModel,
                step: ++resultNumber,
                testFile: new TestFile(r.First().TestName, ""),
                scriptTranslator: _configTranslator)
            {
                // A test counts as passed only if, for every distinct log message in it, the
                // newest result (highest TestResultID) passed. Older failures are overridden by a
                // later retry. For example, step A failing with ID 10 and passing with ID 14, plus
                // step B passing with ID 12, gives Passed. If step B's newest result failed, the
                // whole test is Failed.
                Status = r.GroupBy(res => res.LogMessage).All(g => g.OrderByDescending(tr => tr.TestResultID).First().Status == TestStatus.Pass) ? TestStatus.Pass : TestStatus.Fail,
                Details = r.Select(d => new TestStepViewModel(d.LogMessage, d.MeasuredValue.HasValue ? d.MeasuredValue.Value.ToString() : d.Result, d.Condition, d.Status)).ToList()
            }).ToList();
            ContentView = displayModel;
            TestResultsIsChecked = true;
        }

        /// <summary>
        /// Shows the Component tracing results.
        /// </summary>
        public void ShowComponents()
        {
            ComponentTraceGridViewModel display = new ComponentTraceGridViewModel();
            // Null components leave the grid empty rather than failing.
            if(_currentComponents != null)
            {
                display.ShowLogs(_currentComponents);
            }

            ContentView = display;
        }

        /// <summary>
        /// Prints the report for the current unit
        /// </summary>
        public void PrintCustomerQualityReport()
        {
            // Checklist answers are fetched fresh here rather than taken from the loaded history.
            // Only questions that have an answer are looked up.
            IEnumerable<ChecklistAnswer> checklistanswers = _checklistRepository.GetLatestAnswers(SerialNumber, null);
            IEnumerable<FullChecklistQuestion> checklistQuestions = _checklistRepository.SearchQuestions(new ChecklistQuestionSearch()
            {
                QuestionIDs = checklistanswers.Select(s => s.ChecklistQuestionID).ToList()
            });
            // The report keeps one result per log message across all runs: the one with the
            // highest TestResultID. A step repeated in several runs therefore appears once, with
            // its newest outcome.
            List<TestResult> tests = _currentTestResults.TestResultsByRun.SelectMany(k => k.Value).GroupBy(t => t.LogMessage).Select(t => t.OrderByDescending(o => o.TestResultID).First()).ToList();

            CustomerQualityReportViewModel reportresults = new CustomerQualityReportViewModel(
                _sessionRepository.GetEOLSessionsByBarcode(SerialNumber).OrderBy(s => s.UtcStartTime).Last(),
                tests,
                checklistQuestions,
                checklistanswers.ToDictionary(a => a.ChecklistQuestionID),
                _configTranslator);
            ReportPopupViewModel reportPopup = new ReportPopupViewModel(
                _textTranslator.GetTranslation(
                    "QualityReport",
                    "Quality Report"),
                reportresults);
            _windowManager.ShowDialog(reportPopup);
        }
        /// <summary>
        /// Determines whether this instance has test run and a session selected that has test results
        /// </summary>
        /// <returns></returns>
        private bool HasTestResults()
        {
            // This is true only when the selected run has an entry in TestResultsByRun. A run
            // without results counts as none.
            return _currentTestResults != null &&
                SelectedTestRun != null &&
                _currentTestResults.TestResultsByRun.ContainsKey(SelectedTestRun.TestRunID);
        }


        /// <summary>
        /// Determines whether this instance has checklist results for the selected session.
        /// </summary>
        /// <returns></returns>
        private bool HasChecklistResults()
        {
            // Matching is by SessionID, not by reference, against the loaded history.
            return _currentChecklistResults != null &&
                SelectedSession != null &&
                _currentChecklistResults.Any(h => h.Session.SessionID == SelectedSession.Session.SessionID);
        }
        /// <summary>
        /// Determines whether this instance has firmware/config update results
        /// </summary>
        /// <returns></returns>
        private bool HasOtherResults()
        {
            return _currentOtherResults != null;
        }

        #region Load Report

        /// <summary>
        /// Gets a value indicating whether this instance can load report.
        /// </summary>
        /// <value><c>true</c> if this instance can load report; otherwise, <c>false</c>.</value>
        public bool CanLoadReport
        {
            // A blank or whitespace-only serial number disables loading.
            get { return !string.IsNullOrWhiteSpace(SerialNumber); }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can print the customer quality report.
        /// </summary>
        /// <value><c>true</c> if this instance can print the customer quality report; otherwise, <c>false</c>.</value>
        public bool CanPrintCustomerQualityReport
        {
            // Both data sets must have loaded, and at least one of them must contain entries. Test
            // runs alone or checklist history alone is enough.
            get { return _currentChecklistResults != null && _currentTestResults != null &&
                    _currentTestResults.TestResultsByRun != null &&
                   (_currentChecklistResults.Any() || _currentTestResults.TestRuns.Any()); }
        }
        private bool _ReportResultsIsChecked;

        /// <summary>
        /// Gets or sets a value indicating whether [report results is checked].
        /// </summary>
        /// <value><c>true</c> if [report results is checked]; otherwise, <c>false</c>.</value>
        public bool ReportResultsIsChecked
        {
            get { return _ReportResultsIsChecked; }
            set
            {
                if (_ReportResultsIsChecked != value)
                {
                    _ReportResultsIsChecked = value;
                    NotifyOfPropertyChange(() => ReportResultsIsChecked);
                }
            }
        }
        private bool _WaitingImageIsVisible;
        /// <summary>
        /// Gets or sets a value indicating whether [waiting image is visible].
        /// </summary>
        /// <value><c>true</c> if [waiting image is visible]; otherwise, <c>false</c>.</value>
        public bool WaitingImageIsVisible
        {
            get { return _WaitingImageIsVisible; }
            set
            {
                if (_WaitingImageIsVisible != value)
                {
                    _WaitingImageIsVisible = value;
                    NotifyOfPropertyChange(() => WaitingImageIsVisible);
                }
            }
        }

        /// <summary>
        /// The serial number to use to search the Gardanix.Galileo IPC database for this test sequence instance's content.
        /// </summary>
        private string _SerialNumber;

        /// <summary>
        /// The view model to bind the Serial Number textbox to.
        /// </summary>
        public string SerialNumber
        {
            get { return _SerialNumber; }
            set
            {
                if (_SerialNumber != value)
                {
                    _SerialNumber = value;
                    NotifyOfPropertyChange(() => SerialNumber);
                    // Caliburn.Micro uses CanLoadReport as the guard for LoadReport, so it must be
                    // re-announced whenever the serial number changes.
                    NotifyOfPropertyChange(() => CanLoadReport);
                }
            }
        }

        #endregion

        #region Content View
        private object _ContentView;
        public object ContentView
        {
            get { return _ContentView; }
            set
            {
                // Comparison is by reference, so assigning the same view model instance again
                // raises no notification.
                if (_ContentView != value)
                {
                    _ContentView = value;
                    NotifyOfPropertyChange(() => ContentView);
                }
            }
        }
        #endregion

        #region Test Runs

        /// <summary>
        /// The test runs
        /// </summary>
        private BindableCollection<TestRunViewModel> _TestRuns;

        /// <summary>
        /// List of each test run on the machine
        /// </summary>
        public BindableCollection<TestRunViewModel> TestRuns
        {
            get { return _TestRuns; }
            set
            {
                if (_TestRuns != value)
                {
                    _TestRuns = value;
                    NotifyOfPropertyChange(() => TestRuns);
                }
            }
        }

        /// <summary>
        /// The selected test run
        /// </summary>
        private TestRunViewModel _SelectedTestRun;

        /// <summary>
        /// The selected test run on the string
        /// </summary>
        public TestRunViewModel SelectedTestRun
        {
            get { return _SelectedTestRun; }
            set
            {
                if (_SelectedTestRun != value)
                {
                    _SelectedTestRun = value;
                    NotifyOfPropertyChange(() => SelectedTestRun);
                    // Every change of selection redraws the test view. This includes the change
                    // made during loading.
                    ShowTests();
                }
            }
        }
        #endregion

        #region No test Available

        /// <summary>
        /// No test Availible
        /// </summary>
        private bool _NoResultsIsVisible;

        /// <summary>
        /// This Test Results report has nothing to display.
        /// </summary>
        public bool NoResultsIsVisible
        {
            get { return _NoResultsIsVisible; }
            set
            {
                if (_NoResultsIsVisible != value)
                {
                    _NoResultsIsVisible = value;
                    NotifyOfPropertyChange(() => NoResultsIsVisible);
                }
            }
        }
        #endregion

        #region Checklist Results

        /// <summary>
        /// Tests Results is Checked
        /// </summary>
        private bool _TestResultsIsChecked;

        /// <summary>
        /// Gets or sets a value indicating whether the test results are selected.
        /// </summary>
        public bool TestResultsIsChecked
        {
            get { return _TestResultsIsChecked; }
            set
            {
                if (_TestResultsIsChecked != value)
                {
                    _TestResultsIsChecked = value;
                    if(value)
                    {
                        // The four tab flags behave like radio buttons. The other backing fields
                        // are written directly so their setters do not run and re-enter each
                        // other, and then each change is announced. Setting a flag to false clears
                        // only that one.
                        _ChecklistResultsIsChecked = !value;
                        _OtherResultsIsChecked = !value;
                        _ComponentResultsIsChecked = !value;
                        NotifyOfPropertyChange(() => ComponentResultsIsChecked);
                        NotifyOfPropertyChange(() => ChecklistResultsIsChecked);
                        NotifyOfPropertyChange(() => OtherResultsIsChecked);
                    }
                    NotifyOfPropertyChange(() => TestResultsIsChecked);
                }
            }
        }

        /// <summary>
        /// Checklist Results is Checked
        /// </summary>
        private bool _ChecklistResultsIsChecked;

        /// <summary>
        /// Gets or sets a value indicating whether the checklist results are selected.
        /// </summary>
        public bool ChecklistResultsIsChecked
        {
            get { return _ChecklistResultsIsChecked; }
            set
            {
                if (_ChecklistResultsIsChecked != value)
                {
                    _ChecklistResultsIsChecked = value;
                    if(value)
                    {
                        // The same exclusive-tab rule applies: checking the checklist tab clears
                        // the other three through their fields.
                        _TestResultsIsChecked = !value;
                        _OtherResultsIsChecked = !value;
                        _ComponentResultsIsChecked = !value;
                        NotifyOfPropertyChange(() => ComponentResultsIsChecked);
                        NotifyOfPropertyChange(() => TestResultsIsChecked);
                        NotifyOfPropertyChange(() => OtherResultsIsChecked);
                    }
                    NotifyOfPropertyChange(() => ChecklistResultsIsChecked);
                }
            }
        }

        /// <summary>
        /// Other Results is Checked
        /// </summary>
        private bool _OtherResultsIsChecked;

        /// <summary>
        /// Gets or sets a value indicating whether the firmware and config update results are selected.
        /// </summary>
        public bool OtherResultsIsChecked
        {
            get { return _OtherResultsIsChecked; }
            set
            {
                if (_OtherResultsIsChecked != value)
                {
                    _OtherResultsIsChecked = value;
                    if(value)
                    {
                        // The same exclusive-tab rule applies: checking the firmware/config tab
                        // clears the other three through their fields.
                        _ChecklistResultsIsChecked = !value;
                        _TestResultsIsChecked = !value;
                        _ComponentResultsIsChecked = !value;
                        NotifyOfPropertyChange(() => ComponentResultsIsChecked);
                        NotifyOfPropertyChange(() => ChecklistResultsIsChecked);
                        NotifyOfPropertyChange(() => TestResultsIsChecked);
                    }
                    NotifyOfPropertyChange(() => OtherResultsIsChecked);
                }
            }
        }

        /// <summary>
        /// Component Results is Checked
        /// </summary>
        private bool _ComponentResultsIsChecked;

        /// <summary>
        /// Gets or sets a value indicating whether the component results are selected.
        /// </summary>
        public bool ComponentResultsIsChecked
        {
            get { return _ComponentResultsIsChecked; }
            set
            {
                if (_ComponentResultsIsChecked != value)
                {
                    _ComponentResultsIsChecked = value;
                    if(value)
                    {
                        // The same exclusive-tab rule applies: checking the components tab clears
                        // the other three through their fields.
                        _ChecklistResultsIsChecked = !value;
                        _TestResultsIsChecked = !value;
                        _OtherResultsIsChecked = !value;
                        NotifyOfPropertyChange(() => ChecklistResultsIsChecked);
                        NotifyOfPropertyChange(() => TestResultsIsChecked);
                        NotifyOfPropertyChange(() => OtherResultsIsChecked);
                    }
                    NotifyOfPropertyChange(() => ComponentResultsIsChecked);
                }
            }
        }

        /// <summary>
        /// The checklist sessions
        /// </summary>
        private BindableCollection<ChecklistHistoryItem> _Sessions;

        /// <summary>
        /// List of each unique checklist attempt
        /// </summary>
        public BindableCollection<ChecklistHistoryItem> Sessions
        {
            get { return _Sessions; }
            set
            {
                if (_Sessions != value)
                {
                    _Sessions = value;
                    NotifyOfPropertyChange(() => Sessions);
                }
            }
        }

        /// <summary>
        /// The selected checklist attempts
        /// </summary>
        private ChecklistHistoryItem _SelectedSession;

        /// <summary>
        /// The selected checklist attempts on the string
        /// </summary>
        public ChecklistHistoryItem SelectedSession
        {
            get { return _SelectedSession; }
            set
            {
                if (_SelectedSession != value)
                {
                    _SelectedSession = value;
                    NotifyOfPropertyChange(() => SelectedSession);
                    // Every change of selection redraws the checklist view and switches to the
                    // checklist tab when data exists.
                    ShowChecklist();
                }
            }
        }
        #endregion

        /// <summary>
        /// Gets the side bar view.
        /// </summary>
        /// <value>The side bar view.</value>
        public override object SidebarView
        {
            // This screen has no sidebar.
            get { return null; }
        }

        /// <summary>
        /// Gets the header view.
        /// </summary>
        /// <value>The header view.</value>
        public override object HeaderView
        {
            get { return _headerViewModel; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can navigate home.
        /// </summary>
        /// <value><c>true</c> if this instance can navigate home; otherwise, <c>false</c>.</value>
        public override bool CanNavigateHome { get { return true; } }
    }
}

/*
 * A dialog screen that runs a set of test files against the connected machine. Setup waits until
 * the view is ready. After the deferred call below, it builds a machine controller, a results
 * logger and a TestSequenceViewModel, and starts all tests. Event messages switch the shown
 * content between gauges and the test sequence. They also answer retest prompts automatically and
 * stop the run when the device disconnects. Closing the dialog stops the run as well.
 */
using Caliburn.Micro;
using System.ComponentModel;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.ViewModels.Testing;
using Gardanix.Galileo.Library;
using System.Collections.Generic;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing
{
    public class TestExecutionViewModel : Screen, IHandle<GaugesViewModel>, IHandle<TestSequenceViewModel>, IHandle<RetestPopupViewModel>, IHandle<DeviceDisconnectedEvent>
    {
        USBConnectionManager _connectionManager;
        IEventAggregator _eventAggregator;
        IApplicationResourcesManager _resources;
        ITestLoggingRepository _testLoggingRepository;
        IDialogService _dialogService;
        MachineConfig _machineConfig;
        TestFile[] _tests;
        Dictionary<string, string> _barcodeConfig;
        bool _closed;

        public TestExecutionViewModel(
            USBConnectionManager connectionManager,
            IEventAggregator eventAggregator,
            IApplicationResourcesManager resources,
            IDialogService dialogService,
            ITestLoggingRepository testLoggingRepository,
            MachineConfig machineConfig,
            TestFile[] tests,
            Dictionary<string, string> barcodeConfig
        )
        {
            _eventAggregator = eventAggregator;
            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _testLoggingRepository = testLoggingRepository;
            _machineConfig = machineConfig;
            // TestViewModel passes its barcode config, which stays null until a barcode is parsed.
            // The empty dictionary means downstream code never receives null.
            _barcodeConfig = barcodeConfig ?? new Dictionary<string, string>();
            _tests = tests;
            this.DisplayName = "Gardanix Connect - Test Execution";
            // Subscribing makes the aggregator deliver the four handled message types to this
            // screen.
            eventAggregator.Subscribe(this);
        }

        private TestSequenceViewModel _TestSequenceView;
        public TestSequenceViewModel TestSequenceView
        {
            get { return _TestSequenceView; }
            set {
                if (_TestSequenceView != value) {
                    _TestSequenceView = value;
                    NotifyOfPropertyChange(() => this.TestSequenceView);
                }
            }
        }

        protected override void OnViewReady(object view)
        {
            base.OnViewReady(view);

            // The setup runs once, deferred by the 500 given at the end of the call. The _closed
            // check makes it do nothing if the dialog was closed first.
            TimedAction.RunOnce(() => 
            {
                if (_closed) return;
                var controller = new MachineController(_connectionManager, _machineConfig, _eventAggregator);
                // Each execution logs into a new TestRun.
                var resultsLogger = new TestRunLogger(_testLoggingRepository, new TestRun());
                var configTranslator = new MachineConfigTranslator(_machineConfig, _resources, false);

                TestSequenceView = new TestSequenceViewModel(
                    _eventAggregator,
                    _dialogService,
                    controller,
                    _tests,
                    resultsLogger,
                    _testLoggingRepository,
                    _resources,
                    configTranslator,
                    _barcodeConfig
                );

                // Starts the run as soon as the sequence exists. Nothing here waits on its result.
                TestSequenceView.ExecuteAllTestsAsync();

            }, 500);
        }

        protected override void OnDeactivate(bool close)
        {
            // Closing within the 500 ms delay reaches TestSequenceView while it is still unset;
            // StopTests below checks for null, and the delayed start is skipped once closed.
            if (close) { _closed = true; StopTests(); }
            base.OnDeactivate(close);
        }

        private object _ContentView;
        public object ContentView
        {
            get { return _ContentView; }
            set {
                if (_ContentView != value) {
                    // A sequence message also updates TestSequenceView and shows its DisplayModel
                    // instead of the sequence itself. Any other value, such as gauges, is shown as
                    // given. The inequality check compares against the stored DisplayModel, so
                    // sending the same sequence again still reassigns it.
                    if (value is TestSequenceViewModel) {
                        this.TestSequenceView = value as TestSequenceViewModel;
                        this._ContentView = this.TestSequenceView.DisplayModel;
                    } else {
                        this._ContentView = value;
                    }                    
                    NotifyOfPropertyChange(() => this.ContentView);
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

        void IHandle<RetestPopupViewModel>.Handle(RetestPopupViewModel message)
        {
            // Retest prompts are answered automatically with a fixed reason and submitted, so a
            // run here never waits for someone to enter a reason.
            message.CurrentReason = "ServiceApp.Common TEST";
            message.Submit();
        }

        public void StopTests()
        {
            // TestSequenceView stays null until the deferred setup has run.
            if (TestSequenceView != null)
                TestSequenceView.StopTests();
        }

        public void Handle(DeviceDisconnectedEvent message)
        {
            // A device disconnect stops any running sequence.
            this.StopTests();
        }
    }
}

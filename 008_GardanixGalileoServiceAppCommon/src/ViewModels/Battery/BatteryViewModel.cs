/*
 * Drives the battery report screen, which has four sections: pack status, pack ID, usage data and
 * cycle log. Each section has its own view model, built from the machine configuration with one
 * shared translator. Outside design mode, the constructor installs the sidebar, subscribes to
 * events and starts a background task. That task shows the reading UI, waits 500 ms and calls
 * RefreshSettings, which rebuilds the sections, runs their four reads in turn, and then hides the
 * reading UI and calls DisplayData through its callback. The four IsVisible flags act as one
 * selection. DisplayData and SaveAllStatus copy section CSV text and the serial number into the
 * header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using System.Windows;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    using Library.Application;
    using Library.Debugging;
    using Library.MachineConfiguration;
    using MachineInteraction;
    using PythonTesting;
    using Providers;
    using WPF;
    using WPF.ViewModels;
    using WPF.ViewModels.Testing;

    public class BatteryViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Private members to be injected for contructor.
        /// </summary>
        private IApplicationResourcesManager _resources;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private IApplicationOptionsProvider _applicationOptions;
        /// <summary>
        /// Updated only when the pack status section is displayed.
        /// </summary>
        private int _totalNumberOfModules;
        /// <summary>
        /// Created together with this instance. SaveAllStatus and DisplayData push CSV text and the
        /// serial number into it, and the reading UI methods toggle its refresh control.
        /// </summary>
        private BatteryReportHeaderViewModel _headerViewModel;
        private IWindowManager _windowManager;
        string _machineserialnumber, _machinetypename;
        /// <summary>
        /// Device list of whichever section DisplayData last selected.
        /// </summary>
        private List<BatteryModuleViewModel> _printModule;
        private string _csvstringdataformat;
        public BatteryViewModel(IApplicationResourcesManager resources,
                                    USBConnectionManager connectionManager,
                                    IEventAggregator eventAggregator,
                                    IApplicationOptionsProvider applicationOptions,
                                    ITextTranslator translator,
                                    IDialogService dialogService,
                                    string machineSerialNumber, 
                                    string machineType,
                                    IWindowManager windowManager)
        {
            /// Assign to private member variables.
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _dialogService = dialogService;
            _applicationOptions = applicationOptions;
            // Backing fields are set directly rather than through the properties. Each selection
            // setter calls DisplayData, which reads section view models that are only created
            // further down.
            _WaitingImageIsVisible = false;
            _totalNumberOfModules = 0;
            _headerViewModel = new BatteryReportHeaderViewModel(this);
            BatteryIsVisible = true;
            // Pack status starts as the selected section; the other three flags start false.
            _BatteryPackStatusIsVisible = true;
            _BatteryPackIDIsVisible = false;
            _BatteryUsageDataIsVisible = false;
            _BatteryCycleLoggedDataIsVisible = false;
            _translator = translator;
            _windowManager = windowManager;
            _machineserialnumber = machineSerialNumber;
            _machinetypename = machineType;
            // With no connection manager, as in the designer subclass, no sections are created
            // here.
            if (_connectionManager != null)
            {
                // One translator instance is shared by all sections built here.
                var scriptProvider = new MachineConfigTranslator(_connectionManager.MachineConfig, _resources, true);
                BatteryPackStatusView = new BatteryPackStatusViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator,scriptProvider);
                BatteryPackIDView = new BatteryPackIDViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
                BatteryUsageDataView = new BatteryUsageDataViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
                BatteryPackIDView = new BatteryPackIDViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
                BatteryCycleLoggedDataView = new BatteryCycleLoggedDataViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
            }

            DebugMessage.Log(DebugMessageType.Info, $"LIB SYSTEM is selected.");

            // Do not set Sidebar region while being designed.
            if (!PlatformProvider.Current.InDesignMode)
            {
                // The sidebar receives this instance, so it exposes the same battery view model.
                SetSidebarView(new BatterySideBarViewModel(this, applicationOptions, connectionManager));

                // Subscribe to events for this instance.
                _eventAggregator.Subscribe(this);
                DebugMessage.Log(DebugMessageType.Info, $"Before Reading Battery Status Delay 500 miliseconds.");
                // Start Refresh Cycle
                Task.Run(async () =>
                {
                    //Show Reading UI
                    ShowReadingUI();
                   
                    // Delay for Gauge animation
                    await Task.Delay(500);
                    //Start refresh settings
                    RefreshSettings((status) =>
                    {
                        // RefreshSettings only ever passes true, and only after all four reads
                        // return. If a read throws, this callback is not reached and the reading
                        // UI stays shown.
                        if (status)
                        {
                            //Show header and display data after read pack battery is completed
                            NotShowReadingUI();
                            // The reading UI is hidden first, so the content area is visible
                            // before DisplayData chooses which section to put into it.
                            DisplayData();

                        }
                    });
                    return 1;
                });
                //Save all the status
                SaveAllStatus();
            }

        }

        /// <summary>
        /// Copies every section's CSV text into the header, whichever section is selected, and
        /// chooses the header serial number. A pack-ID serial of "??" or "000" is replaced by the
        /// machine serial passed to the constructor, and any other value is used as is. The
        /// constructor calls this right after scheduling the background read, without waiting for
        /// it, so at that point it sees the sections built in the constructor.
        /// </summary>
        public void SaveAllStatus()
        {
            //CSV for Battery Pack Status
            _headerViewModel.CSVstringPackStatusDataFormat = BatteryPackStatusView.csvStringFormat;
            //CSV for Battery Pack ID
            _headerViewModel.CSVstringPackIDDataFormat = BatteryPackIDView.csvStringFormatPackID;
            //Assign Battery serial number to Header
            if (((BatteryPackIDView.bmsserialnumber == "??") || (BatteryPackIDView.bmsserialnumber == "000")))
            {
                // Take Machine Serial number if gauge use IBB
                _headerViewModel.serialnumber = _machineserialnumber;
            }
            else
            {
                // Take battery serial number when gauge uses LIB
                _headerViewModel.serialnumber = BatteryPackIDView.bmsserialnumber;
            }
            //csv string for Usage data
            _headerViewModel.CSVstringUsageDataFormat = BatteryUsageDataView.csvStringFormat;
            //csv string for Cycle Log
            _headerViewModel.CSVstringCycleLogDataFormat = BatteryCycleLoggedDataView.csvStringFormat;

        }
        /// <summary>
        /// Declared async void, so callers cannot await it, and completion is signalled only
        /// through complete. The constructor's background task calls it, so the section view models
        /// are replaced on that thread before the reads start.
        /// </summary>
        public async void RefreshSettings(Action<bool> complete)
        {
            // A fresh translator is built for each refresh.
            var scriptProvider = new MachineConfigTranslator(_connectionManager.MachineConfig, _resources, true);
            
            // The usage-data section is not recreated here, so its read below runs on the instance
            // built in the constructor.
            BatteryCycleLoggedDataView = new BatteryCycleLoggedDataViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
            BatteryPackIDView = new BatteryPackIDViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
            BatteryPackStatusView = new BatteryPackStatusViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
            BatteryCycleLoggedDataView = new BatteryCycleLoggedDataViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, scriptProvider);
            _headerViewModel.BatteryReportIsVisible = true;

            // The four reads run one after another on a thread-pool thread, in the order pack
            // status, pack ID, usage data, cycle log. The callback follows the last read.
            await Task.Run(() =>
            {
                BatteryPackStatusView.BatteryPackRead();
                BatteryPackIDView.BatteryPackIDRead();
                BatteryUsageDataView.BatteryUsageRead();
                BatteryCycleLoggedDataView.BatteryCycleRead();
                //Successfully refresh 
                complete.Invoke(true);
            });
        }
        
        /// <summary>
        /// Chooses the section to show by checking the flags in a fixed order: pack status, pack
        /// ID, usage data, cycle log. The first true flag wins. SaveAllStatus runs before and
        /// after, so the header's per-section CSV text is current on both sides of the switch.
        /// </summary>
        public  void DisplayData()
        {
            //Save all the status after reading all the result from Galileo.
            SaveAllStatus();
            _headerViewModel.BatteryReportIsVisible = true;

            // Example: setting BatteryPackStatusIsVisible to false turns the other three flags
            // true, so this branch is skipped and the pack ID branch below is taken.
            if (BatteryPackStatusIsVisible)
            {
                DebugMessage.Log(DebugMessageType.Info, $"Battery Pack Status is selected. ");
                _printModule = BatteryPackStatusView.DevicesList;
                // The module count is taken only from pack status; the other sections leave the
                // previous count in place.
                _totalNumberOfModules = BatteryPackStatusView.numberOfModules;
                _csvstringdataformat = BatteryPackStatusView.csvStringFormat;
                // The header's CSVstringDataFormat always holds the CSV of the section currently
                // shown.
                _headerViewModel.CSVstringDataFormat = _csvstringdataformat;
                ContentView = BatteryPackStatusView;
            }
            else if (BatteryPackIDIsVisible)
            {
                DebugMessage.Log(DebugMessageType.Info, $"Battery PackID is slected. ");
                _printModule = BatteryPackIDView.IDevicesList;
                _csvstringdataformat = BatteryPackIDView.csvStringFormatPackID;
                _headerViewModel.CSVstringDataFormat = _csvstringdataformat;
                ContentView = BatteryPackIDView;
            }
            else if (BatteryUsageDataIsVisible)
            {
                DebugMessage.Log(DebugMessageType.Info, $"Battery Usage Data is selected.");
                _printModule = BatteryUsageDataView.DevicesList;
                _csvstringdataformat = BatteryUsageDataView.csvStringFormat;
                _headerViewModel.CSVstringDataFormat = _csvstringdataformat;
                ContentView = BatteryUsageDataView;
            }
            else if (BatteryCycleLoggedDataIsVisible)
            {
                DebugMessage.Log(DebugMessageType.Info, $"Battery Cycle Log Data is selected. ");
                _printModule = BatteryCycleLoggedDataView.DevicesList;
                _csvstringdataformat = BatteryCycleLoggedDataView.csvStringFormat;
                _headerViewModel.CSVstringDataFormat = _csvstringdataformat;
                ContentView = BatteryCycleLoggedDataView;
            }
            else
            {
                // Reached only when none of the four flags is true; the reading UI is shown again
                // instead of a section.
                ShowReadingUI();
            }
            //Save all statuse after Display Data is pressed
            SaveAllStatus();
        }
        /// <summary>
        /// Bound content region. It holds one of the four section view models once DisplayData has
        /// chosen a section.
        /// </summary>
        private object _ContentView;
        public object ContentView
        {
            get { return _ContentView; }
            set
            {
                if (_ContentView != value)
                {
                    _ContentView = value;
                    NotifyOfPropertyChange(() => ContentView);
                }
            }
        }
        private bool _WaitingImageIsVisible;
        public bool WaitingImageIsVisible
        {
            get { return _WaitingImageIsVisible; }
            set
            {
                if (_WaitingImageIsVisible != value)
                {
                    _WaitingImageIsVisible = value;
                    NotifyOfPropertyChange(() => WaitingImageIsVisible);
                    // The reading text follows the waiting image, so setting this property alone
                    // toggles both.
                    ReadingTextIsVisible = value;
                }
            }
        }
        private bool _ReadingTextIsVisible;
        public bool ReadingTextIsVisible
        {
            get { return _ReadingTextIsVisible; }
            set
            {
                if (_ReadingTextIsVisible != value)
                {
                    _ReadingTextIsVisible = value;
                    NotifyOfPropertyChange(() => ReadingTextIsVisible);
                }
            }
        }
        private bool _BatteryIsVisible;
        public bool BatteryIsVisible
        {
            get { return _BatteryIsVisible; }
            set
            {
                if (_BatteryIsVisible != value)
                {
                    _BatteryIsVisible = value;
                    NotifyOfPropertyChange(() => BatteryIsVisible);
                }
            }
        }
        /// <summary>
        /// Hides the section content and the header's refresh control while a read is running.
        /// NotShowReadingUI reverses each of these four settings.
        /// </summary>
        public void ShowReadingUI()
        {
            WaitingImageIsVisible = true;
            ReadingTextIsVisible = true;
            BatteryViewContentIsVisible = false;
            _headerViewModel.RefreshIsVisible = false;
        }
        public void NotShowReadingUI()
        {
            BatteryViewContentIsVisible = true;
            WaitingImageIsVisible = false;
            ReadingTextIsVisible = false;
            _headerViewModel.RefreshIsVisible = true;
        }

        private BatteryPackStatusViewModel _BatteryPackStatusView;
        public BatteryPackStatusViewModel BatteryPackStatusView
        {
            get { return _BatteryPackStatusView; }
            set
            {
                if (_BatteryPackStatusView != value)
                {
                    _BatteryPackStatusView = value;
                    NotifyOfPropertyChange(() => BatteryPackStatusView);
                }
            }
        }
        private bool _BatteryPackStatusIsVisible;
        public bool BatteryPackStatusIsVisible
        {
            get { return _BatteryPackStatusIsVisible; }
            set
            {
                // The other three flags are written through their fields, not their setters, so
                // their own DisplayData calls do not run. That is why all four notifications are
                // raised here, followed by a single DisplayData.
                if (_BatteryPackStatusIsVisible != value)
                {
                    _BatteryPackStatusIsVisible = value;
                    _BatteryPackIDIsVisible = !value;
                    _BatteryUsageDataIsVisible = !value;
                    _BatteryCycleLoggedDataIsVisible = !value;
                    NotifyOfPropertyChange(() => BatteryPackStatusIsVisible);
                    NotifyOfPropertyChange(() => BatteryPackIDIsVisible);
                    NotifyOfPropertyChange(() => BatteryUsageDataIsVisible);
                    NotifyOfPropertyChange(() => BatteryCycleLoggedDataIsVisible);
                    DisplayData();
                }
            }
        }

        private BatteryPackIDViewModel _BatteryPackIDView;
        public BatteryPackIDViewModel BatteryPackIDView
        {
            get { return _BatteryPackIDView; }
            set
            {
                if (_BatteryPackIDView != value)
                {
                    _BatteryPackIDView = value;
                    NotifyOfPropertyChange(() => BatteryPackIDView);
                }
            }
        }
        private bool _BatteryPackIDIsVisible;
        public bool BatteryPackIDIsVisible
        {
            get { return _BatteryPackIDIsVisible; }
            set
            {
                // Uses the same pattern as pack status. Setting this true clears the other three
                // flags. Setting it false makes all three true, and DisplayData then picks pack
                // status first.
                if (_BatteryPackIDIsVisible != value)
                {
                    _BatteryPackIDIsVisible = value;
                    _BatteryPackStatusIsVisible = !value;
                    _BatteryUsageDataIsVisible = !value;
                    _BatteryCycleLoggedDataIsVisible = !value;
                    NotifyOfPropertyChange(() => BatteryPackStatusIsVisible);
                    NotifyOfPropertyChange(() => BatteryPackIDIsVisible);
                    NotifyOfPropertyChange(() => BatteryUsageDataIsVisible);
                    NotifyOfPropertyChange(() => BatteryCycleLoggedDataIsVisible);
                    DisplayData();
                }
            }
        }

        private BatteryUsageDataViewModel _BatteryUsageDataView;
        public BatteryUsageDataViewModel BatteryUsageDataView
        {
            get { return _BatteryUsageDataView; }
            set
            {
                if (_BatteryUsageDataView != value)
                {
                    _BatteryUsageDataView = value;
                    NotifyOfPropertyChange(() => BatteryUsageDataView);
                }
            }
        }
        private bool _BatteryUsageDataIsVisible;
        public bool BatteryUsageDataIsVisible
        {
            get { return _BatteryUsageDataIsVisible; }
            set
            {
                // Uses the same pattern as pack status. Setting this false makes the other three
                // true, so DisplayData shows pack status.
                if (_BatteryUsageDataIsVisible != value)
                {
                    _BatteryUsageDataIsVisible = value;
                    _BatteryPackIDIsVisible = !value;
                    _BatteryPackStatusIsVisible = !value;
                    _BatteryCycleLoggedDataIsVisible = !value;
                    NotifyOfPropertyChange(() => BatteryPackStatusIsVisible);
                    NotifyOfPropertyChange(() => BatteryPackIDIsVisible);
                    NotifyOfPropertyChange(() => BatteryUsageDataIsVisible);
                    NotifyOfPropertyChange(() => BatteryCycleLoggedDataIsVisible);
                    DisplayData();
                }
            }
        }

        private BatteryCycleLoggedDataViewModel _BatteryCycleLoggedDataView;
        public BatteryCycleLoggedDataViewModel BatteryCycleLoggedDataView
        {
            get { return _BatteryCycleLoggedDataView; }
            set
            {
                if (_BatteryCycleLoggedDataView != value)
                {
                    _BatteryCycleLoggedDataView = value;
                    NotifyOfPropertyChange(() => BatteryCycleLoggedDataView);
                }
            }
        }
        private bool _BatteryCycleLoggedDataIsVisible;
        public bool BatteryCycleLoggedDataIsVisible
        {
            get { return _BatteryCycleLoggedDataIsVisible; }
            set
            {
                // Uses the same pattern as pack status. Setting this true clears the other flags,
                // and DisplayData reaches the cycle-log branch last in its order.
                if (_BatteryCycleLoggedDataIsVisible != value)
                {
                    _BatteryCycleLoggedDataIsVisible = value;
                    _BatteryUsageDataIsVisible = !value;
                    _BatteryPackIDIsVisible = !value;
                    _BatteryPackStatusIsVisible = !value;
                    NotifyOfPropertyChange(() => BatteryPackStatusIsVisible);
                    NotifyOfPropertyChange(() => BatteryPackIDIsVisible);
                    NotifyOfPropertyChange(() => BatteryUsageDataIsVisible);
                    NotifyOfPropertyChange(() => BatteryCycleLoggedDataIsVisible);
                    DisplayData();
                }
            }
        }
        private bool _BatteryViewContentIsVisible;
        public bool BatteryViewContentIsVisible
        {
            get { return _BatteryViewContentIsVisible; }
            set
            {
                if (_BatteryViewContentIsVisible != value)
                {
                    _BatteryViewContentIsVisible = value;
                    NotifyOfPropertyChange(() => BatteryViewContentIsVisible);
                }
            }
        }
        public override bool ReturnToMainMenuOnDisconnect
        {
            get
            {
                // Always true for this screen, as is CanNavigateHome below.
                return true;
            }
        }

        /// <summary>
        /// HeaderView
        /// </summary>
        public override object HeaderView
        {
            get
            {
                // The header region shows the report header view model created in the constructor.
                return _headerViewModel;
            }
        }
        /// <summary>
        /// CanNavigateHome
        /// </summary>
        public override bool CanNavigateHome
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Set once in the constructor through SetSidebarView; the property itself has no setter.
        /// </summary>
        private BatterySideBarViewModel _SidebarView;
        public override object SidebarView
        {
            get { return _SidebarView; }
        }
        private void SetSidebarView(BatterySideBarViewModel value)
        {
            // Notifies only when a different instance is passed.
            if (_SidebarView != value)
            {
                _SidebarView = value;
                NotifyOfPropertyChange(() => SidebarView);
            }
        }
    }

    /// <summary>
    /// Design-time instance. Every constructor argument is null, so the base constructor skips
    /// creating sections, and this constructor creates them with null arguments so that bindings
    /// have objects to show.
    /// </summary>
    public class BatteryDesignerViewModel : BatteryViewModel
    {
        public BatteryDesignerViewModel()
            : base(null,
                    null, // connectionManager
                    null, // eventAggregator
                    null, // _applicationOptions
                    null, //_translator,
                    null,
                    null,
                    null,
                    null)
        {
            BatteryPackStatusView = new BatteryPackStatusViewModel(null, null, null, null);
            BatteryPackIDView = new BatteryPackIDViewModel(null, null, null, null);
            BatteryUsageDataView = new BatteryUsageDataViewModel(null, null, null, null);
            BatteryCycleLoggedDataView = new BatteryCycleLoggedDataViewModel(null, null, null, null);
            WaitingImageIsVisible = false;
        }

    }
}

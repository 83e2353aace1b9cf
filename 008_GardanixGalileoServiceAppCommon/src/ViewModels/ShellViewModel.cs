/*
 * Hosts a USB service application's main window state: one main screen at a time with its sidebar
 * and header, an overlay slot, an error area and the connect/disconnect buttons. Navigation
 * arrives either as a direct call or as a MainAreaContent message from the event aggregator.
 * Either way it ends in SetMainContentViewModel, which hides the previous screen, copies the new
 * screen's sidebar and header, and watches its property changes. Overlay messages are filtered
 * while a version check is pending: connecting splashes are held back as a cached flag and
 * replayed when the version-check splash is hidden. A debug command writes a text report and a
 * gzip copy into a logs folder beside the resources folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Reporting;
using System.Collections.Generic;
using Gardanix.Galileo.WPF.ViewModels.Shared;
using Gardanix.Galileo.WPF.ViewModels;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.API.System;
using System.Diagnostics;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels
{
    /// <summary>
    /// The four IHandle interfaces take effect through the Subscribe call in the constructor, so
    /// every matching message published on the aggregator reaches the Handle overloads below.
    /// </summary>
    public class ShellViewModel : Screen,
        IHandle<MainAreaContent>,
        IHandle<ShowOverlayEvent>,
        IHandle<HideOverlayEvent>,
        IHandle<ShowHideHomeButtonEvent>
    {
        IApplicationResourcesManager _resources;
        USBConnectionManager _connectionManager;
        IEventAggregator _eventAggregator;
        IDialogService _dialogService;
        IChecklistRepository _checklistRepository;
        IApplicationOptionsProvider _optionsProvider;
        /// <summary>
        /// Cleared by the first SetMainContentViewModel call that gets past its null check, which
        /// also starts an automatic connection attempt; later navigations never reconnect on their
        /// own.
        /// </summary>
        bool _firstTime = true;
        Director _director;
        FirmwarePackageHandler _firmwarePackageHandler;
        ITextTranslator _translator;
        ILocationRepository _locationRepository;
        IReportRepository _reportRepository;
        IFirmwareUpdateLogRepository _firmwareUpdateLogRepository;
        ISessionRepository _sessionRepository;
        IWindowManager _windowManager;
        IComponentTraceRepsitory _componentTraceRepository;
        ITestLoggingRepository _testLoggingRepository;

        /// <summary>
        /// False only when the application name matched one specific value at construction. While
        /// it is false, OnInitialize shows the version-check splash and Handle(ShowOverlayEvent)
        /// holds back other splashes. Handle(HideOverlayEvent) recomputes it on every hide.
        /// </summary>
        bool _versionCheckComplete;
        /// <summary>
        /// Null means nothing is cached. Otherwise it holds the ConnectingContentIsVisible flag of
        /// the last splash that was held back during the version check; a later one overwrites an
        /// earlier one.
        /// </summary>
        bool? _cachedOverlay;

        string _ConnectedProductName;
        string _MachineSerialNumber;
        bool _WindowContentIsVisible;
        ViewModels.Device.TerminalViewModel _TerminalView;
        ViewModels.Device.UtilityViewModel _UtilityView;
        ViewModels.Shared.GlobalErrorsViewModel _ErrorsView;
        ViewModels.Shared.ErrorPopupViewModel _ErrorPopupView;
        bool _ErrorPopupViewIsVisible;
        ImageSource _MachineImage;
        bool _MachineImageIsVisible;
        ViewModels.FirmwarePackager.PackagerViewModel _PackagerView;
        ViewModels.Testing.TestViewModel _TestingView;
        ViewModels.Checklist.ChecklistViewModel _ChecklistView;
        ViewModels.Home.MainMenuViewModel _MainMenuView;
        MainAreaContentViewModel _MainContent;
        bool _ShowMainMenuIsVisible;
        object _SidebarView;
        object _HeaderView;
        object _OverlayContent;
        bool _ConnectIsVisible;
        bool _DisconnectIsVisible;
        bool _KeyCycleWarningIsVisible;
        string _ApplicationName;

        /// <summary>
        /// The screens taken here are kept and reused on every navigation. Most other screens are
        /// built again from the stored services each time SetMainAreaContent selects them.
        /// </summary>
        public ShellViewModel(ViewModels.Device.TerminalViewModel terminalView,
                              USBConnectionManager connectionManager,
                              ViewModels.Shared.GlobalErrorsViewModel globalErrorsView,
                              IApplicationResourcesManager resources,
                              ViewModels.Shared.ErrorPopupViewModel errorPopupView,
                              FirmwarePackageHandler firmwarePackageHandler,
                              FirmwarePackager.PackagerViewModel packagerViewModel,
                              IEventAggregator eventAggregator,
                              ViewModels.Device.UtilityViewModel utilityViewModel,
                              Testing.TestViewModel testingView,
                              IDialogService dialogService,
                              IChecklistRepository checklistRepository,
                              Home.MainMenuViewModel mainMenuView,
                              IApplicationOptionsProvider optionsProvider,
                              ITextTranslator translator,
                              ILocationRepository locationRepository,
                              IReportRepository reportRepository,
                              IFirmwareUpdateLogRepository firmwareUpdateLogRepository,
                              ISessionRepository sessionRepository,
                              IWindowManager windowManager,
                              IComponentTraceRepsitory componentTraceRepository,
                              ITestLoggingRepository testLoggingRepository)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _checklistRepository = checklistRepository;
            _translator = translator;
            _optionsProvider = optionsProvider;
            _firmwarePackageHandler = firmwarePackageHandler;
            _locationRepository = locationRepository;
            _reportRepository = reportRepository;
            _firmwareUpdateLogRepository = firmwareUpdateLogRepository;
            _sessionRepository = sessionRepository;
            _windowManager = windowManager;
            _componentTraceRepository = componentTraceRepository;
            _testLoggingRepository = testLoggingRepository;
            // For every other application name the version check counts as already done, so no
            // splash filtering ever happens.
            _versionCheckComplete = _optionsProvider.ApplicationName != "Service Diagnostics SE";

            UtilityView = utilityViewModel;

            TerminalView = terminalView;

            ErrorsView = globalErrorsView;

            ErrorPopupView = errorPopupView;

            WindowContentIsVisible = true;

            this.PackagerView = packagerViewModel;

            this.TestingView = testingView;

            this.MainMenuView = mainMenuView;

            // Subscribing before the first navigation means messages published by screens during
            // their first display already reach this shell.
            eventAggregator.Subscribe(this);
            
            ShowMainMenuIsVisible = true;
            
            // This must come after ErrorsView is assigned above, because HandleEvents attaches to
            // that instance and would fail on null.
            HandleEvents();

            this.DisplayName = optionsProvider.DisplayName;
            this.ApplicationName = optionsProvider.ApplicationName;
            _director = new Director(this, connectionManager, resources, eventAggregator, dialogService, optionsProvider, translator);
            // Because _firstTime is still true, this first navigation also calls
            // TryConnectGardanixDevice, so constructing the shell starts a connection attempt. The
            // MainMenu case finishes without awaiting, so the async method has completed when the
            // constructor returns.
            this.SetMainAreaContent(MainAreaContent.MainMenu);
        }

        /// <summary>
        /// When connected with a loaded configuration, parameter values are read from the machine
        /// and the report is written from the read callback. Otherwise the report is written at
        /// once with an empty parameter section.
        /// </summary>
        public void GatherDebugInfo()
        {
            if (this._connectionManager.IsConnected && this._connectionManager.MachineConfig != null)
            {
                List<Parameter> machineParameters = this._connectionManager.MachineConfig.Parameters.ToList();
                this._connectionManager.ConfigAPI.ReadParameters(machineParameters, parameters => this.SaveDebugInfo(parameters));
            }
            else
                this.SaveDebugInfo(null);
        }

        /// <summary>
        /// The folder is derived from ResourcesPath by dropping its last backslash-separated part
        /// and appending logs. For example, "C:\App\Resources" splits into three parts and gives
        /// "C:\App\logs\". A trailing backslash such as "C:\App\Resources\" leaves an empty last
        /// part, so the result is "C:\App\Resources\logs\" instead. Any exception, including a
        /// missing logs folder when the writer opens, is only logged, and Explorer is then not
        /// opened.
        /// </summary>
        private void SaveDebugInfo(List<Parameter> configParameters)
        {
            try
            {
                StringBuilder pathBuilder = new StringBuilder();
                string fileName = "DSE_DebugInformation.txt";
                string[] pathParts = this._resources.ResourcesPath.Split('\\');
                for (int index = 0; index < pathParts.Length - 1; ++index)
                    pathBuilder.Append(pathParts[index] + "\\");
                pathBuilder.Append("logs\\");
                string logDirectory = pathBuilder.ToString();
                pathBuilder.Append(fileName);
                // The append flag is false, so each run overwrites the previous report. The file
                // is encoded as Windows-1252 rather than the writer's default UTF-8.
                using (StreamWriter streamWriter = new StreamWriter(pathBuilder.ToString(), false, Encoding.GetEncoding("Windows-1252")))
                {
                    streamWriter.WriteLine("----------- Machine Serial Number -----------");
                    // A null serial number writes just a line break, so the section header stays
                    // aligned with the rest of the report.
                    streamWriter.WriteLine(this.MachineSerialNumber);
                    streamWriter.WriteLine(string.Empty);
                    streamWriter.WriteLine("----------- Application version -----------");
                    streamWriter.WriteLine(this._optionsProvider.DisplayName);
                    streamWriter.WriteLine(string.Empty);
                    streamWriter.WriteLine("----------- Parameter Values -----------");
                    if (configParameters != null)
                    {
                        foreach (Parameter parameter in configParameters)
                            streamWriter.WriteLine(parameter.ToString());
                    }
                    streamWriter.WriteLine(string.Empty);
                    streamWriter.WriteLine("----------- Firmware / Software Versions -----------");
                    // Each link in the chain is checked because system information can be absent
                    // before or without a connection; in that case the section is written with
                    // only its header.
                    if (this._connectionManager != null && this._connectionManager.SystemAPI != null && this._connectionManager.SystemAPI.SystemInfo != null && this._connectionManager.SystemAPI.SystemInfo.Modules != null)
                    {
                        foreach (KeyValuePair<byte, API.System.Module> module in this._connectionManager.SystemAPI.SystemInfo.Modules)
                            streamWriter.WriteLine(module.Value.Name + " Module Information - SW Version: " + module.Value.SoftwareVersion + ", HW Version: " + module.Value.HardwareVersion.ToString() + ", isOnline: " + module.Value.IsOnline.ToString());
                    }
                    streamWriter.WriteLine(string.Empty);
                    streamWriter.WriteLine("----------- Debug Logs -----------");
                    streamWriter.WriteLine(DebugViewModel.GetLogs().ToString());
                    if (this.ErrorsView != null && this.ErrorsView.Errors != null)
                    {
                        streamWriter.WriteLine(string.Empty);
                        streamWriter.WriteLine("----------- Current Errors -----------");
                        // The count goes on its own line before the individual messages.
                        streamWriter.WriteLine(this.ErrorsView.ErrorCount);
                        foreach (ErrorViewModel error in this.ErrorsView.Errors)
                            streamWriter.WriteLine(error.Message);
                    }
                }
                if (fileName != string.Empty && logDirectory != string.Empty)
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(logDirectory);
                    // The pattern is the exact report name, so only the file just written matches.
                    // Its gzip copy is named by appending an underscore, the UTC date as
                    // dd-MM-yyyy and ".gz". File.Create truncates, so a second run on the same UTC
                    // day replaces that day's archive.
                    foreach (FileInfo file in directoryInfo.GetFiles(fileName))
                    {
                        using (FileStream source = file.OpenRead())
                        {
                            using (FileStream target = File.Create(file.FullName + "_" + DateTime.UtcNow.Date.ToString("dd-MM-yyyy") + ".gz"))
                            {
                                using (GZipStream destination = new GZipStream(target, CompressionMode.Compress))
                                    source.CopyTo(destination);
                            }
                        }
                    }
                }
                // Explorer is started on the folder only after both files are closed by their
                // using blocks.
                if (Directory.Exists(logDirectory))
                    Process.Start(new ProcessStartInfo()
                    {
                        Arguments = logDirectory,
                        FileName = "explorer.exe"
                    });
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Error, "Exception caught while attempting to save out debug information. Please make sure there is space available - " + ex.ToString(), (object)null);
            }
        }

        public void Connect()
        {
            this._connectionManager.TryConnectGardanixDevice();
        }

        public void Disconnect()
        {
            this._connectionManager.Disconnect(true);
        }

        public void ShowMainMenu()
        {
            // The home command is ignored while the home button is hidden, so a screen that hides
            // it also blocks this path.
            if (!this.ShowMainMenuIsVisible)
                return;
            SetMainAreaContent(MainAreaContent.MainMenu);
        }

        public void ShowErrorPopup()
        {
            // This copies a snapshot of the current messages. Errors added after the popup opens
            // do not appear until it is opened again.
            this.ErrorPopupView.ErrorMessages = new BindableCollection<string>(this.ErrorsView.Errors.Select(e => e.Message));
            this.ErrorPopupViewIsVisible = true;
        }

        /// <summary>
        /// Home visibility is reset to true first, so each case starts visible.
        /// SetMainContentViewModel then narrows it through CanNavigateHome for every screen except
        /// the system log. A value with no matching case changes nothing but that reset.
        /// </summary>
        public async void SetMainAreaContent(MainAreaContent content)
        {
            this.ShowMainMenuIsVisible = true;
            switch (content)
            {
                // Terminal, packager, utility, testing and main menu reuse the instances passed to
                // the constructor, so their state survives navigation. The other cases build a new
                // screen each time, and earlier state in them is dropped.
                case MainAreaContent.Terminal:
                    this.SetMainContentViewModel(this.TerminalView);
                    break;
                case MainAreaContent.FirmwarePackager:
                    this.SetMainContentViewModel(this.PackagerView);
                    break;
                case MainAreaContent.Utility:
                    this.SetMainContentViewModel(this.UtilityView);
                    break;
                case MainAreaContent.Testing:
                    this.SetMainContentViewModel(this.TestingView);
                    break;
                case MainAreaContent.Checklist:
                    // The checklist is rebuilt on each visit but also stored in ChecklistView, so
                    // bindings to that property follow the newest instance.
                    this.ChecklistView = new ViewModels.Checklist.ChecklistViewModel(_eventAggregator, _resources, _checklistRepository, _dialogService, _locationRepository);
                    this.SetMainContentViewModel(this.ChecklistView);
                    break;
                case MainAreaContent.MainMenu:
                    this.SetMainContentViewModel(this.MainMenuView);
                    break;
                case MainAreaContent.NewBoardWizard:
                    var vm = new NewBoardWizard.NewBoardWizardViewModel(_resources, _connectionManager, _eventAggregator, _firmwarePackageHandler, _dialogService, _optionsProvider, _translator, _reportRepository, _windowManager);
                    this.SetMainContentViewModel(vm);
                    // This repeats the CanNavigateHome value that SetMainContentViewModel has
                    // already applied.
                    this.ShowMainMenuIsVisible = vm.CanNavigateHome;
                    break;
                case MainAreaContent.Configuration:
                    this.SetMainContentViewModel(new Configuration.ConfigurationViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService));
                    break;
                case MainAreaContent.IDrive:
                    this.SetMainContentViewModel(new ViewModels.IDrive.IDriveViewModel(_connectionManager, _resources, _dialogService, _eventAggregator, _translator, _optionsProvider));
                    break;
                case MainAreaContent.Roboteq:
                    this.SetMainContentViewModel(new ViewModels.Roboteq.RoboteqViewModel(_connectionManager, _resources, _dialogService, _eventAggregator, _translator, _optionsProvider));
                    break;
                case MainAreaContent.C3:
                    this.SetMainContentViewModel(new ViewModels.C3.C3ViewModel(_connectionManager, _resources, _dialogService, _eventAggregator, _translator, _optionsProvider));
                    break;
                // With a machine configuration, the screen is shown first with no manifest and
                // redrawn once the latest firmware is fetched. If the user navigates away during
                // the await, the second DisplayModules call still reaches this now hidden view
                // model.
                case MainAreaContent.Firmware:
                    if (this._connectionManager.MachineConfig != null)
                    {
                        ViewModels.Firmware.FirmwareUpdateViewModel firmwareViewModel = new ViewModels.Firmware.FirmwareUpdateViewModel(_connectionManager.MachineConfig, _connectionManager, _resources, _eventAggregator, _translator, _firmwarePackageHandler, _dialogService, _optionsProvider, MainMenuView.FirmwareUpdatesDetected, new MachineInteraction.Programming.ProgrammingStep[0]);
                        firmwareViewModel.DisplayModules(null);
                        this.SetMainContentViewModel(firmwareViewModel);
                        PackageManifest latestFirmware = await _connectionManager.GetLatestFirmware();
                        firmwareViewModel.DisplayModules(latestFirmware);
                        break;
                    }
                    // Without a configuration, the screen is built with a null configuration and
                    // never receives a manifest.
                    ViewModels.Firmware.FirmwareUpdateViewModel vm2 = new ViewModels.Firmware.FirmwareUpdateViewModel(null, _connectionManager, _resources, _eventAggregator, _translator, _firmwarePackageHandler, _dialogService, _optionsProvider, MainMenuView.FirmwareUpdatesDetected, new MachineInteraction.Programming.ProgrammingStep[0]);
                    vm2.DisplayModules(null);
                    this.SetMainContentViewModel(vm2);
                    break;
                case MainAreaContent.MachineReport:
                    this.SetMainContentViewModel(new ViewModels.Reports.TestResultsReportViewModel(_reportRepository, _checklistRepository, _resources, _firmwareUpdateLogRepository, _sessionRepository, _dialogService, _translator, _windowManager, _connectionManager, _componentTraceRepository));
                    break;
                case MainAreaContent.Battery:
                    // The serial number and product name are passed as values at creation, so
                    // later changes to those properties do not reach an already built screen.
                    this.SetMainContentViewModel(new ViewModels.Battery.BatteryViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService, _MachineSerialNumber, _ConnectedProductName, _windowManager));
                    break;
                case MainAreaContent.Documents:
                    // MachineConfig is passed as is, so this screen receives null when no machine
                    // configuration is loaded.
                    ViewModels.Documents.DocumentsViewModel vm3 = new ViewModels.Documents.DocumentsViewModel(_connectionManager.MachineConfig, _resources);
                    this.SetMainContentViewModel(vm3);
                    break;
                case MainAreaContent.BuildManifest:
                    this.SetMainContentViewModel(new ViewModels.Reports.VisualBuildSheetViewModel(_resources, _eventAggregator, _windowManager, _translator));
                    break;
                case MainAreaContent.HelpGalileo:
                    string internetAddress = "http://help.service.example/";
                    // The help page opens outside the application and MainContent stays unchanged.
                    // Because the home button is hidden, ShowMainMenu is ignored until another
                    // navigation or a ShowHideHomeButtonEvent turns it back on.
                    this.ShowMainMenuIsVisible = false;
                    Process.Start(internetAddress);
                    break;
                case MainAreaContent.Provisioning:
                    this.SetMainContentViewModel(new ViewModels.Azure.AzureProvisioningViewModel(_reportRepository, _connectionManager.MachineConfig, _resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService, _MachineSerialNumber, _ConnectedProductName, _windowManager));
                    break;
                case MainAreaContent.AzureUploadHour:
                    this.SetMainContentViewModel(new ViewModels.Azure.AzureUploadHourViewModel(_connectionManager.MachineConfig, _resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService, _MachineSerialNumber, _ConnectedProductName, _windowManager, _testLoggingRepository));
                    break;
                case MainAreaContent.Syslog:
                    this.SetMainContentViewModel(new ViewModels.SystemLog.SystemLogViewModel(_connectionManager.MachineConfig, _resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService, _ConnectedProductName, _windowManager));
                    break;
            }
        }

        /// <summary>
        /// A null view model is ignored and the current screen stays. The order matters: the old
        /// screen's OnHide runs before MainContent changes, and the new screen's OnDisplay runs
        /// only after its sidebar, header and change handler are wired.
        /// </summary>
        void SetMainContentViewModel(MainAreaContentViewModel vm)
        {
            if (vm == null)
                return;
            if (MainContent != null)
                MainContent.OnHide();
            this.MainContent = vm;
            this.SidebarView = MainContent.SidebarView;
            this.HeaderView = MainContent.HeaderView;
            // The system log is excluded, so it keeps the true value set by SetMainAreaContent
            // whatever its CanNavigateHome says.
            if (!(vm is ViewModels.SystemLog.SystemLogViewModel))
                ShowMainMenuIsVisible = MainContent.CanNavigateHome;
            // A handler is added on every display and never removed, so reused screens collect one
            // per visit. The handler reads MainContent rather than vm, so a change raised by any
            // subscribed screen refreshes from whichever screen is current. The sidebar refreshes
            // only on a SidebarView change, while the header refreshes on every change.
            vm.PropertyChanged += delegate (object s, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "SidebarView")
                    this.SidebarView = MainContent.SidebarView;
                this.HeaderView = MainContent.HeaderView;
                // These three screens control the home button themselves, for example through
                // ShowHideHomeButtonEvent, so while one of them is current a property change must not reset it.
                if (!(MainContent is ViewModels.Azure.AzureProvisioningViewModel) && !(MainContent is ViewModels.IDrive.IDriveViewModel) && !(MainContent is ViewModels.SystemLog.SystemLogViewModel))
                    ShowMainMenuIsVisible = MainContent.CanNavigateHome;
                // Button visibility is recomputed on every content property change, because a
                // screen's CanNavigateHome feeds the rule.
                SetConnectButtonsVisibility();
            };
            vm.OnDisplay();
            SetConnectButtonsVisibility();
            // On the first successful display the shell tries to connect once; _firstTime is
            // cleared after the call.
            if (_firstTime)
            {
                _connectionManager.TryConnectGardanixDevice();
                _firstTime = false;
            }
        }

        public void SetConnectButtonsVisibility()
        {
            // Connect needs the option that allows disconnecting, no current connection, and
            // exactly one device listed. It also needs the current screen to be the main menu or
            // one that allows going home. With two devices attached the count is 2, so Connect
            // stays hidden.
            ConnectIsVisible = _optionsProvider.CanDisconnect && !_connectionManager.IsConnected && USBManager.GardanixDevices.Count == 1 && MainContent != null && (this.MainContent is ViewModels.Home.MainMenuViewModel || MainContent.CanNavigateHome);
            // Disconnect uses the same option and screen rules but needs an active connection and
            // ignores the device count.
            DisconnectIsVisible = _optionsProvider.CanDisconnect && _connectionManager.IsConnected && MainContent != null && (this.MainContent is ViewModels.Home.MainMenuViewModel || MainContent.CanNavigateHome);
        }

        public override void CanClose(Action<bool> callback)
        {
            // The temp directory is cleaned before the base class answers the close request.
            _resources.CleanupTempDirectory();
            base.CanClose(callback);
        }

        protected override void OnInitialize()
        {
            if (!_versionCheckComplete)
            {
                // The shell is already subscribed, so publishing on the current thread delivers
                // this splash straight to Handle(ShowOverlayEvent) before this method returns.
                this._eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new SplashViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, false, true)));
            }
        }

        public void Handle(MainAreaContent message)
        {
            this.SetMainAreaContent(message);
        }

        public void Handle(ShowOverlayEvent message)
        {
            // While the check is pending, a splash that is not showing version content is not
            // displayed; only its connecting flag is kept for later. Overlays of any other type
            // pass through and are shown even during the check.
            if (!_versionCheckComplete)
            {
                var splashOverlay = message.ViewModel as SplashViewModel;
                if (splashOverlay != null && !splashOverlay.CheckVersionContentIsVisible)
                {
                    _cachedOverlay = splashOverlay.ConnectingContentIsVisible;
                    return;
                }
            }

            OverlayContent = message.ViewModel;
        }

        public void Handle(HideOverlayEvent message)
        {
            var splashModel = OverlayContent as SplashViewModel;

            // The check counts as done unless the current overlay is a splash still showing
            // version content.
            _versionCheckComplete = splashModel == null || !splashModel.CheckVersionContentIsVisible;

            // Trace: during the check a connecting splash arrives and is cached as true. If the
            // version splash no longer shows version content when a hide arrives, it is replaced
            // by a new splash built with the cached flag. If it still shows version content,
            // nothing is replaced. In both cases the cache is cleared and the overlay is left in
            // place.
            if (splashModel != null && _cachedOverlay != null)
            {
                if(!splashModel.CheckVersionContentIsVisible) 
                    OverlayContent = new SplashViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, (bool) _cachedOverlay, false);
                _cachedOverlay = null;
            }
            else if (_versionCheckComplete && OverlayContent != null && OverlayContent.GetType() == message.OverlayType)
                OverlayContent = null;
        }

        public void Handle(ShowHideHomeButtonEvent message)
        {
            // This can be overwritten by the next navigation, and by the next property change of
            // most screens.
            this.ShowMainMenuIsVisible = message.Visible;
        }

        public void ClearErrors()
        {
            // The backing field is used directly, so this method needs ErrorsView to have been
            // set, as the constructor does.
            this._ErrorsView.ClearErrors();
        }
        
        public void ShowResetWarning()
        {
            // This goes through the aggregator rather than setting OverlayContent, so it passes
            // the same filter. Not being a splash, it is shown even while the version check is
            // pending.
            _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new GenericModalMessageViewModel(_eventAggregator)
            {
                Text = _translator.GetTranslation("Messages.KeyCycleMachineToApplyParameters", "Note!  Configuration changes have been programmed to the machine.  Key cycle machine to finish applying the new settings."),
                Title = _translator.GetTranslation("Note", "Note")
            }));
        }

        /// <summary>
        /// ErrorsAreaIsVisible is computed, so it must be raised again when the error view reports
        /// a visibility change. The handler is attached only to the instance present at
        /// construction, and a later ErrorsView assignment does not move it.
        /// </summary>
        void HandleEvents()
        {
            this.ErrorsView.PropertyChanged += delegate (object sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "ErrorsIsVisible")
                    this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.ErrorsAreaIsVisible));
            };
        }

        /// <summary>
        /// The value is read when building the battery, provisioning, upload-hour and system log
        /// screens. The setter skips equal values so bindings are not notified needlessly.
        /// </summary>
        public string ConnectedProductName
        {
            get
            {
                return this._ConnectedProductName;
            }
            set
            {
                if (!(this._ConnectedProductName != value))
                    return;
                this._ConnectedProductName = value;
                this.NotifyOfPropertyChange<string>((System.Linq.Expressions.Expression<Func<string>>)(() => this.ConnectedProductName));
            }
        }

        /// <summary>
        /// This value is written into the debug report and passed to several screens when they are
        /// built.
        /// </summary>
        public string MachineSerialNumber
        {
            get
            {
                return this._MachineSerialNumber;
            }
            set
            {
                if (!(this._MachineSerialNumber != value))
                    return;
                this._MachineSerialNumber = value;
                this.NotifyOfPropertyChange<string>((System.Linq.Expressions.Expression<Func<string>>)(() => this.MachineSerialNumber));
            }
        }

        public bool WindowContentIsVisible
        {
            get
            {
                return this._WindowContentIsVisible;
            }
            set
            {
                if (this._WindowContentIsVisible == value)
                    return;
                this._WindowContentIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.WindowContentIsVisible));
            }
        }

        public ViewModels.Device.TerminalViewModel TerminalView
        {
            get
            {
                return this._TerminalView;
            }
            set
            {
                if (this._TerminalView == value)
                    return;
                this._TerminalView = value;
                this.NotifyOfPropertyChange<ViewModels.Device.TerminalViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Device.TerminalViewModel>>)(() => this.TerminalView));
            }
        }

        public ViewModels.Device.UtilityViewModel UtilityView
        {
            get
            {
                return this._UtilityView;
            }
            set
            {
                if (this._UtilityView == value)
                    return;
                this._UtilityView = value;
                this.NotifyOfPropertyChange<ViewModels.Device.UtilityViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Device.UtilityViewModel>>)(() => this.UtilityView));
            }
        }

        /// <summary>
        /// The setter also raises ErrorsAreaIsVisible, because that value depends on which error
        /// view is present.
        /// </summary>
        public ViewModels.Shared.GlobalErrorsViewModel ErrorsView
        {
            get
            {
                return this._ErrorsView;
            }
            set
            {
                if (this._ErrorsView == value)
                    return;
                this._ErrorsView = value;
                this.NotifyOfPropertyChange<ViewModels.Shared.GlobalErrorsViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Shared.GlobalErrorsViewModel>>)(() => this.ErrorsView));
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.ErrorsAreaIsVisible));
            }
        }

        /// <summary>
        /// Shows the error area only when an error view exists and holds at least one error.
        /// </summary>
        public bool ErrorsAreaIsVisible
        {
            get
            {
                if (this.ErrorsView != null)
                    return this.ErrorsView.ErrorCount > 0;
                return false;
            }
        }

        public ViewModels.Shared.ErrorPopupViewModel ErrorPopupView
        {
            get
            {
                return this._ErrorPopupView;
            }
            set
            {
                if (this._ErrorPopupView == value)
                    return;
                this._ErrorPopupView = value;
                this.NotifyOfPropertyChange<ViewModels.Shared.ErrorPopupViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Shared.ErrorPopupViewModel>>)(() => this.ErrorPopupView));
            }
        }

        public bool ErrorPopupViewIsVisible
        {
            get
            {
                return this._ErrorPopupViewIsVisible;
            }
            set
            {
                if (this._ErrorPopupViewIsVisible == value)
                    return;
                this._ErrorPopupViewIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.ErrorPopupViewIsVisible));
            }
        }

        public ImageSource MachineImage
        {
            get
            {
                return this._MachineImage;
            }
            set
            {
                if (this._MachineImage == value)
                    return;
                this._MachineImage = value;
                this.NotifyOfPropertyChange<ImageSource>((System.Linq.Expressions.Expression<Func<ImageSource>>)(() => this.MachineImage));
            }
        }

        public bool MachineImageIsVisible
        {
            get
            {
                return this._MachineImageIsVisible;
            }
            set
            {
                if (this._MachineImageIsVisible == value)
                    return;
                this._MachineImageIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.MachineImageIsVisible));
            }
        }

        public ViewModels.FirmwarePackager.PackagerViewModel PackagerView
        {
            get
            {
                return this._PackagerView;
            }
            set
            {
                if (this._PackagerView == value)
                    return;
                this._PackagerView = value;
                this.NotifyOfPropertyChange<ViewModels.FirmwarePackager.PackagerViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.FirmwarePackager.PackagerViewModel>>)(() => this.PackagerView));
            }
        }

        public ViewModels.Testing.TestViewModel TestingView
        {
            get
            {
                return this._TestingView;
            }
            set
            {
                if (this._TestingView == value)
                    return;
                this._TestingView = value;
                this.NotifyOfPropertyChange<ViewModels.Testing.TestViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Testing.TestViewModel>>)(() => this.TestingView));
            }
        }

        public ViewModels.Checklist.ChecklistViewModel ChecklistView
        {
            get
            {
                return this._ChecklistView;
            }
            set
            {
                if (this._ChecklistView == value)
                    return;
                this._ChecklistView = value;
                this.NotifyOfPropertyChange<ViewModels.Checklist.ChecklistViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Checklist.ChecklistViewModel>>)(() => this.ChecklistView));
            }
        }

        public ViewModels.Home.MainMenuViewModel MainMenuView
        {
            get
            {
                return this._MainMenuView;
            }
            set
            {
                if (this._MainMenuView == value)
                    return;
                this._MainMenuView = value;
                this.NotifyOfPropertyChange<ViewModels.Home.MainMenuViewModel>((System.Linq.Expressions.Expression<Func<ViewModels.Home.MainMenuViewModel>>)(() => this.MainMenuView));
            }
        }

        /// <summary>
        /// A direct assignment only stores and notifies. Hiding the old screen, copying its sidebar
        /// and header, wiring the change handler and calling OnDisplay all happen in
        /// SetMainContentViewModel.
        /// </summary>
        public MainAreaContentViewModel MainContent
        {
            get
            {
                return this._MainContent;
            }
            set
            {
                if (this._MainContent == value)
                    return;
                this._MainContent = value;
                this.NotifyOfPropertyChange<MainAreaContentViewModel>((System.Linq.Expressions.Expression<Func<MainAreaContentViewModel>>)(() => this.MainContent));
            }
        }

        /// <summary>
        /// ShowMainMenu checks this value, and SetMainAreaContent, SetMainContentViewModel, the
        /// content change handler and ShowHideHomeButtonEvent all write it.
        /// </summary>
        public bool ShowMainMenuIsVisible
        {
            get
            {
                return this._ShowMainMenuIsVisible;
            }
            set
            {
                if (this._ShowMainMenuIsVisible == value)
                    return;
                this._ShowMainMenuIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.ShowMainMenuIsVisible));
            }
        }

        public object SidebarView
        {
            get
            {
                return this._SidebarView;
            }
            set
            {
                if (this._SidebarView == value)
                    return;
                this._SidebarView = value;
                this.NotifyOfPropertyChange<object>((System.Linq.Expressions.Expression<Func<object>>)(() => this.SidebarView));
            }
        }

        public object HeaderView
        {
            get
            {
                return this._HeaderView;
            }
            set
            {
                if (this._HeaderView == value)
                    return;
                this._HeaderView = value;
                this.NotifyOfPropertyChange<object>((System.Linq.Expressions.Expression<Func<object>>)(() => this.HeaderView));
            }
        }

        /// <summary>
        /// Set and cleared by the overlay Handle methods. A null value means no overlay is shown.
        /// </summary>
        public object OverlayContent
        {
            get
            {
                return this._OverlayContent;
            }
            set
            {
                if (this._OverlayContent == value)
                    return;
                this._OverlayContent = value;
                this.NotifyOfPropertyChange<object>((System.Linq.Expressions.Expression<Func<object>>)(() => this.OverlayContent));
            }
        }

        /// <summary>
        /// Both connect and disconnect flags are written only by SetConnectButtonsVisibility, so
        /// they stay as they are until navigation or a screen property change runs it again.
        /// </summary>
        public bool ConnectIsVisible
        {
            get
            {
                return this._ConnectIsVisible;
            }
            set
            {
                if (this._ConnectIsVisible == value)
                    return;
                this._ConnectIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.ConnectIsVisible));
            }
        }

        public bool DisconnectIsVisible
        {
            get
            {
                return this._DisconnectIsVisible;
            }
            set
            {
                if (this._DisconnectIsVisible == value)
                    return;
                this._DisconnectIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.DisconnectIsVisible));
            }
        }

        public bool KeyCycleWarningIsVisible
        {
            get
            {
                return this._KeyCycleWarningIsVisible;
            }
            set
            {
                if (this._KeyCycleWarningIsVisible == value)
                    return;
                this._KeyCycleWarningIsVisible = value;
                this.NotifyOfPropertyChange<bool>((System.Linq.Expressions.Expression<Func<bool>>)(() => this.KeyCycleWarningIsVisible));
            }
        }

        public string ApplicationName
        {
            get
            {
                return this._ApplicationName;
            }

            set
            {
                if (this._ApplicationName != value)
                {
                    this._ApplicationName = value;
                    NotifyOfPropertyChange<string>(() => ApplicationName);
                }
            }
        }
    }
}

/*
 * Drives the firmware update screen: it lists the modules the connected machine reports, joined
 * with their machine configuration entry and the matching target of a loaded package, and programs
 * the machine from a package file the user picks. LoadFirmwarePackage works on a background task,
 * appending steps to the shared ProgrammingProgressViewModel, reading the package, showing its
 * versions and then handing it to MachineProgrammer. Progress events from the event aggregator
 * update per-module upload fractions and, at the end of a write or reset, rebuild the rows. Rows
 * are gathered off the UI thread and swapped in through the dispatcher, with
 * _currentPackageManifest deciding which package versions appear.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using AutoMapper;
using Caliburn.Micro;
using Microsoft.Win32;
using Gardanix.Galileo.API.Datalog.Events;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    /// <summary>
    /// Subscribed to the event aggregator in the constructor, it handles firmware write progress
    /// per module and programming step progress for the whole run.
    /// </summary>
    public class FirmwareUpdateViewModel : MainAreaContentViewModel,
        IHandle<FirmwareWriteProgressEvent>,
        IHandle<ProgrammingProgressEvent>
    {
        private const bool REQUIRE_NEW_FIRMWARE = true;

        #region Class Variables

        private USBConnectionManager _connectionManager;
        private IApplicationResourcesManager _resources;
        private ITextTranslator _translator;
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// Set only through the public DisplayModules; null means no package is loaded, so every
        /// row shows N/A for the package version and hides the version mismatch marker.
        /// </summary>
        private Gardanix.Galileo.Library.Firmware.PackageManifest _currentPackageManifest;
        private Gardanix.Galileo.Library.MachineConfiguration.MachineConfig _config;
        private FirmwarePackageHandler _firmwarePackageHandler;
        private IDialogService _dialogService;
        /// <summary>
        /// Read once at construction, so a later change to the option does not reach this instance;
        /// it is one of the gates in CanSelectFirmware.
        /// </summary>
        private bool _canSelectFirmwareFiles;
        private bool _firmwareUpdatesDetected;

        #endregion

        /// <summary>
        /// The steps seed the shared progress view, which is created before the header view that
        /// receives this instance; in design mode the instance is not subscribed, so it receives no
        /// events.
        /// </summary>
        public FirmwareUpdateViewModel(MachineConfig config,
            USBConnectionManager connectionManager,
            IApplicationResourcesManager resources,
            IEventAggregator eventAggregator,
            ITextTranslator translator,
            FirmwarePackageHandler firmwarePackageHandler,
            IDialogService dialogService,
            IApplicationOptionsProvider optionsProvider,
            bool firmwareUpdatesDetected,
            params ProgrammingStep[] steps)
        {
            _connectionManager = connectionManager;
            _resources = resources;
            _config = config;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _firmwarePackageHandler = firmwarePackageHandler;
            _dialogService = dialogService;
            _canSelectFirmwareFiles = optionsProvider.CanSelectFirmwareFile;
            _firmwareUpdatesDetected = firmwareUpdatesDetected;

            Modules = new BindableCollection<ModuleViewModel>();
            ProgressView = new ProgrammingProgressViewModel(_eventAggregator, translator, steps);
            SetHeaderView(new FirmwareHeaderViewModel(this, eventAggregator, resources, connectionManager, dialogService, translator, firmwarePackageHandler, optionsProvider, firmwareUpdatesDetected));

            if (!PlatformProvider.Current.InDesignMode)
                eventAggregator.Subscribe(this);
        }

        public override bool ReturnToMainMenuOnDisconnect => true;

        /// <summary>
        /// PercentComplete is a fraction: 0.4 sets that module's bar to 0.4 and hides the select
        /// buttons on every row, while exactly 1 rebuilds the rows from the current machine info.
        /// </summary>
        public void Handle(FirmwareWriteProgressEvent message)
        {
            if (Modules != null)
            {
                var module = Modules.FirstOrDefault(m => m.ModuleID == message.ModuleID);
                // The module's value is set before the rebuild because DisplayModules keeps a tick
                // only for rows whose UploadPercentComplete is already 1; a message for an unknown
                // module ID changes no row but still takes the branches below.
                if (module != null)
                    module.UploadPercentComplete = message.PercentComplete;

                if (message.PercentComplete > 0 && message.PercentComplete < 1)
                {
                    foreach (var m in Modules)
                    {
                        m.SelectFileVisibility = Visibility.Hidden;
                    }
                }
                else if (message.PercentComplete == 1)
                {
                    ///update the file revision number 
                    DisplayModules();
                }
            }
        }

        public void Handle(ProgrammingProgressEvent message)
        {
            // Only the completion of these three steps rebuilds the rows; every other step and
            // state leaves them as they are.
            if (message.Step == ProgrammingStep.WritingPatch || message.Step == ProgrammingStep.WritingConfig || message.Step == ProgrammingStep.ResettingM2000)
            {
                if (message.Progress == ProgrammingProgress.Completed)
                {
                    DisplayModules();
                }
            }

            // Raised for every event, because ProgressView's own handler may switch
            // ProcessingImageIsVisible, which CanNavigateHome reads.
            NotifyOfPropertyChange(() => CanNavigateHome);
        }

        #region Public Interface

        /// <summary>
        /// Calling it with no argument clears the stored manifest, so package versions go back to
        /// N/A on the rebuilt rows.
        /// </summary>
        public void DisplayModules(PackageManifest packageManifest = null)
        {
            _currentPackageManifest = packageManifest;
            //UI changes must be on the UI thread
            DisplayModules();
        }

        public void LoadFirmwarePackage()
        {
            // The dialog runs on the calling thread; only after a file is confirmed does the work
            // move to a background task, and a cancelled dialog does nothing.
            var dlg = new OpenFileDialog { Filter = "Firmware Packages|*.tuf" };
            if (dlg.ShowDialog() == true)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Appends to ProgressView.Values rather than replacing it, so steps from
                        // the constructor and from earlier loads stay in the list;
                        // CanSelectFirmware treats any of them not Completed as an upload in
                        // progress.
                        AddSteps(
                            ProgrammingStep.ReadingFile,
                            ProgrammingStep.DisablingModules,
                            ProgrammingStep.WritingPatch,
                            ProgrammingStep.WritingCalibration,
                            ProgrammingStep.ResettingM2000);

                        // PublishOnCurrentThread runs the handlers on this background thread,
                        // including this class's own ProgrammingProgressEvent handler.
                        _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.ReadingFile, ProgrammingProgress.Started));
                        // If ReadFile throws, ReadingFile stays Started and the catch block marks
                        // it and every other step not Completed as Error.
                        var manifest = _firmwarePackageHandler.ReadFile(dlg.FileName);
                        _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.ReadingFile, ProgrammingProgress.Completed));

                        //Show the file info
                        DisplayModules(manifest);

                        // The programmer gets no barcode parameters and is told to skip
                        // configuration and IDrive; the rows already show the package versions
                        // before it starts.
                        var programmer = new MachineProgrammer(_connectionManager.MachineConfig, _connectionManager, manifest, Enumerable.Empty<MachineBarcodeParameter>(), _eventAggregator, _dialogService, _translator, _firmwarePackageHandler)
                        {
                            SkipConfiguration = true,
                            SkipIDrive = true
                        };

                        // The completion callback ignores the success flag: error polling restarts
                        // and the temp directory is cleaned up in either case.
                        programmer.Program(_connectionManager.ConnectionInfo.Product, _connectionManager.ConnectionInfo.ProductID, _connectionManager.SystemAPI.SystemInfo.MachineSerialNumber, (success) =>
                        {
                            _connectionManager.StartErrorPolling();
                            _resources.CleanupTempDirectory();
                        });

                        Refresh();
                    }
                    catch (Exception ex)
                    {
                        // The step list is copied before publishing, so the steps to mark are
                        // fixed by the state at the moment of failure; the same cleanup as the
                        // success callback follows.
                        foreach (var step in ProgressView.Values.Where(v => v.Progress != ProgrammingProgress.Completed).Select(v => v.Step).ToList())
                            _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(step, ProgrammingProgress.Error));
                        _connectionManager.StartErrorPolling();
                        _resources.CleanupTempDirectory();
                        MessageBox.Show("Error loading package file: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// A null argument opens the selection overlay with no module chosen; otherwise the overlay
        /// is tied to that row's module ID.
        /// </summary>
        public void SelectFirmwareFile(ModuleViewModel moduleViewModel)
        {
            if (moduleViewModel != null)
            {
                _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware.FirmwareSelectionViewModel(_eventAggregator, _translator, _connectionManager, this) { ModuleID = moduleViewModel.ModuleID }));
            }
            else
            {
                _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware.FirmwareSelectionViewModel(_eventAggregator, _translator, _connectionManager, this) { ModuleID = null }));
            }
        }

        #endregion

        /// <summary>
        /// Does nothing until a machine configuration is set. Each module reported by the connected
        /// machine is paired with the first config module whose IDNumber matches and the first
        /// package target with the same ModuleID, and the IDs of rows already at 1 are collected
        /// before the collection is replaced.
        /// </summary>
        private void DisplayModules()
        {
            if (_config != null)
            {
                //Build a list of zips representing holders for viewmodels
                var modules = _connectionManager.SystemAPI.SystemInfo.Modules.Values.Select(systemModule => new
                {
                    MachineModule = systemModule,
                    ConfigModule = _config.Modules.FirstOrDefault(m => m.IDNumber == systemModule.ModuleID),
                    PackageModule = _currentPackageManifest == null ? null : _currentPackageManifest.Targets.FirstOrDefault(m => m.ModuleID == systemModule.ModuleID)
                }).ToList();

                //Generate this now (outside the UI thread) because it uses Linq
                var completed = Modules.Where(m => m.UploadPercentComplete == 1).Select(m => m.ModuleID).ToList();

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    //Updating the UI needs to be on the UI thread
                    Modules = new BindableCollection<ModuleViewModel>(modules.Select(m => new ModuleViewModel()
                    {
                        ModuleID = m.MachineModule.ModuleID,
                        Date = m.MachineModule.BuildDate == DateTime.MinValue ? "N/A" : m.MachineModule.BuildDate.ToShortDateString(),
                        Name = m.ConfigModule != null ? m.ConfigModule.Name : m.MachineModule.Name,
                        MachineVersion = m.MachineModule.SoftwareVersion == "0.00.0.0" ? "N/A" : m.MachineModule.SoftwareVersion,
                        HardwareVersion = m.MachineModule.HardwareVersion == 0 ? "N/A" : m.MachineModule.HardwareVersion.ToString(),
                        Image = m.ConfigModule != null ? System.IO.Path.Combine(_config.FileDirectory, m.ConfigModule.Image) : "",
                        PackageVersion = m.PackageModule != null ? m.PackageModule.CheckFileRevisionString(m.PackageModule.FileRevision) : "N/A",
                        PackageVersionVisibility = m.PackageModule != null && m.MachineModule.SoftwareVersion != "0.00.0.0" ? (m.PackageModule.CheckFileRevisionString(m.PackageModule.FileRevision) == m.MachineModule.SoftwareVersionWithoutLabel ? Visibility.Hidden : Visibility.Visible) : Visibility.Hidden,
                        UploadPercentComplete = (completed.Any(c => c == m.MachineModule.ModuleID)) ? 1 : 0, //Only shows on present, cannot update a module already present
                        SelectFileVisibility = CanSelectFirmware(m.MachineModule) ? Visibility.Visible : Visibility.Hidden
                    }));
                });
            }
        }

        /// <summary>
        /// True only when file selection is enabled, the module exists and is online, its ID is
        /// neither 26 nor 38, and no progress step is anything but Completed; a step left Ready or
        /// Error hides every select button.
        /// </summary>
        private bool CanSelectFirmware(Gardanix.Galileo.API.System.Module m)
        {
            var uploading = ProgressView != null && ProgressView.Values.Any(v => v.Progress != ProgrammingProgress.Completed);
            return _canSelectFirmwareFiles && m != null && m.IsOnline && m.ModuleID != 26 && m.ModuleID != 38 && !uploading;
        }

        #region Properties

        private BindableCollection<ModuleViewModel> _Modules;
        /// <summary>
        /// Replaced whole by DisplayModules; the reference check means assigning the same instance
        /// raises no notification.
        /// </summary>
        public BindableCollection<ModuleViewModel> Modules
        {
            get { return _Modules; }
            set
            {
                if (_Modules != value)
                {
                    _Modules = value;
                    NotifyOfPropertyChange(() => Modules);
                }
            }
        }

        private ProgrammingProgressViewModel _ProgressView;
        public ProgrammingProgressViewModel ProgressView
        {
            get { return _ProgressView; }
            set
            {
                if (_ProgressView != value)
                {
                    _ProgressView = value;
                    NotifyOfPropertyChange(() => ProgressView);
                }
            }
        }

        /// <summary>
        /// The progress view doubles as the sidebar content, so both properties return one object.
        /// </summary>
        public override object SidebarView => ProgressView;

        private FirmwareHeaderViewModel _HeaderView;
        public override object HeaderView => _HeaderView;
        /// <summary>
        /// Called once from the constructor; HeaderView has no setter of its own.
        /// </summary>
        private void SetHeaderView(FirmwareHeaderViewModel value)
        {
            if (_HeaderView != value)
            {
                _HeaderView = value;
                NotifyOfPropertyChange(() => HeaderView);
            }
        }

        /// <summary>
        /// Home is blocked while the processing image shows; with no progress view it is always
        /// allowed.
        /// </summary>
        public override bool CanNavigateHome => ProgressView == null || !ProgressView.ProcessingImageIsVisible;

        #endregion

        #region Methods

        public void AddStep(ProgrammingStep programmingStep)
        {
            // New steps start Ready; ProgressView must already exist, which the constructor
            // ensures.
            ProgressView.Values.Add(new ProgrammingProgressStatusViewModel(_translator) { Step = programmingStep, Progress = ProgrammingProgress.Ready });
        }

        public void AddSteps(params ProgrammingStep[] programmingSteps)
        {
            // Steps are appended in argument order, and no check stops a step from appearing
            // twice.
            foreach (var ps in programmingSteps)
                AddStep(ps);
        }
        #endregion
    }
}

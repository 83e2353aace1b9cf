/*
 * Drives the firmware header of the service app: it decides whether a firmware update can start
 * and which package version to use, and shows or hides the header's buttons. Clicking update
 * records the package selection step, fetches a package manifest from the USB connection manager
 * and queues the remaining programming steps on the firmware update view model. It then starts a
 * MachineProgrammer, first downloading a data log when the machine config asks for one.
 * Write-progress events arriving through the event aggregator switch the header into and out of
 * its updating state. CanUpdateFirmware is shared by the constructor, the update flow and the
 * property setters, and acts as a guard against starting a second update.
 */
using AutoMapper;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.API;
using Gardanix.Galileo.Azure;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.ServiceApp.Common;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.Events;
using Gardanix.Galileo.WPF.ViewModels;
using Caliburn.Micro;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    /// <summary>
    /// Holds update availability, the package list and the selection as bindable properties, and
    /// recomputes the visibility properties from them whenever one changes.
    /// </summary>
    public class FirmwareHeaderViewModel : PropertyChangedBase, IHandle<FirmwareWriteProgressEvent>
    {
        /// <summary>
        /// Collaborators are injected through the constructor and are never reassigned after it.
        /// </summary>
        private FirmwareUpdateViewModel _firmwareUpdateViewModel;
        private IEventAggregator _eventAggregator;
        private IApplicationResourcesManager _resources;
        private IApplicationOptionsProvider _optionsProvider;
        private IDialogService _dialogService;
        private ITextTranslator _translator;
        private FirmwarePackageHandler _firmwarePackageHandler;
        private USBConnectionManager _connectionManager;

        /// <summary>
        /// All fields are assigned before UpdateFirmwarePackageOptions runs, because it reads
        /// _connectionManager and _optionsProvider, and the selection it makes triggers
        /// LoadFirmwarePackage, which uses _firmwareUpdateViewModel.
        /// </summary>
        public FirmwareHeaderViewModel(FirmwareUpdateViewModel firmwareUpdateViewModel, 
                                        IEventAggregator eventAggregator, 
                                        IApplicationResourcesManager resources,
                                        USBConnectionManager connectionManager,
                                        IDialogService dialogService,
                                        ITextTranslator translator,
                                        FirmwarePackageHandler firmwarePackageHandler, 
                                        IApplicationOptionsProvider optionsProvider,
                                        bool firmwareUpdatesDetected)
        {
            this._firmwareUpdateViewModel = firmwareUpdateViewModel;
            this._resources = resources;
            this._eventAggregator = eventAggregator;
            this._connectionManager = connectionManager;
            this._dialogService = dialogService;
            this._translator = translator;
            this._firmwarePackageHandler = firmwarePackageHandler;
            this._optionsProvider = optionsProvider;

            // Going through the setter also copies the value into CanUpdateFirmware, but only when
            // it differs from the default of false.
            this.FirmwareUpdatesAvailable = firmwareUpdatesDetected;
            // Runs before CanUpdateFirmware is computed, because that expression needs the
            // SelectedFirmwarePackage set here.
            UpdateFirmwarePackageOptions();
            // This is the same condition UpdateFirmware checks. For example, with no detected
            // updates but alternate packages allowed and a highest version selected, the update
            // button starts enabled.
            this.CanUpdateFirmware = this.FirmwareUpdatesAvailable || (_optionsProvider.CanSelectAlternatePackageFile && SelectedFirmwarePackage != null);

            // Subscription is skipped in the designer, so write-progress events are handled only
            // at run time.
            if (!PlatformProvider.Current.InDesignMode)
            {
                this._eventAggregator.Subscribe(this);
            }
        }

        /// <summary>
        /// Hands the file selection to the firmware update view model, passing null as its
        /// argument.
        /// </summary>
        public void UploadBinaryFile()
        {
            _firmwareUpdateViewModel.SelectFirmwareFile(null);
        }

        /// <summary>
        /// Opens the release notes for the currently connected machine's configuration.
        /// </summary>
        public void ReleaseNotes()
        {
            _resources.OpenReleaseNotes(_connectionManager.MachineConfig);
        }

        /// <summary>
        /// Entry point for the update action. It records the package selection step and marks it
        /// Started before the manifest is fetched, and UpdateFirmwareAsync later marks that same
        /// step Completed.
        /// </summary>
        public void UpdateFirmware()
        {
            // && binds tighter than ||, so this reads as "updates available, or an alternate
            // package is both allowed and selected".
            if(FirmwareUpdatesAvailable || _optionsProvider.CanSelectAlternatePackageFile && SelectedFirmwarePackage != null)
            {
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.SelectFirmwarePackage);
                _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.SelectFirmwarePackage, ProgrammingProgress.Started));
                // This is an async void call, so it returns at its first await and the rest of the
                // flow runs without this method waiting for it.
                UpdateFirmwareAsync();
            }
        }

        /// <summary>
        /// Fetches the manifest, then builds the step list and starts programming inside a task
        /// that is awaited. Each exit path re-enables CanUpdateFirmware only from a callback.
        /// </summary>
        public async void UpdateFirmwareAsync()
        {
            // Disabled before the manifest is fetched, and re-enabled only inside the
            // programmer's completion callback, so a second click is refused.
            this.CanUpdateFirmware = false;
            // When the branch below fetches nothing, the null manifest is still passed on to
            // DisplayModules and MachineProgrammer.
            PackageManifest packageManifest = null;
            // A specific version is requested only when alternate packages are allowed and one is
            // selected. Otherwise the latest firmware is fetched.
            if ((_optionsProvider.CanSelectAlternatePackageFile && SelectedFirmwarePackage != null))
            {
                packageManifest = await this._connectionManager.GetSpecificFirmware(SelectedFirmwarePackage.Version);
            }
            else
            {
                packageManifest = await this._connectionManager.GetLatestFirmware();
            }

            await Task.Factory.StartNew(() =>
            {
                this._eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.SelectFirmwarePackage, ProgrammingProgress.Completed));
                this._firmwareUpdateViewModel.DisplayModules(packageManifest);
                // The steps are queued in display order: the data-log step comes right after
                // package selection, and only when the machine logs over USB and the log option is
                // available.
                if (_connectionManager.MachineConfig.DebugLogMethod == "USB" && _connectionManager.IsLogOptionAvailable)
                {
                    _firmwareUpdateViewModel.AddStep(ProgrammingStep.DownloadDataLog);
                }
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.ExtractFirmware);
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.ResetMachine);
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.UpdateModuleFirmware);
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.VerifyFirmware);
                _firmwareUpdateViewModel.AddStep(ProgrammingStep.PerformTest);
                // This condition is the same test used to queue DownloadDataLog above, so the step
                // list and the branch taken agree as long as neither value changes in between.
                if (_connectionManager.MachineConfig.DebugLogMethod == "USB" && _connectionManager.IsLogOptionAvailable)
                {
                    this._eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.DownloadDataLog, ProgrammingProgress.Started));
                    var machineModel = this._connectionManager.MachineConfig.GetModelValueOrDefault();
                    var machineSerialNumber = this._connectionManager.SystemAPI.SystemInfo.MachineSerialNumber;
                    var resPath = this._resources.ResourcesPath;
                    // Programming starts only from this callback and only when status is true.
                    // With false, no programmer runs; the step is marked Error and CanUpdateFirmware
                    // is set back here.
                    this._connectionManager.DatalogAPI.GetDataLog(true, machineModel, machineSerialNumber, resPath, true, new Action<bool>((status) =>
                    {
                        if (status)
                        {
                            this._eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.DownloadDataLog, ProgrammingProgress.Completed));

                            // This programmer is built the same way as the one in the else branch.
                            // A change made to one branch has to be made to the other, or the two
                            // paths will behave differently.
                            MachineProgrammer programmer = new MachineProgrammer(this._connectionManager.MachineConfig,
                                                                                this._connectionManager,
                                                                                packageManifest,
                                                                                null,
                                                                                this._eventAggregator,
                                                                                this._dialogService,
                                                                                this._translator,
                                                                                this._firmwarePackageHandler);
                            // Both skip flags are set before Program, so configuration and the
                            // IDrive stage are left out of this update.
                            programmer.SkipConfiguration = true;
                            programmer.SkipIDrive = true;
                            // Error polling is stopped before the ClearErrorsEvent and programming
                            // start, and is restarted only in the completion callback.
                            this._connectionManager.StopErrorPolling();
                            this._eventAggregator.PublishOnCurrentThread(new ClearErrorsEvent());
                            programmer.Program(this._connectionManager.ConnectionInfo.Product,
                                                this._connectionManager.ConnectionInfo.ProductID,
                                                this._connectionManager.SystemAPI.SystemInfo.MachineSerialNumber,
                                                new Action<bool>((success) =>
                                                {
                                                    // The callback ignores success: polling restarts,
                                                    // temp files are removed and the button is
                                                    // re-enabled whether programming worked or failed.
                                                    this._connectionManager.StartErrorPolling();
                                                    this._resources.CleanupTempDirectory();
                                                    this.CanUpdateFirmware = true;
                                                })
                                                );
                        }
                        else
                        {
                            // A failed log download ends the flow here, and the later queued steps
                            // are never started.
                            this._eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(ProgrammingStep.DownloadDataLog, ProgrammingProgress.Error));
                            this.CanUpdateFirmware = true;
                        }
                    }));
                    return;
                }
                else
                {
                    // Path without a data log: programming starts straight away with the same
                    // setup as the logged path.
                    MachineProgrammer programmer = new MachineProgrammer(this._connectionManager.MachineConfig,
                                                                    this._connectionManager,
                                                                    packageManifest,
                                                                    null,
                                                                    this._eventAggregator,
                                                                    this._dialogService,
                                                                    this._translator,
                                                                    this._firmwarePackageHandler);
                    programmer.SkipConfiguration = true;
                    programmer.SkipIDrive = true;
                    // The same stop-then-restart order for error polling applies here as in the
                    // logged path.
                    this._connectionManager.StopErrorPolling();
                    this._eventAggregator.PublishOnCurrentThread(new ClearErrorsEvent());
                    programmer.Program(this._connectionManager.ConnectionInfo.Product,
                                        this._connectionManager.ConnectionInfo.ProductID,
                                        this._connectionManager.SystemAPI.SystemInfo.MachineSerialNumber,
                                        new Action<bool>((success) =>
                                        {
                                            this._connectionManager.StartErrorPolling();
                                            this._resources.CleanupTempDirectory();
                                            this.CanUpdateFirmware = true;
                                        })
                                        );
                    return;                    
                }
            });
        }

        /// <summary>
        /// Called from the SelectedFirmwarePackage setter, so each change of selection reloads the
        /// module list.
        /// </summary>
        public async void LoadFirmwarePackage()
        {
            PackageManifest packageManifest = null;
            if ((_optionsProvider.CanSelectAlternatePackageFile && SelectedFirmwarePackage != null))
            {
                packageManifest = await this._connectionManager.GetSpecificFirmware(SelectedFirmwarePackage.Version);
            }
            // When alternate packages are disallowed or nothing is selected, DisplayModules
            // receives null.
            this._firmwareUpdateViewModel.DisplayModules(packageManifest);
        }

        #region Event Handlers
        /// <summary>
        /// Reacts to write progress by switching the updating state, which in turn refreshes every
        /// visibility property.
        /// </summary>
        public void Handle(FirmwareWriteProgressEvent message)
        {
            // The bounds are exclusive. For example, 0.5 sets updating to true, while 0.0 and 1.0
            // both set it to false, so a finished write leaves the updating state.
            if(message.PercentComplete > 0.0f && message.PercentComplete < 1.0f)
            {
                FirmwareIsUpdating = true;
            }
            else
            {                
                FirmwareIsUpdating = false;
            }
        }
        #endregion

        /// <summary>
        /// Builds the package options from the machine config and selects the highest version. When
        /// any condition fails, FirmwarePackages and SelectedFirmwarePackage stay as they were,
        /// which is null on first use.
        /// </summary>
        protected void UpdateFirmwarePackageOptions()
        {
            // The Count() > 0 check guards Last below, which throws on an empty sequence.
            if (_connectionManager.MachineConfig != null && _connectionManager.MachineConfig.Firmware != null && _connectionManager.MachineConfig.Firmware.Count() > 0 && _optionsProvider.CanSelectAlternatePackageFile)
            {
                // Versions are compared part by part as numbers, in the same order
                // FirmwareProgrammer uses to pick the latest package.
                string highestVersion = _connectionManager.MachineConfig.Firmware.Select(f => f.Version).OrderBy(v => v, System.Collections.Generic.Comparer<string>.Create(PackageManifestTarget.CompareRevisions)).Last();
                // One option is created for each firmware entry in config order, including entries
                // with duplicate versions.
                this.FirmwarePackages = new BindableCollection<FirmwarePackageOptionViewModel>(_connectionManager.MachineConfig.Firmware.Select(f => new FirmwarePackageOptionViewModel() { Version = f.Version, File = f.File }));
                // highestVersion comes from the same entries, so First always finds a match; with
                // duplicate versions, the earliest option wins. The assignment triggers
                // LoadFirmwarePackage.
                this.SelectedFirmwarePackage = FirmwarePackages.First((f) => f.Version == highestVersion);
            }
        }

        #region Bindings
        private bool _FirmwareUpdatesAvailable = false;
        /// <summary>
        /// The setter mirrors the value into CanUpdateFirmware and notifies the properties that are
        /// derived from it.
        /// </summary>
        public bool FirmwareUpdatesAvailable
        {
            get { return _FirmwareUpdatesAvailable; }
            set
            {
                if (_FirmwareUpdatesAvailable != value)
                {
                    _FirmwareUpdatesAvailable = value;
                    // Clearing availability also disables the update action, even when an
                    // alternate package is selected.
                    this.CanUpdateFirmware = value;
                    NotifyOfPropertyChange(() => FirmwareUpdatesAvailable);
                    NotifyOfPropertyChange(() => UpdateFirmwareIsVisible);
                    NotifyOfPropertyChange(() => IsHighlighted);
                }
            }
        }

        private bool _FirmwareIsUpdating = false;
        /// <summary>
        /// The setter notifies every visibility property, because each of them hides its button
        /// while an update is running.
        /// </summary>
        public bool FirmwareIsUpdating
        {
            get { return _FirmwareIsUpdating; }
            set
            {
                if (_FirmwareIsUpdating != value)
                {
                    _FirmwareIsUpdating = value;
                    // When updating starts, availability is dropped. Through its setter, this also
                    // sets CanUpdateFirmware to false and removes the highlight.
                    if (FirmwareUpdatesAvailable && _FirmwareIsUpdating)
                    {
                        FirmwareUpdatesAvailable = false;
                    }
                    NotifyOfPropertyChange(() => FirmwareIsUpdating);
                    NotifyOfPropertyChange(() => FirmwareUpdatesAvailable);
                    NotifyOfPropertyChange(() => UpdateFirmwareIsVisible);
                    NotifyOfPropertyChange(() => SelectFirmwareIsVisible);
                    NotifyOfPropertyChange(() => UploadBinaryFileIsVisible);
                    NotifyOfPropertyChange(() => IsHighlighted);
                    NotifyOfPropertyChange(() => BorderHighlight);
                }
            }
        }

        private BindableCollection<FirmwarePackageOptionViewModel> _FirmwarePackages;
        /// <summary>
        /// Stays null until UpdateFirmwarePackageOptions assigns it.
        /// </summary>
        public BindableCollection<FirmwarePackageOptionViewModel> FirmwarePackages
        {
            get { return _FirmwarePackages; }
            set
            {
                if (_FirmwarePackages != value)
                {
                    _FirmwarePackages = value;
                    NotifyOfPropertyChange(() => FirmwarePackages);
                }
            }
        }
        
        private FirmwarePackageOptionViewModel _SelectedFirmwarePackage;
        /// <summary>
        /// The comparison is by reference, so assigning a different option object with the same
        /// version still reloads the modules.
        /// </summary>
        public FirmwarePackageOptionViewModel SelectedFirmwarePackage
        {
            get { return _SelectedFirmwarePackage; }
            set
            {
                if (_SelectedFirmwarePackage != value)
                {
                    _SelectedFirmwarePackage = value;
                    NotifyOfPropertyChange(() => SelectedFirmwarePackage);
                    LoadFirmwarePackage();
                }
            }
        }

        /// <summary>
        /// The button is hidden while updating. Otherwise it is visible if updates are available,
        /// or if a machine config exists and alternate packages are allowed.
        /// </summary>
        public Visibility UpdateFirmwareIsVisible
        {
            get
            {
                if (FirmwareIsUpdating || (!FirmwareUpdatesAvailable && !(_connectionManager.MachineConfig != null && _optionsProvider.CanSelectAlternatePackageFile)))
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Visibility follows whatever the resources manager reports for the current machine
        /// config.
        /// </summary>
        public Visibility ReleaseNotesIsVisible
        {
            get
            {
                if (_resources.HasReleaseNotes(_connectionManager.MachineConfig) == false)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// The Firmware list only has to be non-null here, so an empty list still shows the
        /// selector, even though UpdateFirmwarePackageOptions builds no options from it.
        /// </summary>
        public Visibility SelectFirmwareIsVisible
        {
            get
            {
                if (FirmwareIsUpdating || _connectionManager.MachineConfig == null || _connectionManager.MachineConfig.Firmware == null || !_optionsProvider.CanSelectAlternatePackageFile)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Shown only when not updating, when connection info exists with this exact vendor ID, and
        /// when binary file selection is allowed.
        /// </summary>
        public Visibility UploadBinaryFileIsVisible
        {
            get
            {
                if (FirmwareIsUpdating || _connectionManager.ConnectionInfo == null || _connectionManager.ConnectionInfo.VendorID != 0x27DC || !_optionsProvider.CanSelectBinaryFile)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Mirrors FirmwareUpdatesAvailable, and is notified by both of the setters that change it.
        /// </summary>
        public bool IsHighlighted
        {
            get
            {
                return FirmwareUpdatesAvailable;
            }
        }

        /// <summary>
        /// A new brush is created on every read: opaque yellow when highlighted, and alpha 0 (fully
        /// transparent) otherwise.
        /// </summary>
        public Brush BorderHighlight
        {
            get
            {
                if (IsHighlighted)
                {
                    return new SolidColorBrush(Color.FromRgb(255, 255, 0));
                }
                return new SolidColorBrush(Color.FromArgb(0,0,0,0));
            }
        }
        #endregion

        private bool _CanUpdateFirmware = false;
        /// <summary>
        /// Under Caliburn.Micro's naming convention, this property gates the UpdateFirmware action.
        /// A change notification is raised only when the value actually changes.
        /// </summary>
        public bool CanUpdateFirmware
        {
            get { return _CanUpdateFirmware; }
            set
            {
                if (_CanUpdateFirmware != value)
                {
                    _CanUpdateFirmware = value;
                    NotifyOfPropertyChange(() => CanUpdateFirmware);
                }
            }
        }
    }

    /// <summary>
    /// A single selectable package entry, built from the version and file of one machine-config
    /// firmware entry.
    /// </summary>
    public class FirmwarePackageOptionViewModel
    {
        public string Version { get; set; }
        public string File { get; set; }      

        /// <summary>
        /// Returns the version string as the display text, so a null Version makes this call throw.
        /// </summary>
        public override string ToString()
        {
            return Version.ToString();
        }
    }           
}

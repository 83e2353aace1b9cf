/*
 * Lets the user program an iDrive configuration onto a connected machine and then read it back to
 * validate it, while switching which panels the screen shows. OnDisplay builds the list of
 * configurations the current options allow and picks a starting selection. ProgramIDrive writes
 * the values, reboots all modules and, on success, chains straight into ValidateIDrive; each
 * stage's completion callback reads the shared status_mode field to decide between the success and
 * error panels. Every stage also starts a three-minute Timeout guarded by the shared
 * _cancellationTokenSource, which the completion callbacks and OnHide cancel. The visibility flags
 * and the derived DefaultContentIsVisible and SelectionContentIsVisible properties decide which
 * panel is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.API.IDrive;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.IDrive
{
    public class IDriveViewModel : MainAreaContentViewModel
    {
        private USBConnectionManager _connectionManager;
        private IApplicationResourcesManager _resources;
        private IDialogService _dialogService;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IApplicationOptionsProvider _options;
        /// <summary>
        /// Result of the last write, verify or timeout. Programming, validation and Timeout all
        /// share it, and each completion callback reads it to choose its outcome.
        /// </summary>
        private IDriveCompletionStatus status_mode;
        /// <summary>
        /// Cancels the pending Timeout delay of the current stage. ProgramIDrive and ValidateIDrive
        /// replace it, the completion callbacks cancel it, and OnHide disposes it and sets it to
        /// null.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;


        
        public IDriveViewModel(USBConnectionManager connectionManager, IApplicationResourcesManager resources, IDialogService dialogService, IEventAggregator eventAggregator, ITextTranslator translator, IApplicationOptionsProvider options)
        {
            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _options = options;
        }

        /// <summary>
        /// Returns true, so the screen is left when the USB connection drops.
        /// </summary>
        public override bool ReturnToMainMenuOnDisconnect
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Does nothing when not connected. Otherwise it lists only the machine's configurations
        /// that the profile-access option allows.
        /// </summary>
        public override void OnDisplay()
        {
            if (_connectionManager.IsConnected)
            {
                IDriveConfigs = new BindableCollection<IDriveConfig>(
                    _connectionManager.MachineConfig.IDriveConfigs
                    .Where(c => _options.IDriveProfileAccess.CanAccessIDriveConfig(c)));

                // Prefers the configuration whose ProfileID matches the one the connection
                // reports. Failing that, it uses the machine default, which may not be in the
                // filtered list.
                var selected = IDriveConfigs.FirstOrDefault(c => c.ProfileID == _connectionManager.IDriveProfileID);
                if (selected == null)
                {
                    selected = _connectionManager.MachineConfig.DefaultIDriveConfig;
                }
                SelectedIDriveConfig = selected;
                // Refresh raises change notifications for every property, so the derived
                // visibility properties are read again with the new list.
                Refresh();
            }
        }


        /// <summary>
        /// Caliburn.Micro uses this as the guard for ProgramSelected. The SelectedIDriveConfig
        /// setter raises its change so the button's enabled state follows the selection.
        /// </summary>
        public bool CanProgramSelected
        {
            get { return SelectedIDriveConfig != null && _options.IDriveProfileAccess.CanAccessIDriveConfig(SelectedIDriveConfig); }
        }

        public void ProgramSelected()
        {
            ProgramIDrive(SelectedIDriveConfig);
        }

        /// <summary>
        /// Guard for ProgramDefault: a default configuration must exist and the current access
        /// options must allow it.
        /// </summary>
        public bool CanProgramDefault
        {
            get { return _connectionManager.MachineConfig.DefaultIDriveConfig != null && _options.IDriveProfileAccess.CanAccessIDriveConfig(_connectionManager.MachineConfig.DefaultIDriveConfig); }
        }

        public void ProgramDefault()
        {
            ProgramIDrive(_connectionManager.MachineConfig.DefaultIDriveConfig);
        }

        public void ValidateDefault()
        {
            ValidateIDrive(_connectionManager.MachineConfig.DefaultIDriveConfig);
        }
        public void ValidateSelected()
        {   
                ValidateIDrive(SelectedIDriveConfig);

        }
        /// <summary>
        /// Runs one programming pass: hide Home, show the wait panel, start the timeout, write,
        /// reboot, then hand off to validation or show the error. Nothing happens when not
        /// connected.
        /// </summary>
        private void ProgramIDrive(IDriveConfig iDriveConfig)
        {
            if (_connectionManager.IsConnected)
            {
                _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(false));
                WaitContentIsVisible = true;
                WritingCompleteIsVisible = false;
                WritingInCompleteIsVisible = false;
                ValidatingCompleteIsVisible = false;
                ValidatingInCompleteIsVisible = false;


                // Shared ending for every programming outcome: the success callback, an
                // unsupported machine, a missing machine config, or Timeout. It cancels the
                // pending timeout first, so the three-minute timer of this stage cannot fire after
                // validation has begun.
                Action complete = () => {
                    _cancellationTokenSource?.Cancel();
                    if(status_mode == IDriveCompletionStatus.Complete)
                    {
                        // Chooses the validation target by the same test DefaultContentIsVisible
                        // uses. For example, with a default config and one listed config it
                        // validates the default; with three listed configs it validates the
                        // current selection.
                        if(_connectionManager.MachineConfig.DefaultIDriveConfig != null && IDriveConfigs != null && IDriveConfigs.Count <= 1)
                        {
                            ValidateDefault();
                        }
                        else
                        {
                            // ValidateIDrive creates its own token source and timeout. That is why
                            // the cancel at the top of this callback has to run before it.
                            ValidateSelected();
                        }
                    }
                    else
                    {
                        // On the failure path the wait panel is hidden and the Home button comes
                        // back. Otherwise the user would stay on the wait panel.
                        StatusUpdateMessage = _translator.GetTranslation("IDriveProgrammingError", "Key cycle the machine and try again.");
                        WritingInCompleteIsVisible = true;
                        WritingCompleteIsVisible = false;
                        WaitContentIsVisible = false;
                        _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(true));
                    }
                };

                if (_connectionManager.MachineConfig != null)
                {
                    // The programmer is built with a barcode list holding only
                    // IDriveProgrammer.FakeDriveTypeParameter.
                    List<MachineBarcodeParameter> machineBarcode = new List<MachineBarcodeParameter>() { IDriveProgrammer.FakeDriveTypeParameter };
                    IDriveProgrammer iDriveProgrammer = new IDriveProgrammer(_connectionManager.MachineConfig, _connectionManager, machineBarcode);
                    var rebooter = new ModuleRebooter
                           (_connectionManager.MachineConfig
                           , _connectionManager
                           ,_eventAggregator
                           ,_dialogService
                           ,_translator);
                    // A new source is needed for each run, because a source that was cancelled
                    // before cannot be reused for a new timeout.
                    _cancellationTokenSource = new CancellationTokenSource();

                    // Starts the three-minute watchdog before the write begins. Timeout awaits
                    // asynchronously, so control returns here at once.
                    Timeout(_translator.GetTranslation("WritingIDriveConfiguration", "Programming"), complete);

                    if (iDriveProgrammer.ShouldWriteIDriveConfig(iDriveConfig))
                    {
                        // Error polling is stopped while values are written. It is restarted only
                        // in the reset callback, after the reboot.
                        _connectionManager.StopErrorPolling();
                        StatusUpdateMessage = _translator.GetTranslation("WritingIDriveValues", "Writing values...");
                        iDriveProgrammer.WriteIDriveConfig(iDriveConfig, (status) =>
                        {
                            // The reboot happens only after the write callback fires. Its status
                            // argument is ignored; the result comes from get_current_state once
                            // the modules have reset.
                            StatusUpdateMessage = _translator.GetTranslation("ProvisioningStep.Rebooting", "Rebooting(takes around 60 seconds)...");
                            rebooter.ResetAllModules(()=> 
                            {
                                _connectionManager.StartErrorPolling();
                                status_mode = iDriveProgrammer.get_current_state();
                                complete();
                            },true);
               
                        });
                    }
                    else
                    {
                        // When the machine cannot take this configuration, a fault is raised.
                        // complete still runs with whatever state the programmer reports, so the
                        // panels and the Home button are restored.
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportIDriveProgramming", "This machine does not support iDrive programming."));
                        status_mode = iDriveProgrammer.get_current_state();
                        complete();
                    }
                }
                else
                {
                    // With no machine config, complete runs on the status_mode value already held
                    // from an earlier run.
                    complete();
                }
            }
        }
        
        /// <summary>
        /// Reads the configuration back and checks it against iDriveConfig. Only the validating
        /// wait panel is shown, and every write and validate result panel is cleared first.
        /// </summary>
        private void ValidateIDrive(IDriveConfig iDriveConfig)
        {
            if(_connectionManager.IsConnected)
            {
                _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(false));
                WaitValidatingContentIsVisible = true;
                WaitContentIsVisible = false;
                ValidatingCompleteIsVisible = false;
                ValidatingInCompleteIsVisible = false;
                WritingCompleteIsVisible = false;
                WritingInCompleteIsVisible = false;
                // Ends the validation whatever the result. A Complete state clears the message and
                // shows the success panel; any other state shows the prompt to check model and
                // serial.
                Action complete = () => {
                    _cancellationTokenSource?.Cancel();
                    if(status_mode == IDriveCompletionStatus.Complete)
                    {
                        StatusUpdateMessage = string.Empty;
                        ValidatingCompleteIsVisible = true;
                        ValidatingInCompleteIsVisible = false;
                    }
                    else
                    {
                        StatusUpdateMessage = _translator.GetTranslation("IDriveValidationError", "Please verify that the model and serial above match the machine.");
                        ValidatingInCompleteIsVisible = true;
                        ValidatingCompleteIsVisible = false;

                    }
                    // Clearing this flag makes Timeout's visibility check false, so a later timer
                    // expiry will not report a timeout for a run that has already finished.
                    WaitValidatingContentIsVisible = false;
                    _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(true));
                };
                if (_connectionManager.MachineConfig != null)
                {
                    List<MachineBarcodeParameter> machineBarcode = new List<MachineBarcodeParameter>() { IDriveProgrammer.FakeDriveTypeParameter };
                    IDriveProgrammer iDriveProgrammer = new IDriveProgrammer(_connectionManager.MachineConfig, _connectionManager, machineBarcode);
                    _cancellationTokenSource = new CancellationTokenSource();

                    // Validation gets its own three-minute watchdog on the new token source.
                    Timeout(_translator.GetTranslation("ValidatingConfiguration","Validation"), complete);

                    // The same capability check as programming decides whether a verify is tried
                    // at all.
                    if (iDriveProgrammer.ShouldWriteIDriveConfig(iDriveConfig))
                    {
                        _connectionManager.StopErrorPolling();
                        StatusUpdateMessage = _translator.GetTranslation("ReadingIDriveValues", "Reading values...");
                        iDriveProgrammer.VerifyIDriveConfig(iDriveConfig, (status) =>
                        {
                            // Polling is restarted before complete runs, so the machine is polled
                            // again whether validation passed or failed.
                            _connectionManager.StartErrorPolling();
                            status_mode = iDriveProgrammer.get_current_state();
                            complete();
                            
                        });

                    }
                    else
                    {
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportIDriveProgramming", "This machine does not support iDrive programming."));
                        status_mode = iDriveProgrammer.get_current_state();
                        complete();

                    }
                }
                else
                {
                    complete();
                }
            }
        }

        private string _StatusUpdateMessage = string.Empty;

        
        /// <summary>
        /// async void is used so callers start the timer without awaiting it. Cancelling the token
        /// ends the delay early with a TaskCanceledException, which is caught, and no timeout is
        /// reported.
        /// </summary>
        private async void Timeout(string processName, Action complete)
        {
            try
            {
                await Task.Delay(TimeSpan.FromMinutes(3), _cancellationTokenSource.Token);
                //If task was not cancelled. IE still reading or writing
                if(WaitContentIsVisible||WaitValidatingContentIsVisible) {
                     status_mode = IDriveCompletionStatus.Error;
                     // complete runs with Error before the message is set. Otherwise complete's
                     // own error text would replace the timeout text.
                     complete();
                     // Any "..." is stripped from the stage name before the timeout suffix is
                     // added. "Programming" from the fallback text gives "Programming timed out.
                     // Please try again".
                     StatusUpdateMessage = processName.Replace("...", string.Empty) + " " + _translator.GetTranslation("IDriveTimeout", "timed out. Please try again");


                }
            }
            catch (TaskCanceledException)
            {
                Console.WriteLine("Hello");
            }
        }

        /// <summary>
        /// The list view shows only when no wait panel is up, the default view is not showing, and
        /// at least one accessible configuration exists.
        /// </summary>
        public bool SelectionContentIsVisible
        {
            get
            {
                return !WaitContentIsVisible && !WaitValidatingContentIsVisible && !DefaultContentIsVisible && (IDriveConfigs != null && IDriveConfigs.Count > 0);
            }
        }

        /// <summary>
        /// The default view shows when no wait panel is up, a default config exists and the list
        /// holds at most one entry. So zero or one entry shows the default view, and two or more
        /// show the selection list.
        /// </summary>
        public bool DefaultContentIsVisible
        {
            get
            {
                return !WaitContentIsVisible && !WaitValidatingContentIsVisible && (_connectionManager.MachineConfig.DefaultIDriveConfig != null && IDriveConfigs != null && !(IDriveConfigs.Count > 1));
            }
        }

        private bool _WaitValidatingContentIsVisible;
        /// <summary>
        /// Each setter raises change events for the properties computed from it. Without these, the
        /// panels computed from it would not update when a stage starts or ends.
        /// </summary>
        public bool WaitValidatingContentIsVisible
        {
            get { return _WaitValidatingContentIsVisible; }
            set
            {
                if (_WaitValidatingContentIsVisible != value)
                {
                    _WaitValidatingContentIsVisible = value;
                    NotifyOfPropertyChange(() => WaitValidatingContentIsVisible);
                    NotifyOfPropertyChange(() => WaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }


        private bool _WaitContentIsVisible;
        /// <summary>
        /// This flag and WaitValidatingContentIsVisible each notify the other, together with both
        /// derived panels.
        /// </summary>
        public bool WaitContentIsVisible
        {
            get { return _WaitContentIsVisible; }
            set
            {
                if (_WaitContentIsVisible != value)
                {
                    _WaitContentIsVisible = value;
                    NotifyOfPropertyChange(() => WaitContentIsVisible);
                    NotifyOfPropertyChange(() => WaitValidatingContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }

        private bool _WritingCompleteIsVisible;

        /// <summary>
        /// The write and validate result flags notify only themselves and the two derived panels,
        /// because neither derived getter reads them.
        /// </summary>
        public bool WritingCompleteIsVisible
        {
            get { return _WritingCompleteIsVisible; }
            set
            {
                if (_WritingCompleteIsVisible != value)
                {
                    _WritingCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => WritingCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }

        private bool _WritingInCompleteIsVisible;

        public bool WritingInCompleteIsVisible
        {
            get { return _WritingInCompleteIsVisible; }
            set
            {
                if (_WritingInCompleteIsVisible != value)
                {
                    _WritingInCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => WritingInCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }

        private bool _ValidatingCompleteIsVisible;

        public bool ValidatingCompleteIsVisible
        {
            get { return _ValidatingCompleteIsVisible; }
            set
            {
                if (_ValidatingCompleteIsVisible != value)
                {
                    _ValidatingCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => ValidatingCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }

        private bool _ValidatingInCompleteIsVisible;

        public bool ValidatingInCompleteIsVisible
        {
            get { return _ValidatingInCompleteIsVisible; }
            set
            {
                if (_ValidatingInCompleteIsVisible != value)
                {
                    _ValidatingInCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => ValidatingInCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionContentIsVisible);
                }
            }
        }

        private BindableCollection<IDriveConfig> _IDriveConfigs;
        /// <summary>
        /// Replaced as a whole in OnDisplay. Because the setter compares references, setting the
        /// same collection instance again raises no notification.
        /// </summary>
        public BindableCollection<IDriveConfig> IDriveConfigs
        {
            get { return _IDriveConfigs; }
            set
            {
                if (_IDriveConfigs != value)
                {
                    _IDriveConfigs = value;
                    NotifyOfPropertyChange(() => IDriveConfigs);
                }
            }
        }
        private IDriveConfig _SelectedIDriveConfig;
        /// <summary>
        /// Notifies CanProgramSelected so the Program button updates when the selection changes.
        /// </summary>
        public IDriveConfig SelectedIDriveConfig
        {
            get { return _SelectedIDriveConfig; }
            set
            {
                if (_SelectedIDriveConfig != value)
                {
                    _SelectedIDriveConfig = value;
                    NotifyOfPropertyChange(() => CanProgramSelected);
                    NotifyOfPropertyChange(() => SelectedIDriveConfig);
                }
            }
        }

        /// <summary>
        /// The backing field starts as an empty string, so the bound text starts empty rather than
        /// null.
        /// </summary>
        public string StatusUpdateMessage
        {
            get { return _StatusUpdateMessage; }
            set
            {
                if (_StatusUpdateMessage != value)
                {
                    _StatusUpdateMessage = value;
                    NotifyOfPropertyChange(() => StatusUpdateMessage);
                }
            }
        }

        /// <summary>
        /// A null SidebarView and HeaderView mean this screen supplies neither a sidebar nor a
        /// header.
        /// </summary>
        public override object SidebarView
        {
            get { return null; }
        }

        public override object HeaderView
        {
            get { return null; }
        }

        public override bool CanNavigateHome
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Cancels any pending timeout so it cannot run a completion callback after the screen is
        /// hidden. It then disposes the source and sets it to null, so later completion callbacks
        /// skip the cancel through the null-conditional call.
        /// </summary>
        public override void OnHide()
        {
            if(_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }
            base.OnHide();
        }


    }
}

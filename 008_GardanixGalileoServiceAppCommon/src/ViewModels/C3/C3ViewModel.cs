/*
 * Drives a screen that writes or verifies a C3 configuration on a machine reached through the USB
 * connection manager. When the screen is displayed, it lists the configs that the profile access
 * in the options allows and preselects the one matching the connection's profile ID, falling back
 * to the machine's default. The program and validate actions each build a C3Programmer, stop error
 * polling, run the write or verify, reset all modules, restart polling and then read the
 * programmer's state into the shared status_mode field. Boolean visibility properties switch the
 * view between waiting, default, selection and result panels, and each setter raises notifications
 * for the derived panel properties that read it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.API.C3;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.C3
{
    public class C3ViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Source of the connection state, the machine configuration, the current C3 profile ID and
        /// error polling control; most members read through it at call time rather than caching
        /// values.
        /// </summary>
        private USBConnectionManager _connectionManager;
        private IApplicationResourcesManager _resources;
        private IDialogService _dialogService;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IApplicationOptionsProvider _options;

        /// <summary>
        /// Result code of the last program or validate run, taken from the programmer's
        /// get_current_state. Both completion lambdas treat only 1 as success. It starts at 0 and
        /// is shared by both actions, so a run that does not update it shows the previous run's
        /// result.
        /// </summary>
        private int status_mode;
        private BindableCollection<C3Config> _C3Configs;
        private C3Config _SelectedC3Config;
        private bool _WaitC3ContentIsVisible = false;
        private bool _ValidatingC3CompleteIsVisible = false;
        private bool _ValidatingC3InCompleteIsVisible = false;
        private bool _WritingCompleteIsVisible = false;
        private bool _WritingInCompleteIsVisible = false;
        private bool _WaitValidatingC3ContentIsVisible = false;

        public C3ViewModel(USBConnectionManager connectionManager, IApplicationResourcesManager resources, IDialogService dialogService, IEventAggregator eventAggregator, ITextTranslator translator, IApplicationOptionsProvider options)
        {
            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _options = options;
            // The backing fields already start false, so these setters find no change and raise no
            // notifications here.
            WritingCompleteIsVisible = false;
            WritingInCompleteIsVisible = false;
        }

        /// <summary>
        /// Tells the hosting navigation to leave this screen when the USB connection drops.
        /// </summary>
        public override bool ReturnToMainMenuOnDisconnect => true;

        public override void OnDisplay()
        {
            // This cannot be moved to the constructor since the the machine is not being communicated with at that time.
            if (_connectionManager.IsConnected)
            {
                // Only configs the current profile may access are listed. The selection and
                // default panel properties count this filtered list, not the machine's full list.
                C3Configs = new BindableCollection<C3Config>(_connectionManager.MachineConfig.C3Configs.Where(c => _options.C3ProfileAccess.CanAccessC3Config(c)));

                // Returns null both when no listed config has the connection's profile ID and when
                // the filter removed that config.
                var preference = C3Configs.FirstOrDefault(c => c.ProfileID == _connectionManager.C3ProfileID);

                // Default to using the machines inherent configuration if the profile selected is non existent
                if (preference == null)
                {
                    // The default config is used even if it is not one of the listed configs, so
                    // the selection can hold an item absent from C3Configs.
                    preference = _connectionManager.MachineConfig.DefaultC3Config;
                }

                SelectedC3Config = preference;

                // The C3Configs setter notifies only itself, so this full refresh is what makes
                // bindings re-read DefaultC3ContentIsVisible, SelectionC3ContentIsVisible and
                // CanC3ProgramDefault after the list is loaded.
                Refresh();
            }
        }

        // Callers must verify that one config is selected

        #region For CanC3ProgramSelected Action

        public bool CanC3ProgramSelected => SelectedC3Config != null && _options.C3ProfileAccess.CanAccessC3Config(SelectedC3Config);

        public void ProgramC3Selected()
        {
            ProgramC3(SelectedC3Config);
        }

        #endregion

        #region For CanC3ProgramDefault Action

        /// <summary>
        /// Uses the same condition as DefaultC3ContentIsVisible, so the default action is enabled
        /// exactly when the default panel is shown. For example, with three listed configs the
        /// count exceeds 1 and the action is disabled.
        /// </summary>
        public bool CanC3ProgramDefault => !WaitC3ContentIsVisible && !WaitValidatingC3ContentIsVisible && _connectionManager.MachineConfig.DefaultC3Config != null  && C3Configs != null && !(C3Configs.Count > 1);

        public void ProgramC3Default()
        {
            ProgramC3(_connectionManager.MachineConfig.DefaultC3Config);
        }

        #endregion

        #region For ValidateC3Default Action

        public void ValidateC3Default()
        {
            ValidateC3(_connectionManager.MachineConfig.DefaultC3Config);
        }

        #endregion

        #region For ValidateC3Selected Action

        public void ValidateC3Selected()
        {
            ValidateC3(SelectedC3Config);
        }

        #endregion

        /// <summary>
        /// Nothing at all happens when disconnected or when the profile ID equals 0xDEAD. No flag
        /// changes and no callback runs, so the screen keeps its current panel.
        /// </summary>
        private void ProgramC3(C3Config C3Config)
        {
            if (_connectionManager.IsConnected && _connectionManager.C3ProfileID != 0xDEAD)
            {
                // Showing the wait panel hides both the default and the selection panels, because
                // both of their getters require this flag to be false.
                WaitC3ContentIsVisible = true;
                WritingCompleteIsVisible = false;
                ValidatingC3CompleteIsVisible = false;
                ValidatingC3InCompleteIsVisible = false;

                // Runs last on every path that gets past the connection check, clearing the wait
                // panel and showing one write banner chosen from status_mode.
                Action complete = () =>
                {
                    WaitC3ContentIsVisible = false;
                    
                    if (status_mode == 1)
                    {
                        WritingCompleteIsVisible = true;
                        WritingInCompleteIsVisible = false;
                    }
                    else
                    {
                        WritingInCompleteIsVisible = true;
                        WritingCompleteIsVisible = false;
                    }
                };

                if (_connectionManager.MachineConfig != null)
                {
                    // The programmer is given a one-item parameter list holding the programmer's
                    // own FakeDriveTypeParameter. Validation builds the same list.
                    var fakeParameters = new List<MachineBarcodeParameter>() { C3Programmer.FakeDriveTypeParameter };

                    C3Programmer programmer = new C3Programmer(_connectionManager.MachineConfig, _connectionManager, fakeParameters);
                    ModuleRebooter rebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);

                    if (programmer.ShouldWriteC3Config(C3Config))
                    {
                        // Polling stays stopped from here until the reset callback restarts it. If
                        // the write or reset callback never fires, polling stays off and the wait
                        // panel stays up.
                        _connectionManager.StopErrorPolling();

                        // The status passed to this callback is not used. The result comes from
                        // get_current_state after the modules have been reset.
                        programmer.WriteC3Config(C3Config, (status) =>
                        {
                            rebooter.ResetAllModules(() =>
                            {
                                _connectionManager.StartErrorPolling();

                                status_mode = programmer.get_current_state();

                                complete();
                            }, true);
                        });
                    }
                    else
                    {
                        // The fault is raised through the event aggregator, and complete still
                        // runs, so the wait panel clears and a banner appears based on whatever
                        // state the programmer reports.
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportC3Programming", "This machine does not support C3 programming."));


                        status_mode = programmer.get_current_state();

                        complete();
                    }
                }
                else
                {
                    // With no machine configuration, status_mode is left unchanged, so the banner
                    // reflects the previous run, or incomplete if none has run.
                    complete();
                }
            }

        }

        /// <summary>
        /// Mirrors ProgramC3 but uses VerifyC3Config, skips the 0xDEAD check, and also clears the
        /// write banners and the write wait flag so that only the validation panels remain.
        /// </summary>
        private void ValidateC3(C3Config c3Config)
        {
            if (_connectionManager.IsConnected)
            {
                WaitValidatingC3ContentIsVisible = true;
                WaitC3ContentIsVisible = false;
                ValidatingC3CompleteIsVisible = false;
                ValidatingC3InCompleteIsVisible = false;
                WritingCompleteIsVisible = false;
                WritingInCompleteIsVisible = false;

                // Sets the result banner before clearing the validating wait flag. Each setter
                // notifies the panel properties, so they are re-evaluated with the banner already
                // in place.
                Action complete = () =>
                {
                    if (status_mode == 1)
                    {
                        ValidatingC3CompleteIsVisible = true;
                        ValidatingC3InCompleteIsVisible = false;
                    }
                    else
                    {
                        ValidatingC3InCompleteIsVisible = true;
                        ValidatingC3CompleteIsVisible = false;
                    }

                    WaitValidatingC3ContentIsVisible = false;
                };

                if (_connectionManager.MachineConfig != null)
                {
                    var fakeParameters = new List<MachineBarcodeParameter>() { C3Programmer.FakeDriveTypeParameter };

                    C3Programmer programmer = new C3Programmer(_connectionManager.MachineConfig, _connectionManager, fakeParameters);

                    if (programmer.ShouldWriteC3Config(c3Config))
                    {
                        _connectionManager.StopErrorPolling();

                        programmer.VerifyC3Config(c3Config, (status) =>
                        {
                            // Unlike ProgramC3, the rebooter here is only created once
                            // verification reports back.
                            ModuleRebooter rebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);

                            rebooter.ResetAllModules(() =>
                            {
                                _connectionManager.StartErrorPolling();

                                status_mode = programmer.get_current_state();

                                complete();
                            }, true);
                        });
                    }
                    else
                    {
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportC3Programming", "This machine does not support C3 programming."));

                        status_mode = programmer.get_current_state();

                        complete();
                    }
                }
                else
                {
                    complete();
                }
            }
        }

        #region For SelectionC3ContentIsVisible

        public bool SelectionC3ContentIsVisible
        {
            get
            {
                // The selection panel needs at least one listed config and yields to the default
                // panel. With 3 configs it shows. With 1 config and a machine default, the default
                // panel shows instead. With 1 config and no default, it shows.
                return !WaitC3ContentIsVisible && !WaitValidatingC3ContentIsVisible && !DefaultC3ContentIsVisible && C3Configs != null && C3Configs.Count > 0;
            }
        }

        #endregion

        #region For DefaultC3ContentIsVisible

        public bool DefaultC3ContentIsVisible
        {
            get
            {
                // Shown when the machine has a default config and at most one config is listed,
                // including zero. It reads MachineConfig directly, so it depends on a machine
                // configuration being present.
                return !WaitC3ContentIsVisible && !WaitValidatingC3ContentIsVisible && _connectionManager.MachineConfig.DefaultC3Config != null && C3Configs != null && !(C3Configs.Count > 1);
            }
        }

        #endregion

        #region For WaitC3ContentIsVisible

        public bool WaitC3ContentIsVisible
        {
            get
            {
                return _WaitC3ContentIsVisible;
            }
            set
            {
                if (_WaitC3ContentIsVisible != value)
                {
                    _WaitC3ContentIsVisible = value;
                    // The default and selection panels are derived from this flag, so they are
                    // re-notified whenever it changes.
                    NotifyOfPropertyChange(() => WaitC3ContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                }
            }
        }
        #endregion

        #region For ValidatingC3CompleteIsVisible

        public bool ValidatingC3CompleteIsVisible
        {
            get
            {
                return _ValidatingC3CompleteIsVisible;
            }
            set
            {
                if (_ValidatingC3CompleteIsVisible != value)
                {
                    _ValidatingC3CompleteIsVisible = value;
                    // Neither derived panel getter reads this flag; the extra notifications only
                    // make bindings re-read them.
                    NotifyOfPropertyChange(() => ValidatingC3CompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                }
            }
        }
        #endregion

        #region For ValidatingC3InCompleteIsVisible

        public bool ValidatingC3InCompleteIsVisible
        {
            get
            {
                return _ValidatingC3InCompleteIsVisible;
            }
            set
            {
                if (_ValidatingC3InCompleteIsVisible != value)
                {
                    _ValidatingC3InCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => ValidatingC3InCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                }
            }
        }
        #endregion

        #region For WritingCompleteIsVisible

        public bool WritingCompleteIsVisible
        {
            get
            {
                return _WritingCompleteIsVisible;
            }
            set
            {
                if (_WritingCompleteIsVisible != value)
                {
                    _WritingCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => WritingCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                    // Each write banner also notifies the other one, because the completion lambda
                    // sets them as a pair.
                    NotifyOfPropertyChange(() => WritingInCompleteIsVisible);
                }
            }
        }
        #endregion

        #region For WritingInCompleteIsVisible

        public bool WritingInCompleteIsVisible
        {
            get
            {
                return _WritingInCompleteIsVisible;
            }
            set
            {
                if (_WritingInCompleteIsVisible != value)
                {
                    _WritingInCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => WritingInCompleteIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                    NotifyOfPropertyChange(() => WritingCompleteIsVisible);
                }
            }
        }
        #endregion

        #region For WaitValidatingC3ContentIsVisible

        public bool WaitValidatingC3ContentIsVisible
        {
            get
            {
                return _WaitValidatingC3ContentIsVisible;
            }
            set
            {
                if (_WaitValidatingC3ContentIsVisible != value)
                {
                    _WaitValidatingC3ContentIsVisible = value;
                    NotifyOfPropertyChange(() => WaitValidatingC3ContentIsVisible);
                    // WaitC3ContentIsVisible is notified too, although its value does not depend
                    // on this flag.
                    NotifyOfPropertyChange(() => WaitC3ContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultC3ContentIsVisible);
                    NotifyOfPropertyChange(() => SelectionC3ContentIsVisible);
                }
            }
        }
        public BindableCollection<C3Config> C3Configs
        {
            get
            {
                return _C3Configs;
            }
            set
            {
                if (_C3Configs != value)
                {
                    _C3Configs = value;
                    // Only the list itself is notified here, so callers that replace it must
                    // refresh the derived panel properties themselves, as OnDisplay does.
                    NotifyOfPropertyChange(() => C3Configs);
                }
            }
        }

        public C3Config SelectedC3Config
        {
            get
            {
                return _SelectedC3Config;
            }
            set
            {
                if (_SelectedC3Config != value)
                {
                    _SelectedC3Config = value;
                    // Notifies the guard first so the program-selected action is re-evaluated
                    // against the new config's access.
                    NotifyOfPropertyChange(() => CanC3ProgramSelected);
                    NotifyOfPropertyChange(() => SelectedC3Config);
                }
            }
        }
        #endregion


        /// <summary>
        /// Supplies no sidebar or header view for this screen and allows navigating home.
        /// </summary>
        public override object SidebarView => null;

        public override object HeaderView => null;

        public override bool CanNavigateHome => true;
    }
}

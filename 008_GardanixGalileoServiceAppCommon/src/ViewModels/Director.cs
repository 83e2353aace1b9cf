/*
 * Director turns device-connection and error events from the Caliburn.Micro event aggregator into
 * changes on the shell view model, subscribing itself once it has all its dependencies. A
 * connection normally runs through three handlers: connecting shows a splash overlay; connected
 * checks the machine, picks the new board wizard, the known-machine display or an unsupported
 * prompt, then hides the splash; disconnected clears the machine header and may return to the main
 * menu. The handlers share state through _shellViewModel.MainContent, which the provisioning
 * checks inspect, and through _connectionManager flags such as WaitingForReconnect, which keeps
 * the current screen alive across a reconnect. The DisplayMachine helpers load the theme, image
 * and serial number for a machine config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.Events;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Library.Security;
using Gardanix.Galileo.API;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.WPF.ViewModels.Shared;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.Events;

using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels
{
    public class Director : IHandle<DeviceConnectingEvent>, IHandle<DeviceConnectedEvent>, IHandle<DeviceDisconnectedEvent>, IHandle<DeviceAttachedEvent>, IHandle<DeviceDetachedEvent>, IHandle<ErrorPopupCloseEvent>, IHandle<ErrorPopupShowEvent>, IHandle<ClearErrorsEvent>, IHandle<CompleteViewModel>, IHandle<ShowKeyCycleWarningEvent>, IHandle<RedisplayMachineEvent>
    {
        private ShellViewModel _shellViewModel;
        private USBConnectionManager _connectionManager;
        private IApplicationResourcesManager _resources;
        private IEventAggregator _eventAggregator;
        private IDialogService _dialogService;
        private IApplicationOptionsProvider _optionsProvider;
        private ITextTranslator _translator;

        #region Constructors

        public Director(ShellViewModel shellViewModel, USBConnectionManager connectionManager, IApplicationResourcesManager resources, IEventAggregator eventAggregator,
            IDialogService dialogService, IApplicationOptionsProvider optionsProvider, ITextTranslator translator)
        {
            _shellViewModel = shellViewModel;
            _connectionManager = connectionManager;
            _resources = resources;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _optionsProvider = optionsProvider;
            _translator = translator;

            cert = new X509();
            // Subscribing comes last, so every field, cert included, is assigned before any
            // handler can run.
            eventAggregator.Subscribe(this);
        }

        #endregion

        /// <summary>
        /// Read only by the DeviceConnectedEvent handler, to check the computer when the options
        /// require X509 validation.
        /// </summary>
        private X509 cert;
        #region IHandle<DeviceConnectedEvent>

        public void Handle(DeviceConnectedEvent message)
        {
            // Check certs or required validation
            if ((_optionsProvider.IsRequiredX509Validation && cert.IsValidGardanixComputer()) || !_optionsProvider.IsRequiredX509Validation)
            {
                // When not connected, the machine handling is skipped, but the buttons are still
                // updated and the splash is still hidden.
                if (_connectionManager.IsConnected)
                {
                    if (_connectionManager.MachineConfig != null)
                    {
                        // Known machine
                        DisplayMachine();
                        // DisplayMachine has already run, so a new or blank board gets its theme
                        // and image before the wizard opens. The wizard starts only on a fresh
                        // connection. During an expected reconnect, the screen that was open, such
                        // as provisioning, is kept.
                        if (_connectionManager.IsNewOrBlankBoard && !_connectionManager.WaitingForReconnect)
                        {
                            // Error polling stops and old errors are cleared before the wizard
                            // takes over the main area.
                            _connectionManager.StopErrorPolling();
                            _shellViewModel.ClearErrors();
                            _shellViewModel.SetMainAreaContent(MainAreaContent.NewBoardWizard);
                        }
                        else
                        {
                            AzureProvisioningViewModel model;
                            // After a reconnect, provisioning resumes whether it is the main
                            // content or a step inside the wizard. Only the main-content case
                            // restores its sidebar, because the disconnect handler cleared
                            // SidebarView for these screens.
                            if (IsProvisioning(out model))
                            {
                                model.SetSidebarView();
                                model.OnReconnect();
                            }
                            else if (IsNBWProvisioning(out model))
                            {
                                model.OnReconnect();
                            }
                            else if (_shellViewModel.MainContent is AzureUploadHourViewModel)
                            {
                                ((AzureUploadHourViewModel)_shellViewModel.MainContent).SetSidebarView();
                            }
                        }
                    }
                    else
                    {
                        // With no machine config and a reconnect pending, nothing is done here, so
                        // the current screen stays as it is.
                        if (!_connectionManager.WaitingForReconnect)
                        {
                            // A match on the product ID means the software knows this product but
                            // the board has no config yet, so it is treated as a new board.
                            if (_resources.FindMatchingMachineConfig(_connectionManager.ConnectionInfo.ProductID))
                            {
                                // New Board
                                _connectionManager.StopErrorPolling();
                                _shellViewModel.ClearErrors();
                                _shellViewModel.SetMainAreaContent(MainAreaContent.NewBoardWizard);
                            }
                            else
                            {
                                // Unknown Board
                                DebugMessage.Log(DebugMessageType.Error, String.Format("Director: Failed to find a Machine Config for Product: {0} and PID: {1}", _connectionManager.ConnectionInfo.Product, _connectionManager.ConnectionInfo.ProductID.ToString("X")));
                                // The log line formats the PID with ToString("X"), uppercase hex,
                                // so a PID of 6699 is logged as 1A2B; the user then sees a
                                // translated prompt.
                                _dialogService.ShowPrompt(_translator.GetTranslation("Messages.MachineNotSupported", "The connected machine is not supported by this version of the software. Please contact technical support for help."));
                            }
                        }
                    }
                }

                // Update Buttons
                _shellViewModel.KeyCycleWarningIsVisible = false;
                // With CanDisconnect true and a connection, Connect is hidden and Disconnect is
                // shown. With CanDisconnect false, both stay hidden whatever the connection state.
                _shellViewModel.ConnectIsVisible = _optionsProvider.CanDisconnect && !_connectionManager.IsConnected;
                _shellViewModel.DisconnectIsVisible = _optionsProvider.CanDisconnect && _connectionManager.IsConnected;

                // Hide Splash Screen
                _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(SplashViewModel)));
                // The main menu is refreshed after the splash is hidden, so it reflects the new
                // connection state.
                if (_shellViewModel.MainContent is MainMenuViewModel)
                {
                    (_shellViewModel.MainContent as MainMenuViewModel).OnDisplay();
                }
            }
            else
            {
                _dialogService.ShowPrompt(_translator.GetTranslation("Messages.InvalidUser",
                    "You are not authorized to use the software. Please contact technical support for help."));
            }
        }

        #endregion

        #region IHandle<DeviceConnectingEvent>

        public void Handle(DeviceConnectingEvent message)
        {
            // Reflect connecting device in side menu
            _shellViewModel.ConnectedProductName = _connectionManager.ConnectionInfo.Product;
            
            // Show Splash Screen while we figure out what to do
            if (!_connectionManager.WaitingForReconnect && !IsProvisioning() && !IsNBWProvisioning())
            {
                // The splash appears only for a fresh connection. During a reconnect or
                // provisioning, the working screen stays visible. The connected handler hides it
                // again.
                _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new SplashViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, true)));
            }

            // Update Buttons
            _shellViewModel.SetConnectButtonsVisibility();
        }

        #endregion

        #region IHandle<DeviceDisconnectedEvent>

        public void Handle(DeviceDisconnectedEvent message)
        {
            // Hide Splash Screen
            if (!_connectionManager.WaitingForReconnect)
            {
                // While a reconnect is expected, the overlay is left alone.
                _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(SplashViewModel)));
            }

            // Clears the machine header; the next connection refills it through DisplayMachine.
            _shellViewModel.ConnectedProductName = "";
            _shellViewModel.MachineSerialNumber = "";
            _shellViewModel.MachineImageIsVisible = false;
            _shellViewModel.KeyCycleWarningIsVisible = false;

            // If main content needs to sidebar, reset it here since this isn't going to happen otherwise
            if (IsProvisioning() || IsNBWProvisioning() || _shellViewModel.MainContent is AzureUploadHourViewModel)
            {
                // These screens put their own content in the sidebar. Clearing it here leaves it
                // empty until the connected handler calls SetSidebarView again.
                _shellViewModel.SidebarView = null;
            }

            // Update Provisioning screen with waiting for reconnect messages
            AzureProvisioningViewModel model;
            if (IsProvisioning(out model))
            {
                model.ShowWaitingForReconnect();
            }
            else if (IsNBWProvisioning(out model))
            {
                model.ShowWaitingForReconnect();
            }

            // ReturnToMainMenuOnDisconnect is false in the base class, so only screens that
            // override it leave. Even they stay when a reconnect is expected.
            if (_shellViewModel.MainContent != null && _shellViewModel.MainContent.ReturnToMainMenuOnDisconnect && !_connectionManager.WaitingForReconnect)
            {
                _shellViewModel.SetMainAreaContent(MainAreaContent.MainMenu);
            }

            // Update Buttons
            _shellViewModel.SetConnectButtonsVisibility();

            // Also covers a main menu that was set just above, so it refreshes for the
            // disconnected state.
            MainMenuViewModel mainMenuViewModel = _shellViewModel.MainContent as MainMenuViewModel;
            if (mainMenuViewModel != null)
            {
                mainMenuViewModel.OnDisplay();
            }
        }

        #endregion

        #region IHandle<DeviceDetachedEvent> & IHandle<DeviceAttachedEvent>

        /// <summary>
        /// This will always fire. Whether the device is connected or not, this will always fire. So it is useless for
        /// updating the buttons which require the application to be connected to the device.
        /// </summary>
        public void Handle(DeviceDetachedEvent message)
        {
            // Clear Errors
            _shellViewModel.ClearErrors();
            // Reached through the type name, so this clears the archive shared at class level, not
            // just the errors shown in the shell.
            ViewModels.Shared.GlobalErrorsViewModel.ErrorsArchive.Clear();

            // Update Buttons
            _shellViewModel.SetConnectButtonsVisibility();
        }

        /// <summary>
        /// Attaching only refreshes the buttons; the connecting and connected handlers do the real
        /// work.
        /// </summary>
        public void Handle(DeviceAttachedEvent message)
        {
            // Update Buttons
            _shellViewModel.SetConnectButtonsVisibility();
        }

        #endregion

        #region IHandle<ErrorPopupCloseEvent>

        public void Handle(ErrorPopupCloseEvent message)
        {
            // Only hides the popup and keeps the error list. ClearErrorsEvent also empties the
            // errors view.
            _shellViewModel.ErrorPopupViewIsVisible = false;
        }

        #endregion

        #region IHandle<ErrorPopupShowEvent>

        public void Handle(ErrorPopupShowEvent message)
        {
            _shellViewModel.ShowErrorPopup();
        }

        #endregion

        #region IHandle<ClearErrorsEvent>

        public void Handle(ClearErrorsEvent message)
        {
            _shellViewModel.ErrorPopupViewIsVisible = false;
            _shellViewModel.ErrorsView.ClearErrors();
        }

        #endregion

        #region Handle New Board Wizard Complete

        public void Handle(CompleteViewModel message)
        {
            // The wizard is unsubscribed before the main area is replaced, so it stops receiving
            // aggregator events once it is gone.
            if (_shellViewModel.MainContent is NewBoardWizardViewModel)
            {
                _eventAggregator.Unsubscribe(_shellViewModel.MainContent);
            }
            _shellViewModel.SetMainAreaContent(MainAreaContent.MainMenu);
            // Called with no config, so it uses the connection manager's config, which the wizard
            // has now set up.
            DisplayMachine();
        }

        #endregion

        #region IHandle<ShowKeyCycleWarningEvent>

        public void Handle(ShowKeyCycleWarningEvent message)
        {
            // Stays visible until the connected or disconnected handler resets it.
            _shellViewModel.KeyCycleWarningIsVisible = true;
        }

        #endregion

        #region IHandle<RedisplayMachineEvent>

        /// <summary>
        /// This message handler can accept null for the machine config and it will use the machine config that is already
        /// there in the connection manager. If a machine config is specified, we use the machine config
        /// we are given (instead of the one in the connection manager).
        /// </summary>
        /// <param name="message">The REDISPLAY event message.</param>
        public void Handle(RedisplayMachineEvent message)
        {
            // A null Config falls through to DisplayMachine's default, which means the connection
            // manager's config.
            DisplayMachine(message.Config);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// For a new or blank board, the serial shows "Not Set", only the theme and image load, and
        /// error polling is not started. Otherwise the full machine UI loads, polling starts and
        /// the serial number is fetched. Each step uses the passed config, or the connection
        /// manager's config when it is null.
        /// </summary>
        private void DisplayMachine(MachineConfig config = null)
        {
            if (_connectionManager.IsNewOrBlankBoard)
            {
                _shellViewModel.MachineSerialNumber = "Not Set";
                LoadMachineImageAndTheme(config ?? _connectionManager.MachineConfig);
            }
            else
            {
                LoadMachineConfigUI(config ?? _connectionManager.MachineConfig);
                _connectionManager.StartErrorPolling();
                // The serial number arrives through the callback, which may never run; in that
                // case MachineSerialNumber keeps its current value.
                GetMachineSerialNumber(
                    config ?? _connectionManager.MachineConfig, 
                    value => _shellViewModel.MachineSerialNumber = value);
            }
        }

        private void LoadMachineConfigUI(MachineConfig config)
        {
            // With a null config, neither the product name nor the image is touched.
            if (config != null)
            {
                _shellViewModel.ConnectedProductName = config.Name;
                LoadMachineImageAndTheme(config);
            }
        }

        /// <summary>
        /// Reads config members directly, so callers must pass a non-null config.
        /// </summary>
        private void LoadMachineImageAndTheme(MachineConfig config)
        {
            // Hiding the image first means that a config with no image, or with a missing file,
            // leaves no stale image showing. The theme is applied either way.
            _shellViewModel.MachineImageIsVisible = false;
            Themes.SetThemeFromMachineConfig(config);
            if (!String.IsNullOrWhiteSpace(config.MachineImage))
            {
                // The image path is relative to the config's folder: FileDirectory "Configs\M1"
                // and MachineImage "m.png" give "Configs\M1\m.png".
                string path = Path.Combine(config.FileDirectory, config.MachineImage);
                if (File.Exists(path))
                {
                    // The image source is built and shown inside Dispatcher.Invoke, on the
                    // application's UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        _shellViewModel.MachineImage = MediaExtensions.GetImageSource(path);
                        _shellViewModel.MachineImageIsVisible = true;
                    });
                }
            }
        }

        private void GetMachineSerialNumber(MachineConfig config, Action<string> value)
        {
            // A serial number reported in SystemInfo takes precedence, and the parameter read is
            // skipped.
            if (!String.IsNullOrWhiteSpace(_connectionManager.SystemAPI.SystemInfo.MachineSerialNumber))
            {
                // USB precedence
                value.Invoke(_connectionManager.SystemAPI.SystemInfo.MachineSerialNumber);
                return;
            }
            else
            {
                Parameter parameter;
                // If the config has no serial-number parameter, or the read returns no items or a
                // null ActualValue, the callback is never invoked.
                if (config.TryGetSerialNumberParameter(out parameter))
                {
                    _connectionManager.ConfigAPI.ReadParameters(new List<Parameter> { parameter }, parameters =>
                    {
                        if (parameters.Any() && parameters.First().ActualValue != null)
                        {
                            value.Invoke(parameters.First().ActualValue.ToString());
                        }
                    });
                }
            }
        }

        #endregion

        #region Frequenctly used computations

        /// <summary>
        /// Returns whether we are in provisioning for a new board or if we have uploaded a config already and unsetting RTL.
        /// </summary>
        private bool IsProvisioning()
        {
            // Provisioning shown directly as the main content; a provisioning step inside the
            // wizard is checked separately.
            return _shellViewModel.MainContent is AzureProvisioningViewModel;
        }
        
        private bool IsProvisioning(out AzureProvisioningViewModel model)
        {
            model = _shellViewModel.MainContent as AzureProvisioningViewModel;
            return model != null;
        }

        private bool IsNBWProvisioning()
        {
            NewBoardWizardViewModel nbw = _shellViewModel.MainContent as NewBoardWizardViewModel;
            // True only when the wizard is open and its current step is provisioning.
            return nbw != null && nbw.StepView is AzureProvisioningViewModel;
        }

        private bool IsNBWProvisioning(out AzureProvisioningViewModel model)
        {
            NewBoardWizardViewModel nbw = _shellViewModel.MainContent as NewBoardWizardViewModel;
            // The null-conditional gives null when the main content is not a wizard, so the method
            // returns false with model null.
            model = nbw?.StepView as AzureProvisioningViewModel;
            return model != null;
        }

        #endregion
    }
}

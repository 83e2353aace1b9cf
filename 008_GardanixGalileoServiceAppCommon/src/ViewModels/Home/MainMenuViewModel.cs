/*
 * Home-screen main menu: holds the menu items from the options provider, shows or hides them by
 * machine and database availability, and publishes the chosen item's content when one is clicked.
 * Outside design mode the constructor subscribes to the event aggregator and checks every machine
 * configuration's validity in the background. Each OnDisplay reloads the items and applies machine
 * visibility on the calling thread. It then starts a background task that tests the database,
 * checks for newer firmware to highlight the firmware item, and builds a sidebar for the connected
 * machine. The polling of the current sidebar is cancelled when the menu is hidden, when the
 * machine is disconnected, or when another sidebar replaces it. A nested designer subclass feeds
 * fixed options for the design surface.
 */
using AutoMapper;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.WPF;
using Action = System.Action;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Home
{
    public class MainMenuViewModel : MainAreaContentViewModel
    {
        IEventAggregator _eventAggregator = null;
        IApplicationOptionsProvider _optionsProvider = null;
        USBConnectionManager _connectionManager = null;
        ITextTranslator _translator = null;
        IApplicationResourcesManager _resources = null;
        FirmwarePackageHandler _firmwarePackageHandler = null;
        IConnectivityTest _databaseConnectTest = null;

        public MainMenuViewModel(IEventAggregator eventAggregator,
                                 IConnectivityTest databaseConnectTest,
                                 IApplicationOptionsProvider optionsProvider,
                                 IApplicationResourcesManager resources,
                                 USBConnectionManager connectionManager,
                                 ITextTranslator translator,
                                 FirmwarePackageHandler firmwarePackageHandler)
        {
            _eventAggregator = eventAggregator;
            _optionsProvider = optionsProvider;
            _connectionManager = connectionManager;
            _translator = translator;
            _resources = resources;
            _firmwarePackageHandler = firmwarePackageHandler;
            _databaseConnectTest = databaseConnectTest;


            // Items are copied into a new bindable collection, so changes to the collection itself
            // do not alter the provider's list.
            MenuItems = new BindableCollection<MainMenuItem>(optionsProvider.MainMenuItems);

            // In the designer, no event subscription or validity check runs. This also keeps the
            // designer subclass's null services from being used here.
            if (!PlatformProvider.Current.InDesignMode)
            {
                _eventAggregator.Subscribe(this);
                RunStartupTests(resources);
            }
        }

        public override void OnDisplay()
        {
            // The list is rebuilt on every display, so the options provider's current items are
            // picked up each time.
            MenuItems = new BindableCollection<MainMenuItem>(_optionsProvider.MainMenuItems);
            SetMachineVisibility();

            // The slower checks run off the calling thread so the menu appears first.
            // base.OnDisplay is called only at the end of this task.
            new System.Threading.Tasks.Task(() =>
            {
                // This returns right away because the test runs on its own Task.Run.
                TestDatabaseConnection();

                // The returned task is not waited on, so the firmware check runs alongside the
                // sidebar setup and base.OnDisplay.
                CheckNewFirmware();

                SetSidebarView();

                base.OnDisplay();
            }).Start();
        }

        public override void OnHide()
        {
            // Stops device reads for the sidebar while the menu is not shown. It is null until a
            // connected display has built one.
            if (_SidebarView != null)
                _SidebarView.CancelPolling();

            base.OnHide();
        }

        void SetMachineVisibility()
        {
            // Only items with a MachineRequirement are changed; the rest keep their current
            // IsVisible. Each predicate is evaluated against the connection manager.
            foreach (var item in MenuItems.Where(i => i.MachineRequirement != null))
                item.IsVisible = item.MachineRequirement(_connectionManager);

            // When no item is visible at all, a splash overlay is published on the current thread
            // instead of leaving an empty menu.
            if (!MenuItems.Where(i => i.IsVisible).Any())
                _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new SplashViewModel(_resources, _connectionManager, _eventAggregator, _optionsProvider, false, false)));
        }

        public void MenuClick(MainMenuItem item)
        {
            // The item's MainAreaContent value itself is published as the message.
            _eventAggregator.PublishOnCurrentThread(item.MainAreaContent);
        }

        System.Threading.Tasks.Task CheckNewFirmware()
        {
            return System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // The flag and highlight are cleared first, so a disconnected or changed machine
                // does not keep an old highlight.
                FirmwareUpdatesDetected = false;
                // If the menu has no firmware item, nothing else is checked.
                var machineMainMenuItem = MenuItems.FirstOrDefault(m => m.MainAreaContent == MainAreaContent.Firmware);

                if (machineMainMenuItem != null)
                {
                    machineMainMenuItem.IsHighlighted = false;

                    if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
                    {
                        // Blocks this worker thread until the latest firmware manifest arrives. A
                        // null manifest leaves the highlight cleared.
                        var packageManifest = _connectionManager.GetLatestFirmware().Result;
                        if (packageManifest != null)
                        {
                            var containsUpdates = FirmwareProgrammer.FirmwarePackageContainsUpdates(_connectionManager.MachineConfig, _connectionManager.SystemAPI.SystemInfo, packageManifest);
                            // A single result sets both the property and the menu item highlight.
                            machineMainMenuItem.IsHighlighted = FirmwareUpdatesDetected = containsUpdates;
                        }
                    }
                }
            });
        }

        void SetSidebarView()
        {
            // When disconnected, the old sidebar stays assigned but its polling stops.
            if (!_connectionManager.IsConnected)
            {
                if (_SidebarView != null)
                    _SidebarView.CancelPolling();

                return;
            }

            if (_connectionManager.MachineConfig != null)
            {
                // The sidebar view model is built on yet another task, so this method returns
                // before the sidebar is replaced.
                new System.Threading.Tasks.Task(() =>
                {
                    // The translator is created read-only for the sidebar's use.
                    var configTranslator = new MachineConfigTranslator(_connectionManager.MachineConfig, _resources, isReadOnly: true);
                    MainMenuSidebarViewModel viewModel = new MainMenuSidebarViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, configTranslator);
                    SetSidebarView(viewModel);
                   
                }).Start();
            }

        }


        #region Display Properties

        private BindableCollection<MainMenuItem> _MenuItems;
        public BindableCollection<MainMenuItem> MenuItems
        {
            get { return _MenuItems; }
            set
            {
                if (_MenuItems != value)
                {
                    _MenuItems = value;
                    NotifyOfPropertyChange(() => MenuItems);
                }
            }
        }

        /// <summary>
        /// Exposed read-only through SidebarView; all changes go through SetSidebarView so that
        /// polling is cancelled first.
        /// </summary>
        MainMenuSidebarViewModel _SidebarView = null;
        public override object SidebarView
        {
            get { return _SidebarView; }
        }
        /// <summary>
        /// Setting the same instance does nothing. Replacing cancels the previous sidebar's polling
        /// before the swap and the change notification.
        /// </summary>
        void SetSidebarView(MainMenuSidebarViewModel value)
        {
            if (_SidebarView != value)
            {
                if (_SidebarView != null)
                    _SidebarView.CancelPolling();

                _SidebarView = value;
                NotifyOfPropertyChange(() => SidebarView);
            }
        }

        private bool _FirmwareUpdatesDetected = false;
        public bool FirmwareUpdatesDetected
        {
            get { return _FirmwareUpdatesDetected; }
            set
            {
                if (_FirmwareUpdatesDetected != value)
                {
                    _FirmwareUpdatesDetected = value;
                    NotifyOfPropertyChange(() => FirmwareUpdatesDetected);
                }
            }
        }

        /// <summary>
        /// The main menu has no header view.
        /// </summary>
        public override object HeaderView { get { return null; } }

        /// <summary>
        /// The main menu is itself the home screen, so navigating home is turned off.
        /// </summary>
        public override bool CanNavigateHome
        {
            get { return false; }
        }
        #endregion


        #region Startup Tests

        /// <summary>
        /// Runs on a thread-pool task, and each validity error becomes its own application fault.
        /// </summary>
        void RunStartupTests(IApplicationResourcesManager resources)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                var validityResult = resources.CheckAllMachineConfigValidity();

                foreach (string error in validityResult.Errors)
                    _eventAggregator.RaiseApplicationFault(error);

            });
        }

        private void TestDatabaseConnection()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                // Blocks the pool thread on the connection attempt.
                bool result = _databaseConnectTest.TryConnect().Result;

                // Success only shows the database-dependent items. Failure leaves them as they are
                // and raises one fault.
                if (result == true)
                {
                    // Make the database menu items visible
                    foreach (var item in MenuItems.Where(i => i.RequiresDatabase))
                        item.IsVisible = result;
                }
                else
                {
                    // Looked up by key; the given English text is the fallback.
                    _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("CouldNotConnectToDatabase", "Connection with the EOL database could not be established. Check the connection string."));
                }
            });
        }
        #endregion
    }


    // Class for supplying fake data to the designer
    public class MainMenuDesignerViewModel : MainMenuViewModel
    {
        /// <summary>
        /// Fixed options provider used only for the designer. Its values are constants apart from
        /// the translated menu titles.
        /// </summary>
        class ApplicationOptionsProvider : IApplicationOptionsProvider
        {

            public ApplicationOptionsProvider(ITextTranslator translator)
            {
                // Both lists are built on first access and then reused.
                _advancedParameterAccess = new Lazy<List<AccessLevel>>(() =>
                {
                    return new List<AccessLevel>
                    {
                        new AccessLevel { MaxAccessLevel = 12, Permission = AccessPermission.Read },
                        new AccessLevel { MaxAccessLevel = 11, Permission = AccessPermission.Write },
                    };
                });

                // Fourteen menu entries with titles translated by key, most of them using the enum
                // name as the key.
                _mainMenuItems = new Lazy<List<MainMenuItem>>(() =>
                         {
                             return new List<MainMenuItem>()
                             {
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Configuration.ToString(), "Configuration"), MainAreaContent.Configuration, "configurator", true, false),
                                new MainMenuItem(translator.GetTranslation("IDriveProfile", "IDrive"), MainAreaContent.IDrive, "idrive", true, false),
                                new MainMenuItem(translator.GetTranslation("C3Profile", "C3"), MainAreaContent.C3, "c3", true, false),
                                new MainMenuItem(translator.GetTranslation("RoboteqProfile", "Roboteq"), MainAreaContent.Roboteq, "roboteq", true, false),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Firmware.ToString(), "Firmware Packager"), MainAreaContent.Firmware, "firmware-packager", true, false),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Testing.ToString(), "Testing"), MainAreaContent.Testing, "testing", true, false),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Checklist.ToString(), "Checklist"), MainAreaContent.Checklist, "checklist", false, true),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Terminal.ToString(), "Terminal"), MainAreaContent.Terminal, "terminal", true, false),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.Utility.ToString(), "Utility"), MainAreaContent.Utility, "utility", true, false),
                                new MainMenuItem(translator.GetTranslation(MainAreaContent.NewBoardWizard.ToString(), "New Board Wizard"), MainAreaContent.NewBoardWizard, "new-board-wizard", true, false),
                                new MainMenuItem(translator.GetTranslation("LiBSystem", "LiB System"), MainAreaContent.Battery, "battery", true, false),
                                new MainMenuItem(translator.GetTranslation("MachineRegistration", "Registration"), MainAreaContent.Provisioning, "provisioning", true, false),
                                new MainMenuItem(translator.GetTranslation("UploadHour", "Check Connection"), MainAreaContent.AzureUploadHour, "uploadhour", true, false),
                                new MainMenuItem(translator.GetTranslation("MachineLog", "Machine Log"), MainAreaContent.Syslog, "machinelog", true, false),
                             };

                         });
            }


            public bool ForceNewBoardWizard
            {
                get { return false; }
            }

            Lazy<List<MainMenuItem>> _mainMenuItems = null;
            public List<MainMenuItem> MainMenuItems
            {
                get { return _mainMenuItems.Value; }
            }

            Lazy<List<AccessLevel>> _advancedParameterAccess = null;
            public List<AccessLevel> AdvancedParameterAccess
            {
                get { return _advancedParameterAccess.Value; }
            }

            public string ApplicationName { get { return "Test"; } }

            public string DisplayName { get { return "Test"; } }
            public bool HasUnrestrictedParameterAccess { get { return true; } }
            public bool CanDisconnect { get { return true; } }
            public bool CanSelectFirmwareFile { get { return true; } }
            public bool CanSelectBinaryFile { get { return false; } }
            public bool CanSelectAlternatePackageFile { get { return false; } }
            public bool IsOnlyforCE
            {
                get { return false; }
            }
            /// <summary>
            /// Each of these three access properties returns a new AccessLevel on every read.
            /// </summary>
            public AccessLevel IDriveProfileAccess { get { return new AccessLevel { Permission = AccessPermission.Write, MaxAccessLevel = 10 }; } }
            public AccessLevel C3ProfileAccess { get { return new AccessLevel { Permission = AccessPermission.Write, MaxAccessLevel = 10 }; } }
            public AccessLevel RoboteqProfileAccess { get { return new AccessLevel { Permission = AccessPermission.Write, MaxAccessLevel = 10 }; } }

            public bool IsRequiredX509Validation { get { return true; } }
        }

        /// <summary>
        /// Only the options provider is real; the other services are null. This works because the
        /// base constructor skips the aggregator and startup checks in design mode.
        /// </summary>
        public MainMenuDesignerViewModel()
            : base(null, null, new ApplicationOptionsProvider(new TextTranslator()), null, null, null, null)
        {

        }
    }
}

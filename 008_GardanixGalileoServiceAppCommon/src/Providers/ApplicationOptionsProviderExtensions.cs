/*
 * Builds the main-menu list through a fluent builder reached from any IApplicationOptionsProvider.
 * MainMenu returns a fresh MainMenuConfigurator. Each builder method appends one MainMenuItem with
 * a translated title, a MainAreaContent target, an icon resource key, a default-visibility flag, a
 * database flag and an optional predicate over USBConnectionManager, then returns the same builder
 * so calls can chain. The predicates are built once in the constructor and shared by every item
 * that uses them. ToList ends the chain with a copy of the items in call order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.Providers
{
    /// <summary>
    /// Static class so that MainMenu can be called as an extension method; from outside, the nested
    /// builder is named ApplicationOptionsProviderExtensions.MainMenuConfigurator.
    /// </summary>
    public static class ApplicationOptionsProviderExtensions
    {
        /// <summary>
        /// Generates the Main Menu list from an elaborate configurator which allows the client to select only the items required for their particular product.
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="translator"></param>
        /// <returns></returns>
        public static MainMenuConfigurator MainMenu(this IApplicationOptionsProvider provider, ITextTranslator translator)
        {
            // The provider argument is never read; it only lets the call be written as
            // provider.MainMenu(translator). Each call starts a new, empty builder, so menus from
            // separate calls share no items.
            return new MainMenuConfigurator(translator);
        }

      

        /// <summary>
        /// Handles construction of the Main Menu list so that no menu item is constructed twice by mistake.
        /// It keeps the same order you call the methods.
        /// </summary>
        public class MainMenuConfigurator
        {
            /// <summary>
            /// Supplies every item title. The title string is fixed when the item is added, and
            /// nothing in the builder translates it again afterwards.
            /// </summary>
            private ITextTranslator _translator;
            /// <summary>
            /// Items in the order the builder methods were called. Nothing checks for duplicates,
            /// so calling the same method twice adds two entries.
            /// </summary>
            private List<MainMenuItem> _items;

            /// <summary>
            /// The builder never invokes these availability predicates; it only hands them to
            /// MainMenuItem.MachineRequirement. The same delegate instance is shared by all items
            /// that use it.
            /// </summary>
            private Func<USBConnectionManager, bool> _requiresConnection;
            private Func<USBConnectionManager, bool> _requiresIDrive;
            private Func<USBConnectionManager, bool> _requiresC3;
            private Func<USBConnectionManager, bool> _requiresRoboteq;
            private Func<USBConnectionManager, bool> _requiresBattery;
            private Func<USBConnectionManager, bool> _requiresDocuments;
            /// <summary>
            /// The loosest check: a live connection only, with no MachineConfig needed.
            /// </summary>
            private Func<USBConnectionManager, bool> _requiresUSB;
            private Func<USBConnectionManager, bool> _requiresCloud;
            private Func<USBConnectionManager, bool> _requiresLog;
            
            public MainMenuConfigurator(ITextTranslator translator)
            {
                _translator = translator;
                _items = new List<MainMenuItem>();

                // Connected and a MachineConfig loaded. The && order rejects a disconnected
                // manager before MachineConfig is read.
                _requiresConnection = connectionManager => connectionManager.IsConnected && connectionManager.MachineConfig != null;
                _requiresUSB = connectionManager => connectionManager.IsConnected;
                // Requires, in order: a connection, a loaded config, the iDrive API enabled,
                // IDriveSoftwarePowerControl set, a DefaultIDriveConfig with at least one
                // parameter, and at least one module whose Devices contain the IDRIVE device type,
                // cast to ushort as the key. Short-circuit && keeps each null check ahead of the
                // member it guards; for example, DefaultIDriveConfig is tested before .Parameters
                // is read.
                _requiresIDrive = connectionManager => connectionManager.IsConnected
                                                            && connectionManager.MachineConfig != null
                                                            && connectionManager.IDriveAPI.IsEnabled
                                                            && connectionManager.MachineConfig.IDriveSoftwarePowerControl
                                                            && connectionManager.MachineConfig.DefaultIDriveConfig != null
                                                            && connectionManager.MachineConfig.DefaultIDriveConfig.Parameters != null
                                                            && connectionManager.MachineConfig.DefaultIDriveConfig.Parameters.Any()
                                                            && connectionManager.SystemAPI.SystemInfo.Modules.Any(m => m.Value.Devices.ContainsKey((ushort)API.Systems.SoftLaunch.L1.Module.MAIN.DeviceType.IDRIVE));

                // Same chain as the iDrive predicate, using C3API, C3SoftwarePowerControl,
                // DefaultC3Config and the C3 device type. Any failing link, such as an empty
                // parameter list, makes the result false.
                _requiresC3 = connectionManager => connectionManager.IsConnected
                                                            && connectionManager.MachineConfig != null
                                                            && connectionManager.C3API.IsEnabled
                                                            && connectionManager.MachineConfig.C3SoftwarePowerControl
                                                            && connectionManager.MachineConfig.DefaultC3Config != null
                                                            && connectionManager.MachineConfig.DefaultC3Config.Parameters != null
                                                            && connectionManager.MachineConfig.DefaultC3Config.Parameters.Any()
                                                            && connectionManager.SystemAPI.SystemInfo.Modules.Any(m => m.Value.Devices.ContainsKey((ushort)API.Systems.SoftLaunch.L1.Module.MAIN.DeviceType.C3));

                // Same chain again, using RoboteqAPI, RoboteqSoftwarePowerControl,
                // DefaultRoboteqConfig and the ROBOTEQ device type.
                _requiresRoboteq = connectionManager => connectionManager.IsConnected
                                                            && connectionManager.MachineConfig != null
                                                            && connectionManager.RoboteqAPI.IsEnabled
                                                            && connectionManager.MachineConfig.RoboteqSoftwarePowerControl
                                                            && connectionManager.MachineConfig.DefaultRoboteqConfig != null
                                                            && connectionManager.MachineConfig.DefaultRoboteqConfig.Parameters != null
                                                            && connectionManager.MachineConfig.DefaultRoboteqConfig.Parameters.Any()
                                                            && connectionManager.SystemAPI.SystemInfo.Modules.Any(m => m.Value.Devices.ContainsKey((ushort)API.Systems.SoftLaunch.L1.Module.MAIN.DeviceType.ROBOTEQ));
                // The battery, cloud and log predicates share one shape: the base
                // connection-and-config check plus one option flag read from the connection
                // manager.
                _requiresBattery = connectionManager => connectionManager.IsConnected
                                                            && connectionManager.MachineConfig != null
                                                            && connectionManager.IsLiOnPackOptionAvailable;
                // Used by both Provisioning and UploadHour, so for a given manager those two items
                // always evaluate to the same result.
                _requiresCloud = connectionManager => connectionManager.IsConnected
                                                           && connectionManager.MachineConfig != null
                                                           && connectionManager.IsIoTCloudOptionAvailable;
                _requiresLog = connectionManager => connectionManager.IsConnected
                                                        && connectionManager.MachineConfig != null
                                                        && connectionManager.IsLogOptionAvailable;
                // Needs a Documents object with at least one file; the Documents null test runs
                // before Files.Any() is reached.
                _requiresDocuments = connectionManager => connectionManager.IsConnected
                                                            && connectionManager.MachineConfig != null
                                                            && connectionManager.MachineConfig.Documents != null
                                                            && connectionManager.MachineConfig.Documents.Files.Any();
            }

            /// <summary>
            /// Enable the configuration profiles
            /// </summary>
            /// <param name="requireConnection"></param>
            /// <returns></returns>
            public MainMenuConfigurator Configuration(bool requireConnection = true)
            {
                // Visible by default, with no database flag. requireConnection true picks
                // _requiresConnection (connected with a config loaded); false picks _requiresUSB
                // (connected only). For example, Configuration(false) can be satisfied before any
                // MachineConfig is loaded.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("MachineConfigurator", "Configuration"),
                            MainAreaContent.Configuration,
                            "configurator",
                            true,
                            false,
                            requireConnection ? _requiresConnection : _requiresUSB
                        ));
                // Returning the builder lets calls chain, for example
                // provider.MainMenu(t).Configuration().Firmware().ToList().
                return this;
            }

            /// <summary>
            /// EndOfLine iDrive ControlPanel
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator IDrive()
            {
                // Visible by default, with no database flag, gated by the full iDrive predicate.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("IDriveControlPanel", "iDrive"),
                            MainAreaContent.IDrive,
                            "idrive",
                            true,
                            false,
                            _requiresIDrive
                        ));
                return this;
            }

            /// <summary>
            /// EndOfLine C3 ControlPanel
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator C3()
            {
                // Visible by default, with no database flag, gated by the full C3 predicate.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("C3ControlPanel", "C3"),
                            MainAreaContent.C3,
                            "c3",
                            true,
                            false,
                            _requiresC3
                        ));
                return this;
            }
            /// <summary>
            /// EndOfLine Roboteq Control panel
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Roboteq()
            {
                // Translation key "RoboteqDriver"; visible by default and gated by
                // _requiresRoboteq.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("RoboteqDriver", "Roboteq"),
                            MainAreaContent.Roboteq,
                            "idrive",
                            true,
                            false,
                            _requiresRoboteq
                        ));
                return this;
            }

            

            /// <summary>
            /// Firmware Download 
            /// </summary>
            /// <param name="requireConnection"></param>
            /// <returns></returns>
            public MainMenuConfigurator Firmware(bool requireConnection = true)
            {
                // Same connection switch as Configuration: the default true needs a loaded
                // MachineConfig, while false needs only a live connection.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("FirmwareLoader", "Firmware"),
                            MainAreaContent.Firmware,
                            "firmware",
                            true,
                            false,
                            requireConnection ? _requiresConnection : _requiresUSB
                        ));
                return this;
            }

            /// <summary>
            /// Firmware Packager 
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator FirmwarePackager()
            {
                // The translation key is the enum member name, so MainAreaContent.FirmwarePackager
                // gives the key "FirmwarePackager". No machine predicate is passed.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation(MainAreaContent.FirmwarePackager.ToString(), "Firmware Packager"),
                            MainAreaContent.FirmwarePackager,
                            "firmware-packager",
                            true,
                            false,
                            null
                            ));
                return this;
            }

            /// <summary>
            /// GUI-based Testing.  Actual tests are in Python script.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator TestManagement()
            {
                // Visible, with no database flag and no machine predicate.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("Test", "Testing"),
                            MainAreaContent.Testing,
                            "testing",
                            true,
                            false,
                            null
                        ));
                return this;
            }

            /// <summary>
            /// Data entry checklist used to record report results
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Checklist()
            {
                // Checklist is the only item that is both hidden by default and flagged as needing
                // the database.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("ChecklistReport", "Checklist"),
                            MainAreaContent.Checklist,
                            "checklist",
                            false,
                            true,
                            null
                        ));
                return this;
            }

            /// <summary>
            /// Raw I/O using the machine enumeration messages
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Terminal()
            {
                // Needs only a live connection (_requiresUSB), not a loaded MachineConfig.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("MachineTerminal", "Terminal"),
                            MainAreaContent.Terminal,
                            "terminal",
                            true,
                            false,
                            _requiresUSB
                        ));
                return this;
            }

            

            public MainMenuConfigurator Utility()
            {
                // Visible, with no database flag and no machine predicate.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("MachineUtility", "Utility"),
                            MainAreaContent.Utility,
                            "utility",
                            true,
                            false,
                            null
                        ));
                return this;
            }


            public MainMenuConfigurator NewBoardWizard()
            {
                // Uses the enum-name key, "NewBoardWizard", and always needs a loaded
                // MachineConfig; unlike Configuration and Firmware, it has no switch to the looser
                // USB check.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation(MainAreaContent.NewBoardWizard.ToString(), "New Board Wizard"),
                            MainAreaContent.NewBoardWizard,
                            "new-board-wizard",
                            true,
                            false,
                            _requiresConnection
                        ));

                return this;
            }

            /// <summary>
            /// Enable Lithium Ion Power Pack diagnostics
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Battery()
            {
                // Hidden by default; gated by the connection-and-config check plus
                // IsLiOnPackOptionAvailable.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("LiBPowerPack", "LiB System"),
                            MainAreaContent.Battery,
                            "battery",
                            false,
                            false,
                            _requiresBattery
                        ));

                return this;
            }

            /// <summary>
            /// Display the report of connected machine.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator MachineReport()
            {
                // Visible and flagged as needing the database, with no machine predicate.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("DataCollection", "Machine Report"),
                            MainAreaContent.MachineReport,
                            "machine-report",
                            true,
                            true,
                            null
                        ));

                return this;
            }

            

            /// <summary>
            /// Display attached documents from the machine or from local collections
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Documents()
            {
                // Hidden by default; the connected machine's config must carry at least one
                // document file.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation(MainAreaContent.Documents.ToString(), "Documents"),
                            MainAreaContent.Documents,
                            "documents",
                            false,
                            false,
                            _requiresDocuments
                        ));

                return this;
            }

            /// <summary>
            /// Display the build manifest.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator VisualBuildManifest()
            {
                // Visible, with no database flag and no predicate. The enum member is
                // BuildManifest, but the translation key is "MachineConfigManifest".
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("MachineConfigManifest", "Build Manifest"),
                            MainAreaContent.BuildManifest,
                            "build-manifest",
                            true,
                            false,
                            null
                        ));
                return this;
            }

            /// <summary>
            /// Display web reporting.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator WebReporting()
            {
                // Visible and flagged as needing the database, with no predicate; the key comes
                // from the enum name, "WebReporting".
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation(MainAreaContent.WebReporting.ToString(), "Web Reporting"),
                            MainAreaContent.WebReporting,
                            "web-reporting",
                            true,
                            true,
                            null
                        ));
                return this;
            }

            /// <summary>
            /// Display Provisioning step of connected machine.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator Provisioning()
            {
                // Hidden by default and gated by _requiresCloud, the same delegate UploadHour
                // uses.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("AzureProvisioning", "Registration"),
                            MainAreaContent.Provisioning,
                            "provisioning",
                            false,
                            false,
                            _requiresCloud
                        ));
                return this;
            }

            /// <summary>
            /// Display Cloud Upload hour Test of connected machine.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator UploadHour()
            {
                // Targets MainAreaContent.AzureUploadHour with translation key "UploadHour";
                // hidden by default.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("UploadHour", "Check Connection"),
                            MainAreaContent.AzureUploadHour,
                            "uploadhour",
                            false,
                            false,
                            _requiresCloud
                        ));
                return this;
            }

            /// <summary>
            /// Display the Log of connected machine.
            /// </summary>
            /// <returns></returns>
            public MainMenuConfigurator SystemLog()
            {
                // Hidden by default; needs a connection, a loaded config and IsLogOptionAvailable.
                _items.Add(new MainMenuItem(
                            _translator.GetTranslation("SystemLog", "Machine Log"),
                            MainAreaContent.Syslog,
                            "machinelog",
                            false,
                            false,
                            _requiresLog
                        ));

                return this;
            }

            


            /// <summary>
            /// Produces the actual menu list
            /// </summary>
            /// <returns></returns>
            public List<MainMenuItem> ToList()
            {
                // LINQ ToList copies the list, so later builder calls do not change a list already
                // returned; the MainMenuItem objects themselves are shared between the copies.
                return _items.ToList();
            }
        }
    }
}

/*
 * Backs a device utility screen: mass-storage mount, unmount and reboot, master and whole-machine
 * reboot, the resources folder and the UI locale. It subscribes to the event aggregator in its
 * constructor, rebuilds its module list on DeviceConnectedEvent and clears it on
 * DeviceDisconnectedEvent. UpdateModel pairs each module reported by SystemAPI with the matching
 * module in the loaded MachineConfig. BindResources picks SelectedLocale through a chain of
 * fallbacks, and the SelectedLocale setter saves each choice to the resources manager and applies
 * it to TextTranslator. The device commands do nothing unless IsConnected is true, and TargetNode
 * and StorageLocation, both starting at 1, choose what they address.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Library;
using System.Windows.Forms;
using System.Globalization;
using Gardanix.Galileo.ServiceApp.Common.Events;
using System.Threading;
using Gardanix.Galileo.WPF;
using Point = System.Drawing.Point;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Device
{
    public class UtilityViewModel : MainAreaContentViewModel,
        IHandle<DeviceConnectedEvent>,
        IHandle<DeviceDisconnectedEvent>
    {
        FirmwareProgrammer _firmwareProgrammer;
        USBConnectionManager _connectionManager;
        IApplicationResourcesManager _resources;
        IEventAggregator _eventAggregator;
        IDialogService _dialogService;
        ITextTranslator _translator;

        /// <summary>
        /// Subscribing here means connection events reach this instance from now on. UpdateModel
        /// runs once so a device that is already connected shows its modules right away, and
        /// CurrentConfiguration is set both by UpdateModel and by the check at the end.
        /// </summary>
        public UtilityViewModel(FirmwareProgrammer firmwareProgrammer, USBConnectionManager connectionManager, IEventAggregator eventAggregator,
            IApplicationResourcesManager resources, IDialogService dialogService, ITextTranslator translator)
        {
            _firmwareProgrammer = firmwareProgrammer;
            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            eventAggregator.Subscribe(this);
            this.StorageLocation = 1;
            this.TargetNode = 1;
            this.UpdateModel();
            this.ResourcesDirectory = resources.ResourcesPath;
            this.ApplicationDirectory = AppDomain.CurrentDomain.BaseDirectory;

            if (connectionManager.MachineConfig != null)
            {
                this.CurrentConfiguration = connectionManager.MachineConfig.FileDirectory;
            }
        }



        /// <summary>
        /// Each display rebinds the locales and refreshes the modules before the base class runs,
        /// so the screen picks up changes made since it was last shown.
        /// </summary>
        public override void OnDisplay()
        {
            this.BindResources();
            this.UpdateModel();
            base.OnDisplay();
        }

        /// <summary>
        /// ResourcesDirectory is read back from the manager rather than set to DefaultResourcesPath
        /// directly, so it shows the path the manager actually holds. Locales are rebound because
        /// BindResources reads them from the resources manager.
        /// </summary>
        public void ResetResourcesFolder()
        {
            _resources.ChangeResourcesPath(_resources.DefaultResourcesPath);
            this.ResourcesDirectory = _resources.ResourcesPath;
            this.UpdateModel();
            this.BindResources();
        }
        /// <summary>
        /// Opens a Windows Forms folder picker at the current resources path; cancelling, or
        /// choosing a blank path, leaves everything unchanged.
        /// </summary>
        public void ChangeResourcesFolder()
        {
            
            var folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.SelectedPath = _resources.ResourcesPath;
            if (folderBrowserDialog.ShowDialog() == DialogResult.OK
                && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
            {
                _resources.ChangeResourcesPath(folderBrowserDialog.SelectedPath);
                this.ResourcesDirectory = _resources.ResourcesPath;
                this.UpdateModel();
                this.BindResources();
            }
        }

        /// <summary>
        /// Being async void, this returns to the caller at the await, and the caller can neither
        /// wait for it nor catch its exceptions. Each volume returned opens its own Explorer
        /// window, and the quotes keep a path that contains spaces as a single argument.
        /// </summary>
        public async void MountMassStorage()
        {
            if(this._connectionManager.IsConnected)
            {
                var volumes = await _firmwareProgrammer.MountMassStorageAsync(this.TargetNode, this.StorageLocation);
                foreach(var volume in volumes)
                {
                    // open windows explorer and display this volume
                    var p = new System.Diagnostics.Process();
                    p.StartInfo.FileName = "explorer.exe";
                    p.StartInfo.Arguments = "\"" + volume + "\"";
                    p.Start();
                }
            }
        }
        public void UnmountMassStorage()
        {
            if (this._connectionManager.IsConnected)
            {
                this._connectionManager.FirmwareAPI.UnmountMassStorage(this.TargetNode, this.StorageLocation);
            }
        }
        public void RebootMassStorage()
        {
            if (this._connectionManager.IsConnected)
            {
                this._connectionManager.FirmwareAPI.RebootMassStorage(this.TargetNode);
            }
        }

        /// <summary>
        /// The branch depends only on Utilities.IsAboveWin7, not on the device. Each branch checks
        /// the connection separately, so nothing happens while disconnected.
        /// </summary>
        public void UnmountOrRebootMassStorage()
        {
            //If connected to Windows 7 box, then reboot the module.
            //If connected to XP, it still needs to unmount but will return timeout
            if (Utilities.IsAboveWin7())
            {
                if (this._connectionManager.IsConnected)
                {
                    this._connectionManager.FirmwareAPI.RebootMassStorage(this.TargetNode);
                }
            }
            else if (this._connectionManager.IsConnected)
            {
                this._connectionManager.FirmwareAPI.UnmountMassStorage(this.TargetNode, this.StorageLocation);
            }
        }
        /// <summary>
        /// The result comes back through the callback and is shown as a prompt. These prompt texts
        /// are English literals and do not go through the translator.
        /// </summary>
        public void RebootMaster()
        {
            if (this._connectionManager.IsConnected)
            {
                var moduleRebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);
                // 0 = this function ignores masterID and assumes true master.
                moduleRebooter.ResetMasterModule(
                    (success) =>
                    {
                        if (success)
                        {
                            this._dialogService.ShowPrompt("Reboot successful.");
                        }
                        else
                        {
                            this._dialogService.ShowPrompt("Timeout waiting for reconnection.");
                        }
                    }, 0);
            }

        }
        /// <summary>
        /// The completion callback takes no result, so whenever it is invoked it reports success;
        /// no failure prompt exists on this path.
        /// </summary>
        public void RebootMachine()
        {
            if (this._connectionManager.IsConnected)
            {
                var moduleRebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);
                moduleRebooter.ResetAllModules(() =>
                {
                    this._dialogService.ShowPrompt("Reboot successful.");
                }, true);

            }
        }

        /// <summary>
        /// Builds one row for each module reported by SystemAPI and pairs it with the configuration
        /// module whose IDNumber equals its ModuleID. The pair is null when config is null or no
        /// module matches, and configuration modules the device does not report get no row.
        /// </summary>
        void RefreshModules(MachineConfig config)
        {

            var modules = this._connectionManager.SystemAPI.SystemInfo.Modules.Values.Select(systemModule => new
            {
                MachineModule = systemModule,
                ConfigModule = config == null ? null : config.Modules.FirstOrDefault(m => m.IDNumber == systemModule.ModuleID)
            })
                .ToList();

            this.Modules = new BindableCollection<ModuleViewModel>(
                modules.Select(m => new ModuleViewModel(m.MachineModule, m.ConfigModule))
            );


        }







        #region IHandle Members

        public void Handle(DeviceConnectedEvent message)
        {
            this.UpdateModel();
        }
        /// <summary>
        /// The module list is rebuilt only while connected, and CurrentConfiguration is overwritten
        /// only when a configuration is loaded; otherwise the earlier values stay. The final
        /// Refresh notifies every property, including the Can guards that read IsConnected.
        /// </summary>
        void UpdateModel()
        {
            if (this._connectionManager.IsConnected)
            {
                RefreshModules(this._connectionManager.MachineConfig);
            }

            if (this._connectionManager.MachineConfig != null)
            {
                this.CurrentConfiguration = this._connectionManager.MachineConfig.FileDirectory;
            }


            this.Refresh();
        }
        /// <summary>
        /// Clears the modules and the configuration path; Refresh makes the Can guards report
        /// again, and they now return false.
        /// </summary>
        public void Handle(DeviceDisconnectedEvent message)
        {
            this.Modules = new BindableCollection<ModuleViewModel>();
            this.CurrentConfiguration = "";
            this.Refresh();
        }



        #endregion





        /// <summary>
        /// With no locales available, the list holds only "en". SelectedLocale is then taken from
        /// the resources manager's locale, unless that is null or invariant. Next come the thread
        /// UI culture's exact name, its parent, and its two-letter language name. For example, with
        /// locales en and de and a UI culture of de-AT, the exact match fails and the parent "de"
        /// matches. If no match is found, SelectedLocale keeps its previous value, which is null on
        /// the first bind.
        /// </summary>
        private void BindResources()
        {
            var locales = _resources.Locales;
            if (locales == null)
            {
                locales = new List<CultureInfo>();
                locales.Add(new CultureInfo("en"));
            }
            this.Locales = new BindableCollection<CultureInfo>(locales);
            if (this._resources.SelectedLocale != null && this._resources.SelectedLocale.LCID != CultureInfo.InvariantCulture.LCID)
            {
                //if our selected locale, does not inherit from invariant culture
                this.SelectedLocale = Locales.FirstOrDefault(l => l.Name == this._resources.SelectedLocale.Name);
            }
            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.Name);
            }
            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.Parent.Name);
            }
            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            }
            

            TextTranslator.SetCulture(this.SelectedLocale);
        }

        #region ViewModel Members

        public int StorageLocation
        {
            get
            {
                return _StorageLocation;
            }
            set
            {
                if (_StorageLocation != value)
                {
                    _StorageLocation = value;
                    NotifyOfPropertyChange(() => StorageLocation);
                }
            }
        }
        private int _StorageLocation;

        /// <summary>
        /// A byte, so node numbers are limited to 0 to 255.
        /// </summary>
        public byte TargetNode
        {
            get
            {
                return _TargetNode;
            }
            set
            {
                if (_TargetNode != value)
                {
                    _TargetNode = value;
                    NotifyOfPropertyChange(() => TargetNode);
                }
            }
        }
        private byte _TargetNode;

        public BindableCollection<ModuleViewModel> Modules
        {
            get
            {
                return _Modules;
            }
            set
            {
                if (_Modules != value)
                {
                    _Modules = value;
                    NotifyOfPropertyChange(() => Modules);
                }
            }
        }
        private BindableCollection<ModuleViewModel> _Modules;
        /// <summary>
        /// Following the Caliburn.Micro convention, these Can properties guard the methods with
        /// matching names. They are read again only when change is notified, which happens through
        /// Refresh in UpdateModel and in the disconnect handler.
        /// </summary>
        public bool CanMountMassStorage
        {
            get
            {
                return this._connectionManager.IsConnected;
            }
        }
        public bool CanUnmountMassStorage
        {
            get
            {
                return this._connectionManager.IsConnected;
            }
        }
        public bool CanRebootMassStorage
        {
            get
            {
                return this._connectionManager.IsConnected;
            }
        }

        public string ResourcesDirectory
        {
            get
            {
                return _ResourcesDirectory;
            }
            set
            {
                if (_ResourcesDirectory != value)
                {
                    _ResourcesDirectory = value;
                    NotifyOfPropertyChange(() => ResourcesDirectory);
                }
            }
        }
        private string _ResourcesDirectory;



        public string ApplicationDirectory
        {
            get
            {
                return _ApplicationDirectory;
            }
            set
            {
                if (_ApplicationDirectory != value)
                {
                    _ApplicationDirectory = value;
                    NotifyOfPropertyChange(() => ApplicationDirectory);
                }
            }
        }
        private string _ApplicationDirectory;


        public string CurrentConfiguration
        {
            get
            {
                return _CurrentConfiguration;
            }
            set
            {
                if (_CurrentConfiguration != value)
                {
                    _CurrentConfiguration = value;
                    NotifyOfPropertyChange(() => CurrentConfiguration);
                }
            }
        }
        private string _CurrentConfiguration;

        public BindableCollection<CultureInfo> Locales
        {
            get
            {
                return _Locales;
            }
            set
            {
                if (_Locales != value)
                {
                    _Locales = value;
                    NotifyOfPropertyChange(() => Locales);
                }
            }
        }
        private BindableCollection<CultureInfo> _Locales;

        /// <summary>
        /// Every real change is pushed to the resources manager, saved and applied to
        /// TextTranslator, so a choice made by BindResources' fallbacks is saved too. Assigning the
        /// current value skips all of this.
        /// </summary>
        public CultureInfo SelectedLocale
        {
            get
            {
                return _SelectedLocale;
            }
            set
            {
                if (_SelectedLocale != value)
                {
                    _SelectedLocale = value;
                    NotifyOfPropertyChange(() => SelectedLocale);
                    this._resources.SelectedLocale = value;
                    this._resources.Save();
                    TextTranslator.SetCulture(SelectedLocale);
                }
            }
        }
        private CultureInfo _SelectedLocale;
        /// <summary>
        /// Null sidebar and header views mean this screen supplies neither, and CanNavigateHome is
        /// always true.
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
            get { return true; }
        }
        #endregion
    }
}

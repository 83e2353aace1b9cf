/*
 * The main screen for managing and running test scripts for a chosen machine model and production
 * stage. The header view model owns the selected machine config and the stage. Its property
 * changes either call RefreshScripts, which reloads Scripts from the resources manager, or select
 * the connected machine automatically. Scripts can be created, saved, deleted, reordered and run.
 * Reordering renames the files on disk with a two-digit prefix and then reloads the list. Running
 * a script opens TestExecutionViewModel with that script and with any parameters parsed from a
 * scanned barcode.
 */
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing
{
    public class TestViewModel : MainAreaContentViewModel, IHandle<DeviceConnectedEvent>, IHandle<DeviceDisconnectedEvent>, IHandle<BarcodeInputEvent>
    {
        IDialogService _dialogService;
        IApplicationResourcesManager _resources;
        USBConnectionManager _connectionManager;
        IWindowManager _windowManager;
        IEventAggregator _eventAggregator;
        ITextTranslator _translator;
        Dictionary<string, string> _machineParamConfig;
        TestingHeaderViewModel _HeaderView;

        public TestViewModel(
            IApplicationResourcesManager resources, 
            IDialogService dialogService,
            USBConnectionManager connectionManager, 
            IEventAggregator eventAggregator,
            IWindowManager windowManager,
            ITextTranslator translator
        )
        {
            this._resources = resources;
            this._dialogService = dialogService;
            this._connectionManager = connectionManager;
            this._windowManager = windowManager;
            this._translator = translator;
            this._eventAggregator = eventAggregator;
            eventAggregator.Subscribe(this);

            // _HeaderView must be set before the handler below is attached. The header's
            // constructor loads MachineConfigs before this handler exists, so that first load does
            // not trigger SelectConnectedMachine; only later changes do.
            this.SetHeaderView(new TestingHeaderViewModel(this, resources, eventAggregator));
            this._HeaderView.PropertyChanged += (s, e) =>
            {
                // Property names are matched as strings, so they must be updated if the properties
                // in TestingHeaderViewModel are renamed. A stage change arrives as TestApplication
                // because the header raises it alongside ApplicationIndex.
                if (e.PropertyName == "SelectedMachineConfig" || e.PropertyName == "TestApplication") {
                    this.RefreshScripts();
                } else if (e.PropertyName == "MachineConfigs") {
                    this.SelectConnectedMachine();
                }
            };
        }

        private void SelectConnectedMachine()
        {
            if (this._connectionManager.IsConnected && this._HeaderView.MachineConfigs != null)
            {
                // A config is chosen only when both the model and the product ID match the
                // connection. With no match the selection becomes null, which raises the header
                // change and empties the script list.
                this._HeaderView.SelectedMachineConfig = this._HeaderView.MachineConfigs.FirstOrDefault(c => c.MachineModel == this._connectionManager.ConnectionInfo.Product && c.ProductID == this._connectionManager.ConnectionInfo.ProductID);
            }
        }

        public void RefreshScripts()
        {
            // When no config is selected or loading fails, Scripts stays as this emptied
            // collection (or null) and nothing is selected.
            if (this.Scripts != null) this.Scripts.Clear();
            this.SelectedScript = null;

            if (this._HeaderView.SelectedMachineConfig == null) return;
            if (this._resources.TryLoadTestScripts(this._HeaderView.SelectedMachineConfig.MachineConfig, this._HeaderView.TestApplication, out TestFile[] testFiles)) {
                int sort = 0;
                var scriptTranslator = new MachineConfigTranslator(this._HeaderView.SelectedMachineConfig.MachineConfig, this._resources, false);

                // sort++ runs while the collection enumerates the Select, which numbers scripts 0,
                // 1, 2 in the order the files were returned. All scripts share one translator.
                this.Scripts = new BindableCollection<ScriptViewModel>(
                    testFiles.Select(t => new ScriptViewModel(t, sort++, scriptTranslator))
                );
            }
        }

        public void ExecuteScript()
        {
            if (this._connectionManager.IsConnected) {
                // The single test file is built from the selected script's current editor
                // Contents, which may include unsaved edits.
                var tests = new TestFile[] { new TestFile(SelectedScript.Filename, SelectedScript.Contents) };
                var vm = new TestExecutionViewModel(
                    this._connectionManager,
                    this._eventAggregator, 
                    this._resources, 
                    this._dialogService,
                    new FakeTestLoggingRepository(), 
                    this._HeaderView.SelectedMachineConfig.MachineConfig, 
                    tests, 
                    this._machineParamConfig
                );
                this._windowManager.ShowDialog(vm);
            }   
        }

        public void RemoveScript()
        {
            if (this.SelectedScript == null) return;

            if (this._dialogService.ShowPromptQuestion(_translator.GetTranslation("Messages.AreYouSureYouWantToPermanentlyDeleteThisScript", "Are you sure you want to permanently delete this script?"))) {
                // The file is deleted only after the user confirms. The list entry is removed even
                // if the file was already gone.
                if (File.Exists(this.SelectedScript.Filename)) File.Delete(this.SelectedScript.Filename);
                this.Scripts.Remove(this.SelectedScript);
            }
        }

        public void SaveScript()
        {
            if (this.SelectedScript == null) {
                return;
            }

            this.SelectedScript.Save();
        }

        public void NewScript()
        {
            // The name is passed on as entered. Empty or cancelled input, or no selected model,
            // creates nothing.
            if (_HeaderView.SelectedMachineConfig == null) return;
            var displayName = _dialogService.ReadUserInput<string>("Enter a name for your new script.");
            if (string.IsNullOrWhiteSpace(displayName)) return;
            // Creates the new file for the selected model and the current stage. The reload then
            // makes it appear in Scripts.
            this._resources.CreateScriptFile(_HeaderView.SelectedMachineConfig.MachineConfig, _HeaderView.TestApplication, displayName);
            this.RefreshScripts();
        }

        /// <summary>
        /// Caliburn enables the ScriptUp action through this guard by its name. The check uses
        /// SortOrder, not list position: with three scripts, the one at SortOrder 0 cannot move up.
        /// </summary>
        public bool CanScriptUp {
            get { return this.Scripts != null && this.Scripts.Count > 1 && this.SelectedScript != null && this.SelectedScript.SortOrder > 0; }
        }

        /// <summary>
        /// For example, with three scripts, the one at SortOrder 2 cannot move down because 2 is
        /// not below Count - 1.
        /// </summary>
        public bool CanScriptDown {
            get { return this.Scripts != null && this.Scripts.Count > 1 && this.SelectedScript != null && this.SelectedScript.SortOrder < this.Scripts.Count - 1; }
        }

        public void ScriptUp()
        {
            if (this.SelectedScript == null) return;
            int i = this.Scripts.IndexOf(this.SelectedScript);
            if (i <= 0) return;

            // With i = 2, entries 1 and 2 trade places. SortOrder is then renumbered 0 to n-1 to
            // match the new positions.
            var swap = this.Scripts[i - 1];
            this.Scripts[i - 1] = this.SelectedScript;
            this.Scripts[i] = swap;

            int sort = 0;
            foreach (var s in this.Scripts) s.SortOrder = sort++;
            // The moved script is already SelectedScript, so this assignment raises nothing. That
            // is why the two guards are notified explicitly, before the files are renamed to
            // match.
            this.SelectedScript = this.Scripts[i - 1];
            NotifyOfPropertyChange(() => this.CanScriptDown);
            NotifyOfPropertyChange(() => this.CanScriptUp);

            ReorderAllScripts();
        }
        
        public void ScriptDown()
        {
            if (this.SelectedScript == null) return;
            int i = this.Scripts.IndexOf(this.SelectedScript);
            if (i >= this.Scripts.Count - 1) return;

            var swap = this.Scripts[i + 1];
            this.Scripts[i + 1] = this.SelectedScript;
            this.Scripts[i] = swap;

            int sort = 0;
            foreach (var s in this.Scripts) s.SortOrder = sort++;
            this.SelectedScript = this.Scripts[i + 1];
            NotifyOfPropertyChange(() => this.CanScriptDown);
            NotifyOfPropertyChange(() => this.CanScriptUp);

            ReorderAllScripts();
        }

        /// <summary>
        /// Saves the order in the file names. First, each script is renamed: the DisplayNameRegex
        /// match is removed from its name and .tmp is added. A second pass then adds the numbered
        /// prefix, so no final name is taken while another script still holds it. File.Move throws
        /// if a target name exists, and a failure partway leaves some files renamed.
        /// </summary>
        private void ReorderAllScripts()
        {
            var tempScripts = new List<string>();
            foreach (var script in this.Scripts.OrderBy(s => s.SortOrder)) {
                var newName = Path.GetFileName(script.Filename);
                newName = TestFile.DisplayNameRegex.Replace(newName, "");
                newName = Path.Combine(Path.GetDirectoryName(script.Filename), newName) + ".tmp";
                File.Move(script.Filename, newName);
                tempScripts.Add(newName);
            }

            int newSortOrder = 1;

            // rename all the temp scripts with their new sort order
            foreach (var script in tempScripts) {
                var newName = Path.GetFileName(script).Replace(".tmp", "");
                var directory = Path.GetDirectoryName(script);
                // Numbering starts at 1 and uses two digits, so the third file becomes 03-name.
                // The hundredth would become 100-name.
                newName = Path.Combine(directory, newSortOrder++.ToString("00") + "-" + newName);
                File.Move(script, newName);
            }

            // reset the current script
            int selectedIndex = this.Scripts.IndexOf(this.SelectedScript);
            // The edited view models are captured before RefreshScripts discards them.
            var editedScripts = this.Scripts.Where(s => s.IsChanged).ToList();
            this.RefreshScripts();
            // The reload creates new view models, so the selection is restored by position, since
            // the old instance is no longer in the list. Unsaved edits are carried over to the
            // reloaded script of the same display name.
            foreach (var edited in editedScripts)
            {
                // Setting Contents on the reloaded view model marks it as changed again, so its
                // asterisk and unsaved state survive the reload.
                this.Scripts.First(s => TestFile.GetDisplayName(s.Filename) == TestFile.GetDisplayName(edited.Filename)).Contents = edited.Contents;
            }
            this.SelectedScript = this.Scripts[selectedIndex];
        }

        
        #region IHandle<DeviceDisconnectedEvent> Members

        public void Handle(DeviceDisconnectedEvent message)
        {
            // refresh the scripts if nothing is selected on the assumption that this disconnect event was because of tablet power on or off
            if (this.SelectedScript == null) this.RefreshScripts();
            // CanExecuteScript depends on the connection state, which has just changed.
            this.NotifyOfPropertyChange(() => this.CanExecuteScript);

        }

        public void Handle(DeviceConnectedEvent message)
        {
            // refresh the scripts if nothing is selected on the assumption that this connect event was because of tablet power on or off
            if (this.SelectedScript == null) this.RefreshScripts();
            // Auto-selection on connect happens only when no model is chosen yet, so a manual
            // choice is kept.
            if (this._HeaderView.SelectedMachineConfig == null) this.SelectConnectedMachine();                
            this.NotifyOfPropertyChange(() => this.CanExecuteScript);
        }

        #endregion

        #region IHandle<BarcodeInputEvent> Members

        public void Handle(BarcodeInputEvent message)
        {
            // Blank scans, and scans made while disconnected, are ignored.
            if (string.IsNullOrWhiteSpace(message.Text)) return;
            if (!_connectionManager.IsConnected) return;
            message.Text = message.Text.Trim();
                      
            // Only trimmed text longer than 18 characters is parsed, so an 18-character scan keeps
            // the previous config. Because _machineParamConfig is passed as an out argument, it is
            // replaced on every parse attempt, whatever the result.
            if (message.Text.Length > 18) {
                _resources.TryParseBarcode(message.Text, out _machineParamConfig);
            }

            // The scan image shows whenever the parsed config has at least one entry.
            NotifyOfPropertyChange(() => this.BarcodeScanImageIsVisible);
        }
        #endregion

        BindableCollection<ScriptViewModel> _Scripts;

        public BindableCollection<ScriptViewModel> Scripts
        {
            get { return _Scripts; }
            set {
                if (_Scripts != value) {
                    _Scripts = value;
                    NotifyOfPropertyChange(() => this.Scripts);
                }
            }
        }

        private ScriptViewModel _SelectedScript;
        public ScriptViewModel SelectedScript
        {
            get { return _SelectedScript; }
            set {
                if (_SelectedScript != value) {
                    _SelectedScript = value;
                    NotifyOfPropertyChange(() => this.SelectedScript);
                    // The action guards depend on the selection, so they are re-evaluated with it.
                    NotifyOfPropertyChange(() => this.CanExecuteScript);
                    NotifyOfPropertyChange(() => this.CanScriptDown);
                    NotifyOfPropertyChange(() => this.CanScriptUp);
                }
            }
        }

        public bool CanExecuteScript
        {
            get { return this.SelectedScript != null && this._connectionManager.IsConnected; }
        }
       
        public override object HeaderView 
        {
            get { return _HeaderView; }
        }
        private void SetHeaderView(TestingHeaderViewModel value) 
        {
            if (_HeaderView != value)
            {
                _HeaderView = value;
                NotifyOfPropertyChange(() => HeaderView);
            }
        }

        public bool BarcodeScanImageIsVisible
        {
            get
            {
                return _machineParamConfig != null && _machineParamConfig.Any();
            }
        }

        /// <summary>
        /// No sidebar is shown, and navigating home is always allowed.
        /// </summary>
        public override object SidebarView
        {
            get { return null; }
        }

        public override bool CanNavigateHome
        {
            get { return true; }
        }
    }
}

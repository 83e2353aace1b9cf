/*
 * Holds the header state for the test script screen: the list of machine configs, the selected
 * config and the production stage index. TestViewModel listens to its property changes to reload
 * scripts or to pick the connected machine. The Save, New and Execute actions are passed straight
 * through to TestViewModel.
 */
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing
{
    public class TestingHeaderViewModel : PropertyChangedBase
    {
        TestViewModel _testViewModel;
        IApplicationResourcesManager _resources;
        IEventAggregator _eventAggregator;

        public TestingHeaderViewModel(TestViewModel testViewModel, IApplicationResourcesManager resources, IEventAggregator eventAggregator)
        {
            this._testViewModel = testViewModel;
            this._resources = resources;
            this._eventAggregator = eventAggregator;

            // Loads the configs before TestViewModel attaches its listener, so this first load
            // notifies nobody there. ApplicationIndex already defaults to 0, so the next line
            // raises no change.
            this.RefreshConfigs();
            this.ApplicationIndex = 0;
        }

        public void RefreshConfigs()
        {
            try
            {
                // Each found config is wrapped in a MachineConfigViewModel. Replacing the
                // collection raises MachineConfigs, so the screen can select the connected machine
                // automatically.
                this.MachineConfigs = new BindableCollection<MachineConfigViewModel>(_resources.FindAllMachineConfigs().Select(c => new MachineConfigViewModel(c)));
            }
            catch (System.Exception ex)
            {
                // Load errors are raised as an application fault instead of being thrown.
                // MachineConfigs keeps its earlier value, which is null on the first load.
                _eventAggregator.RaiseApplicationFault("Error loading scripts: " + ex.Message);
            }
        }
       
        public void SaveScript()
        {
            _testViewModel.SaveScript();
        }

        public void NewScript()
        {
            _testViewModel.NewScript();
        }

        public void ExecuteScript()
        {
            _testViewModel.ExecuteScript();
        }
        
        public ProductionApplication TestApplication
        {
            // Only two stages are possible: index 0 maps to EOL and any other index maps to QC.
            get { return (this.ApplicationIndex == 0 ? ProductionApplication.EOL : ProductionApplication.QC); }
        }

        BindableCollection<MachineConfigViewModel> _MachineConfigs;
        public BindableCollection<MachineConfigViewModel> MachineConfigs
        {
            get { return _MachineConfigs; }
            set
            {
                if (_MachineConfigs != value)
                {
                    _MachineConfigs = value;
                    NotifyOfPropertyChange(() => this.MachineConfigs);
                }
            }
        }

        MachineConfigViewModel _SelectedMachineConfig;
        public MachineConfigViewModel SelectedMachineConfig
        {
            get { return _SelectedMachineConfig; }
            set {
                if (_SelectedMachineConfig != value) {
                    _SelectedMachineConfig = value;
                    // This change makes TestViewModel reload its scripts for the new config.
                    NotifyOfPropertyChange(() => this.SelectedMachineConfig);
                }
            }
        }

        int _ApplicationIndex;
        public int ApplicationIndex
        {
            get { return _ApplicationIndex; }
            set {
                if (_ApplicationIndex != value) {
                    _ApplicationIndex = value;
                    NotifyOfPropertyChange(() => this.ApplicationIndex);
                    // TestApplication is derived from the index, so it is raised too.
                    // TestViewModel reloads its scripts when that name is raised.
                    NotifyOfPropertyChange(() => this.TestApplication);
                }
            }
        }
    }
}

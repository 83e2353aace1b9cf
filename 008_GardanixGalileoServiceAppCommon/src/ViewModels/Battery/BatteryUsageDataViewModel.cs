/*
 * Reads the "Li-Ion Usage Data" device through the inherited ReadDevice when BatteryUsageRead is
 * called. The constructor keeps its dependencies. Only when a connection manager is supplied does
 * it create the MachineController and enable the manager's DashboardAPI; otherwise the controller
 * stays null.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public class BatteryUsageDataViewModel : BatteryModel
    {
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private MachineConfig _machineConfig;
        private IConfigTranslator _configTranslator;
        private MachineController _machinecontroller;

        public BatteryUsageDataViewModel(USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator, IConfigTranslator configTranslator)
        {
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _machineConfig = machineConfig;
            _configTranslator = configTranslator;
            // The designer passes no connection manager.
            if (_connectionManager == null) return;
            // The controller is built before DashboardAPI is enabled, and both happen before any
            // read can start.
            _machinecontroller = new
 MachineController(_connectionManager, _machineConfig, _eventAggregator);
            _connectionManager.DashboardAPI.IsEnabled = true;
        }

        public void BatteryUsageRead()
        {
            // Uses the stored controller, which is null when the constructor returned early.
            ReadDevice(_machineConfig, _machinecontroller, _configTranslator, "Li-Ion Usage Data");
        }
    }
}

/*
 * Reads the "Battery Pack Status" device through the inherited ReadDevice when BatteryPackRead is
 * called. The constructor keeps its dependencies. Only when a connection manager is supplied does
 * it enable the manager's DashboardAPI and create the MachineController used for the read;
 * otherwise the controller stays null.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public class BatteryPackStatusViewModel : BatteryModel
    {
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private MachineConfig _machineConfig;
        private IConfigTranslator _configTranslator;
        private MachineController _machineController;

        public BatteryPackStatusViewModel(USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator, IConfigTranslator configTranslator)
        {
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _machineConfig = machineConfig;
            _configTranslator = configTranslator;

            // The designer passes no connection manager.
            if (_connectionManager == null) return;
            _connectionManager.DashboardAPI.IsEnabled = true;
            _machineController = new MachineController(_connectionManager, _machineConfig, _eventAggregator);
        }

        public void BatteryPackRead()
        {
            // Passes the stored controller, which is null if the constructor returned early.
            ReadDevice(_machineConfig, _machineController, _configTranslator, "Battery Pack Status");
        }
    }
}

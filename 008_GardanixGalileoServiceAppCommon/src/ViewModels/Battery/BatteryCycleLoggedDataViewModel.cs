/*
 * Reads the devices named "LP Faults" and "LP Protection and Warnings" through the inherited
 * ReadMultipleDevices. The read uses the stored configuration, the translator and a
 * MachineController. The constructor creates that controller only when a connection manager is
 * supplied, after enabling the manager's DashboardAPI.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public class BatteryCycleLoggedDataViewModel : BatteryModel
    {
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private MachineConfig _machineConfig;
        private IConfigTranslator _configTranslator;
        private MachineController _machineController;

        public BatteryCycleLoggedDataViewModel(USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator, IConfigTranslator configTranslator)
        {
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _machineConfig = machineConfig;
            _configTranslator = configTranslator;
            // The designer passes no connection manager.
            if (_connectionManager == null) return;
            _connectionManager.DashboardAPI.IsEnabled = true;
            // The controller gets the same connection manager, config and event aggregator that
            // this view model keeps.
            _machineController = new MachineController(_connectionManager, _machineConfig, _eventAggregator);
        }

        public void BatteryCycleRead()
        {
            List<string> listOfDeviceName = new List<string>();

            listOfDeviceName.Add("LP Faults");
            listOfDeviceName.Add("LP Protection and Warnings");

            // When the constructor returned early, _machineController is still null at this call.
            ReadMultipleDevices(_machineConfig, _machineController, _configTranslator, listOfDeviceName);
        }
    }
}

/*
 * Builds the sidebar's gauge list: it creates a machine controller, adds a DeviceElementsViewModel
 * for each supported Battery, Hour Meters and Cell Modem device that has connections, and starts a
 * background loop that refreshes every gauge connection every five seconds. For the Cell Modem, it
 * first loads DPS connection settings from a JSON file named in the app settings, then checks
 * whether the machine serial number is provisioned on the primary entry and then the secondary
 * one. If neither check succeeds, it shows a status label. The Devices collection is shared
 * between the constructor, UpdateGauges and CancelPolling, and UpdateGauges reads it under a lock.
 * CancelPolling ends the loop, which then disposes the controller.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using Gardanix.Galileo.WPF.Converters;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Home
{
    /// <summary>
    /// ViewModel for the Main Menu SideBar.
    /// </summary>
    public class MainMenuSidebarViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Cancelled only by CancelPolling; its token stops the refresh loop started in the
        /// constructor.
        /// </summary>
        private readonly CancellationTokenSource cancellationSource;
        /// <summary>
        /// Lock taken by UpdateGauges while it enumerates Devices to start the connection updates.
        /// </summary>
        private readonly object guard;
        /// <summary>
        /// Set only when the machine supports the Cell Modem device, which is the same check
        /// PollModemDevice makes before passing it on, so it is non-null wherever it is used.
        /// </summary>
        private readonly CellModemDetailsConverter _cellModemDetailsConverter;

        /// <summary>
        /// Holds the collection of battery elements to display in the gauges section.
        /// </summary>
        private BindableCollection<DeviceElementsViewModel> _Devices;

        /// <summary>
        /// Holds the value of the Azure device registration status.
        /// </summary>
        private string _AzureRegistrationStatus;

        /// <summary>
        /// Holds the value that determines the visibility of the Azure device registration status label.
        /// </summary>
        private bool _AzureRegistrationStatusIsVisible;
        /// <summary>
        /// Initializes a new instance of the <see cref="MainMenuSidebarViewModel"/> class.
        /// </summary>
        /// <param name="connectionManager"></param>
        /// <param name="machineConfig"></param>
        /// <param name="eventAggregator"></param>
        /// <param name="configTranslator"></param>
        public MainMenuSidebarViewModel(USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator, IConfigTranslator configTranslator)
        {
            cancellationSource = new CancellationTokenSource();
            guard = new object();

            // The refresh loop owns this controller and disposes it when its delay is cancelled.
            var machineController = new MachineController(connectionManager, machineConfig, eventAggregator);
            if (machineController.SupportsDevice("Cell Modem"))
            {
                _cellModemDetailsConverter = new CellModemDetailsConverter();
            }

            // Must be created before the poll calls below, because they add into it.
            Devices = new BindableCollection<DeviceElementsViewModel>();

            // Update the dashboard API to enable reading the battery information.
            connectionManager.DashboardAPI.IsEnabled = true;

            PollDevice(machineConfig, machineController, configTranslator, "Battery");
            // Hides a gauge whose value reads as zero or less, or whose element is named Quantity.
            // For example, "0" is hidden, "12.5" on an element named Quantity is hidden, and a
            // non-numeric value makes Convert throw, so the lambda returns false and the gauge
            // stays shown.
            PollDevice(machineConfig, machineController, configTranslator, "Hour Meters", hideGaugeOnRead: (device, element, value) =>
            {
                try
                {
                    return Convert.ToDouble(value) <= 0 || (element.Name == "Quantity");
                }
                catch
                {
                    return false;
                }
            });
            // Poll the Modem device last because of the CellModemDetailsConverter which needs to process machine ID.
            PollModemDevice(machineConfig, machineController, configTranslator, connectionManager.SystemAPI.SystemInfo.MachineSerialNumber);

            var token = cancellationSource.Token;

            // Each pass awaits every gauge update before the five second wait, so passes never
            // overlap. The delay takes the token, so cancelling interrupts the wait instead of
            // letting it run out.
            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();

                        await UpdateGauges();

                        await Task.Delay(TimeSpan.FromMilliseconds(5000), token);
                    }
                }
                catch (TaskCanceledException)
                {
                    // Disposes the controller when cancellation interrupts the delay, then
                    // rethrows so the task ends as cancelled.
                    machineController.Dispose();
                    throw;
                }
            });
        }

        /// <summary>
        /// Stop polling for Battery status changes.
        /// Grey out the battery indicator.
        /// </summary>
        public void CancelPolling()
        {
            // Stops the loop at its next token check or during its current delay; cancelling an
            // already cancelled source has no further effect.
            cancellationSource.Cancel();

            // Set visible to false will cause all the inner gauges (elements) to
            // stop polling.
            Devices.Apply(d => d.IsVisible = false);
        }

        /// <summary>
        /// Adds a gauge view model for the named device, with no converter, only if the controller
        /// supports the device and the view model ends up with at least one connection.
        /// </summary>
        private void PollDevice(MachineConfig machineConfig, MachineController machineController, IConfigTranslator configTranslator, string name, Func<Library.MachineConfiguration.Device, Element, object, bool> hideGaugeOnRead = null)
        {
            if (machineController.SupportsDevice(name))
            {
                var viewModel = new DeviceElementsViewModel(null, machineConfig, machineController, configTranslator, name, hideGaugeOnRead);

                if (viewModel.Connections.Any())
                {
                    Devices.Add(viewModel);
                }
            }
        }

        /// <summary>
        /// Works like PollDevice for the Cell Modem, but first runs the Azure provisioning checks
        /// for the serial number, blocking on each one until it completes.
        /// </summary>
        private void PollModemDevice(MachineConfig machineConfig,
            MachineController machineController,
            IConfigTranslator configTranslator,
            string serialNumber,
            Func<Library.MachineConfiguration.Device, Element, object, bool> hideGaugeOnRead = null)
        {
            if (machineController.SupportsDevice("Cell Modem"))
            {
                var viewModel = new DeviceElementsViewModel(_cellModemDetailsConverter, machineConfig, machineController, configTranslator, "Cell Modem", hideGaugeOnRead);

                // Fills dps from the file named by the AzureProdPath app setting; the Primary and
                // Secondary entries read below come from it.
                GetDPSInfo(ConfigurationManager.AppSettings["AzureProdPath"]);

                AzureProvisioning prov = new AzureProvisioning(string.Empty, string.Empty, serialNumber, dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                prov.CheckIfTheDeviceExistsAlreadyViaDeviceID(serialNumber).GetAwaiter().GetResult();

                if (prov.Status == AzureProvisioningStatus.Success)
                    DebugMessage.Log(DebugMessageType.Info, "Provisioning Status: Yes (Primary)");
                else
                {
                    // The primary check did not succeed, so the same lookup is repeated with the
                    // secondary DPS and IoT hub connection strings.
                    prov = new AzureProvisioning(string.Empty, string.Empty, serialNumber, dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                    prov.CheckIfTheDeviceExistsAlreadyViaDeviceID(serialNumber).GetAwaiter().GetResult();

                    if (prov.Status == AzureProvisioningStatus.Success)
                        DebugMessage.Log(DebugMessageType.Info, "Provisioning Status: Yes (Secondary)");
                    else
                    {
                        DebugMessage.Log(DebugMessageType.Info, "Provisioning Status: No");
                        // The label becomes visible only when both checks fail; on success it
                        // keeps its initial hidden value.
                        AzureRegistrationStatusIsVisible = true;
                        AzureRegistrationStatus = "Provisioning Status: No";
                    }
                }

                // The gauge is added whatever the provisioning result, as long as the view model
                // found connections.
                if (viewModel.Connections.Any())
                {
                    Devices.Add(viewModel);
                }
            }
        }

        /// <summary>
        /// Parses jsonpath as a URI and reads the file at its local path, so both a file URI and an
        /// absolute path work. A null or empty path, or any URI, read or parse error (such as a
        /// relative path), leaves dps unchanged; errors are logged and not rethrown.
        /// </summary>
        private void GetDPSInfo(string jsonpath)
        {
            try
            {
                if (jsonpath != null && jsonpath != "")
                {
                    var uri = new Uri(jsonpath);

                    using (var r = new StreamReader(uri.LocalPath))
                    {
                        var json = r.ReadToEnd();

                        dps = JsonConvert.DeserializeObject<AzureDPS>(json);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Info, ex.Message);
            }
        }

        /// <summary>
        /// Updates the gauges.
        /// </summary>
        /// <returns></returns>
        private Task UpdateGauges()
        {
            lock (guard)
            {
                // The lock covers enumerating Devices and starting each connection's UpdateValue,
                // not their completion. The returned task completes when every connection's update
                // has finished.
                return Task.WhenAll(Devices.SelectMany(d => d.Connections).Select(e => e.UpdateValue()).ToArray());
            }
        }

        /// <summary>
        /// Property to hold the list of battery elements.
        /// </summary>
        public BindableCollection<DeviceElementsViewModel> Devices
        {
            get { return _Devices; }
            set
            {
                // Raises a change notification only when a different collection instance is
                // assigned.
                if (_Devices != value)
                {
                    _Devices = value;
                    NotifyOfPropertyChange(() => Devices);
                }
            }
        }

        /// <summary>
        /// Gets and sets the Cell Modem registration status.
        /// </summary>
        public string AzureRegistrationStatus
        {
            get
            {
                return _AzureRegistrationStatus;
            }

            set
            {
                _AzureRegistrationStatus = value;
                NotifyOfPropertyChange(() => AzureRegistrationStatus);

                // Also raises a change for Devices, so bindings on the collection re-evaluate when
                // the status text changes.
                NotifyOfPropertyChange(() => Devices);
            }
        }

        /// <summary>
        /// Gets and sets the visibility of the cell modem registration field.
        /// </summary>
        public bool AzureRegistrationStatusIsVisible
        {
            get
            {
                return _AzureRegistrationStatusIsVisible;
            }

            set
            {
                _AzureRegistrationStatusIsVisible = value;
                NotifyOfPropertyChange(() => AzureRegistrationStatusIsVisible);
            }
        }

        /// <summary>
        /// Holds the AzureDPS object deserialized by GetDPSInfo; because the field is dynamic, its
        /// Primary and Secondary members are resolved at run time.
        /// </summary>
        private dynamic dps;
    }
}

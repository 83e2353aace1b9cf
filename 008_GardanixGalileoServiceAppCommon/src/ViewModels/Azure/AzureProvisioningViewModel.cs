/*
 * Drives a screen that reads identity values from a USB-connected machine controller and enrolls
 * the machine with one or more Azure Device Provisioning endpoints. The constructor passes paths
 * from app settings to GetDPSInfo and GetJasperConfig, then builds the AzureProvisioning helper
 * from the dps connection strings. RegisterDevice arms _registrationInProgress and, when the
 * machine is connected, starts the TPM request. RegisterProvisionThing runs only while that flag
 * is set: it checks for an existing device twin, clears active enrollments and enrolls against the
 * endpoints that SelectedEnvironment picks. Controller reads and writes report through callbacks,
 * so values such as SerialNumber arrive after the calling method has returned.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.Library.Reporting.MachineReports;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Properties;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using JasperATT = Gardanix.Galileo.Azure.Library.JasperATT;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        private IApplicationResourcesManager _resources;
        private IReportRepository _reportRepository;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private IConfigTranslator _configTranslator;
        private TestResultsReport _currentTestResults;
        private MachineConfig _config;
        private FirmwareProgrammer _firmwareProgrammer;

        /// <summary>
        /// Created once in the constructor. Its Status is the source of the ProvisioningStatus
        /// text, and ReadProvisioningStatus sets it to Success.
        /// </summary>
        private AzureProvisioning azure;
        private const uint _boardIdParam = 118;
        /// <summary>
        /// Parameter number read by GetBoardParameters. ReadSerialParam decodes the reply as ASCII.
        /// </summary>
        private const uint _serialParam = 2;
        private const uint _modelParam = 1;
        private const uint _tpmRegisterStatus = 149;
        private const uint _bailMeterParam = 105;
        private const uint _propelMeterParam = 60;
        private const uint _vacuumMeterParam = 62;
        private const uint _machineMeterParam = 66;
        private const uint _ecWaterMeterParam = 63;
        private const uint _detergentMeterParam = 64;
        private const uint _quietModeMeterParam = 65;
        private const uint _sweepMeterParam = 68;
        private const uint _vacWandMeterParam = 59;
        private const uint _rSideSweepMeterParam = 101;
        private const uint _lSideSweepMeterParam = 119;
        private const uint _shakerMeterParam = 125;
        private const uint _scrubMeterParam = 61;
        private const uint _sideScrubMeterParam = 241;
        private const uint _engineMeterParam = 242;
        private const uint _esMeterParam = 243;
        private const uint _faSTFoamMeter = 244;
        /// <summary>
        /// Compared with the first byte of the status reply in ReadProvisioningStatus. Any other
        /// value leaves azure.Status unchanged.
        /// </summary>
        private const uint _tpmRegisterSuccess = 1;
        private const int _rebootCheckInterval = 1000;
        private const int _rebootTimeout = 80;
        private const int _tpmRetryInterval = 3000;
        private const int _maxTpmRetries = 40;
        private const int _displayTime = 4000;
        /// <summary>
        /// RegisterDevice sets this in both its connected and disconnected branches.
        /// RegisterProvisionThing returns at once while it is false.
        /// </summary>
        private bool _registrationInProgress = false;

        private string _mountPath;
        private string prodpath;
        private string jasperkeypath;
        /// <summary>
        /// These are dynamic, so their members are bound at run time. The constructor reads
        /// dps.Primary.ConnectionString and dps.Primary.IotHubConnectionString, so dps must hold
        /// those members by then or the binding throws.
        /// </summary>
        private dynamic device_info;
        private dynamic dps;
        private dynamic jasperinfo;

        private string _RegistrationIDResponse;
        private string _EndorsementKeyResponse;
        private string _ICCIDResponse;
        private string _IMEIResponse;
        private string _BoardID;
        private string _DeviceID;
        /// <summary>
        /// Holds byte 0 of the most recent provisioning-status reply.
        /// </summary>
        private byte _isCompleted;
        private JasperATT.JasperRESTAPI jasper;
        private JasperATT.JasperGETDeviceDetails registerDevice;
        /// <summary>
        /// KeyValuePair keys compare by both of their strings, so two equal pairs map to the same
        /// entry.
        /// </summary>
        private Dictionary<KeyValuePair<string, string>, string> MeterValues;
        private StatusUpdateValues _statusUpdateValues;
        private FailureReasonsFixes _failureReasonsFixes;

        private string _StatusUpdateMessage = string.Empty;
        private bool _ProvisioningCompleteIsVisible = false;
        private bool _SimIsNotActiveIsVisible = false;
        private bool _ProvisioningInCompleteIsVisible = false;
        private bool _ProvisionCancelledIsVisible = false;
        private bool _ProvisioningIMEIMisMatchIsVisible = false;
        private bool _EnrollmentWaitContentIsVisible = false;
        private bool _ProvisionCleanUpContentIsVisible = false;
        private string _Model;
        private string _SerialNumber;
        private string _CustomerNumber;
        private string _Region;
        private string _FirmwarePackage;
        private string _ProvisioningStatus;
        private string _AutoUpdate;
        private string _Environment;
        private bool _ProvisionBothEndpoints;
        private EnvironmentType _SelectedEnvironment;
        private MainMenuSidebarViewModel _SidebarView;

        /// <summary>
        /// While true, this hides the default content and the cancel button.
        /// </summary>
        private bool _cleanupInProgress;

        /// <summary>
        /// This is the constructor of the AzureViewModel
        /// </summary>
        public AzureProvisioningViewModel(IReportRepository reportRepository,
            MachineConfig config,
            IApplicationResourcesManager resources,
            USBConnectionManager connectionManager,
            IEventAggregator eventAggregator,
            IApplicationOptionsProvider applicationOptions,
            ITextTranslator translator,
            IDialogService dialogService,
            string machineSerialNumber,
            string machineType,
            IWindowManager windowManager)
        {
            // AppSettings returns null for a missing key. prodpath is used again by RegisterDevice
            // on each attempt.
            prodpath = ConfigurationManager.AppSettings["AzureProdPath"];
            jasperkeypath = ConfigurationManager.AppSettings["JasperConfigPath"];
            _reportRepository = reportRepository;
            _EnrollmentWaitContentIsVisible = false;
            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _config = config;
            // The identity strings start out empty rather than null.
            _BoardID = "";
            _ICCIDResponse = "";
            _IMEIResponse = "";
            _DeviceID = "";
            _CustomerNumber = "";
            AutoUpdate = "true";
            CustomerNumber = "";
            Region = "";
            _isCompleted = 0;
            // Must run before azure is constructed below, because that constructor call reads dps.
            GetDPSInfo(prodpath);
            GetJasperConfig(jasperkeypath);
            // Board parameters are read only when a report repository is supplied. Without one,
            // Model and SerialNumber are not filled in here.
            if (_reportRepository != null)
            {
                GetBoardParameters();
            }

            _firmwareProgrammer = new FirmwareProgrammer(config, connectionManager, eventAggregator, translator);

            // ReSharper disable once UseObjectOrCollectionInitializer
            azure = new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
            registerDevice = new JasperATT.JasperGETDeviceDetails();

            // Initial status text, taken from the freshly built helper.
            ProvisioningStatus = azure.Status.ToString();
            // IsOnlyforCE drives two things. When it is true, SelectedEnvironment becomes Dev,
            // which enrolls both dev endpoints. When it is false, it becomes Default, which
            // enrolls both production endpoints.
            ProvisionBothEndpoints = applicationOptions.IsOnlyforCE;

            if (applicationOptions.IsOnlyforCE)
            {
                SelectedEnvironment = EnvironmentType.Dev;
            }
            else
            {
                SelectedEnvironment = EnvironmentType.Default;
            }

            _statusUpdateValues = new StatusUpdateValues(_translator);
            _failureReasonsFixes = new FailureReasonsFixes(_translator);
        }

        /// <summary>
        /// For example, when enrollment wait content is showing this is false, whatever the cleanup
        /// state.
        /// </summary>
        public bool DefaultContentIsVisible => !_EnrollmentWaitContentIsVisible && !_cleanupInProgress;

        /// <summary>
        /// Cancel is offered only while waiting for enrollment and not mid-reconnect. The reconnect
        /// state is checked both through the connection manager flag and through the status text.
        /// </summary>
        public bool ProvisionCancelIsVisible => _EnrollmentWaitContentIsVisible && !_connectionManager.WaitingForReconnect 
                                                && StatusUpdateMessage != _statusUpdateValues.WaitingForReconnect && !_cleanupInProgress;

        /// <summary>
        /// With no report repository the grid stays hidden, whatever the content state.
        /// </summary>
        public bool CheckConnectionGridIsVisible => _reportRepository != null ? DefaultContentIsVisible : false;

        public bool CheckConnectionBorderIsVisible => _ProvisioningCompleteIsVisible;

        public void RegisterDevice()
        {
            // Set before the connection check, so a later RegisterProvisionThing still proceeds
            // when registration began while disconnected.
            _registrationInProgress = true;
            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                StatusUpdateMessage = _statusUpdateValues.RetrievingMachineInfo;
                _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(false));
                // GetDPSInfo is run again with the same path on every registration attempt.
                GetDPSInfo(prodpath);

                Request_TPM();
            }
            else
            {
                // When disconnected, the wait view is shown first and the reconnect message is set
                // after it.
                ShowWaitingProvisioning();
                StatusUpdateMessage = _statusUpdateValues.WaitingForReconnect;
            }
        }

        public void CheckConnection()
        {
            // Published synchronously on the calling thread to the aggregator's subscribers.
            _eventAggregator.PublishOnCurrentThread(MainAreaContent.AzureUploadHour);
        }

        public void GetBoardParameters()
        {
            // Falls back to an empty string when no model value is available.
            Model = _connectionManager.MachineConfig.GetModelValueOrDefault() ?? "";
            // The read is asynchronous. SerialNumber changes only when the callback fires, and the
            // callback never fires while disconnected.
            ReadParameters(_serialParam, ReadSerialParam);
        }

        /// <summary>
        /// Reads a parameter from the MCU and passes the response to the callback.
        /// </summary>
        private void ReadParameters(uint parameter, SetResponse Response)
        {
            // When disconnected, the callback is never invoked, so the caller gets no signal at
            // all.
            if (_connectionManager.IsConnected)
            {
                // The size argument is dropped. The callback receives the raw bytes and the read
                // status.
                _connectionManager.ConfigAPI.ReadData(
                    parameter,
                    (bool status, byte size, byte[] bytes) => { Response(bytes, status); });
            }
        }

        /// <summary>
        /// Writes a parameter to the MCU and reports whether the echoed data matches.
        /// </summary>
        private void WriteParameter(uint parameter, int size, byte[] data, SetResponse Response)
        {
            if (_connectionManager.IsConnected)
            {
                // The flag is true only when the echoed bytes equal the bytes sent. The callback
                // receives the sent array, not the echo.
                _connectionManager.ConfigAPI.WriteData(parameter, size, data, rval => { Response(data, rval.ElementsEqual(data)); });
            }
        }

        /// <summary>
        /// This converts the bytes ascii text to serial number
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="status"></param>
        private void ReadSerialParam(byte[] bytes, bool status)
        {
            // The status is ignored and every byte of the reply is decoded, so any trailing bytes
            // become part of the serial string.
            SerialNumber = bytes.GetAsciiString(0, bytes.Length);

        }

        /// <summary>
        /// This reads the status on whether it is completed and shows the success message when it is
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="status"></param>
        private void ReadProvisioningStatus(byte[] bytes, bool status)
        {
            // Requires at least one byte in the reply. Only byte 0 is inspected.
            _isCompleted = bytes[0];
            // For example, byte 1 sets Success and shows the success view, while byte 0 does
            // nothing here and reports no failure.
            if (_isCompleted == _tpmRegisterSuccess)
            {
                azure.Status = AzureProvisioningStatus.Success;
                DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Device Registration is Success");

                ShowSuccessProvisioning();
            }
        }

        /// <summary>
        /// This ignores the response of a parameter write
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="status"></param>
        private void ReadSuccess(byte[] bytes, bool status)
        {
        }

        /// <summary>
        /// This check in the environment type given to it.
        /// 
        /// => It will check if an device with the IMEI number in case it is the production environment and if it exists then it will return true. 
        /// => All the other environments will return false.
        /// </summary>
        /// <param name="etype">Type of environment for which we want to check</param>
        /// <returns>true if environment is present</returns>
        private async Task<bool> CheckDeviceTwinExists(EnvironmentType etype)
        {
            // Only the Default choice is checked. Every other environment, including
            // Primary and Secondary picked on their own, reports no existing twin.
            if (etype != EnvironmentType.Default)
            {
                return false;
            }

            // Default means both single-enrollment hubs. The first hub whose twin reports a
            // non-empty Telemetry IMEI ends the search with true.
            EnvironmentType[] endpoints = {  EnvironmentType.Primary, EnvironmentType.Secondary };
            // Check primary and secondary single enrollment hubs for device twin
            foreach (EnvironmentType env in endpoints)
            {
                // The hubs are queried one at a time. Secondary is asked only when Primary returns
                // a null or empty IMEI.
                string deviceImei = await GetHub(env).GetParameterFromTwin("Telemetry", "IMEI");
                if (!string.IsNullOrEmpty(deviceImei))
                {
                    return true;
                }
            }
            // Logged only on the path where neither hub reported an IMEI.
            DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Device twin doesn't exist for environment " + etype.ToString());
            return false;
        }

        /// <summary>
        /// This is the main part of the method where the flow of provisioning occurs
        /// </summary>
        private async void RegisterProvisionThing()
        {
            // Because the method is async void, callers cannot await it. Exceptions raised after
            // an await surface on the synchronization context rather than to the caller.
            if (!_registrationInProgress)
            {
                return;
            }

            // Stays false when a report repository is present, so the twin check and meter
            // gathering are skipped in that mode.
            bool registrationHubExists = false;
            if (_reportRepository == null)
            {
                registrationHubExists = await CheckDeviceTwinExists(SelectedEnvironment);
            }
            if (registrationHubExists)
            {
                // Meter values are gathered before RemoveAllActiveEnrollments runs.
                GatherMeterValues();
            }

            StatusUpdateMessage = _statusUpdateValues.Enrolling;
            // Existing enrollments are removed before any new enrollment is made.
            await RemoveAllActiveEnrollments();

            // MachineConfig is checked after the awaits above. If it is null by then, enrollment
            // is skipped and only the log entry is written.
            if (_connectionManager.MachineConfig != null)
            {
                switch (SelectedEnvironment)
                {
                    case EnvironmentType.Primary:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Primary Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.Primary);
                        break;
                    case EnvironmentType.Secondary:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Secondary Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.Secondary);
                        break;
                    case EnvironmentType.Staging:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Staging Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.Staging);
                        break;
                    // Dev, the constructor's choice when IsOnlyforCE is true,
                    // enrolls against both manufacturing endpoints.
                    case EnvironmentType.Dev:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Dev Primary and Secondary Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.DevPrimary);
                        DPSEnrollment(EnvironmentType.DevSecondary);
                        break;
                    case EnvironmentType.DevPrimary:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Dev Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.DevPrimary);
                        break;
                    case EnvironmentType.DevSecondary:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Dev Secondary Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.DevSecondary);
                        break;
                    // The default branch covers EnvironmentType.Default, the constructor's
                    // choice when IsOnlyforCE is false. It enrolls against both production
                    // endpoints.
                    default:
                        DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Primary and Secondary Endpoint is selected.");
                        DPSEnrollment(EnvironmentType.Primary);
                        DPSEnrollment(EnvironmentType.Secondary);
                        break;
                }

                // The ID scope is written only when azure.Status reads Success after the
                // enrollment calls.
                if (azure.Status == AzureProvisioningStatus.Success)
                {
                    writeIDScopeToDrive();
                }
            }
            else
            {
                DebugMessage.Log(DebugMessageType.ConsoleAndFile, "Machine is not connected.");
            }
            // Runs on both branches, so the status text is refreshed even when the machine is not
            // connected.
            ProvisioningStatus = azure.Status.ToString();
        }
    }
}

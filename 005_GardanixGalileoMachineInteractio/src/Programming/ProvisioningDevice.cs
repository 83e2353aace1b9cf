/*
 * Drives the provisioning of a connected machine board. Provision reloads the DPS settings and
 * hands off to InitiatingProvision, which runs the TPM step (Request_TPM), the cloud enrollment
 * (HandleEnrollment), status polling (RegisteringDevice) and the SIM record update
 * (UpdateDeviceJasper). Request_TPM has the board generate an enrollment file on its mass storage
 * and reads IDs from it into fields that every later step reads. HandleEnrollment replaces any
 * existing enrollment and hub registration on both the primary and secondary Azure services, can
 * save hour-meter values from the newer device twin, and writes IrisConfig.json back to the drive.
 * RegisteringDevice polls a board parameter until it reports completion, then restores the saved
 * meters. StopRetryingToCheckStatus cancels a run through the shared _registrationComplete and
 * _continueRetrying flags and removes both registrations on a separate thread.
 */
using System;
using System.Collections.Generic;
using Gardanix.Galileo.Library.MachineConfiguration;
using System.Threading.Tasks;
using System.Threading;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Debugging;
using System.IO;
using Newtonsoft.Json;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.Azure.Library.JasperATT;
using System.Linq;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Reporting.MachineReports;
using System.Configuration;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
	/// <summary>
	/// One instance carries a provisioning run; its fields hold the IDs read from the board and the
	/// Azure objects that later steps and the cancel path reuse, so a new run overwrites the
	/// previous run's values.
	/// </summary>
	public class ProvisioningDevice
	{
		MachineConfig _config;
		USBConnectionManager _connectionManager;
		IEnumerable<MachineBarcodeParameter> _barcodeParameters;
		IEventAggregator _eventAggregator;
		IReportRepository _reportRepository;
		JasperRESTAPI jasper;
		IDialogService _dialogService;
		IConfigTranslator _configTranslator;
		TelemetryLoggingRepository _telemetrylogRepository;
		TestResultsReport _currentTestResults;
		ConfigurationProgrammer _configurationProgrammer;
		ModuleRebooter _moduleRebooter;
		/// <summary>
		/// Board node and storage slot passed to the mount and unmount calls, with the node also
		/// used for each mass-storage reboot, so the enrollment file and IrisConfig.json go through
		/// the same storage.
		/// </summary>
		byte targetNode = 0x01;
		int storageLocation = 1;
		ITextTranslator _translator;
		FirmwareProgrammer _firmwareProgrammer;
        JasperGETDeviceDetails registerDevice;
        AzureProvisioning primaryAzure;
        AzureProvisioning secondaryAzure;

        /// <summary>
        /// Holds a drive root as given by DriveInfo, e.g. E:\ with its trailing backslash;
        /// IrisConfig.json paths are built by plain concatenation, so that trailing separator is
        /// needed.
        /// </summary>
        string _mountPath;
        string _ModelNumber;
        string _FirmwarePackage;

        /// <summary>
        /// Configuration parameter IDs read and written through the connection's ConfigAPI;
        /// WriteMeterValue chooses a meter ID by meter name, e.g. "SweepMeter" writes parameter 68.
        /// </summary>
        const uint _boardIdParam = 118;
        const uint _serialParam = 2;
        const uint _modelParam = 1;
        /// <summary>
        /// Cleared to zero before enrollment and then polled during registration; a first byte of 1
        /// in its reply marks registration as done.
        /// </summary>
        const uint _tpmRegisterStatus = 149;
        const uint _bailMeterParam = 105;
        const uint _propelMeterParam = 60;
        const uint _vacuumMeterParam = 62;
        const uint _machineMeterParam = 66;
        const uint _ecWaterMeterParam = 63;
        const uint _detergentMeterParam = 64;
        const uint _quietModeMeterParam = 65;
        const uint _sweepMeterParam = 68;
        const uint _vacWandMeterParam = 59;
        const uint _rSideSweepMeterParam = 101;
        const uint _lSideSweepMeterParam = 119;
        const uint _shakerMeterParam = 125;
        const uint _scrubMeterParam = 61;
        const uint _sideScrubMeterParam = 241;
        const uint _engineMeterParam = 242;
        const uint _esMeterParam = 243;
        const uint _faSTFoamMeter = 244;

        /// <summary>
        /// Declared dynamic, so member names such as EndorsementKey or Primary.ConnectionString
        /// bind at run time and an absent member throws only when reached; dps stays null if the
        /// DPS settings file could not be loaded.
        /// </summary>
        dynamic device_info;
        dynamic dps;
        JasperCredential jasperinfo;
        /// <summary>
        /// Written by ReadProvisioningStatus from the board's reply and read by the polling loop
        /// after a short delay; it keeps its last value between reads.
        /// </summary>
        byte _isCompleted;

        string _RegistrationIDResponse;
        string _EndorsementKeyResponse;
        string _ICCIDResponse;
        string _IMEIResponse;
        string _BoardID;
        string _DeviceID;
        string _SerialNumber;
        string _Model;
        string _DeviceType;
        string _AutoUpdate;
        string prodpath;
        string jasperkeypath;
        int _location;
        /// <summary>
        /// _continueRetrying keeps the polling loop alive; _registrationComplete is true while a
        /// run may proceed and is cleared both on cancellation and once polling sees success, which
        /// is why the steps test it before each remote call.
        /// </summary>
        bool _continueRetrying;
        bool _registrationComplete;

        /// <summary>
        /// Hour-meter values keyed by (twin section, meter name); only the meter name in Key.Value
        /// is used when writing back, and null means there is nothing to restore.
        /// </summary>
        Dictionary<KeyValuePair<string, string>, string> MeterValues;

        /// <summary>
        /// Reads the AzureProdPath and JasperConfigPath app settings, builds the helper
        /// programmers, loads both JSON settings files and starts a read of the model parameter, so
        /// a connected board is expected when the object is created.
        /// </summary>
        public ProvisioningDevice(int locationid,
			IReportRepository reportRepository,
			MachineConfig config,
			IApplicationSession session,
			USBConnectionManager connectionManager,
			IEnumerable<MachineBarcodeParameter> barcodeParameters,
			IEventAggregator eventAggregator,
			IDialogService dialogService,
			ITextTranslator translator,
			TelemetryLoggingRepository telemetrylogRepository)
		{
            // AppSettings gives null for a missing key, which the two loaders treat as nothing to
            // load, leaving dps or jasperinfo null.
            prodpath = ConfigurationManager.AppSettings["AzureProdPath"];
            jasperkeypath = ConfigurationManager.AppSettings["JasperConfigPath"];
            _config = config;
			_connectionManager = connectionManager;
			_barcodeParameters = barcodeParameters;
			_eventAggregator = eventAggregator;
			_dialogService = dialogService;
			_configurationProgrammer = new ConfigurationProgrammer(config, connectionManager, barcodeParameters, _eventAggregator);
			_moduleRebooter = new ModuleRebooter(config, connectionManager, eventAggregator, dialogService, translator);
			_translator = translator;
			_firmwareProgrammer = new FirmwareProgrammer(config, connectionManager, eventAggregator, translator);

			// _DeviceID is later copied from this barcode serial, so the scanned serial becomes
			// the device ID used in Azure, Jasper and IrisConfig.json.
			_SerialNumber = session.BarcodeSerialNumber;
			_FirmwarePackage = "0.0.0.0";
			_EndorsementKeyResponse = "";
			_ICCIDResponse = "";
            _IMEIResponse = "";
            _BoardID = "";
            _DeviceID = "";
            _DeviceType = "Hercules";
            _AutoUpdate = "false";
			_ModelNumber = "";
			_reportRepository = reportRepository;
            _Model = session.MachineModel;
			_location = locationid;
			_telemetrylogRepository = telemetrylogRepository;
            registerDevice = new JasperGETDeviceDetails();
            GetDPSInfo(prodpath);
            GetJasperConfig(jasperkeypath);
            GetBoardParameters();

        }

        /// <summary>
        /// The wrapper publishes the Complete step as Completed or Error before calling the
        /// caller's callback, so every path that ends through complete also raises that final
        /// event. DPS settings are reloaded here so a changed settings file is picked up without
        /// recreating the object.
        /// </summary>
        public void Provision(string pluggedInModel, string newSerialNumber, Action<bool> complete)
        {
            Action<bool> result = (bool success) =>
            {
                PublishProgress(ProgrammingStep.Complete, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
                complete(success);
            };
            DebugMessage.Log(DebugMessageType.Application, "Parse DPS Information.");
            GetDPSInfo(prodpath);
            InitiatingProvision(newSerialNumber, result);
        }

        /// <summary>
        /// Resets both flags so a cancelled earlier run does not block this one, then blocks on
        /// Request_TPM's result. A cancel during the TPM step ends the run with false; otherwise
        /// enrollment runs, and registration polling follows whatever HandleEnrollment did, since
        /// that method returns nothing and reports only through progress events.
        /// </summary>
        private async void InitiatingProvision(string newSerialNumber, Action<bool> complete)
        {
            DebugMessage.Log(DebugMessageType.Application, "Initiating Provision");
            PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Started);
            _registrationComplete = true;
            _continueRetrying = true;
            bool tpmRequested = Request_TPM().Result;
            if (!_registrationComplete)
            {
                complete(false);
                return;
            }
            if (tpmRequested)
            {
                HandleEnrollment();
                // On a true result the SIM record is updated next and its outcome becomes the
                // run's result; a false result is reported as a registration error.
                RegisteringDevice((bool success) =>
                {
                    if (success)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Update the ICCID to: " + _ICCIDResponse);
                        UpdateDeviceJasper(complete);
                    }
                    else
                    {
                        PublishProgress(ProgrammingStep.RegisterationSuccess, ProgrammingProgress.Error);
                        complete(false);
                    }
                });

            }
            else
            {
                PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Error);
                complete(false);
            }
        }

        /// <summary>
        /// Has the board generate its enrollment data, sets the board clock to UTC, then mounts the
        /// mass storage and looks for enrollment.json in each drive root. A found file fills the
        /// registration ID, endorsement key, board ID, IMEI, ICCID and package version and returns
        /// true; no connection, no file, or any exception returns false with a ReceivedTPM error.
        /// The method contains no await, so it runs to completion synchronously.
        /// </summary>
        private async Task<bool> Request_TPM()
        {
            try
            {
                PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Started);
                var fileSystemUtility = new FileSystemUtility();
                var param = new double[] { };
                MachineController cm = new MachineController(_connectionManager, _config, _eventAggregator); 
                bool isMounted = false;
                if (_connectionManager.IsConnected &&     
                _connectionManager.MachineConfig != null)
                {
                    // Storage is unmounted before the Generate Enrollment command and mounted
                    // again only after the fixed 2-second wait and the clock steps.
                    _connectionManager.FirmwareAPI.UnmountMassStorage(targetNode, storageLocation);
                    var SKSdeviceConfig = _config.Devices.FirstOrDefault(d => d.Name == "Secure Key Storage");
                    cm.ExecuteCommand("Secure Key Storage", "Generate Enrollment", param);
                    Thread.Sleep(2000);
                    // A cancel issued during the wait stops here, before the clock and mount
                    // steps.
                    if (!_registrationComplete) return false;

                    //Update clock on board
                    SetClockInUTCOnTheBoard();                   
                    //Confirm that clock was set properly on board
                    ReadClockInUTCOnTheBoard();                  
                    //Read Enrollment File
                    var driveLetters = _firmwareProgrammer.MountMassStorage(targetNode, storageLocation);
                    // Each drive returned by the mount is scanned; the match is an exact,
                    // case-sensitive string compare of the full path, e.g. E:\enrollment.json, and
                    // break leaves only the inner file loop.
                    foreach (DriveInfo d in driveLetters)
                    {
                        string[] files = Directory.GetFiles(d.ToString());
                        _mountPath = d.ToString();
                        foreach (string file in files)
                        {
                            if (file == d.ToString() + "enrollment.json")
                            {
                                string fileContents = File.ReadAllText(file);
                                // Deserialised as DeviceJsonParameter but stored in the dynamic
                                // field, so the property reads below bind at run time.
                                device_info = JsonConvert.DeserializeObject<DeviceJsonParameter>(fileContents);
                                _EndorsementKeyResponse = device_info.EndorsementKey;
                                _RegistrationIDResponse = device_info.RegistrationID;
                                _BoardID = device_info.BoardID;
                                _IMEIResponse = device_info.IMEI;
                                _ICCIDResponse = device_info.ICCID;
                                _FirmwarePackage = device_info.PackageVersion;
                                // The device ID is taken from the barcode serial, not from the
                                // file.
                                _DeviceID = _SerialNumber;
                                DebugMessage.Log(DebugMessageType.Application, "Endorsement Key:" + _EndorsementKeyResponse);
                                DebugMessage.Log(DebugMessageType.Application, "RegistrationID:" + _RegistrationIDResponse);
                                DebugMessage.Log(DebugMessageType.Application, "ICCID:" + _ICCIDResponse);
                                DebugMessage.Log(DebugMessageType.Application, "IMEI:" + _IMEIResponse);
                                DebugMessage.Log(DebugMessageType.Application, "BoardID:" + _BoardID);
                                DebugMessage.Log(DebugMessageType.Application, "FirmwarePackage:" + _FirmwarePackage);
                                isMounted = true;
                                PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Completed);
                                break;
                            }
                        }
                    }

                }

                if (!isMounted)
                {
                    PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Error);
                    DebugMessage.Log(DebugMessageType.Application, "Mounting is not success");
                }
                return isMounted;
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.Application, "Request TPM:" + e.Message);
                PublishProgress(ProgrammingStep.ReceivedTPM, ProgrammingProgress.Error);
                return false;
            }
          
        }

        /// <summary>
        /// Chooses Jasper credentials by casting _location to JasperLocation; any value outside the
        /// four named cases, including undefined numbers, falls to the Minneapolis credentials. It
        /// must run after Request_TPM because the client is built with the current _DeviceID and
        /// _ICCIDResponse.
        /// </summary>
        private void GetAPIKeyLocation()
        {
            switch((JasperLocation)_location)
            {
                case JasperLocation.Holland:
                    jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.Holland.Username, jasperinfo.Holland.Key, _DeviceID, _ICCIDResponse);
                    break;
                case JasperLocation.Netherlands:
                    jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.Netherlands.Username, jasperinfo.Netherlands.Key, _DeviceID, _ICCIDResponse);
                    break;
                case JasperLocation.China:
                    jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.China.Username, jasperinfo.China.Key, _DeviceID, _ICCIDResponse);
                    break;
                case JasperLocation.Brazil:
                    jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.Brazil.Username, jasperinfo.Brazil.Key, _DeviceID, _ICCIDResponse);
                    break;
                default:
                    jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.Minneapolis.Username, jasperinfo.Minneapolis.Key, _DeviceID, _ICCIDResponse);
                    break;
            }

        }

        /// <summary>
        /// Builds the Jasper client, records a warning if the SIM was linked to another serial,
        /// then sets the device ID on the SIM. SetDeviceID's result decides success; an exception
        /// reports false without a RegisterationSuccess event, leaving the Complete error from
        /// Provision's wrapper as the signal.
        /// </summary>
        private async void UpdateDeviceJasper(Action<bool> complete)
        {
            try
            {
                bool success = false;
                GetAPIKeyLocation();
                string otherBoard = await jasper.WasSimLinkedToAnotherBoard(_SerialNumber);
                // A non-empty serial means another board held this SIM; the reassociation is
                // stored as a Warning test result and does not stop the update.
                if (!string.IsNullOrEmpty(otherBoard))
                {
                    string testname = "SIM Card Reassociation";
                    string logmessage = "SIM Card # was associated with Serial Number " + otherBoard + " but is now associated with Serial Number " + _SerialNumber;
                    TestStatus teststatus = TestStatus.Warning;
                    string condition = "N/A";
                    string devicename = "N/A";
                    string elementname = "N/A";
                    string result = "N/A";
                    TestResult tr = new TestResult
                    {
                        TestName = testname,
                        LogMessage = logmessage,
                        Status = teststatus,
                        Condition = condition,
                        DeviceName = devicename,
                        ElementName = elementname,
                        Result = result,
                    };
                    _telemetrylogRepository.InsertProvisioningStatus(tr);
                    DebugMessage.Log(DebugMessageType.Application, logmessage);
                }
                // The ICCID read from enrollment.json identifies the SIM whose device ID is set.
                bool noProblem = await jasper.SetDeviceID(_ICCIDResponse);

                if (noProblem)
                {
                    success = true;
                    PublishProgress(ProgrammingStep.RegisterationSuccess, ProgrammingProgress.Completed);
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Application, "Jasper - SetDeviceID() failed with: " + jasper.Code);
                    success = false;
                    PublishProgress(ProgrammingStep.RegisterationSuccess, ProgrammingProgress.Error);
                }
                complete(success);
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.Application, "Fail To Update Jasper Device ID:" + e.Message);
                complete(false);
            }
        }

        /// <summary>
        /// Reads every dashboard element of the Clock device and logs them as one string to show
        /// the clock just set; the values are only logged, never compared. A config without a Clock
        /// device gives a null device and the loop throws, which Request_TPM catches as a TPM
        /// failure.
        /// </summary>
        private void ReadClockInUTCOnTheBoard()
        {
            var deviceName = "Clock";
            List<string> dateTestResult = new List<string>();
            if (_connectionManager.IsConnected &&     
                _connectionManager.MachineConfig != null)
            {
                var controller = new MachineController(_connectionManager, _config, _eventAggregator);

                Device device;
                device = _config.Devices.FirstOrDefault(d => d.Name == deviceName);
               
                var TestResult = "";
                foreach (var element in device.Dashboard.Elements)
                {
                    controller.StartPolling(deviceName);
                    // Each read blocks on Result; Hour gets a trailing colon, Day a leading space
                    // and a slash, Month a slash, and other elements are appended as read.
                    var value = controller.ReadValueAsync(deviceName, element.Name).Result;
                    if (element.Name == "Hour")
                    {
                        dateTestResult.Add(value.ToString() + ":");
                    }
                    else if (element.Name == "Minute")
                    {
                        dateTestResult.Add(value.ToString());
                    }
                    else if (element.Name == "Day")
                    {
                        dateTestResult.Add(" " + value.ToString() + "/");
                    }
                    else if (element.Name == "Month")
                    {
                        dateTestResult.Add(value.ToString() + "/");
                    }
                    else
                    {
                        dateTestResult.Add(value.ToString());
                    }
                }

                // Swaps the first two entries: when elements come as Minute then Hour, values 5
                // and 14 give "5" and "14:", which become "14:5" after the swap.
                string temp = "";
                temp = dateTestResult[0];
                dateTestResult[0] = dateTestResult[1];
                dateTestResult[1] = temp;
                foreach (var item in dateTestResult)
                {
                    TestResult = TestResult + item;
                }
                DebugMessage.Log(DebugMessageType.Application, "DateTime:" + TestResult);
            }

        }

        /// <summary>
        /// Clears the TPM status parameter, then on both services deletes any existing DPS
        /// enrollment and IoT hub registration for the device, provisions again, and writes
        /// IrisConfig.json only when both provisionings succeed. A lookup result other than Found
        /// or NotFound aborts with an Enrollment error, while failed deletions are only logged.
        /// Each remote call blocks with GetAwaiter().GetResult(), and _registrationComplete is
        /// checked between calls so a cancel stops before the next one.
        /// </summary>
        private void HandleEnrollment()
        {
            if (!_registrationComplete) 	return;

            try
            {
                PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Started);

                if (_connectionManager.MachineConfig != null)
                {
                    DebugMessage.Log(DebugMessageType.Application, "Clearing Device TPM flag");
                    // Writes a zero value so the later poll, which waits for a first byte of 1,
                    // does not see a value left by an earlier run.
                    byte[] data = new byte[4];
                    data.Set(0, 0);
                    WriteParameter(_tpmRegisterStatus, 1, data, ReadSuccess);

                    // Each AzureProvisioning object keeps the outcome of its last call in Status,
                    // which the branches below read after every operation.
                    primaryAzure = new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                    primaryAzure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();

                    secondaryAzure = new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                    secondaryAzure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();
                    
                    // Meters are gathered only when the connection asks for a transfer and at
                    // least one service already knows the device. Status is saved and restored
                    // around GatherMeterValues so the twin reads it makes do not replace the
                    // existence-check results the following branches depend on.
                    if (_connectionManager.TransferHoursMeters)
                    {
                        if (primaryAzure.Status == AzureProvisioningStatus.Found || secondaryAzure.Status == AzureProvisioningStatus.Found)
                        {
                            AzureProvisioningStatus primaryAzureStatus = primaryAzure.Status;
                            AzureProvisioningStatus secondaryAzureStatus = secondaryAzure.Status;
                            GatherMeterValues();
                            primaryAzure.Status = primaryAzureStatus;
                            secondaryAzure.Status = secondaryAzureStatus;
                        }
                    }

                    if (!_registrationComplete) return;

                    // Found deletes the old enrollment and continues even if deletion fails;
                    // NotFound has nothing to delete; any other status counts as a lookup failure
                    // and ends the step.
                    if (primaryAzure.Status == AzureProvisioningStatus.Found)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Start Updating Device to Azure Primary");
                        DebugMessage.Log(DebugMessageType.Application, "Enrollment is already found. Delete Enrollment in Azure Primary");
                        primaryAzure.DeleteIndividualEnrollment().GetAwaiter().GetResult();
                        if (primaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        }
                    }
                    else if (primaryAzure.Status != AzureProvisioningStatus.NotFound)
                    {
                        DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                        return;
                    }
                    if (!_registrationComplete) return;

                    if (secondaryAzure.Status == AzureProvisioningStatus.Found)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Start Updating Device to Azure Secondary");
                        DebugMessage.Log(DebugMessageType.Application, "Enrollment is already found. Delete Enrollment in Azure Secondary");
                        secondaryAzure.DeleteIndividualEnrollment().GetAwaiter().GetResult();
                        if (secondaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                        }
                    }
                    else if (secondaryAzure.Status != AzureProvisioningStatus.NotFound)
                    {
                        DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                        return;
                    }
                    if (!_registrationComplete) return;

                    // Same pattern for the IoT hub registration, found by a separate lookup, since
                    // the DPS enrollment and the hub device are removed independently.
                    primaryAzure.GetIndividualIoTEnrollment().GetAwaiter().GetResult();
                    if (primaryAzure.Status == AzureProvisioningStatus.Found)
                    {
                        //Update IoTHub
                        DebugMessage.Log(DebugMessageType.Application, "Removing IoTHub");
                        primaryAzure.DeleteIndividualIoTEnrollment().GetAwaiter().GetResult();
                        if (primaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        }
                    }
                    else if (primaryAzure.Status != AzureProvisioningStatus.NotFound)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Primary Azure IoT Removal Error: " + primaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                        return;
                    }
                    if (!_registrationComplete) return;

                    secondaryAzure.GetIndividualIoTEnrollment().GetAwaiter().GetResult();
                    if (secondaryAzure.Status == AzureProvisioningStatus.Found)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Removing IoTHub");
                        secondaryAzure.DeleteIndividualIoTEnrollment().GetAwaiter().GetResult();
                        if (secondaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                        }
                    }
                    else if (secondaryAzure.Status != AzureProvisioningStatus.NotFound)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Secondary Azure IoT Removal Error: " + secondaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                        return;
                    }

                    if (!_registrationComplete) return;
                    // Both services are provisioned even if the first fails; success needs both to
                    // report Success.
                    primaryAzure.StartProvisioning().GetAwaiter().GetResult();
                    if (!_registrationComplete) return;
                    secondaryAzure.StartProvisioning().GetAwaiter().GetResult();

                    if (!_registrationComplete) return;

                    if (primaryAzure.Status == AzureProvisioningStatus.Success && secondaryAzure.Status == AzureProvisioningStatus.Success)
                    {
                        //Create Iris config file
                        WriteIrisConfigToDrive();
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Completed);
                    }
                    else
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Primary Azure Provisioning Error: " + primaryAzure.EnrollmentErrorMessage);
                        DebugMessage.Log(DebugMessageType.Application, "Secondary Azure Provisioning Error: " + secondaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                    }
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Application, "Machine is not connected.");
                    PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                }
            }
            catch (Exception ex)
            {
                PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                // primaryAzure can still be null here if the exception came before it was created,
                // so it is read through a null-conditional access in these log lines.
                DebugMessage.Log(DebugMessageType.Application, "StartEnrollmentError:" + primaryAzure?.EnrollmentErrorMessage);
                DebugMessage.Log(DebugMessageType.Application, "EnrollmentError:" + primaryAzure?.EnrollmentErrorMessage);
                DebugMessage.Log(DebugMessageType.Application, "HandleEnrollment error:" + ex.Message);
            }
        }

        private bool StartEnrollment()
        {
            try
            {
                PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Started);

                if (_connectionManager.MachineConfig != null)
                {
                    DebugMessage.Log(DebugMessageType.Application, "Clearing Device TPM flag");
                    byte[] data = new byte[4];
                    data.Set(0, 0);
                    WriteParameter(_tpmRegisterStatus, 1, data, ReadSuccess);

                    primaryAzure = new AzureProvisioning(_RegistrationIDResponse,_EndorsementKeyResponse,_DeviceID,dps.Primary.ConnectionString,dps.Primary.IotHubConnectionString);
                    primaryAzure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();
                    if (primaryAzure.Status == AzureProvisioningStatus.NotFound)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Start Registering Device to Azure Primary");
                        primaryAzure.StartProvisioning().GetAwaiter().GetResult();
                        if (primaryAzure.Status == AzureProvisioningStatus.Success 
                        )
                        {
                             return true;
                        }
                        else
                        {
                            DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                            PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                            return false;
                        }
                    }
                    else if (primaryAzure.Status == AzureProvisioningStatus.Found)
                    {
                        DebugMessage.Log(DebugMessageType.Application, "Start Updating Device to Azure Primary");
                        DebugMessage.Log(DebugMessageType.Application, "Enrollment is already found. Delete Enrollment in Azure Primary");
                        primaryAzure.DeleteIndividualEnrollment().GetAwaiter().GetResult();
                        if (primaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        }

                        DebugMessage.Log(DebugMessageType.Application, "DPS removed. Removing IoTHub");
                        primaryAzure.DeleteIndividualIoTEnrollment().GetAwaiter().GetResult();
                        if (primaryAzure.Status != AzureProvisioningStatus.Success)
                        {
                            DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        }
                        primaryAzure.StartProvisioning().GetAwaiter().GetResult();
                        if (primaryAzure.Status == AzureProvisioningStatus.Success)
                        {
                            return true;
                        }
                    }
                    else
                    {
                        DebugMessage.Log(DebugMessageType.Application, primaryAzure.EnrollmentErrorMessage);
                        PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                        return false;
                    }
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Application, "Machine is not connected.");
                    PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                    return false;
                }
                return false;
            }
            catch (Exception ex)
            {
                PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                DebugMessage.Log(DebugMessageType.Application, "StartEnrollmentError:" + primaryAzure?.EnrollmentErrorMessage);
                DebugMessage.Log(DebugMessageType.Application, "EnrollmentError:" + primaryAzure?.EnrollmentErrorMessage);
                DebugMessage.Log(DebugMessageType.Application, "StartEnrollment error:" + ex.Message);
                return false;
            }
        }

        private void EnrollmentOnSecondaryDPS()
        {
            secondaryAzure= new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
            secondaryAzure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();
            if (secondaryAzure.Status == AzureProvisioningStatus.NotFound)
            {
                DebugMessage.Log(DebugMessageType.Application, "Start Registering Device to Azure Secondary");
                secondaryAzure.StartProvisioning().GetAwaiter().GetResult();
                if (secondaryAzure.Status == AzureProvisioningStatus.Success)
                {
                    //Write Iris Config file to MCU
                    WriteIrisConfigToDrive();
                    PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Completed);
                }
            }
            else if (secondaryAzure.Status == AzureProvisioningStatus.Found)
            {
                DebugMessage.Log(DebugMessageType.Application, "Enrollment is already found. Delete Enrollment in Azure Secondary");
                secondaryAzure.DeleteIndividualEnrollment().GetAwaiter().GetResult();
                if (secondaryAzure.Status != AzureProvisioningStatus.Success)
                {
                    DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                }
                DebugMessage.Log(DebugMessageType.Application, "DPS removed. Removing IoTHub");
                secondaryAzure.DeleteIndividualIoTEnrollment().GetAwaiter().GetResult();
                if (secondaryAzure.Status != AzureProvisioningStatus.Success)
                {
                    DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                }
                DebugMessage.Log(DebugMessageType.Application, "Start Registering Device to Azure Secondary");
                secondaryAzure.StartProvisioning().GetAwaiter().GetResult();
                if (secondaryAzure.Status == AzureProvisioningStatus.Success)
                {
                    //Write Iris Config file to MCU
                    WriteIrisConfigToDrive();
                    PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Completed);
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
                    PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                }
            }
            else
            {
                PublishProgress(ProgrammingStep.Enrollment, ProgrammingProgress.Error);
                DebugMessage.Log(DebugMessageType.Application, secondaryAzure.EnrollmentErrorMessage);
            }
        }

        /// <summary>
        /// File.Create(...).Close() creates or truncates the file and releases its handle before
        /// WriteAllText reopens it; the path lands in the drive root recorded in _mountPath.
        /// </summary>
        private void WriteIrisConfigToDrive()
        {
            File.Create(_mountPath + "IrisConfig.json").Close();
            File.WriteAllText(_mountPath + "IrisConfig.json", CreateIrisConfigfile());
            _connectionManager.FirmwareAPI.RebootMassStorage(targetNode);
        }

        /// <summary>
        /// Combines the primary and secondary ID scopes, hub endpoints and stage names from the DPS
        /// settings with the device ID and global DPS endpoint into one JSON object, with keys
        /// taken from IrisConfigFile's member names unless that type sets others.
        /// </summary>
        private string CreateIrisConfigfile()
        {
            IrisConfigFile config = new IrisConfigFile();
            config.id_scope_primary = dps.Primary.IDScope;
            config.id_scope_secondary = dps.Secondary.IDScope;
            config.iothub_endpoint_primary = dps.Primary.IotHubEndpoint;
            config.iothub_endpoint_secondary = dps.Secondary.IotHubEndpoint;
            config.stage_name_primary = dps.Primary.Name;
            config.stage_name_secondary = dps.Secondary.Name;
            config.device_id = _DeviceID;
            config.global_dps_endpoint = dps.GlobalEndpoint;

            DebugMessage.Log(DebugMessageType.Application, "ENDPOINT Primary IrisConfigFile:" + config.iothub_endpoint_primary);
            DebugMessage.Log(DebugMessageType.Application, "ENDPOINT Secondary IrisConfigFile:" + config.iothub_endpoint_secondary);
            DebugMessage.Log(DebugMessageType.Application, "IDSCOPE Primary IrisConfigFile:" + config.id_scope_primary);
            DebugMessage.Log(DebugMessageType.Application, "IDSCOPE Secondary IrisConfigFile:" + config.id_scope_secondary);
            DebugMessage.Log(DebugMessageType.Application, "STAGE Name Primary IrisConfigFile:" + config.stage_name_primary);
            DebugMessage.Log(DebugMessageType.Application, "STAGE Name Secondary IrisConfigFile:" + config.stage_name_secondary);

            return JsonConvert.SerializeObject(config);
        }

        private void CheckTheStatus(Action<bool> status)
        {
            SetResponse tpmStatus = ReadProvisioningStatus;
            _connectionManager.WaitForReconnection(() =>
			{
                Task retry = new Task(async () =>
                {
                    await Task.Delay(60000);

                    ReadParameters(_tpmRegisterStatus, tpmStatus);

                    await Task.Delay(500);
                    if (_isCompleted == 1)
                    {
                        primaryAzure.Status = AzureProvisioningStatus.Success;
                        secondaryAzure.Status = AzureProvisioningStatus.Success;
                        DebugMessage.Log(DebugMessageType.Application, "Device Registration is Success");
                        status(true);
                    }
                    else
                    {
                        primaryAzure.Status = AzureProvisioningStatus.Error;
                        secondaryAzure.Status = AzureProvisioningStatus.Error;
                        DebugMessage.Log(DebugMessageType.Application, "Device is Failed to provision.");
                        status(false);
                    }

                });
                retry.Start();
			});
		}


        /// <summary>
        /// The guard makes repeat calls, and calls after polling has seen success, do nothing.
        /// Clearing both flags stops the polling loop and the checks in HandleEnrollment, and
        /// marking both Azure objects Error overrides any earlier success. Cleanup runs on a new
        /// thread so the caller is not held by the Azure deletions.
        /// </summary>
        public void StopRetryingToCheckStatus()
        {
            if (!_registrationComplete) return;

            _registrationComplete = false;
            _continueRetrying = false;
            PublishProgress(ProgrammingStep.ProvisionCleanUp, ProgrammingProgress.Error);
            if (primaryAzure != null)
                primaryAzure.Status = AzureProvisioningStatus.Error;

            if (secondaryAzure != null)
                secondaryAzure.Status = AzureProvisioningStatus.Error;

            DebugMessage.Log(DebugMessageType.Application, "Device Provisioning has been cancelled.");

            Thread cleaner = new Thread(CleanAllRegistration);
            cleaner.Start();
        }

        /// <summary>
        /// Writes an IrisConfig.json with every primary and secondary field null, keeping only the
        /// global endpoint and device ID, and reboots the mass storage; errors there are ignored so
        /// the Azure cleanup still runs. Each service's enrollment and hub registration are then
        /// removed if found, and RegisterationSuccess ends as Error in every case.
        /// </summary>
        private void CleanAllRegistration()
        {
            try
            {
                IrisConfigFile config = new IrisConfigFile();
                config.id_scope_primary = null;
                config.stage_name_primary = null;
                config.iothub_endpoint_primary = null;
                config.id_scope_secondary = null;
                config.iothub_endpoint_secondary = null;
                config.stage_name_secondary = null;
                config.global_dps_endpoint = dps.GlobalEndpoint;
                config.device_id = _DeviceID;
                string irisconfigfile = JsonConvert.SerializeObject(config);
                File.Create(_mountPath + "IrisConfig.json").Close();
                File.WriteAllText(_mountPath + "IrisConfig.json", irisconfigfile);
                DebugMessage.Log(DebugMessageType.Application, "Rebooting Mass Storage ....");
                _connectionManager.FirmwareAPI.RebootMassStorage(targetNode);
            }
            catch { }

            try
            {
                CleanUpRegistration(dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                CleanUpRegistration(dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Application, "CleanAllRegistration error:" + ex.Message);
            }
            PublishProgress(ProgrammingStep.RegisterationSuccess, ProgrammingProgress.Error);
        }

        /// <summary>
        /// Uses a fresh AzureProvisioning rather than the run's objects, whose Status was forced to
        /// Error. Deletion happens only when the existence check reports Found, and the hub
        /// deletion is attempted whatever the DPS deletion returned.
        /// </summary>
        private void CleanUpRegistration(string connectionString, string iotHubConnectionString)
        {
            var cleaningIoTHubDPS = new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, connectionString, iotHubConnectionString);
            cleaningIoTHubDPS.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse).GetAwaiter().GetResult();
            if (cleaningIoTHubDPS.Status == AzureProvisioningStatus.Found)
            {
                cleaningIoTHubDPS.DeleteIndividualEnrollment().GetAwaiter().GetResult();
                    cleaningIoTHubDPS.DeleteIndividualIoTEnrollment().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Waits for the board to reconnect, then starts a background loop that reads the TPM
        /// status parameter every 30 s and checks the reply 400 ms later, so the first check comes
        /// about 30.4 s after reconnection and the third about 91.2 s. A first byte of 1 ends
        /// polling, restores meters after a further 20 s and calls success(true). There is no
        /// attempt limit; the loop also ends when _continueRetrying is cleared, and then returns
        /// without calling the callback.
        /// </summary>
        private void RegisteringDevice(Action<bool> success)
        {
            int numberOfTries = 0;
            if (!_registrationComplete) return;
            DebugMessage.Log(DebugMessageType.Application, "Rebooting Mass Storage ....");
            PublishProgress(ProgrammingStep.ResetMachine4, ProgrammingProgress.Started);
			_connectionManager.WaitForReconnection(() =>
			{
				PublishProgress(ProgrammingStep.ResetMachine4, ProgrammingProgress.Completed);
				PublishProgress(ProgrammingStep.RegisterationSuccess, ProgrammingProgress.Started);

                SetResponse tpmStatus = ReadProvisioningStatus;
                // A Task built from an async lambda completes when the lambda reaches its first
                // await, so taskg does not track the loop; the loop keeps running on its own.
                Task taskg = new Task(async () =>
                {
                    while (_continueRetrying)
                    {
                        await Task.Delay(30000);
                        if (!_continueRetrying) break;
                        ReadParameters(_tpmRegisterStatus, tpmStatus);
                        // The reply arrives through the ConfigAPI callback; this wait gives it
                        // time to update _isCompleted before the check, and a later reply is seen
                        // on the next round.
                        await Task.Delay(400);
                        if (!_continueRetrying) break;
                        if (_isCompleted == 1)
                        {
                            // Both flags are cleared first so a later StopRetryingToCheckStatus
                            // call hits its guard and does not undo a successful registration.
                            _registrationComplete = false;
                            _continueRetrying = false;
                            primaryAzure.Status = AzureProvisioningStatus.Success;
                            secondaryAzure.Status = AzureProvisioningStatus.Success;

                            // Meter values are written 20 s after success is seen; with no
                            // gathered values this writes nothing.
                            await Task.Delay(20000);
                            WriteMeterValues();

                            DebugMessage.Log(DebugMessageType.Application, "Device Registration is Success");
                            success(true);
                            break;
                        }
                        else
                        {
                            DebugMessage.Log(DebugMessageType.Application, "Retry to get status again after attempt #" + (++numberOfTries).ToString());
                        }
                    }
                });
                taskg.Start();
            });
        }

        /// <summary>
        /// Sends the current UTC time as [minute, hour] to Set Time (UTC) and the date as [day,
        /// month, year] to Set Date (UTC); e.g. 14:05 UTC goes out as {5, 14}. Nothing is sent when
        /// the board is not connected.
        /// </summary>
        private void SetClockInUTCOnTheBoard()
        {
            var deviceName = "Clock";
            var dt = new double[2];
            var dt2 = new double[3];
            dt[0] = DateTime.UtcNow.Minute;
            dt[1] = DateTime.UtcNow.Hour;
            dt2[0] = DateTime.UtcNow.Day;
            dt2[1] = DateTime.UtcNow.Month;
            dt2[2] = DateTime.UtcNow.Year;
            if (_connectionManager.IsConnected &&     
                _connectionManager.MachineConfig != null)
            {
                var controller = new MachineController(_connectionManager, _config, _eventAggregator);

                Device device;
                device = _config.Devices.FirstOrDefault(d => d.Name == deviceName);
                controller.ExecuteCommand(deviceName, "Set Time (UTC)", dt);
                controller.ExecuteCommand(deviceName, "Set Date (UTC)", dt2);


            }
        }

        /// <summary>
        /// Starts an asynchronous read of the model parameter and waits 100 ms for ReadModelParam
        /// to store the reply; a reply arriving later still lands in _ModelNumber.
        /// </summary>
        void GetBoardParameters()
        {
            SetResponse Response = ReadModelParam;
            PublishProgress(ProgrammingStep.ReceivedMachineModel, ProgrammingProgress.Started);
            ReadParameters(_modelParam, Response);            
            Thread.Sleep(100);           
            if (Response != null)
            {
                PublishProgress(ProgrammingStep.ReceivedMachineModel, ProgrammingProgress.Completed);
            }
            else
            {
                PublishProgress(ProgrammingStep.ReceivedMachineModel, ProgrammingProgress.Error);
            }
        }

        /// <summary>
        /// Decodes the whole reply as ASCII text, whatever its length.
        /// </summary>
        void ReadModelParam(byte[] bytes, bool status)
        {
            _ModelNumber = bytes.GetAsciiString(0, bytes.Length);
        }
        /// <summary>
        /// Nothing is requested when disconnected; Response is then never invoked and any field it
        /// would set keeps its previous value.
        /// </summary>
        void ReadParameters(uint parameter, SetResponse Response)
        {
            if (_connectionManager.IsConnected)
            {
                _connectionManager.ConfigAPI.ReadData(parameter, (status, size, bytes) => { Response(bytes, status); });
            }
        }

        /// <summary>
        /// Used as the write callback; it only logs whether the board's reply matched the bytes
        /// written.
        /// </summary>
        void ReadSuccess(byte[] bytes, bool status)
        {
            DebugMessage.Log(DebugMessageType.Application, "ProvisioningDevice:ReadSuccess() - " + status.ToString());
        }

        /// <summary>
        /// The status given to Response is the ElementsEqual comparison of the value returned by
        /// WriteData with the bytes written, and Response receives the original data array, not the
        /// returned value.
        /// </summary>
        void WriteParameter(uint parameter, int size, byte[] data, SetResponse Response)
        {
            if (_connectionManager.IsConnected)
            {
                _connectionManager.ConfigAPI.WriteData(
                 parameter, size, data, rval => Response(data, rval.ElementsEqual(data)));
            }
        }

        /// <summary>
        /// Callback shape shared by parameter reads and writes: the bytes involved and a success
        /// flag.
        /// </summary>
        delegate void SetResponse(byte[] bytes, bool status);

        private void GetDPSInfo(string jsonpath)
        {
            try
            {
                if (jsonpath != null && jsonpath != "")
                {
                    using (StreamReader r = new StreamReader(new System.Uri(jsonpath).LocalPath))
                    {
                        string json = r.ReadToEnd();
                        dps = JsonConvert.DeserializeObject<AzureDPS>(json); ;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Application, ex.Message);
            }
        }

        /// <summary>
        /// Same loading rules as GetDPSInfo, for the Jasper credentials that GetAPIKeyLocation
        /// reads.
        /// </summary>
        private void GetJasperConfig(string jsonpath)
        {
            try
            {
                if (jsonpath != null && jsonpath != "")
                {
                    using (StreamReader r = new StreamReader(new System.Uri(jsonpath).LocalPath))
                    {
                        string json = r.ReadToEnd();
                        jasperinfo = JsonConvert.DeserializeObject<JasperCredential>(json); ;
                    }
                }            
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Application, ex.Message);
            }
        }

        /// <summary>
        /// Reads the last-update stamps of both twins and takes meter values from the newer one:
        /// when the primary's stamp compares as earlier (-1) the secondary is used, otherwise, ties
        /// included, the primary. Any failure logs, turns off TransferHoursMeters and sets
        /// MeterValues to null so nothing is written back.
        /// </summary>
        private void GatherMeterValues()
        {
            try
            {
                var primaryTS = primaryAzure.GetLastUpdateFromTwin().GetAwaiter().GetResult();
                var secondaryTS = secondaryAzure.GetLastUpdateFromTwin().GetAwaiter().GetResult();

                AzureProvisioning newerTwin = (primaryTS.CompareTo(secondaryTS) == -1) ? secondaryAzure : primaryAzure;

                MeterValues = new Dictionary<KeyValuePair<string, string>, string>();

                // Values are collected only when a device whose name contains "Hour Meters"
                // exists; otherwise MeterValues stays an empty dictionary and WriteMeterValues
                // writes nothing.
                var hourMetersDevice = _connectionManager.MachineConfig.Devices.FirstOrDefault(x => x.Name.Contains("Hour Meters"));
                if (hourMetersDevice != null)
                {
                    foreach (var element in hourMetersDevice.Dashboard.Elements)
                    {
                        AddMeterValue(element.Name, newerTwin);
                    }

                    //Hercules Exception
                    MeterValues[new KeyValuePair<string, string>("General", "BailMeter")] = newerTwin.GetParameterFromTwin("General", "BailMeter").GetAwaiter().GetResult();
                }

            }
            catch(Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Application, "Failed to collect hour meter data: " + ex.Message);
                _connectionManager.TransferHoursMeters = false;
                MeterValues = null;
            }

        }

        /// <summary>
        /// Writes each gathered value whose string is non-empty, converting with Convert.ToInt32; a
        /// value that does not parse as an integer throws here, outside WriteMeterValue's own try
        /// block.
        /// </summary>
        private void WriteMeterValues()
        {
            if (MeterValues != null)
            {
                foreach (var meter in MeterValues)
                {
                    if (!String.IsNullOrEmpty(meter.Value))
                        WriteMeterValue(meter.Key.Value, Convert.ToInt32(meter.Value));
                }
            }
        }

        /// <summary>
        /// Packs the value into a 4-byte buffer and writes it to the parameter matching the meter
        /// name; an unknown name matches no case and writes nothing. For example "VacuumMeter" with
        /// 1234 writes parameter 62 with size 4.
        /// </summary>
        private void WriteMeterValue(string meterType, int meterValue)
        {
            try
            {
                byte[] data = new byte[4];
                data.Set(0, meterValue);

                switch (meterType)
                {
                    case "MachineMeter":
                        WriteParameter(_machineMeterParam, 4, data, ReadSuccess);
                        break;
                    case "VacuumMeter":
                        WriteParameter(_vacuumMeterParam, 4, data, ReadSuccess);
                        break;
                    case "PropelMeter":
                        WriteParameter(_propelMeterParam, 4, data, ReadSuccess);
                        break;
                    case "ScrubMeter":
                        WriteParameter(_scrubMeterParam, 4, data, ReadSuccess);
                        break;
                    case "SweepMeter":
                        WriteParameter(_sweepMeterParam, 4, data, ReadSuccess);
                        break;
                    case "RSideSweepMeter":
                        WriteParameter(_rSideSweepMeterParam, 4, data, ReadSuccess);
                        break;
                    case "LSideSweepMeter":
                        WriteParameter(_lSideSweepMeterParam, 4, data, ReadSuccess);
                        break;
                    case "ShakerMeter":
                        WriteParameter(_shakerMeterParam, 4, data, ReadSuccess);
                        break;
                    case "VacWandMeter":
                        WriteParameter(_vacWandMeterParam, 4, data, ReadSuccess);
                        break;
                    case "ECWaterMeter":
                        WriteParameter(_ecWaterMeterParam, 4, data, ReadSuccess);
                        break;
                    case "DetergentMeter":
                        WriteParameter(_detergentMeterParam, 4, data, ReadSuccess);
                        break;
                    case "QuietModeMeter":
                        WriteParameter(_quietModeMeterParam, 4, data, ReadSuccess);
                        break;
                    case "BailMeter":
                        WriteParameter(_bailMeterParam, 4, data, ReadSuccess);
                        break;
                    case "SideScrubMeter":
                        WriteParameter(_sideScrubMeterParam, 4, data, ReadSuccess);
                        break;
                    case "EngineMeter":
                        WriteParameter(_engineMeterParam, 4, data, ReadSuccess);
                        break;
                    case "ESMeter":
                        WriteParameter(_esMeterParam, 4, data, ReadSuccess);
                        break;
                    case "FaSTFoamMeter":
                        WriteParameter(_faSTFoamMeter, 4, data, ReadSuccess);
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Application, "WriteMeterValue(), meterType: " + meterType + ", error: " + ex.Message);
            }    
        }

        /// <summary>
        /// Maps a dashboard element name to a (twin section, meter name) key and stores that twin
        /// value; e.g. "EC-H2O" reads ECWater/ECWaterMeter, which WriteMeterValue later sends to
        /// parameter 63. Names with no case are skipped, and a repeated name overwrites the same
        /// key.
        /// </summary>
        private void AddMeterValue(string meterElement, AzureProvisioning azure)
        {
            switch (meterElement)
            {
                case "Machine":
                    MeterValues[new KeyValuePair<string, string>("General", "MachineMeter")] 
                        = azure.GetParameterFromTwin("General", "MachineMeter").GetAwaiter().GetResult();
                    break;
                case "Vacuum":
                    MeterValues[new KeyValuePair<string, string>("General", "VacuumMeter")]
                        = azure.GetParameterFromTwin("General", "VacuumMeter").GetAwaiter().GetResult();
                    break;
                case "Propel":
                    MeterValues[new KeyValuePair<string, string>("General", "PropelMeter")]
                        = azure.GetParameterFromTwin("General", "PropelMeter").GetAwaiter().GetResult();
                    break;
                case "Scrub":
                    MeterValues[new KeyValuePair<string, string>("ScrubMachineProduct", "ScrubMeter")]
                        = azure.GetParameterFromTwin("ScrubMachineProduct", "ScrubMeter").GetAwaiter().GetResult();
                    break;
                case "Sweep":
                    MeterValues[new KeyValuePair<string, string>("General", "SweepMeter")]
                        = azure.GetParameterFromTwin("General", "SweepMeter").GetAwaiter().GetResult();
                    break;
                case "RSideSweep":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "RSideSweepMeter")]
                        = azure.GetParameterFromTwin("SweepMachineProduct", "RSideSweepMeter").GetAwaiter().GetResult();
                    break;
                case "LSideSweep":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "LSideSweepMeter")]
                        = azure.GetParameterFromTwin("SweepMachineProduct", "LSideSweepMeter").GetAwaiter().GetResult();
                    break;
                case "Shaker":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "ShakerMeter")]
                        = azure.GetParameterFromTwin("SweepMachineProduct", "ShakerMeter").GetAwaiter().GetResult();
                    break;
                case "VacWand":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "VacWandMeter")]
                        = azure.GetParameterFromTwin("SweepMachineProduct", "VacWandMeter").GetAwaiter().GetResult();
                    break;
                case "EC-H2O":
                    MeterValues[new KeyValuePair<string, string>("ECWater", "ECWaterMeter")]
                        = azure.GetParameterFromTwin("ECWater", "ECWaterMeter").GetAwaiter().GetResult();
                    break;
                case "Detergent":
                    MeterValues[new KeyValuePair<string, string>("DetergentDispense", "DetergentMeter")]
                        = azure.GetParameterFromTwin("DetergentDispense", "DetergentMeter").GetAwaiter().GetResult();
                    break;
                case "Quiet Mode":
                    MeterValues[new KeyValuePair<string, string>("QuietMode", "QuietModeMeter")]
                        = azure.GetParameterFromTwin("QuietMode", "QuietModeMeter").GetAwaiter().GetResult();
                    break;
                case "Side Scrub Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "SideScrubMeter")]
                        = azure.GetParameterFromTwin("IndustrialMachineProduct", "SideScrubMeter").GetAwaiter().GetResult();
                    break;
                case "Engine Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "EngineMeter")]
                        = azure.GetParameterFromTwin("IndustrialMachineProduct", "EngineMeter").GetAwaiter().GetResult();
                    break;
                case "ES Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "ESMeter")]
                        = azure.GetParameterFromTwin("IndustrialMachineProduct", "ESMeter").GetAwaiter().GetResult();
                    break;
                case "FaST Foam Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "FaSTFoamMeter")]
                        = azure.GetParameterFromTwin("IndustrialMachineProduct", "FaSTFoamMeter").GetAwaiter().GetResult();
                    break;
            }
        }

        /// <summary>
        /// PublishOnCurrentThread delivers the event on the calling thread, so events raised from
        /// the polling task or the cleanup thread reach handlers off the UI thread.
        /// </summary>
        private void PublishProgress(ProgrammingStep step, ProgrammingProgress progress)
		{
			_eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(step, progress));
		}

		private void PublishProgress(ProgrammingStep step, bool success)
		{
			PublishProgress(step, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
		}

        /// <summary>
        /// Only the first byte of the reply is kept; the polling loop treats 1 as registration done
        /// and any other value as not yet done.
        /// </summary>
        private void ReadProvisioningStatus(byte[] bytes, bool status)
        {
            _isCompleted = bytes[0];
        }
    }
}

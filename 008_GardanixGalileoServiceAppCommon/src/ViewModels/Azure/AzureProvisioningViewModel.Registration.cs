/*
 * Runs the board-registration sequence for cloud device provisioning. Request_TPM sends an
 * enrollment command, mounts the board's mass storage, and reads enrollment.json into the identity
 * fields. It then checks and, where possible, activates the SIM before calling
 * RegisterProvisionThing. writeIDScopeToDrive writes a config file to that same mounted drive and
 * reboots mass storage; once the board reconnects, CheckTheStatus polls for the result. The
 * _registrationInProgress flag is re-checked at each stage and acts as the cancel signal, and
 * StatusUpdateMessage doubles as a state marker that OnReconnect inspects. CleanAllRegistration
 * and CleanUpRegistration undo registration on the board and in the cloud.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Azure.Library.JasperATT;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Does nothing unless a registration is active and the board is connected. It writes to
        /// _mountPath, so Request_TPM must have mounted the drive and set that path first.
        /// </summary>
        private void writeIDScopeToDrive()
        {
            if (_registrationInProgress && _connectionManager.IsConnected)
            {
                // File.Create creates or truncates the file, and closing the returned stream
                // releases its handle before WriteAllText opens the file again.
                File.Create(_mountPath + @"IrisConfig.json").Close();
                File.WriteAllText(_mountPath + @"IrisConfig.json", CreateIrisConfigFile());
                DebugMessage.Log(DebugMessageType.CommunicationData, "Rebooting Mass Storage ....");
                // The reboot drops the connection. The callback given to WaitForReconnection runs
                // when the board comes back, and it moves the flow on to confirming the
                // registration through CheckTheStatus.
                _connectionManager.FirmwareAPI.RebootMassStorage(1);
                StatusUpdateMessage = _statusUpdateValues.Rebooting;
                _connectionManager.WaitForReconnection(() =>
                                                        {
                                                            NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                                                            StatusUpdateMessage = _statusUpdateValues.ConfirmingRegistration;
                                                            CheckTheStatus();
                                                        });
                // The view is notified both here and inside the reconnect callback, so it re-reads
                // the cancel button visibility before and after the reconnection.
                NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                // RebootTimeout is async void and not awaited, so this method returns while the
                // watchdog keeps running.
                RebootTimeout();
            }
        }

        /// <summary>
        /// Counts polling intervals, not milliseconds. With an interval of 1000 ms and a timeout of
        /// 30, the warning appears after about 30 seconds. It only changes the status message and
        /// does not end the wait for reconnection.
        /// </summary>
        private async void RebootTimeout()
        {
            int timeElapsed = 0;
            while (_connectionManager.WaitingForReconnect)
            {
                await Task.Delay(_rebootCheckInterval);
                timeElapsed++;

                // Re-checking WaitingForReconnect after the delay keeps the message from being
                // overwritten if the board reconnected during that interval.
                if (timeElapsed >= _rebootTimeout && _connectionManager.WaitingForReconnect)
                {
                    StatusUpdateMessage = _statusUpdateValues.RebootLongerThanExpected;
                    break;
                }
            }
        }

        public void StopRetryingToCheckStatus()
        {
            // Stops the status retries by starting cleanup with a null argument.
            BeginCleanup(null);
        }

        public async void ShowWaitingForReconnect()
        {
            // Acts only while the enrollment wait screen is shown or a cleanup is running, and
            // only when a reconnect is not already pending.
            if (EnrollmentWaitContentIsVisible || _cleanupInProgress)
            {
                if (!_connectionManager.WaitingForReconnect)
                {
                    // Clearing the flag ends the polling loops. The WaitingForReconnect status set
                    // next is the marker that OnReconnect tests.
                    _registrationInProgress = false;
                    StatusUpdateMessage = _statusUpdateValues.WaitingForReconnect;
                    await RemoveEnrollment(SelectedEnvironment);
                }
            }
        }

        public void OnReconnect()
        {
            // Board parameters are refreshed on every reconnect, whatever the current status.
            GetBoardParameters();
            // if this is the case, we just reseted the connection
            if (StatusUpdateMessage == _statusUpdateValues.WaitingForReconnect)
            {
                // if this is false, we canceled the registration
                if (!_registrationInProgress)
                {
                    // The flag was cleared by ShowWaitingForReconnect, so this reconnect is
                    // reported as a disconnection failure.
                    StatusUpdateMessage = _statusUpdateValues.WaitForCleanup;
                    ShowFailureProvisioning(_failureReasonsFixes.Disconnected, true);
                }
                else
                {
                    // Registration is still active, so it starts over after the reset.
                    RegisterDevice();
                }
            }
        }

        //This method is used to write an empty ID scope to board to cancel 
        //all registarton from past
        async private Task<bool> CleanAllRegistration()
        {
            // Returns true only when the file was written and a reboot was requested. It returns
            // false if the board was disconnected after the write or if any step threw. A null dps
            // throws here and also ends in false.
            try
            {
                await _firmwareProgrammer.MountMassStorageAsync(1, 1);
                // Both primary and secondary scope, endpoint and stage are cleared, while the
                // global endpoint and device ID are kept, so the board keeps its identity but
                // loses its hub assignments.
                IrisConfigFile identityKey = new IrisConfigFile();
                identityKey.id_scope_primary = null;
                identityKey.stage_name_primary = null;
                identityKey.iothub_endpoint_primary = null;
                identityKey.id_scope_secondary = null;
                identityKey.iothub_endpoint_secondary = null;
                identityKey.stage_name_secondary = null;
                identityKey.global_dps_endpoint = dps.GlobalEndpoint;
                identityKey.device_id = _DeviceID;

                string json = JsonConvert.SerializeObject(identityKey);
                File.Create(_mountPath + @"IrisConfig.json").Close();
                File.WriteAllText(_mountPath + @"IrisConfig.json", json);
                if (_connectionManager.IsConnected)
                {
                    _connectionManager.FirmwareAPI.RebootMassStorage(1);
                    DebugMessage.Log(DebugMessageType.CommunicationData, "Rebooting Mass Storage ....");
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Needs _RegistrationIDResponse, _EndorsementKeyResponse and _DeviceID, which are filled
        /// from enrollment.json in Request_TPM.
        /// </summary>
        private async Task CleanUpRegistration(string connectionString, string iotHubConnectionString)
        {
            var azure = new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, connectionString, iotHubConnectionString);

            // The registration ID recorded in the twin's Telemetry section may belong to a
            // different board than the one now attached.
            string idFromOldBoard = await azure.GetParameterFromTwin("Telemetry", "RegistrationID");

            // If the twin holds no recorded ID, only the current board's entries are cleaned up.
            if (!string.IsNullOrEmpty(idFromOldBoard))
            {
                await azure.CheckIfTheDeviceIsAlreadyExist(idFromOldBoard);
                // Status reflects the most recent CheckIfTheDeviceIsAlreadyExist call, so each
                // delete is gated on the lookup just before it.
                if (azure.Status == AzureProvisioningStatus.Found)
                {
                    await azure.DeleteIndividualEnrollment(idFromOldBoard);
                }
            }
            await azure.CheckIfTheDeviceIsAlreadyExist(_RegistrationIDResponse);
            if (azure.Status == AzureProvisioningStatus.Found)
            {
                await azure.DeleteIndividualEnrollment();
            }
            // Runs whatever the lookups found.
            await azure.DeleteIndividualIoTEnrollment();
        }

        #region Existing DPS Code
        /// <summary>
        /// Polls through ReadParameters with ReadProvisioningStatus as the callback. The loop ends
        /// only when _registrationInProgress becomes false, which happens through the callback or a
        /// cancel.
        /// </summary>
        private void CheckTheStatus()
        {
            int numberOfTries = 0;
            SetResponse tpmStatus = ReadProvisioningStatus;
            var task = new Task(async () =>
                {
                    while (_registrationInProgress)
                    {
                        ReadParameters(_tpmRegisterStatus, tpmStatus);

                        // This is here to prevent us from checking for a response when we shouldn't be.
                        if (!_registrationInProgress)
                        {
                            break;
                        }

                        await Task.Delay(_tpmRetryInterval);
                        // The pre-increment logs the first retry as #1. With _maxTpmRetries at 3,
                        // the timeout failure is shown after the third delay.
                        DebugMessage.Log(DebugMessageType.CommunicationData, "Retry to get status again after attempt #" + ++numberOfTries);
                        if (numberOfTries >= _maxTpmRetries)
                        {
                            ShowFailureProvisioning(_failureReasonsFixes.RegistrationTimeout, true);
                        }
                    }
                    // if report repository is not defined we are working on app and need to store values.
                    if (_reportRepository == null)
                    {
                        WriteMeterValues();
                    }

                });
            task.Start();
        }
        #endregion
        
        private void GetDPSInfo(string jsonpath)
        {
            try
            {
                if (!string.IsNullOrEmpty(jsonpath))
                {
                    var PathUri = new Uri(jsonpath);
                    var Path = PathUri.LocalPath;

                    using (StreamReader sr = new StreamReader(Path))
                    {
                        string jsonData = sr.ReadToEnd();
                        dps = JsonConvert.DeserializeObject<AzureDPS>(jsonData);
                    }
                }
            }
            catch(Exception e)
            {
                DebugMessage.Log(DebugMessageType.CommunicationData, e.Message);
            }
        }

        /// <summary>
        /// Same pattern as GetDPSInfo, but it fills jasperinfo.
        /// </summary>
        private void GetJasperConfig(string jsonpath)
        {
            try
            {
                if (!string.IsNullOrEmpty(jsonpath))
                {
                    var PathUri = new Uri(jsonpath);
                    var Path = PathUri.LocalPath;

                    using (StreamReader sr = new StreamReader(Path))
                    {
                        string jsonData = sr.ReadToEnd();
                        jasperinfo = JsonConvert.DeserializeObject<JasperCredential>(jsonData);
                    }
                }
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.CommunicationData, e.Message);
            }
        }

        /// Request_TPM - Retrieve and process the endorsement key and registration id from the TPM through the firmware
        public void Request_TPM()
        {
            // Check if we get connected and confirm that we havent canceled. without the second condition being checked, we will leak through sometimes
            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null && _registrationInProgress)
            {
                // The command takes no values, so it is sent with an empty data array.
                ShowWaitingProvisioning();
                var data = new double[] { };
                var controller = new MachineController(_connectionManager, _config, _eventAggregator);
                var device = _config.Devices.FirstOrDefault(d => d.Name == "Secure Key Storage");
                controller.ExecuteCommand("Secure Key Storage", "Generate Enrollment", data);
                // The file work runs on a background task so the caller returns at once. The delay
                // gives the board time to produce enrollment.json.
                var task = new Task(async () =>
                {
                    try
                    {
                        await Task.Delay(_rebootCheckInterval);
                        //We set it to read from UTC because the mass storage expires in ~ 30 seconds
                        //we do not want that to happen

                        // check that a cancel has not been requested yet
                        if (_registrationInProgress)
                        {
                            SetClockInUTCOnTheBoard();
                            ReadClockInUTCOnTheBoard();
                            
                            // Every mounted drive is scanned. _mountPath is left holding the last
                            // drive iterated, and writeIDScopeToDrive later writes there.
                            List<DriveInfo> mountedDrives = await _firmwareProgrammer.MountMassStorageAsync(1, 1);
                            foreach (DriveInfo drive in mountedDrives)
                            {
                                string[] files = Directory.GetFiles(drive.ToString());
                                _mountPath = drive.ToString();
                                foreach (string file in files)
                                {
                                    // GetFiles returns full paths, so a drive shown as E:\ matches
                                    // only E:\enrollment.json at its root.
                                    if (file == drive.ToString() + "enrollment.json")
                                    {
                                        var jsonwithbom = File.ReadAllText(file);
                                        device_info = JsonConvert.DeserializeObject<DeviceJsonParameter>(jsonwithbom);
                                        _EndorsementKeyResponse = device_info.EndorsementKey;
                                        _RegistrationIDResponse = device_info.RegistrationID;
                                        _BoardID = device_info.BoardID;
                                        _IMEIResponse = device_info.IMEI;
                                        _ICCIDResponse = device_info.ICCID;
                                        _FirmwarePackage = device_info.PackageVersion;
                                        // The device ID comes from SerialNumber rather than from
                                        // the file.
                                        _DeviceID = SerialNumber;
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "Endorsement Key:" + _EndorsementKeyResponse);
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "RegistrationID:" + _RegistrationIDResponse);
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "ICCID:" + _ICCIDResponse);
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "IMEI:" + _IMEIResponse);
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "BoardID:" + _BoardID);
                                        DebugMessage.Log(DebugMessageType.CommunicationData, "FirmwarePackage:" + _FirmwarePackage);

                                        StatusUpdateMessage = _statusUpdateValues.Configuring;
                                        // The SIM status and the ICCID update are both awaited
                                        // before deciding. The update result matters only if the
                                        // SIM ends up ACTIVATED.
                                        var simStatus = await GetSimStatus();
                                        bool isUpdatingDone = await UpdateICCIDWithDeviceID();

                                        if (simStatus != "ACTIVATED")
                                        {
                                            if (simStatus == "WebException")        //If there is no Internet
                                            {
                                                ShowFailureProvisioning(_failureReasonsFixes.NoInternet, false);
                                            }
                                            else
                                            {
                                                // Only DEACTIVATED is activated automatically. Any
                                                // other non-activated status, or a failed
                                                // activation, goes to ShowSimNotActivated.
                                                var activateSim = simStatus == "DEACTIVATED";
                                                if (activateSim)
                                                {
                                                    activateSim = await ActivateSim();
                                                }
                                                if (activateSim)
                                                {
                                                    DebugMessage.Log(DebugMessageType.CommunicationData, $"Sim was activated automatically");
                                                    simStatus = "ACTIVATED";
                                                }
                                                else
                                                {
                                                    ShowSimNotActivated();
                                                }
                                            }
                                        }

                                        // Reached with ACTIVATED either from the start or after
                                        // automatic activation. Registration continues only if the
                                        // ICCID update succeeded.
                                        if (simStatus == "ACTIVATED")
                                        {
                                            if (isUpdatingDone)
                                            {
                                                RegisterProvisionThing();
                                            }
                                            else
                                            {
                                                ShowFailureProvisioning(_failureReasonsFixes.JasperFailure, true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The task is started and not awaited, so this handler is the only place
                        // that sees any exception from the sequence.
                        ShowFailureProvisioning(_failureReasonsFixes.UnknownFailure, true);
                    }
                });
                task.Start();
            }
        }
    }
}

/*
 * Reads the Azure IoT hub that a USB-connected machine is currently using, tells the machine to
 * switch to the other production hub, and after that switch asks it to upload its hour data,
 * keeping the returned JSON for display. Upload starts the run and races it against a four-minute
 * timeout. GetConnectedEndpoint reads two machine parameters and VerifyConnectedEndpoint matches
 * them against the hub settings loaded from the DPS file. That decides whether the run goes
 * primary-to-secondary or secondary-to-primary. Each step reports progress through the event
 * aggregator, and the callbacks pass one success flag outward to the caller's complete action.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Gardanix.Galileo.API;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Holds per-run state in fields (device id, Azure clients, detected environment, result text),
    /// so one instance should drive one upload at a time; the detected hub values are static and so
    /// are shared by all instances.
    /// </summary>
    public class UploadingHour
    {
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private IDialogService _dialogService;
        private ITextTranslator _translator;
        private string _resultPrintOutput;
        /// <summary>
        /// Starts as the session's serial number; Upload replaces it, and the new value also
        /// becomes the Azure device id.
        /// </summary>
        private string _SerialNumber = "";

        /// <summary>
        /// These clients are built by InitializeCloudModules from the hub settings in device; only
        /// the cloud-to-device client for the detected environment is created there.
        /// </summary>
        private AzureCloudToDeviceMessages cloudToDevice_primary;
        private AzureReadDevicesToCloud readDeviceToCloud_primary;
        private AzureCloudToDeviceMessages cloudToDevice_secondary;
        private AzureReadDevicesToCloud readDeviceToCloud_secondary;
        /// <summary>
        /// Created again on each Upload call, with the device id and the primary clients as they
        /// stand at that moment.
        /// </summary>
        private AzureUploadHourProcess uploadHour;

        /// <summary>
        /// Target names passed to the Azure helpers and to SwitchEndpointCommand to choose which
        /// production hub to use.
        /// </summary>
        private const string prod_primary = "prod-primary";
        private const string prod_secondary = "prod-secondary";
        /// <summary>
        /// Machine parameter identifiers passed to ConfigAPI.ReadData; the first returns the hub
        /// endpoint text, the second the hub name.
        /// </summary>
        private const uint endpointParam = 127;
        private const uint endpointNameParam = 146;
        /// <summary>
        /// Static, so the last values read by any instance are seen by every instance, and a failed
        /// read leaves the previous value in place.
        /// </summary>
        private static string connectedEndpoint;
        private static string connectedEndpointName;

        private string _deviceID;
        public object JsonPayload { get; set; }
        private string prodpath;
        /// <summary>
        /// Dynamic, so member lookups such as device.Primary.IotHubEndpoint are resolved at run
        /// time; it stays null if the DPS file could not be read.
        /// </summary>
        private dynamic device;
        /// <summary>
        /// Set only by VerifyConnectedEndpoint; ProceedToGetUploadHour and InitializeCloudModules
        /// both branch on it, so it must be current before either is called.
        /// </summary>
        private EnvironmentType environmentType;

        public UploadingHour(IApplicationSession session, USBConnectionManager connectionManager, IEventAggregator eventAggregator, IDialogService dialogService, ITextTranslator translator)
        {
            // Path of the DPS settings file, taken from the AzureProdPath app setting; null when
            // the setting is absent.
            prodpath = ConfigurationManager.AppSettings["AzureProdPath"];
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _translator = translator;
            _resultPrintOutput = "";
            _SerialNumber = session.MachineSerialNumber;

            // Loads the hub settings once, when the object is built, so every later endpoint
            // comparison uses this snapshot.
            GetDPSInfo(prodpath);
        }
        /// <summary>
        /// async void, so the caller cannot await it; the result reaches the caller only through
        /// complete. The run itself reports Complete progress before calling complete, but the
        /// timeout path calls complete(false) directly.
        /// </summary>
        public async void Upload(string pluggedInModel, string newSerialNumber, bool switchToPrimary, Action<bool> complete)
        {
            // Publishes the final Complete step as Completed or Error, then forwards the flag to
            // the caller.
            Action<bool> completeWrapper = delegate (bool success)
            {
                PublishProgress(ProgrammingStep.Complete, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
                complete(success);
            };

            _SerialNumber = newSerialNumber;
            _deviceID = _SerialNumber;
            // Built before GetConnectedEndpoint has run InitializeCloudModules for this call, so
            // it takes whatever primary clients are in the fields now.
            uploadHour = new AzureUploadHourProcess(_deviceID, cloudToDevice_primary, readDeviceToCloud_primary);

            // Completed by the run's callback; Upload awaits this, not the returned task, because
            // the nested callbacks can finish after the outer tasks return.
            var finished = new TaskCompletionSource<bool>();
            var task = StartUploadingHour(delegate (bool status)
            {
                // TrySetResult does not throw if the source already has a result, so a second
                // callback call is harmless here.
                finished.TrySetResult(status);
                if (status)
                {
                    completeWrapper(true);

                }
                else
                {
                    completeWrapper(false);

                }
            });

            // 240000 ms is 4 minutes. Each switch direction already spends a fixed 40 seconds
            // waiting after the switch command.
            var timeoutTask = Task.Delay(240000);

            // WhenAny returns whichever task ends first; if it is the delay, the run is reported
            // as expired even though its callbacks may still arrive later.
            if (await Task.WhenAny(finished.Task, timeoutTask) != finished.Task)
            {
                DebugMessage.Log(DebugMessageType.Error, "Requesting UploadHour is expired.");
                PublishProgress(ProgrammingStep.SwitchToSecondaryEndPoint, ProgrammingProgress.Error);
                complete(false);
            }
        }
        /// <summary>
        /// Detects the current hub and sets up the clients first, then runs the switch and upload
        /// only if that detection succeeded.
        /// </summary>
        private async Task StartUploadingHour(Action<bool> complete)
        {
            // Clears the previous run's result, so PrintOutput returns an empty string until a new
            // payload is received.
            _resultPrintOutput = "";
            await GetConnectedEndpoint(async delegate (bool status)
            {
                if (status)
                {
                    await GetUploadHour(delegate (bool t)
                    {
                        if (t)
                        {
                            complete(true);
                            return;
                        }
                        complete(false);
                    });
                }
                else
                {
                    complete(false);
                }
            });
        }
        /// <summary>
        /// Used when the machine starts on the primary hub. It tells the machine through the
        /// primary hub to move to prod-secondary, waits, re-reads the hub parameters, and if the
        /// machine now reports the secondary endpoint, requests the upload hour through the
        /// secondary clients.
        /// </summary>
        private async Task SwitchingFromPrimaryToSecondary(Action<bool> complete)
        {
            PublishProgress(ProgrammingStep.SwitchToSecondaryEndPoint, ProgrammingProgress.Started);
            await uploadHour.SwitchEndpointCommand(cloudToDevice_primary, prod_secondary,
            async delegate (AzureUploadHourStatus status)
            {
                if (status == AzureUploadHourStatus.Received)
                {
                    // 40000 ms gives the machine 40 seconds to reconnect before its parameters are
                    // read again. ContinueWith with an async lambda yields a nested task, and
                    // Unwrap makes the await cover the inner work too.
                    await Task.Delay(40000)
                    .ContinueWith(async t =>
                    {
                        await ReadParameterEndpoint(async delegate (bool s)
                        {
                            if (s)
                            {
                                await ReadParameterEndpointName(async delegate (bool s1)
                                {
                                    if (s1)
                                    {
                                        // Must run before InitializeCloudModules below, because it
                                        // sets environmentType to Secondary, and only that value
                                        // makes InitializeCloudModules create
                                        // cloudToDevice_secondary.
                                        VerifyConnectedEndpoint();
                                        // A different hub, or a parameter read that does not
                                        // succeed, completes the run with false.
                                        if (connectedEndpoint == device.Secondary.IotHubEndpoint)
                                        {
                                            PublishProgress(ProgrammingStep.SwitchToSecondaryEndPoint, ProgrammingProgress.Completed);
                                            PublishProgress(ProgrammingStep.ReceivedSecondaryUploadHour, ProgrammingProgress.Started);
                                            InitializeCloudModules(environmentType);
                                            await uploadHour.SendUploadHourCommand(cloudToDevice_secondary, readDeviceToCloud_secondary, prod_secondary,
                                            delegate (AzureUploadHourStatus status1)
                                            {
                                                if (status1 == AzureUploadHourStatus.Received)
                                                {
                                                    // The payload is parsed and kept both as text for
                                                    // PrintOutput and as a JObject in JsonPayload.
                                                    _resultPrintOutput = ConvertJsonToDataTable(uploadHour.GetPayload());
                                                    PublishProgress(ProgrammingStep.ReceivedSecondaryUploadHour, ProgrammingProgress.Completed);
                                                    complete(true);
                                                    return;

                                                }

                                                PublishProgress(ProgrammingStep.ReceivedSecondaryUploadHour, ProgrammingProgress.Error);
                                                complete(false);

                                            });
                                        }
                                        else
                                        {
                                            PublishProgress(ProgrammingStep.SwitchToSecondaryEndPoint, ProgrammingProgress.Error);
                                            complete(false);
                                        }
                                    }
                                    else
                                    {
                                        complete(false);
                                    }
                                });
                            }
                            else
                            {
                                complete(false);
                            }
                        });
                    }).Unwrap();

                }
                else
                {
                    PublishProgress(ProgrammingStep.SwitchToSecondaryEndPoint, ProgrammingProgress.Error);
                    complete(false);
                }
            });
        }
        /// <summary>
        /// Mirror of SwitchingFromPrimaryToSecondary for a machine that starts on the secondary
        /// hub: switch through the secondary client to prod-primary, wait 40 seconds, confirm the
        /// primary endpoint, then request the upload hour through the primary clients.
        /// </summary>
        private async Task SwitchingFromSecondaryToPrimary(Action<bool> complete)
        {
            PublishProgress(ProgrammingStep.SwitchToPrimaryEndPoint, ProgrammingProgress.Started);
            await uploadHour.SwitchEndpointCommand(cloudToDevice_secondary, prod_primary,
            async delegate (AzureUploadHourStatus status)
            {
                if (status == AzureUploadHourStatus.Received)
                {
                    await Task.Delay(40000)
                    .ContinueWith(async t =>
                    {
                        await ReadParameterEndpoint(async delegate (bool s)
                        {
                            if (s)
                            {
                                await ReadParameterEndpointName(async delegate (bool s1)
                                {
                                    if (s1)
                                    {
                                        VerifyConnectedEndpoint();
                                        // As in the other direction, a mismatch is reported as a
                                        // SwitchToPrimaryEndPoint error and completes with false.
                                        if (connectedEndpoint == device.Primary.IotHubEndpoint)
                                        {
                                            PublishProgress(ProgrammingStep.SwitchToPrimaryEndPoint, ProgrammingProgress.Completed);
                                            // Step names are used as the enum spells them.
                                            PublishProgress(ProgrammingStep.RecievedPrimaryUploadHour, ProgrammingProgress.Started);
                                            InitializeCloudModules(environmentType);
                                            await uploadHour.SendUploadHourCommand(cloudToDevice_primary, readDeviceToCloud_primary, prod_primary,
                                            delegate (AzureUploadHourStatus status1)
                                            {
                                                if (status1 == AzureUploadHourStatus.Received)
                                                {
                                                    // This success path additionally reports the
                                                    // UploadHourSucess step, which the
                                                    // primary-to-secondary path does not.
                                                    DebugMessage.Log(DebugMessageType.Error, "Show the result");
                                                    PublishProgress(ProgrammingStep.RecievedPrimaryUploadHour, ProgrammingProgress.Completed);
                                                    PublishProgress(ProgrammingStep.UploadHourSucess, ProgrammingProgress.Completed);
                                                    _resultPrintOutput = ConvertJsonToDataTable(uploadHour.GetPayload());
                                                    complete(true);
                                                    return;

                                                }
                                                DebugMessage.Log(DebugMessageType.Error, "Uploading Hour is failed.");
                                                PublishProgress(ProgrammingStep.RecievedPrimaryUploadHour, ProgrammingProgress.Error);
                                                PublishProgress(ProgrammingStep.UploadHourSucess, ProgrammingProgress.Error);
                                                complete(false);

                                            });
                                        }
                                        else
                                        {
                                            PublishProgress(ProgrammingStep.SwitchToPrimaryEndPoint, ProgrammingProgress.Error);
                                            complete(false);
                                        }
                                    }
                                    else
                                    {
                                        complete(false);
                                    }
                                });
                            }
                            else
                            {
                                complete(false);
                            }
                        });
                    }).Unwrap();


                }
                else
                {
                    PublishProgress(ProgrammingStep.SwitchToPrimaryEndPoint, ProgrammingProgress.Error);
                    complete(false);
                }
            });
        }

        /// <summary>
        /// Dispatches on the environment found by the most recent VerifyConnectedEndpoint call.
        /// </summary>
        private async Task GetUploadHour(Action<bool> complete)
        {
           await ProceedToGetUploadHour(environmentType, complete);
        }

        /// <summary>
        /// Example: a machine reporting the primary hub endpoint and name gives Primary, so it is
        /// switched to secondary; one on the secondary hub is switched back to primary.
        /// </summary>
        private async Task ProceedToGetUploadHour(EnvironmentType etype, Action<bool> complete)
        {
            switch (etype)
            {
                case EnvironmentType.Primary:
                    await SwitchingFromPrimaryToSecondary(complete);

                    break;
                case EnvironmentType.Secondary:                
                    await SwitchingFromSecondaryToPrimary(complete);
                    break;
          
                // Staging, Dev, DevSecondary and an undetected environment land here; complete is
                // not called, so Upload ends only through its timeout.
                default:                    
                    break;
            }
        }

        /// <summary>
        /// Reads the endpoint and then the endpoint name, because both values are needed for the
        /// match. Only when both reads succeed does it classify the hub and build the clients.
        /// </summary>
        public async Task GetConnectedEndpoint(Action<bool> complete)
        {
            await Task.Run(async delegate
            {
                await ReadParameterEndpoint(async delegate (bool status)
                {
                    if (status)
                    {
                        // If either read fails, complete is called with false.
                        await ReadParameterEndpointName(delegate (bool status2)
                        {
                            if (status2)
                            {
                                // Classification comes first so that InitializeCloudModules
                                // receives the environment just detected, not the previous one.
                                VerifyConnectedEndpoint();
                                InitializeCloudModules(environmentType);
                                complete(true);
                            }
                            else
                            {
                                complete(false);
                            }
                        });
                    }
                    else
                    {
                        complete(false);
                    }
                });
            });
        }
        /// <summary>
        /// Maps the last read endpoint and name to an environment, checking Primary, Secondary,
        /// Staging, Dev and DevSecondary in that order. The first entry where both values match
        /// wins. If nothing matches, environmentType keeps its previous value.
        /// </summary>
        private void VerifyConnectedEndpoint()
        {
            if (connectedEndpoint != null)
            {
                if ((connectedEndpoint == device.Primary.IotHubEndpoint) && (connectedEndpointName == device.Primary.Name))
                {
                    environmentType = EnvironmentType.Primary;
                    return;
                }
                else if ((connectedEndpoint == device.Secondary.IotHubEndpoint) && (connectedEndpointName == device.Secondary.Name))
                {
                    environmentType = EnvironmentType.Secondary;
                    return;
                }
                else if ((connectedEndpoint == device.Staging.IotHubEndpoint) && (connectedEndpointName == device.Staging.Name))
                {
                    environmentType = EnvironmentType.Staging;
                    return;
                }
                else if ((connectedEndpoint == device.Dev.IotHubEndpoint) && (connectedEndpointName == device.Dev.Name))
                {
                    environmentType = EnvironmentType.Dev;
                    return;
                }
                else if ((connectedEndpoint == device.DevSecondary.IotHubEndpoint) && (connectedEndpointName == device.DevSecondary.Name))
                {
                    environmentType = EnvironmentType.DevSecondary;
                    return;
                }
            }
            else
            {
                DebugMessage.Log(DebugMessageType.Error, "Endpoint is null.");
            }         
        }
        /// <summary>
        /// For Primary it builds both device-to-cloud readers and the primary cloud-to-device
        /// client; for Secondary, both readers and the secondary cloud-to-device client. Any other
        /// environment leaves all clients unchanged. It uses _deviceID, so Upload must have set it
        /// first.
        /// </summary>
        private void InitializeCloudModules(EnvironmentType etype)
        {
            if (etype == EnvironmentType.Primary)
            {
                readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Primary.IotHubEventEndpoint, device.Primary.EntityPath, device.Primary.SharedAccessKeyName, device.Primary.SharedAccessKey, prod_primary);
                readDeviceToCloud_secondary = new AzureReadDevicesToCloud(device.Secondary.IotHubEventEndpoint, device.Secondary.EntityPath, device.Secondary.SharedAccessKeyName, device.Secondary.SharedAccessKey, prod_secondary);
                cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, prod_primary, device.Primary.IotHubConnectionString);
            }
            else if (etype == EnvironmentType.Secondary)
            {
                readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Primary.IotHubEventEndpoint, device.Primary.EntityPath, device.Primary.SharedAccessKeyName, device.Primary.SharedAccessKey, prod_primary);
                readDeviceToCloud_secondary = new AzureReadDevicesToCloud(device.Secondary.IotHubEventEndpoint, device.Secondary.EntityPath, device.Secondary.SharedAccessKeyName, device.Secondary.SharedAccessKey, prod_secondary);
                cloudToDevice_secondary = new AzureCloudToDeviceMessages(_deviceID, prod_secondary, device.Secondary.IotHubConnectionString);
            }

        }
        /// <summary>
        /// Loads the DPS file into device. A null or empty path leaves device null. Any read or
        /// parse error is logged and swallowed, so later member access on device is where a missing
        /// file shows up.
        /// </summary>
        private void GetDPSInfo(string jsonpath)
        {
            try
            {
                if (jsonpath != null && jsonpath != "")
                {
                    string json;
                    // The setting is parsed as a Uri and LocalPath turns it into a local file
                    // path, so the value must be an absolute path or a file URI; a relative path
                    // throws and is logged.
                    using (var r = new StreamReader(new Uri(jsonpath).LocalPath))
                    {
                        json = r.ReadToEnd();
                        device = JsonConvert.DeserializeObject<AzureDPS>(json);
                    }

                }
            }
            catch (Exception e)
            {
                DebugMessage.Log(DebugMessageType.Error, e.Message);
            }
        }
        /// <summary>
        /// Despite the name, it returns the payload parsed as a JObject and written back as
        /// indented JSON text, and stores the same JObject in JsonPayload; text that is not a JSON
        /// object makes JObject.Parse throw.
        /// </summary>
        private string ConvertJsonToDataTable(string jsonMessage)
        {
            JObject result = JObject.Parse(jsonMessage);
            JsonPayload = result;
            return result.ToString();
        }
        /// <summary>
        /// Reads the endpoint parameter over USB, stores it in the static connectedEndpoint, and
        /// passes the read status to complete.
        /// </summary>
        private async Task ReadParameterEndpoint(Action<bool> complete)
        {
            // When the machine is not connected, complete is called with false.
            if (_connectionManager.IsConnected)
            {
                await Task.Run(delegate
                {
                    _connectionManager.ConfigAPI.ReadData(endpointParam, delegate (bool status, byte size, byte[] bytes)
                    {
                        // Only a successful read is decoded; the whole returned buffer is taken
                        // as ASCII.
                        if (status)
                        {
                            connectedEndpoint = bytes.GetAsciiString(0, bytes.Length);
                        }
                        // Logged whatever the status, so a failed read shows the value left over
                        // from an earlier read.
                        DebugMessage.Log(DebugMessageType.Error, "Connected IoTHubEndpoint:" + connectedEndpoint);
                        complete(status);
                        return;
                    });
                });

            }
            else
            {
                complete(false);
            }
        }
        /// <summary>
        /// Same as ReadParameterEndpoint, but for the hub name parameter, stored in
        /// connectedEndpointName.
        /// </summary>
        private async Task ReadParameterEndpointName(Action<bool> complete)
        {
            if (_connectionManager.IsConnected)
            {
                await Task.Run(delegate
                {
                    _connectionManager.ConfigAPI.ReadData(endpointNameParam, delegate (bool status, byte size, byte[] bytes)
                    {
                        if (status)
                        {
                            connectedEndpointName = bytes.GetAsciiString(0, bytes.Length);
                        }
                        DebugMessage.Log(DebugMessageType.Error, "Connected IoTHubEndpoint Name:" + connectedEndpointName);
                        complete(status);
                        return;
                    });
                });

            }
            else
            {
                complete(false);
            }
        }
        /// <summary>
        /// Publishes on the calling thread, so subscribers run synchronously inside whichever
        /// callback reports the step.
        /// </summary>
        private void PublishProgress(ProgrammingStep step, ProgrammingProgress progress)
        {
            _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(step, progress));
        }

        /// <summary>
        /// Maps true to Completed and false to Error.
        /// </summary>
        private void PublishProgress(ProgrammingStep step, bool success)
        {
            PublishProgress(step, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
        }
        /// <summary>
        /// Returns the indented JSON from the last received payload, or an empty string before
        /// that.
        /// </summary>
        public string PrintOutput()
        {
            return _resultPrintOutput;
        }
    }
}

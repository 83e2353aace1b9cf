using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class UploadingHourSelectedEndpoint
    {
        #region Private Variables

        private USBConnectionManager _connectionManager;

        // Cloud To Device
        private AzureCloudToDeviceMessages cloudToDevice_primary;
        private AzureReadDevicesToCloud readDeviceToCloud_primary;

        // Upload Hour Cloud to Device
        private AzureCloudToDeviceMessages cloudToDevice_secondary;      // Used to Request Upload Hour
        private AzureReadDevicesToCloud readDeviceToCloud_secondary;     // Used to Read Response from Upload Hour

        // Upload Hour Process
        private AzureUploadHourProcess uploadHour;

        //DPS Info
        private dynamic device;
        private string prodpath;

        //Board Parameter
        private string _deviceID;
        private string _serialNumber;
        private const uint _serialParam = 0x02;

        //Endpoint
        private const string prod_primary = "prod-primary";
        private const string prod_secondary = "prod-secondary";

        private const uint endpointParam = 0x7F;
        private const uint endpointNameParam = 0x92;
        /// <summary>
        /// Static, so every instance shares the last endpoint read from the machine.
        /// </summary>
        private static string connectedEndpoint;
        private static string connectedEndpointName;

        EnvironmentType environmentType;
        private bool isRequiredToSwitchEndpoint;
        #endregion Private Variable

        public UploadingHourSelectedEndpoint(MachineConfig config, USBConnectionManager connectionManager)
        {
            _connectionManager = connectionManager;

            prodpath = ConfigurationManager.AppSettings["AzureProdPath"]; //Path

            // Clears any endpoint left by an earlier instance before a new read.
            connectedEndpoint = "";
            isRequiredToSwitchEndpoint = true;

            //Serial Number or DeviceId
            GetDPSInfo(prodpath);
            GetBoardParameters();

            uploadHour = new AzureUploadHourProcess(_deviceID, cloudToDevice_primary, readDeviceToCloud_primary);
        }
        
        /// <summary>
        /// Get DPS from Json
        /// </summary>
        /// <param name="jsonpath"></param>
        private void GetDPSInfo(string jsonpath)
        {
            try
            {
                // A missing or empty setting leaves device null with nothing logged.
                if (jsonpath != null && jsonpath != "")
                {
                    string json;
                    // The setting is parsed as a URI, so a plain path is turned into a local file
                    // path; a value that is not a valid URI throws and is only logged.
                    using (var r = new StreamReader(new Uri(jsonpath).LocalPath))
                    {
                        json = r.ReadToEnd();
                        this.device = JsonConvert.DeserializeObject<AzureDPS>(json);
                    }
                }
            }
            catch (Exception e)
            {
                // Read and parse failures are only logged, so construction goes on and device
                // stays null.
                DebugMessage.Log(DebugMessageType.Info, e.Message);
            }
        }

        /// <summary>
        /// Get board parameters
        /// </summary>
        private void GetBoardParameters()
        {
            // The serial number arrives in the ReadSerialParam callback, not when this method
            // returns.
            SetResponse setResponse = new SetResponse(this.ReadSerialParam);
            ReadParameters(_serialParam, setResponse);
        }

        /// <summary>
        /// Read endpoint parameter
        /// </summary>
        /// <param name="complete"></param>
        private async Task ReadParameterEndpoint(Action<bool> complete)
        {
            // When the USB link is down, complete is called with false.
            if (_connectionManager.IsConnected)
            {
                await Task.Run(() =>
                {
                    _connectionManager.ConfigAPI.ReadData(endpointParam, (status, size, bytes) =>
                    {
                        // On a successful read the whole byte buffer becomes the endpoint string;
                        // the callback reports the status the read returned.
                        if (status)
                        {
                            connectedEndpoint = bytes.GetAsciiString(0, bytes.Length);
                        }
                        DebugMessage.Log(DebugMessageType.Info, "Connected IoTHubEndpoint:" + connectedEndpoint);
                        complete(status);
                    });
                });
            }
            else
            {
                complete(false);
            }
        }
        
        /// <summary>
        /// Read endpoint name parameter
        /// </summary>
        /// <param name="complete"></param>
        private async Task ReadParameterEndpointName(Action<bool> complete)
        {
            if (_connectionManager.IsConnected)
            {
                await Task.Run(() =>
                {
                    _connectionManager.ConfigAPI.ReadData(endpointNameParam, (status, size, bytes) =>
                    {
                        if (status)
                        {
                            connectedEndpointName = bytes.GetAsciiString(0, bytes.Length);
                        }
                        DebugMessage.Log(DebugMessageType.Info, "Connected IoTHubEndpoint Name:" + connectedEndpointName);
                        complete(status);
                    });
                });
            }
            else
            {
                complete(false);
            }
        }

        /// <summary>
        /// Start Uploading Hour
        /// </summary>
        /// <param name="complete"></param>
        public async void StartUploadingHour(Action<bool> complete)
        {
            // The device ID is taken from the serial number read over USB; if that read has not
            // answered yet, the ID here is null.
            _deviceID = _serialNumber; //Set DeviceId
            uploadHour = new AzureUploadHourProcess(_deviceID, cloudToDevice_primary, readDeviceToCloud_primary);

            //Get Connected Primary Endpoint
            await GetConnectedEndpoint(async delegate (bool success)
            {
                // The upload hour is requested whatever the endpoint read reported, because
                // success is not checked here.
                await (GetUploadHour(delegate (bool isSuccess)
                 {
                     complete(isSuccess);
                 }));
            });
        }
        
        /// <summary>
        /// Get connected endpoint
        /// </summary>
        /// <param name="complete"></param>
        /// <returns></returns>
        public async Task GetConnectedEndpoint(Action<bool> complete)
        {
            await Task.Run(async () =>
            {
                // Endpoint name is read only after the endpoint read reports success, so the two
                // parameters are requested one after the other, never at once.
                await (ReadParameterEndpoint(async delegate (bool endpoint_success)
                {
                    if (endpoint_success) //if read successful
                    {
                        await (ReadParameterEndpointName(async delegate (bool endpointname_success)
                         {
                             complete(endpointname_success);
                         }));
                    }
                    else
                    {
                        complete(endpoint_success);
                    }
                }));
            });
        }

        /// <summary>
        /// Get upload hour
        /// </summary>
        /// <param name="complete"></param>
        private async Task GetUploadHour(Action<bool> complete)
        {
            // The endpoint just read picks the environment, whose cloud modules are built for the
            // device ID now known.
            VerifyConnectedEndpoint();
            InitializeEndpoint();
            await ProceedToGetUploadHour(environmentType, complete);
        }

        /// <summary>
        /// Initialize Endpoint
        /// </summary>
        private void InitializeEndpoint()
        {
            InitializeCloudModules(environmentType);
        }
    }
}

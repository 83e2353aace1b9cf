/*
 * Builds the JSON provisioning text for a device from the selected environment. A switch on
 * SelectedEnvironment copies the scope, stage name and hub endpoint of one or two dps entries into
 * the primary and secondary slots of a new IrisConfigFile. It then adds the global endpoint and
 * _DeviceID and serializes the object. It logs the chosen slots and returns the JSON.
 */
using System.IO.Ports;

using Caliburn.Micro;


using Gardanix.Galileo.Azure.Library;


using Gardanix.Galileo.Library.Debugging;


using Newtonsoft.Json;
using System.Windows;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.USB;

using System.Security.Cryptography;

using Gardanix.Galileo.API;
using System.Security.Policy;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.Azure;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Returns the JSON as a string and writes nothing to disk itself. It reads
        /// SelectedEnvironment, dps and _DeviceID from the class, so those must be set before the
        /// call.
        /// </summary>
        private string CreateIrisConfigFile()
        {
            IrisConfigFile config = new IrisConfigFile();

            // Every branch, the default included, sets all six slot fields, either from a dps
            // entry or to null. With Json.NET's default settings the unused slot is still written,
            // as null values.
            switch (SelectedEnvironment)
            {
                case EnvironmentType.Staging:
                    config.id_scope_primary = dps.Staging.IDScope;
                    config.stage_name_primary = dps.Staging.Name;
                    config.iothub_endpoint_primary = dps.Staging.IotHubEndpoint;
                    // Staging fills only the primary slot, taking the staging scope, stage name and hub
                    // endpoint.
                    config.id_scope_secondary = null;
                    config.iothub_endpoint_secondary = null;
                    config.stage_name_secondary = null;
                    break;

                case EnvironmentType.Secondary:
                    // Secondary fills only the secondary slot, so the primary slot stays null.
                    config.id_scope_primary = null;
                    config.stage_name_primary = null;
                    config.iothub_endpoint_primary = null;

                    
                    config.id_scope_secondary = dps.Secondary.IDScope;
                    config.iothub_endpoint_secondary = dps.Secondary.IotHubEndpoint;
                    config.stage_name_secondary = dps.Secondary.Name;
                    break;

                // Primary uses the same layout as Staging, with the dps.Primary entry in the
                // primary slot.
                case EnvironmentType.Primary:
                    config.id_scope_primary = dps.Primary.IDScope;
                    config.stage_name_primary = dps.Primary.Name;
                    config.iothub_endpoint_primary = dps.Primary.IotHubEndpoint;
                    config.id_scope_secondary = null;
                    config.iothub_endpoint_secondary = null;
                    config.stage_name_secondary = null;
                    break;

                // DevPrimary reads the same dps.Dev entry that Dev puts in its primary slot, but
                // it leaves the secondary slot empty.
                case EnvironmentType.DevPrimary:
                    config.id_scope_primary = dps.Dev.IDScope;
                    config.stage_name_primary = dps.Dev.Name;
                    config.iothub_endpoint_primary = dps.Dev.IotHubEndpoint;
                    config.id_scope_secondary = null;
                    config.iothub_endpoint_secondary = null;
                    config.stage_name_secondary = null;
                    break;


                // DevSecondary mirrors Secondary, putting the dps.DevSecondary entry in the
                // secondary slot only.
                case EnvironmentType.DevSecondary:
                    config.id_scope_primary = null;
                    config.stage_name_primary = null;
                    config.iothub_endpoint_primary = null;


                    config.id_scope_secondary = dps.DevSecondary.IDScope;
                    config.iothub_endpoint_secondary = dps.DevSecondary.IotHubEndpoint;
                    config.stage_name_secondary = dps.DevSecondary.Name;
                    break;

                // Dev is the only named case that fills both slots, pairing dps.Dev as primary
                // with dps.DevSecondary as secondary.
                case EnvironmentType.Dev:
                    config.id_scope_primary = dps.Dev.IDScope;
                    config.stage_name_primary = dps.Dev.Name;
                    config.iothub_endpoint_primary = dps.Dev.IotHubEndpoint;

                    config.id_scope_secondary = dps.DevSecondary.IDScope;
                    config.iothub_endpoint_secondary = dps.DevSecondary.IotHubEndpoint;
                    config.stage_name_secondary = dps.DevSecondary.Name;
                    break;

                // Any value not matched above falls back to both slots filled, dps.Primary as
                // primary and dps.Secondary as secondary.
                default:
                    config.id_scope_primary = dps.Primary.IDScope;                  
                    config.stage_name_primary = dps.Primary.Name;
                    config.iothub_endpoint_primary = dps.Primary.IotHubEndpoint;

                    config.id_scope_secondary = dps.Secondary.IDScope;
                    config.iothub_endpoint_secondary = dps.Secondary.IotHubEndpoint;
                    config.stage_name_secondary = dps.Secondary.Name;
                    break;
            }

            // These are set after the switch, so every environment gets the same global endpoint
            // and device ID whatever branch ran.
            config.global_dps_endpoint = dps.GlobalEndpoint;

            config.device_id = _DeviceID;


            // Serialization happens before the logging below, and the logs only read config, so
            // they never change the returned text.
            string json = JsonConvert.SerializeObject(config);



            // Concatenating a null slot in C# adds nothing, so an empty slot logs as the bare
            // label.
            DebugMessage.Log(DebugMessageType.Automation, "ENDPOINT Primary IrisConfigFile:" + config.iothub_endpoint_primary);
            DebugMessage.Log(DebugMessageType.Automation, "ENDPOINT Secondary IrisConfigFile:" + config.iothub_endpoint_secondary);

            DebugMessage.Log(DebugMessageType.Automation, "IDSCOPE Primary IrisConfigFile:" + config.id_scope_primary);
            DebugMessage.Log(DebugMessageType.Automation, "IDSCOPE Secondary IrisConfigFile:" + config.id_scope_secondary);


            DebugMessage.Log(DebugMessageType.Automation, "STAGE Name Primary IrisConfigFile:" + config.stage_name_primary);
            DebugMessage.Log(DebugMessageType.Automation, "STAGE Name Secondary IrisConfigFile:" + config.stage_name_secondary);


            // The caller gets the serialized JSON, whose slot values match the logged values
            // above.
            return json;



        }
    }
}

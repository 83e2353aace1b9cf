/*
 * Handles SIM card linking, status and activation through the Jasper REST API, and collects
 * hour-meter values from Azure device twins. Each SIM method builds a new JasperRESTAPI from the
 * jasperinfo credentials and the current _DeviceID and _ICCIDResponse, and stores it in the shared
 * jasper field. GatherMeterValues picks whichever hub reports the later twin update, stores it in
 * azure, and then rebuilds MeterValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Device = Gardanix.Galileo.Library.MachineConfiguration.Device;
using Gardanix.Galileo.Azure.Library.JasperATT;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Returns true only when SetDeviceID succeeds; any exception is logged and turns into
        /// false.
        /// </summary>
        private async Task<bool> UpdateICCIDWithDeviceID()
        {
            try
            {
                bool GetResult = false;

                jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.SE.Username, jasperinfo.SE.Key, _DeviceID, _ICCIDResponse);
                // A non-empty result is the serial number the SIM was tied to before. It is only
                // logged and does not block the new assignment.
                var WasLinked = await jasper.WasSimLinkedToAnotherBoard(_SerialNumber);
                if (!string.IsNullOrEmpty(WasLinked))
                {
                    DebugMessage.Log(DebugMessageType.JasperSim, "SIM Card # was associated with Serial Number " + WasLinked + " but is now associated with Serial Number " + _SerialNumber);
                }

                var result = await jasper.SetDeviceID(_ICCIDResponse);
                if (result == true)
                {
                    GetResult = true;
                }
                else
                {
                    GetResult = false;
                }
                return GetResult;
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.JasperSim, "Deactivate Fail.Message" + ex.Message);
                return false;
            }
            
        }

        /// <summary>
        /// Reports ACTIVATED, ACTIVATION_READY and TEST_READY all as "ACTIVATED". The
        /// "WebException" marker is returned without logging, and any other status is returned
        /// unchanged.
        /// </summary>
        private async Task<string> GetSimStatus()
        {
            string statusresult = null;
            try
            {
                jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.SE.Username, jasperinfo.SE.Key, _DeviceID, _ICCIDResponse);
                // The chained assignment keeps the raw status for the catch path. If the query
                // itself throws, statusresult is still null and null is returned.
                var result = statusresult = await jasper.GetSimStatus(_DeviceID);

                if (!string.IsNullOrEmpty(result))
                {
                    if (result == "WebException")
                    {
                        return result;
                    }
                    else
                    {
                        DebugMessage.Log(DebugMessageType.JasperSim, "SIM Card status is set to " + result);
                        if (result == "ACTIVATED" || result == "ACTIVATION_READY" || result == "TEST_READY")
                        {
                            return "ACTIVATED";
                        }
                    }
                    
                }
                return result;
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.JasperSim, "SIM Query FailedMessage" + ex.Message);
            }
            return statusresult;
        }

        /// <summary>
        /// No exception handling here, so failures reach the caller.
        /// </summary>
        private async Task<bool> ActivateSim()
        {
            jasper = new JasperRESTAPI(jasperinfo.BaseURL, jasperinfo.SE.Username, jasperinfo.SE.Key, _DeviceID, _ICCIDResponse);
            return await jasper.ActivateSim();
        }

        private void GatherMeterValues()
        {
            // check which environment is more recent...
            var qaAzure = GetHub(EnvironmentType.Staging);
            var liveAzure = GetHub(EnvironmentType.Primary);
            // Both twin queries are waited on synchronously, one after the other.
            var qaLastUpdated = qaAzure.GetLastUpdateFromTwin().GetAwaiter().GetResult();
            var liveLastUpdated = liveAzure.GetLastUpdateFromTwin().GetAwaiter().GetResult();
            var compare = qaLastUpdated.CompareTo(liveLastUpdated);
            // A tie (compare == 0) selects the staging hub; only a strictly later primary
            // timestamp selects the primary hub.
            azure = compare < 0 ? liveAzure : qaAzure;

            // ...then get the MeterValues from that environment
            MeterValues = new Dictionary<KeyValuePair<string, string>, string>();
            // If no device name contains "Hour Meters", MeterValues stays an empty dictionary.
            var MeterDevice = _connectionManager.MachineConfig.Devices.FirstOrDefault(x => x.Name.Contains("Hour Meters"));
            if (MeterDevice != null)
            {
                foreach (var element in MeterDevice.Dashboard.Elements)
                {
                    AddMeterValue(element.Name);
                }
                // Uses indexer assignment, so an existing ("General", "BailMeter") key is
                // overwritten instead of throwing.
                MeterValues[new KeyValuePair<string, string>("General", "BailMeter")] = azure.GetParameterFromTwin("General", "BailMeter").GetAwaiter().GetResult();
            }
        }
    }
}

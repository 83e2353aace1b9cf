/*
 * Works out which of the device's five configured environments the current connection belongs to
 * and stores it in environmentType. Each environment matches only when both the connected endpoint
 * and its name equal that environment's values, and the checks run in a fixed order so the first
 * match wins.
 */
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class UploadingHourSelectedEndpoint
    {
        private void VerifyConnectedEndpoint()
        {
            if (connectedEndpoint != null)
            {
                // Order is Primary, Secondary, Staging, Dev, DevSecondary. If two environments
                // share the same endpoint and name, the earlier one is chosen.
                if (connectedEndpoint == device.Primary.IotHubEndpoint
                    && connectedEndpointName == device.Primary.Name)
                {
                    environmentType = EnvironmentType.Primary;
                }
                else if (connectedEndpoint == device.Secondary.IotHubEndpoint
                         && connectedEndpointName == device.Secondary.Name)
                {
                    environmentType = EnvironmentType.Secondary;
                }
                else if (connectedEndpoint == device.Staging.IotHubEndpoint
                         && connectedEndpointName == device.Staging.Name)
                {
                    environmentType = EnvironmentType.Staging;
                }
                else if (connectedEndpoint == device.Dev.IotHubEndpoint
                         && connectedEndpointName == device.Dev.Name)
                {
                    environmentType = EnvironmentType.Dev;
                }
                else if (connectedEndpoint == device.DevSecondary.IotHubEndpoint
                         && connectedEndpointName == device.DevSecondary.Name)
                {
                    // If no environment matches, environmentType keeps whatever value it held
                    // before this call.
                    environmentType = EnvironmentType.DevSecondary;
                }
            }
            else
            {
                // A null endpoint only logs a message and leaves environmentType unchanged.
                DebugMessage.Log(DebugMessageType.Info, "Endpoint is null.");
            }
        }
    }
}

/*
 * Builds the Azure IoT Hub connection objects for one environment: readers that receive
 * device-to-cloud messages and a sender for cloud-to-device messages. Each is built from the
 * connection settings that the shared device object holds for that environment. The chosen
 * environment's name is then stored in ConnectedEndpointString.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Azure.Library;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
	public partial class UploadingHourSelectedEndpoint
    {
        /// <summary>
        /// Each case assigns only some of the reader and sender fields, so any field a case leaves
        /// out keeps whatever value it had before the call.
        /// </summary>
        private void InitializeCloudModules(EnvironmentType etype)
        {
            switch (etype)
            {
                // Default reads from both the primary and secondary hubs but sends only through
                // the primary hub, labelled prod_primary.
                case EnvironmentType.Default:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Primary.IotHubEventEndpoint, device.Primary.EntityPath, device.Primary.SharedAccessKeyName, device.Primary.SharedAccessKey, prod_primary);
                    readDeviceToCloud_secondary = new AzureReadDevicesToCloud(device.Secondary.IotHubEventEndpoint, device.Secondary.EntityPath, device.Secondary.SharedAccessKeyName, device.Secondary.SharedAccessKey, prod_secondary);
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, prod_primary, device.Primary.IotHubConnectionString);
                    break;
                // Secondary reads from both hubs like Default, but it assigns the secondary sender
                // instead of the primary one, so cloudToDevice_primary is left unchanged here.
                case EnvironmentType.Secondary:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Primary.IotHubEventEndpoint, device.Primary.EntityPath, device.Primary.SharedAccessKeyName, device.Primary.SharedAccessKey, prod_primary);
                    readDeviceToCloud_secondary = new AzureReadDevicesToCloud(device.Secondary.IotHubEventEndpoint, device.Secondary.EntityPath, device.Secondary.SharedAccessKeyName, device.Secondary.SharedAccessKey, prod_secondary);
                    cloudToDevice_secondary = new AzureCloudToDeviceMessages(_deviceID, prod_secondary, device.Secondary.IotHubConnectionString);
                    break;
                // Non-production cases use one hub only. The reader gets a literal label, while
                // the sender is named by connectedEndpointName rather than by that label.
                case EnvironmentType.Staging:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Staging.IotHubEventEndpoint, device.Staging.EntityPath, device.Staging.SharedAccessKeyName, device.Staging.SharedAccessKey, "staging");
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, connectedEndpointName, device.Staging.IotHubConnectionString);
                    break;
                case EnvironmentType.Dev:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Dev.IotHubEventEndpoint, device.Dev.EntityPath, device.Dev.SharedAccessKeyName, device.Dev.SharedAccessKey, "dev");
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, connectedEndpointName, device.Dev.IotHubConnectionString);
                    break;
                // DevPrimary builds exactly the same objects from device.Dev as the Dev case.
                case EnvironmentType.DevPrimary:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Dev.IotHubEventEndpoint, device.Dev.EntityPath, device.Dev.SharedAccessKeyName, device.Dev.SharedAccessKey, "dev");
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, connectedEndpointName, device.Dev.IotHubConnectionString);
                    break;
                case EnvironmentType.DevSecondary:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.DevSecondary.IotHubEventEndpoint, device.DevSecondary.EntityPath, device.DevSecondary.SharedAccessKeyName, device.DevSecondary.SharedAccessKey, "devSecondary");
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, connectedEndpointName, device.DevSecondary.IotHubConnectionString);
                    break;
                // Primary builds only the primary reader, with no secondary reader as Default has.
                case EnvironmentType.Primary:
                    readDeviceToCloud_primary = new AzureReadDevicesToCloud(device.Primary.IotHubEventEndpoint, device.Primary.EntityPath, device.Primary.SharedAccessKeyName, device.Primary.SharedAccessKey, prod_primary);
                    cloudToDevice_primary = new AzureCloudToDeviceMessages(_deviceID, prod_primary, device.Primary.IotHubConnectionString);
                    break;
            }

            // Stores the enum member's name, for example "Staging". This runs even for a value no
            // case matches, when no connection objects were built.
            ConnectedEndpointString = etype.ToString();

        }
    }
}

using System;
using Gardanix.Galileo.Azure.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {

        /// <summary>
        /// Builds a provisioning helper for one environment. Every branch passes the same
        /// registration, endorsement key and device identifiers; only the settings set differs.
        /// </summary>
        private AzureProvisioning GetHub(EnvironmentType eType)
        {
            switch (eType)
            {
                // Production uses Primary, Regression uses Secondary, UAT uses Staging, DevGreen
                // uses Dev and DevBlue uses DevSecondary.
                case EnvironmentType.Production:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                case EnvironmentType.Regression:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                case EnvironmentType.UAT:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Staging.ConnectionString, dps.Staging.IotHubConnectionString);
                case EnvironmentType.DevGreen:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Dev.ConnectionString, dps.Dev.IotHubConnectionString);
                case EnvironmentType.DevBlue:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.DevSecondary.ConnectionString, dps.DevSecondary.IotHubConnectionString);
                // Any other value throws instead of falling back, so no device is registered
                // against an unintended environment.
                default:
                    throw new ArgumentException("Invalid eType");
            }
        }
        
    }
}

/*
 * Builds an AzureProvisioning for a chosen environment by choosing one connection-string pair from
 * dps and joining it with the registration ID, endorsement key and device ID held in this view
 * model.
 */
using System;
using Gardanix.Galileo.Azure.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {

        /// <summary>
        /// Each call creates a new AzureProvisioning that carries whatever values those three
        /// fields hold when it is called.
        /// </summary>
        private AzureProvisioning GetHub(EnvironmentType eType)
        {
            switch (eType)
            {
                // Default and Primary use Primary, Secondary uses Secondary, Staging uses Staging, Dev
                // and DevPrimary use Dev and DevSecondary uses DevSecondary.
                case EnvironmentType.Default:
                case EnvironmentType.Primary:
                    // Each case passes the chosen entry's ConnectionString and then its
                    // IotHubConnectionString, so both strings come from the same dps entry.
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                case EnvironmentType.Secondary:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                case EnvironmentType.Staging:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Staging.ConnectionString, dps.Staging.IotHubConnectionString);
                case EnvironmentType.Dev:
                case EnvironmentType.DevPrimary:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.Dev.ConnectionString, dps.Dev.IotHubConnectionString);
                case EnvironmentType.DevSecondary:
                    return new AzureProvisioning(_RegistrationIDResponse, _EndorsementKeyResponse, _DeviceID, dps.DevSecondary.ConnectionString, dps.DevSecondary.IotHubConnectionString);
                // An EnvironmentType value not listed above, such as an integer cast to the enum,
                // throws an ArgumentException instead of returning null.
                default:
                    throw new ArgumentException("Invalid eType");
            }
        }
        
    }
}

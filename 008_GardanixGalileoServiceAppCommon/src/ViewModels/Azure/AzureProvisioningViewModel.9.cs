using Gardanix.Galileo.Azure.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    /// <summary>
    /// A View Model for provisioning to the Azure environment.
    /// </summary>
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Clears registrations on every hub that belongs to the chosen environment, one hub at a
        /// time in the order listed.
        /// </summary>
        public async void ProvisionProductionAsync(EnvironmentType environment)
        {
            switch (environment)
            {
                case EnvironmentType.Production:
                    {
                        // Each call takes both connection strings from the same hub entry, so the
                        // two always describe one hub.
                        await CleanUpRegistration(_hubSettings.Primary.ConnectionString, _hubSettings.Primary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.ProductionSecondary:
                    {
                        await CleanUpRegistration(_hubSettings.Secondary.ConnectionString, _hubSettings.Secondary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.Staging:
                    {
                        await CleanUpRegistration(_hubSettings.Staging.ConnectionString, _hubSettings.Staging.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.Dev:
                    {
                        // Dev covers both dev hubs, while DevPrimary and DevSecondary each cover
                        // only one of them.
                        await CleanUpRegistration(_hubSettings.Dev.ConnectionString, _hubSettings.Dev.IotHubConnectionString);
                        // This runs only after the primary clean-up completes, and is skipped if
                        // that call throws.
                        await CleanUpRegistration(_hubSettings.DevSecondary.ConnectionString, _hubSettings.DevSecondary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.DevPrimary:
                    {
                        await CleanUpRegistration(_hubSettings.Dev.ConnectionString, _hubSettings.Dev.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.DevSecondary:
                    {
                        await CleanUpRegistration(_hubSettings.DevSecondary.ConnectionString, _hubSettings.DevSecondary.IotHubConnectionString);
                        break;
                    }
                default:
                    {
                        // Any value not listed above clears both production hubs, primary first.
                        await CleanUpRegistration(_hubSettings.Primary.ConnectionString, _hubSettings.Primary.IotHubConnectionString);
                        await CleanUpRegistration(_hubSettings.Secondary.ConnectionString, _hubSettings.Secondary.IotHubConnectionString);
                        break;
                    }
            }
        }
    }
}

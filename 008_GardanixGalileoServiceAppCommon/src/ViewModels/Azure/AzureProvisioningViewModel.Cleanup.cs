/*
 * Cleans up device registrations for the Azure environment selected by the caller, taking each
 * pair of provisioning and IoT hub connection strings from the dps field and awaiting
 * CleanUpRegistration with them. Most environment values map to a single pair, while Dev and the
 * default branch each clean two pairs in a fixed order.
 */
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    /// <summary>
    /// A View Model for provisioning to the Azure environment.
    /// </summary>
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Cleanups are awaited one after another, so in the two-pair cases the second starts only
        /// after the first completes, and an exception from the first skips the second.
        /// </summary>
        public async Task ProvisionProductionAsync(EnvironmentType environment)
        {
            switch (environment)
            {
                case EnvironmentType.Primary:
                    {
                        await CleanUpRegistration(dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.Secondary:
                    {
                        await CleanUpRegistration(dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.Staging:
                    {
                        await CleanUpRegistration(dps.Staging.ConnectionString, dps.Staging.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.Dev:
                    {
                        // Dev cleans both dev pairs, Dev first and then DevSecondary, whereas
                        // DevPrimary and DevSecondary below clean just one of them.
                        await CleanUpRegistration(dps.Dev.ConnectionString, dps.Dev.IotHubConnectionString);
                        await CleanUpRegistration(dps.DevSecondary.ConnectionString, dps.DevSecondary.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.DevPrimary:
                    {
                        await CleanUpRegistration(dps.Dev.ConnectionString, dps.Dev.IotHubConnectionString);
                        break;
                    }
                case EnvironmentType.DevSecondary:
                    {
                        await CleanUpRegistration(dps.DevSecondary.ConnectionString, dps.DevSecondary.IotHubConnectionString);
                        break;
                    }
                // Any value not matched above cleans Primary and then Secondary, so an unlisted
                // environment touches both of those pairs.
                default:
                    {
                        await CleanUpRegistration(dps.Primary.ConnectionString, dps.Primary.IotHubConnectionString);
                        await CleanUpRegistration(dps.Secondary.ConnectionString, dps.Secondary.IotHubConnectionString);
                        break;
                    }
            }
        }
    }
}

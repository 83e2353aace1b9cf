/*
 * Manages one device's TPM individual enrollment in the Device Provisioning Service and its
 * identity and twin in the IoT Hub registry, using clients built from the constructor's two
 * connection strings. The registration id, endorsement key and device id are fixed at construction
 * and used by most methods; a few take an explicit id instead. Values gathered with SetParameters
 * sit in one collection. StartProvisioning uses that collection as the new enrollment's initial
 * desired twin, and UpdateIndividualEnrollmentAsync writes it over a stored one. Every public
 * async method catches its exceptions and reports through Status, EnrollmentErrorMessage or a
 * fallback return value, so callers inspect these after each await.
 */
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Provisioning.Service;
using Microsoft.Azure.Devices.Shared;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Gardanix.Galileo.Azure.Library
{
    public class AzureProvisioning
    {
        #region Properties
        /// <summary>
        /// Keeps the last caught exception's message. Success does not clear it, and the existence
        /// checks never set it.
        /// </summary>
        public string EnrollmentErrorMessage { get; set; }

        private string _registrationId;

        private string _tpmEndorsementKey;

        private ProvisioningServiceClient _provisioningServiceClient;

        private RegistryManager _registryManagerClient;

        private string _deviceId;

        /// <summary>
        /// Desired twin values collected by SetParameters. They persist for the instance's lifetime
        /// and feed both enrollment creation and UpdateIndividualEnrollmentAsync.
        /// </summary>
        private TwinCollection parameters = null;

        public AzureProvisioningStatus Status { get; set; }

        /// <summary>
        /// Starts as Disabled. StartProvisioning sets it to Enabled just before creating the
        /// enrollment, which is the only place an enrollment is created.
        /// </summary>
        private ProvisioningStatus OptionalProvisioningStatus = ProvisioningStatus.Disabled;

        #endregion

        #region Constructor
        public AzureProvisioning(string registrationId, string tpmEndorsementKey, string deviceId, string path, string iotPath)
        {
            _registrationId = registrationId;
            _tpmEndorsementKey = tpmEndorsementKey;
            _deviceId = deviceId;
            Status = AzureProvisioningStatus.NotStarted;
            // path is the Provisioning Service connection string and iotPath is the IoT Hub
            // registry connection string.
            _provisioningServiceClient = ProvisioningServiceClient.CreateFromConnectionString(path);
            _registryManagerClient = RegistryManager.CreateFromConnectionString(iotPath);
            parameters = new TwinCollection();
        }
        #endregion

        #region Method
        public async Task StartProvisioning()
        {
            try
            {
                OptionalProvisioningStatus = ProvisioningStatus.Enabled;
                await CreateIndividualEnrollmentTpmAsync().ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        private async Task CreateIndividualEnrollmentTpmAsync()
        {
            // The enrollment is attested by the device's TPM endorsement key, and the registration
            // id identifies it in the service.
            Attestation attestation = new TpmAttestation(_tpmEndorsementKey);

            IndividualEnrollment individualEnrollment = new IndividualEnrollment(_registrationId, attestation)
            {
                DeviceId = _deviceId,
                ProvisioningStatus = OptionalProvisioningStatus,
                InitialTwinState = new TwinState(null, parameters)
            };

            // CreateOrUpdate means a repeat call replaces an existing enrollment with the same
            // registration id instead of failing.
            await _provisioningServiceClient.CreateOrUpdateIndividualEnrollmentAsync(individualEnrollment).ConfigureAwait(false);
        }

        public async Task DisableIndividualEnrollment(bool isDisable)
        {
            try
            {
                // Reads the stored enrollment, changes only its provisioning status (true gives
                // Disabled, false gives Enabled) and writes it back, so its other settings are
                // preserved.
                IndividualEnrollment individualEnrollment = await GetIndividualEnrollmentInfoAsync(this._registrationId).ConfigureAwait(false);
                if (isDisable) individualEnrollment.ProvisioningStatus = ProvisioningStatus.Disabled; else individualEnrollment.ProvisioningStatus = ProvisioningStatus.Enabled;
                await _provisioningServiceClient.CreateOrUpdateIndividualEnrollmentAsync(individualEnrollment).ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        public async Task CheckIfTheDeviceIsAlreadyExist(string registrationid)
        {
            try
            {
                IndividualEnrollment individualEnrollment = await GetIndividualEnrollmentInfoAsync(registrationid).ConfigureAwait(false);
                // An enrollment without an ETag leaves Status at its previous value.
                if (individualEnrollment.ETag != null) Status = AzureProvisioningStatus.Found;
            }
            catch (Exception ex)
            {
                // The outcome is chosen from the exception text: a message containing "Not Found"
                // means NotFound and anything else means Error. EnrollmentErrorMessage is left
                // untouched.
                if (ex.Message.Contains("Not Found"))
                    Status = AzureProvisioningStatus.NotFound;
                else
                    Status = AzureProvisioningStatus.Error;
            }
        }

        private async Task<IndividualEnrollment> GetIndividualEnrollmentInfoAsync(string registrationid)
        {
            return await _provisioningServiceClient.GetIndividualEnrollmentAsync(registrationid).ConfigureAwait(false);
        }

        public async Task CheckIfTheDeviceExistsAlreadyViaDeviceID(string deviceid)
        {
            try
            {
                var query = await GetIndividualEnrollmentFromQuery(deviceid).ConfigureAwait(false);
                // Status becomes Found only when the result holds at least one entry.
                if (query.Items != null && query.Items.Any())
                    Status = AzureProvisioningStatus.Found;
                else
                    Status = AzureProvisioningStatus.NotFound;
                
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Not Found"))
                    Status = AzureProvisioningStatus.NotFound;
                else
                    Status = AzureProvisioningStatus.Error;
            }
        }

        private async Task<Microsoft.Azure.Devices.Provisioning.Service.QueryResult> GetIndividualEnrollmentFromQuery(string deviceid)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added for a
            // quote is not doubled again. O'Brien becomes O\'Brien and a\b becomes a\\b, while the
            // other order would give O\\'Brien and close the string early. A null id queries for
            // an empty deviceId.
            string escapedDeviceId = (deviceid ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            // Only the first page from NextAsync is read, which is enough to tell whether any
            // enrollment matches.
            return await _provisioningServiceClient.CreateIndividualEnrollmentQuery(
                new QuerySpecification($"SELECT * FROM enrollments WHERE deviceId = '{escapedDeviceId}'")).NextAsync().ConfigureAwait(false);
        }

        public async Task UpdateSpecificParameterIndividualEnrollmentAsync(string key,string value)
        {
            try
            {
               var individualEnrollment = await this.GetIndividualEnrollmentInfoAsync(this._registrationId).ConfigureAwait(false);
                // Changes one key in the stored enrollment's initial desired properties and keeps
                // its other keys. An enrollment with no initial twin state throws here and ends as
                // Error.
                individualEnrollment.InitialTwinState.DesiredProperties[key] = value;
                await _provisioningServiceClient.CreateOrUpdateIndividualEnrollmentAsync(individualEnrollment).ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        public async Task UpdateIndividualEnrollmentAsync()
        {
            try
            {
                var individualEnrollment = await this.GetIndividualEnrollmentInfoAsync(this._registrationId).ConfigureAwait(false);
                // Replaces the stored desired properties wholesale with the local collection, so
                // keys held only in the service and never set through SetParameters are dropped.
                individualEnrollment.InitialTwinState.DesiredProperties = parameters;
                await _provisioningServiceClient.CreateOrUpdateIndividualEnrollmentAsync(individualEnrollment).ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        public async Task DeleteIndividualEnrollment()
        {
            try
            {
                await _provisioningServiceClient.DeleteIndividualEnrollmentAsync(this._registrationId).ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        /// <summary>
        /// Targets the given registration id instead of the instance's own.
        /// </summary>
        public async Task DeleteIndividualEnrollment(string registrationId)
        {
            try
            {
                await _provisioningServiceClient.DeleteIndividualEnrollmentAsync(registrationId);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }
        public async Task GetIndividualIoTEnrollment()
        {
            try
            {
                // A missing device may surface as a null result or as an exception containing "Not
                // Found"; both end as NotFound. A device with no ETag leaves Status unchanged.
                var response = await _registryManagerClient.GetDeviceAsync(_deviceId).ConfigureAwait(false);
                if (response != null && response.ETag != null)
                {
                    Status = AzureProvisioningStatus.Found;
                }
                else if (response == null)
                {
                    Status = AzureProvisioningStatus.NotFound;
                }
            }
            catch (Exception ex)
            {
                // Errors without "Not Found" in the message set Status to Error.
                if (ex.Message.Contains("Not Found"))
                    Status = AzureProvisioningStatus.NotFound;
                else
                    Status = AzureProvisioningStatus.Error;
            }
        }

        public async Task DeleteIndividualIoTEnrollment()
        {
            try
            {
                // Removes the device identity from the IoT Hub registry. Its provisioning
                // enrollment is separate and stays until it is deleted on its own.
                await _registryManagerClient.RemoveDeviceAsync(_deviceId).ConfigureAwait(false);
                Status = AzureProvisioningStatus.Success;
            }
            catch (Exception ex)
            {
                Status = AzureProvisioningStatus.Error;
                this.EnrollmentErrorMessage = ex.Message;
            }
        }

        public TwinCollection SetParameters(string key, string value)
        {
            // Writes into the shared collection, so repeated calls accumulate and a repeated key
            // keeps the latest value: setting "mode" to "a" and then to "b" leaves "b".
            parameters[key] = value;
            return parameters;
        }

        public async Task<string> GetParameterFromTwin(string property, string key)
        {
            try
            {
                Twin twin = await _registryManagerClient.GetTwinAsync(_deviceId).ConfigureAwait(false);
                // Reads reported[property][key]. Any failure while fetching the twin or indexing
                // it returns null and sets Status to Error.
                return twin.Properties.Reported[property][key];
            }
            catch(Exception ex)
            {
                this.EnrollmentErrorMessage = ex.Message;
                this.Status = AzureProvisioningStatus.Error;
                return null;
            }
        }
        
        public async Task<DateTime> GetLastUpdateFromTwin()
        {
            try
            {
                Twin twin = await _registryManagerClient.GetTwinAsync(_deviceId).ConfigureAwait(false);
                // Returns when the desired properties last changed. On failure it returns
                // DateTime.MinValue and records the message but leaves Status unchanged.
                return twin.Properties.Desired.GetMetadata().LastUpdated;
            }
            catch(Exception ex)
            {
                this.EnrollmentErrorMessage = ex.Message;

                return DateTime.MinValue;
            }
        }
        #endregion
    }
}

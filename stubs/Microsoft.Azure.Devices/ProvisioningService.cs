// Stand-in for Microsoft.Azure.Devices.Provisioning.Service (DPS service SDK): individual
// enrollments of a provisioning service, kept in memory per service host; and for
// Microsoft.Azure.Devices.Provisioning.Client, the machine's registration against them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Service
{
    public enum ProvisioningStatus { Enabled, Disabled }

    public abstract class Attestation { }

    public class TpmAttestation : Attestation
    {
        public TpmAttestation(string endorsementKey) { EndorsementKey = endorsementKey; }
        public string EndorsementKey { get; }
    }

    public class IndividualEnrollment
    {
        public IndividualEnrollment(string registrationId, Attestation attestation) { RegistrationId = registrationId; Attestation = attestation; }
        public string RegistrationId { get; }
        public Attestation Attestation { get; set; }
        public string DeviceId { get; set; }
        public ProvisioningStatus? ProvisioningStatus { get; set; }
        public TwinState InitialTwinState { get; set; }
        public string ETag { get; internal set; }

        internal IndividualEnrollment Copy()
        {
            var twin = InitialTwinState == null ? null : new TwinState(InitialTwinState.Tags?.Copy(), InitialTwinState.DesiredProperties?.Copy());
            return new IndividualEnrollment(RegistrationId, Attestation) { DeviceId = DeviceId, ProvisioningStatus = ProvisioningStatus, InitialTwinState = twin, ETag = ETag };
        }
    }

    public class ProvisioningServiceClientHttpException : Exception
    {
        public ProvisioningServiceClientHttpException(string message) : base(message) { }
    }

    public class QuerySpecification
    {
        public QuerySpecification(string query) { Query = query; }
        public string Query { get; }
    }

    public class QueryResult
    {
        public IEnumerable<object> Items { get; set; }
        public string ContinuationToken { get; set; }
    }

    public class Query
    {
        readonly Func<QueryResult> run;
        internal Query(Func<QueryResult> run) { this.run = run; }
        public Task<QueryResult> NextAsync() => Task.FromResult(run());
    }

    public class ProvisioningServiceClient
    {
        readonly Dictionary<string, IndividualEnrollment> enrollments;
        ProvisioningServiceClient(Dictionary<string, IndividualEnrollment> enrollments) { this.enrollments = enrollments; }

        public static ProvisioningServiceClient CreateFromConnectionString(string connectionString)
        {
            return new ProvisioningServiceClient(Cloud.Enrollments(Cloud.Parse(connectionString)["HostName"]));
        }

        /// <summary>
        /// The ETag of the given enrollment is never checked here, and a new one is issued on every
        /// write.
        /// </summary>
        public Task<IndividualEnrollment> CreateOrUpdateIndividualEnrollmentAsync(IndividualEnrollment individualEnrollment)
        {
            var stored = individualEnrollment.Copy();
            stored.ETag = Guid.NewGuid().ToString();
            lock (enrollments) enrollments[stored.RegistrationId] = stored;
            return Task.FromResult(stored.Copy());
        }

        public Task<IndividualEnrollment> GetIndividualEnrollmentAsync(string registrationId)
        {
            lock (enrollments)
            {
                if (!enrollments.TryGetValue(registrationId, out var e)) throw new ProvisioningServiceClientHttpException("Not Found");
                return Task.FromResult(e.Copy());
            }
        }

        public Task DeleteIndividualEnrollmentAsync(string registrationId)
        {
            lock (enrollments)
                if (!enrollments.Remove(registrationId)) throw new ProvisioningServiceClientHttpException("Not Found");
            return Task.CompletedTask;
        }

        /// <summary>Reads an optional "WHERE field = value" on deviceId or registrationId.</summary>
        public Query CreateIndividualEnrollmentQuery(QuerySpecification querySpecification)
        {
            var where = Regex.Match(querySpecification.Query, @"WHERE\s+(\w+)\s*=\s*'?([^']*?)'?\s*$", RegexOptions.IgnoreCase);
            return new Query(() =>
            {
                lock (enrollments)
                    return new QueryResult
                    {
                        Items = enrollments.Values.Where(e => !where.Success || where.Groups[2].Value ==
                            (where.Groups[1].Value.Equals("deviceId", StringComparison.OrdinalIgnoreCase) ? e.DeviceId : e.RegistrationId))
                            .Select(e => (object)e.Copy()).ToList()
                    };
            });
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    using Microsoft.Azure.Devices.Provisioning.Service;

    public enum ProvisioningRegistrationStatusType { Unassigned, Assigning, Assigned, Failed, Disabled }

    public class DeviceRegistrationResult
    {
        public string RegistrationId { get; set; }
        public string AssignedHub { get; set; }
        public string DeviceId { get; set; }
        public ProvisioningRegistrationStatusType Status { get; set; }
    }

    /// <summary>
    /// The machine's side of DPS: registers with its TPM endorsement key. The DPS host and the hub
    /// it allocates to (a link set up in the portal for a real DPS) are named by the caller.
    /// </summary>
    public class ProvisioningDeviceClient
    {
        readonly string dpsHost, hubHost, registrationId, endorsementKey;
        ProvisioningDeviceClient(string dpsHost, string hubHost, string registrationId, string endorsementKey)
        {
            this.dpsHost = dpsHost; this.hubHost = hubHost; this.registrationId = registrationId; this.endorsementKey = endorsementKey;
        }

        public static ProvisioningDeviceClient Create(string provisioningHost, string linkedHubHost, string registrationId, string endorsementKey)
        {
            return new ProvisioningDeviceClient(provisioningHost, linkedHubHost, registrationId, endorsementKey);
        }

        /// <summary>Registers the device of an enabled enrollment whose key matches, its twin seeded from the enrollment.</summary>
        public Task<DeviceRegistrationResult> RegisterAsync()
        {
            var result = new DeviceRegistrationResult { RegistrationId = registrationId, Status = ProvisioningRegistrationStatusType.Failed };
            var enrollments = Cloud.Enrollments(dpsHost);
            IndividualEnrollment e;
            lock (enrollments) enrollments.TryGetValue(registrationId, out e);
            if (e == null || (e.Attestation as TpmAttestation)?.EndorsementKey != endorsementKey) return Task.FromResult(result);
            if (e.ProvisioningStatus == ProvisioningStatus.Disabled)
            {
                result.Status = ProvisioningRegistrationStatusType.Disabled;
                return Task.FromResult(result);
            }
            var hub = Cloud.Hub(hubHost);
            var deviceId = e.DeviceId ?? registrationId;
            lock (hub)
            {
                hub.Devices[deviceId] = new Device(deviceId) { ETag = Guid.NewGuid().ToString() };
                var twin = new Twin(deviceId) { ETag = Guid.NewGuid().ToString() };
                // Only the desired properties are seeded here; DPS also applies the enrollment's
                // initial tags to the new device's twin.
                if (e.InitialTwinState?.DesiredProperties != null) twin.Properties.Desired = e.InitialTwinState.DesiredProperties.Copy();
                hub.Twins[deviceId] = twin;
            }
            result.AssignedHub = hubHost; result.DeviceId = deviceId; result.Status = ProvisioningRegistrationStatusType.Assigned;
            return Task.FromResult(result);
        }
    }
}

// Stand-in for Microsoft.Azure.Devices (IoT Hub service SDK): RegistryManager, ServiceClient,
// cloud-to-device messages and their delivery feedback, over the in-memory hubs of Cloud.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Common.Exceptions;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices
{
    public class Device
    {
        public Device(string id) { Id = id; }
        public string Id { get; }
        public string ETag { get; internal set; }
    }

    public class RegistryManager
    {
        readonly IotHub hub;
        RegistryManager(IotHub hub) { this.hub = hub; }

        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            return new RegistryManager(Cloud.Hub(Cloud.Parse(connectionString)["HostName"]));
        }

        /// <summary>Null when no device has that id, as the service answers.</summary>
        public Task<Device> GetDeviceAsync(string deviceId)
        {
            lock (hub) return Task.FromResult(hub.Devices.TryGetValue(deviceId, out var d) ? d : null);
        }

        public Task RemoveDeviceAsync(string deviceId)
        {
            lock (hub)
            {
                if (!hub.Devices.Remove(deviceId)) throw new DeviceNotFoundException(deviceId);
                hub.Twins.Remove(deviceId);
            }
            return Task.CompletedTask;
        }

        public Task<Twin> GetTwinAsync(string deviceId)
        {
            lock (hub)
            {
                if (!hub.Twins.TryGetValue(deviceId, out var twin)) throw new DeviceNotFoundException(deviceId);
                return Task.FromResult(twin);
            }
        }
    }

    public enum DeliveryAcknowledgement { None, PositiveOnly, NegativeOnly, Full }

    public class Message
    {
        readonly byte[] body;
        public Message() : this(new byte[0]) { }
        public Message(byte[] byteArray) { body = byteArray; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public DeliveryAcknowledgement Ack { get; set; }
        /// <summary>
        /// Each message gets a fresh GUID here; in the SDK MessageId stays null unless set.
        /// </summary>
        public string MessageId { get; set; } = Guid.NewGuid().ToString();
        public byte[] GetBytes() => body;
    }

    public class ServiceClient
    {
        readonly IotHub hub;
        bool closed;
        ServiceClient(IotHub hub) { this.hub = hub; }

        public static ServiceClient CreateFromConnectionString(string connectionString)
        {
            return new ServiceClient(Cloud.Hub(Cloud.Parse(connectionString)["HostName"]));
        }

        public Task SendAsync(string deviceId, Message message)
        {
            if (closed) throw new ObjectDisposedException(nameof(ServiceClient));
            // Any device ID is queued, registered or not; the service rejects a send to an unknown
            // device with DeviceNotFoundException.
            lock (hub) hub.QueueOf(deviceId).Enqueue(message);
            return Task.CompletedTask;
        }

        public FeedbackReceiver<FeedbackBatch> GetFeedbackReceiver() => new FeedbackReceiver<FeedbackBatch>(hub);

        public Task CloseAsync()
        {
            closed = true;
            return Task.CompletedTask;
        }
    }

    public class FeedbackReceiver<T> where T : FeedbackBatch
    {
        readonly IotHub hub;
        internal FeedbackReceiver(IotHub hub) { this.hub = hub; }

        /// <summary>The oldest batch not yet completed, or null when none comes within the wait.</summary>
        public Task<T> ReceiveAsync()
        {
            // The same oldest batch comes back on every call until completed; the service locks a
            // received batch so the next receive gets another.
            return Cloud.WaitFor(() => { lock (hub) return (T)hub.Feedback.FirstOrDefault(); });
        }

        public Task CompleteAsync(T feedback)
        {
            lock (hub) hub.Feedback.Remove(feedback);
            return Task.CompletedTask;
        }
    }

    public class FeedbackBatch
    {
        public DateTime EnqueuedTime { get; set; }
        public IEnumerable<FeedbackRecord> Records { get; set; } = new FeedbackRecord[0];
    }

    public enum FeedbackStatusCode { Success, Expired, DeliveryCountExceeded, Rejected, Purged }

    public class FeedbackRecord
    {
        public string OriginalMessageId { get; set; }
        public string DeviceId { get; set; }
        public FeedbackStatusCode StatusCode { get; set; }
        public DateTime EnqueuedTimeUtc { get; set; }
    }
}

namespace Microsoft.Azure.Devices.Common.Exceptions
{
    public class DeviceNotFoundException : Exception
    {
        public DeviceNotFoundException(string deviceId) : base($"Device {deviceId} Not Found") { }
    }
}

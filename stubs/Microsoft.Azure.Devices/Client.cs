// Stand-in for Microsoft.Azure.Devices.Client (IoT Hub device SDK): the machine's side of its hub,
// receiving cloud-to-device messages, sending events and reporting twin properties.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.EventHubs;

namespace Microsoft.Azure.Devices.Client
{
    public class Message
    {
        readonly byte[] body;
        public Message(byte[] byteArray) { body = byteArray; }
        public IDictionary<string, string> Properties { get; } = new Dictionary<string, string>();
        public string MessageId { get; set; }
        internal Devices.Message Sent { get; set; }
        public byte[] GetBytes() => body;
    }

    public class DeviceClient
    {
        readonly IotHub hub;
        readonly string deviceId;
        DeviceClient(IotHub hub, string deviceId) { this.hub = hub; this.deviceId = deviceId; }

        /// <summary>Takes "HostName=...;DeviceId=...;SharedAccessKey=...".</summary>
        public static DeviceClient CreateFromConnectionString(string connectionString)
        {
            // The SharedAccessKey is parsed but never checked, unlike the SDK, which authenticates
            // with it.
            var parts = Cloud.Parse(connectionString);
            return new DeviceClient(Cloud.Hub(parts["HostName"]), parts["DeviceId"]);
        }

        /// <summary>The next cloud-to-device message, or null when none comes within the wait.</summary>
        public Task<Message> ReceiveAsync()
        {
            return Cloud.WaitFor(() =>
            {
                lock (hub)
                {
                    var queue = hub.QueueOf(deviceId);
                    if (queue.Count == 0) return null;
                    var sent = queue.Dequeue();
                    var message = new Message(sent.GetBytes()) { MessageId = sent.MessageId, Sent = sent };
                    foreach (var p in sent.Properties) message.Properties.Add(p.Key, p.Value);
                    return message;
                }
            });
        }

        /// <summary>Settles the message; a positive acknowledgement asked for goes to the hub's feedback.</summary>
        public Task CompleteAsync(Message message)
        {
            var ack = message.Sent.Ack;
            // Feedback is added at once as a batch of one record; IoT Hub gathers feedback records
            // into batches and delivers them later.
            if (ack == DeliveryAcknowledgement.Full || ack == DeliveryAcknowledgement.PositiveOnly)
                lock (hub)
                    hub.Feedback.Add(new FeedbackBatch
                    {
                        EnqueuedTime = System.DateTime.UtcNow,
                        Records = new[] { new FeedbackRecord { DeviceId = deviceId, OriginalMessageId = message.MessageId, StatusCode = FeedbackStatusCode.Success, EnqueuedTimeUtc = System.DateTime.UtcNow } }
                    });
            return Task.CompletedTask;
        }

        /// <summary>Sends the messages as events of the hub's event stream, in one go.</summary>
        public Task SendEventBatchAsync(IEnumerable<Message> messages)
        {
            lock (hub)
                foreach (var m in messages)
                {
                    var data = new EventData(m.GetBytes());
                    foreach (var p in m.Properties) data.Properties.Add(p.Key, p.Value);
                    hub.Enqueue(deviceId, data);
                }
            return Task.CompletedTask;
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            lock (hub)
            {
                if (!hub.Twins.TryGetValue(deviceId, out var twin)) throw new Common.Exceptions.DeviceNotFoundException(deviceId);
                twin.Properties.Reported.Merge(reportedProperties);
            }
            return Task.CompletedTask;
        }
    }
}

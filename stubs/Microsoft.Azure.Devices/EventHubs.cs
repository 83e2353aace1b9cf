// Stand-in for Microsoft.Azure.EventHubs: reads a hub's device-to-cloud events through its
// event hub (named like the hub), per partition and consumer group.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Devices;

namespace Microsoft.Azure.EventHubs
{
    public class EventHubsException : Exception
    {
        public EventHubsException(string message, string errorSource) : base(message) { ErrorSource = errorSource; }
        public string ErrorSource { get; }
    }

    public class EventHubsConnectionStringBuilder
    {
        public EventHubsConnectionStringBuilder(Uri endpointAddress, string entityPath, string sharedAccessKeyName, string sharedAccessKey)
        {
            Endpoint = endpointAddress; EntityPath = entityPath; SasKeyName = sharedAccessKeyName; SasKey = sharedAccessKey;
        }
        public Uri Endpoint { get; set; }
        public string EntityPath { get; set; }
        public string SasKeyName { get; set; }
        public string SasKey { get; set; }
        public override string ToString() => $"Endpoint={Endpoint};SharedAccessKeyName={SasKeyName};SharedAccessKey={SasKey};EntityPath={EntityPath}";
    }

    public class EventHubRuntimeInformation
    {
        public string Path { get; set; }
        public int PartitionCount { get; set; }
        public string[] PartitionIds { get; set; }
    }

    public class EventPosition
    {
        internal DateTime EnqueuedUtc;
        public static EventPosition FromEnqueuedTime(DateTime enqueuedTime) => new EventPosition { EnqueuedUtc = enqueuedTime.ToUniversalTime() };
    }

    public class EventData
    {
        public EventData(byte[] array) { Body = new ArraySegment<byte>(array); }
        public ArraySegment<byte> Body { get; }
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        public SystemPropertiesCollection SystemProperties { get; internal set; }

        public sealed class SystemPropertiesCollection : Dictionary<string, object>
        {
            internal SystemPropertiesCollection(long sequenceNumber, DateTime enqueuedTimeUtc)
            {
                SequenceNumber = sequenceNumber; EnqueuedTimeUtc = enqueuedTimeUtc;
                this["x-opt-sequence-number"] = sequenceNumber;
                this["x-opt-enqueued-time"] = enqueuedTimeUtc;
            }
            public long SequenceNumber { get; }
            public DateTime EnqueuedTimeUtc { get; }
        }
    }

    public class EventHubClient
    {
        readonly string path;
        EventHubClient(string path) { this.path = path; }

        public static EventHubClient CreateFromConnectionString(string connectionString)
        {
            return new EventHubClient(Cloud.Parse(connectionString)["EntityPath"]);
        }

        internal IotHub Hub => Cloud.ExistingHub(path) ?? throw new EventHubsException($"The messaging entity '{path}' could not be found.", path);

        public Task<EventHubRuntimeInformation> GetRuntimeInformationAsync()
        {
            var count = Hub.Partitions.Length;
            return Task.FromResult(new EventHubRuntimeInformation { Path = path, PartitionCount = count, PartitionIds = Enumerable.Range(0, count).Select(i => i.ToString()).ToArray() });
        }

        public PartitionReceiver CreateReceiver(string consumerGroupName, string partitionId, EventPosition eventPosition)
        {
            // The consumer group name is ignored in this stub, so receivers in different groups
            // share nothing but the partition; the library reads through the named consumer group
            // and fails on one that does not exist.
            return new PartitionReceiver(Hub.Partitions[int.Parse(partitionId)], Hub, eventPosition);
        }

        /// <summary>
        /// Nothing is closed in this stub and the client stays usable, unlike the library, where
        /// CloseAsync closes the client's connection.
        /// </summary>
        public Task CloseAsync() => Task.CompletedTask;
    }

    /// <summary>Each receiver reads the partition on its own, from its position onwards.</summary>
    public class PartitionReceiver
    {
        readonly List<EventData> partition;
        readonly IotHub hub;
        readonly DateTime fromUtc;
        long lastSequence = -1;

        internal PartitionReceiver(List<EventData> partition, IotHub hub, EventPosition position)
        {
            this.partition = partition; this.hub = hub; fromUtc = position.EnqueuedUtc;
        }

        /// <summary>Up to maxMessageCount new events, or null when none comes within the wait.</summary>
        public Task<IEnumerable<EventData>> ReceiveAsync(int maxMessageCount)
        {
            return Cloud.WaitFor<IEnumerable<EventData>>(() =>
            {
                lock (hub)
                {
                    var batch = partition.Where(e => e.SystemProperties.EnqueuedTimeUtc >= fromUtc && e.SystemProperties.SequenceNumber > lastSequence)
                        .Take(maxMessageCount).ToList();
                    if (batch.Count == 0) return null;
                    lastSequence = batch.Last().SystemProperties.SequenceNumber;
                    return batch;
                }
            });
        }

        /// <summary>
        /// Nothing is closed here either; in the library, closing ends the receiver's link.
        /// </summary>
        public Task CloseAsync() => Task.CompletedTask;
    }
}

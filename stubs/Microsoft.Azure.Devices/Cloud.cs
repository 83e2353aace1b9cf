// Stand-in for the Azure cloud behind the IoT SDK and Event Hubs: the in-memory state that the
// service clients, the device clients and the event hub readers share, keyed by hub and DPS host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Provisioning.Service;
using Microsoft.Azure.Devices.Shared;
using Microsoft.Azure.EventHubs;

namespace Microsoft.Azure.Devices
{
    internal static class Cloud
    {
        static readonly Dictionary<string, IotHub> hubs = new Dictionary<string, IotHub>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Dictionary<string, IndividualEnrollment>> dps = new Dictionary<string, Dictionary<string, IndividualEnrollment>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long a receive waits for something to arrive before it returns null.</summary>
        internal static readonly TimeSpan ReceiveWait = TimeSpan.FromSeconds(2);

        internal static Dictionary<string, string> Parse(string connectionString)
        {
            return connectionString.Split(';').Where(p => p.Contains("="))
                .ToDictionary(p => p.Substring(0, p.IndexOf('=')).Trim(), p => p.Substring(p.IndexOf('=') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>The hub of a HostName (its first label is the hub name, also its event hub's name).</summary>
        internal static IotHub Hub(string hostOrName)
        {
            var name = hostOrName.Split('.')[0];
            lock (hubs)
            {
                // An unknown hub name creates an empty hub here, where the real service would
                // refuse the connection.
                if (!hubs.TryGetValue(name, out var hub)) hubs[name] = hub = new IotHub();
                return hub;
            }
        }

        internal static IotHub ExistingHub(string name)
        {
            lock (hubs) return hubs.TryGetValue(name, out var hub) ? hub : null;
        }

        internal static Dictionary<string, IndividualEnrollment> Enrollments(string host)
        {
            lock (dps)
            {
                if (!dps.TryGetValue(host, out var e)) dps[host] = e = new Dictionary<string, IndividualEnrollment>();
                return e;
            }
        }

        internal static async Task<T> WaitFor<T>(Func<T> poll) where T : class
        {
            var until = DateTime.UtcNow + ReceiveWait;
            while (true)
            {
                var found = poll();
                if (found != null || DateTime.UtcNow >= until) return found;
                await Task.Delay(20).ConfigureAwait(false);
            }
        }
    }

    internal class IotHub
    {
        internal readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        internal readonly Dictionary<string, Twin> Twins = new Dictionary<string, Twin>();
        internal readonly Dictionary<string, Queue<Message>> ToDevice = new Dictionary<string, Queue<Message>>();
        internal readonly List<FeedbackBatch> Feedback = new List<FeedbackBatch>();
        internal readonly List<EventData>[] Partitions = { new List<EventData>(), new List<EventData>() };
        long sequence;

        internal Queue<Message> QueueOf(string deviceId)
        {
            if (!ToDevice.TryGetValue(deviceId, out var q)) ToDevice[deviceId] = q = new Queue<Message>();
            return q;
        }

        /// <summary>
        /// Two partitions, chosen by the sum of the ID's characters; IoT Hub hashes the device ID
        /// over its configured partition count.
        /// </summary>
        internal int PartitionOf(string deviceId) => deviceId.Sum(c => c) % Partitions.Length;

        internal void Enqueue(string deviceId, EventData data)
        {
            // One sequence counter spans both partitions here; Event Hubs numbers each partition
            // separately.
            data.SystemProperties = new EventData.SystemPropertiesCollection(sequence++, DateTime.UtcNow);
            data.SystemProperties["iothub-connection-device-id"] = deviceId;
            Partitions[PartitionOf(deviceId)].Add(data);
        }
    }
}

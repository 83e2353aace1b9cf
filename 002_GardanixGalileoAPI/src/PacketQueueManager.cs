using System.Collections.Concurrent;
using System.Collections.Generic;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API
{
    /// <summary>
    /// Holds outgoing packets and sends them one at a time, so the caller decides when the next one
    /// goes (typically after an acknowledgement).
    /// </summary>
    public class PacketQueueManager
    {
        private ConcurrentQueue<DataPacket> _packetQueue = new ConcurrentQueue<DataPacket>();
        private Router _router;

        public PacketQueueManager(Router router)
        {
            _router = router;
        }

        public int Count { get => _packetQueue.Count; }


        private bool paused = false;

        private DataPacket _lastPacketSent;

        public DataPacket LastPacketSent
        {
            get
            {
                return _lastPacketSent;
            }
        }


        /// <summary>
        ///  Add packet to queue
        /// </summary>
        /// <param name="packet"></param>
        public void Enqueue(DataPacket packet)
        {
            _packetQueue.Enqueue(packet);
        }

        /// <summary>
        /// Pop one Packet of the queue and send it to be processed
        /// </summary>
        public void SendNext()
        {
            // While paused nothing is dequeued, so queued packets survive until Resume.
            if (paused) return;
            if(_packetQueue.TryDequeue(out DataPacket nextPacket))
            {
                var packetString = global::System.BitConverter.ToString(nextPacket.Payload);
                // Recorded before Send, so a reply handled before Send returns finds the packet
                // it answers.
                _lastPacketSent = nextPacket;
                _router.Send(nextPacket);
            }
        }

        /// <summary>
        /// Clears the packet queue of all packets
        /// </summary>
        public void Clear()
        {
            while(_packetQueue.TryDequeue(out DataPacket nextPacket));
        }

        /// <summary>
        /// Resume queue processing. sends next packet by default
        /// </summary>
        public void Resume(bool sendNext = true)
        {
            paused = false;
            if (sendNext) SendNext();
        }

        /// <summary>
        /// Stops the next packet from being sent, without clearing the queue
        /// </summary>
        public void Pause()
        {
            paused = true;
        }

        /// <summary>
        /// Peeking before SendNext lets a caller keep the packet that is about to go out.
        /// </summary>
        public bool TryPeek(out DataPacket packet)
        {
            return _packetQueue.TryPeek(out packet);
        }

        public bool TryDequeue(out DataPacket nextPacket)
        {
            return _packetQueue.TryDequeue(out nextPacket);
        }

        public void EnqueueAll(IEnumerable<DataPacket> packets)
        {
            foreach(var packet in packets)
            {
                Enqueue(packet);
            }
        }
    }
}

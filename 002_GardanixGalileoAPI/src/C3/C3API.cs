/*
 * Runs one parameter exchange at a time with the controller under protocol 0x31. A read, a write
 * or an error query first queues one request packet per parameter in a fresh PacketQueueManager
 * and sends only the first. Each Acknowledge reply enters HandleAcknowledge. On success it applies
 * the reply, or reports an error, and then sends the next queued packet; on failure it rebuilds
 * the packet and sends it again. When the queue empties, SendNextPacket sets Mode back to Idle and
 * calls the stored callback. All of these share Mode, the queue, the parameter list and the
 * callbacks, so a new batch can start only from Idle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.C3
{
    public class C3API : BaseAPI
    {
        /// <summary>
        /// Replaced by a new queue for every batch, so starting a request discards whatever the
        /// previous queue held.
        /// </summary>
        private PacketQueueManager _packetManager;
        /// <summary>
        /// The caller's own list for the current batch. Read replies write into its items, and this
        /// same list is handed to the read callback.
        /// </summary>
        private List<C3Parameter> _parameters;
        /// <summary>
        /// Set at the start of each write. An empty lambda is used when the caller passes null, so
        /// later calls need no null check for that batch.
        /// </summary>
        private Action<C3CompletionStatus> _writeContinuation;
        private Action<List<C3Parameter>> _readContinuation;
        /// <summary>
        /// Counts negative acknowledgements across the whole batch, not per packet. It is reset
        /// only when a read or a write starts.
        /// </summary>
        private int _resentPacketCount = 0;
        /// <summary>
        /// With 2, the first two failed replies of a batch are sent again and the third ends the
        /// batch.
        /// </summary>
        private const int RESEND_LIMIT = 2;

        /// <summary>
        /// Idle is the only mode in which a new read, write or error query may start.
        /// </summary>
        protected enum C3APIMode
        {
            Reading,
            Writing,
            ErrorCheck,
            Idle
        }

        public override byte ProtocolNumber
        {
            get { return 0x31; }
        }

        private C3APIMode Mode = C3APIMode.Idle;
        /// <summary>
        /// Guards only the Idle check and the switch into a busy mode, so two callers cannot both
        /// start a batch. The reply handlers change Mode outside this lock.
        /// </summary>
        private object padlock = new object();

        public C3API(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            // HandleAcknowledge is the only handler this class adds, and it routes each reply by
            // the request type echoed in the reply.
            _packetHandlers[C3PacketType.Acknowledge] = HandleAcknowledge;
        }

        /// <summary>
        /// The callback later receives the caller's list, with values filled in from the replies.
        /// </summary>
        public void ReadParameters(List<C3Parameter> parameters, Action<List<C3Parameter>> complete)
        {
            // A null or empty list completes at once with a new empty list, and no packet is sent.
            if(parameters == null || parameters.Count == 0) { complete(new List<C3Parameter>()); return; }
            lock (padlock)
            {
                // While another batch runs, the callback gets the caller's list back unchanged and
                // nothing is queued.
                if(Mode != C3APIMode.Idle) { complete(parameters); return; }
                Mode = C3APIMode.Reading;
            }
            _resentPacketCount = 0;
            _readContinuation = (p) => {};
            if(complete != null) _readContinuation = complete;
            _packetManager = new PacketQueueManager(_router);
            _parameters = parameters;
            foreach(C3Parameter parameter in parameters)
            {
                DataPacket packet = CreateReadPacket(parameter);
                _packetManager.Enqueue(packet);
            }
            DebugMessage.Log(DebugMessageType.PVT, $"Send Request Reading C3 Parameter .....");
            // Only the first packet goes out here. Every later one is sent from HandleAcknowledge
            // after a reply arrives.
            _packetManager.SendNext();
		}

        /// <summary>
        /// Before queueing, any parameter whose tag equals profileStorageTag has its value replaced
        /// with profileID. The callback gets Complete once every write is acknowledged.
        /// </summary>
        public void WriteParameters(ushort profileID, ushort profileStorageTag, List<C3Parameter> parameters, Action<C3CompletionStatus> complete)
        {
            if(parameters == null || parameters.Count == 0) { complete (C3CompletionStatus.NotStarted); return; }
            lock (padlock)
            {
                if(Mode != C3APIMode.Idle) { complete (C3CompletionStatus.NotStarted); return; }
                Mode = C3APIMode.Writing;
            }
            _resentPacketCount = 0;
            _writeContinuation = (p) => {};
            if(complete != null) _writeContinuation = complete;
            _packetManager = new PacketQueueManager(_router);
            _parameters = parameters;
            foreach(C3Parameter parameter in parameters)
            {
							if(parameter.Tag == profileStorageTag)
							{
								// This changes the caller's parameter object itself.
								parameter.Value = profileID;
							}
							DebugMessage.Log(DebugMessageType.PVT, $"Packaging C3 Parameter is 0x{parameter.Value:x}.");
							_packetManager.Enqueue(CreateWritePacket(parameter));
						}
            DebugMessage.Log(DebugMessageType.PVT, $"Send Request Write C3 Parameter ...");
			// The list is non-empty here, so the queue is too, and SendNextPacket sends the first
			// packet rather than completing.
			SendNextPacket();
        }

        /// <summary>
        /// Sends a single QueryErrors request. It is ignored while a batch runs, and it does not
        /// reset the resend count.
        /// </summary>
        public void RequestError()
        {
            lock(padlock)
            {
                if(Mode != C3APIMode.Idle) { return; }
                Mode = C3APIMode.ErrorCheck;
            }
            _packetManager = new PacketQueueManager(_router);
            _packetManager.Enqueue(CreateErrorPacket());
            _packetManager.SendNext();
        }

        private DataPacket CreateErrorPacket()
        {
            // Only the type byte is set; the other five bytes stay zero.
            byte[] payload = new byte[6];
            payload[0] = C3PacketType.QueryErrors;
            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateReadPacket(C3Parameter parameter)
        {
            // Layout is type, tag low byte, tag high byte, extension, then two zero bytes. For
            // example, tag 0x1F71 gives bytes 0x71 and 0x1F.
            byte[] payload = new byte[6];
            payload[0] = C3PacketType.Read;
            payload[1] = (byte)(parameter.Tag & 0x00FF); //tag lo
            payload[2] = (byte)(parameter.Tag >> 8);     //tag hi
            payload[3] = parameter.Extension;
            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateWritePacket(C3Parameter parameter)
        {
            List<DataPacket> packets = new List<DataPacket>();
            // Layout is type, tag low and high, value low and high, extension, then one zero byte.
            // For example, value 0x0102 is sent as 0x02, 0x01.
            byte[] payload = new byte[7];
            payload[0] = C3PacketType.Write;
            payload[1] = (byte)(parameter.Tag & 0x00FF); //tag lo
            payload[2] = (byte)(parameter.Tag >> 8);     //tag hi
            payload[3] = (byte)(parameter.Value & 0x00FF);
            payload[4] = (byte)(parameter.Value >> 8);
            payload[5] = parameter.Extension;
            return new DataPacket(ProtocolNumber, payload);
        }

        /// <summary>
        /// Reads the tag at offset 3, the value at offset 5 and the extension at offset 7 of the
        /// reply, publishes them as a machine error, drops any queued packets and returns Mode to
        /// Idle.
        /// </summary>
        private void HandleError(DataPacket packet)
        {
            C3Parameter parameter = new C3Parameter()
            {
                Tag = packet.Payload.GetUInt16(3),
                Value = packet.Payload.GetUInt16(5),
                Extension = packet.Payload[7]
            };
            _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent()
            {
                ProtocolNumber = this.ProtocolNumber,
                ErrorMessage = string.Format("Tag:{0}, Value:{1}, Extension:{2}", parameter.Tag, parameter.Value, parameter.Extension),
                Source = "C3API"
            });
            _packetManager.Clear();
            Mode = C3APIMode.Idle;
            // Calls the write callback even for a query from RequestError, when one has been set.
            if (_writeContinuation != null) _writeContinuation(C3CompletionStatus.Error);
        }

        private void HandleAcknowledge(DataPacket packet)
        {
            // Bit 0 of payload byte 2 is the success flag. Payload byte 1 echoes which request
            // type is being answered.
            bool success = ((packet.Payload[2] & 1) == 1);
            if (success)
            {
                switch (packet.Payload[1])
                {
                    case C3PacketType.QueryErrors:
                         HandleError(packet);
                        break;
                    case C3PacketType.Read:
                        // The reply is applied before the next send, so the read callback sees
                        // every value once the queue empties.
                        UpdateParameterValue(packet);
                        SendNextPacket();
                        break;
                    case C3PacketType.Write:
                        SendNextPacket();
                        break;
                }
            }
            else
            {
                if (_resentPacketCount >= RESEND_LIMIT)
                {
                    // The batch is dropped and Mode is set back to Idle on this path.
                    _packetManager.Clear();
                    C3APIMode failedMode = Mode;
                    Mode = C3APIMode.Idle;
                    if (failedMode == C3APIMode.Writing && _writeContinuation != null)
                    {
                        _writeContinuation(C3CompletionStatus.ResendLimitHit);
                    }
                    else if (failedMode == C3APIMode.Reading && _readContinuation != null)
                    {
                        _readContinuation(new List<C3Parameter>());
                    }
                }
                else if (_resentPacketCount < RESEND_LIMIT)
                {
                    // The reply echoes the tag, value and extension at offsets 3, 5 and 7, so the
                    // request can be rebuilt without tracking which packet was in flight.
                    ushort tag = packet.Payload.GetUInt16(3);
                    C3Parameter parameter = new C3Parameter()
                    {
                        Tag = tag,
                        Value = packet.Payload.GetUInt16(5),
                        Extension = packet.Payload[7],
                    };

                    // The failed packet is rebuilt as a read of the echoed tag while reading,
                    // otherwise as a write of the echoed tag, value and extension.
                    packet = Mode == C3APIMode.Reading ? CreateReadPacket(parameter) : CreateWritePacket(parameter);
                    _resentPacketCount++;
                    // The queue is now non-empty, so SendNextPacket sends this packet instead of
                    // finishing the batch.
                    _packetManager.Enqueue(packet);
                    SendNextPacket();
                }
            }
        }

        /// <summary>
        /// Matches by tag with FirstOrDefault. A tag missing from the list is ignored, and when
        /// tags repeat only the first matching item is updated.
        /// </summary>
        private void UpdateParameterValue(DataPacket packet)
        {
            ushort tag = packet.Payload.GetUInt16(3);
            C3Parameter parameter = _parameters.FirstOrDefault(p => p.Tag == tag);
            if (parameter != null)
            {
                parameter.Value = packet.Payload.GetUInt16(5);
                parameter.Extension = packet.Payload[7];
            }
        }

        /// <summary>
        /// Called after each acknowledged reply. It sends the next packet, or, when the queue is
        /// empty, ends the batch according to Mode.
        /// </summary>
        private void SendNextPacket()
        {
            if (_packetManager.Count == 0)
            {
                switch (this.Mode)
                {
                    case C3APIMode.Reading:
                        Mode = C3APIMode.Idle;
                        if (_readContinuation != null) _readContinuation(_parameters);
                        break;
                    case C3APIMode.Writing:
                        Mode = C3APIMode.Idle;
                        if (_writeContinuation != null) _writeContinuation(C3CompletionStatus.Complete);
                        break;
                    // Mode stays ErrorCheck here; HandleError is what sets it back to Idle.
                    case C3APIMode.ErrorCheck:
                        break;
                }
            }
            else
            {
                _packetManager.SendNext();
            }
        }

        /// <summary>
        /// These values go in payload byte 0 of requests and are echoed in byte 1 of
        /// acknowledgements.
        /// </summary>
        protected static class C3PacketType
        {
            internal const byte Write = 0x01;
            internal const byte Read = 0x02;
            internal const byte QueryErrors = 0x03;
            internal const byte Acknowledge = 0x04;
	    }
    }
}

/*
 * Runs batched parameter reads and writes, and error queries, with the drive under protocol 0x31,
 * with one packet in flight at a time. A request queues one packet per parameter in a fresh
 * PacketQueueManager and sends the first. Each Acknowledge reply passes through HandleAcknowledge,
 * which applies it and sends the next, or sends a failed packet again up to the resend limit.
 * Reads also request a parameter again while its reply value is 0xdead, up to a batch-wide limit.
 * When the queue empties, SendNextPacket returns Mode to Idle and calls the stored callback, so
 * only one batch runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.API.C3;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.IDrive
{
	public class IDriveAPI : BaseAPI
    {

        /// <summary>
        /// Replaced by a new queue for every batch, so starting a request discards anything still
        /// queued.
        /// </summary>
        private PacketQueueManager _packetManager;
        /// <summary>
        /// A new list that holds the caller's parameter objects. Replies update those objects, so
        /// the caller's items change as well.
        /// </summary>
        private List<IDriveParameter> _parameters;
        private Action<IDriveCompletionStatus> _writeContinuation;
        private Action<List<IDriveParameter>> _readContinuation;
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
        /// Counts 0xdead re-reads across the whole read batch, not per tag.
        /// </summary>
        private int _numDeadPackets = 0;
		/// <summary>
		/// With 20, at most twenty re-reads are made per batch; after that a 0xdead value is stored
		/// like any other.
		/// </summary>
		private const int DEAD_LIMIT = 20;

        protected enum IDriveAPIMode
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

        private IDriveAPIMode Mode = IDriveAPIMode.Idle;
        /// <summary>
        /// Guards only the Idle check and the switch into a busy mode; the reply handlers change
        /// Mode outside this lock.
        /// </summary>
        private object padlock = new object();

        public IDriveAPI(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            // HandleAcknowledge is the only handler this class adds; it routes each reply by the
            // request type echoed in byte 1.
            _packetHandlers[IDrivePacketType.Acknowledge] = HandleAcknowledge;
        }

        /// <summary>
        /// Any exception thrown while the batch starts ends with the callback receiving an empty
        /// list.
        /// </summary>
        public void ReadParameters(List<IDriveParameter> parameters, Action<List<IDriveParameter>> complete)
        {
	        try
	        {
		        // Cleared before the busy check, so this happens even when the call is then
		        // rejected.
		        _numDeadPackets = 0;
		        // A null or empty list completes at once with a new empty list, and no packet is
		        // sent.
		        if (parameters == null || parameters.Count == 0) { complete(new List<IDriveParameter>()); return; }
		        lock (padlock)
		        {
			        if (Mode != IDriveAPIMode.Idle)
			        {
				        // A busy call gets back the list of the batch already running, or null if
				        // none has run, not the caller's list.
				        complete(_parameters);
				        return;
			        }
			        Mode = IDriveAPIMode.Reading;
		        }
		        _resentPacketCount = 0;
		        _readContinuation = (p) => { };
		        if (complete != null) _readContinuation = complete;
		        _packetManager = new PacketQueueManager(_router);
		        _parameters = new List<IDriveParameter>(parameters);
		        foreach (IDriveParameter parameter in _parameters)
		        {
			        DataPacket packet = CreateReadPacket(parameter);
			        _packetManager.Enqueue(packet);
		        }
		        // Only the first packet is sent here; later ones go out from HandleAcknowledge as
		        // replies arrive.
		        _packetManager.SendNext();
	        }
	        catch (Exception)
	        {
		       complete(new List<IDriveParameter>());
	        }
           }

        /// <summary>
        /// Any parameter whose tag equals profileStorageTag has its value replaced with profileID
        /// before queueing. The callback gets Complete once every write is acknowledged.
        /// </summary>
        public void WriteParameters(ushort profileID, ushort profileStorageTag, List<IDriveParameter> parameters, Action<IDriveCompletionStatus> complete)
        {
            if (parameters == null || parameters.Count == 0) { complete (IDriveCompletionStatus.NotStarted); return; }
            lock (padlock)
            {
                if (Mode != IDriveAPIMode.Idle) { complete (IDriveCompletionStatus.NotStarted); return; }
                Mode = IDriveAPIMode.Writing;
            }
            _resentPacketCount = 0;
            _writeContinuation = (p) => {};
            if (complete != null) _writeContinuation = complete;
            _packetManager = new PacketQueueManager(_router);
            _parameters = new List<IDriveParameter>(parameters);
            foreach (IDriveParameter parameter in parameters)
            {
                if (parameter.Tag == profileStorageTag)
                {
                    // The copied list holds the same objects, so this changes the caller's
                    // parameter.
                    parameter.Value = profileID;
                }
                _packetManager.Enqueue(CreateWritePacket(parameter));
            }
            // The list is non-empty here, so SendNextPacket sends the first packet rather than
            // completing.
            SendNextPacket();
        }

        /// <summary>
        /// Ignored while a batch runs, and the resend count is not reset. A successful reply is
        /// handled by HandleError.
        /// </summary>
        public void RequestError()
        {
            lock(padlock)
            {
                if (Mode != IDriveAPIMode.Idle) { return; }
                Mode = IDriveAPIMode.ErrorCheck;
            }
            _packetManager = new PacketQueueManager(_router);
            _packetManager.Enqueue(CreateErrorPacket());
            _packetManager.SendNext();
        }

        private DataPacket CreateErrorPacket()
        {
            // Only the type byte is set; the other five bytes stay zero.
            byte[] payload = new byte[6];
            payload[0] = IDrivePacketType.QueryErrors;
            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateReadPacket(IDriveParameter parameter)
        {
            // Layout is type, tag low byte, tag high byte, extension, then two zero bytes. For
            // example, tag 0x1F71 gives 0x71, 0x1F.
            byte[] payload = new byte[6];
            payload[0] = IDrivePacketType.Read;
            payload[1] = (byte)(parameter.Tag & 0x00FF); //tag lo
            payload[2] = (byte)(parameter.Tag >> 8);     //tag hi
            payload[3] = parameter.Extension;
            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateWritePacket(IDriveParameter parameter)
        {
            List<DataPacket> packets = new List<DataPacket>();
            // Layout is type, tag low and high, value low and high, extension, then one zero byte.
            // For example, value 0x0102 is sent as 0x02, 0x01.
            byte[] payload = new byte[7];
            payload[0] = IDrivePacketType.Write;
            payload[1] = (byte)(parameter.Tag & 0x00FF); //tag lo
            payload[2] = (byte)(parameter.Tag >> 8);     //tag hi
            payload[3] = (byte)(parameter.Value & 0x00FF);
            payload[4] = (byte)(parameter.Value >> 8);
            payload[5] = parameter.Extension;
            return new DataPacket(ProtocolNumber, payload);
        }

        /// <summary>
        /// A reply to QueryErrors carries one tag, value and extension. It is published as a
        /// machine error and ends any queued work; Mode goes back to Idle before the callback.
        /// </summary>
        private void HandleError(DataPacket packet)
        {
            IDriveParameter parameter = new IDriveParameter()
            {
                Tag = packet.Payload.GetUInt16(3),
                Value = packet.Payload.GetUInt16(5),
                Extension = packet.Payload[7]
            };
            _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent()
            {
                ProtocolNumber = this.ProtocolNumber,
                ErrorMessage = string.Format("Tag:{0}, Value:{1}, Extension:{2}", parameter.Tag, parameter.Value, parameter.Extension),
                Source = "IDriveAPI"
            });
            _packetManager.Clear();
            Mode = IDriveAPIMode.Idle;
            // Calls the write callback even when the query came from RequestError; if no write has
            // run yet, that callback is null and is skipped.
            if (_writeContinuation != null) _writeContinuation(IDriveCompletionStatus.Error);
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
                    case IDrivePacketType.QueryErrors:
                         HandleError(packet);
                        break;
                    case IDrivePacketType.Read:
                        // This may queue a re-read, and in that case SendNextPacket sends it
                        // instead of finishing the batch.
                        UpdateParameterValue(packet);
                        SendNextPacket();
                        break;
                    case IDrivePacketType.Write:
                        SendNextPacket();
                        break;
                }
            }
            else
            {
                if (_resentPacketCount >= RESEND_LIMIT)
                {
                    // Once the limit is reached the batch is dropped and Mode is set back to Idle.
                    _packetManager.Clear();
                    IDriveAPIMode failedMode = Mode;
                    Mode = IDriveAPIMode.Idle;
                    // The callback of the batch that failed is the one that is called.
                    if (failedMode == IDriveAPIMode.Writing && _writeContinuation != null)
                    {
                        _writeContinuation(IDriveCompletionStatus.ResendLimitHit);
                    }
                    else if (failedMode == IDriveAPIMode.Reading && _readContinuation != null)
                    {
                        _readContinuation(new List<IDriveParameter>());
                    }
                }
                else if (_resentPacketCount < RESEND_LIMIT)
                {
                    // The reply echoes the tag, value and extension at offsets 3, 5 and 7, so the
                    // request can be rebuilt without tracking which packet was in flight.
                    ushort tag = packet.Payload.GetUInt16(3);
                    IDriveParameter parameter = new IDriveParameter()
                    {
                        Tag = tag,
                        Value = packet.Payload.GetUInt16(5),
                        Extension = packet.Payload[7],
                    };

                    // The failed packet is rebuilt from the tag, value and extension echoed in
                    // the reply: as a read during a read, otherwise as a write.
                    packet = Mode == IDriveAPIMode.Reading ? CreateReadPacket(parameter) : CreateWritePacket(parameter);
                    _resentPacketCount++;
                    // The queue is now non-empty, so SendNextPacket sends this packet.
                    _packetManager.Enqueue(packet);
                    SendNextPacket();
                }
            }
        }

        /// <summary>
        /// Matches by tag with FirstOrDefault, so an unknown tag is ignored and repeated tags
        /// update only the first item. For example, if a single tag answers 0xdead every time,
        /// replies 1 to 20 each queue a re-read, and the 21st stores 0xdead.
        /// </summary>
        private void UpdateParameterValue(DataPacket packet)
        {
            ushort tag = packet.Payload.GetUInt16(3);
            IDriveParameter parameter = _parameters.FirstOrDefault(p => p.Tag == tag);
            if (parameter != null)
            {
                ushort vall = packet.Payload.GetUInt16(5);
	            // A 0xdead reply leaves the stored value unchanged and queues the same read again.
	            if (vall == 0xdead && _numDeadPackets < DEAD_LIMIT)
	            {
					_numDeadPackets++;
		            packet = CreateReadPacket(parameter);
		            _packetManager.Enqueue(packet);
	            }
	            else
	            {
		            // 8049 is 0x1f71, the tag named in the log text.
		            if (tag == 8049)
		            {
			            DebugMessage.Log(DebugMessageType.PVT, $"Successful 0x1f71 packet value: {packet.Payload.GetUInt16(5)}");
		            }
		            parameter.Value = packet.Payload.GetUInt16(5);
		            parameter.Extension = packet.Payload[7];
                }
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
                    case IDriveAPIMode.Reading:
                        Mode = IDriveAPIMode.Idle;
	                    // The count logged is the number of 0xdead re-reads made in this batch.
	                    DebugMessage.Log(DebugMessageType.PVT, $"iDrive Config Version Parameter reading complete, {_numDeadPackets} retries before success.");
                        if (_readContinuation != null) _readContinuation(_parameters);
                        break;
                    case IDriveAPIMode.Writing:
                        Mode = IDriveAPIMode.Idle;
                        if (_writeContinuation != null) _writeContinuation(IDriveCompletionStatus.Complete);
                        break;
                    case IDriveAPIMode.ErrorCheck:
                        // This path ends an error query without calling any callback.
                        Mode = IDriveAPIMode.Idle;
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
        protected static class IDrivePacketType
        {
            internal const byte Write = 0x01;
            internal const byte Read = 0x02;
            internal const byte QueryErrors = 0x03;
            internal const byte Acknowledge = 0x04;
		}
    }
}

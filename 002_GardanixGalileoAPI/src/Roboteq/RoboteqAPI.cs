/*
 * Runs read, write and calibration sessions with a motor controller over protocol 52, one session
 * at a time. Each session builds a fresh queue of ASCII command packets and sends only the first
 * one. After that, every acknowledgement handler calls SendNextPacket, so packets go out one per
 * reply. currentItem holds the packet sent most recently, and the reply handlers read it back to
 * recover the command text and channel index. When the queue empties, Mode decides which callback
 * fires: reads get the parameter list with ReadValue filled in, and writes get Complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gardanix.Galileo.Library.Routing;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.API.General.Events;
using Caliburn.Micro;
using System.Threading;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.API.Roboteq
{
    public class RoboteqAPI : BaseAPI
    {

        /// <summary>
        /// Packets whose protocol byte is 52 pass CanProcessPacket and reach the handlers
        /// registered in the constructor.
        /// </summary>
        public override byte ProtocolNumber { get => 52; }


        // Constants
        private const int RESEND_LIMIT = 2;

        // Members
        private PacketQueueManager _packetManager;
        /// <summary>
        /// Holds the caller's own list for the current session. Read replies write straight into
        /// these objects, so the caller sees the values through its own references.
        /// </summary>
        private List<Item> _parameters;
        /// <summary>
        /// Holds the caller's callback, or a no-op when none is given, so the reply handlers can
        /// call it without a null check.
        /// </summary>
        private Action<RoboteqCompletionStatus> _writeContinuation;
        private Action<List<Item>> _readContinuation;
        /// <summary>
        /// Counts consecutive failed save replies. It is reset when a session starts and after each
        /// successful acknowledgement.
        /// </summary>
        private int _resentPacketCount;

        // Members Used for logging
        DataPacket currentItem; // Global of most recent item being sent

        protected enum RoboteqAPIMode
        {
            Reading,
            Writing,
            ErrorCheck,
            Idle
        }
        /// <summary>
        /// Only one read, write or calibration runs at a time; Mode returns to Idle when the queue
        /// drains, a write fails or the save retry limit is hit.
        /// </summary>
        RoboteqAPIMode Mode = RoboteqAPIMode.Idle;
        /// <summary>
        /// Guards only the Idle check and switch at session start, so two callers racing to start a
        /// session cannot both pass.
        /// </summary>
        object padlock = new object();

        // Roboteq Packet Types
        protected static class RoboteqPacketType
        {
            /// <summary>
            /// Write, Read and Save are the first byte of outgoing packets. The three Acknowledge
            /// values are the first byte of replies and select the handler.
            /// </summary>
            internal const byte Write = 0x01;
            internal const byte Read = 0x02;
            internal const byte Save = 0x03;
            internal const byte Acknowledge = 0x04;
            internal const byte AcknowledgeRead= 0x05;
            internal const byte AcknowledgeSave = 0x06;
        }

        public RoboteqAPI(Router router, IEventAggregator eventAggregator) : base(router, eventAggregator)
        {
            // Replies are dispatched by their first payload byte; BaseAPI ignores any other first
            // byte.
            _packetHandlers[RoboteqPacketType.Acknowledge] = HandleAcknowledge;
            _packetHandlers[RoboteqPacketType.AcknowledgeRead] = HandleAcknowledgeRead;
            _packetHandlers[RoboteqPacketType.AcknowledgeSave] = HandleAcknowledgeSave;
        }

        public void ReadParameters(List<Item> parameters, Action<List<Item>> complete)
        {
            // A null or empty request completes at once with an empty list and never touches Mode.
            if(parameters == null || parameters.Count == 0)
            {
                complete?.Invoke(new List<Item>());
                return;
            }

            lock (padlock)
            {
                if(Mode != RoboteqAPIMode.Idle)
                {
                    // While another session runs, the read is refused and the caller's list comes
                    // back untouched, without ReadValue being reset to -1.
                    complete?.Invoke(parameters);
                    return;
                }
                else
                {
                    Mode = RoboteqAPIMode.Reading;
                }
            }
            _resentPacketCount = 0;

            if (complete != null) _readContinuation = complete;
            else _readContinuation = (List<Item> p) => { return; };

            // A new queue per session drops anything left over from an earlier session.
            _packetManager = new PacketQueueManager(_router);
            _parameters = parameters;

            for (int i = 0; i < parameters.Count; i++)
            {
                // -1 marks a value not yet read. A parameter whose reply is locked or unmatched
                // keeps it.
                parameters[i].ReadValue = -1;
                var packet = CreateReadPacket(parameters[i]);
                _packetManager.Enqueue(packet);
            }

            DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Send Request Reading Roboteq Parameter ....."); 
            // Peeked before sending so that currentItem already names this packet when its reply
            // arrives.
            _packetManager.TryPeek(out currentItem);
            _packetManager.SendNext();
        }

        public void WriteParameters(List<Item> parameters, Action<RoboteqCompletionStatus> complete)
        {
            if (parameters == null || parameters.Count == 0)
            {
                // Write callers get NotStarted both for an empty list and for a controller that is
                // busy.
                complete?.Invoke(RoboteqCompletionStatus.NotStarted);
                return;
            }

            lock (padlock)
            {
                if (Mode != RoboteqAPIMode.Idle)
                {
                    complete?.Invoke(RoboteqCompletionStatus.NotStarted);
                    return;
                }
                else
                {
                    Mode = RoboteqAPIMode.Writing;
                }
            }
            _resentPacketCount = 0;

            if (complete != null) _writeContinuation = complete;
            else _writeContinuation = (RoboteqCompletionStatus p) => { return; };

            _packetManager = new PacketQueueManager(_router);
            _parameters = parameters;

            for (int i = 0; i < parameters.Count; i++)
            {
                var packet = CreateWritePacket(parameters[i]);
                _packetManager.Enqueue(packet);
            }

            // A save command always follows the writes, so the session's last reply is handled by
            // HandleAcknowledgeSave.
            var SAVPacket = QueueManualPacket("%EESAV", RoboteqPacketType.Save);
            _packetManager.Enqueue(SAVPacket);

            DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Send Request Write Roboteq Parameter ...");
            // Uses SendNextPacket rather than SendNext so that currentItem is peeked first.
            SendNextPacket();
        }

        public void CalibrateMachine(List<Item> parameters, Action<RoboteqCompletionStatus> complete)
        {
            if (parameters == null || parameters.Count == 0)
            {
                complete?.Invoke(RoboteqCompletionStatus.NotStarted);
                return;
            }

            lock (padlock)
            {
                if (Mode != RoboteqAPIMode.Idle)
                {
                    complete?.Invoke(RoboteqCompletionStatus.NotStarted);
                    return;
                }
                else
                {
                    // Calibration runs as a write session, so an empty queue reports Complete
                    // through the write callback.
                    Mode = RoboteqAPIMode.Writing;
                }
            }
            _resentPacketCount = 0;

            if (complete != null) _writeContinuation = complete;
            else _writeContinuation = (RoboteqCompletionStatus p) => { return; };

            _packetManager = new PacketQueueManager(_router);
            // The list is stored, but no packet is built from it; only the fixed command sequence
            // below is sent.
            _parameters = parameters;

            var _FSA_Sleep = QueueManualPacket("^FSA 0", RoboteqPacketType.Write);
            _packetManager.Enqueue(_FSA_Sleep);

            var _Motor_Config = QueueManualPacket("!MG", RoboteqPacketType.Write);
            _packetManager.Enqueue(_Motor_Config);

            // This packet carries the Save type byte rather than Write.
            var _Wait = QueueManualPacket("?FF", RoboteqPacketType.Save);
            _packetManager.Enqueue(_Wait);

            var _Brake_Command_One = QueueManualPacket("!BRK 1 1", RoboteqPacketType.Write);
            _packetManager.Enqueue(_Brake_Command_One);

            // Each %CLMOD packet makes the following SendNextPacket call wait 35 seconds before
            // the next command goes out.
            var _CLMOD_Command2 = QueueManualPacket("%CLMOD 2", RoboteqPacketType.Write);
            _packetManager.Enqueue(_CLMOD_Command2);

            var _Brake_Command_Electric = QueueManualPacket("!BRK 2 1", RoboteqPacketType.Write);
            _packetManager.Enqueue(_Brake_Command_Electric);

            var _CLMOD_Command3 = QueueManualPacket("%CLMOD 3", RoboteqPacketType.Write);
            _packetManager.Enqueue(_CLMOD_Command3);

            var _FSA_Wake = QueueManualPacket("^FSA 1", RoboteqPacketType.Write);
            _packetManager.Enqueue(_FSA_Wake);

            var SAVPacket = QueueManualPacket("%EESAV", RoboteqPacketType.Save);
            _packetManager.Enqueue(SAVPacket);

            DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Send Request Calibration Roboteq Parameter ...");
            SendNextPacket();
        }

        private DataPacket QueueManualPacket(string command, byte packetType)
        {
            var messageBytes = command.GetBytesFromAscii();

            // The payload is the type byte followed by the raw ASCII command, with no prefix
            // character. For example, "%EESAV" becomes 7 bytes with the type byte first.
            var payloadBytes = new byte[messageBytes.Length + 1];
            payloadBytes[0] = packetType;

            for (int i = 0; i < messageBytes.Length; i++)
            {
                payloadBytes[i + 1] = messageBytes[i];
            }

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private DataPacket QueueSavePacket()
        {
            var messageBytes = "%EESAV".GetBytesFromAscii();

            var payloadBytes = new byte[messageBytes.Length + 1];
            payloadBytes[0] = RoboteqPacketType.Save;

            for (int i = 0; i < messageBytes.Length; i++)
            {
                payloadBytes[i + 1] = messageBytes[i];
            }

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private DataPacket QueueSaveCalibrationPacket()
        {
            var messageBytes = "%CLSAV 321654987".GetBytesFromAscii();

            var payloadBytes = new byte[messageBytes.Length + 1];
            payloadBytes[0] = RoboteqPacketType.Save;

            for (int i = 0; i < messageBytes.Length; i++)
            {
                payloadBytes[i + 1] = messageBytes[i];
            }

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private DataPacket CreateReadPacket(Item parameter)
        {
            var readCommandBytes = parameter.ReadString().GetBytesFromAscii();

            // The payload is the type byte, a '~' prefix, then the command text, so it is two
            // bytes longer than the text. GetSentItemStringFromPacket later reads from the prefix
            // onward.
            var payloadBytes = new byte[readCommandBytes.Length + 2];
            payloadBytes[0] = RoboteqPacketType.Read;
            payloadBytes[1] = Gardanix.Galileo.Library.Extensions.GetBytesFromAscii("~")[0];

            for (int i = 0; i < readCommandBytes.Length; i++)
            {
                payloadBytes[i + 2] = readCommandBytes[i];
            }

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private DataPacket CreateWritePacket(Item parameter)
        {
            var messageBytes = parameter.WriteString().GetBytesFromAscii();

            // Same layout as a read packet, but with the Write type byte and a '^' prefix.
            var payloadBytes = new byte[messageBytes.Length + 2];
            payloadBytes[0] = RoboteqPacketType.Write;
            payloadBytes[1] = Gardanix.Galileo.Library.Extensions.GetBytesFromAscii("^")[0];

            for (int i = 0; i < messageBytes.Length; i++)
            {
                payloadBytes[i + 2] = messageBytes[i];
            }

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private DataPacket CreateWritePacket(DataPacket packet)
        {
            var item = CreateItemFromPayload(packet);

            if (item == null) return null;

            var msgString = GetSentItemStringFromPacket();
            var arr = msgString.Split(' ');

            if (arr.Length > 1)
            {
                item.UseChannel();
                item.Index = Convert.ToInt32(arr[1]);
            }

            return CreateWritePacket(item);
        }

        private void HandleError(DataPacket packet)
        {
            _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent { ProtocolNumber = ProtocolNumber, ErrorMessage = packet.Payload.ToString(), Source = "RoboteqAPI" });
            _packetManager.Clear();
            _writeContinuation(RoboteqCompletionStatus.Error);
        }

        private void HandleAcknowledge(DataPacket packet)
        {
            // Success is signalled by the low bit of the third payload byte. A reply of two bytes
            // or fewer counts as a failure.
            var isWriteSuccessful = packet.Payload.Length > 2 && (packet.Payload[2] & 0x01) == 0x01;
            var isItemLocked = packet.ToString() == "-";

            if(isWriteSuccessful || isItemLocked)
            {
                if(isItemLocked)
                {
                    DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Component locked for Command - {GetSentItemStringFromPacket()}");
                }

                // A successful reply resets the save retry count and moves on to the next packet.
                _resentPacketCount = 0;
                SendNextPacket();
            }
            else
            {
                // Any failed write ends the whole session: the rest of the queue, including the
                // save, is discarded.
                DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Write Packet Failed");
                _packetManager.Clear();
                Mode = RoboteqAPIMode.Idle;
                _writeContinuation?.Invoke(RoboteqCompletionStatus.Error);
            }
        }

        private void HandleAcknowledgeRead(DataPacket packet)
        {
            var encoding = new global::System.Text.ASCIIEncoding();
            // Only the third payload byte is checked. A '-' there means the controller refused the
            // read.
            var response = packet.Payload.Length > 2 ? encoding.GetString(packet.Payload, 2, 1) : string.Empty;

            if(response == "-")
            {
                DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Locked packet - {GetSentItemStringFromPacket()}");
                // A locked read is skipped: the parameter keeps its -1, and the retry count is not
                // reset.
                SendNextPacket();
            }
            else
            {
                _resentPacketCount = 0;
                UpdateParameterValue(packet);
                SendNextPacket();
            }
        }

        private void HandleAcknowledgeSave(DataPacket packet)
        {
            var encoding = new global::System.Text.ASCIIEncoding();
            var hasStatus = packet.Payload.Length > 2;
            // The status byte must have its low bit set and must not be '-'. '-' is 0x2D, whose
            // low bit is also set, so the second test is what rejects it.
            var isWriteSuccess = hasStatus && (packet.Payload[2] & 0x01) == 0x01;
            var isBadResponse = hasStatus && encoding.GetString(packet.Payload, 2, 1) == "-";

            if(isWriteSuccess && !isBadResponse)
            {
                _resentPacketCount = 0;
                SendNextPacket();
            }
            else
            {
                DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Save Packet Failed");

                // With a limit of 2, a failing save is retried twice, and the third consecutive
                // failure ends the session with ResendLimitHit.
                if (_resentPacketCount >= RESEND_LIMIT)
                {
                    _packetManager.Clear();
                    Mode = RoboteqAPIMode.Idle;
                    if (_writeContinuation != null)
                    {
                        _writeContinuation(RoboteqCompletionStatus.ResendLimitHit);
                    }
                    else
                    {
                        // Reached only when no write callback has been set on this instance; the
                        // read callback then gets an empty list.
                        _readContinuation?.Invoke(new List<Item>());
                    }
                }
                else
                {
                    // The retry save is sent after any packets still waiting in the queue.
                    var savePacket = QueueManualPacket("%EESAV", RoboteqPacketType.Save);
                    _resentPacketCount++;
                    _packetManager.Enqueue(savePacket);
                    SendNextPacket();
                }
            }
        }

        private void UpdateParameterValue(DataPacket packet)
        {
            var packetItem = CreateItemFromPayload(packet); 

            if (packetItem == null) 
            {
                DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Empty packet Received");
                return;
            }

            // The channel index comes from the sent command, not from the reply: the text after
            // the first space is parsed as the index. For example, sent text "~CMD 2" gives Index
            // 2. A non-integer there makes Convert.ToInt32 throw.
            var msgString = GetSentItemStringFromPacket();
            var arr = msgString.Split(' ');

            if(arr.Length > 1) {
                packetItem.UseChannel();
                packetItem.Index = Convert.ToInt32(arr[1]);
            }

            Item parameter = null;
            // With a channel, both command and index must match. When the list holds duplicates,
            // the first match wins.
            if (packetItem.UseChannelValue)
            {
                // this code finds the correct parameter when there are multiple of the same type
                // by matching the command and the index
                parameter = _parameters.FirstOrDefault(p => p.Command == packetItem.Command && p.Index == packetItem.Index);
            }
            else
            {
                parameter = _parameters.FirstOrDefault(p => p.Command == packetItem.Command);
            }

            if (parameter != null)
            {
                parameter.ReadValue = packetItem.Value;
                return;
            }

            // logging for failed matches
            var items = _parameters.FindAll(p => p.Command == packetItem.Command);
            // An unmatched reply is only logged, and the parameter list is left as it was.
            DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Command {packetItem.Command} does not contain a parameter for Index #{packetItem.Index}");
            foreach (var item in items)
            {
                DebugMessage.Log(DebugMessageType.ConsoleOnly, item.WriteString());
            }
        }

        private Item CreateItemFromPayload(DataPacket packet)
        {
            Item packetItem = new Item();
            var encoding = new global::System.Text.ASCIIEncoding();

            // The reply text starts after the type byte and one more byte. It ends at the first
            // zero byte or at the end of the payload.
            int i = 2;

            int byteCount = 0;
            while (i < packet.Payload.Length)
            {
                if (packet.Payload[i] == 0x00)
                {
                    break;
                }
                i++;
                byteCount++;
            }

            // Returns null for empty text, for an empty command, or for text with no '='.
            if (byteCount == 0) return null;

            // For example, text "AB=12:3" gives Command "AB" and Value 12, and "AB=7" gives Value
            // 7. A value that is not an integer makes Convert.ToInt32 throw.
            var responseSplit = encoding.GetString(packet.Payload, 2, byteCount).Split('=');
            packetItem.Command = responseSplit[0];

            if (string.IsNullOrEmpty(responseSplit[0])) return null;
            if (responseSplit.Length < 2) return null;

            var valueSplit = responseSplit[1].Split(':');

            if (valueSplit.Length > 1)
            {
                packetItem.Value = Convert.ToInt32(valueSplit[0]);
            }
            else
            {
                packetItem.Value = Convert.ToInt32(responseSplit[1]);
            }

            return packetItem;
        }

        private string GetSentItemStringFromPacket()
        {
            var encoding = new global::System.Text.ASCIIEncoding();
            // Starts at index 1, so the returned text includes the '~' or '^' prefix of read and
            // write packets. It stops at the first zero byte.
            int i = 1;
            int byteCount = 0;
            while (i < currentItem.Payload.Length)
            {
                if (currentItem.Payload[i] == 0x00)
                {
                    break;
                }
                i++;
                byteCount++;
            }

            return encoding.GetString(currentItem.Payload, 1, byteCount);
        }

        private void SendNextPacket()
        {
            // Runs when the packet sent last was a %CLMOD command, and blocks the calling thread
            // for 35 seconds.
            if (currentItem != null && GetSentItemStringFromPacket().Contains("%CLMOD"))
            {
                DebugMessage.Log(DebugMessageType.ConsoleOnly, $"Waiting after sending CLMOD Command for 35 seconds");
                Thread.Sleep(35000);
            }

            DebugMessage.Log(DebugMessageType.ConsoleOnly, "SendNextPacket() - Remaining Packets = " + _packetManager.Count);
            // An empty queue ends the session. In any other mode, such as Idle, the method simply
            // returns.
            if (_packetManager.Count == 0)
            {
                switch (Mode)
                {
                    case RoboteqAPIMode.Reading:
                        {
                            // Mode goes back to Idle before the callback runs, so the callback can
                            // start a new session.
                            Mode = RoboteqAPIMode.Idle;
                            _readContinuation(_parameters);
                            break;
                        }
                    case RoboteqAPIMode.Writing:
                        {
                            Mode = RoboteqAPIMode.Idle;
                            _writeContinuation(RoboteqCompletionStatus.Complete);
                               
                            break;
                        }
                }
                return;
            }
            

            _packetManager.TryPeek(out currentItem);
            _packetManager.SendNext();
        }
    }
}

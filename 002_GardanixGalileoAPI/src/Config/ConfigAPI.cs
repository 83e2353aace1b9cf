/*
 * Reads and writes configuration parameters over protocol number 48, one operation at a time. Each
 * public call claims the API through PrepareAPI, which refuses unless the mode is Idle. It then
 * queues request packets in a new PacketQueueManager and sends the first. HandleAcknowledge
 * gathers reply bytes until an acknowledgement carries the last-packet flag, stores them and calls
 * SendNextPacket. That method sends the next queued packet or, once the queue is empty, returns to
 * Idle and invokes the stored read or write continuation. The shared fields describe only the
 * current operation and are reset on each new claim.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardanix.Galileo.API.Config
{
    public class ConfigAPI : BaseAPI
    {
        // Local Declarations
        protected enum ConfigAPIMode { Read, Write, Idle };

        /// <summary>
        /// Packet type codes carried in the first payload byte; the constructor registers a handler
        /// only for Acknowledge.
        /// </summary>
        protected static class ConfigPacketType
        {
            internal const byte Write = 0x01;
            internal const byte WriteContinue = 0x02;
            internal const byte Read = 0x03;
            internal const byte Acknowledge = 0x04;
        }
        
        /// <summary>
        /// Recreated by every PrepareAPI call, so packets left over from an earlier operation are
        /// dropped.
        /// </summary>
        private PacketQueueManager _packetManager;
        /// <summary>
        /// Parameters of the current ReadParameters or WriteParameters call, keyed by parameter
        /// number; read replies write their values back through this dictionary.
        /// </summary>
        private Dictionary<uint, Parameter> _parameters;
        private Action<bool> _writeContinuation;
        private Action<List<Parameter>> _readContinuation;
        private ConfigAPIMode _mode = ConfigAPIMode.Idle;
        private object padlock = new object();
        /// <summary>
        /// Counts error acknowledgements in the current operation; zero is what write and ReadData
        /// callbacks report as success.
        /// </summary>
        private int _errorCount;
        /// <summary>
        /// Length byte of the final acknowledgement of the last completed reply, not the total
        /// number of bytes collected.
        /// </summary>
        private byte _lastSize;
        /// <summary>
        /// Reply bytes gathered across acknowledgements until the last-packet flag arrives; cleared
        /// before every send.
        /// </summary>
        private List<byte> _bytesCollected = new List<byte>();
        /// <summary>
        /// Copy of the last complete reply, handed to the WriteData and ReadData callbacks.
        /// </summary>
        private List<byte> _lastAcknowledgedBytes = new List<byte>();

        // Constructors
        public ConfigAPI(Galileo.Library.Routing.Router router, IEventAggregator eventAggregator) : base(router, eventAggregator)
        {
            // Set up the packet handlers.
            _packetHandlers[ConfigPacketType.Acknowledge] = HandleAcknowledge;
        }

        // Properties
        public override byte ProtocolNumber
        {
            get { return 48; }
        }

        // Methods
        public void ReadParameters(List<Parameter> parameters, Action<List<Parameter>> complete)
        {
            // no work to do so bail.
            if (parameters == null || parameters.Count == 0)
            {
                // A null or empty list completes at once with that same value, so the callback may
                // receive null.
                complete(parameters);
                return;
            }

            // If another operation holds the API, PrepareRead returns false and this call is
            // dropped without ever invoking complete.
            if (PrepareRead(complete))
            {
                // Set the parameters.
                _parameters = parameters.ToDictionary(d => d.ParameterNumber);

                //Create each packet and send them.
                foreach (Parameter c in parameters)
                {
                    // One six-byte read request per parameter; replies are matched back by the
                    // parameter number they carry, not by their order.
                    DataPacket packet = CreateReadPacket(c.ParameterNumber);

                    _packetManager.Enqueue(packet);
                }

                // Only the first packet goes out here; each later one is sent by SendNextPacket
                // after the previous reply completes.
                _packetManager.SendNext();
            }
        }

        public void WriteParameters(List<Parameter> parameters, Action<bool> complete)
        {
            // no work to do so bail.
            if (parameters == null || parameters.Count == 0)
            {
                // An empty or null list counts as a successful write.
                complete(true);
                return;
            }

            // As in ReadParameters, a busy API drops the call without a callback.
            if (PrepareWrite(complete))
            {
                // Set the parameters
                _parameters = parameters.ToDictionary(d => d.ParameterNumber);

                //Create each packet and send them.
                foreach (Parameter c in parameters)
                {
                    // The bytes come from the parameter stored in _parameters, so the dictionary
                    // must be set before this loop.
                    byte[] configBytes = CreatePacketBytes(c.ParameterNumber);

                    // Empty bytes abort the whole write: the fault is published, the API returns
                    // to Idle, and packets already queued for earlier parameters are never sent.
                    if (configBytes == null || configBytes.Length == 0)
                    {
                        _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent() { Text = string.Format("Could not determine the value for parameter {0}.", c.Name), Source = "ConfigAPI" });

                        _mode = ConfigAPIMode.Idle;
                        complete(false);

                        return;
                    }

                    // A value longer than one packet is split by CreateWritePackets, and all its
                    // parts are queued back to back.
                    foreach (DataPacket packet in CreateWritePackets(c.ParameterNumber, configBytes))
                    {
                        _packetManager.Enqueue(packet);
                    }
                }

                _packetManager.SendNext();
            }
        }

        public void WriteData(uint parameterNumber, int size, byte[] data, Action<byte[]> complete)
        {
            // The write status is ignored; the caller gets the last complete reply, or an empty
            // array if none finished after PrepareAPI cleared it.
            Action<bool> completionWrapper = (status) =>
            {
                complete(_lastAcknowledgedBytes.ToArray());
                return;
            };

            //make sure data's length is size. extends it with 0s if its not
            data = data.Resize(size);

            if (PrepareWrite(completionWrapper))
            {
                // These packets carry the raw bytes directly and do not go through _parameters.
                List<DataPacket> packets = CreateWritePackets(parameterNumber, data);

                _packetManager.EnqueueAll(packets);

                // With packets queued this sends the first one; if nothing was queued it instead
                // returns to Idle and completes at once.
                SendNextPacket();
            }
        }

        public void WriteData(uint parameterNumber, int size, int value, Action<int> complete)
        {
            // The int fills four bytes; the outer WriteData then pads or trims them to size.
            byte[] data = new byte[4];

            data.Set(0, value);

            Action<byte[]> completionWrapper = (rval) =>
            {
                // The reply is brought to four bytes so GetInt32 has a full int to read even from
                // a shorter reply.
                rval = rval.Resize(4);
                if (rval.Length > 0)
                {
                    complete(rval.GetInt32(0));
                    return;
                }

                complete(0);
                return;
            };

            WriteData(parameterNumber, size, data, completionWrapper);
        }

        public void WriteData(uint parameterNumber, int size, long value, Action<int> complete)
        {
            // The value is laid into eight bytes before being fitted to size, but the reply is
            // read back as a four-byte int.
            byte[] data = new byte[8];

            data.Set(0, value);

            Action<byte[]> completionWrapper = (rval) =>
            {
                rval = rval.Resize(4);
                if (rval.Length > 0)
                {
                    complete(rval.GetInt32(0));
                    return;
                }

                complete(0);
                return;
            };

            WriteData(parameterNumber, size, data, completionWrapper);
        }

        public void WriteData(uint parameterNumber, int size, string value, Action<string> complete)
        {
            // The string is sent as ASCII bytes, which the outer WriteData pads or trims to size.
            byte[] data = value.GetBytesFromAscii();

            Action<byte[]> completionWrapper = (rval) =>
            {
                if (rval.Length > 0) {
                    // The reply string is at most size characters, e.g. size 8 with a 12-byte
                    // reply gives the first 8.
                    complete(rval.GetAsciiString(0, Math.Min(size, rval.Length)));
                    return;
                }

                complete("");
                return;
            };

            WriteData(parameterNumber, size, data, completionWrapper);
        }

        public void ReadData(uint parameterNumber, Action<bool, byte, byte[]> complete)
        {
            // Passes the status along with the final packet's length byte and the collected reply
            // bytes.
            Action<bool> completionWrapper = (status) =>
            {
                complete(status, _lastSize, _lastAcknowledgedBytes.ToArray());
                return;
            };

            // PrepareRead expects a parameter-list callback; this adapter ignores the list and
            // derives success from _errorCount.
            Action<List<Parameter>> PrepareReadWrapper = (v) =>
            {
                completionWrapper(_errorCount == 0);
                return;
            };

            if (PrepareRead(PrepareReadWrapper))
            {
                DataPacket packet = CreateReadPacket(parameterNumber);

                _packetManager.Enqueue(packet);
                SendNextPacket();
            }
        }

        private DataPacket CreateReadPacket(uint parameterNumber)
        {
            // Byte 0 is the packet type, byte 1 the packet flag fixed at 1 (writes set 1 only on
            // their last part), and bytes 2 to 5 the parameter number.
            byte[] payloadBytes = new byte[6];

            payloadBytes[0] = ConfigPacketType.Read;
            payloadBytes[1] = 1;
            payloadBytes.Set(2, parameterNumber);

            return new DataPacket(ProtocolNumber, payloadBytes);
        }

        private List<DataPacket> CreateWritePackets(uint parameterNumber, byte[] configBytes)
        {
            // ChunkList(54) splits the value; each chunk becomes one packet with a 7-byte header,
            // so a payload is at most 61 bytes.
            List<List<byte>> splitValues = configBytes.ToList().ChunkList(54);

            List<DataPacket> packets = new List<DataPacket>();

            for (int part = 0; part < splitValues.Count; part++)
            {
                // 7 for: packet type, packet flag, param ID x4, length
                byte[] payloadBytes = new byte[7];

                payloadBytes[0] = ConfigPacketType.Write;
                // Only the final part carries flag 1, e.g. with three parts the flags are 0, 0, 1.
                payloadBytes[1] = (byte)((splitValues.Count - 1) == part ? 1 : 0);
                payloadBytes.Set(2, parameterNumber);
                // The length byte is this chunk's own size, which a 54-byte limit keeps within one
                // byte.
                payloadBytes[6] = (byte)splitValues[part].Count;

                payloadBytes = payloadBytes.Concat(splitValues[part]).ToArray();

                packets.Add(new DataPacket(ProtocolNumber, payloadBytes));
            }

            return packets;
        }

        private void HandleError(byte errorCode)
        {
            // This count decides the success value finally reported to write and ReadData
            // callbacks.
            _errorCount++;

            DebugMessage.Log(DebugMessageType.Error, "***Parameter " + _mode + " Error: " + ErrorCode(errorCode) + "***");
        }

        private void HandleAcknowledge(DataPacket packet)
        {
            // The last-packet flag comes from payload byte 1 via GetBits, and the response code is
            // that byte's high nibble, e.g. 0x31 gives response 3.
            var flag = packet.Payload.GetBits(1, 1);
            bool lastPacket = flag.Get(0);
            var response = (packet.Payload[1] & 0xF0) >> 4;

            // If the response was 0x0, the request succeeded.
            if (response == 0x0) {
                // A successful acknowledgement follows the write layout: parameter number at bytes
                // 2 to 5, length at byte 6, data from byte 7.
                uint parameterNumber = packet.Payload.GetUInt32(2);
                byte length = packet.Payload[6];
                var data = packet.Payload.Skip(7).Take(length);

                // Bytes build up until the flagged acknowledgement; an acknowledgement without the
                // flag sends nothing further.
                _bytesCollected.AddRange(data);

                // If there is no more data coming, handle it.
                if (lastPacket) {
                    // Only this final packet's length is kept, e.g. a reply split into 54 and 6
                    // bytes stores 6.
                    _lastSize = length;
                    _lastAcknowledgedBytes = new List<byte>(_bytesCollected);
                    // ParseConfigValue touches only a parameter present in _parameters; any other
                    // number is ignored.
                    ParseConfigValue(parameterNumber, _bytesCollected.ToArray());
                    SendNextPacket();
                }
            }

            // Any non-zero response counts as an error and the queue moves on, so one failed
            // parameter does not stop the rest.
            if (response > 0)
            {
                HandleError((byte)response);
                // The parameter number is taken from bytes 2 to 5 of the request last sent, not
                // from the reply.
                DebugMessage.Log(DebugMessageType.Error, string.Format("***Could not determine the value for parameter {0}.***", BitConverter.ToUInt32(_packetManager.LastPacketSent.Payload, 2)));
                SendNextPacket();
            }
        }

        private void SendNextPacket()
        {
            // Cleared here so bytes from a failed or finished reply never mix into the next one.
            _bytesCollected.Clear();

            if (_packetManager.Count == 0)
            {
                // The mode returns to Idle before the continuation runs, so a callback can start a
                // new operation.
                if (_mode == ConfigAPIMode.Read)
                {
                    _mode = ConfigAPIMode.Idle;
                    // Read completions always receive a list, an empty one when no dictionary was
                    // set.
                    _readContinuation((_parameters != null) ? _parameters.Values.ToList() : new List<Parameter>());
                }
                else if (_mode == ConfigAPIMode.Write)
                {
                    _mode = ConfigAPIMode.Idle;
                    _writeContinuation(_errorCount == 0);
                }
            }
            else
            {
                _packetManager.SendNext();
            }
        }

        private void ParseConfigValue(uint parameterNumber, byte[] data)
        {
            if (_parameters != null && _parameters.ContainsKey(parameterNumber))
            {
                _parameters[parameterNumber].SetValueFromBytes(data);
            }
        }

        private byte[] CreatePacketBytes(uint parameterNumber)
        {
            if (_parameters != null && _parameters.ContainsKey(parameterNumber))
            {
                return _parameters[parameterNumber].GetBytesFromValue();
            }

            return new byte[0];
        }

        private ConfigError ErrorCode(byte errorByte)
        {
            // Response codes 1 to 6 map to ConfigError members; the rest of the nibble's range, 7
            // to 15, becomes UnkownError.
            switch (errorByte) 
            {
                case 0x01:
                    return ConfigError.WriteFailed;
                case 0x02:
                    return ConfigError.ReadFailed;
                case 0x03:
                    return ConfigError.InvalidParam;
                case 0x04:
                    return ConfigError.InvalidPacketType;
                case 0x05:
                    return ConfigError.ErrorProcessing;
                case 0x06:
                    return ConfigError.Timeout;
                default:
                    return ConfigError.UnkownError;
            }
        }

        private bool PrepareRead(Action<List<Parameter>> complete)
        {
            if (PrepareAPI(ConfigAPIMode.Read))
            {
                // A null callback becomes a no-op so SendNextPacket can call it without a check.
                _readContinuation = complete != null ? complete : _ => { };

                return true;
            }

            return false;
        }

        private bool PrepareWrite(Action<bool> complete)
        {
            if (PrepareAPI(ConfigAPIMode.Write))
            {
                _writeContinuation = complete != null ? complete : b => { };

                return true;
            }

            return false;
        }

        private bool PrepareAPI(ConfigAPIMode mode)
        {
            // The lock makes the Idle check and the mode claim a single step, so two concurrent
            // callers cannot both win.
            lock (padlock)
            {
                if (_mode != ConfigAPIMode.Idle)
                    return false;

                // Results from the previous operation are cleared here, so callbacks see only data
                // from this one.
                _lastSize = 0;
                _lastAcknowledgedBytes = new List<byte>();
                _errorCount = 0;
                _mode = mode;
                _packetManager = new PacketQueueManager(_router);
            }

            return true;
        }
    }
}

/*
 * Handles the general protocol 0x00. It sends connect, disconnect and error-read requests through
 * the router and handles two reply types. A protocol-list reply fills AvailableProtocols and then
 * runs the callback stored by Connect, so Connect has to run before that reply arrives. An error
 * reply becomes a MachineErrorReceivedEvent published on the current thread.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.General
{
	public class GeneralAPI : BaseAPI
    {
        private Action _connectContinuation;

        // Protocol IDs the controller lists; each is the ProtocolNumber of its API.
        public const byte TERMINAL_PROTOCOL_ID = 8;
        public const byte SYSTEM_PROTOCOL_ID = 16;
        public const byte FIRMWARE_UPDATE_PROTOCOL_ID = 32;
        public const byte CONFIG_PROTOCOL_ID = 48;
        /// <summary>
        /// C3API and IDriveAPI both report 0x31 as their ProtocolNumber.
        /// </summary>
        public const byte IDRIVE_PROTOCOL_ID = 0x31;
        public const byte CONTROL_PROTOCOL_ID = 64;
        public const byte DASHBOARD_PROTOCOL_ID = 80;
        public const byte DATALOG_PROTOCOL_ID = 96;

        public GeneralAPI(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            // Starts empty, so readers see no protocols until a list reply arrives.
            AvailableProtocols = new byte[0];
            _packetHandlers.Add(GeneralPacketType.ProtocolList, HandleProtocolList);
            _packetHandlers.Add(GeneralPacketType.Error, HandleError);
        }

        public override byte ProtocolNumber 
        {
            get { return 0x00; }
        }

        public byte[] AvailableProtocols { get; set; }

        /// <summary>
        /// HandleProtocolList calls the stored callback once the controller's list arrives. A
        /// second Connect replaces the stored callback.
        /// </summary>
        public void Connect(Action complete)
        {
            _connectContinuation = complete;
            // The third byte is 0x01 here and 0x00 in Disconnect; that is the only difference
            // between the two requests.
            byte[] payload = new byte[] { GeneralPacketType.Connection, 0x01, 0x01 }; //connection packet
            DataPacket packet = new DataPacket(ProtocolNumber, payload);
            _router.Send(packet);
        }

        public void Disconnect()
        {
            byte[] payload = new byte[] { GeneralPacketType.Connection, 0x01, 0x00 }; //connection packet
            DataPacket packet = new DataPacket(ProtocolNumber, payload);
            _router.Send(packet);
        }

        public void ReadErrors()
        {
            byte[] payload = new byte[] { GeneralPacketType.Error, 0x01 };
            DataPacket packet = new DataPacket(ProtocolNumber, payload);
            _router.Send(packet);
        }

        private void HandleProtocolList(DataPacket packet)
        {
            byte numProtocols = packet.Payload[1];
            // Byte 1 is the count and the IDs follow from byte 2. For example, payload {0x02, 3,
            // 16, 48, 0x31} gives {16, 48, 0x31}. Take stops at the end of the payload if the
            // count is larger.
            AvailableProtocols = packet.Payload.Skip(2).Take(numProtocols).ToArray();
            _connectContinuation();
        }

        private void HandleError(DataPacket packet)
        {
            // Layout is status at byte 1, protocol at byte 2, error code at byte 3 and a four-byte
            // value from offset 4; only the protocol and the error code reach the event.
            byte status = packet.Payload[1];
            byte protocolNum = packet.Payload[2];
            byte error = packet.Payload[3];
            int parameter = packet.Payload.GetInt32(4);
            // The protocol number is printed in hex, so protocol 48 appears as 30.
            _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent()
            {
                ProtocolNumber = this.ProtocolNumber,
                ErrorMessage = String.Format("{0} Protocol number:({1})", ErrorCode(error).ToString(), protocolNum.ToString("X")),
                ErrorNumber = error,
                Source = "GeneralAPI"
            });
        }

        /// <summary>
        /// Values defined in GeneralError are cast; any other byte maps to UnknownError.
        /// </summary>
        private GeneralError ErrorCode(byte errorNumber)
        {
            if (Enum.IsDefined(typeof(GeneralError), errorNumber))
            {
                return (GeneralError)errorNumber;
            }
            else
            {
                return GeneralError.UnknownError;
            }
        }

        /// <summary>
        /// These values go in payload byte 0 and also key the reply handlers.
        /// </summary>
        protected static class GeneralPacketType
        {
            internal const byte Connection = 0x01;
            internal const byte ProtocolList = 0x02;
            internal const byte Error = 0xFF;
        }
    }
}

/*
 * Base for protocol handlers. A packet is accepted only while IsEnabled is true and its protocol
 * number matches. It is then dispatched by its first payload byte to a handler that a subclass
 * registers in its constructor. A disabled handler, an empty payload or an unknown request byte
 * all yield IGNORED.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API
{
    public abstract class BaseAPI : IProcessDataPacket
    {

        protected readonly Router _router;
        protected readonly IEventAggregator _eventAggregator;
         /// <summary>
         /// Maps a payload's first byte to its handler. Assigning the same byte again replaces the
         /// earlier handler.
         /// </summary>
         protected Dictionary<byte, global::System.Action<DataPacket>> _packetHandlers = new Dictionary<byte, global::System.Action<DataPacket>>();


        public BaseAPI(Router router, IEventAggregator eventAggregator)
        {
            _router = router;
            _eventAggregator = eventAggregator;
        }

        public bool IsEnabled { get; set; }
        public abstract byte ProtocolNumber { get; }

        public virtual bool CanProcessPacket(DataPacket packet)
        {
            return IsEnabled && (packet != null && packet.ProtocolNumber == ProtocolNumber);
        }

        public virtual ProcessResult ProcessPacket(DataPacket packet)
        {
            if (!IsEnabled) return ProcessResult.IGNORED;
            if (packet?.Payload == null || packet.Payload.Length == 0) return ProcessResult.IGNORED;

            var requestByte = packet.Payload[0];
            if(_packetHandlers.ContainsKey(requestByte))
            {
                _packetHandlers[requestByte].Invoke(packet);
                return ProcessResult.OK;
            }
            else
            {
                return ProcessResult.IGNORED;
            }
        }
   
    }
}

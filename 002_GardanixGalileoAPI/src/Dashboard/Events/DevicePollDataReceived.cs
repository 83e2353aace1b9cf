/*
 * Event pairing a device ID with a received data packet.
 */
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.Dashboard.Events
{
    public class DevicePollDataReceived : IEvent
    {
        public ushort DeviceID { get; set; }
        public DataPacket Data { get; set; }
    }
}

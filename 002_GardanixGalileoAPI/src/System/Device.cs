/*
 * Holds a single 16-bit device identifier as a settable property.
 */
namespace Gardanix.Galileo.API.System
{
    public class Device
    {
        public ushort DeviceID { get; set; }
    }
}

/*
 * Control error codes from acknowledgement byte 2, each a distinct single bit.
 */
namespace Gardanix.Galileo.API.Control
{
    public enum ControlError : byte
    {
        GeneralError = 0x01,
        TimeoutError = 0x02,
        BadDevice = 0x04,
        BadCommand = 0x08,
        BufferFull = 0x10,
        InvalidPacket = 0x20
    }
}

/*
 * Two byte-backed error code sets with identical values: single-bit codes from 0x01 to 0x20, plus
 * 0xFF for an unknown error.
 */
namespace Gardanix.Galileo.API.System
{
    public enum DataLogError : byte
    {
        GeneralError = 0x01,
        TimeoutError = 0x02,
        BadDevice = 0x04,
        BadCmd = 0x08,
        BufferFull = 0x10,
        InvalidPacket = 0x20,
        UnknownError = 0xFF
    }

    public enum SystemError : byte
    {
        GeneralError = 0x01,
        TimeoutError = 0x02,
        BadDevice = 0x04,
        BadCmd = 0x08,
        BufferFull = 0x10,
        InvalidPacket = 0x20,
        UnknownError = 0xFF
    }
}

/*
 * General error codes backed by a byte; 0xFF means unknown.
 */
namespace Gardanix.Galileo.API.General
{
    public enum GeneralError : byte
    {
        ConnectionUnavailable = 0x01,
        UnknownPacketType = 0x02,
        ProtocolNotRegistered = 0x03,
        UnknownError = 0xFF
    }
}

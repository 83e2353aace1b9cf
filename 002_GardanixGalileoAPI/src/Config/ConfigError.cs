/*
 * Configuration error codes; 1 to 6 match ConfigAPI response codes, 0xFF means unknown.
 */
namespace Gardanix.Galileo.API.Config
{
    public enum ConfigError : byte
    {
        WriteFailed = 0x01,
        ReadFailed = 0x02,
        InvalidParam = 0x03,
        InvalidPacketType = 0x04,
        ErrorProcessing = 0x05,
        Timeout = 0x06,
        UnkownError = 0xFF
    }
}

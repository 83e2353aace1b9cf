/*
 * Byte-backed verification choice; values start at 1, so default 0 matches no member.
 */
namespace Gardanix.Galileo.Library.Firmware
{
    public enum FirmwareVerificationMode : byte
    {
        CRC = 1,
        Checksum = 2
    }
}

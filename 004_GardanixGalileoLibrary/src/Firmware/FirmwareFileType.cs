/*
 * Byte-backed firmware file format codes, with zero reserved for Unknown.
 */
namespace Gardanix.Galileo.Library.Firmware
{
    public enum FirmwareFileType : byte
    {
        Unknown = 0,
        HEX     = 1,
        BIN     = 2,
        GZ     = 3
    }
}

/*
 * Byte-backed choice between the HID and mass-storage firmware update paths.
 */
namespace Gardanix.Galileo.Library.Firmware
{
    public enum FirmwareUpdateMethod : byte
    {
        HID = 0,
        MassStorage = 1
    }
}

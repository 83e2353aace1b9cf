namespace Gardanix.Galileo.USB
{
    /// <summary>
    /// Identifies one attached controller: its device path, product name and USB IDs.
    /// </summary>
    public class USBDeviceInfo
    {
        public string DevicePath { get; set; }
        public string Product { get; set; }
        public ushort ProductID { get; set; }
        public ushort VendorID { get; set; }
    }
}

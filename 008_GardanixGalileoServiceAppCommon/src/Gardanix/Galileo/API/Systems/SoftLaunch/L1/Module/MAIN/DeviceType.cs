namespace Gardanix.Galileo.API.Systems.SoftLaunch.L1.Module.MAIN
{
    /// <summary>
    /// Device types the main-menu rules look for in a module's device list; they are the device
    /// IDs the system API already numbers.
    /// </summary>
    public enum DeviceType : ushort
    {
        IDRIVE = API.System.SystemAPI.IDRIVE_DEVICE_ID,
        C3 = API.System.SystemAPI.XR2_C3_DEVICE_ID,
        ROBOTEQ = API.System.SystemAPI.XR2_ROBOTEQ_DEVICE_ID
    }
}

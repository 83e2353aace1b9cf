namespace Gardanix.Galileo.API.Systems.SoftLaunch.L1.Module.MAIN
{
    /// <summary>
    /// Device types the main-menu rules look for in a module's device list; the numbers are the
    /// ones API.System.Module.Name gives these devices (26 iDrive, 38 C3, 162 Roboteq).
    /// </summary>
    public enum DeviceType : ushort
    {
        IDRIVE = 26,
        C3 = 38,
        ROBOTEQ = 162
    }
}

namespace Gardanix.Galileo.Library.Debugging
{
    /// <summary>
    /// Describes the different types of messages found in <see cref="DebugMessage"/> instances.  Used
    /// by the <see cref="DebugMessageHandler"/> to determine what to do with an intercepted message.
    /// </summary>
    public enum DebugMessageType : int
    {
        Info = 0,
        Application = 1,
        Automation = 2,
        CommunicationData = 3,
        ConsoleAndFile = 4,
        ConsoleOnly = 5,
        Debug = 6,
        Error = 7,
        JasperSim = 8,
        Misc = 9,
        PVT = 10,
        RoboteqMessage = 11,
        SEND = 12,
        UIAction = 13,
        VersionCheck = 14
    }
}

namespace Gardanix.Galileo.Library.Debugging
{
    /// <summary>
    /// Describes the different types of messages found in <see cref="DebugMessage"/> instances.  Used
    /// by the <see cref="DebugMessageHandler"/> to determine what to do with an intercepted message.
    /// </summary>
    public enum DebugMessageType : int
    {
        Info = 0
    }
}

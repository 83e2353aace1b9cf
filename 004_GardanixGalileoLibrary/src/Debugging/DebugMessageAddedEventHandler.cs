/*
 * Delegate for handlers that receive a LogData entry for each added debug message.
 */
namespace Gardanix.Galileo.Library.Debugging
{
    public delegate void DebugMessageAddedEventHandler(LogData data);
}

using System;

namespace Gardanix.Galileo.Library.Debugging
{
    /// <summary>
    /// One debug message as handed to DebugMessageAdded.
    /// </summary>
    public class LogData
    {
        public DateTime Time { get; set; }
        public DebugMessageType Type { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", Time, Type, Message);
        }
    }
}

using System;
using System.IO;

namespace Gardanix.Galileo.Library.Debugging
{
    /// <summary>
    /// The application's debug log: each message is raised to DebugMessageAdded and, once a log
    /// location is set, appended to the day's log file there.
    /// </summary>
    public static class DebugMessage
    {
        private static readonly object _fileLock = new object();
        private static string _logDirectory;

        public static event DebugMessageAddedEventHandler DebugMessageAdded;

        public static void UpdateLogLocation(string directory)
        {
            _logDirectory = directory;
        }

        /// <summary>Logs the message followed by the data, if any.</summary>
        public static void Log(DebugMessageType type, string message, object data)
        {
            Log(type, data == null ? message : message + data);
        }

        public static void Log(DebugMessageType type, string message)
        {
            var data = new LogData { Time = DateTime.Now, Type = type, Message = message };
            DebugMessageAdded?.Invoke(data);

            if (type == DebugMessageType.ConsoleOnly || string.IsNullOrEmpty(_logDirectory))
                return;

            try
            {
                lock (_fileLock)
                {
                    var folder = Path.Combine(_logDirectory, "Logs");
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), data + Environment.NewLine);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}

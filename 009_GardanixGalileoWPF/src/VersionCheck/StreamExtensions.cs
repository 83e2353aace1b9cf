namespace Gardanix.Galileo.WPF.VersionCheck
{
    using System.IO;

    public static class StreamExtensions
    {
        /// <summary>
        /// Reads the whole stream as text from its start, whatever its current position.
        /// </summary>
        public static string ReadString(this Stream stream)
        {
            stream.Position = 0;
            return new StreamReader(stream).ReadToEnd();
        }
    }
}

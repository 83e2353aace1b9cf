/*
 * Result flag for packet processing, with shared OK and IGNORED instances.
 */
namespace Gardanix.Galileo.Library.Routing
{
    public class ProcessResult
    {
        private static ProcessResult _ok = new ProcessResult()
        {
            Processed = true
        };

        private static ProcessResult _ignored = new ProcessResult()
        {
            Processed = false
        };

        /// <summary>
        /// OK and IGNORED return the same objects every time, and Processed has a public setter, so
        /// assigning it on either changes it for every caller.
        /// </summary>
        public static ProcessResult OK
        {
            get
            {
                return _ok;
            }
        }

        public static ProcessResult IGNORED
        {
            get
            {
                return _ignored;
            }
        }

        public bool Processed { get; set; }

    }
}

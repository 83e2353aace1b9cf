using System;

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// The serial number of a traced component fitted to a machine (table ComponentTrace).
    /// </summary>
    public class ComponentTrace
    {
        public int ComponentTraceID { get; set; }
        public string MachineSerialNumber { get; set; }
        public string ComponentName { get; set; }
        public string ComponentSerialNumber { get; set; }
    }

    /// <summary>
    /// Criteria of a component trace search.
    /// </summary>
    public class ComponentSearch
    {
        public string SerialNumber { get; set; }
    }
}

using System;

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// One run of a test script against a machine (table TestRun).
    /// </summary>
    public class TestRun
    {
        public int TestRunID { get; set; }
        public Guid SessionID { get; set; }
        public string SerialNumber { get; set; }
        public string ModelName { get; set; }
        public string HexProductID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public TestStatus Status { get; set; }
    }
}

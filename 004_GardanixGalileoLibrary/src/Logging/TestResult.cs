/*
 * Holds one logged check of a test run. The check belongs to its TestRun through TestRunID and to
 * its script text through ScriptContentsID.
 */
using System;

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// One logged check of a test run (table TestResult).
    /// </summary>
    public class TestResult
    {
        public TestResult()
        {
            // Stamps the UTC time at construction; callers that build the object later must
            // overwrite it.
            ExecutionTime = DateTime.UtcNow;
        }

        public int TestResultID { get; set; }
        public int TestRunID { get; set; }
        /// <summary>
        /// Null when the run is not a retest.
        /// </summary>
        public int? RetestReasonID { get; set; }
        public int ScriptContentsID { get; set; }
        public DateTime ExecutionTime { get; set; }
        public string TestName { get; set; }
        public string LogMessage { get; set; }
        /// <summary>
        /// The limits and the measurement are nullable, so checks without a number leave them
        /// unset.
        /// </summary>
        public double? LowValue { get; set; }
        public double? HighValue { get; set; }
        public double? MeasuredValue { get; set; }
        public string Result { get; set; }
        public string Condition { get; set; }
        public TestStatus Status { get; set; }
        public string DeviceName { get; set; }
        public string ElementName { get; set; }
        public int? DeviceID { get; set; }
        public int? ElementID { get; set; }
    }
}

/*
 * One row of the all-test-details report, describing a single test result. It covers session and
 * execution times; the unit's model, hex product ID and serial number; string limits, measured
 * value and outcome; retest reason, user and scanned config barcode.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class AllTestDetailsReportRecord
    {
        public DateTime SessionUtcStartTime { get; set; }
        public DateTime TestExecutionTime { get; set; }
        public string ModelName { get; set; }
        public string HexProductID { get; set; }
        public string SerialNumber { get; set; }
        public string TestName { get; set; }
        public string LogMessage { get; set; }
        public string LowValue { get; set; }
        public string HighValue { get; set; }
        public string MeasuredValue { get; set; }
        public string Result { get; set; }
        public string Condition { get; set; }
        public string TestStatusName { get; set; }
        public string RetestReasonText { get; set; }
        public string Username { get; set; }
        public string ConfigBarcodeScan { get; set; }
    }
}

/*
 * Names the unit for a test results report by serial number.
 */
namespace Gardanix.Galileo.Library.Reporting.MachineReports
{
    public class TestResultsReportParams
    {
        public string SerialNumber { get; set; }

    }
}

/*
 * One summary row pairing a name with its failure count.
 */
namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class TestFailureSummaryReportRecord
    {
        public string Name { get; set; }
        public int FailureCount { get; set; }
    }
}

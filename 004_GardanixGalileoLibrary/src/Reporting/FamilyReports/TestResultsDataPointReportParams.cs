/*
 * Filters for a test-results data-point report: a machine family, a result count, location IDs,
 * machine models and a log message. The source application defaults to EOL, and both lists start
 * out null.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class TestResultsDataPointReportParams
    {
        public string MachineFamilyID { get; set; }
        public int NumberOfResults { get; set; }
        public List<int> LocationIDs { get; set; }
        public List<string> MachineModels { get; set; }
        public string LogMessage { get; set; }
        public ProductionApplication SourceApplication { get; set; }

        public TestResultsDataPointReportParams()
        {
            SourceApplication = ProductionApplication.EOL;
        }
    }
}

/*
 * Filters for a test failure summary report by machine family, date range and location, with the
 * source application defaulting to EOL.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class TestFailureSummaryReportParams
    {
        public string MachineFamilyID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int LocationID { get; set; }
        public ProductionApplication SourceApplication { get; set; }

        public TestFailureSummaryReportParams()
        {
            SourceApplication = ProductionApplication.EOL;
        }
    }
}

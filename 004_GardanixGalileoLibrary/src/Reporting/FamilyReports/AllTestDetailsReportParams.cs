/*
 * Holds the filters for an all-test-details report: machine family, date range, location and
 * report type. The constructor defaults the source application to EOL.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class AllTestDetailsReportParams
    {
        public string MachineFamilyID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int LocationID { get; set; }
        public AllTestDetailsReportType ReportType { get; set; }
        public ProductionApplication SourceApplication { get; set; }

        public AllTestDetailsReportParams()
        {
            SourceApplication = ProductionApplication.EOL;
        }
    }
}

/*
 * Filters for a production report by machine family, date range and location. The constructor
 * defaults the grouping to weeks and the source application to EOL.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class ProductionReportParams
    {
        public string MachineFamilyID { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public TimeGroup GroupBy { get; set; }
        public int LocationID { get; set; }
        public ProductionApplication SourceApplication { get; set; }

        public ProductionReportParams()
        {
            GroupBy = TimeGroup.Week;
            SourceApplication = ProductionApplication.EOL;
        }
    }
}

/*
 * One time bucket of production counts, with first-pass figures derived from the total and failure
 * counts.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class ProductionReportRecord
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public int TotalMachineCount { get; set; }
        public int FailureCount { get; set; }

        public int FirstPassCount
        {
            get
            {
                return this.TotalMachineCount - this.FailureCount;
            }
        }

        /// <summary>
        /// An empty bucket gives 0 instead of dividing by zero. For example, 50 machines with 5
        /// failures give 45 first-pass and 90.0.
        /// </summary>
        public double FirstPassPercent
        {
            get
            {
                if (TotalMachineCount == 0)
                    return 0;
                else
                    return ((double)FirstPassCount / TotalMachineCount) * 100;
            }
        }
    }
}

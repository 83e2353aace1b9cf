/*
 * One numeric data point: execution time, decimal limits, measured value and control limits, plus
 * the barcode serial number.
 */
using System;

namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public class TestResultsDataPointReportRecord
    {
        public DateTime TestExecutionTime { get; set; }
        public decimal LowValue { get; set; }
        public decimal HighValue { get; set; }
        public decimal MeasuredValue { get; set; }
        public decimal LowerControlLimit { get; set; }
        public decimal UpperControlLimit { get; set; }
        public string BarcodeSerialNumber { get; set; }
    }
}

/*
 * Declares a two-value enumeration, First and Last, for family reports.
 */
namespace Gardanix.Galileo.Library.Reporting.FamilyReports
{
    public enum AllTestDetailsReportType
    {
        First,
        Last
    }
}

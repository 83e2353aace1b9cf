using System.Collections.Generic;
using Gardanix.Galileo.Library.Reporting.FamilyReports;
using Gardanix.Galileo.Library.Reporting.MachineReports;

namespace Gardanix.Galileo.Library.Reporting
{
    /// <summary>
    /// Is used to specify the time period for the report's X axis grouping
    /// </summary>
    public enum TimeGroup
    {
        /// <summary>
        /// Will map to the SQL 'Day' grouping
        /// </summary>
        Day,
        /// <summary>
        /// Will map to the SQL 'Week' grouping
        /// </summary>
        Week,
        /// <summary>
        /// Will map to the SQL 'Month' grouping
        /// </summary>
        Month,
        /// <summary>
        /// Will map to the SQL 'Year' grouping
        /// </summary>
        Year
    }

    /// <summary>
    /// The interface to the reporting database
    /// </summary>
    public interface IReportRepository
    {
        /// <summary>
        /// Queries the DB and fetches all test failure summary information for a given family and time period
        /// </summary>
        /// <param name="parameters">Search family and time parameters</param>
        /// <returns>A list of matching test details and their failure rates</returns>
        List<ProductionReportRecord> ProductionReport(ProductionReportParams parameters);

        /// <summary>
        ///     Fetches test failure summary information for a given family and time period
        /// </summary>
        /// <param name="parameters">Search family and time parameters</param>
        /// <returns>A list of matching test details and their failure rates</returns>
        List<TestFailureSummaryReportRecord> TestFailuresSummary(TestFailureSummaryReportParams parameters);

        /// <summary>
        /// Queries the DB and fetches test failure details for a given family, time period and test type
        /// </summary>
        /// <param name="parameters">Search family, time and test type parameters</param>
        /// <returns>A list of matching test durations, failure rates and failure details</returns>
        List<TestFailureDetailsReportRecord> TestFailuresDetails(TestFailureDetailsReportParams parameters);

        /// <summary>
        ///     Reports all test results within a family
        /// </summary>
        /// <param name="parameters">Family</param>
        /// <returns>
        ///     A list of the production data records and their literal data, including sequential index for the order they were
        ///     run in and min, max and pass/fail status
        /// </returns>
        List<TestResultsDataPointReportRecord> TestResultsDataPointReport(TestResultsDataPointReportParams parameters);

        /// <summary>
        /// Queries the DB and fetches all test details for a given family and record type
        /// </summary>
        /// <param name="parameters">Search family, time and test type parameters</param>
        /// <returns>A list of matching test durations, failure rates and failure details</returns>
        List<AllTestDetailsReportRecord> AllTestDetails(AllTestDetailsReportParams parameters);

        /// <summary>
        ///     Queries the DB and fetches all test details for a given family, time period and enterprise ID
        /// </summary>
        /// <param name="parameters">The report parameters</param>
        /// <returns>A test results report</returns>
        TestResultsReport TestResults(TestResultsReportParams parameters);

        /// <summary>
        /// Returns the names of tests recorded for one family. When no source application is
        /// passed, only EOL production data is considered, so callers wanting tests from another
        /// application must pass it explicitly. An unknown family gives an empty list rather than
        /// an error. Because the default value is compiled into each caller, changing it here does
        /// not change the behaviour of callers already built against the old default until they are
        /// rebuilt. The family is identified by a plain string ID, so a mistyped ID silently
        /// matches nothing instead of failing.
        /// </summary>
        List<string> GetTestsList(string familyID, ProductionApplication sourceApplication = ProductionApplication.EOL);
    }
}

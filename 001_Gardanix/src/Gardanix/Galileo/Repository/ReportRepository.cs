/*
 * Builds production-line reports by running raw T-SQL through the PetaPoco database held by
 * RepositoryBase and mapping each row onto a record type. Each method assembles one SQL batch and
 * passes its values positionally, so @0, @1 and onward follow the order of its object array, then
 * returns the fetched list. No other state is kept, so the methods can be called in any order.
 * Most queries join sessions to MachineModel on model name plus hex product ID, then filter by
 * family, location, source application (sent as enum text) and a date range whose end is widened
 * to the last millisecond of that day. TestResults instead gathers everything stored for one
 * serial number.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using PetaPoco;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.Library.Reporting.FamilyReports;
using Gardanix.Galileo.Library.Reporting.MachineReports;
using Gardanix.Galileo.Repository.Util;

namespace Gardanix.Galileo.Repository
{
    public class ReportRepository : RepositoryBase, IReportRepository
    {
        /// <summary>
        /// Connection string and provider go straight to RepositoryBase, which creates and owns the
        /// database object used by every query here.
        /// </summary>
        public ReportRepository(string connectionString, DbProviderFactory provider)
            : base(connectionString, provider)
        {
        }
        
        /// <summary>
        /// Counts, per period, the machines whose first session for the source application began in
        /// that period, and how many of those had a failing or missing result. A machine whose
        /// first session was at another location is left out entirely, because the earliest-session
        /// test ignores location but the location filter is applied afterwards.
        /// </summary>
        public List<ProductionReportRecord> ProductionReport(ProductionReportParams parameters)
        {
            // A recursive CTE gives the table variable one row per day from @0 to @1. More than
            // 1096 recursions raises an error, so ranges longer than about three years fail. Grp
            // keys the period: Week gives year*100 + week number, so week 7 of year Y is Y*100+7.
            // Month works the same way, Year uses the year alone, and any other value uses days
            // since date 0, so each day stands alone. The two updates touch only days that have
            // matching sessions, and other days keep 0. In the failure update, a session with no
            // run or no result becomes status 4 through COALESCE and so counts as not passed.
            var sql = @";
DECLARE @@Data TABLE(
	StartDate datetime2 NOT NULL,
	EndDate datetime2 NOT NULL,
	Grp INT NOT NULL,
	TotalMachineCount INT NOT NULL,
	FailureCount INT NOT NULL
)

;WITH Dates(Date)
AS(
	SELECT @0
	UNION ALL
	SELECT Date + 1 FROM Dates WHERE Date < @1
)
INSERT INTO @@Data(StartDate, EndDate, Grp, TotalMachineCount, FailureCount)
SELECT
	CONVERT(datetime2, Date),
	DATEADD(MILLISECOND, -1, CONVERT(datetime2, Date + 1)),
	CASE WHEN @3 = 'Week' THEN DATEPART(YEAR, Date) * 100 + DATEPART(WK, Date)
		WHEN @3 = 'Month' THEN DATEPART(YEAR, Date) * 100 + DATEPART(MONTH, Date)
		WHEN @3 = 'Year' THEN DATEPART(YEAR, Date)
		ELSE DATEDIFF(DAY, 0, Date) END AS Grp,
	0,
	0
FROM Dates
OPTION (MAXRECURSION 1096) -- 3 years

UPDATE Data
	SET TotalMachineCount = TestData.TotalMachineCount
FROM @@Data Data
	JOIN(
	SELECT Data.StartDate, COUNT(DISTINCT EOLSession.BarcodeSerialNumber) TotalMachineCount
	FROM @@Data Data
		JOIN EOLSession ON EOLSession.UtcStartTime BETWEEN Data.StartDate AND Data.EndDate
		JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
			AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
		WHERE MachineModel.MachineFamilyID = @2
			AND EOLSession.UtcStartTime = (SELECT MIN(sub.UtcStartTime) FROM EOLSession sub WHERE sub.BarcodeSerialNumber = EOLSession.BarcodeSerialNumber AND sub.SourceApplication = @5)
			AND EOLSession.LocationID = @4
			AND EOLSession.SourceApplication = @5
	GROUP BY Data.StartDate
	)TestData ON TestData.StartDate = Data.StartDate

UPDATE Data
	SET FailureCount = TestData.FirstPassCount
FROM @@Data Data
	JOIN(
		SELECT Data.StartDate, COUNT(DISTINCT EOLSession.BarcodeSerialNumber) FirstPassCount
		FROM @@Data Data
			JOIN EOLSession ON EOLSession.UtcStartTime BETWEEN Data.StartDate AND Data.EndDate
			JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
				AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
			LEFT JOIN TestRun ON EOLSession.SessionID = TestRun.SessionID
			LEFT JOIN TestResult ON TestResult.TestRunID = TestRun.TestRunID
			WHERE MachineModel.MachineFamilyID = @2
				AND EOLSession.UtcStartTime = (SELECT MIN(sub.UtcStartTime) FROM EOLSession sub WHERE sub.BarcodeSerialNumber = EOLSession.BarcodeSerialNumber AND sub.SourceApplication = @5)
				AND COALESCE(TestResult.Status, 4) != 3 --Pass
				AND EOLSession.LocationID = @4
				AND EOLSession.SourceApplication = @5
			GROUP BY Data.StartDate
	)TestData ON TestData.StartDate = Data.StartDate

SELECT MIN(StartDate) StartDate, MAX(EndDate) EndDate, SUM(TotalMachineCount) TotalMachineCount, SUM(FailureCount) FailureCount
FROM @@Data
GROUP BY Grp
";
            // GroupBy is sent as its enum name, which must read Week, Month or Year to match the
            // CASE. The final SELECT sums the daily rows of each group and reports the group's
            // first and last instant.
            return Db.Fetch<ProductionReportRecord>(sql, new object[] { parameters.StartDate, parameters.EndDate, parameters.MachineFamilyID, parameters.GroupBy.ToString(), parameters.LocationID, parameters.SourceApplication.ToString() });
        }

        /// <summary>
        /// Lists failure causes in one result set. Failed automated tests come first, keyed by log
        /// message and counting distinct serial numbers. Rejected checklist inspections follow,
        /// counting answers rather than machines. Grouping the first part by TestName and
        /// LogMessage means one message under two test names gives two rows. Status != 3 with no
        /// COALESCE leaves out results whose status is null. ORDER BY sorts the whole union,
        /// largest count first.
        /// </summary>
        public List<TestFailureSummaryReportRecord> TestFailuresSummary(TestFailureSummaryReportParams parameters)
        {
            var sql = @"
SELECT LogMessage Name, COUNT(DISTINCT BarcodeSerialNumber) FailureCount
FROM TestResult
	JOIN TestRun ON TestResult.TestRunID = TestRun.TestRunID
	JOIN EOLSession ON EOLSession.SessionID = TestRun.SessionID
	JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
WHERE MachineModel.MachineFamilyID  = @2
	AND TestResult.Status != 3 -- Pass
	AND EOLSession.UtcStartTime BETWEEN @0 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @1 + 1))
	AND EOLSession.LocationID = @3
	AND EOLSession.SourceApplication = @4
GROUP BY TestName, LogMessage
UNION ALL
SELECT Inspection AS Name, COUNT(ChecklistAnswer.ChecklistQuestionID) FailureCount
FROM ChecklistAnswer
		  JOIN EOLSession ON EOLSession.SessionID = ChecklistAnswer.SessionID
		  JOIN ChecklistQuestion ON ChecklistQuestion.ChecklistQuestionID = ChecklistAnswer.ChecklistQuestionID
		  JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
			  AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
WHERE Answer = 'R' --Rejected
	AND MachineModel.MachineFamilyID = @2
	AND EOLSession.UtcStartTime BETWEEN @0 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @1 + 1))
	AND EOLSession.LocationID = @3
	AND EOLSession.SourceApplication = @4
GROUP BY Inspection
ORDER BY FailureCount DESC
			";
            // @0 and @1 bound the session start, with @1 widened to the end of its day; @2 is the
            // family, @3 the location and @4 the source application.
            return Db.Fetch<TestFailureSummaryReportRecord>(sql, new object[] { parameters.StartDate, parameters.EndDate, parameters.MachineFamilyID, parameters.LocationID, parameters.SourceApplication.ToString() });
        }

        public List<TestFailureDetailsReportRecord> TestFailuresDetails(TestFailureDetailsReportParams parameters)
        {
            var sql = @"
SELECT DISTINCT
	EOLSession.UtcStartTime SessionUtcStartTime,
	TestResult.ExecutionTime TestExecutionTime,
	EOLSession.BarcodeModelName ModelName,
	EOLSession.BarcodeHexProductID HexProductID,
	EOLSession.BarcodeSerialNumber SerialNumber,
	TestResult.TestName,
	TestResult.LogMessage,
	LowValue,
	HighValue,
	MeasuredValue,
	Result,
	Condition,
	TestStatus.Name TestStatusName,
	RetestReason.ReasonText RetestReasonText,
	EOLSession.Username
FROM TestResult
	JOIN TestRun ON TestResult.TestRunID = TestRun.TestRunID
	JOIN EOLSession ON EOLSession.SessionID = TestRun.SessionID
	JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
	JOIN TestStatus ON TestResult.Status = TestStatusID
	LEFT JOIN RetestReason ON RetestReason.RetestReasonID = TestResult.RetestReasonID
	JOIN (SELECT BarcodeSerialNumber, TestName, LogMessage
		FROM TestResult
			JOIN TestRun ON TestResult.TestRunID = TestRun.TestRunID
			JOIN EOLSession ON EOLSession.SessionID = TestRun.SessionID
				JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
			AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
			JOIN TestStatus ON TestResult.Status = TestStatusID
			LEFT JOIN RetestReason ON RetestReason.RetestReasonID = TestResult.RetestReasonID
		WHERE COALESCE(TestResult.Status, 4) != 3 --Pass
			AND EOLSession.LocationID = @0
			AND EOLSession.SourceApplication = @4
			AND EOLSession.UtcStartTime BETWEEN @1 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @2 + 1))
			AND MachineModel.MachineFamilyID  = @3
		) FailedTests
	ON FailedTests.LogMessage = TestResult.LogMessage AND FailedTests.BarcodeSerialNumber = EOLSession.BarcodeSerialNumber
WHERE EOLSession.UtcStartTime BETWEEN @1 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @2 + 1))
	AND MachineModel.MachineFamilyID  = @3
	AND EOLSession.LocationID = @0
	AND EOLSession.SourceApplication = @4
ORDER BY EOLSession.BarcodeSerialNumber, TestResult.ExecutionTime, TestResult.LogMessage, TestStatus.Name";
            return Db.Fetch<TestFailureDetailsReportRecord>(sql, new object[] { parameters.LocationID, parameters.StartDate, parameters.EndDate, parameters.MachineFamilyID, parameters.SourceApplication.ToString() });
        }

        /// <summary>
        /// For each serial and test, keeps a single execution. First keeps the earliest, and
        /// every other report type keeps the latest.
        /// </summary>
        public List<AllTestDetailsReportRecord> AllTestDetails(AllTestDetailsReportParams parameters)
        {
            // Only MIN or MAX is spliced into the text, picked from the enum, so the report type
            // adds no outside text to the SQL. #TestsToConsider holds the kept execution time per
            // serial, test name and message. The second query joins back on that exact time, so
            // two results sharing it are both returned. "Latest" means latest within the date
            // range, location and family, since other sessions are never searched.
            var sql = @"
SELECT BarcodeSerialNumber, TestName, LogMessage, " + (parameters.ReportType == AllTestDetailsReportType.First ? "MIN" : "MAX") + @"(ExecutionTime) ExecutionTime
INTO #TestsToConsider
FROM TestResult
	JOIN TestRun ON TestResult.TestRunID = TestRun.TestRunID
	JOIN EOLSession ON EOLSession.SessionID = TestRun.SessionID
	JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
	JOIN TestStatus ON TestResult.Status = TestStatusID
	LEFT JOIN RetestReason ON RetestReason.RetestReasonID = TestResult.RetestReasonID
WHERE EOLSession.UtcStartTime BETWEEN @1 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @2 + 1))
	AND MachineModel.MachineFamilyID  = @3
	AND EOLSession.LocationID = @0
	AND EOLSession.SourceApplication = @4
GROUP BY BarcodeSerialNumber, TestName, LogMessage

SELECT DISTINCT
	EOLSession.UtcStartTime SessionUtcStartTime,
	TestResult.ExecutionTime TestExecutionTime,
	EOLSession.BarcodeModelName ModelName,
	EOLSession.BarcodeHexProductID HexProductID,
	EOLSession.BarcodeSerialNumber SerialNumber,
	TestResult.TestName,
	TestResult.LogMessage,
	LowValue,
	HighValue,
	MeasuredValue,
	Result,
	Condition,
	TestStatus.Name TestStatusName,
	RetestReason.ReasonText RetestReasonText,
	EOLSession.Username,
	EOLSession.ConfigBarcodeScan
FROM TestResult
	JOIN TestRun ON TestResult.TestRunID = TestRun.TestRunID
	JOIN EOLSession ON EOLSession.SessionID = TestRun.SessionID
	JOIN MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
	JOIN TestStatus ON TestResult.Status = TestStatusID
	JOIN #TestsToConsider LastResults ON LastResults.BarcodeSerialNumber = EOLSession.BarcodeSerialNumber
		AND LastResults.TestName = TestResult.TestName
		AND LastResults.LogMessage = TestResult.LogMessage
		AND LastResults.ExecutionTime = TestResult.ExecutionTime
	LEFT JOIN RetestReason ON RetestReason.RetestReasonID = TestResult.RetestReasonID
WHERE EOLSession.UtcStartTime BETWEEN @1 AND DATEADD(MILLISECOND, -1, CONVERT(datetime2, @2 + 1))
	AND MachineModel.MachineFamilyID  = @3
	AND EOLSession.LocationID = @0
	AND EOLSession.SourceApplication = @4
ORDER BY EOLSession.BarcodeSerialNumber, TestResult.ExecutionTime, TestResult.LogMessage, TestStatus.Name";
            // Same parameter order as TestFailuresDetails: location, start date, end date, family,
            // application.
            return Db.Fetch<AllTestDetailsReportRecord>(sql, new object[] { parameters.LocationID, parameters.StartDate, parameters.EndDate, parameters.MachineFamilyID, parameters.SourceApplication.ToString() });
        }

        /// <summary>
        /// Only tests that recorded a measured value are listed, because those are the tests that
        /// can be trended. With the default, as in IReportRepository, the SQL compares against the
        /// text "EOL".
        /// </summary>
        public List<string> GetTestsList(string familyID, ProductionApplication sourceApplication = ProductionApplication.EOL)
        {
            // No date or location filter applies, so the list covers every session of the family
            // for that application. DISTINCT with ORDER BY returns each message once,
            // alphabetically.
            return Db.Fetch<string>(@"
SELECT DISTINCT LogMessage
FROM dbo.EOLSession
	JOIN dbo.MachineModel ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
	JOIN dbo.TestRun ON TestRun.SessionID = EOLSession.SessionID
	JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
WHERE MachineFamilyID = @0
	AND MeasuredValue IS NOT NULL
	AND EOLSession.SourceApplication = @1
ORDER BY LogMessage
			", new object[] { familyID, sourceApplication.ToString() });
        }

        /// <summary>
        /// Builds control-chart data for one test. It takes the latest NumberOfResults first-time
        /// measurements across the chosen models and locations, and gives each row the same lower
        /// and upper control limits.
        /// </summary>
        public List<TestResultsDataPointReportRecord> TestResultsDataPointReport(TestResultsDataPointReportParams parameters)
        {
            StringBuilder modelsTableFill = new StringBuilder();
            // Each MachineModels entry is split on dashes and must give exactly two parts: A100-1F
            // gives A100 and 1F, while A-100-1F is skipped silently. Pairs go into the batch text
            // as INSERT statements through SqlUtil.SqlSafeString rather than as parameters. If no
            // entry survives, the inner joins on @@MachineModels return no rows.
            foreach (var model in parameters.MachineModels.Select(x => x.Split('-')).Where(x => x.Length == 2).Select(x => new {MachineModelID = x[0], HexProductID = x[1] }))
            {
                modelsTableFill.AppendFormat("INSERT @@MachineModels SELECT {0}, {1}\n", SqlUtil.SqlSafeString(model.MachineModelID), SqlUtil.SqlSafeString(model.HexProductID));
            }

            StringBuilder locationsTableFill = new StringBuilder();
            // Location IDs are ints, so they are formatted into INSERT statements directly. An
            // empty list leaves @@Locations empty, and the report then has no rows.
            foreach (int locationID in parameters.LocationIDs)
            {
                locationsTableFill.AppendFormat("INSERT @@Locations SELECT {0}\n", locationID);
            }
            
            // #FirstStart keeps each serial's earliest session containing this test for the
            // application, at any location. #FirstMachineTest keeps the earliest execution of the
            // test per serial within the chosen locations and models. A row reaches #Report only
            // if it is that first execution inside that first session. TOP (@1) ordered descending
            // takes the newest rows. Inserting them in ascending order lets IDENTITY number them
            // oldest first, which the moving range relies on: each row is compared with the row
            // numbered one less, and row 1 gets a null range.
            var sql = @";
DECLARE @@MachineModels TABLE ( MachineModelID VARCHAR(50), HexProductID VARCHAR(5) )
DECLARE @@Locations TABLE ( LocationID INT )
"
            + modelsTableFill.ToString() + locationsTableFill.ToString() + @"
-- The query performed better with a temp table than joining this inline
SELECT
    BarcodeSerialNumber,
    MIN(sub.UtcStartTime) MinUtcStartTime
INTO #FirstStart
FROM EOLSession sub
    JOIN TestRun ON sub.SessionID = TestRun.SessionID
    JOIN TestResult ON TestResult.TestRunID = TestRun.TestRunID
WHERE sub.SourceApplication = @3
    AND LogMessage = @2
GROUP BY sub.BarcodeSerialNumber


-- The query performed better with a temp table than joining this inline
SELECT EOLSession.BarcodeSerialNumber, dbo.TestResult.LogMessage, MIN(dbo.TestResult.ExecutionTime) FirstTestTime
INTO #FirstMachineTest
FROM dbo.EOLSession
	JOIN @@Locations loc ON EOLSession.LocationID = loc.LocationID
	JOIN dbo.MachineModel
		JOIN @@MachineModels mm ON mm.MachineModelID = dbo.MachineModel.MachineModelID
			AND mm.HexProductID = dbo.MachineModel.HexProductID
	ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
		AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
	JOIN dbo.TestRun ON TestRun.SessionID = EOLSession.SessionID
	JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
WHERE LogMessage = @2
	AND EOLSession.SourceApplication = @3
GROUP BY EOLSession.BarcodeSerialNumber, dbo.TestResult.LogMessage

CREATE TABLE #Report (
	TestRunIndex INT IDENTITY(1,1) NOT NULL,
	TestExecutionTime DATETIME,
	LowValue NUMERIC(18,4),
	HighValue NUMERIC(18,4),
	MeasuredValue NUMERIC(18,4),
	BarcodeSerialNumber VARCHAR(50)
)

INSERT #Report (
	TestExecutionTime,
	LowValue,
	HighValue,
	MeasuredValue,
	BarcodeSerialNumber
)
SELECT
	TestExecutionTime,
	LowValue,
	HighValue,
	MeasuredValue,
	BarcodeSerialNumber
FROM (
	SELECT TOP (@1)
		TestResult.ExecutionTime TestExecutionTime,
		TestResult.LowValue,
		TestResult.HighValue,
		TestResult.MeasuredValue,
		EOLSession.BarcodeSerialNumber
	FROM dbo.EOLSession
		JOIN @@Locations loc ON EOLSession.LocationID = loc.LocationID
		JOIN dbo.MachineModel
			JOIN @@MachineModels mm ON mm.MachineModelID = dbo.MachineModel.MachineModelID
				AND mm.HexProductID = dbo.MachineModel.HexProductID
		ON MachineModel.MachineModelID = EOLSession.BarcodeModelName
			AND MachineModel.HexProductID = EOLSession.BarcodeHexProductID
		JOIN #FirstStart FirstStart ON dbo.EOLSession.BarcodeSerialNumber = FirstStart.BarcodeSerialNumber
			AND EOLSession.UtcStartTime = FirstStart.MinUtcStartTime
		JOIN dbo.TestRun ON TestRun.SessionID = EOLSession.SessionID
		JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
		JOIN #FirstMachineTest FirstMachineTest ON FirstMachineTest.BarcodeSerialNumber = dbo.EOLSession.BarcodeSerialNumber
			AND TestResult.ExecutionTime = FirstMachineTest.FirstTestTime
			AND TestResult.LogMessage = FirstMachineTest.LogMessage
	WHERE MachineModel.MachineFamilyID = @0
		AND TestResult.MeasuredValue IS NOT NULL
		AND TestResult.LogMessage = @2
		AND EOLSession.SourceApplication = @3
	ORDER BY ExecutionTime DESC -- so we get the latest X results
) tbl
ORDER BY TestExecutionTime ASC -- so the latest X results are actually ordered in increasing time

SELECT
	orig.TestExecutionTime,
	orig.LowValue,
	orig.HighValue,
	orig.MeasuredValue,
	ABS(orig.MeasuredValue - prev.MeasuredValue) MovingRange
INTO #wMovingRange
FROM #Report orig
	LEFT JOIN #Report prev ON orig.TestRunIndex = prev.TestRunIndex + 1
ORDER BY orig.TestRunIndex ASC

DECLARE
	@@Mean NUMERIC(18,4),
	@@MovingRangeAvg NUMERIC(18,4),
	@@Variance NUMERIC(18,4),
	@@3Sigma NUMERIC(18,4),
	@@LowerControlLimit NUMERIC(18,4),
	@@UpperControlLimit NUMERIC(18,4)

SELECT @@Mean = AVG(MeasuredValue)
FROM #wMovingRange
WHERE MeasuredValue IS NOT NULL

SELECT @@MovingRangeAvg = AVG(MovingRange)
FROM #wMovingRange
WHERE MovingRange IS NOT NULL

SELECT @@Variance = @@MovingRangeAvg / 1.128
SELECT @@3Sigma = @@Variance * 3
SELECT @@LowerControlLimit = @@Mean - @@3Sigma
SELECT @@UpperControlLimit = @@Mean + @@3Sigma

SELECT
	TestExecutionTime,
	LowValue,
	HighValue,
	MeasuredValue,
	@@LowerControlLimit LowerControlLimit,
	@@UpperControlLimit UpperControlLimit,
	BarcodeSerialNumber
FROM #Report orig
";
            // Limits are mean ± 3 × (average moving range / 1.128), each step stored as
            // NUMERIC(18,4). For 10, 12, 11 the ranges are 2 and 1, averaging 1.5. Then 1.5/1.128
            // stores 1.3298, times 3 gives 3.9894, so with mean 11 the limits are 7.0106 and
            // 14.9894. With a single row there is no range, so both limits are null. Parameters:
            // @0 family, @1 count, @2 log message, @3 application.
            return Db.Fetch<TestResultsDataPointReportRecord>(sql, new object[] { parameters.MachineFamilyID, parameters.NumberOfResults, parameters.LogMessage, parameters.SourceApplication.ToString() });
        }

        /// <summary>
        /// Loads everything stored for one serial number in separate queries. It fetches runs that
        /// have at least one result, newest start first; all results, in execution order; the
        /// retest reasons they reference; and the sessions the runs belong to.
        /// </summary>
        public TestResultsReport TestResults(TestResultsReportParams parameters)
        {
            var testRuns = Db.Fetch<TestRun>(@"
SELECT DISTINCT TestRun.*
FROM dbo.TestRun
	JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
WHERE SerialNumber = @0
ORDER BY StartTime DESC
", new object[] { parameters.SerialNumber });
            var testResults = Db.Fetch<TestResult>(@"
SELECT TestResult.*
FROM dbo.TestRun
	JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
WHERE SerialNumber = @0
ORDER BY ExecutionTime", new object[] { parameters.SerialNumber });
            var retestReasons = Db.Fetch<RetestReason>(@"
SELECT DISTINCT RetestReason.*
FROM dbo.TestRun
	JOIN dbo.TestResult ON TestResult.TestRunID = TestRun.TestRunID
	LEFT JOIN RetestReason ON RetestReason.RetestReasonID = TestResult.RetestReasonID
WHERE SerialNumber = @0", new object[] { parameters.SerialNumber });
            
            // Several runs can share one session, so IDs may repeat; repeats inside an IN list do
            // not duplicate the returned sessions.
            var sessionIDs = testRuns.Select(t => t.SessionID).ToList();
            List<EOLSession> sessions = null;
            try
            {
                // An empty ID list skips the query and yields an empty list. Otherwise PetaPoco
                // expands the list argument into one parameter per ID and completes the SELECT
                // from the mapped type, because the SQL starts with WHERE.
                sessions = sessionIDs.Any() ? Db.Fetch<EOLSession>(Sql.Builder.Where(@"SessionID IN (@0)", new object[] { sessionIDs })) : new List<EOLSession>();
            }
            catch
            {
                // Any failure of the first fetch lands here, not only a mapping one. The rows are
                // read again as the legacy session type, and each is converted through the
                // EOLSession constructor. An exception from this second fetch is not caught and
                // reaches the caller.
                sessions = new List<EOLSession>();
                if (sessionIDs.Any())
                {
                    foreach (var legacySession in Db.Fetch<Library.Logging.LegacyEOLSession.EOLSession>(Sql.Builder.Where(@"SessionID IN (@0)", new object[] { sessionIDs })))
                    {
                        sessions.Add(new EOLSession(legacySession));
                    }
                }
            }

            // Results are grouped by run ID, and each list keeps execution order. A run with no
            // results would get no key, but the run query already leaves such runs out.
            return new TestResultsReport
            {
                TestRuns = testRuns,
                TestResultsByRun = testResults.GroupBy(g => g.TestRunID).ToDictionary(k => k.Key, v => v.ToList()),
                Sessions = sessions,
                RetestReasons = retestReasons
            };
        }
    }
}

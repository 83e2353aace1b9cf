/*
 * Stores test runs, test results and retest reasons with PetaPoco, and reports on a machine's
 * latest test results by serial number. Script texts and retest reason texts are keyed by a Base64
 * MD5 of their contents. Identical text is therefore stored once: results share it through
 * ScriptContentsID, and repeat reasons get back the existing RetestReason. Generated identity keys
 * are copied back onto the objects passed in, so an inserted TestRun carries the TestRunID its
 * results are stamped with.
 */
using PetaPoco;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.SystemTest;

namespace Gardanix.Galileo.Repository {
    public class TestLoggingRepository : RepositoryBase, ITestLoggingRepository {
        public TestLoggingRepository(string connectionString, DbProviderFactory provider) : base(connectionString, provider) { }

        public void InsertTestRun(TestRun testRun) {
            // True makes the database generate the key. PetaPoco returns it as an object, which is
            // cast to int and written back onto testRun.
            var id = (int)Db.Insert("TestRun", "TestRunID", true, testRun);
            testRun.TestRunID = id;
        }
        public void UpdateTestRun(TestRun testRun) {
            Db.Update("TestRun", "TestRunID", testRun);
        }

        public void InsertTestResult(TestResult result, string scriptContents) {
            // The script lookup or insert and the result insert commit together. If anything
            // throws before Complete, disposing the transaction rolls back.
            using(var db = Db.GetTransaction()) {
                var md5 = ComputeMD5(scriptContents);
                var script = Db.FirstOrDefault<ScriptContents>(Sql.Builder.Where("MD5 = @0", md5));
                if(script == null) {
                    script = new ScriptContents() {
                        MD5 = md5,
                        Script = scriptContents,
                    };
                    // With auto-increment on, PetaPoco sets the new ScriptContentsID on script,
                    // which the next step copies onto the result.
                    Db.Insert("ScriptContents", "ScriptContentsID", true, script);
                }
                result.ScriptContentsID = script.ScriptContentsID;
                var id = (int)Db.Insert("TestResult", "TestResultID", true, result);
                result.TestResultID = id;
                db.Complete();
            }
        }

        private static string ComputeMD5(string data) {
            using(var algo = MD5.Create()) {
                // UTF-8 keeps every character distinct and matches ASCII for plain ASCII text.
                var bytes = Encoding.UTF8.GetBytes(data);
                // A 16-byte MD5 digest becomes a 24-character Base64 string ending in "==", the
                // form matched against the MD5 columns.
                return Convert.ToBase64String(algo.ComputeHash(bytes));
            }
        }

        public List<RetestReason> GetRetestReasons(string locale) {
            return Db.Fetch<RetestReason>(Sql.Builder.Where("Locale = @0", locale).OrderBy("ReasonText"));
        }

        public RetestReason GetOrCreateRetestReason(string reasonText, string locale) {
            var md5 = ComputeMD5(reasonText);
            // The match is on the text's hash alone. The same text first saved under another
            // locale is returned with that original locale.
            var retestReason = Db.SingleOrDefault<RetestReason>(Sql.Builder.Where("MD5 = @0", md5));
            if(retestReason == null) {
                retestReason = new RetestReason {
                    Locale = locale,
                    MD5 = md5,
                    ReasonText = reasonText,
                };
                Db.Insert("RetestReason", "RetestReasonID", retestReason);
            }

            return retestReason;
        }

        public bool MachinePassedAllTestsInLastRun(string serialNumber, ProductionApplication? app) {
                var testResultQuery = Sql.Builder.Select("TestResult.*").From("dbo.TestRun ");
                // With an application given, only runs whose EOLSession has a SourceApplication
                // equal to the enum member's name count. With null, runs from any session count.
                if(app.HasValue) {
                    testResultQuery = testResultQuery.InnerJoin("dbo.EOLSession")
                        .On("EOLSession.SessionID = TestRun.SessionID AND EOLSession.SourceApplication = @0", app.Value.ToString());
                }

                testResultQuery = testResultQuery.InnerJoin("dbo.TestResult")
                                                 .On("TestResult.TestRunID = TestRun.TestRunID")
                                                 .Where("SerialNumber = @0", serialNumber);
                var testResults = this.Db.Fetch<TestResult>(testResultQuery);
                // A serial number with no results at all counts as not passed.
                if(testResults.Count == 0) {
                    return false;
                }
                // Keeps only the results of each test's newest run (highest TestRunID), so a later
                // run overrides an earlier failure of the same test whatever its log message; in
                // that run the newest result (highest TestResultID) per log message counts, so a
                // later pass overrides an earlier failure of the same check.
                var lastRunResults = testResults.GroupBy(r => r.TestName).SelectMany(g => g.Where(r => r.TestRunID == g.Max(l => l.TestRunID)));
                // Example: test A has run 4 with a failed "check1", and run 5 with result 10
                // failing "check1" and result 11 passing it. Run 4 is dropped, result 11 wins the
                // "check1" group, no failure remains, and the method returns true.
                return !lastRunResults.GroupBy(r => $"{r.TestName}---{r.LogMessage}").ToList().Select(g => g.OrderByDescending(r => r.TestResultID).First()).ToList().Any(r => r.Status == TestStatus.Fail);
            
        }

        public List<TestResult> GetMachineTestsFromLastRun(string serialNumber, ProductionApplication? app) {
            // Nothing here filters by run or application. The newest result by TestResultID for
            // each test name and log message pair is taken across every run of the serial number.
            var testResultQuery = Sql.Builder.Select("TestResult.*").From("dbo.TestRun ");
            testResultQuery = testResultQuery.InnerJoin("dbo.TestResult")
                                             .On("TestResult.TestRunID = TestRun.TestRunID")
                                             .Where("SerialNumber = @0", serialNumber);

            var testResultList = this.Db.Fetch<TestResult>(testResultQuery);

            // No matching rows returns null rather than an empty list.
            if (testResultList.Count == 0) {
                return null;
            }

            return testResultList.GroupBy(r => $"{r.TestName}---{r.LogMessage}", r => r, (key, g) => new { TestResult = key, Result = g })
                    .ToList()                    
                    .Select(g => g.Result.OrderByDescending(r => r.TestResultID)
                    .First()).ToList();

        }
    }
}

/*
 * Ties result logging to one test run. Each insert stamps the run's TestRunID on the result and
 * passes a fixed label, "Provisioning" or "UploadHour", as the script contents.
 */
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Repository {
    public class TelemetryLoggingRepository {
        private readonly ITestLoggingRepository log;
        private readonly TestRun testRun;

        public TelemetryLoggingRepository(ITestLoggingRepository log, TestRun testRun) {
            this.log = log;
            this.testRun = testRun;
        }

        public void InsertProvisioningStatus(TestResult result) {
            result.TestRunID = testRun.TestRunID;
            log.InsertTestResult(result, "Provisioning");
        }

        public void InsertUploadHourPayload(TestResult result) {
            result.TestRunID = testRun.TestRunID;
            log.InsertTestResult(result, "UploadHour");
        }

        /// <summary>
        /// Returns -1 for a null run, whereas the insert methods dereference testRun and need it
        /// non-null.
        /// </summary>
        public int GetTestRunID() => this.testRun != null ? this.testRun.TestRunID : -1;
    }
}

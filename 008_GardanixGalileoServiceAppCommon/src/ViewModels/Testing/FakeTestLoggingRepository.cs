/*
 * Implements the test logging repository without any storage. Writes are discarded, and every
 * query returns an empty list, false or a new object. TestViewModel.ExecuteScript hands this class
 * to TestExecutionViewModel, so runs of a single script record nothing here.
 */
using System.Collections.Generic;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing
{
    class FakeTestLoggingRepository : ITestLoggingRepository
    {
        #region ITestLoggingRepository Members

        public void InsertTestRun(TestRun testRun)
        {

        }
        public void UpdateTestRun(TestRun testRun)
        {

        }
        public void InsertTestResult(TestResult result, string scriptContents)
        {

        }

        public List<RetestReason> GetRetestReasons(string locale)
        {
            return new List<RetestReason>();
        }

        public RetestReason GetOrCreateRetestReason(string reasonText, string locale)
        {
            // The reason is built from the arguments and is never saved, so later GetRetestReasons
            // calls still return an empty list.
            return new RetestReason() { ReasonText = reasonText, Locale = locale };
        }

        public bool MachinePassedAllTestsInLastRun(string serialNumber, ProductionApplication? app)
        {
            return false;
        }

        public List<TestResult> GetMachineTestsFromLastRun(string serialNumber, ProductionApplication? application)
        {
            return new List<TestResult>();
        }

        #endregion
    }
}

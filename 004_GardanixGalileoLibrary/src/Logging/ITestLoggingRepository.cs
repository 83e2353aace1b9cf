/*
 * Stores test runs and per-test results along with the script text that produced them. It also
 * manages retest reasons per locale and reports on a machine's last run by serial number, with an
 * optional production application.
 */
using System.Collections.Generic;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Library.Logging
{
    public interface ITestLoggingRepository
    {
        void                            InsertTestRun(TestRun testRun);
        void                            UpdateTestRun(TestRun testRun);
        void                            InsertTestResult(TestResult result, string scriptContents);

        List<RetestReason>              GetRetestReasons(string locale);
        RetestReason                    GetOrCreateRetestReason(string reasonText, string locale);
        
        bool                            MachinePassedAllTestsInLastRun(string serialNumber, ProductionApplication? application);
        List<TestResult>                GetMachineTestsFromLastRun(string serialNumber, ProductionApplication? application);
    }
}

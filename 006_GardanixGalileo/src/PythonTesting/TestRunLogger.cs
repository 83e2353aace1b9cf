/*
 * Records one test run through an ITestLoggingRepository. StartTestRun stamps a UTC start time,
 * marks the shared TestRun as Running and inserts it. LogResult then attaches that run's ID and
 * the current RetestReasonID to each result and inserts it along with Script. EndTestRun stamps
 * the end time, works out an overall status from Results and updates the run. Results must be
 * assigned before EndTestRun is called, because it queries the list directly. The two classes hold
 * the same logic and differ only in the row type of Results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.WPF.ViewModels.Retesting;
using Gardanix.Galileo.WPF.ViewModels.Testing;

namespace Gardanix.Galileo.PythonTesting
{
	public class TestRunLogger
	{
		private readonly ITestLoggingRepository log;
		private readonly TestRun testRun;

		public TestRunLogger(ITestLoggingRepository log, TestRun testRun)
		{
			this.log = log;
			this.testRun = testRun;
		}

		public string Script { get; set; }
		public int? RetestReasonID { get; set;}
		public IList<TestViewModel> Results { get; set; }

		public void LogResult(TestResult result)
		{
			// This overwrites any run or retest ID the caller set, so every logged result belongs
			// to this run.
			result.TestRunID = testRun.TestRunID;
			result.RetestReasonID = RetestReasonID;

			log.InsertTestResult(result, Script);
		}

		public void StartTestRun()
		{
			testRun.StartTime = DateTime.UtcNow;
			testRun.Status = TestStatus.Running;
			log.InsertTestRun(testRun);
		}

		public void EndTestRun()
		{
			testRun.EndTime = DateTime.UtcNow;

			// Checks run in priority order: any Running row gives NotCompleted, then any Error row
			// gives Error, then Pass only if every row passed. For example, statuses Pass and Fail
			// give Fail, and an empty list also gives Fail.
			if (Results.Any(r => r.Status == TestStatus.Running)) {
				testRun.Status = TestStatus.NotCompleted;
			}
			else if (Results.Any(r => r.Status == TestStatus.Error)) {
				testRun.Status = TestStatus.Error;
			}
			else if (Results.Any()){
				if (Results.All(r => r.Status == TestStatus.Pass)) {
					testRun.Status = TestStatus.Pass;
				}
				else {
					testRun.Status = TestStatus.Fail;
				}
			}
			else {
				testRun.Status = TestStatus.Fail;
			}

			log.UpdateTestRun(testRun);
		}
	}

	public class ReTestRunLogger
	{
		private readonly ITestLoggingRepository log;
		private readonly TestRun testRun;

		public ReTestRunLogger(ITestLoggingRepository log, TestRun testRun)
		{
			this.log = log;
			this.testRun = testRun;
		}

		public string Script { get; set; }
		public int? RetestReasonID { get; set; }
		public IList<EOLRetestViewModel> Results { get; set; }

		public void LogResult(TestResult result)
		{
			result.TestRunID = testRun.TestRunID;
			result.RetestReasonID = RetestReasonID;

			log.InsertTestResult(result, Script);
		}

		public void StartTestRun()
		{
			testRun.StartTime = DateTime.UtcNow;
			testRun.Status = TestStatus.Running;
			log.InsertTestRun(testRun);
		}

		public void EndTestRun()
		{
			testRun.EndTime = DateTime.UtcNow;

			// This uses the same priority as TestRunLogger.EndTestRun, applied to retest rows.
			if (Results.Any(r => r.Status == TestStatus.Running))
			{
				testRun.Status = TestStatus.NotCompleted;
			}
			else if (Results.Any(r => r.Status == TestStatus.Error))
			{
				testRun.Status = TestStatus.Error;
			}
			else if (Results.Any())
			{
				if (Results.All(r => r.Status == TestStatus.Pass))
				{
					testRun.Status = TestStatus.Pass;
				}
				else
				{
					testRun.Status = TestStatus.Fail;
				}
			}
			else
			{
				testRun.Status = TestStatus.Fail;
			}

			log.UpdateTestRun(testRun);
		}
	}
}

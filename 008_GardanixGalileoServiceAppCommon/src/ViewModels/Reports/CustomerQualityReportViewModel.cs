/*
 * Builds the data for a customer quality report from one end-of-line session. The header fields
 * come from the session. Each distinct test name gets one pass or fail row, and each answered
 * checklist question is appended as a further row. TestResultItemViewModel is the plain name and
 * status pair used for every row.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
	public class CustomerQualityReportViewModel : PropertyChangedBase
	{
		public CustomerQualityReportViewModel(EOLSession session, List<TestResult> testResults, IEnumerable<FullChecklistQuestion> questions, Dictionary<int, ChecklistAnswer> answers, IConfigTranslator configTranslator)
		{
			SerialNumber = session.BarcodeSerialNumber;
			TestedDate = session.UtcStartTime.ToLocalTime().ToShortDateString();
			Model = session.BarcodeModelName;

			// Results are grouped by name so that repeated runs collapse into one row. A group
			// fails if any entry is not Pass; for example, Pass then Fail gives Fail. BlankTest
			// entries are removed before grouping, so a name with only blank results produces no
			// row. Names are translated only when a translator is supplied.
			TestResults = testResults.Where(t => t.Status != TestStatus.BlankTest)
				.GroupBy(t => t.TestName)
				.Select(t => new TestResultItemViewModel
				{
					Name = configTranslator == null ? t.First().TestName : configTranslator.GetTranslation(t.First().TestName),
					Status = t.Any(s => s.Status != TestStatus.Pass) ? TestStatus.Fail : TestStatus.Pass
				}).ToList();

			foreach (FullChecklistQuestion question in questions)
			{
				TestResultItemViewModel item = new TestResultItemViewModel
				{
					Name = question.Inspection,
					Status = TestStatus.NotRun
				};

				ChecklistAnswer answer;
				// A question with no entry in the answers dictionary adds no row at all. NotRun
				// therefore shows only for answers other than "R", "A" or "N".
				if (answers.TryGetValue(question.ChecklistQuestionID, out answer))
				{
					item.Status = answer.Answer == "R" ? TestStatus.Fail :
						answer.Answer == "A" ? TestStatus.Pass :
						answer.Answer == "N" ? TestStatus.BlankTest :
						TestStatus.NotRun;

					// "N" maps to BlankTest and is skipped, just as blank test results are dropped
					// above.
					if (item.Status != TestStatus.BlankTest)
					{
						TestResults.Add(item);
					}
				}
			}
		}

		public string SerialNumber { get; set; }
		public string TestedDate { get; set; }
		public string Model { get; set; }

		public List<TestResultItemViewModel> TestResults { get; set; }
	}

	public class TestResultItemViewModel
	{
		public string Name { get; set; }
		public TestStatus Status { get; set; }
	}
}

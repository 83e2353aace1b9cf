/*
 * Tests the checklist editing and test results report screens against the repositories on the
 * PostgreSQL test database. The class fixture rebuilds that database once for the whole class, so
 * the tests share its rows. The tests therefore pick rows by unique text or serial and do not rely
 * on counts. They run in the Machine collection because the report screen builds a
 * USBConnectionManager over the USB layer's shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.ServiceApp.Common;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports;
using Gardanix.Galileo.WPF;
using Gardanix.Tests.MachineInteraction;
using Gardanix.Tests.Repository;
using Npgsql;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The checklist and report screens over the repositories on the PostgreSQL test database.
    /// </summary>
    [Collection("Machine")]
    public class ChecklistAndReportScreenTests : IClassFixture<EndOfLineDatabase>
    {
        /// <summary>
        /// Taken from the fixture's static field, so it points at the same database and dbo schema
        /// the fixture rebuilt.
        /// </summary>
        private static readonly string Db = EndOfLineDatabase.ConnectionString;
        private static readonly NpgsqlFactory Provider = NpgsqlFactory.Instance;
        private readonly EventAggregator _events = new EventAggregator();
        /// <summary>
        /// Unique temporary folders per test instance; the local Path helper hides System.IO.Path,
        /// which is why that type is fully qualified.
        /// </summary>
        private readonly ApplicationResourcesManager _resources = new ApplicationResourcesManager(Path("res"), Path("temp"), Path("user"), true);

        public ChecklistAndReportScreenTests()
        {
            // Runs for each test instance, in addition to the maps the fixture creates.
            AutoMapperConfig.Configure();
        }

        /// <summary>
        /// The GUID and the name are joined without a separator: Path("res") gives
        /// "&lt;temp&gt;/&lt;guid&gt;res".
        /// </summary>
        private static string Path(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + name);

        /// <summary>
        /// Answers and test runs refer to a session by SessionID, so a session is saved first;
        /// location 1 matches the location assignments used here.
        /// </summary>
        private static EOLSession Session(string serial) => new EOLSession { SessionID = Guid.NewGuid(), UtcStartTime = DateTime.UtcNow, LocationID = 1, BarcodeSerialNumber = serial, MachineSerialNumber = serial, SourceApplication = "EOL" };

        [Fact]
        public void AQuestionEditedWithATranslationIsSavedAndAnswered()
        {
            var checklist = new ChecklistRepository(Db, Provider);
            var screen = new ChecklistViewModel(_events, _resources, checklist, new Dialogs(), new LocationRepository(Db, Provider));
            // Waits up to 5 s for the screen to fill Questions.
            SpinWait.SpinUntil(() => screen.Questions != null, 5000);

            // What the edit screen's Save publishes: the question with its first full translation
            // copied onto it and the locations it may be used at.
            var question = new ChecklistQuestionViewModel(3, null) { Action = ChecklistQuestionEditAction.Save };
            question.Translations.Add(new ChecklistQuestionTranslationViewModel { Locale = "en", Inspection = "Squeegee fitted", AcceptanceCriteria = "No gap", Method = "Look" });
            // Copies the translation's fields onto the question through the AutoMapper maps.
            Mapper.Map(question.Translations.First(), question);
            question.LocationAssignments.Add(new ChecklistQuestionLocationAssignmentViewModel { LocationID = 1, EndOfLineCanUse = true });
            // Publishing a question with the Save action is how the screen receives it; the
            // assertions then find it in the screen's list.
            _events.PublishOnCurrentThread(question);

            var saved = screen.Questions.Single(q => q.Inspection == "Squeegee fitted");
            Assert.Equal("No gap", saved.Translations.Single(t => t.Locale == "en").AcceptanceCriteria);
            Assert.True(saved.LocationAssignments.Single().EndOfLineCanUse);
            // The 3 given to the view model comes back from the repository as SortOrder.
            Assert.Equal(3, checklist.SearchQuestions(new ChecklistQuestionSearch { QuestionIDs = new List<int> { saved.ChecklistQuestionID } }).Single().SortOrder);

            var session = Session("CHK-SCREEN");
            new SessionRepository(Db, Provider).SaveEOLSession(session);
            checklist.InsertAnswers(new[] { new ChecklistAnswer { ChecklistQuestionID = saved.ChecklistQuestionID, SessionID = session.SessionID, Answer = "A", UtcAnswerTime = DateTime.UtcNow } });
            // The latest answer is looked up by serial and application; the session was saved with
            // SourceApplication "EOL".
            Assert.Equal("A", checklist.GetLatestAnswers("CHK-SCREEN", ProductionApplication.EOL).Single().Answer);
        }

        [Fact]
        public void AQuestionMovedUpInTheMasterListIsStoredInItsNewPlace()
        {
            var checklist = new ChecklistRepository(Db, Provider);
            var screen = new ChecklistViewModel(_events, _resources, checklist, new Dialogs(), new LocationRepository(Db, Provider));
            SpinWait.SpinUntil(() => screen.Questions != null, 5000);
            screen.SaveQuestion(new ChecklistQuestionViewModel(1, null) { Inspection = "Brush fitted" });
            screen.SaveQuestion(new ChecklistQuestionViewModel(2, null) { Inspection = "Belt tight" });

            // Moves the last question up one place. With only these two questions, [Brush, Belt]
            // becomes [Belt, Brush]. The repository's unfiltered search must then return the same
            // order.
            screen.SelectedQuestion = screen.Questions.Last();
            screen.SortQuestionUp();

            Assert.Equal(screen.Questions.Select(q => q.ChecklistQuestionID), checklist.SearchQuestions(new ChecklistQuestionSearch()).Select(q => q.ChecklistQuestionID));
        }

        [Fact]
        public void TheTestResultsReportOfAMachineIsMadeFromItsLoggedSessions()
        {
            var session = Session("RPT-1");
            new SessionRepository(Db, Provider).SaveEOLSession(session);
            var log = new TestLoggingRepository(Db, Provider);
            // The test results and the final assertion use run.TestRunID after InsertTestRun.
            var run = new TestRun { SessionID = session.SessionID, SerialNumber = "RPT-1", ModelName = "T100", HexProductID = "1234", StartTime = DateTime.UtcNow, Status = TestStatus.Pass };
            log.InsertTestRun(run);
            log.InsertTestResult(new TestResult { TestRunID = run.TestRunID, TestName = "Brush motor", LogMessage = "Current", Status = TestStatus.Pass, MeasuredValue = 4.5 }, "Motors");
            log.InsertTestResult(new TestResult { TestRunID = run.TestRunID, TestName = "Vacuum", LogMessage = "Seal", Status = TestStatus.Fail }, "Motors");
            // This connection manager has no board attached.
            var screen = new TestResultsReportViewModel(new ReportRepository(Db, Provider), new ChecklistRepository(Db, Provider), _resources,
                new FirmwareUpdateLogRepository(Db, Provider), new SessionRepository(Db, Provider), new Dialogs(), new Translator(), null,
                new USBConnectionManager(_events, _resources, new Translator(), new Dialogs(), new FirmwarePackageHandler(Path("temp"))), new ComponentTraceRepsitory(Db, Provider)) { SerialNumber = "RPT-1" };

            // Loads the report for the serial set on the screen; the runs logged for "RPT-1" make
            // NoResultsIsVisible false.
            screen.LoadReport();

            Assert.False(screen.NoResultsIsVisible);
            Assert.Equal(run.TestRunID, screen.SelectedTestRun.TestRunID);
            Assert.Equal(("T100", "1234"), (screen.SelectedTestRun.ModelName, screen.SelectedTestRun.HexProductID));
        }
    }
}

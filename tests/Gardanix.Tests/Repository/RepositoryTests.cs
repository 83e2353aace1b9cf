/*
 * Exercises each repository class against a PostgreSQL test database, using a shared connection
 * string and Npgsql's factory. Every test builds its repositories from those two values, writes
 * through one method and reads back through another, so each assertion checks a save path and a
 * query path together. Rows such as checklist answers and test runs refer to a session by
 * SessionID, so a session from NewSession is saved before anything tied to it. Two tests seed
 * tables with raw SQL through the fixture. The registry test resolves repositories without
 * touching the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Reporting.MachineReports;
using Gardanix.Galileo.Repository;
using Npgsql;
using Xunit;

namespace Gardanix.Tests.Repository
{
    /// <summary>
    /// Each repository on the PostgreSQL test database through Npgsql's factory. One class, so the
    /// tests share the tables one after another; each uses its own serial numbers.
    /// </summary>
    public class RepositoryTests : IClassFixture<EndOfLineDatabase>
    {
        /// <summary>
        /// Static, so every test uses the one connection string the fixture exposes; the
        /// connectivity test derives a bad one from it by renaming the database.
        /// </summary>
        private static readonly string Db = EndOfLineDatabase.ConnectionString;
        /// <summary>
        /// The ADO.NET provider factory that each repository takes alongside the connection string;
        /// Npgsql's singleton instance is passed everywhere.
        /// </summary>
        private static readonly NpgsqlFactory Provider = NpgsqlFactory.Instance;
        /// <summary>
        /// Used only by tests that seed tables with raw SQL rather than through a repository.
        /// </summary>
        private readonly EndOfLineDatabase _database;

        /// <summary>
        /// xUnit passes in the class fixture, which is created once and shared by every test in the
        /// class.
        /// </summary>
        public RepositoryTests(EndOfLineDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Gives each session a fresh Guid, a fixed start time and location 1, so only the barcode
        /// serial passed in tells one test's sessions from another's.
        /// </summary>
        private static EOLSession NewSession(string serial)
        {
            return new EOLSession { SessionID = Guid.NewGuid(), UtcStartTime = new DateTime(2024, 5, 1, 8, 0, 0), LocationID = 1, BarcodeSerialNumber = serial, SourceApplication = "EOL" };
        }

        [Fact]
        public void ChecklistQuestionsAndAnswersReadBack()
        {
            var checklist = new ChecklistRepository(Db, Provider);
            var question = new FullChecklistQuestion { SortOrder = 1, ActiveStatus = "A", Inspection = "Wheels" };
            question.Translations.Add(new ChecklistQuestionTranslation { Locale = "de-DE", Inspection = "Räder" });
            question.MachineAssignments.Add(new ChecklistQuestionMachineAssignment { MachineModel = "M1", HexProductID = "0A1", SortOrder = 2 });
            question.LocationAssignments.Add(new ChecklistQuestionLocationAssignment { LocationID = 7, EndOfLineCanUse = true });
            var ruleSet = new FullChecklistQuestionFilterRuleSet { ApplicationType = RuleSetApplicationType.Any };
            ruleSet.FilterRules.Add(new ChecklistQuestionFilterRule { SAPFieldCode = "COLOR", SAPValueCode = "RED" });
            question.FilterRuleSets.Add(ruleSet);
            // The search below is compared against question.ChecklistQuestionID, so the save is
            // expected to fill that ID in.
            checklist.SaveQuestion(question);

            // Model, locale and end-of-line use must all match the assignments just saved for the
            // question to come back; Single throws if another test left a second matching
            // question.
            var found = checklist.SearchQuestions(new ChecklistQuestionSearch { MachineModel = "M1", Locale = "de-DE", EndOfLineCanUse = true }).Single();
            Assert.Equal(question.ChecklistQuestionID, found.ChecklistQuestionID);
            // Only the de-DE translation was added, so searching with that locale must return
            // exactly that one.
            Assert.Equal("Räder", found.Translations.Single().Inspection);
            Assert.Equal("0A1", found.MachineAssignments.Single().HexProductID);
            Assert.Equal(7, found.LocationAssignments.Single().LocationID);
            Assert.Equal(RuleSetApplicationType.Any, found.FilterRuleSets.Single().ApplicationType);
            Assert.Equal("RED", found.FilterRuleSets.Single().FilterRules.Single().SAPValueCode);

            // Saving without the rule set deletes it with its rules.
            found.FilterRuleSets.Clear();
            checklist.SaveQuestion(found);
            // Looks the question up by ID rather than by model, so the check does not depend on
            // the other filters.
            Assert.Empty(checklist.SearchQuestions(new ChecklistQuestionSearch { QuestionIDs = new List<int> { found.ChecklistQuestionID } }).Single().FilterRuleSets);

            // The answers below refer to this session, so it is saved before they are inserted.
            var session = NewSession("CHK-1");
            new SessionRepository(Db, Provider).SaveEOLSession(session);
            // Two answers to the same question in the same session, first "A" and then "R"; the
            // history and latest-answer checks expect only the later one.
            checklist.InsertAnswers(new[] { new ChecklistAnswer { ChecklistQuestionID = found.ChecklistQuestionID, SessionID = session.SessionID, Answer = "A", UtcAnswerTime = DateTime.UtcNow } });
            checklist.InsertAnswers(new[] { new ChecklistAnswer { ChecklistQuestionID = found.ChecklistQuestionID, SessionID = session.SessionID, Answer = "R", UtcAnswerTime = DateTime.UtcNow } });

            // History is found by barcode serial and application; the one session yields one entry
            // that pairs the question text with its answers.
            var history = checklist.GetChecklistHistory("CHK-1", ProductionApplication.EOL).Single();
            Assert.Equal("R", history.Answers.Single().Answer);
            Assert.Equal("Wheels", history.Questions.Single().Inspection);
            Assert.Equal("R", checklist.GetLatestAnswers("CHK-1", ProductionApplication.EOL).Single().Answer);

            // After the delete, the model search that found the question must come back empty.
            checklist.DeleteQuestion(found.ChecklistQuestionID);
            Assert.Empty(checklist.SearchQuestions(new ChecklistQuestionSearch { MachineModel = "M1" }));
        }

        [Fact]
        public void FailedQuestionSaveLeavesNothingStored()
        {
            var checklist = new ChecklistRepository(Db, Provider);
            var question = new FullChecklistQuestion { SortOrder = 1, ActiveStatus = "A", Inspection = "Rolled back" };
            // A translation with a null locale makes SaveQuestion throw; the search afterwards
            // must not find the question text, so none of the question's rows may remain after the
            // failure.
            question.Translations.Add(new ChecklistQuestionTranslation { Locale = null });

            Assert.ThrowsAny<Exception>(() => checklist.SaveQuestion(question));
            // IncludeInactive widens the search, so a leftover row would be found whatever its
            // status.
            Assert.DoesNotContain(checklist.SearchQuestions(new ChecklistQuestionSearch { IncludeInactive = true }), q => q.Inspection == "Rolled back");
        }

        [Fact]
        public void SessionsAndTestResultsAreLogged()
        {
            var sessions = new SessionRepository(Db, Provider);
            var log = new TestLoggingRepository(Db, Provider);
            var session = NewSession("RUN-1");
            // The same session is saved twice. The second save carries a username that must be
            // read back, and the barcode lookup must still find one session, not two.
            sessions.SaveEOLSession(session);
            session.Username = "tester";
            sessions.SaveEOLSession(session);
            Assert.Equal("tester", sessions.GetEOLSession(session.SessionID).Username);
            Assert.Single(sessions.GetEOLSessionsByBarcode("RUN-1"));
            // The session result is keyed here by serial number alone, and reading it back by that
            // serial must find it.
            sessions.SaveEOLSessionResult(new EOLSessionResult { SerialNumber = "RUN-1" });
            Assert.NotNull(sessions.GetEOLSessionResult("RUN-1"));

            // The run starts as Running and belongs to the saved session; its TestRunID is used
            // below as the key into the report.
            var run = new TestRun { SessionID = session.SessionID, SerialNumber = "RUN-1", StartTime = DateTime.UtcNow, Status = TestStatus.Running };
            log.InsertTestRun(run);
            // The telemetry repository wraps the logging repository and the current run, so the
            // failure is recorded against this run without setting TestRunID.
            new TelemetryLoggingRepository(log, run).InsertProvisioningStatus(new TestResult { TestName = "Cloud", LogMessage = "Provision", Status = TestStatus.Fail });
            // Same test name and message as the failure, now passing with a measured value of 1.5.
            log.InsertTestResult(new TestResult { TestRunID = run.TestRunID, TestName = "Cloud", LogMessage = "Provision", Status = TestStatus.Pass, MeasuredValue = 1.5 }, "Provisioning");

            // The later pass of the same check overrides the failure; no QC session ran.
            Assert.True(log.MachinePassedAllTestsInLastRun("RUN-1", ProductionApplication.EOL));
            Assert.False(log.MachinePassedAllTestsInLastRun("RUN-1", ProductionApplication.QC));
            // With null as the application, the failure and the pass of Cloud still come back as a
            // single passing entry.
            Assert.Equal(TestStatus.Pass, log.GetMachineTestsFromLastRun("RUN-1", null).Single().Status);

            // The report keeps both rows of the run: the failure with no measured value first,
            // then the pass with 1.5, and both point to the same script contents.
            var results = new ReportRepository(Db, Provider).TestResults(new TestResultsReportParams { SerialNumber = "RUN-1" }).TestResultsByRun[run.TestRunID];
            Assert.Equal(new double?[] { null, 1.5 }, results.Select(r => r.MeasuredValue));
            Assert.Equal(results[0].ScriptContentsID, results[1].ScriptContentsID);

            // Asking twice for the same text and locale must return the same ID, so the reason is
            // created only once.
            var reason = log.GetOrCreateRetestReason("Loose cable", "en-US");
            Assert.Equal(reason.RetestReasonID, log.GetOrCreateRetestReason("Loose cable", "en-US").RetestReasonID);
            Assert.Equal("Loose cable", log.GetRetestReasons("en-US").Single().ReasonText);

            // The two reasons differ in one umlaut and must both be stored, so the lookup must not
            // treat them as equal; ordinal ordering keeps the comparison independent of culture.
            log.GetOrCreateRetestReason("Räder prüfen", "de-DE");
            log.GetOrCreateRetestReason("Rüder prüfen", "de-DE");
            Assert.Equal(new[] { "Räder prüfen", "Rüder prüfen" }, log.GetRetestReasons("de-DE").Select(r => r.ReasonText).OrderBy(t => t, StringComparer.Ordinal));
        }

        [Fact]
        public void ALaterRunsPassOverridesAFailureWithAnotherMessage()
        {
            var sessions = new SessionRepository(Db, Provider);
            var log = new TestLoggingRepository(Db, Provider);
            var session = NewSession("RUN-2");
            sessions.SaveEOLSession(session);
            // Two runs for one session: the first fails Cloud with one message, and the second
            // passes it with another. Each iteration inserts its own run, so the passing one is
            // last.
            foreach (var (status, message) in new[] { (TestStatus.Fail, "No reply"), (TestStatus.Pass, "Provisioned") })
            {
                var run = new TestRun { SessionID = session.SessionID, SerialNumber = "RUN-2", StartTime = DateTime.UtcNow, Status = TestStatus.Running };
                log.InsertTestRun(run);
                log.InsertTestResult(new TestResult { TestRunID = run.TestRunID, TestName = "Cloud", LogMessage = message, Status = status }, "Provisioning");
            }

            // With a null application, the last run's pass counts even though the earlier failure
            // carried a different message.
            Assert.True(log.MachinePassedAllTestsInLastRun("RUN-2", null));
        }

        [Fact]
        public void FirmwareUpdateLogReadsBackBySerial()
        {
            var repository = new FirmwareUpdateLogRepository(Db, Provider);
            var entry = new FirmwareUpdateLog { UtcStartTime = new DateTime(2024, 5, 1), MachineSerialNumber = "FW-1", OldVersionNumber = 1.2m, NewVersionNumber = 1.25m, LocationID = 1 };
            // Saving the entry again after its end time is set must update it, as Single below
            // shows, rather than add a second row.
            repository.SaveFirmwareUpdateLog(entry);
            entry.UtcEndTime = new DateTime(2024, 5, 1, 0, 5, 0);
            repository.SaveFirmwareUpdateLog(entry);

            var stored = repository.GetFirmwareUpdateLogsBySerial("FW-1").Single();
            // 1.25 needs two decimal places, so an equal read-back shows the stored version keeps
            // both.
            Assert.Equal(1.25m, stored.NewVersionNumber);
            Assert.Equal(entry.UtcEndTime, stored.UtcEndTime);
        }

        [Fact]
        public void ComponentTraceKeepsOneRowPerComponent()
        {
            var repository = new ComponentTraceRepsitory(Db, Provider);
            // The second save sends only a new battery serial. The search must return the new
            // battery and still keep the motor, so a save replaces a component by machine serial
            // and name and leaves the others alone.
            repository.SaveComponents(new List<ComponentTrace> { new ComponentTrace { MachineSerialNumber = "CT-1", ComponentName = "Battery", ComponentSerialNumber = "B1" }, new ComponentTrace { MachineSerialNumber = "CT-1", ComponentName = "Motor", ComponentSerialNumber = "M1" } });
            repository.SaveComponents(new List<ComponentTrace> { new ComponentTrace { MachineSerialNumber = "CT-1", ComponentName = "Battery", ComponentSerialNumber = "B2" } });

            var found = repository.SearchComponents(new ComponentSearch { SerialNumber = "CT-1" });
            // Sorted so the check does not depend on the order the search returns rows in.
            Assert.Equal(new[] { "B2", "M1" }, found.Select(c => c.ComponentSerialNumber).OrderBy(s => s));
        }

        [Fact]
        public void LocationsComeInIdOrder()
        {
            _database.Execute("INSERT INTO Location (Name) VALUES ('Line 2'), ('Line 1')");
            Assert.Equal(new[] { "Line 2", "Line 1" }, new LocationRepository(Db, Provider).GetLocations().Select(l => l.Name));
        }

        [Fact]
        public void MachineModelsOfAFamily()
        {
            // Families and models are inserted out of name order. Families come back as Alpha then
            // Zeta, the F1 models come back as One then Two, the reverse of insertion, and M9 of
            // F2 is left out.
            _database.Execute("INSERT INTO MachineFamily VALUES ('F2', 'Zeta'), ('F1', 'Alpha'); INSERT INTO MachineModel VALUES ('M9', '0B2', 'Nine', 'F2'), ('M2', '0A2', 'Two', 'F1'), ('M1', '0A1', 'One', 'F1')");
            var machines = new MachineRepository(Db, Provider);
            Assert.Equal(new[] { "Alpha", "Zeta" }, machines.GetFamilies().Select(f => f.MachineFamilyName));
            Assert.Equal(new[] { "One", "Two" }, machines.GetModelsForFamily("F1").Select(m => m.MachineModelName));
            // Counts all three models across both families.
            Assert.Equal(3, machines.GetModels().Count);
        }

        [Fact]
        public async Task ConnectivityTestReportsLiveAndBadDatabase()
        {
            // TryConnect must return false rather than throw when the named database does not
            // exist; the replacement prefixes the database name so that it names one that is not
            // there.
            Assert.True(await new ConnectivityTest(Db, Provider).TryConnect());
            Assert.False(await new ConnectivityTest(Db.Replace("Database=", "Database=missing_"), Provider).TryConnect());
        }
    
        [Fact]
        public void RegistryBuildsTheRepositoriesWithoutAConfiguredDatabase()
        {
            // The registry is built with no database configured. Resolving each interface must
            // still succeed, and only the concrete class it maps to is checked.
            var container = new StructureMap.Container(new RepositoryRegistry());
            Assert.IsType<ChecklistRepository>(container.GetInstance<IChecklistRepository>());
            Assert.IsType<SessionRepository>(container.GetInstance<ISessionRepository>());
            Assert.IsType<ReportRepository>(container.GetInstance<Gardanix.Galileo.Library.Reporting.IReportRepository>());
        }
    }
}

/*
 * Runs Python test scripts through TestSequenceViewModel against a connected machine whose
 * dashboard reports a battery voltage, then checks the statuses shown and what was logged.
 * DashboardMachine adds a Battery device with one scaled two-byte Voltage element to the rig's
 * config file and gives the board a dashboard value for it before connecting. Sequence names the
 * scripts 1-Check.py, 2-Check.py and so on and wraps a MachineController around the shared
 * connection. Run waits up to 10 s for the whole run and returns the first test's view model. Log
 * and Prompter keep runs, results and prompts in memory for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.WPF.ViewModels.Retesting;
using Gardanix.Galileo.WPF.ViewModels.Testing;
using Gardanix.Tests.MachineInteraction;
using Xunit;
using SystemAPI = Gardanix.Galileo.API.System.SystemAPI;

namespace Gardanix.Tests.Testing
{
    /// <summary>
    /// A connected machine whose controller reports a battery voltage (24.5 V) on its dashboard.
    /// </summary>
    public class DashboardMachine : IDisposable
    {
        /// <summary>
        /// The device ID under which the board serves the battery dashboard; logged results carry
        /// it as their DeviceID.
        /// </summary>
        public const ushort Battery = 0x0200;

        public DashboardMachine()
        {
            Rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID);
            var config = Rig.Resources.FindAllMachineConfigs().Single();
            var device = new Device { IDNumber = Battery, Name = "Battery" };
            device.Dashboard.PollRate = 50;
            device.Dashboard.Elements = new List<Element> { new Element { ID = 1, Name = "Voltage", Type = "unsigned", Size = 2, Scale = true } };
            config.Devices.Add(device);
            // The config file is written before Connect, so the connection loads the added Battery
            // device.
            new XmlFileSerializer().WriteXml(Rig.ConfigPath, config);
            Rig.Board.Protocols = new byte[] { 8, 16, 32, 48, 0x31, 64, 80 };
            Rig.Board.DashboardValues[Battery] = new byte[] { 1, 245, 0 };
            Rig.Connect();
        }

        public MachineRig Rig { get; }
        public void Dispose() => Rig.Dispose();
    }

    [Collection("Machine")]
    public class PythonTestRunTests : IClassFixture<DashboardMachine>
    {
        /// <summary>
        /// A format template whose {0} and {1} become LogResult's low and high limits. Against the
        /// 24.5 V reading, 24 to 25 passes and 11 to 13 fails.
        /// </summary>
        private const string ReadAndLog = "v = Host.ReadElementValue('Battery', 'Voltage')\nHost.LogResult('Battery', 'Voltage', {0}, {1}, v, 'Battery voltage')\n";
        private readonly MachineRig _rig;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test starts with an empty Log
        /// and Prompter while sharing the fixture's machine.
        /// </summary>
        private readonly Log _log = new Log();
        private readonly Prompter _dialogs = new Prompter();

        public PythonTestRunTests(DashboardMachine machine)
        {
            _rig = machine.Rig;
        }

        /// <summary>
        /// A sequence as the test execution screen builds it: a machine controller on the connection.
        /// </summary>
        private TestSequenceViewModel Sequence(params string[] scripts)
        {
            var controller = new MachineController(_rig.Manager, _rig.Config, _rig.Events);
            // Select's index gives 1-based file names; the logged TestName "Check" comes from
            // these names.
            var tests = scripts.Select((s, i) => new TestFile((i + 1) + "-Check.py", s));
            return new TestSequenceViewModel(_rig.Events, _dialogs, controller, tests, new TestRunLogger(_log, new TestRun()), _log, null, new Untranslated(), null);
        }

        private static TestViewModel Run(TestSequenceViewModel sequence)
        {
            // Wait returns false on timeout, which fails the test with this message instead of
            // blocking the suite.
            Assert.True(sequence.ExecuteAllTestsAsync().Wait(10000), "the run did not end");
            return sequence.DisplayModel.Values[0];
        }

        [Fact]
        public void ScriptReadsTheMachineSetsAGaugeAndPasses()
        {
            // The gauge is set up and the script sleeps 300 ms before reading, and the assertions
            // then expect 24.5 on the gauge as well as in the logged result.
            var test = Run(Sequence("Host.DisplayGauge('Battery', 'Voltage', 'Battery', 0, 30)\nHost.Sleep(300)\n" + string.Format(ReadAndLog, 24, 25)));

            Assert.Equal(TestStatus.Pass, test.Status);
            TestResult result = _log.Results.Single();
            // A tuple comparison checks the whole result at once: the name from the file, 24.5
            // measured, Pass, the battery device and element 1.
            Assert.Equal(("Check", 24.5, TestStatus.Pass, (int?)DashboardMachine.Battery, (int?)1), (result.TestName, result.MeasuredValue.Value, result.Status, result.DeviceID, result.ElementID));
            // The last GaugesViewModel the rig saw shows the same 24.5 in its first gauge.
            Assert.Equal(24.5, _rig.Seen<GaugesViewModel>().Last().Gauge1.Value);
            Assert.Equal(TestStatus.Pass, _log.Runs.Single().Status);
        }

        [Fact]
        public void ResultOutOfRangeFailsTheTestAndTheRun()
        {
            // One script logs twice: 24 to 25 passes and 11 to 13 fails. A single failing step
            // fails both the test and the run.
            var test = Run(Sequence(string.Format(ReadAndLog, 24, 25) + string.Format(ReadAndLog, 11, 13)));

            Assert.Equal(TestStatus.Fail, test.Status);
            Assert.Collection(_log.Results, r => Assert.Equal(TestStatus.Pass, r.Status), r => Assert.Equal(TestStatus.Fail, r.Status));
            Assert.Equal(TestStatus.Fail, _log.Runs.Single().Status);
        }

        [Fact]
        public void ExitEndsTheScriptAsAFailedStepWithItsReason()
        {
            var test = Run(Sequence("Host.Exit('No battery fitted')\n" + string.Format(ReadAndLog, 24, 25)));

            Assert.Equal(TestStatus.Fail, test.Status);
            // The only detail is the exit reason indented by four spaces. Exit comes before any
            // LogResult, so nothing is logged, and it shows no dialog.
            Assert.Equal("    No battery fitted", test.Details.Single().Name);
            Assert.Empty(_log.Results);
            Assert.Empty(_dialogs.Prompts);
        }

        [Fact]
        public void RetestRunsThroughTheRetestHostWithItsReason()
        {
            var controller = new MachineController(_rig.Manager, _rig.Config, _rig.Events);
            var sequence = new EOLRetestSequenceViewModel(_rig.Events, _dialogs, controller, new[] { new TestFile("1-Check.py", string.Format(ReadAndLog, 24, 25)),
                new TestFile("2-Check.py", string.Format(ReadAndLog, 24, 25) + string.Format(ReadAndLog, 11, 13)) },
                new ReTestRunLogger(_log, new TestRun()), _log, null, new Untranslated(), null);

            // 7 is the retest reason ID, which every logged result must carry.
            Assert.True(sequence.ExecuteAllTestsAsync(7).Wait(10000));

            // The second test has one failed step next to a passed one.
            Assert.Equal(TestStatus.Pass, sequence.DisplayModel.Values[0].Status);
            Assert.Equal(TestStatus.Fail, sequence.DisplayModel.Values[1].Status);
            Assert.All(_log.Results, r => Assert.Equal(7, r.RetestReasonID));
            // Three results: one from the first script and two from the second.
            Assert.Equal(3, _log.Results.Count);
            Assert.Equal(TestStatus.Fail, _log.Runs.Single().Status);
        }

        [Fact]
        public void SyntaxErrorIsShownAndMarksTheTestError()
        {
            // An unclosed call stops the script from compiling. The test expects one prompt, a
            // detail naming SyntaxErrorException, and the Error status rather than Fail for both
            // the test and the run.
            var test = Run(Sequence("Host.LogResult(\n"));

            Assert.Equal(TestStatus.Error, test.Status);
            Assert.Single(_dialogs.Prompts);
            Assert.Contains("SyntaxErrorException", test.Details.Single().Name);
            Assert.Equal(TestStatus.Error, _log.Runs.Single().Status);
        }

        [Fact]
        public void StopEndsTheRunningScriptAndSkipsTheRest()
        {
            // The first script prompts, and the Prompter's hook stops the sequence at that moment.
            // The 60 s sleep is cut short and the second script never runs.
            var sequence = Sequence("Host.Prompt('Press the brake')\nHost.Sleep(60000)\n" + string.Format(ReadAndLog, 24, 25), string.Format(ReadAndLog, 24, 25));
            _dialogs.OnPrompt = sequence.StopTests;

            var test = Run(sequence);

            // As asserted, the stopped test shows Pass with no details while the run is logged as
            // Fail, and no LogResult is reached.
            Assert.Equal(TestStatus.Pass, test.Status);
            Assert.Empty(test.Details);
            Assert.Equal(TestStatus.NotRun, sequence.DisplayModel.Values[1].Status);
            Assert.Empty(_log.Results);
            Assert.Equal(TestStatus.Fail, _log.Runs.Single().Status);
        }

        private class Untranslated : IConfigTranslator
        {
            public string GetTranslation(string english) => english;
        }

        private class Prompter : IDialogService
        {
            public List<string> Prompts { get; } = new List<string>();
            public Action OnPrompt { get; set; } = () => { };
            /// <summary>
            /// The prompt is recorded before the hook runs, so a test can act at the exact point a
            /// script shows a message.
            /// </summary>
            public void ShowPrompt(string message) { Prompts.Add(message); OnPrompt(); }
            public T ReadUserInput<T>(string message) where T : IConvertible => default(T);
            /// <summary>
            /// Questions are always answered yes, and ReadUserInput returns the type's default
            /// value.
            /// </summary>
            public bool ShowPromptQuestion(string message) => true;
            public string ShowPasswordPrompt(string message) => "";
        }

        /// <summary>
        /// The runs and results the logger writes; the retest reasons and last-run queries are not used.
        /// </summary>
        private class Log : ITestLoggingRepository
        {
            public List<TestRun> Runs { get; } = new List<TestRun>();
            public List<TestResult> Results { get; } = new List<TestResult>();
            public void InsertTestRun(TestRun testRun) => Runs.Add(testRun);
            /// <summary>
            /// Updating a run asserts that it was inserted first, so the logger must insert a run
            /// before it updates it.
            /// </summary>
            public void UpdateTestRun(TestRun testRun) => Assert.Contains(testRun, Runs);
            public void InsertTestResult(TestResult result, string scriptContents) => Results.Add(result);
            /// <summary>
            /// These queries throw, so a run that called them would fail the test.
            /// </summary>
            public List<RetestReason> GetRetestReasons(string locale) => throw new NotSupportedException();
            public RetestReason GetOrCreateRetestReason(string reasonText, string locale) => throw new NotSupportedException();
            public bool MachinePassedAllTestsInLastRun(string serialNumber, ProductionApplication? application) => throw new NotSupportedException();
            public List<TestResult> GetMachineTestsFromLastRun(string serialNumber, ProductionApplication? application) => throw new NotSupportedException();
        }
    }
}

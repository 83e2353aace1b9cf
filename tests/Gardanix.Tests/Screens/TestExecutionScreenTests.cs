using System;
using System.IO;
using System.Linq;
using System.Threading;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing;
using Gardanix.Galileo.WPF;
using Gardanix.Tests.Repository;
using Gardanix.Tests.Testing;
using Npgsql;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// A script run through the test execution screen, as the script editor opens it, on a machine
    /// whose dashboard reports its battery voltage, with the run logged to the test database; and
    /// the script editor's list of a model's scripts.
    /// </summary>
    [Collection("Machine")]
    public class TestExecutionScreenTests : IClassFixture<DashboardMachine>, IClassFixture<EndOfLineDatabase>
    {
        private readonly DashboardMachine _machine;

        public TestExecutionScreenTests(DashboardMachine machine)
        {
            _machine = machine;
        }

        [Fact]
        public void AScriptRunsThroughTheTestExecutionScreen()
        {
            var rig = _machine.Rig;
            string root = Path.Combine(Path.GetTempPath(), "resources-" + Guid.NewGuid());
            var resources = new ApplicationResourcesManager(root, Path.Combine(root, "temp"), Path.Combine(root, "user"), true);
            var script = new TestFile("1-Battery.py", "v = Host.ReadElementValue('Battery', 'Voltage')\nHost.LogResult('Battery', 'Voltage', 24, 25, v, 'Battery voltage')\n");
            var screen = new TestExecutionViewModel(rig.Manager, rig.Events, resources, rig.Dialogs,
                new TestLoggingRepository(EndOfLineDatabase.ConnectionString, NpgsqlFactory.Instance), rig.Config, new[] { script }, null);

            // The window manager shows the screen; its view being ready starts the run.
            ((IViewAware)screen).AttachView(new object());

            Assert.True(SpinWait.SpinUntil(() => screen.TestSequenceView != null && screen.TestSequenceView.DisplayModel.Values[0].Status > TestStatus.Running, 15000));
            Assert.Equal(TestStatus.Pass, screen.TestSequenceView.DisplayModel.Values[0].Status);
        }

        [Fact]
        public void MovingAScriptInTheEditorKeepsTheUnsavedEdits()
        {
            var rig = _machine.Rig;
            var config = rig.Resources.FindAllMachineConfigs().Single();
            rig.Resources.CreateScriptFile(config, ProductionApplication.EOL, "01-Brush");
            rig.Resources.CreateScriptFile(config, ProductionApplication.EOL, "02-Vacuum");
            var screen = new TestViewModel(rig.Resources, rig.Dialogs, rig.Manager, rig.Events, null, rig.Translator);
            var header = (TestingHeaderViewModel)screen.HeaderView;
            header.SelectedMachineConfig = header.MachineConfigs.Single();
            Func<ScriptViewModel> vacuum = () => screen.Scripts.Single(s => TestFile.GetDisplayName(s.Filename) == "Vacuum");
            vacuum().Contents = "Host.Sleep(100)\n";

            screen.SelectedScript = screen.Scripts[0];
            screen.ScriptDown();

            Assert.Equal("Host.Sleep(100)\n", vacuum().Contents);
            Assert.True(vacuum().IsChanged);
        }
    }
}

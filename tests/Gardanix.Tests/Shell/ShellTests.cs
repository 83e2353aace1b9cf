/*
 * Exercises the service app's shell screens on one iDrive machine connection that every test in
 * the class shares: the main menu, the terminal and the advanced configuration. ShellMachine
 * connects the rig once and changes the brush pressure parameter (number 10) so that access level
 * 1 can reach it with a range of 0 to 20. The configuration tests then write and read that
 * parameter through the board's ConfigValues. Menus, terminal replies and parameter writes
 * complete in the background, so tests poll the view models with Eventually. The array test needs
 * no machine and checks a scale factor on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Device;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using Gardanix.Galileo.WPF.App;
using Gardanix.Tests.MachineInteraction;
using Xunit;

namespace Gardanix.Tests.Shell
{
    /// <summary>
    /// One connection to a machine with an iDrive, shared by the shell's screens.
    /// </summary>
    public class ShellMachine : IDisposable
    {
        /// <summary>
        /// The Rig property initializer runs before this body, so the rig is already connected when
        /// the brush pressure entry is changed here.
        /// </summary>
        public ShellMachine()
        {
            // Brush pressure is open to level 1 and takes 0 to 20.
            var brushPressure = Rig.Config.Parameters.Single(p => p.ParameterNumber == 10);
            brushPressure.AccessLevel = 1;
            brushPressure.Values[0].DataType = "Number";
            brushPressure.Values[0].HighLimit = 20;
        }

        /// <summary>
        /// Connect returns the rig itself, so the fixture holds a connected machine before any test
        /// in the class runs.
        /// </summary>
        public MachineRig Rig { get; } = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID).Connect();
        public void Dispose() => Rig.Dispose();
    }

    [Collection("Machine")]
    public class ShellTests : IClassFixture<ShellMachine>
    {
        private readonly MachineRig _rig;

        public ShellTests(ShellMachine machine)
        {
            _rig = machine.Rig;
        }

        [Fact]
        public void MainMenuListsTheItemsWhoseMachineRulesHold()
        {
            // The machine offers a default iDrive profile; it has no Roboteq and no battery pack.
            _rig.Config.IDriveConfigs.Add(new IDriveConfig { IsDefault = true, Parameters = { new IDriveParameter() } });
            // LEOptions lists five menu items and TrueConnectivityTest supplies the connectivity
            // check; the machine's configuration then decides which of the five are visible.
            var menu = new MainMenuViewModel(_rig.Events, new TrueConnectivityTest(), new LEOptions(_rig.Translator), _rig.Resources, _rig.Manager, _rig.Translator, _rig.PackageHandler);

            // OnHide is called before asserting so that the sidebar stops polling the shared
            // connection that later tests use.
            menu.OnDisplay();
            // The sidebar comes up in the background and polls the machine until the menu hides.
            Eventually(() => menu.SidebarView != null);
            menu.OnHide();

            // The visible and hidden items each keep the order of LEOptions' builder chain:
            // configuration, iDrive, Roboteq, firmware, battery.
            Assert.Equal(new[] { MainAreaContent.Configuration, MainAreaContent.IDrive, MainAreaContent.Firmware },
                menu.MenuItems.Where(i => i.IsVisible).Select(i => i.MainAreaContent).ToArray());
            Assert.Equal(new[] { MainAreaContent.Roboteq, MainAreaContent.Battery },
                menu.MenuItems.Where(i => !i.IsVisible).Select(i => i.MainAreaContent).ToArray());
        }

        [Fact]
        public void TerminalSendsACommandAndShowsTheReply()
        {
            var terminal = new TerminalViewModel(_rig.Manager, _rig.Events, _rig.Dialogs, new SavedCommandService());

            terminal.RunCommand("get ver");

            // The null-coalescing covers the time before the terminal has written any text at all.
            Eventually(() => (terminal.TerminalText ?? "").Contains("get ver"));
        }

        [Fact]
        public void ConfigurationWritesAChangedParameterAndReadsItBack()
        {
            var advanced = new AdvancedConfigurationViewModel(_rig.Resources, _rig.Manager, _rig.Events, _rig.Translator, _rig.Dialogs);
            var refreshed = new TaskCompletionSource<bool>();
            // One write-level access level reaching up to 5 covers brush pressure's level 1; the
            // callback completes the task so that Within can wait for the refresh.
            advanced.RefreshSettings(new List<AccessLevel> { new AccessLevel { MaxAccessLevel = 5, Permission = AccessPermission.Write } }, () => refreshed.SetResult(true));
            MachineRig.Within(refreshed);
            var pressure = advanced.Parameters.Single(p => p.Name == "Brush Pressure");

            pressure.BoundValue = "9";
            advanced.WriteSingleParameter(pressure);
            Eventually(() => pressure.ValueIsUpdated);
            // The board holds the written value as bytes that BitConverter reads back as the int
            // 9.
            Assert.Equal(9, BitConverter.ToInt32(_rig.Board.ConfigValues[10], 0));

            // The board's bytes are changed to 8 behind the view, so the read can only show 8 if
            // ReadSingleParameter really fetched it.
            _rig.Board.ConfigValues[10] = BitConverter.GetBytes(8);
            advanced.ReadSingleParameter(pressure);
            Eventually(() => !pressure.ValueIsUpdated);
            Assert.Equal("8", pressure.BoundValue);
        }

        [Fact]
        public void ConfigurationRefusesAValueOutOfRangeAndWritesNothing()
        {
            // The byte array reference is kept so that Assert.Same can show no write replaced it.
            var before = _rig.Board.ConfigValues[10];
            var advanced = new AdvancedConfigurationViewModel(_rig.Resources, _rig.Manager, _rig.Events, _rig.Translator, _rig.Dialogs);
            // A fresh view model over parameter 10 holding 500, well above the high limit of 20
            // that the fixture set.
            var pressure = new ParameterViewModel(_rig.Config.Parameters.Single(p => p.ParameterNumber == 10), true) { BoundValue = "500" };

            advanced.WriteSingleParameter(pressure);

            Assert.Contains("Please make sure all parameters have been entered correctly.", _rig.Dialogs.Prompts);
            Assert.Same(before, _rig.Board.ConfigValues[10]);

            // A negative number does not fit the parameter's unsigned type and is refused too.
            var prompts = _rig.Dialogs.Prompts.Count;
            pressure.BoundValue = "-5";
            // The warning icon appears as soon as the value is bound, before any write is
            // attempted.
            Assert.True(pressure.WarningImageIsVisible);
            advanced.WriteSingleParameter(pressure);
            // Exactly one more prompt is shown, and the board still holds the very same byte
            // array.
            Assert.Equal(prompts + 1, _rig.Dialogs.Prompts.Count);
            Assert.Same(before, _rig.Board.ConfigValues[10]);
        }

        [Fact]
        public void ArrayElementDescalesTheEnteredValue()
        {
            // A four-element array parameter whose scale factor of 0.1 turns an entered 0.3 into a
            // stored 0.3 / 0.1 = 3.
            var parameter = MachineRig.Parameter(11, "Blade Speed", "Array", 4, "");
            parameter.Values[0].DataType = "Number";
            parameter.Values[0].ScaleFactor = 0.1;
            var element = new ParameterViewModel(parameter, true).ArrayContent.Single();

            element.BoundValue = "0.3";

            Assert.Equal("3", element.ActualValue);
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms, about 5 s in all. It then asserts once more, so a
        /// timeout fails on the condition's final result.
        /// </summary>
        private static void Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            Assert.True(condition());
        }

        /// <summary>
        /// The LE edition's menu: configuration, drive, motor controller, firmware, battery.
        /// </summary>
        private class LEOptions : IApplicationOptionsProvider
        {
            private readonly ITextTranslator _translator;
            public LEOptions(ITextTranslator translator) { _translator = translator; }
            /// <summary>
            /// The order of this builder chain is the order of MainMenuItems, which the menu test's
            /// expected arrays follow.
            /// </summary>
            public List<MainMenuItem> MainMenuItems => this.MainMenu(_translator).Configuration(true).IDrive().Roboteq().Firmware(true).Battery().ToList();
            public string ApplicationName => "LE";
            public string DisplayName => "LE";
            public bool ForceNewBoardWizard => true;
            public bool HasUnrestrictedParameterAccess => false;
            public bool CanDisconnect => false;
            public bool CanSelectFirmwareFile => false;
            public bool CanSelectBinaryFile => false;
            public bool CanSelectAlternatePackageFile => false;
            public List<AccessLevel> AdvancedParameterAccess => new List<AccessLevel>();
            public AccessLevel IDriveProfileAccess => null;
            public AccessLevel C3ProfileAccess => null;
            public AccessLevel RoboteqProfileAccess => null;
            public bool IsOnlyforCE => false;
            public bool IsRequiredX509Validation => false;
        }
    }
}

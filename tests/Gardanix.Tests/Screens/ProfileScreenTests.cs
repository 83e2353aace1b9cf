/*
 * Runs the iDrive and C3 profile screens against a simulated board. Each test seeds board values,
 * adds profiles to the rig's configuration and calls the screen's actions in the order a user
 * would: display, then program or validate. Screen work finishes later, so Until polls the
 * visibility flags until a terminal panel shows, and the test then checks which one it was.
 * Options grants write access for every profile kind and throws for the members these screens are
 * not expected to read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.C3;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.IDrive;
using Gardanix.Tests.MachineInteraction;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The iDrive and C3 screens on the controller stand-in: the machine's profile is read and
    /// selected, changed, written (with the modules restarted) and validated. The Roboteq screen
    /// needs PresentationCore (its calibration border brush) and its programmer waits a minute
    /// before each transfer; its transfers are the machine-interaction tests'.
    /// </summary>
    [Collection("Machine")]
    public class ProfileScreenTests
    {
        /// <summary>
        /// Polls every 100 ms and fails through Assert once the deadline passes, so callers need no
        /// check of their own.
        /// </summary>
        private static void Until(Func<bool> condition, int seconds = 40)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "the screen did not get there in time");
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void IDriveProfileIsReadChangedWrittenAndValidated()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                // The board reports profile 7, so on display the Outdoor profile must be selected
                // over the default profile 3.
                rig.Board.DriveValues[0x522] = 7;
                rig.Connect();
                var profile = new IDriveConfig { ProfileID = 7, ProfileName = "Outdoor", AccessLevel = 1 };
                profile.Parameters.Add(new IDriveParameter { HexTag = "522", HexValue = "0" });
                profile.Parameters.Add(new IDriveParameter { HexTag = "1a0", HexValue = "3e8" });
                rig.Config.IDriveConfigs.Add(new IDriveConfig { ProfileID = 3, IsDefault = true });
                rig.Config.IDriveConfigs.Add(profile);
                var screen = new IDriveViewModel(rig.Manager, rig.Resources, rig.Dialogs, rig.Events, rig.Translator, new Options());

                screen.OnDisplay();
                Assert.Equal(7, rig.Manager.IDriveProfileID);
                Assert.Same(profile, screen.SelectedIDriveConfig);
                // Hex 7d0 is 2000, the value the board must hold after the write; the profile
                // first set tag 1a0 to 3e8, which is 1000.
                profile.Parameters[1].HexValue = "7d0";
                screen.ProgramSelected();

                // Waits for any end state, a write failure included, so the assert below reports
                // which one was reached.
                Until(() => screen.ValidatingCompleteIsVisible || screen.ValidatingInCompleteIsVisible || screen.WritingInCompleteIsVisible);
                Assert.True(screen.ValidatingCompleteIsVisible);
                Assert.Equal(2000, rig.Board.DriveValues[0x1a0]);
            }
        }

        [Fact]
        public void IDriveRunsAfterASuccessOnAMachineWithoutIDriveProgrammingShowTheFailurePanel()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                // The board already holds what the profile expects (hex 3e8 is 1000), so
                // validation can succeed without a write.
                rig.Board.DriveValues[0x522] = 7;
                rig.Board.DriveValues[0x1a0] = 1000;
                rig.Connect();
                var profile = new IDriveConfig { ProfileID = 7, ProfileName = "Outdoor", AccessLevel = 1 };
                profile.Parameters.Add(new IDriveParameter { HexTag = "1a0", HexValue = "3e8" });
                rig.Config.IDriveConfigs.Add(profile);
                var screen = new IDriveViewModel(rig.Manager, rig.Resources, rig.Dialogs, rig.Events, rig.Translator, new Options());
                screen.OnDisplay();

                screen.ValidateSelected();
                Until(() => screen.ValidatingCompleteIsVisible || screen.ValidatingInCompleteIsVisible, 10);
                Assert.True(screen.ValidatingCompleteIsVisible);
                // With software power control off, validation must fail at once: the incomplete
                // panel is checked without waiting.
                rig.Config.IDriveSoftwarePowerControl = false;
                screen.ValidateSelected();
                Assert.True(screen.ValidatingInCompleteIsVisible);

                // Turning it back on lets the next validation succeed, which shows the earlier
                // failure did not stick.
                rig.Config.IDriveSoftwarePowerControl = true;
                screen.ValidateSelected();
                Until(() => screen.ValidatingCompleteIsVisible || screen.ValidatingInCompleteIsVisible, 10);
                Assert.True(screen.ValidatingCompleteIsVisible);
                rig.Config.IDriveSoftwarePowerControl = false;
                // Programming with power control off also fails straight away, and shows the
                // writing failure panel.
                screen.ProgramSelected();
                Assert.True(screen.WritingInCompleteIsVisible);

                // Leaving the screen twice without a new run.
                screen.OnHide();
                screen.OnHide();
            }
        }

        [Fact]
        public void C3ProfileIsReadChangedWrittenAndValidated()
        {
            // Connect returns the rig itself, so the connected rig is still disposed by the using
            // block.
            using (var rig = new MachineRig(SystemAPI.XR2_C3_DEVICE_ID).Connect())
            {
                // The only profile is marked default, so it is the one the screen selects on
                // display.
                var profile = new C3Config { ProfileID = 9, IsDefault = true };
                profile.Parameters.Add(new C3Parameter { HexTag = "1f71", HexValue = "0" });
                profile.Parameters.Add(new C3Parameter { HexTag = "2b", HexValue = "12c" });
                rig.Config.C3Configs.Add(profile);
                var screen = new C3ViewModel(rig.Manager, rig.Resources, rig.Dialogs, rig.Events, rig.Translator, new Options());

                screen.OnDisplay();
                Assert.Same(profile, screen.SelectedC3Config);
                // Hex 190 is 400, the value checked on the board after validation; tag 2b started
                // at 12c, which is 300.
                profile.Parameters[1].HexValue = "190";
                screen.ProgramC3Selected();
                Until(() => screen.WritingCompleteIsVisible || screen.WritingInCompleteIsVisible);
                Assert.True(screen.WritingCompleteIsVisible);
                screen.ValidateC3Selected();
                Until(() => screen.ValidatingC3CompleteIsVisible || screen.ValidatingC3InCompleteIsVisible);

                Assert.True(screen.ValidatingC3CompleteIsVisible);
                Assert.Equal(400, rig.Board.DriveValues[0x2b]);
            }
        }
    }

    /// <summary>
    /// The options of a program that may write every profile; the rest is not read by these screens.
    /// </summary>
    public class Options : IApplicationOptionsProvider
    {
        /// <summary>
        /// One shared level for every profile kind: write permission up to access level 10, above
        /// the level 1 the iDrive profiles use.
        /// </summary>
        private static readonly AccessLevel All = new AccessLevel { Permission = AccessPermission.Write, MaxAccessLevel = 10 };
        public AccessLevel IDriveProfileAccess => All;
        public AccessLevel C3ProfileAccess => All;
        public AccessLevel RoboteqProfileAccess => All;
        public bool IsOnlyforCE => false;
        public bool CanSelectFirmwareFile => true;
        public bool CanSelectAlternatePackageFile => false;
        /// <summary>
        /// The members from here on throw, so a screen that reads one of them makes the test fail.
        /// </summary>
        public string ApplicationName => throw new NotSupportedException();
        public string DisplayName => throw new NotSupportedException();
        public bool ForceNewBoardWizard => throw new NotSupportedException();
        public bool HasUnrestrictedParameterAccess => throw new NotSupportedException();
        public bool CanDisconnect => throw new NotSupportedException();
        public bool CanSelectBinaryFile => throw new NotSupportedException();
        public List<AccessLevel> AdvancedParameterAccess => throw new NotSupportedException();
        public bool IsRequiredX509Validation => throw new NotSupportedException();
        public List<MainMenuItem> MainMenuItems => throw new NotSupportedException();
    }
}

using System.Linq;
using System.Threading;
using Gardanix.Galileo.API.General;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Routing;
using Gardanix.Galileo.Library.Xml;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.SystemLog;
using Gardanix.Tests.MachineInteraction;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The system log screen on the controller stand-in of a machine that logs to a file. No drive
    /// mounts here (the screen looks for one for 7.5 s), so it downloads the data log, which the
    /// test answers as the machine. The log sent is empty: a record raises the screen's download
    /// progress, whose Visibility needs PresentationCore, which Mono lacks.
    /// </summary>
    [Collection("Machine")]
    public class SystemLogScreenTests
    {
        private static void Reply(MachineRig rig, params byte[] payload) =>
            rig.Board.ProcessPacket(new DataPacket(GeneralAPI.DATALOG_PROTOCOL_ID, payload));

        [Fact]
        public void TheDownloadedLogIsShownAndTheModulesAreResetAfterIt()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                var config = rig.Resources.FindAllMachineConfigs().Single();
                config.DebugLogMethod = "FILE";
                new XmlFileSerializer().WriteXml(rig.ConfigPath, config);
                rig.Board.Protocols = new byte[] { 8, 16, 32, 48, 0x31, 64, GeneralAPI.DATALOG_PROTOCOL_ID };
                rig.Connect();
                var datalog = rig.Manager.DatalogAPI;
                var before = datalog.dataInfo;
                int restartsWhenShown = -1;

                var screen = new SystemLogViewModel(rig.Config, rig.Resources, rig.Manager, rig.Events, new Options(), rig.Translator, rig.Dialogs, "T100", null);
                screen.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == nameof(SystemLogViewModel.SystemLogText))
                        restartsWhenShown = rig.Board.Restarts;
                };
                // Logging disabled; then the record count (none) until the log itself is asked for,
                // which renews the download's record list. No module is reset meanwhile.
                Reply(rig, 4, 2, 0x0B, 0x80);
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    Reply(rig, 5, 2, 0, 0);
                    Thread.Sleep(50);
                    return datalog.dataInfo != before || rig.Board.Restarts > 0;
                }, 15000));
                Assert.Equal(0, rig.Board.Restarts);
                // No records, then the log cleared.
                Reply(rig, 4, 2, 0x0A, 0x80);

                Assert.True(SpinWait.SpinUntil(() => screen.ScrollViewerContentIsVisible, 5000));
                Assert.Equal("No Log Entries", screen.SystemLogText);
                Assert.Equal(0, restartsWhenShown);
                // The modules are reset after the download, and the warning goes once the machine is back.
                var header = (SystemLogHeaderViewModel)screen.HeaderView;
                Assert.True(SpinWait.SpinUntil(() => rig.Board.Restarts == 1 && !header.RebootWarningIsVisible, 10000));
            }
        }
    }
}

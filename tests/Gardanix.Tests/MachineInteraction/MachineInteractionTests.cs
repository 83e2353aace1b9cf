/*
 * Drives a real connection manager against a simulated controller board held by MachineRig,
 * checking both what the board ends up storing and which events the manager publishes.
 * IDriveMachine connects once for ConnectedMachineTests, so those tests share one connection and
 * one board and can see each other's writes. MachineConnectionTests builds and disposes a rig per
 * test, for other device types, disconnects, failed connects and lost devices. Both classes belong
 * to the Machine collection, so xUnit does not run them in parallel. Asynchronous calls report
 * through callbacks that set a TaskCompletionSource, and MachineRig.Within takes the result.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Gardanix.Galileo.API.C3;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.API.IDrive;
using Gardanix.Galileo.API.Roboteq;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.WPF;
using Newtonsoft.Json;
using Xunit;

namespace Gardanix.Tests.MachineInteraction
{
    /// <summary>
    /// One connection (5.5 s of it is the connect sequence's own wait) shared by the jobs on a
    /// machine with an iDrive.
    /// </summary>
    public class IDriveMachine : IDisposable
    {
        /// <summary>
        /// Connect runs when xUnit builds the fixture, once for the whole class, and Dispose
        /// releases the rig after the class's tests.
        /// </summary>
        public MachineRig Rig { get; } = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID).Connect();
        public void Dispose() => Rig.Dispose();
    }

    /// <summary>
    /// Sharing the collection name with MachineConnectionTests keeps the two classes from running
    /// at the same time.
    /// </summary>
    [Collection("Machine")]
    public class ConnectedMachineTests : IClassFixture<IDriveMachine>
    {
        private readonly MachineRig _rig;
        /// <summary>
        /// An empty barcode list, shared by the programmers built in this class.
        /// </summary>
        private static readonly MachineBarcodeParameter[] NoBarcodes = new MachineBarcodeParameter[0];

        public ConnectedMachineTests(IDriveMachine machine)
        {
            _rig = machine.Rig;
        }

        [Fact]
        public void ConnectEnablesTheOfferedApisAndReadsTheMachine()
        {
            var manager = _rig.Manager;
            Assert.NotNull(_rig.Wait<DeviceConnectedEvent>());
            // An iDrive device ID enables the system, configuration, firmware and iDrive APIs,
            // while the C3, Roboteq and dashboard APIs stay disabled.
            Assert.True(manager.IsConnected && manager.SystemAPI.IsEnabled && manager.ConfigAPI.IsEnabled && manager.FirmwareAPI.IsEnabled && manager.IDriveAPI.IsEnabled);
            Assert.False(manager.C3API.IsEnabled || manager.RoboteqAPI.IsEnabled || manager.DashboardAPI.IsEnabled);
            // Model, serial number and module 1's version come from what the board returned during
            // connect.
            Assert.Equal("T100", _rig.Config.GetModelValueOrDefault());
            Assert.Equal("SN0001", manager.SystemAPI.SystemInfo.MachineSerialNumber);
            Assert.Equal("1.02.0.0", manager.SystemAPI.SystemInfo.Modules[1].SoftwareVersion);
        }

        [Fact]
        public void ConfigurationIsWrittenAndReadBack()
        {
            var written = new TaskCompletionSource<bool>();
            // The new serial number is written to the shared board, so other tests in this class
            // that run later find SN0042 stored there.
            new ConfigurationProgrammer(_rig.Config, _rig.Manager, NoBarcodes, _rig.Events).WriteMachineConfig("SN0042", ok => written.SetResult(ok));
            Assert.True(MachineRig.Within(written));
            // The stored bytes are trimmed of trailing NUL characters before the comparison, since
            // the stored field may be longer than the text.
            Assert.Equal("SN0042", Encoding.ASCII.GetString(_rig.Board.ConfigValues[2]).TrimEnd('\0'));

            var read = new TaskCompletionSource<List<Parameter>>();
            var pressure = MachineRig.Parameter(10, "Brush Pressure", "Number", 4, "0");
            _rig.Manager.ConfigAPI.ReadParameters(new List<Parameter> { pressure }, read.SetResult);
            // Parameter 10 reads back as 7, the value the board holds.
            Assert.Equal(7u, MachineRig.Within(read).Single().ActualValue);
        }

        [Fact]
        public void FirmwareFromAPackageIsWrittenVerifiedAndTheMachineRestarts()
        {
            // Byte i is i × 7 truncated to a byte. For example, i = 37 gives 259, which is stored
            // as 3.
            byte[] image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            string file = Path.Combine(_rig.Directory, "app.bin");
            File.WriteAllBytes(file, image);
            var manifest = new PackageManifest { Model = "T100", ProductID = 0x1234, Revision = "1.03" };
            manifest.Targets.Add(new PackageManifestTarget { ModuleID = 1, TargetNode = 1, VerificationMode = FirmwareVerificationMode.CRC, UpdateMethod = FirmwareUpdateMethod.HID, FileType = FirmwareFileType.BIN, FileRevision = "1.03.0.0" });
            manifest.Targets[0].FirmwareFiles.Add(new FirmwareFile { Name = file });
            // The package is written into the configured firmware directory under the model's
            // name, where NewFirmwarePackageExists must find it.
            _rig.PackageHandler.WriteFile(Path.Combine(_rig.Config.FileDirectory, "T100.tuf"), manifest, null, null);

            PackageManifest package;
            Assert.True(FirmwareProgrammer.NewFirmwarePackageExists(_rig.Config, _rig.Manager.SystemAPI.SystemInfo, _rig.PackageHandler, true, out package));
            var programmer = new FirmwareProgrammer(_rig.Config, _rig.Manager, _rig.Events, _rig.Translator);
            var status = new TaskCompletionSource<FirmwareCompletionStatus>();
            // The targets to write come from the package found above, not from the manifest object
            // built here.
            programmer.WriteFirmwareTargets(programmer.GetFirmwareToUpdate(package, true, MachineRelationship.ModelProductIDMatch), s => status.SetResult(s));

            Assert.Equal(FirmwareCompletionStatus.Complete, MachineRig.Within(status));
            // The board must hold exactly the 600-byte image for module 1.
            Assert.Equal(image, _rig.Board.Firmware[1]);
            Assert.Equal(1.0, _rig.Seen<FirmwareWriteProgressEvent>().Last().PercentComplete);

            var restarted = new TaskCompletionSource<bool>();
            // The restart gets its own 12000 ms bound. Afterwards the board counts one restart and
            // the manager is connected again.
            new ModuleRebooter(_rig.Config, _rig.Manager, _rig.Events, _rig.Dialogs, _rig.Translator).ResetMasterModule(restarted.SetResult, 0);
            Assert.True(MachineRig.Within(restarted, 12000));
            Assert.Equal(1, _rig.Board.Restarts);
            Assert.True(_rig.Manager.IsConnected);
        }

        [Fact]
        public void IDriveProfileIsWrittenAndVerified()
        {
            var profile = new IDriveConfig { ProfileID = 7 };
            profile.Parameters.Add(new IDriveParameter { HexTag = "522", HexValue = "0" });
            profile.Parameters.Add(new IDriveParameter { HexTag = "1a0", HexValue = "3e8" });
            var programmer = new IDriveProgrammer(_rig.Config, _rig.Manager, NoBarcodes);
            // Tag 0x1a0 carries 0x3e8, which is 1000, and tag 0x522 is listed with 0.
            Assert.True(programmer.ShouldWriteIDriveConfig(profile));

            var written = new TaskCompletionSource<IDriveCompletionStatus>();
            programmer.WriteIDriveConfig(profile, written.SetResult);
            Assert.Equal(IDriveCompletionStatus.Complete, MachineRig.Within(written));
            var verified = new TaskCompletionSource<IDriveCompletionStatus>();
            programmer.VerifyIDriveConfig(profile, verified.SetResult);
            Assert.Equal(IDriveCompletionStatus.Complete, MachineRig.Within(verified));
            // Tag 0x522 ends up holding the profile ID 7 rather than its listed 0, while 0x1a0
            // holds 1000.
            Assert.Equal(7, _rig.Board.DriveValues[0x522]);
            Assert.Equal(1000, _rig.Board.DriveValues[0x1a0]);
        }

        [Fact]
        public void APackageForAnotherProductIsNotLoaded()
        {
            // Product ID 0x9999 differs from the 0x1234 of the package that is accepted in the
            // firmware test.
            var manifest = new PackageManifest { Model = "T100", ProductID = 0x9999 };
            string file = Path.Combine(_rig.Directory, "other.tuf");
            _rig.PackageHandler.WriteFile(file, manifest, null, null);
            var config = _rig.Resources.FindAllMachineConfigs().Single();
            // The machine configuration is pointed at this file as its only firmware package.
            config.Firmware = new List<FirmwarePackage> { new FirmwarePackage { Version = "9", File = file } };

            PackageManifest package;
            Assert.False(FirmwareProgrammer.TryLoadLatestFirmwarePackage(config, "other machine", _rig.Manager.SystemAPI.SystemInfo, _rig.PackageHandler, false, out package));
            // Rejection leaves the out parameter null instead of holding the loaded manifest.
            Assert.Null(package);
        }
    }

    [Collection("Machine")]
    public class MachineConnectionTests
    {
        [Fact]
        public void C3ProfileIsWrittenAndVerified()
        {
            // A C3 device ID enables the C3 API and leaves the iDrive API disabled.
            using (var rig = new MachineRig(SystemAPI.XR2_C3_DEVICE_ID).Connect())
            {
                Assert.True(rig.Manager.C3API.IsEnabled && !rig.Manager.IDriveAPI.IsEnabled);
                var profile = new C3Config { ProfileID = 9 };
                profile.Parameters.Add(new C3Parameter { HexTag = "1f71", HexValue = "0" });
                profile.Parameters.Add(new C3Parameter { HexTag = "2b", HexValue = "12c" });
                var programmer = new C3Programmer(rig.Config, rig.Manager, new MachineBarcodeParameter[0]);
                Assert.True(programmer.ShouldWriteC3Config(profile));

                var written = new TaskCompletionSource<C3CompletionStatus>();
                programmer.WriteC3Config(profile, written.SetResult);
                Assert.Equal(C3CompletionStatus.Complete, MachineRig.Within(written));
                var verified = new TaskCompletionSource<C3CompletionStatus>();
                programmer.VerifyC3Config(profile, verified.SetResult);
                Assert.Equal(C3CompletionStatus.Complete, MachineRig.Within(verified));
                // As with the iDrive profile, tag 0x1f71 stores the profile ID 9 rather than its
                // listed 0, while 0x2b stores 0x12c, which is 300.
                Assert.Equal(9, rig.Board.DriveValues[0x1f71]);
                Assert.Equal(300, rig.Board.DriveValues[0x2b]);
            }
        }

        [Fact]
        public void RoboteqParametersAreWrittenAndReadBack()
        {
            using (var rig = new MachineRig(SystemAPI.XR2_ROBOTEQ_DEVICE_ID).Connect())
            {
                var parameters = new List<Item> { new Item { Command = "MXRPM", Value = 3000 }, new Item { Command = "ALIM", Value = 150 } };
                Assert.True(new RoboteqProgrammer(rig.Config, rig.Manager, new MachineBarcodeParameter[0]).ShouldWriteRoboteqConfig(new RoboteqConfig { Parameters = parameters }));

                var written = new TaskCompletionSource<RoboteqCompletionStatus>();
                rig.Manager.RoboteqAPI.WriteParameters(parameters, written.SetResult);
                Assert.Equal(RoboteqCompletionStatus.Complete, MachineRig.Within(written));
                var read = new TaskCompletionSource<List<Item>>();
                rig.Manager.RoboteqAPI.ReadParameters(new List<Item> { new Item { Command = "MXRPM" }, new Item { Command = "ALIM" } }, read.SetResult);
                // Values come back in the order the items were requested.
                Assert.Equal(new[] { 3000, 150 }, MachineRig.Within(read).Select(i => i.ReadValue));
            }
        }

        [Fact]
        public void DisconnectClosesTheConnectionAndALaterDetachIsIgnored()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID).Connect())
            {
                // Disconnect is called before any unplug, so the manager itself closes the
                // connection.
                rig.Manager.Disconnect();
                Assert.NotNull(rig.Wait<DeviceDisconnectedEvent>());
                Assert.False(rig.Manager.IsConnected || rig.Manager.ConfigAPI.IsEnabled || rig.Manager.SystemAPI.IsEnabled);
                // The machine configuration is dropped along with the connection.
                Assert.Null(rig.Manager.MachineConfig);

                // Unplugging after the manager has already disconnected must not publish a second
                // disconnected event.
                rig.Board.Unplug();
                Assert.Single(rig.Seen<DeviceDisconnectedEvent>());
            }
        }

        [Fact]
        public void ConnectingToAMissingDeviceLeavesTheManagerUnconnected()
        {
            // There is no Connect call here, so the rig starts without a connection.
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                // Vendor and product match a Gardanix device, and only the path is wrong.
                rig.Manager.Connect(new USBDeviceInfo { DevicePath = "no-such-device", Product = "T100", ProductID = 0x1234, VendorID = USBManager.GARDANIX_VENDOR_ID });
                Assert.False(rig.Manager.IsConnected);
                // The APIs are never created and no connecting event is published, so a bad path
                // is refused before any connecting event.
                Assert.Null(rig.Manager.ConfigAPI);
                Assert.Empty(rig.Seen<DeviceConnectingEvent>());
            }
        }

        [Fact]
        public void DeviceLostDuringAFirmwareWriteDisconnects()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID).Connect())
            {
                string file = Path.Combine(rig.Directory, "app.bin");
                // The firmware file holds 4000 zero bytes.
                File.WriteAllBytes(file, new byte[4000]);
                var target = new PackageManifestTarget { ModuleID = 1, TargetNode = 1, VerificationMode = FirmwareVerificationMode.Checksum, FileRevision = "1.03.0.0" };
                target.FirmwareFiles.Add(new FirmwareFile { Name = file });
                // The first progress event pulls the plug, partway through the write.
                rig.Events.Subscribe(new Unplugger(rig.Board));
                var status = new TaskCompletionSource<FirmwareCompletionStatus>();

                new FirmwareProgrammer(rig.Config, rig.Manager, rig.Events, rig.Translator).WriteFirmwareTargets(new List<PackageManifestTarget> { target }, s => status.SetResult(s));

                Assert.NotNull(rig.Wait<DeviceDisconnectedEvent>());
                Assert.False(rig.Manager.IsConnected || rig.Manager.FirmwareAPI.IsEnabled);
                // The completion callback is not called within 200 ms after the disconnect, and
                // the board stores no firmware.
                Assert.False(status.Task.Wait(200));
                Assert.Empty(rig.Board.Firmware);
            }
        }

        [Fact]
        public void HourUploadCompletesWithFalseWhenTheEndpointCannotBeRead()
        {
            // The DPS settings name a hub for every environment, so an unmatched endpoint reaches none that is missing.
            var environments = new[] { "Primary", "Secondary", "Staging", "Dev", "DevSecondary" }
                .ToDictionary(e => e, e => new { EndpointName = e, IotHubEndpoint = e + ".azure-devices.net" });
            // The DPS settings file is written to the path given by the AzureProdPath application
            // setting.
            File.WriteAllText(ConfigurationManager.AppSettings["AzureProdPath"], JsonConvert.SerializeObject(environments));
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                // The board has no endpoint parameter 0x7F, so its read fails; the endpoint name is there.
                rig.Board.ConfigValues[0x92] = Encoding.ASCII.GetBytes("Primary");
                // Connect comes after the config value is set, so the board holds the endpoint
                // name from the start of the connection.
                rig.Connect();
                var completed = new TaskCompletionSource<bool>();

                // TrySetResult keeps any second completion call from throwing, because only the
                // first result is kept.
                new UploadingHour(new ApplicationSession(rig.Events) { MachineSerialNumber = "SN0001" }, rig.Manager, rig.Events, rig.Dialogs, rig.Translator)
                    .Upload("T100", "SN0001", false, ok => completed.TrySetResult(ok));

                // The upload must report false.
                Assert.False(MachineRig.Within(completed));
            }
        }

        /// <summary>
        /// Pulls the board's plug when the first progress of a firmware write is reported.
        /// </summary>
        private class Unplugger : global::Caliburn.Micro.IHandle<FirmwareWriteProgressEvent>
        {
            private readonly ControllerBoard.ControllerBoard _board;
            /// <summary>
            /// Set on the first event so that Unplug runs only once, even if more progress events
            /// arrive.
            /// </summary>
            private bool _done;
            public Unplugger(ControllerBoard.ControllerBoard board) { _board = board; }
            public void Handle(FirmwareWriteProgressEvent message)
            {
                if (!_done)
                {
                    _done = true;
                    _board.Unplug();
                }
            }
        }
    }
}

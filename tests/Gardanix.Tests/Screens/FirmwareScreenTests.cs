/*
 * Runs a firmware update from start to end against a connected MachineRig and checks the result in
 * three places: the board's stored firmware, the ProgrammingProgressEvents the update publishes,
 * and the update log rows in the class-fixture database. The constructor packs an image into a
 * package beside the machine config, deletes the loose file and connects. IoC.GetAllInstances is
 * swapped so that a lookup of IFirmwareUpdateLogRepository yields _logs, and Dispose puts the
 * original back. Each update test calls Program and waits on its completion callback. The packager
 * tests cover a manifest's round trip through AutoMapper and the package file, and TargetDown on
 * the draft target.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.ServiceApp.Common;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager;
using Gardanix.Tests.MachineInteraction;
using Gardanix.Tests.Repository;
using Npgsql;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The firmware screen's update as its header runs it (the package as the connection manager
    /// loads it, then MachineProgrammer; the sidebar's progress list needs PresentationCore, so its
    /// events are read instead), on the controller stand-in, with the update logs going to the
    /// database the program is given.
    /// </summary>
    [Collection("Machine")]
    public class FirmwareScreenTests : IClassFixture<EndOfLineDatabase>, IDisposable
    {
        /// <summary>
        /// xUnit makes a new class instance for each fact, so every test gets its own rig and
        /// package, and Dispose releases them.
        /// </summary>
        private readonly MachineRig _rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID);
        /// <summary>
        /// 300 bytes of i * 3 cut down to a byte, so the values wrap past 255; for example i = 100
        /// gives 300, stored as 44. The first test compares module 1's firmware on the board with
        /// exactly these bytes.
        /// </summary>
        private readonly byte[] _image = Enumerable.Range(0, 300).Select(i => (byte)(i * 3)).ToArray();
        /// <summary>
        /// This field is not readonly because a test may replace it before programming. The IoC
        /// lambda reads the field each time it is called, so the replacement is the repository it
        /// hands out.
        /// </summary>
        private FirmwareUpdateLogRepository _logs = new FirmwareUpdateLogRepository(EndOfLineDatabase.ConnectionString, NpgsqlFactory.Instance);
        /// <summary>
        /// IoC is static and shared with other tests, so the original delegate is kept here for
        /// Dispose to restore.
        /// </summary>
        private readonly Func<Type, System.Collections.Generic.IEnumerable<object>> _allInstances = IoC.GetAllInstances;

        public FirmwareScreenTests()
        {
            // The machine config's package, which the connection manager loads on connect (manifest
            // only, the files left in the package) and hands to the screen; it is cached
            // process-wide by serial number: this machine's own.
            string file = Path.Combine(_rig.Directory, "ui.bin");
            // The image only needs to exist while WriteFile packs it. Once the file is deleted,
            // whatever reaches the board has to come out of the package.
            File.WriteAllBytes(file, _image);
            var manifest = new PackageManifest { Model = "T100", ProductID = 0x1234, Revision = "1.03" };
            manifest.Targets.Add(new PackageManifestTarget { ModuleID = 1, TargetNode = 1, VerificationMode = FirmwareVerificationMode.CRC, UpdateMethod = FirmwareUpdateMethod.HID, FileType = FirmwareFileType.BIN, FileRevision = "1.03.0.0" });
            manifest.Targets[0].FirmwareFiles.Add(new FirmwareFile { Name = file });
            _rig.PackageHandler.WriteFile(Path.Combine(Path.GetDirectoryName(_rig.ConfigPath), "T100.tuf"), manifest, null, null);
            File.Delete(file);
            // The serial is set before Connect so the connection reports it. The log assertions
            // look rows up by this serial.
            _rig.Board.SerialNumber = "SN0014";
            _rig.Connect();
            // As the bootstrapper does when the program has a database.
            IoC.GetAllInstances = type => type == typeof(IFirmwareUpdateLogRepository) ? new object[] { _logs } : new object[0];
        }

        public void Dispose()
        {
            // The original delegate is restored before the rig goes, so a failing rig disposal
            // cannot leave the swap in place.
            IoC.GetAllInstances = _allInstances;
            _rig.Dispose();
        }

        /// <summary>
        /// Builds the programmer with the configuration and IDrive steps skipped. It passes the
        /// connected manager's product, product ID and serial, and uses the completion source's
        /// SetResult as the callback that receives the outcome. The result comes from
        /// MachineRig.Within over that source with a 15000 ms limit.
        /// </summary>
        private bool Program(PackageManifest manifest)
        {
            var done = new TaskCompletionSource<bool>();
            var programmer = new MachineProgrammer(_rig.Config, _rig.Manager, manifest, null, _rig.Events, _rig.Dialogs, _rig.Translator, _rig.PackageHandler)
            {
                SkipConfiguration = true,
                SkipIDrive = true
            };
            programmer.Program(_rig.Manager.ConnectionInfo.Product, _rig.Manager.ConnectionInfo.ProductID, _rig.Manager.SystemAPI.SystemInfo.MachineSerialNumber, done.SetResult);
            return MachineRig.Within(done, 15000);
        }

        [Fact]
        public void TheLatestPackageIsExtractedWrittenVerifiedAndLogged()
        {
            // Blocks on the task from GetLatestFirmware, which yields the package written in the
            // constructor.
            Assert.True(Program(_rig.Manager.GetLatestFirmware().Result));

            Assert.Equal(_image, _rig.Board.Firmware[1]);
            var steps = new[] { ProgrammingStep.ExtractFirmware, ProgrammingStep.ResetMachine, ProgrammingStep.UpdateModuleFirmware, ProgrammingStep.VerifyFirmware };
            // Each of the four steps reports Started and then Completed, followed by Complete and
            // then a reset to NotStarted: 4 × 2 + 2 = 10 events, in this exact order.
            var expected = steps.SelectMany(s => new[] { (s, ProgrammingProgress.Started), (s, ProgrammingProgress.Completed) })
                .Concat(new[] { (ProgrammingStep.Complete, ProgrammingProgress.Completed), (ProgrammingStep.NotStarted, ProgrammingProgress.Completed) });
            Assert.Equal(expected, _rig.Seen<ProgrammingProgressEvent>().Select(e => (e.Step, e.Progress)));
            var log = _logs.GetFirmwareUpdateLogsBySerial("SN0014").Single();
            // The new version 1.03 matches the manifest revision, and the product ID 0x1234 is
            // logged as the hex text "1234".
            Assert.Equal(("User Interface", 1.02m, 1.03m, "1234"), (log.ModuleName, log.OldVersionNumber, log.NewVersionNumber, log.MachineHexProductID));
            Assert.NotNull(log.UtcEndTime);
        }

        [Fact]
        public void WithNoReachableDatabaseTheUpdateStillCompletes()
        {
            // Port 1 with a 2 s timeout gives a database that cannot be reached. Because the IoC
            // lambda reads _logs at call time, this repository is the one handed out, and the
            // update must still finish.
            _logs = new FirmwareUpdateLogRepository("Host=127.0.0.1;Port=1;Username=none;Password=none;Timeout=2", NpgsqlFactory.Instance);

            Assert.True(Program(_rig.Manager.GetLatestFirmware().Result));

            Assert.Equal(_image, _rig.Board.Firmware[1]);
            Assert.Equal(ProgrammingStep.NotStarted, _rig.Seen<ProgrammingProgressEvent>().Last().Step);
        }

        [Fact]
        public void APackageForAnotherProductIsRefused()
        {
            // The product ID 0x9999 does not match the connected machine's 0x1234, and the target
            // lists no files.
            var manifest = new PackageManifest { Model = "T200", ProductID = 0x9999, Revision = "2.00" };
            manifest.Targets.Add(new PackageManifestTarget { ModuleID = 1, TargetNode = 1, UpdateMethod = FirmwareUpdateMethod.HID, FileRevision = "2.00.0.0" });

            Assert.False(Program(manifest));

            Assert.False(_rig.Board.Firmware.ContainsKey(1));
            // Refusal means exactly one event: an Error at ExtractFirmware, and nothing after it.
            Assert.Equal((ProgrammingStep.ExtractFirmware, ProgrammingProgress.Error), _rig.Seen<ProgrammingProgressEvent>().Select(e => (e.Step, e.Progress)).Single());
            // DoesNotContain is used rather than Empty because the shared fixture database may
            // hold rows from the other tests, which use the same serial.
            Assert.DoesNotContain(_logs.GetFirmwareUpdateLogsBySerial("SN0014"), log => log.NewVersionNumber == 2.00m);
        }
    }

    public class PackagerScreenTests
    {
        [Fact]
        public void APackageMadeInThePackagerIsSavedAndReadBack()
        {
            // A unique folder keeps concurrent or repeated runs from reading each other's files.
            string folder = Path.Combine(Path.GetTempPath(), "packager-" + Guid.NewGuid());
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "ui.bin"), new byte[] { 1, 2, 3 });
            var handler = new FirmwarePackageHandler(Path.Combine(folder, "temp"));
            // The mappings must be set up before the Mapper.Map calls below.
            AutoMapperConfig.Configure();

            // SelectedTarget starts as an unlisted draft. Add puts the filled-in draft into
            // Targets, after which CanDownload is expected to be true.
            var packager = new PackagerViewModel(handler) { Model = "T100", ProductIDNumber = 0x1234, Revision = "1.04", Description = "T100 release" };
            var target = packager.SelectedTarget;
            target.Description = "User interface";
            target.ModuleID = 1;
            target.TargetAddress = "0";
            target.MinimumHardwareRevision = 1;
            target.MaximumHardwareRevision = 2;
            target.MinimumSoftwareRevision = "1.00.0.0";
            target.FileRevision = "1.04.0.0";
            target.Files.Add(new FirmwareFileViewModel { Name = Path.Combine(folder, "ui.bin") });
            packager.Add();
            Assert.True(packager.CanDownload);

            // Download and OpenFile less their file dialogs.
            string file = Path.Combine(folder, "T100_1234_1.04.tuf");
            handler.WriteFile(file, Mapper.Map<PackagerViewModel, PackageManifest>(packager), null, null);
            var opened = new PackagerViewModel(handler);
            Mapper.Map(handler.ReadFile(file), opened);

            Assert.Equal(("T100", 0x1234, "1.04"), (opened.Model, opened.ProductIDNumber.Value, opened.Revision));
            var read = opened.Targets.Single();
            // UpdateMethod is never set above, so "HID" here is the value that survives the save
            // and read.
            Assert.Equal(("User interface", (byte)1, "1.04.0.0", "HID"), (read.Description, read.ModuleID.Value, read.FileRevision, read.UpdateMethod));
            Assert.Equal("ui.bin", Path.GetFileName(read.Files.Single().Name));
        }

        [Fact]
        public void MovingTheUnlistedDraftTargetDownLeavesTheListedTargetsAlone()
        {
            var packager = new PackagerViewModel(new FirmwarePackageHandler(Path.Combine(Path.GetTempPath(), "packager-" + Guid.NewGuid())));
            foreach (var name in new[] { "User interface", "Motor" })
            {
                var target = packager.SelectedTarget;
                target.Description = name;
                target.ModuleID = 1;
                target.TargetAddress = "0";
                target.MinimumHardwareRevision = 1;
                target.MaximumHardwareRevision = 2;
                target.MinimumSoftwareRevision = "1.00.0.0";
                target.FileRevision = "1.04.0.0";
                target.Files.Add(new FirmwareFileViewModel { Name = name + ".bin" });
                packager.Add();
            }
            // This snapshot is taken after both Adds. SelectedTarget is then a fresh draft that is
            // not in the list.
            var listed = packager.Targets.ToList();
            Assert.DoesNotContain(packager.SelectedTarget, listed);

            Assert.Null(Record.Exception(() => packager.TargetDown()));
            // Assert.Equal compares the sequences in order, so the listed targets must keep both
            // their members and their order.
            Assert.Equal(listed, packager.Targets);
        }
    }
}

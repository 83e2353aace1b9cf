using Caliburn.Micro;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.MachineConfiguration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Programs a connected machine from a firmware package: refuses a package that is not for
    /// the machine, extracts the package's files, writes the module firmware that differs from the
    /// package and reports each step. Every module written is logged through the firmware update
    /// log repository when the program has one (a database); a log that cannot be saved is only
    /// logged as a debug message.
    /// </summary>
    public class MachineProgrammer : IHandle<FirmwareWriteProgressEvent>
    {
        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private PackageManifest _packageManifest;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private FirmwarePackageHandler _firmwarePackageHandler;
        private ProgrammingStep _writeStep;

        public MachineProgrammer(MachineConfig config, USBConnectionManager connectionManager, PackageManifest packageManifest, IEnumerable<MachineBarcodeParameter> barcodeParameters,
            IEventAggregator eventAggregator, IDialogService dialogService, ITextTranslator translator, FirmwarePackageHandler firmwarePackageHandler)
        {
            _config = config;
            _connectionManager = connectionManager;
            _packageManifest = packageManifest;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _firmwarePackageHandler = firmwarePackageHandler;
        }

        /// <summary>
        /// Configuration and iDrive have their own screens; the firmware screens skip both, and
        /// this programmer writes module firmware only.
        /// </summary>
        public bool SkipConfiguration { get; set; }

        public bool SkipIDrive { get; set; }

        /// <summary>
        /// complete receives true once every module firmware of the package that the machine
        /// needs is written; false when the package is not for this machine or a write fails.
        /// </summary>
        public void Program(string product, ushort productID, string serialNumber, Action<bool> complete)
        {
            var relationship = _packageManifest == null ? MachineRelationship.NotRelated : _config.GetRelationshipOf(_packageManifest.Model, _packageManifest.ProductID);
            if (relationship == MachineRelationship.NotRelated)
            {
                DebugMessage.Log(DebugMessageType.Info, String.Format("The firmware package is not for the {0} machine.", product));
                Publish(ProgrammingStep.ExtractFirmware, ProgrammingProgress.Error);
                complete(false);
                return;
            }

            var firmwareProgrammer = new FirmwareProgrammer(_config, _connectionManager, _eventAggregator, _translator);
            Publish(ProgrammingStep.ExtractFirmware, ProgrammingProgress.Started);
            var manifest = _firmwarePackageHandler.ReadFile(_packageManifest.PackageLocation);
            var targets = firmwareProgrammer.GetFirmwareToUpdate(manifest, true, relationship);
            Publish(ProgrammingStep.ExtractFirmware, ProgrammingProgress.Completed);

            var modules = _connectionManager.SystemAPI.SystemInfo.Modules;
            var logs = targets.Select(t => new FirmwareUpdateLog()
            {
                UtcStartTime = DateTime.UtcNow,
                MachineSerialNumber = serialNumber,
                MachineModelName = product,
                MachineHexProductID = productID.ToString("X"),
                OldVersionNumber = modules[t.ModuleID].SoftwareMajorVersion + modules[t.ModuleID].SoftwareMinorVersion * 0.01M,
                NewVersionNumber = Version.TryParse(t.FileRevision, out var version) ? version.Major + version.Minor * 0.01M : 0,
                LocalComputerName = Environment.MachineName,
                HexModuleID = t.ModuleID.ToString("X"),
                ModuleName = modules[t.ModuleID].Name
            }).ToList();

            // The write resets the module into its loader, sends the image (progress from 0 to 1),
            // then has it verified; its progress events move the step on.
            _writeStep = ProgrammingStep.ResetMachine;
            Publish(_writeStep, ProgrammingProgress.Started);
            _eventAggregator.Subscribe(this);
            firmwareProgrammer.WriteFirmwareTargets(targets, status =>
            {
                _eventAggregator.Unsubscribe(this);
                var success = status == FirmwareCompletionStatus.Complete;
                Publish(_writeStep, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
                if (success)
                {
                    var repository = IoC.GetAll<IFirmwareUpdateLogRepository>().FirstOrDefault();
                    foreach (var log in logs)
                    {
                        log.UtcEndTime = DateTime.UtcNow;
                        try
                        {
                            repository?.SaveFirmwareUpdateLog(log);
                        }
                        catch (Exception ex)
                        {
                            DebugMessage.Log(DebugMessageType.Error, String.Format("The firmware update log of module {0} was not saved: {1}", log.HexModuleID, ex.Message));
                        }
                    }
                    Publish(ProgrammingStep.Complete, ProgrammingProgress.Completed);
                    Publish(ProgrammingStep.NotStarted, ProgrammingProgress.Completed);
                }
                complete(success);
            });
        }

        public void Handle(FirmwareWriteProgressEvent message)
        {
            if (_writeStep == ProgrammingStep.ResetMachine && message.PercentComplete > 0)
            {
                NextWriteStep(ProgrammingStep.UpdateModuleFirmware);
            }
            if (_writeStep == ProgrammingStep.UpdateModuleFirmware && message.PercentComplete >= 1)
            {
                NextWriteStep(ProgrammingStep.VerifyFirmware);
            }
        }

        private void NextWriteStep(ProgrammingStep step)
        {
            Publish(_writeStep, ProgrammingProgress.Completed);
            _writeStep = step;
            Publish(step, ProgrammingProgress.Started);
        }

        private void Publish(ProgrammingStep step, ProgrammingProgress progress)
        {
            _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(step, progress));
        }
    }
}

using Caliburn.Micro;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.MachineConfiguration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Programs a connected machine from a firmware package: refuses a package that is not for
    /// the machine, writes the module firmware that differs from the package and reports each
    /// step. Every module written is logged through the firmware update log repository when the
    /// program has one (a database).
    /// </summary>
    public class MachineProgrammer
    {
        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private PackageManifest _packageManifest;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;

        public MachineProgrammer(MachineConfig config, USBConnectionManager connectionManager, PackageManifest packageManifest, IEnumerable<MachineBarcodeParameter> barcodeParameters,
            IEventAggregator eventAggregator, IDialogService dialogService, ITextTranslator translator, FirmwarePackageHandler firmwarePackageHandler)
        {
            _config = config;
            _connectionManager = connectionManager;
            _packageManifest = packageManifest;
            _eventAggregator = eventAggregator;
            _translator = translator;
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
            var targets = firmwareProgrammer.GetFirmwareToUpdate(_packageManifest, true, relationship);
            Publish(ProgrammingStep.ExtractFirmware, ProgrammingProgress.Completed);

            var modules = _connectionManager.SystemAPI.SystemInfo.Modules;
            var logs = targets.Select(t => new FirmwareUpdateLog()
            {
                UtcStartTime = DateTime.UtcNow,
                MachineSerialNumber = serialNumber,
                MachineModelName = product,
                MachineHexProductID = productID.ToString("X"),
                OldVersionNumber = modules[t.ModuleID].SoftwareMajorVersion + modules[t.ModuleID].SoftwareMinorVersion * 0.01M,
                NewVersionNumber = decimal.TryParse(t.FileRevision, NumberStyles.Number, CultureInfo.InvariantCulture, out var version) ? version : 0,
                LocalComputerName = Environment.MachineName,
                HexModuleID = t.ModuleID.ToString("X"),
                ModuleName = modules[t.ModuleID].Name
            }).ToList();

            Publish(ProgrammingStep.UpdateModuleFirmware, ProgrammingProgress.Started);
            firmwareProgrammer.WriteFirmwareTargets(targets, status =>
            {
                var success = status == FirmwareCompletionStatus.Complete;
                Publish(ProgrammingStep.UpdateModuleFirmware, success ? ProgrammingProgress.Completed : ProgrammingProgress.Error);
                if (success)
                {
                    var repository = IoC.GetAll<IFirmwareUpdateLogRepository>().FirstOrDefault();
                    foreach (var log in logs)
                    {
                        log.UtcEndTime = DateTime.UtcNow;
                        repository?.SaveFirmwareUpdateLog(log);
                    }
                    Publish(ProgrammingStep.Complete, ProgrammingProgress.Completed);
                    Publish(ProgrammingStep.NotStarted, ProgrammingProgress.Completed);
                }
                complete(success);
            });
        }

        private void Publish(ProgrammingStep step, ProgrammingProgress progress)
        {
            _eventAggregator.PublishOnCurrentThread(new ProgrammingProgressEvent(step, progress));
        }
    }
}

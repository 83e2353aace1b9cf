/*
 * Decides which firmware targets from a package manifest should be written to the connected
 * machine, loads those packages from disk, and writes them. A manifest is found by trying the
 * configured packages newest first, and the most recent match is kept in static fields keyed by
 * model, product ID and serial number. GetFirmwareToUpdate compares each target with the live
 * module list from the connection manager. WriteFirmwareTargets then runs the chosen writes one at
 * a time, each completion callback starting the next. HID targets get the first file's bytes sent
 * to the module, while mass-storage targets have a drive mounted, archives unpacked, files copied
 * and the drive then rebooted or unmounted.
 */
using Caliburn.Micro;
using Newtonsoft.Json;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Module = Gardanix.Galileo.API.System.Module;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Instances hold the dependencies for writing, while package loading and update detection are
    /// static and take the config and SystemInfo as arguments.
    /// </summary>
    public class FirmwareProgrammer
    {
        /// <summary>
        /// All four are set once by the constructor. The connection manager supplies both the live
        /// module list (SystemAPI.SystemInfo) and the firmware commands (FirmwareAPI) that every
        /// write goes through.
        /// </summary>
        private MachineConfig _config;

        private USBConnectionManager _connectionManager;

        private IEventAggregator _eventAggregator;

        private ITextTranslator _translator;

        public FirmwareProgrammer(MachineConfig config, USBConnectionManager connectionManager, IEventAggregator eventAggregator, ITextTranslator translator)
        {
            _config = config;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _translator = translator;
        }

        /// <summary>
        /// Static, so it is shared by every instance and by the static update check. When true, the
        /// version test in CanTargetModule uses the target's IsTargetFileValid. When false, any
        /// revision that differs from the module's unlabeled version is accepted.
        /// </summary>
        public static bool UpdateCheckRequiresNewer { get; set; } = true;

        /// <summary>
        /// Routes a target by its UpdateMethod. skipVersionCheck only reaches the HID path, because
        /// the mass-storage path has no version check. For any other UpdateMethod value neither
        /// branch runs and complete is not invoked.
        /// </summary>
        public void WriteFirmwareIfValid(PackageManifestTarget target, bool skipVersionCheck, Action<FirmwareCompletionStatus> complete)
        {
            if (target.UpdateMethod == FirmwareUpdateMethod.HID)
            {
                this.WriteFirmwareToHID(target, skipVersionCheck, complete);
            }
            else if (target.UpdateMethod == FirmwareUpdateMethod.MassStorage)
            {
                this.WriteFirmwareToMassStorage(target, complete);
            }
        }

        /// <summary>
        /// Uses the live module list from the connection and the static UpdateCheckRequiresNewer
        /// setting. Passing the default updateCycle of -1 disables filtering by update cycle.
        /// </summary>
        public List<PackageManifestTarget> GetFirmwareToUpdate(PackageManifest packageManifest, bool includeMasterModule, MachineRelationship relationship, int updateCycle = -1)
        {
            return GetFirmwareToUpdate(this._config, this._connectionManager.SystemAPI.SystemInfo, packageManifest, includeMasterModule, relationship, UpdateCheckRequiresNewer, updateCycle);
        }

        private static List<PackageManifestTarget> GetFirmwareToUpdate(MachineConfig config, SystemInfo systemInfo, PackageManifest packageManifest, bool includeMasterModule, MachineRelationship relationship, bool requireNewer = false, int updateCycle = -1)
        {
            try
            {
                List<PackageManifestTarget> list = new List<PackageManifestTarget>();
                if (packageManifest.Targets != null)
                {
                    foreach (PackageManifestTarget target in packageManifest.Targets)
                    {
                        // When includeMasterModule is false, targets for config.MasterModuleID are
                        // dropped before any lookup or logging.
                        if (includeMasterModule || target.ModuleID != config.MasterModuleID)
                        {
                            // Only modules reported by the machine can be targeted. Package
                            // targets for absent modules are only logged below.
                            if (systemInfo.Modules.ContainsKey(target.ModuleID))
                            {
                                var module = systemInfo.Modules[target.ModuleID];
                                var m = config.Modules.FirstOrDefault(x => x.IDNumber == target.ModuleID);
                                // With updateCycle 2, a target is kept only if the config lists
                                // its module with UpdateCycle 2. A target whose module is missing
                                // from config.Modules is then dropped, though it would be kept
                                // with -1.
                                if ((updateCycle != -1 && m != null && m.UpdateCycle == updateCycle) || updateCycle == -1)
                                {
                                    DebugMessage.Log(DebugMessageType.Info, String.Format("Checking module firmware for the {2} module. Current version is {0}. Update version is {1}.", module.SoftwareVersion, target.CheckFileRevisionString(target.FileRevision), module.Name));
                                    if (module.SoftwareVersion != "0.00.0.0" && CanTargetModule(config, module, target, includeMasterModule, relationship, requireNewer))
                                    {
                                        list.Add(target);
                                    }
                                }
                            }
                            else
                            {
                                // The log prefers the module's configured name and falls back to
                                // the raw ID when the config does not list it.
                                if (config.Modules.Any(x => x.IDNumber == target.ModuleID))
                                {
                                    DebugMessage.Log(DebugMessageType.Info, String.Format("Firmware package has the {0} module, which was not found on the machine.", config.Modules.First(x => x.IDNumber == target.ModuleID).Name));
                                }
                                else
                                {
                                    DebugMessage.Log(DebugMessageType.Info, String.Format("Firmware package has module {0}, which was not found on the machine.", target.ModuleID));
                                }
                            }
                        }
                    }
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Info, String.Format("Null Package. Can't find a package."));
                    list.Add(packageManifest.Targets[0]);
                }
                // OrderBy is stable, so targets with equal SortOrder keep their manifest order.
                return list.OrderBy(t => t.SortOrder).ToList();
            }
            catch (Exception)
            {
                // Any exception during the scan is swallowed here, so the caller receives an empty
                // list and sees no updates instead of an error.
                DebugMessage.Log(DebugMessageType.Info, String.Format("Null Package. Can't find a package. Error Exception"));
                return new List<PackageManifestTarget>();
            }
           
        }

        /// <summary>
        /// Decides whether one target should be written to a module that is present. When the
        /// master module is included, it is version-checked only for relationships ordered after
        /// InFamily. For InFamily and anything before it in the enum, it is always targeted.
        /// </summary>
        private static bool CanTargetModule(MachineConfig config, Module module, PackageManifestTarget target, bool includeMasterModule, MachineRelationship relationship, bool requireNewer)
        {
            // Computed once and captured by the closure below, so the same revision string is used
            // in both comparisons.
            string targetFileInString = target.CheckFileRevisionString(target.FileRevision);

            // Wrapping the version test in a delegate means it runs only on the paths that return
            // its result. A master module at InFamily or below skips it entirely.
            Func<bool> isValidForVersion = delegate ()
            {
                if (requireNewer)
                {
                    // Receives the full SoftwareVersion, label included, and leaves the decision
                    // to the target's own rule.
                    return target.IsTargetFileValid(module.SoftwareVersion, targetFileInString);
                }
                else
                {
                    // This compares strings for inequality only, so an older package also
                    // qualifies. A module at 1.05 and a target at 1.04 differ, so the target is
                    // chosen.
                    return module.SoftwareVersionWithoutLabel != targetFileInString;
                }
                
            };

            if (target.ModuleID == config.MasterModuleID)
            {
                // Mirrors the caller's filter, so a direct call also excludes the master when it
                // is not requested.
                if (!includeMasterModule)
                {
                    return false;
                }

                // This relies on the declaration order of MachineRelationship values, because
                // enums compare by their underlying numbers.
                if (relationship > MachineRelationship.InFamily)
                {
                    return isValidForVersion();
                }

                return true;
            }

            return isValidForVersion();
        }

        /// <summary>
        /// Writes the targets one after another. Each completion callback starts the next queued
        /// write, so a write begins only after the previous one reports back. FileCouldNotBeRead
        /// empties the queue and stops the chain. complete receives the status of the last write
        /// that ran, so an earlier failure other than FileCouldNotBeRead is only logged. An empty
        /// list completes at once with Complete.
        /// </summary>
        public void WriteFirmwareTargets(List<PackageManifestTarget> targets, Action<FirmwareCompletionStatus> complete)
        {
            // The queue is captured by every callback below. That shared reference is what lets
            // one write's completion start the next write or cancel the rest.
            Queue<Action> firmwareWriteQueue = new Queue<Action>();
            // Sorting by the UpdateMethod enum value groups all targets of one method together.
            // Within a group the incoming order is kept.
            foreach (var target in targets.OrderBy(t => t.UpdateMethod))
            {
                // The version check is skipped because targets are expected to come from
                // GetFirmwareToUpdate, which has already made the version decision.
                firmwareWriteQueue.Enqueue(() => this.WriteFirmwareIfValid(target, true, (FirmwareCompletionStatus status) =>
                {
                    DebugMessage.Log(DebugMessageType.Info, String.Format("Firmware write status is: {0}", status.ToString()));
                    if (status == FirmwareCompletionStatus.FileCouldNotBeRead)
                    {
                        // Clearing makes the count check below fail, so complete receives
                        // FileCouldNotBeRead at once and the remaining targets never run.
                        firmwareWriteQueue.Clear();
                    }

                    if (firmwareWriteQueue.Count > 0)
                    {
                        // Dequeue happens before the invoke, so a write that calls back
                        // synchronously already sees the queue without its own entry.
                        firmwareWriteQueue.Dequeue()();
                        return;
                    }

                    complete(status);
                }));
            }

            // This starts the chain. Everything after the first write runs from completion
            // callbacks, possibly on other threads.
            if (firmwareWriteQueue.Count > 0)
            {
                firmwareWriteQueue.Dequeue()();
                return;
            }

            complete(FirmwareCompletionStatus.Complete);
        }

        /// <summary>
        /// Files without a StorageLocation are never written. The rest are grouped so each location
        /// is mounted once and written in one pass. The locations are chained the same way as in
        /// WriteFirmwareTargets, and no locations means immediate Complete.
        /// </summary>
        private void WriteFirmwareToMassStorage(PackageManifestTarget target, Action<FirmwareCompletionStatus> complete)
        {
            // GroupBy keeps the order in which each StorageLocation first appears. Files for
            // location 1, 0, 1 therefore give groups 1 (two files) and then 0.
            List<IGrouping<int, FirmwareFile>> filesToWrite = target.FirmwareFiles.Where(f => f.StorageLocation.HasValue).GroupBy(f => f.StorageLocation.Value).ToList();

            var firmwareWriteQueue = new Queue<Action>();
            foreach (var files in filesToWrite)
            {
                // Each iteration gets its own foreach variable, so every queued action captures
                // its own group and key.
                firmwareWriteQueue.Enqueue(() => this.WriteFilesToMassStorageLocation(target.TargetNode, target.ModuleID, files.Key, files.ToList(), (FirmwareCompletionStatus status) =>
                {
                    DebugMessage.Log(DebugMessageType.Info, String.Format("Firmware write status is: {0}", status.ToString()));
                    if (status == FirmwareCompletionStatus.FileCouldNotBeRead)
                    {
                        firmwareWriteQueue.Clear();
                    }

                    if (firmwareWriteQueue.Count > 0)
                    {
                        firmwareWriteQueue.Dequeue()();
                        return;
                    }

                    complete(status);
                }));
            }

            if (firmwareWriteQueue.Count > 0)
            {
                firmwareWriteQueue.Dequeue()();
                return;
            }

            complete(FirmwareCompletionStatus.Complete);
        }

        public async Task<List<DriveInfo>> MountMassStorageAsync(byte targetNode, int storageLocation)
        {
            // Runs the blocking mount, with its sleeps of up to 7.5 seconds, on the thread pool so
            // the awaiting caller is not blocked.
            return await Task.Run(() => this.MountMassStorage(targetNode, storageLocation));
        }

        public List<DriveInfo> MountMassStorage(byte targetNode, int storageLocation)
        {
            // The list of candidate drives is taken before the mount command. A drive that becomes
            // ready afterwards can then be recognized by its name.
            var fileSystemUtility = new FileSystemUtility();

            //Get list of drive currently connected to computer.
            var candidateDriveNames = fileSystemUtility.FindRemovableDrives().Where(d => !d.IsReady).Select(d => d.Name).ToList();

            // On versions above Windows 7, when no removable drive is in the not-ready state,
            // ready removable drives are used as candidates instead. Any of them that stays ready
            // matches on the first scan.
            if (Utilities.IsAboveWin7() && !candidateDriveNames.Any())
            {
                candidateDriveNames = fileSystemUtility.FindRemovableDrives().Where(d => d.IsReady).Select(d => d.Name).ToList();
            }

            DebugMessage.Log(DebugMessageType.Info, String.Format("Mounting mass storage. Node: {0}, Location: {1}.", targetNode, storageLocation));
            // Sent only after the candidate snapshot, so the drive the machine is about to expose
            // is already in the list as not ready.
            this._connectionManager.FirmwareAPI.MountMassStorage(targetNode, storageLocation);

            //Each check for a new drive is spaced apart longer until 5th try at finding the new mass storage drive
            for (int checkCount = 0; checkCount < 5; checkCount++)
            {
                //Allow time for the machine to cycle through its USB mass storage process
                 System.Threading.Thread.Sleep((checkCount + 1) * 500);

                // Scans run after cumulative waits of 0.5, 1.5, 3, 5 and 7.5 seconds, because each
                // sleep is (checkCount + 1) × 500 ms.
                DebugMessage.Log(DebugMessageType.Info, "Scanning for drive on PC.");
                // Every ready candidate is returned. The caller treats more than one match as an
                // error.
                List<DriveInfo> possibleDrives = fileSystemUtility.FindRemovableDrives().Where(d => d.IsReady && candidateDriveNames.Any(cd => cd == d.Name)).ToList();
                if (possibleDrives.Any())
                {
                    return possibleDrives;
                }
                
            }

            // Reached after the fifth scan finds nothing. An empty list is reported by the caller
            // as a fault.
            return new List<DriveInfo>();
        }

        private void UnmountMassStorage(byte targetNode, int storageLocation)
        {
            DebugMessage.Log(DebugMessageType.Info, String.Format("Unmounting mass storage. Node: {0}, Location: {1}.", targetNode, storageLocation));

            //Unmount the mass storage
            this._connectionManager.FirmwareAPI.UnmountMassStorage(targetNode, storageLocation);

            // Blocks the calling thread for a fixed 2 seconds after the unmount command before the
            // write's completion is reported.
            System.Threading.Thread.Sleep(2000);
        }

        private void RebootMassStorage(byte targetNode)
        {
            DebugMessage.Log(DebugMessageType.Info, String.Format("Rebooting Mass Storage. Node: {0}.", targetNode));

            // Unlike UnmountMassStorage, this returns immediately after sending the command, with
            // no wait.
            this._connectionManager.FirmwareAPI.RebootMassStorage(targetNode);

            
        }

        //Separated this function to be able to use the async\await to stop blocking.
        private async void WriteFilesToMassStorageLocation(byte targetNode, byte moduleID, int storageLocation, List<FirmwareFile> files, Action<FirmwareCompletionStatus> complete)
        {
            // The method is async void, so the caller learns the outcome only through complete.
            var fileSystemUtility = new FileSystemUtility();

            // Awaiting frees the current thread while the mount and the drive polling run.
            List<DriveInfo> mountedPossibleDrives = await MountMassStorageAsync(targetNode, storageLocation);

            //Check if we found a list of potential drives to write the files to. If we didn't find a drive, error and return. If we found multiple drives, error and return.
            if (mountedPossibleDrives.Count == 0)
            {
                // FileCouldNotBeRead is the status that makes WriteFirmwareToMassStorage and
                // WriteFirmwareTargets clear their queues, so no further locations or targets are
                // written.
                this._eventAggregator.RaiseApplicationFault(this._translator.GetTranslation("Messages.NoMassStorageDrivesFoundOnMachine", "No mass storage drives found on machine."));
                complete(FirmwareCompletionStatus.FileCouldNotBeRead);
                return;
            }

            // With several matching drives the target cannot be told apart, so the write is
            // refused and the caller is asked to remove other drives.
            if (mountedPossibleDrives.Count > 1)
            {
                this._eventAggregator.RaiseApplicationFault(this._translator.GetTranslation("Messages.MultipleMassStorageDrivesFound", "Multiple mass storage drives found. Please remove all removable mass storage drives."));
                complete(FirmwareCompletionStatus.FileCouldNotBeRead);
                return;
            }

            DebugMessage.Log(DebugMessageType.Info, String.Format("Using {0} for mass storage drive.", mountedPossibleDrives.First().Name));
            // The drive's name is its root, for example "E:\", and every destination path below is
            // built under it.
            string destinationPath = mountedPossibleDrives.First().Name;

            //If the file needs extracting to the drive, extract each file into a file with the same name
            List<FirmwareFile> extractedFiles = files.Where(f => f.Extract).SelectMany(firmwareFile =>
            {
                // Each archive unpacks into a new GUID-named folder beside the archive, so
                // archives with the same name do not collide.
                var targetUnzipDirectory = Path.GetDirectoryName(firmwareFile.Name);

                //Create temp directory to extract to
                string unzipDirectory = Path.Combine(targetUnzipDirectory, Guid.NewGuid().ToString());
                DebugMessage.Log(DebugMessageType.Info, String.Format("Unzipping {0} to {1}.", Path.GetFileName(firmwareFile.Name), unzipDirectory));

                // Each extracted path keeps its location relative to the unpack folder.
                // C:\pkg\<guid>\sub\x.bin becomes sub\x.bin and then E:\sub\x.bin. Extract is
                // false so the entry is copied as is, and it inherits the archive's
                // StorageLocation and CustomerReplacementType.
                return fileSystemUtility.Unzip(firmwareFile.Name, unzipDirectory).Select(f =>
                {
                    return new FirmwareFile
                    {
                        Name = f,
                        Extract = false,
                        DestinationName = Path.Combine(destinationPath, f.Replace(unzipDirectory, "").TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                        CustomerReplacementType = firmwareFile.CustomerReplacementType,
                        StorageLocation = firmwareFile.StorageLocation
                    };
                }).ToList();
            }).ToList();

            // Archive entries are removed and replaced by their unpacked files, so only plain
            // files reach the write call.
            List<FirmwareFile> allFiles = files.ToList();
            allFiles.RemoveAll(f => f.Extract);
            allFiles.AddRange(extractedFiles);

            //Set each file's destination name based on the mounted directory or destination name.
            foreach (var firmwareFile in allFiles)
            {
                if (string.IsNullOrWhiteSpace(firmwareFile.DestinationName))
                {
                    // Without a destination, the file goes to the drive root under its own name.
                    // C:\pkg\app.bin becomes E:\app.bin.
                    firmwareFile.DestinationName = Path.Combine(destinationPath, Path.GetFileName(firmwareFile.Name)).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                else
                {
                    // A relative destination such as cfg\a.txt becomes E:\cfg\a.txt. Extracted
                    // files already hold a rooted path, and Path.Combine returns a rooted second
                    // argument unchanged.
                    firmwareFile.DestinationName = Path.Combine(destinationPath, firmwareFile.DestinationName);
                }
            }

            DebugMessage.Log(DebugMessageType.Info, String.Format("Writing {0} files to mass storage.", allFiles.Count));
            // Completion comes from the firmware API. The write status is forwarded only after the
            // wait and the reboot or unmount have finished.
            this._connectionManager.FirmwareAPI.WriteFilesToMassStorage(allFiles, moduleID, targetNode,  destinationPath, (FirmwareCompletionStatus status) =>
            {
                // Gives the machine 2 seconds before it is told to reboot or unmount.
                System.Threading.Thread.Sleep(2000);
                // A machine configured with RebootMassStorage is rebooted and not unmounted.
                if (_config.RebootMassStorage)
                {
                    RebootMassStorage(targetNode);
                }
                else
                {
                    this.UnmountMassStorage(targetNode, storageLocation);

                }
                complete(status);
            });
        }

        /// <summary>
        /// Only the first firmware file of the target is written. An absent module, an offline
        /// module, an empty file list and a version outside the target's bounds all report Complete,
        /// so a batch continues past them. Only a missing file reports FileCouldNotBeRead and halts
        /// the batch.
        /// </summary>
        private void WriteFirmwareToHID(PackageManifestTarget target, bool skipVersionCheck, Action<FirmwareCompletionStatus> complete)
        {
            // Reads the live module list, so a module that has dropped off since the targets were
            // chosen is skipped with Complete.
            if (this._connectionManager.SystemAPI.SystemInfo.Modules.ContainsKey(target.ModuleID))
            {
                var module = this._connectionManager.SystemAPI.SystemInfo.Modules[target.ModuleID];

                if (!module.IsOnline)
                {
                    DebugMessage.Log(DebugMessageType.Info, "Module is not online. Skipping firmware write.");
                    complete(FirmwareCompletionStatus.Complete);
                    return;
                }

                if (target.FirmwareFiles.Count == 0)
                {
                    DebugMessage.Log(DebugMessageType.Info, "Package does not contain any files.");
                    complete(FirmwareCompletionStatus.Complete);
                    return;
                }

                // With skipVersionCheck set, as WriteFirmwareTargets always does, both the bounds
                // check here and the equal-revision check below are bypassed.
                if (skipVersionCheck || target.IsValidForModuleVersion(module.HardwareVersion, module.SoftwareVersion))
                {
                    // Only FirmwareFiles[0] is used. Any further files in an HID target are
                    // ignored.
                    string path = target.FirmwareFiles[0].Name;
                    if (!File.Exists(path))
                    {
                        this._eventAggregator.RaiseApplicationFault(String.Format(this._translator.GetTranslation("Messages.FirmwarePackageFileNotFoundFormat", "The firmware package file '{0}' was not found."), path));
                        complete(FirmwareCompletionStatus.FileCouldNotBeRead);
                        return;
                    }

                    // Without skipVersionCheck, a module already at the package revision is left
                    // untouched and reports Complete.
                    if (skipVersionCheck || target.CheckFileRevisionString(target.FileRevision) != module.SoftwareVersionWithoutLabel)
                    {
                        DebugMessage.Log(DebugMessageType.Info, String.Format("Writing firmware version {0} to module {1}, node {2}.", target.CheckFileRevisionString(target.FileRevision), target.ModuleID.ToString("X"), target.TargetNode));
                        // The whole file is read into memory and passed to the firmware API in one
                        // call.
                        byte[] fileContents = File.ReadAllBytes(path);
                        // complete is handed straight to the firmware API, so the status of the
                        // actual write is what reaches the chain.
                        this._connectionManager.FirmwareAPI.WriteFirmware(fileContents, target.TargetAddress, target.TargetNode, target.ModuleID, target.VerificationMode,target.FileType, complete);
                    }
                    else
                    {
                        DebugMessage.Log(DebugMessageType.Info, "Package version is same as machine version. Firmware update will not occur.");
                        complete(FirmwareCompletionStatus.Complete);
                    }
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Info, String.Format("Firmware version {0} is not valid for module {1}.", target.CheckFileRevisionString(target.FileRevision), target.ModuleID.ToString("X")));
                    complete(FirmwareCompletionStatus.Complete);
                }
            }
            else
            {
                DebugMessage.Log(DebugMessageType.Info, String.Format("Could not write firmware to module {0} because it was not found on machine.", target.ModuleID.ToString("X")));
                complete(FirmwareCompletionStatus.Complete);
            }
        }

        /// <summary>
        /// Starts the package cache empty, so the first TryLoadLatestFirmwarePackage call always
        /// searches disk.
        /// </summary>
        static FirmwareProgrammer()
        {
            _lastSavedSerialNumber = string.Empty;
            _lastLoadedPackage = null;
        }

        /// <summary>
        /// Neither reads nor updates the static cache. No relationship is passed, so every target
        /// for a present module must fit its bounds.
        /// </summary>
        public static bool TryLoadSpecificFirmwarePackage(MachineConfig config, SystemInfo systemInfo, FirmwarePackageHandler firmwarePackageHandler, bool extractAllFiles, string version, out PackageManifest packageManifest)
        {
            DebugMessage.Log(DebugMessageType.Info, "Looking for specific firmware package (version " + version + " )");

            if (config?.Firmware != null && config.Firmware.Any())
            {
                // Picks the first configured package whose Version string matches exactly.
                var firmwareVersionSpecific = config.Firmware.First(f => f.Version == version);
                if (TryLoadFirmwarePackage(config, systemInfo, firmwarePackageHandler, extractAllFiles, firmwareVersionSpecific, out packageManifest))
                {
                    return true;
                }
                DebugMessage.Log(DebugMessageType.Info, $"Failed to find a firmware package for Serial #: {systemInfo.MachineSerialNumber}, Model: {config.GetModelValueOrDefault()}, PID: {config.GetProductIDValueOrDefault().ToString("X")}, Brand: {config.GetBrandValueOrDefault()}");
            }

            packageManifest = null;
            return false;
        }

        /// <summary>
        /// Together with _lastLoadedPackage this is a process-wide cache. A hit needs the same
        /// serial number and the same model and product ID as the stored manifest.
        /// </summary>
        private static string _lastSavedSerialNumber;

        private static PackageManifest _lastLoadedPackage;

        /// <summary>
        /// Packages are tried newest first and the first that loads is cached and returned. A cache
        /// hit ignores relationship, eol and extractAllFiles, so it can return a manifest that was
        /// loaded without its files.
        /// </summary>
        public static bool TryLoadLatestFirmwarePackage(MachineConfig config, string serialNumber, SystemInfo systemInfo, FirmwarePackageHandler firmwarePackageHandler, bool extractAllFiles, out PackageManifest packageManifest, MachineRelationship? relationship = null, bool eol = false)
        {
            if (config?.Firmware != null && config.Firmware.Any())
            {
                if (_lastLoadedPackage != null && _lastLoadedPackage.Model == config.GetModelValueOrDefault() && _lastLoadedPackage.ProductID == config.GetProductIDValueOrDefault() && _lastSavedSerialNumber == serialNumber)
                {
                    packageManifest = _lastLoadedPackage;
                    return true;
                }

                DebugMessage.Log(DebugMessageType.Info, "Looking for latest firmware package.");

                // The cache is cleared before searching, so a failed search leaves nothing cached.
                _lastLoadedPackage = null;
                _lastSavedSerialNumber = string.Empty;

                // CompareRevisions orders the version strings, and the descending sort puts the
                // newest configured package first.
                foreach (var firmwarePackageConfig in config.Firmware.OrderByDescending(f => f.Version, Comparer<string>.Create(PackageManifestTarget.CompareRevisions)))
                {
                    if (TryLoadFirmwarePackage(config, systemInfo, firmwarePackageHandler, extractAllFiles, firmwarePackageConfig, out packageManifest, relationship, eol))
                    {
                        _lastSavedSerialNumber = serialNumber;
                        _lastLoadedPackage = packageManifest;

                        return true;
                    }
                }

                DebugMessage.Log(DebugMessageType.Info, $"Failed to find a firmware package for Serial #: {systemInfo.MachineSerialNumber}, Model: {config.GetModelValueOrDefault()}, PID: {config.GetProductIDValueOrDefault().ToString("X")}, Brand: {config.GetBrandValueOrDefault()}");
            }

            packageManifest = null;
            return false;
        }

        protected static bool TryLoadFirmwarePackage(MachineConfig config, SystemInfo systemInfo, FirmwarePackageHandler firmwarePackageHandler, bool extractAllFiles, FirmwarePackage firmwareVersion, out PackageManifest packageManifest, MachineRelationship? relationship = null, bool eol = false)
        {
            // Package files are resolved relative to config.FileDirectory, then made absolute.
            string path = Path.GetFullPath(Path.Combine(config.FileDirectory, firmwareVersion.File));

            DebugMessage.Log(DebugMessageType.Info, $"Checking package {path}.");

            if (!File.Exists(path))
            {
                DebugMessage.Log(DebugMessageType.Info, $"File does not exist: {path}.");
                packageManifest = null;
                return false;
            }

            // Only the manifest is read here. The full package contents are read further down when
            // extractAllFiles is set.
            packageManifest = firmwarePackageHandler.ExtractManifest(path);

            // A package built for another model or product ID is rejected before any module
            // checks.
            if (packageManifest.Model != config.GetModelValueOrDefault() || packageManifest.ProductID != config.GetProductIDValueOrDefault())
            {
                DebugMessage.Log(DebugMessageType.Info, $"This package does not match the Model/Product ID of the connected machine.");
                packageManifest = null;
                return false;
            }

            bool allModulesValid = false;

            // For InFamily, or ModelProductIDMatch when eol is set, only master module targets must fit the
            // machine's hardware and software bounds. Otherwise every target must fit.
            if (relationship != null && (relationship == MachineRelationship.InFamily || eol == true && relationship == MachineRelationship.ModelProductIDMatch))
            {
                DebugMessage.Log(DebugMessageType.Info, $"This is an extended family");

                // Only master-module targets are checked. If the manifest has none, All over an
                // empty sequence yields true and the package is accepted.
                allModulesValid = packageManifest.Targets.Where(t => t.ModuleID == config.MasterModuleID).All(target =>
                {
                    Module module;
                    if (systemInfo.Modules.TryGetValue(target.ModuleID, out module))
                    {
                        bool isValid = target.IsValidForModuleVersion(module.HardwareVersion, module.SoftwareVersion);
                        DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module valid: {isValid}. Module isOnline: {module.IsOnline}");

                        if (!isValid)
                        {
                            DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module HW revision: {module.HardwareVersion}, Minimum: {target.MinimumHardwareRevision}, Maximum: {target.MaximumHardwareRevision}");
                            DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module SW revision: {module.SoftwareVersion}, Minimum: {target.MinimumSoftwareRevision}");
                        }

                        return isValid;
                    }

                    // A target whose module is not on the machine does not block the package.
                    return true;
                });
            }
            else
            {
                DebugMessage.Log(DebugMessageType.Info, $"This is not an extended family");
                // Every target for a module that is present must fit the module's hardware and
                // software bounds.
                allModulesValid = packageManifest.Targets.All(target =>
                {
                    Module module;
                    if (systemInfo.Modules.TryGetValue(target.ModuleID, out module))
                    {
                        bool isValid = target.IsValidForModuleVersion(module.HardwareVersion, module.SoftwareVersion);
                        DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module valid: {isValid}. Module isOnline: {module.IsOnline}");

                        if (!isValid)
                        {
                            DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module HW revision: {module.HardwareVersion}, Minimum: {target.MinimumHardwareRevision}, Maximum: {target.MaximumHardwareRevision}");
                            DebugMessage.Log(DebugMessageType.Info, $"{module.Name} Module SW revision: {module.SoftwareVersion}, Minimum: {target.MinimumSoftwareRevision}");
                        }

                        return isValid;
                    }

                    return true;
                });
            }

            if (allModulesValid)
            {
                DebugMessage.Log(DebugMessageType.Info, "Firmware package found.");

                //Retrieve all the files.
                if (extractAllFiles)
                {
                    // Replaces the manifest with a full read of the package, so targets then carry
                    // their extracted files.
                    packageManifest = firmwarePackageHandler.ReadFile(path);
                }

                return true;
            }

            DebugMessage.Log(DebugMessageType.Info, "Not all modules on the machine fall within the SW/HW version boundaries of the firmware package.");

            packageManifest = null;
            return false;
        }

        /// <summary>
        /// Returns true when at least one target, master included, would be written. It returns
        /// false when the config has no firmware entries, even for a non-empty manifest.
        /// </summary>
        public static bool FirmwarePackageContainsUpdates(MachineConfig config, SystemInfo systemInfo, PackageManifest packageManifest)
        {
            if (config?.Firmware != null && config.Firmware.Any())
            {
                // The update check includes the master module and uses ModelProductIDMatch, so the master
                // is version-checked like any other module.
                if (GetFirmwareToUpdate(config, systemInfo, packageManifest, true, MachineRelationship.ModelProductIDMatch, UpdateCheckRequiresNewer).Any())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Loads the newest matching package without its files first, and extracts files only when
        /// that package actually has updates and the caller asked for them.
        /// </summary>
        public static bool NewFirmwarePackageExists(MachineConfig config, SystemInfo systemInfo, FirmwarePackageHandler firmwarePackageHandler, bool extractAllFiles, out PackageManifest packageManifest)
        {
            packageManifest = null;

            // Passing false keeps this first load to the manifest, which is enough for the update
            // check.
            if (TryLoadLatestFirmwarePackage(config, systemInfo.MachineSerialNumber, systemInfo, firmwarePackageHandler, false, out packageManifest))
            {
                bool packageContainsUpdates = FirmwarePackageContainsUpdates(config, systemInfo, packageManifest);

                if (packageContainsUpdates && extractAllFiles)
                {
                    //Reloads the package, this time extracting all of the files.
                    _lastLoadedPackage = null;
                    // The cache was cleared just above. Without that, this call would return the
                    // manifest cached by the first load, which has no files.
                    TryLoadLatestFirmwarePackage(config, systemInfo.MachineSerialNumber, systemInfo, firmwarePackageHandler, true, out packageManifest);
                }

                // The result reflects the first, manifest-only load. The second load only replaces
                // packageManifest, and if it fails packageManifest becomes null while true is
                // still returned.
                return packageContainsUpdates;
            }

            return false;
        }


    }
}

/*
 * Collects the settings for one firmware update from a form and then starts it, either by writing
 * a binary image through the connection manager's firmware API (HID) or by copying the file onto
 * the machine's mass storage as it appears on the PC. Each input setter that affects CanUpdate
 * also raises a notification for it, so the bound view re-reads the guard whenever an input
 * changes. Update first hides this overlay and then chooses a path from UpdateMethod. The HID path
 * adds the module to the shared FirmwareUpdateViewModel list and writes in a background task. The
 * mass storage path unmounts and remounts the device to find its drive, then copies the file
 * there.
 */
using Caliburn.Micro;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.MachineInteraction;
using System.IO;
using System.Threading.Tasks;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.ServiceApp.Common.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    public class FirmwareSelectionViewModel : PropertyChangedBase
    {
        #region Private Variables

        IEventAggregator _eventAggregator;

        ITextTranslator _translator;

        USBConnectionManager _connectionManager;

        /// <summary>
        /// Shared view model; Update adds the HID target module to its Modules collection before
        /// that module's firmware write starts.
        /// </summary>
        FirmwareUpdateViewModel _firmwareUpdateViewModel;

        #endregion

        #region Constructor

        public FirmwareSelectionViewModel(
            IEventAggregator eventAggregator,
            ITextTranslator translator,
            USBConnectionManager connectionManager,
            FirmwareUpdateViewModel firmwareUpdateViewModel
        )
        {
            _eventAggregator = eventAggregator;
            _translator = translator;
            _connectionManager = connectionManager;
            _firmwareUpdateViewModel = firmwareUpdateViewModel;

            // Defaults. The address "0" has no 0x prefix, so ConvertHexStringToInt parses it as
            // decimal zero. ModuleID, TargetNode and FileName start null, so CanUpdate stays false
            // until they are set.
            VerificationMode = FirmwareVerificationMode.CRC;
            UpdateMethod = FirmwareUpdateMethod.HID;

            TargetAddress = "0";
        }

        #endregion

        #region Input Properties

        private byte? _ModuleID;
        public byte? ModuleID
        {
            get { return _ModuleID; }
            set
            {
                // Setters assign and notify only when the value actually changes, so setting the
                // same value again raises no change events.
                if (_ModuleID != value)
                {
                    _ModuleID = value;
                    NotifyOfPropertyChange(() => ModuleID);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        private byte? _TargetNode;
        public byte? TargetNode
        {
            get { return _TargetNode; }
            set
            {
                if (_TargetNode != value)
                {
                    _TargetNode = value;
                    NotifyOfPropertyChange(() => TargetNode);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        private string _TargetAddress;
        public string TargetAddress
        {
            get { return _TargetAddress; }
            set
            {
                if (_TargetAddress != value)
                {
                    _TargetAddress = value;
                    NotifyOfPropertyChange(() => TargetAddress);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        /// <summary>
        /// DestinationName, StorageLocation, Extract and CustomerReplacementType raise no change
        /// notifications, and only the mass storage path reads them. A change made to them from
        /// code will not refresh the view.
        /// </summary>
        private string _DestinationName;
        public string DestinationName
        {
            get { return _DestinationName; }
            set
            {
                if (_DestinationName != value)
                {
                    _DestinationName = value;
                }
            }
        }

        private int? _StorageLocation;
        public int? StorageLocation
        {
            get { return _StorageLocation; }
            set
            {
                if (_StorageLocation != value)
                {
                    _StorageLocation = value;
                }
            }
        }

        private bool _Extract;
        public bool Extract
        {
            get { return _Extract; }
            set
            {
                if (_Extract != value)
                {
                    _Extract = value;
                }
            }
        }

        private CustomerReplacementType _CustomerReplacementType;
        public CustomerReplacementType CustomerReplacementType
        {
            get { return _CustomerReplacementType; }
            set
            {
                if (_CustomerReplacementType != value)
                {
                    _CustomerReplacementType = value;
                }
            }
        }

        private FirmwareVerificationMode _VerificationMode;
        public FirmwareVerificationMode VerificationMode
        {
            get { return _VerificationMode; }
            set
            {
                if (_VerificationMode != value)
                {
                    _VerificationMode = value;
                    NotifyOfPropertyChange(() => VerificationMode);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        private FirmwareUpdateMethod _UpdateMethod;
        public FirmwareUpdateMethod UpdateMethod
        {
            get { return _UpdateMethod; }
            set
            {
                if (_UpdateMethod != value)
                {
                    _UpdateMethod = value;
                    NotifyOfPropertyChange(() => UpdateMethod);
                    NotifyOfPropertyChange(() => EnableMassStorageFields);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        /// <summary>
        /// Has no field of its own. The UpdateMethod setter raises its notification so that bound
        /// fields enable or disable as the method changes.
        /// </summary>
        public bool EnableMassStorageFields
        {
            get
            {
                return (UpdateMethod == FirmwareUpdateMethod.MassStorage);
            }
        }

        private string _FileName;
        public string FileName
        {
            get
            {
                return _FileName;
            }
            set
            {
                if (_FileName != value)
                {
                    _FileName = value;
                    NotifyOfPropertyChange(() => FileName);
                    NotifyOfPropertyChange(() => CanUpdate);
                }
            }
        }

        #endregion

        #region Computed Properties

        /// <summary>
        /// Requires ModuleID, TargetNode, a non-blank address and a file name of a file that exists
        /// on disk. The file check runs on every read, so a deleted file turns this false only when
        /// the binding reads it again. StorageLocation is not checked here.
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                if (ModuleID.HasValue && !String.IsNullOrWhiteSpace(TargetAddress))
                {
                    if (TargetNode.HasValue && !String.IsNullOrWhiteSpace(FileName))
                    {
                        return File.Exists(FileName);
                    }
                }

                return false;
            }
        }

        #endregion

        #region Value Lists

        public IEnumerable<FirmwareUpdateMethod> UpdateMethodValues
        {
            get
            {
                // Enum.GetValues returns an array of the enum type, which can be cast to
                // IEnumerable<T>. It lists every declared member for a selection list.
                return (IEnumerable<FirmwareUpdateMethod>)Enum.GetValues(typeof(FirmwareUpdateMethod));
            }
        }

        public IEnumerable<FirmwareVerificationMode> VerificationModeValues
        {
            get
            {
                return (IEnumerable<FirmwareVerificationMode>)Enum.GetValues(typeof(FirmwareVerificationMode));
            }
        }

        public IEnumerable<CustomerReplacementType> CustomerReplacementTypeValues
        {
            get
            {
                return (IEnumerable<CustomerReplacementType>)Enum.GetValues(typeof(CustomerReplacementType));
            }
        }

        #endregion

        #region Commands

        public void SelectFile()
        {
            OpenFileDialog dlg = new OpenFileDialog();

            dlg.Filter = "Firmware Binaries|*.bin;|All Files|*.*";

            // ShowDialog returns a nullable bool, and only true counts; cancelling the dialog
            // leaves FileName as it was.
            if (dlg.ShowDialog() == true)
            {
                FileName = dlg.FileName;
            }
        }

        public void Cancel()
        {
            // Only hides the overlay; the entered values stay on this instance.
            _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(FirmwareSelectionViewModel)));
        }

        public void Update()
        {
            // The overlay is hidden before any work starts, whichever method is chosen. Later
            // problems reach the user as application faults.
            _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(FirmwareSelectionViewModel)));

            switch (UpdateMethod)
            {
                case FirmwareUpdateMethod.HID:
                    {                        
                        // Adds the module only if no entry already has this ModuleID, so updating
                        // the same module twice adds no duplicate row. Reading ModuleID.Value
                        // relies on the value that CanUpdate requires.
                        if(!_firmwareUpdateViewModel.Modules.Any((m) => m.ModuleID == ModuleID.Value))
                        {
                            _firmwareUpdateViewModel.Modules.Add(new ModuleViewModel()
                            {
                                ModuleID = ModuleID.Value
                            });
                        }

                        // The file is read on the calling thread before the task is queued. An I/O
                        // exception here therefore propagates out of Update itself and does not go
                        // through the fault continuation.
                        var firmware = File.ReadAllBytes(FileName);

                        // The write runs on a background task so the screen stays responsive; the
                        // task is not awaited, and a failure is raised as an application fault. The
                        // lambda reads TargetAddress, TargetNode, ModuleID and VerificationMode
                        // when it runs, not when it is queued.
                        Task.Factory.StartNew(() =>
                        {
                            // The address string is parsed inside the task, so the value in use at
                            // that moment is the one sent. The bootloader callback publishes the
                            // key-cycle warning whatever status it receives.
                            _connectionManager.FirmwareAPI.WriteFirmware(
                                firmware,
                                ConvertHexStringToInt(TargetAddress),
                                (byte)TargetNode,
                                (byte)ModuleID,
                                VerificationMode,
                                FirmwareFileType.BIN,
                                (availableInBootloaderStatus) =>
                                {
                                    _eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                                }
                            );
                        }).ContinueWith((t) =>
                        {
                            // Runs only when the task faults, on the synchronization context
                            // captured when Update ran. GetBaseException reduces the
                            // AggregateException to its innermost exception, whose message is
                            // reported.
                            _eventAggregator.RaiseApplicationFault(t.Exception.GetBaseException().Message);
                        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());

                        break;
                    }
                case FirmwareUpdateMethod.MassStorage:
                    WriteFirmwareToMassStorage();
                    break;
                default:
                    // Any FirmwareUpdateMethod value without a case above ends here.
                    throw new ArgumentException($"Unexpected FirmwareUpdateMethod: {UpdateMethod}");
            }
        }

        /// <summary>
        /// Needs TargetNode, StorageLocation and ModuleID to have values; CanUpdate does not check
        /// StorageLocation, so a null one is raised as an application fault.
        /// </summary>
        private void WriteFirmwareToMassStorage()
        {
            if (!StorageLocation.HasValue)
            {
                _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.NoStorageLocationSelected", "No storage location selected."));
                return;
            }

            // This path runs synchronously inside Update, including the two one-second pauses in
            // MountMassStorage.
            var drives = MountMassStorage(
                (byte)TargetNode,
                (int)StorageLocation
            );

            // Exactly one new drive must be found. With zero or with several drives nothing is
            // written, because the target could not be chosen.
            if(drives.Count == 0)
            {
                _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.NoMassStorageDrivesFoundOnMachine", "No mass storage drives found on machine."));
                return;
            }
            else if (drives.Count > 1)
            {
                _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.MultipleMassStorageDrivesFound", "Multiple mass storage drives found. Please remove all removable mass storage drives."));
                return;
            }

            // DestinationName is joined with the bare file name and leading separators are
            // removed, so the path stays relative to the drive root. For example, "\fw" with
            // "C:\x\app.bin" gives "\fw\app.bin" and then "fw\app.bin". A null DestinationName
            // gives "app.bin".
            var file = new FirmwareFile()
            {
                Name = this.FileName,
                DestinationName = Path.Combine(this.DestinationName ?? String.Empty, Path.GetFileName(this.FileName)).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), 
                Extract = this.Extract,
                CustomerReplacementType = this.CustomerReplacementType,
                StorageLocation = this.StorageLocation
            };

            // The completion callback only logs the status it is given; no result is reported to
            // the user from here.
            _connectionManager.FirmwareAPI.WriteFilesToMassStorage(
                files: new List<FirmwareFile>() { file },
                moduleID: (byte)this.ModuleID,
                targetNodeID: (byte)this.TargetNode,
                destinationRootDirectory: drives.First().RootDirectory.FullName,
                complete: status => DebugMessage.Log(DebugMessageType.Info, "Mass storage write status is: " + status)
            );
        }

        #endregion

        #region Helpers
        /// <summary>
        /// A lowercase "0x" prefix selects hex parsing, and anything else is read as a decimal
        /// integer. Any parse failure gives 0. For example, "0x1F" gives 31, "256" gives 256,
        /// "0xZZ" gives 0 and null gives 0. "0X10" has no matching prefix and fails as decimal, so
        /// it also gives 0.
        /// </summary>
        private int ConvertHexStringToInt(string targetAddress)
        {
            int address = 0;
            int addressTemp = 0;

            if (targetAddress != null && targetAddress.StartsWith("0x"))
            {
                var hexString = targetAddress.Substring(targetAddress.LastIndexOf('x') + 1);
                // HexNumber accepts the full 32 bits, so "0xFFFFFFFF" parses to -1 rather than
                // failing.
                if (Int32.TryParse(hexString, NumberStyles.HexNumber, new CultureInfo("en-US"), out addressTemp))
                {
                    address = addressTemp;
                }
                else
                {
                    address = 0;
                }
            }
            else
            {
                if (Int32.TryParse(targetAddress, NumberStyles.Integer, new CultureInfo("en-US"), out addressTemp))
                {
                    address = addressTemp;
                }
                else
                {
                    address = 0;
                }
            }

            return address;
        }

        /// <summary>
        /// Finds the PC drive that belongs to the machine's storage. After an unmount it records
        /// removable drive names that are present but not ready. After a mount it keeps those names
        /// that have become ready.
        /// </summary>
        private List<DriveInfo> MountMassStorage(byte targetNode, int storageLocation)
        {
            var fsUtil = new FileSystemUtility();

            /* The following operations to unmount and mount should not fail. It actually doesn't matter
               if they do fail. If the unmount fails, then there should be no point in finding drives in the
               subsequent context. If it mount fails, then there shouldn't be any drives found. It might be 
               necessary to make these operations synchronous, but unless they fail we can probably ignore
               the return values. */

            /* First, unmount the file system device so that the PC will not be able to see it. */
            DebugMessage.Log(DebugMessageType.Info, "Unmounting mass storage.");
            _connectionManager.FirmwareAPI.UnmountMassStorage(targetNode, storageLocation);
            // Fixed pauses give the device and the PC time to change state; nothing confirms the
            // change has finished.
            System.Threading.Thread.Sleep(1000);

            // Compute a list of the drive names prior to mounting the device.
            var candidateDriveNames = (from d in fsUtil.FindRemovableDrives() where (d.IsReady == false) select d.Name).ToList();

            /* Next, remount the file system device so that we can take a list of the drives that appear on the
               PC. */
            DebugMessage.Log(DebugMessageType.Info, "Mounting mass storage.");
            _connectionManager.FirmwareAPI.MountMassStorage(targetNode, storageLocation);
            System.Threading.Thread.Sleep(1000);

            DebugMessage.Log(DebugMessageType.Info, "Scanning for drive on PC.");
            /* The result here should be at most one drive, because there will usually only be one file
               system device mounted at a time. */
            var drives = (from d in fsUtil.FindRemovableDrives() where (d.IsReady == true) && candidateDriveNames.Any(cd => cd == d.Name) select d).ToList();
            return drives;
        }

        #endregion
    }
}

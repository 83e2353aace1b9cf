/*
 * Holds the editable settings of one firmware package target: its files, revision limits,
 * addressing, and verification and update options. Each setter raises a change notice only when
 * the value differs, and most also re-raise CanAdd so that a bound add control re-checks itself
 * whenever an input changes. Changing UpdateMethod also refreshes EnableMassStorageFields. CanAdd
 * is the single validity check. It combines the required text fields, a non-empty file list and
 * the revision limits.
 */
using System;
using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager
{
    public class PackageTargetViewModel : PropertyChangedBase
    {
        private BindableCollection<FirmwareFileViewModel> _Files;
        private string _TargetDescription;
        private decimal? _MinimumHardwareRevision;
        private string _MinimumSoftwareRevision;
        private decimal? _MaximumHardwareRevision;
        private byte? _ModuleID;
        private byte? _TargetNode;
        private string _TargetAddress;
        private string _VerificationMode;
        private string _UpdateMethod;
        private string _FileRevision;
        private int _SortOrder;
        private FirmwareFileViewModel _SelectedFile;

        public PackageTargetViewModel()
        {
            // Starts with an empty list so Files is not null, but CanAdd still needs at least one
            // file.
            this.Files = new BindableCollection<FirmwareFileViewModel>();
        }

        public BindableCollection<FirmwareFileViewModel> Files
        {
            get
            {
                return _Files;
            }

            // Only replacing the collection raises a notice here, and only for Files. Adding or
            // removing items inside the collection raises nothing for CanAdd.
            set
            {
                if (_Files != value)
                {
                    _Files = value;
                    NotifyOfPropertyChange(() => Files);
                }
            }
        }

        /// <summary>
        /// Stored in _TargetDescription. Changing it re-raises CanAdd because CanAdd requires a
        /// description.
        /// </summary>
        public string Description
        {
            get { return _TargetDescription; }
            set
            {
                if (_TargetDescription != value)
                {
                    _TargetDescription = value;
                    NotifyOfPropertyChange(() => Description);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public decimal? MinimumHardwareRevision
        {
            get { return _MinimumHardwareRevision; }
            set
            {
                if (_MinimumHardwareRevision != value)
                {
                    _MinimumHardwareRevision = value;
                    NotifyOfPropertyChange(() => MinimumHardwareRevision);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public string MinimumSoftwareRevision
        {
            get { return _MinimumSoftwareRevision; }
            set
            {
                if (_MinimumSoftwareRevision != value)
                {
                    _MinimumSoftwareRevision = value;
                    NotifyOfPropertyChange(() => MinimumSoftwareRevision);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public decimal? MaximumHardwareRevision
        {
            get { return _MaximumHardwareRevision; }
            set
            {
                if (_MaximumHardwareRevision != value)
                {
                    _MaximumHardwareRevision = value;
                    NotifyOfPropertyChange(() => MaximumHardwareRevision);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        /// <summary>
        /// ModuleID and TargetNode are optional and not checked by CanAdd, though changing either
        /// still re-raises it.
        /// </summary>
        public byte? ModuleID
        {
            get { return _ModuleID; }
            set
            {
                if (_ModuleID != value)
                {
                    _ModuleID = value;
                    NotifyOfPropertyChange(() => ModuleID);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public byte? TargetNode
        {
            get { return _TargetNode; }
            set
            {
                if (_TargetNode != value)
                {
                    _TargetNode = value;
                    NotifyOfPropertyChange(() => TargetNode);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public string TargetAddress
        {
            get { return _TargetAddress; }
            set
            {
                if (_TargetAddress != value)
                {
                    _TargetAddress = value;
                    NotifyOfPropertyChange(() => TargetAddress);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public string VerificationMode
        {
            get { return _VerificationMode; }
            set
            {
                if (_VerificationMode != value)
                {
                    _VerificationMode = value;
                    NotifyOfPropertyChange(() => VerificationMode);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public string UpdateMethod
        {
            get { return _UpdateMethod; }
            set
            {
                if (_UpdateMethod != value)
                {
                    _UpdateMethod = value;
                    NotifyOfPropertyChange(() => UpdateMethod);
                    NotifyOfPropertyChange(() => EnableMassStorageFields);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public string FileRevision
        {
            get { return _FileRevision; }
            set
            {
                if (_FileRevision != value)
                {
                    _FileRevision = value;
                    NotifyOfPropertyChange(() => FileRevision);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }


        /// <summary>
        /// SortOrder is not part of CanAdd's check, but it re-raises it like the other fields.
        /// </summary>
        public int SortOrder
        {
            get { return _SortOrder; }
            set
            {
                if (_SortOrder != value)
                {
                    _SortOrder = value;
                    NotifyOfPropertyChange(() => SortOrder);
                    NotifyOfPropertyChange(() => CanAdd);
                }
            }
        }

        public bool CanAdd
        {
            get
            {
                // Description only has to be non-empty, so a description of spaces passes.
                // VerificationMode, UpdateMethod and TargetAddress must each contain
                // non-whitespace text.
                if (!String.IsNullOrEmpty(Description)
                    && !String.IsNullOrWhiteSpace(VerificationMode)
                    && !String.IsNullOrWhiteSpace(UpdateMethod) 
                    && !String.IsNullOrWhiteSpace(TargetAddress)
                    && Files != null && Files.Count > 0)
                {
                    // The minimum and maximum hardware revisions and the minimum software revision
                    // must all be set, and then FileRevision decides. The order of the two limits
                    // is not checked: a minimum of 2.0 with a maximum of 1.0 still passes.
                    if (MinimumHardwareRevision != null)
                    {
                        if (MaximumHardwareRevision != null && !String.IsNullOrEmpty(MinimumSoftwareRevision))
                        {
                            return !String.IsNullOrEmpty(FileRevision);
                        }
                    }
                }

                return false;
            }
        }

        public FirmwareFileViewModel SelectedFile
        {
            get { return _SelectedFile; }
            // The selected file raises only its own notice and plays no part in CanAdd.
            set
            {
                if (_SelectedFile != value)
                {
                    _SelectedFile = value;
                    NotifyOfPropertyChange(() => SelectedFile);
                }
            }
        }

        public bool EnableMassStorageFields
        {
            get
            {
                // True only when UpdateMethod equals the MassStorage member's name exactly, letter
                // case included. A null value gives false.
                return this.UpdateMethod == Gardanix.Galileo.Library.Firmware.FirmwareUpdateMethod.MassStorage.ToString();
            }
        }
    }
}

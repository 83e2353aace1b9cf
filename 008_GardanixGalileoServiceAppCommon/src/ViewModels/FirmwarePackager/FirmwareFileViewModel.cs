/*
 * Describes one file entry of a firmware package target as bindable properties: the source path,
 * its file-name part, a destination name, an optional storage location, an extract flag and a
 * customer replacement type. Each setter raises a change notification only when the value differs.
 * Changing Name also refreshes the derived FileName, which has no backing field of its own.
 */
using AutoMapper;
using Caliburn.Micro;
using System.IO;
using Gardanix.Galileo.Library.Firmware;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager
{
    public class FirmwareFileViewModel : PropertyChangedBase
    {
        public FirmwareFileViewModel()
        {
            // Every new file starts as NotReplaceable, stored as the enum name string to match the
            // string-based combo list in the packager.
            CustomerReplacementType = Library.Firmware.CustomerReplacementType.NotReplaceable.ToString();
        }

        private string _Name;
        public string Name
        {
            get
            {
                return _Name;
            }

            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                    NotifyOfPropertyChange(() => FileName);
                }
            }
        }
        public string FileName
        {
            get
            {
                // Path.GetFileName keeps only the part after the last directory separator, so
                // "C:\fw\boot.bin" gives "boot.bin". If it throws on a path with invalid
                // characters, the catch turns that into an empty string, while a null Name yields
                // null.
                try
                {
                    return Path.GetFileName(Name);
                }
                catch { }

                return "";
            }
        }

        private string _DestinationName;
        public string DestinationName
        {
            get
            {
                return _DestinationName;
            }

            set
            {
                if (_DestinationName != value)
                {
                    _DestinationName = value;
                    NotifyOfPropertyChange(() => DestinationName);
                }
            }
        }

        /// <summary>
        /// Null means no location was chosen; the packager sets 1 when a file is added to a
        /// MassStorage target.
        /// </summary>
        private int? _StorageLocation;
        public int? StorageLocation
        {
            get
            {
                return _StorageLocation;
            }

            set
            {
                if (_StorageLocation != value)
                {
                    _StorageLocation = value;
                    NotifyOfPropertyChange(() => StorageLocation);
                }
            }
        }

        private bool _Extract;
        public bool Extract
        {
            get
            {
                return _Extract;
            }

            set
            {
                if (_Extract != value)
                {
                    _Extract = value;
                    NotifyOfPropertyChange(() => Extract);
                }
            }
        }

        /// <summary>
        /// Holds the replacement type as an enum name string rather than the enum value, so it can
        /// bind to the list of names offered by the packager.
        /// </summary>
        private string _Replace;
        public string CustomerReplacementType
        {
            get
            {
                return _Replace;
            }
            set
            {
                if (_Replace != value)
                {
                    _Replace = value;
                    NotifyOfPropertyChange(() => CustomerReplacementType);
                }
            }
        }
    }
}

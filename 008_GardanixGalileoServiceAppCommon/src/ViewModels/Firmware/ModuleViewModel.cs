/*
 * Holds one row of the firmware module list: text fields for name, date and versions, an image
 * path that also sets the displayed ImageSource, and an upload fraction from which three
 * visibilities are computed. Every setter raises a change notification only when the value
 * differs, and setting UploadPercentComplete also notifies ProgressVisibility,
 * CheckImageVisibility and SelectFileVisibility, because their getters read that fraction rather
 * than storing their own state.
 */
using System.Windows;
using System.Windows.Media;
using Caliburn.Micro;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    public class ModuleViewModel : PropertyChangedBase
    {
        #region Properties

        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        private string _Date;
        public string Date
        {
            get { return _Date; }
            set
            {
                if (_Date != value)
                {
                    _Date = value;
                    NotifyOfPropertyChange(() => Date);
                }
            }
        }

        private string _MachineVersion;
        public string MachineVersion
        {
            get { return _MachineVersion; }
            set
            {
                if (_MachineVersion != value)
                {
                    _MachineVersion = value;
                    NotifyOfPropertyChange(() => MachineVersion);
                }
            }
        }

        private string _PackageVersion;
        public string PackageVersion
        {
            get { return _PackageVersion; }
            set
            {
                if (_PackageVersion != value)
                {
                    _PackageVersion = value;
                    NotifyOfPropertyChange(() => PackageVersion);
                }
            }
        }

	    private Visibility _PackageVersionVisibility;
	    public Visibility PackageVersionVisibility
	    {
		    get { return _PackageVersionVisibility; }
		    set { if (_PackageVersionVisibility != value) { _PackageVersionVisibility = value; NotifyOfPropertyChange(() => PackageVersionVisibility); } }
	    }

        private string _HardwareVersion;
        public string HardwareVersion
        {
            get { return _HardwareVersion; }
            set
            {
                if(_HardwareVersion != value)
                {
                    _HardwareVersion = value;
                    NotifyOfPropertyChange(() => HardwareVersion);
                }
            }
        }

        private string _Image;
        public string Image
        {
            get { return _Image; }
            set
            {
                if (_Image != value)
                {
                    _Image = value;
                    NotifyOfPropertyChange(() => Image);
                    // ImageSource follows Image; setting ImageSource directly afterwards holds
                    // only until Image changes again, and setting Image to its current value does
                    // not reload it.
                    ImageSource = MediaExtensions.GetImageSource(_Image);
                }
            }
        }

        private ImageSource _ImageSource;
        public ImageSource ImageSource
        {
            get { return _ImageSource; }
            set
            {
                if (_ImageSource != value)
                {
                    _ImageSource = value;
                    NotifyOfPropertyChange(() => ImageSource);
                }
            }
        }

        /// <summary>
        /// A fraction from 0 to 1: values above 1 are stored as 1 and negative values are kept. The
        /// check runs before clamping, so setting 1.5 when already at 1 stores 1 again and still
        /// raises all four notifications.
        /// </summary>
        private double _UploadPercentComplete;
        public double UploadPercentComplete
        {
            get { return _UploadPercentComplete; }
            set
            {
                if (_UploadPercentComplete != value)
                {
                    if (value > 1)
                        value = 1;

                    _UploadPercentComplete = value;
                    NotifyOfPropertyChange(() => UploadPercentComplete);
                    NotifyOfPropertyChange(() => ProgressVisibility);
                    NotifyOfPropertyChange(() => CheckImageVisibility);
                    NotifyOfPropertyChange(() => SelectFileVisibility);
                }
            }
        }

        /// <summary>
        /// A byte, so module IDs range from 0 to 255.
        /// </summary>
        private byte _ModuleID;
        public byte ModuleID
        {
            get { return _ModuleID; }
            set { if (_ModuleID != value) { _ModuleID = value; NotifyOfPropertyChange(() => ModuleID); } }
        }

        /// <summary>
        /// Visible only strictly between 0 and 1: 0.5 shows the bar, while 0 and 1 both collapse
        /// it.
        /// </summary>
        public Visibility ProgressVisibility
        {
            get
            {
                if (_UploadPercentComplete > 0 && _UploadPercentComplete < 1)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Visible from 1 up, the same point at which ProgressVisibility collapses, so the bar and
        /// the tick never show together.
        /// </summary>
        public Visibility CheckImageVisibility
        {
            get
            {
                if (_UploadPercentComplete >= 1)
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }
        }

        private Visibility _SelectFileVisibility;
        /// <summary>
        /// While the tick is visible the getter returns Collapsed whatever was set; the stored
        /// value is kept and returns if the fraction later drops below 1.
        /// </summary>
        public Visibility SelectFileVisibility
        {
            get
            {
                if(CheckImageVisibility == Visibility.Visible)
                    return Visibility.Collapsed;

                return _SelectFileVisibility;
            }
            set
            {
                if(_SelectFileVisibility != value)
                {
                    // The setter stores the value even while the tick hides it, and only notifies
                    // when the stored value changes.
                    _SelectFileVisibility = value;
                    NotifyOfPropertyChange(() => SelectFileVisibility);
                }
            }
        }
        #endregion
    }
}

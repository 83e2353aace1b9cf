/*
 * Holds the display state for one configuration option tile: an image loaded from a file path,
 * optional overlay text, the option's name and value, and flags that show or hide each part. Every
 * setter raises a change notification only when the value actually changes. Some setters also
 * drive other properties: ImagePath loads ImageSource and sets ImageSourceIsVisible, OverlayText
 * sets OverlayTextVisibility, and OptionDetailsIsVisible gates what CrossOutIsVisible returns.
 */
using System;
using Caliburn.Micro;
using System.Windows.Media;
using Gardanix.Galileo.WPF;
using System.Windows;
using System.IO;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigOptionViewModel : PropertyChangedBase
    {
        private string _ImagePath;
        public string ImagePath
        {
            get { return _ImagePath; }
            set
            {
                if (this._ImagePath != value)
                {
                    _ImagePath = value;

                    // The file's existence is checked only when the path changes, so a file
                    // created later is not picked up unless a different path is set.
                    if (File.Exists(value))
                    {
                        // Dispatcher.Invoke runs the load on the UI thread and waits for it to
                        // finish, so the image object is created on the thread that renders it
                        // even when the path is set from a worker thread.
                        System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
                        {
                            ImageSource = MediaExtensions.GetImageSource(value);
                            ImageSourceIsVisible = true;
                        }));
                    }
                    else
                    {
                        // A missing file only hides the image; any previously loaded ImageSource
                        // is kept.
                        ImageSourceIsVisible = false;
                    }

                    NotifyOfPropertyChange(() => ImagePath);
                }
            }
        }

        private string _OverlayText;
        public string OverlayText
        {
            get { return _OverlayText; }
            set
            {
                if (this._OverlayText != value)
                {
                    _OverlayText = value;
                    // Hidden rather than Collapsed keeps the overlay's layout space, so null,
                    // empty or whitespace text does not shift the tile.
                    this.OverlayTextVisibility = string.IsNullOrWhiteSpace(value) ? Visibility.Hidden : Visibility.Visible;
                    NotifyOfPropertyChange(() => OverlayText);
                }
            }
        }

        /// <summary>
        /// Starts at Visibility's default value, Visible, until OverlayText first changes.
        /// </summary>
        private Visibility _OverlayTextVisibility;
        public Visibility OverlayTextVisibility
        {
            get { return _OverlayTextVisibility; }
            set
            {
                if (this._OverlayTextVisibility != value)
                {
                    _OverlayTextVisibility = value;
                    NotifyOfPropertyChange(() => OverlayTextVisibility);
                }
            }
        }

        private ImageSource _ImageSource;
        public ImageSource ImageSource
        {
            get { return _ImageSource; }
            set
            {
                if (this._ImageSource != value)
                {
                    _ImageSource = value;
                    NotifyOfPropertyChange(() => ImageSource);
                }
            }
        }

        private bool _ImageSourceIsVisible;
        public bool ImageSourceIsVisible
        {
            get { return _ImageSourceIsVisible; }
            set
            {
                if (this._ImageSourceIsVisible != value)
                {
                    _ImageSourceIsVisible = value;
                    NotifyOfPropertyChange(() => ImageSourceIsVisible);
                }
            }
        }

        private string _OptionName;
        public string OptionName
        {
            get { return _OptionName; }
            set
            {
                if (this._OptionName != value)
                {
                    _OptionName = value;
                    NotifyOfPropertyChange(() => OptionName);
                }
            }
        }

        private string _OptionValue;
        public string OptionValue
        {
            get { return _OptionValue; }
            set
            {
                if (this._OptionValue != value)
                {
                    _OptionValue = value;
                    NotifyOfPropertyChange(() => OptionValue);
                }
            }
        }

        private bool _OptionDetailsIsVisible;
        public bool OptionDetailsIsVisible
        {
            get { return _OptionDetailsIsVisible; }
            set
            {
                if (this._OptionDetailsIsVisible != value)
                {
                    _OptionDetailsIsVisible = value;
                    NotifyOfPropertyChange(() => OptionDetailsIsVisible);
                    // CrossOutIsVisible's getter reads this flag, so its binding must be told to
                    // re-read it as well.
                    NotifyOfPropertyChange(() => CrossOutIsVisible);
                }
            }
        }

        private bool _CrossOutIsVisible;
        public bool CrossOutIsVisible
        {
            // Cross-out shows only when both its own flag and the details flag are true; with
            // details hidden it reads false, and the stored value shows again once details are
            // turned back on.
            get { return _CrossOutIsVisible && this.OptionDetailsIsVisible; }
            set
            {
                if (this._CrossOutIsVisible != value)
                {
                    _CrossOutIsVisible = value;
                    NotifyOfPropertyChange(() => CrossOutIsVisible);
                }
            }
        }

        private bool _ValueIsVisible;
        public bool ValueIsVisible
        {
            get { return _ValueIsVisible; }
            set
            {
                if (this._ValueIsVisible != value)
                {
                    _ValueIsVisible = value;
                    NotifyOfPropertyChange(() => ValueIsVisible);
                }
            }
        }
    }
}

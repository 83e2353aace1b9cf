/*
 * Drives a splash screen that picks and saves a UI language, shows one of several exclusive panels
 * (connecting, connect machine, version check) and can run an update check. The constructor
 * chooses the panel, binds the locales, then starts CheckForUpdates if asked. The check's result
 * sets the no-internet and updates-available flags, whose setters also raise change for the
 * derived CheckingForUpdatesContentIsVisible and CanContinue. Continue publishes a
 * HideOverlayEvent to dismiss the splash. Each locale change is written back to the resources
 * manager, saved and applied to TextTranslator.
 */
using AutoMapper;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.VersionCheck;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class SplashViewModel : Screen
    {
        private IApplicationResourcesManager _resources;
        private IEventAggregator _eventAggregator;
        private IApplicationOptionsProvider _optionsProvider;

        #region Constructor

        /// <summary>
        /// The flags pick the panel: connecting=true shows the connecting panel; connecting=false
        /// with versionCheck=false shows the connect-machine panel; versionCheck=true with
        /// connecting=false leaves both off, so CheckVersionContentIsVisible is true because its
        /// field starts true.
        /// </summary>
        public SplashViewModel(
            IApplicationResourcesManager resources,
            USBConnectionManager connectionManager,
            IEventAggregator eventAggregator,
            IApplicationOptionsProvider optionsProvider,
            Boolean connecting,
            Boolean versionCheck = false
        )
        {
            _resources = resources;
            _eventAggregator = eventAggregator;
            _optionsProvider = optionsProvider;

            // Set through the properties so their setters also raise change for
            // CheckVersionContentIsVisible.
            ConnectingContentIsVisible = connecting;
            ConnectMachineContentIsVisible = !connecting && !versionCheck;
            ApplicationName = optionsProvider.ApplicationName;

            BindResources();

            if (versionCheck)
            {
                 // CheckForUpdates is async void and not awaited, so the constructor returns once
                 // the check reaches its first await, and the rest runs later.
                 CheckForUpdates();
            }
        }

        /// <summary>
        /// Chooses the selected locale by falling back in order: stored locale, then the current UI
        /// culture's exact name, its parent's name, then its two-letter language. For a UI culture
        /// "de-AT" with only "de" offered, the first match is made by Parent.Name "de". If nothing
        /// matches, SelectedLocale stays null.
        /// </summary>
        private void BindResources()
        {
            // A null locale list from the resources manager is replaced by a list holding only
            // "en".
            List<CultureInfo> locales = _resources.Locales ?? new List<CultureInfo>() { new CultureInfo("en") };

            this.Locales = new BindableCollection<CultureInfo>(locales);

            // A stored locale whose LCID is 127 is skipped and handled as if none were stored.
            if (_resources.SelectedLocale != null && _resources.SelectedLocale.LCID != 127)
            {
                // Matches by Name so the selection is the instance held in Locales, not the stored
                // object itself.
                this.SelectedLocale = this.Locales.FirstOrDefault(l => l.Name == _resources.SelectedLocale.Name);
            }

            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = this.Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.Name);
            }

            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = this.Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.Parent.Name);
            }

            if (this.SelectedLocale == null)
            {
                this.SelectedLocale = this.Locales.FirstOrDefault(l => l.Name == Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
            }

            // Needed because the SelectedLocale setter only calls SetCulture when the value
            // changes; if no match was found the setter never ran.
            TextTranslator.SetCulture(this.SelectedLocale);
        }

        #endregion

        public void Continue()
        {
            // Writes the field directly, so no change is raised for CheckVersionContentIsVisible
            // here; the splash is hidden through the event below instead.
            _CheckVersionContentIsVisible = false;

            // The event carries SplashViewModel's type so its handler can tell which overlay to
            // hide.
            _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(SplashViewModel)));
        }

        public async void CheckForUpdates()
        {
            // Clearing both flags makes CheckingForUpdatesContentIsVisible true and CanContinue
            // false while the check runs.
            UpdatesAvailableContentIsVisible = false;
            NoInternetContentIsVisible = false;

            VersionVerification verifiction = new VersionVerification(_resources.DefaultResourcesPath, _optionsProvider.DisplayName);

            VersionLatest results = await verifiction.GetVersionLatest();

            // A null result carries nothing to report, so the app proceeds as if up to date.
            if (results == null)
            {
                Continue();
            }
            else if (results.ConnectedToInternet == false)
            {
                // SHOW INTERNET CONNECTION REQUIRED MESSAGE
                NoInternetContentIsVisible = true;
            }
            else
            {
                // Example: IsApplicationLatest=true and IsResourceLatest=false show only the
                // resources notice, UpdatesAvailableContentIsVisible becomes true, and the splash
                // stays up.
                SoftwareUpdateAvailableIsVisible = !results.IsApplicationLatest;
                ResourcesUpdateAvailableIsVisible = !results.IsResourceLatest;

                // Its setter raises change for CheckingForUpdatesContentIsVisible and CanContinue,
                // which enables Continue.
                UpdatesAvailableContentIsVisible = (SoftwareUpdateAvailableIsVisible || ResourcesUpdateAvailableIsVisible);

                // NO NEW UPDATES LAUCH APP
                if (!UpdatesAvailableContentIsVisible)
                {
                    Continue();
                }
            }
        }

        public void InstallUpdates()
        {
            // Launches a fixed executable path; Process.Start throws if that file is missing.
            Process.Start(@"C:\Windows\CCM\ClientUX\SCClient.exe");
        }

        public void OpenDocumentation()
        {
            // The "Updates Help" key matches the one OpenDocumentationIsVisible checks, so the
            // button only shows when this call has a document to open.
            this._resources.OpenDocument(ApplicationName, "Updates Help");
        }

        #region Bindings

        #region OverlayIsVisible

        private Boolean _OverlayIsVisible;
        public Boolean OverlayIsVisible
        {
            get { return this._OverlayIsVisible; }
            set
            {
                if (this._OverlayIsVisible != value)
                {
                    this._OverlayIsVisible = value;
                    NotifyOfPropertyChange(() => OverlayIsVisible);
                }
            }
        }

        #endregion

        #region Locales

        private BindableCollection<CultureInfo> _Locales;
        public BindableCollection<CultureInfo> Locales
        {
            get { return this._Locales; }
            set
            {
                if (this._Locales != value)
                {
                    this._Locales = value;
                    NotifyOfPropertyChange(() => Locales);
                }
            }
        }

        private CultureInfo _SelectedLocale;
        public CultureInfo SelectedLocale
        {
            get { return _SelectedLocale; }
            set
            {
                if (this._SelectedLocale != value)
                {
                    this._SelectedLocale = value;
                    NotifyOfPropertyChange(() => SelectedLocale);

                    // Every change is persisted at once, including the fallback choice made in
                    // BindResources.
                    this._resources.SelectedLocale = value;
                    this._resources.Save();

                    TextTranslator.SetCulture(this.SelectedLocale);
                }
            }
        }

        #endregion

        #region ConnectMachineContentIsVisible

        private Boolean _ConnectMachineContentIsVisible;
        public Boolean ConnectMachineContentIsVisible
        {
            get { return _ConnectMachineContentIsVisible; }
            set
            {
                if (_ConnectMachineContentIsVisible != value)
                {
                    _ConnectMachineContentIsVisible = value;
                    NotifyOfPropertyChange(() => ConnectMachineContentIsVisible);
                    NotifyOfPropertyChange(() => CheckVersionContentIsVisible);
                }
            }

        }

        #endregion

        #region ConnectingContentIsVisible

        private Boolean _ConnectingContentIsVisible;
        public Boolean ConnectingContentIsVisible
        {
            get { return _ConnectingContentIsVisible; }
            set
            {
                if (_ConnectingContentIsVisible != value)
                {
                    _ConnectingContentIsVisible = value;
                    NotifyOfPropertyChange(() => ConnectingContentIsVisible);
                    NotifyOfPropertyChange(() => CheckVersionContentIsVisible);
                }
            }
        }

        #endregion

        #region CheckVersionContentIsVisible

        private Boolean _CheckVersionContentIsVisible = true;
        public Boolean CheckVersionContentIsVisible
        {
            // True only when the version-check panel has not been dismissed by Continue and
            // neither the connecting nor the connect-machine panel is shown.
            get { return (_CheckVersionContentIsVisible && !_ConnectingContentIsVisible && !_ConnectMachineContentIsVisible); }
        }

        #endregion

        #region CheckingForUpdatesContentIsVisible

        public Boolean CheckingForUpdatesContentIsVisible
        {
            get
            {
                // True before a result arrives and during the await, since both result flags were
                // cleared; either result panel hides it.
                return (!NoInternetContentIsVisible && !UpdatesAvailableContentIsVisible);
            }
        }

        #endregion

        #region NoInternetContentIsVisible

        private Boolean _NoInternetContentIsVisible;
        public Boolean NoInternetContentIsVisible
        {
            get { return _NoInternetContentIsVisible; }
            set
            {
                if (_NoInternetContentIsVisible != value)
                {
                    _NoInternetContentIsVisible = value;
                    NotifyOfPropertyChange(() => NoInternetContentIsVisible);
                    NotifyOfPropertyChange(() => CheckingForUpdatesContentIsVisible);
                    // CanContinue derives from CheckingForUpdatesContentIsVisible, so it must be
                    // re-raised whenever this flag changes.
                    NotifyOfPropertyChange(() => CanContinue);
                }
            }
        }

        #endregion

        #region UpdatesAvailableContentIsVisible

        private Boolean _UpdatesAvailableContentIsVisible;
        public Boolean UpdatesAvailableContentIsVisible
        {
            get { return _UpdatesAvailableContentIsVisible; }
            set
            {
                if (_UpdatesAvailableContentIsVisible != value)
                {
                    _UpdatesAvailableContentIsVisible = value;
                    NotifyOfPropertyChange(() => UpdatesAvailableContentIsVisible);
                    NotifyOfPropertyChange(() => CheckingForUpdatesContentIsVisible);
                    NotifyOfPropertyChange(() => CanContinue);
                }
            }
        }

        #endregion

        #region SoftwareUpdateAvailableIsVisible

        private Boolean _SoftwareUpdateAvailableIsVisible;
        public Boolean SoftwareUpdateAvailableIsVisible
        {
            get { return _SoftwareUpdateAvailableIsVisible; }
            set
            {
                if (_SoftwareUpdateAvailableIsVisible != value)
                {
                    _SoftwareUpdateAvailableIsVisible = value;
                    NotifyOfPropertyChange(() => SoftwareUpdateAvailableIsVisible);
                }
            }
        }

        #endregion

        #region ResourcesUpdateAvailableIsVisible

        private Boolean _ResourcesUpdateAvailableIsVisible;
        public Boolean ResourcesUpdateAvailableIsVisible
        {
            get { return _ResourcesUpdateAvailableIsVisible; }
            set
            {
                if (_ResourcesUpdateAvailableIsVisible != value)
                {
                    _ResourcesUpdateAvailableIsVisible = value;
                    NotifyOfPropertyChange(() => ResourcesUpdateAvailableIsVisible);
                }
            }
        }

        #endregion

        #region ContinueIsVisible

        /// <summary>
        /// Mirrors CheckVersionContentIsVisible; change notices are raised only under that
        /// property's name.
        /// </summary>
        public Boolean ContinueIsVisible
        {
            get { return CheckVersionContentIsVisible; }
        }

        #endregion

        #region CanContinue
        /// <summary>
        /// By Caliburn.Micro convention a Can-prefixed property guards the Continue action. It
        /// turns true once either the no-internet or updates-available panel is shown, letting the
        /// user go on past that message.
        /// </summary>
        public Boolean CanContinue
        {
            get { return !CheckingForUpdatesContentIsVisible; }
        }
        #endregion

        #region ApplicationName
        private String _ApplicationName;
        public String ApplicationName
        {
            get { return this._ApplicationName; }
            set
            {
                if (this._ApplicationName != value)
                {
                    this._ApplicationName = value;
                    NotifyOfPropertyChange(() => ApplicationName);
                }
            }
        }
        #endregion
        #region OpenDocumentationIsVisible
        public Boolean OpenDocumentationIsVisible
        {
            // Queried from the resources manager on every read, not cached.
            get { return this._resources.HasDocument(ApplicationName, "Updates Help"); }
        }
        #endregion
        #endregion
    }
}

/*
 * Runs the machine configuration screen. It shows one of three panes (standard attributes,
 * advanced parameters, unrestricted parameters), reads parameter values from the connected machine
 * on a background task, and writes them back on request. RefreshSettings is the central step: the
 * constructor calls it once outside design mode, and the attributes and advanced pane setters call
 * it on each switch. While a read or write runs, a set of overlay flags hides the configuration
 * and shows a waiting image with reading or writing text, and the pane's completion callback
 * restores the view. Unlock checks a password so the advanced pane can be edited, and a designer
 * subclass fills the panes with sample data.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Azure;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigurationViewModel : MainAreaContentViewModel
    {
        #region Member Variables

        private IApplicationResourcesManager _resources;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private IApplicationOptionsProvider _applicationOptions;

        /// <summary>
        /// Set by Unlock from the result of the password check, and copied into
        /// AdvancedView.Unlocked at the same time.
        /// </summary>
        private bool _Unlocked = false;

        /// <summary>
        /// The waiting, reading, writing and configuration flags below form one overlay state,
        /// which ShowReadingUI, ShowWritingUI and ShowConfigurationUI set together.
        /// </summary>
        private bool _WaitingImageIsVisible = false;
        private bool _ReadingTextIsVisible = false;
        private bool _WritingTextIsVisible = false;
        private bool _ConfigurationIsVisible = false;
        private ConfigurationHeaderViewModel _HeaderView = null;
        private ConfigurationSidebarViewModel _SidebarView = null;
        private AttributesViewModel _AttributesView = null;
        /// <summary>
        /// The three pane setters write all three of these flags together, so setting one of them
        /// to true sets the other two to false.
        /// </summary>
        private bool _AttributesViewIsVisible = false;
        private AdvancedConfigurationViewModel _AdvancedView = null;
        private bool _AdvancedViewIsVisible = false;
        private UnrestrictedParameterViewModel _UnrestrictedView = null;
        private bool _UnrestrictedViewIsVisible = false;
        #endregion Member Variables

        #region Constructors

        public ConfigurationViewModel(IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator, IApplicationOptionsProvider applicationOptions, ITextTranslator translator, IDialogService dialogService)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _dialogService = dialogService;
            _applicationOptions = applicationOptions;

            this.ConfigurationIsVisible = true;

            // MachineConfig is read with the null-conditional operator so the designer subclass,
            // which passes null for every service, can still build this pane; the configuration is
            // taken once, at construction.
            this.AttributesView = new AttributesViewModel(_connectionManager?.MachineConfig, resources, connectionManager, eventAggregator, translator, true, _applicationOptions, _dialogService);
            // A single-parameter write from the attributes pane uses the same overlay as a full
            // write, so CanNavigateHome is false from WritingSingleParameterStarted until
            // WritingSingleParameterCompleted.
            this.AttributesView.WritingSingleParameterStarted += (s, e) => ShowWritingUI();
            this.AttributesView.WritingSingleParameterCompleted += (s, e) => ShowConfigurationUI();
            this.AdvancedView = new AdvancedConfigurationViewModel(resources, connectionManager, eventAggregator, translator, dialogService);
            this.UnrestrictedView = new UnrestrictedParameterViewModel(connectionManager);
            // Set on the field rather than the property, because the property setter would call
            // RefreshSettings, which dereferences _HeaderView before it exists.
            _AttributesViewIsVisible = true;

            // In design mode the header, sidebar, event subscription and first read are all
            // skipped, so _HeaderView stays null and RefreshSettings cannot be called.
            if (!PlatformProvider.Current.InDesignMode)
            {
                this.SetHeaderView(new ConfigurationHeaderViewModel(this, resources, connectionManager, eventAggregator, applicationOptions, translator, dialogService));
                this.SetSidebarView(new ConfigurationSidebarViewModel(this, applicationOptions, connectionManager));

                _eventAggregator.Subscribe(this);

                RefreshSettings();
            }
        }

        #endregion Constructors

        #region Properties

        public override bool ReturnToMainMenuOnDisconnect => true;

        #endregion Properties

        #region Listeners

        /// <summary>
        /// Reloads the visible pane from the machine. When connected with a configuration, it shows
        /// the reading overlay and starts the read on a background task; the pane's completion
        /// callback then restores the configuration view and decides whether the header refresh and
        /// write-all buttons show. Otherwise it empties the advanced list, switches to the
        /// unrestricted pane and hides those buttons.
        /// </summary>
        public void RefreshSettings()
        {
            // Hidden up front so it stays hidden on the disconnected path; the connected path then
            // shows it only on the advanced pane.
            _HeaderView.ClearModelIsVisible = false;

            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                _HeaderView.ClearModelIsVisible = this.AdvancedViewIsVisible;

                _HeaderView.SetCanClearModel(_connectionManager.MachineConfig);

                // The overlay is set before the task starts, so WaitingImageIsVisible is already
                // true while the read runs.
                ShowReadingUI();

                // The pane is chosen inside the task, from the value AdvancedViewIsVisible has
                // when the task runs.
                Task.Factory.StartNew(() =>
                {
                    // Show advanced parameters
                    if (AdvancedViewIsVisible)
                    {
                        AdvancedView.RefreshSettings(_applicationOptions.AdvancedParameterAccess, () =>
                        {
                            // Execute on UI Thread
                            ShowConfigurationUI();
                            // ShowConfigurationUI has just cleared WaitingImageIsVisible, so the
                            // result rests on the parameters: if no advanced parameter has
                            // CanEdit, for example because all are locked, both header buttons
                            // stay hidden.
                            _HeaderView.RefreshSettingsIsVisible = _HeaderView.WriteAllParametersIsVisible = (!WaitingImageIsVisible && (AdvancedView.Parameters.Any(p => p.CanEdit)));
                        });
                    }
                    else
                    {
                        // Show standard parameters
                        AttributesView.RefreshAttributes(true);
                        AttributesView.ReadAllParameters(() =>
                        {
                            // Execute on UI Thread
                            ShowConfigurationUI();
                            // Unlike the advanced pane, any parameter at all is enough here,
                            // editable or not; an empty attribute list hides both buttons.
                            _HeaderView.RefreshSettingsIsVisible = _HeaderView.WriteAllParametersIsVisible = (!WaitingImageIsVisible && (AttributesView.Parameters.Any()));
                        });
                    }
                });
            }
            else
            {
                // UnrestrictedViewIsVisible does not call RefreshSettings, so switching panes here
                // does not recurse.
                AdvancedView.Parameters = new BindableCollection<ParameterViewModel>();
                this.UnrestrictedViewIsVisible = true;

                _HeaderView.WriteAllParametersIsVisible = false;
                _HeaderView.RefreshSettingsIsVisible = false;
            }
        }

        /// <summary>
        /// Writes every parameter of the advanced pane when that pane is visible, and of the
        /// attributes pane otherwise, including while the unrestricted pane shows. Nothing is
        /// written if the pane's own check fails.
        /// </summary>
        public void WriteAllParameters()
        {
            if (AdvancedViewIsVisible)
            {
                if (AdvancedView.Validate())
                {
                    ShowWritingUI();
                    AdvancedView.WriteAllParameters(ShowConfigurationUI);
                    // HasChanges and the key cycle warning are set right after WriteAllParameters
                    // is called, not in its completion callback as on the attributes path.
                    AdvancedView.HasChanges = true;
                    _eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                }
            }
            else
            {
                if (AttributesView.CanContinue)
                {
                    ShowWritingUI();
                    // The callback runs the same steps whatever success value it receives: restore
                    // the view, mark changes and publish the key cycle warning.
                    AttributesView.WriteAllParameters(success => { ShowConfigurationUI(); AttributesView.HasChanges = true; _eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent()); });
                }
            }
        }

        /// <summary>
        /// Prompts for the configuration password at most three times; a null result from the
        /// prompt ends the loop without another check.
        /// </summary>
        public void Unlock()
        {
            string password;

            // Try to unlock multiple times
            for (int i = 0; i < 3; i++)
            {
                // Each wrong password writes false to both Unlocked and AdvancedView.Unlocked, so
                // after three wrong entries both are false.
                password = _dialogService.ShowPasswordPrompt("Password");

                // Cancel unlock
                if (password == null)
                    break;

                // Check for password
                Unlocked = this.AdvancedView.Unlocked = _resources.CheckConfigPassword(_connectionManager.MachineConfig, password);

                // Return if unlocked
                if (Unlocked)
                    break;
            }
        }

        #endregion Listeners

        #region Methods

        /// <summary>
        /// Shows the busy overlay with writing text; CanNavigateHome turns false through
        /// WritingTextIsVisible.
        /// </summary>
        private void ShowWritingUI()
        {
            this.ConfigurationIsVisible = false;
            this.WaitingImageIsVisible = true;
            this.WritingTextIsVisible = true;
            // Must stay after the WaitingImageIsVisible line: that setter copies its new value
            // into ReadingTextIsVisible, which would otherwise leave reading text showing during a
            // write.
            this.ReadingTextIsVisible = false;
        }

        /// <summary>
        /// Clearing WaitingImageIsVisible already clears ReadingTextIsVisible through its setter;
        /// at the end only ConfigurationIsVisible is true.
        /// </summary>
        private void ShowConfigurationUI()
        {
            this.ConfigurationIsVisible = true;
            this.WaitingImageIsVisible = false;
            this.WritingTextIsVisible = false;
            this.ReadingTextIsVisible = false;
        }

        /// <summary>
        /// Setting WaitingImageIsVisible to true also sets ReadingTextIsVisible to true, so the
        /// last line changes nothing.
        /// </summary>
        private void ShowReadingUI()
        {
            this.ConfigurationIsVisible = false;
            this.WaitingImageIsVisible = true;
            this.WritingTextIsVisible = false;
            this.ReadingTextIsVisible = true;
        }

        /// <summary>
        /// True only while locked, on the advanced pane, and when that pane reports
        /// RequiresPassword. No change notice for CanUnlock is raised in this class.
        /// </summary>
        public bool CanUnlock
        {
            get
            {
                // Unlocked
                if (this.Unlocked)
                    return false;

                // Password not required
                if (!this.AdvancedViewIsVisible || !this.AdvancedView.RequiresPassword)
                    return false;

                return true;
            }
        }

        public bool Unlocked
        {
            get { return _Unlocked; }
            set
            {
                if (_Unlocked != value)
                {
                    _Unlocked = value;
                    NotifyOfPropertyChange(() => Unlocked);
                }
            }
        }

        /// <summary>
        /// Gates the header refresh and write-all guards, and drives ReadingTextIsVisible to the
        /// same value on each change.
        /// </summary>
        public bool WaitingImageIsVisible
        {
            get { return _WaitingImageIsVisible; }
            set
            {
                if (_WaitingImageIsVisible != value)
                {
                    _WaitingImageIsVisible = value;
                    NotifyOfPropertyChange(() => WaitingImageIsVisible);
                    // Caliburn takes the member name from these expressions, so the notices are
                    // raised on this view model under the names CanRefreshSettings and
                    // CanWriteAllParameters.
                    NotifyOfPropertyChange(() => _HeaderView.CanRefreshSettings);
                    NotifyOfPropertyChange(() => _HeaderView.CanWriteAllParameters);

                    // Also disable reading image
                    ReadingTextIsVisible = value;
                }
            }
        }

        public bool ReadingTextIsVisible
        {
            get { return _ReadingTextIsVisible; }
            set
            {
                if (_ReadingTextIsVisible != value)
                {
                    _ReadingTextIsVisible = value;
                    NotifyOfPropertyChange(() => ReadingTextIsVisible);
                }
            }
        }

        public bool WritingTextIsVisible
        {
            get { return _WritingTextIsVisible; }
            set
            {
                if (_WritingTextIsVisible != value)
                {
                    _WritingTextIsVisible = value;
                    NotifyOfPropertyChange(() => WritingTextIsVisible);
                    // CanNavigateHome is computed from this flag, so its notice must follow each
                    // change.
                    NotifyOfPropertyChange(() => CanNavigateHome);
                }
            }
        }

        public bool ConfigurationIsVisible
        {
            get { return _ConfigurationIsVisible; }
            set
            {
                if (_ConfigurationIsVisible != value)
                {
                    _ConfigurationIsVisible = value;
                    NotifyOfPropertyChange(() => ConfigurationIsVisible);
                }
            }
        }

        #endregion Methods

        #region Configuration Header Properties

        /// <summary>
        /// Set only through the private setter, which the constructor calls once outside design
        /// mode.
        /// </summary>
        public override object HeaderView { get { return _HeaderView; } }
        private void SetHeaderView(ConfigurationHeaderViewModel value)
        {
            if (_HeaderView != value)
            {
                _HeaderView = value;
                NotifyOfPropertyChange(() => HeaderView);
            }
        }

        #endregion Configuration Header Properties

        #region Configuration Sidebar Properties

        public override object SidebarView { get { return _SidebarView; } }
        private void SetSidebarView(ConfigurationSidebarViewModel value)
        {
            if (_SidebarView != value)
            {
                _SidebarView = value;
                NotifyOfPropertyChange(() => SidebarView);
            }
        }

        #endregion Configuration Sidebar Properties

        #region Attributes Properties

        public AttributesViewModel AttributesView
        {
            get { return _AttributesView; }
            set
            {
                if (_AttributesView != value)
                {
                    _AttributesView = value;
                    NotifyOfPropertyChange(() => AttributesView);
                }
            }
        }

        /// <summary>
        /// Switching panes: true hides the other two panes and reloads. Setting it to false makes
        /// both the advanced and unrestricted flags true at once; for example, true/false/false
        /// becomes false/true/true, and RefreshSettings then loads the advanced pane.
        /// </summary>
        public bool AttributesViewIsVisible
        {
            get { return _AttributesViewIsVisible; }
            set
            {
                if (_AttributesViewIsVisible != value)
                {
                    _AttributesViewIsVisible = value;
                    // Sibling fields are written directly so that their setters, and a second
                    // RefreshSettings, do not run; all three notices are raised below.
                    _AdvancedViewIsVisible = !value;
                    _UnrestrictedViewIsVisible = !value;

                    NotifyOfPropertyChange(() => AdvancedViewIsVisible);
                    NotifyOfPropertyChange(() => AttributesViewIsVisible);
                    NotifyOfPropertyChange(() => UnrestrictedViewIsVisible);

                    RefreshSettings();
                }
            }
        }

        #endregion Attributes Properties

        #region Advanced Parameters Properties

        public AdvancedConfigurationViewModel AdvancedView
        {
            get { return _AdvancedView; }
            set
            {
                if (_AdvancedView != value)
                {
                    _AdvancedView = value;
                    NotifyOfPropertyChange(() => AdvancedView);
                }
            }
        }

        public bool AdvancedViewIsVisible
        {
            get { return _AdvancedViewIsVisible; }
            set
            {
                if (_AdvancedViewIsVisible != value)
                {
                    _AttributesViewIsVisible = !value;
                    _AdvancedViewIsVisible = value;
                    _UnrestrictedViewIsVisible = !value;

                    NotifyOfPropertyChange(() => AdvancedViewIsVisible);
                    NotifyOfPropertyChange(() => AttributesViewIsVisible);
                    NotifyOfPropertyChange(() => UnrestrictedViewIsVisible);

                    // Reloads for the new pane; on the advanced pane the header clear-model
                    // control can show, and only editable parameters enable the write-all button.
                    RefreshSettings();
                }
            }
        }

        #endregion Advanced Parameters Properties

        #region Unrestricted Parameters Properties

        public UnrestrictedParameterViewModel UnrestrictedView
        {
            get { return _UnrestrictedView; }
            set
            {
                if (_UnrestrictedView != value)
                {
                    _UnrestrictedView = value;
                    NotifyOfPropertyChange(() => UnrestrictedView);
                }
            }
        }

        /// <summary>
        /// Unlike the other two pane setters, this one does not reload, which lets RefreshSettings
        /// call it on the disconnected path.
        /// </summary>
        public bool UnrestrictedViewIsVisible
        {
            get { return _UnrestrictedViewIsVisible; }
            set
            {
                if (_UnrestrictedViewIsVisible != value)
                {
                    _AttributesViewIsVisible = !value;
                    _AdvancedViewIsVisible = !value;
                    _UnrestrictedViewIsVisible = value;

                    NotifyOfPropertyChange(() => AdvancedViewIsVisible);
                    NotifyOfPropertyChange(() => AttributesViewIsVisible);
                    NotifyOfPropertyChange(() => UnrestrictedViewIsVisible);
                }
            }
        }

        #endregion Unrestricted Parameters Properties

        /// <summary>
        /// Navigation home is blocked only while the writing text shows, so a read in progress does
        /// not block it.
        /// </summary>
        public override bool CanNavigateHome { get { return !WritingTextIsVisible; } }
    }

    /// <summary>
    /// Design-time data: passes null for every service and replaces the panes with sample contents.
    /// </summary>
    public class ConfigurationDesignerViewModel : ConfigurationViewModel
    {
        public ConfigurationDesignerViewModel()
            : base(null, null, null, null, null, null)
        {
            // Sample advanced parameters, all with edit permission; the last one is Boolean with
            // an empty value list, so it takes the checkbox editor.
            this.AdvancedView = new AdvancedConfigurationViewModel(null, null, null, null, null)
            {
                Parameters = new BindableCollection<ParameterViewModel>(new List<ParameterViewModel>()
                {
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Cleaning Width", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "610", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Battery", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "W105C20", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Drive Type", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "W105C20", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Cleaning Technology", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "W105C20", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Charger Location", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "W105C20", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Down Pressure", Values = new BindableCollection<ParameterValue>(new List<ParameterValue>(){new ParameterValue(){Name = "W105C20", Values = new List<ParameterValue>()}})},
                    new ParameterViewModel(new Parameter(), true){DisplayName = "Reverse Burnish", DataType = "Boolean", Values = new BindableCollection<ParameterValue>()},
                })
            };

            this.AttributesView = new AttributesViewModel(null, null, null, null, null, true, null, null)
            {
                Parameters = new BindableCollection<MultiSAPAttributeViewModel>(new List<MultiSAPAttributeViewModel>())
            };
            this.WaitingImageIsVisible = false;
            this.ReadingTextIsVisible = false;
        }
    }
}

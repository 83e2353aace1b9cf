using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard
{
    /// <summary>
    /// Sets up a new or blank board: choose the model and serial number, pick the board's
    /// attributes, then write that configuration to the machine and restart it, so that the
    /// connection manager loads the written configuration when it reconnects. A board with the
    /// cloud option is then registered in the provisioning step. Finishing publishes the
    /// CompleteViewModel, which the Director turns into the main menu.
    /// </summary>
    public class NewBoardWizardViewModel : MainAreaContentViewModel, IHandle<CanContinueEvent>, IHandle<CanGoBackEvent>
    {
        IApplicationResourcesManager _resources;
        USBConnectionManager _connectionManager;
        IEventAggregator _eventAggregator;
        IDialogService _dialogService;
        IApplicationOptionsProvider _optionsProvider;
        ITextTranslator _translator;
        IReportRepository _reportRepository;
        IWindowManager _windowManager;
        ChooseModelViewModel _chooseModel;

        public NewBoardWizardViewModel(IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator,
            FirmwarePackageHandler firmwarePackageHandler, IDialogService dialogService, IApplicationOptionsProvider optionsProvider, ITextTranslator translator,
            IReportRepository reportRepository, IWindowManager windowManager)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _optionsProvider = optionsProvider;
            _translator = translator;
            _reportRepository = reportRepository;
            _windowManager = windowManager;
            _eventAggregator.Subscribe(this);

            // A known board offers the models related to its configuration; a blank one those of
            // its product ID.
            _chooseModel = _connectionManager.MachineConfig != null
                ? new ChooseModelViewModel(_connectionManager.MachineConfig, resources, connectionManager, eventAggregator, optionsProvider)
                : new ChooseModelViewModel(_connectionManager.ConnectionInfo.ProductID, resources, connectionManager, eventAggregator, optionsProvider);
            StepView = _chooseModel;
            CanNext = _chooseModel.CanContinue;
        }

        /// <summary>
        /// Moves to the next step. From the attributes step the chosen configuration and serial
        /// number are written to the machine and the machine is restarted; the wizard moves on only
        /// when the write succeeds and the machine has reconnected.
        /// </summary>
        public void Next()
        {
            if (StepView is ChooseModelViewModel)
            {
                StepView = new ConfigurationViewModel(_chooseModel.SelectedMachineConfig.MachineConfig, _resources, _eventAggregator, _connectionManager, _translator, _optionsProvider, _dialogService);
                CanBack = true;
            }
            else if (StepView is ConfigurationViewModel configuration)
            {
                CanNext = false;
                MachineConfig config = _chooseModel.SelectedMachineConfig.MachineConfig;
                var programmer = new ConfigurationProgrammer(config, _connectionManager, configuration.AttributesView.GetMachineParameters(), _eventAggregator);
                programmer.WriteMachineConfig(_chooseModel.SerialNumber, success =>
                {
                    if (success)
                    {
                        // The connection manager loads a machine's config only when it connects,
                        // so the machine is restarted and the wizard goes on once it is back.
                        new ModuleRebooter(config, _connectionManager, _eventAggregator, _dialogService, _translator).ResetMasterModule(reconnected =>
                        {
                            if (!reconnected)
                            {
                                _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ReconnectTimeout", "Timeout waiting for reconnection."));
                                CanNext = true;
                            }
                            else if (_connectionManager.IsIoTCloudOptionAvailable)
                            {
                                ShowProvisioning();
                            }
                            else
                            {
                                ShowComplete();
                            }
                        }, 0);
                    }
                    else
                    {
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ConfigurationProgrammingErrorOccurred", "Configuration programming error occurred."));
                        CanNext = true;
                    }
                });
            }
            else if (StepView is AzureProvisioningViewModel)
            {
                OnHide();
                ShowComplete();
            }
            else if (StepView is CompleteViewModel)
            {
                _eventAggregator.PublishOnCurrentThread(StepView);
            }
        }

        public void Back()
        {
            OnHide();
            StepView = _chooseModel;
            CanBack = false;
            CanNext = _chooseModel.CanContinue;
        }

        /// <summary>
        /// The provisioning step is built and shown as the shell shows the provisioning screen; its
        /// sidebar is the wizard's, and Next and Back follow the events it publishes.
        /// </summary>
        private void ShowProvisioning()
        {
            var provisioning = new AzureProvisioningViewModel(_reportRepository, _connectionManager.MachineConfig, _resources, _connectionManager, _eventAggregator, _optionsProvider, _translator, _dialogService, _chooseModel.SerialNumber, _connectionManager.MachineConfig.Name, _windowManager);
            provisioning.PropertyChanged += (s, e) => { if (e.PropertyName == "SidebarView") NotifyOfPropertyChange(() => SidebarView); };
            StepView = provisioning;
            provisioning.OnDisplay();
            CanBack = provisioning.CanGoBack;
            CanNext = provisioning.CanContinue;
        }

        private void ShowComplete()
        {
            StepView = new CompleteViewModel(_eventAggregator);
            CanBack = false;
            CanNext = true;
        }

        /// <summary>
        /// A provisioning step stops its sidebar's polling when it or the wizard leaves the screen.
        /// </summary>
        public override void OnHide()
        {
            (StepView as AzureProvisioningViewModel)?.OnHide();
        }

        public void Handle(CanContinueEvent message)
        {
            CanNext = message.CanContinue;
        }

        public void Handle(CanGoBackEvent message)
        {
            CanBack = message.CanGoBack;
        }

        private object _StepView;
        public object StepView { get { return _StepView; } set { if (_StepView != value) { _StepView = value; NotifyOfPropertyChange(() => StepView); NotifyOfPropertyChange(() => SidebarView); } } }

        private bool _CanNext;
        public bool CanNext { get { return _CanNext; } set { if (_CanNext != value) { _CanNext = value; NotifyOfPropertyChange(() => CanNext); } } }

        private bool _CanBack;
        public bool CanBack { get { return _CanBack; } set { if (_CanBack != value) { _CanBack = value; NotifyOfPropertyChange(() => CanBack); } } }

        public override object SidebarView { get { return (StepView as AzureProvisioningViewModel)?.SidebarView; } }

        public override object HeaderView { get { return null; } }

        /// <summary>
        /// Where the options force the wizard, a new or blank board cannot leave it for the menu.
        /// </summary>
        public override bool CanNavigateHome
        {
            get { return !(_optionsProvider.ForceNewBoardWizard && _connectionManager.IsNewOrBlankBoard); }
        }
    }
}

using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard
{
    /// <summary>
    /// Sets up a new or blank board in three steps: choose the model and serial number, pick the
    /// board's attributes, then write that configuration to the machine. Finishing publishes the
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
        ChooseModelViewModel _chooseModel;

        public NewBoardWizardViewModel(IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator,
            FirmwarePackageHandler firmwarePackageHandler, IDialogService dialogService, IApplicationOptionsProvider optionsProvider, ITextTranslator translator)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _optionsProvider = optionsProvider;
            _translator = translator;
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
        /// number are written to the machine, and the wizard completes only when that succeeds.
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
                var programmer = new ConfigurationProgrammer(_chooseModel.SelectedMachineConfig.MachineConfig, _connectionManager, configuration.AttributesView.GetMachineParameters(), _eventAggregator);
                programmer.WriteMachineConfig(_chooseModel.SerialNumber, success =>
                {
                    if (success)
                    {
                        StepView = new CompleteViewModel(_eventAggregator);
                        CanBack = false;
                    }
                    else
                    {
                        _eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ConfigurationProgrammingErrorOccurred", "Configuration programming error occurred."));
                    }
                    CanNext = true;
                });
            }
            else if (StepView is CompleteViewModel)
            {
                _eventAggregator.PublishOnCurrentThread(StepView);
            }
        }

        public void Back()
        {
            StepView = _chooseModel;
            CanBack = false;
            CanNext = _chooseModel.CanContinue;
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
        public object StepView { get { return _StepView; } set { if (_StepView != value) { _StepView = value; NotifyOfPropertyChange(() => StepView); } } }

        private bool _CanNext;
        public bool CanNext { get { return _CanNext; } set { if (_CanNext != value) { _CanNext = value; NotifyOfPropertyChange(() => CanNext); } } }

        private bool _CanBack;
        public bool CanBack { get { return _CanBack; } set { if (_CanBack != value) { _CanBack = value; NotifyOfPropertyChange(() => CanBack); } } }

        public override object SidebarView { get { return null; } }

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

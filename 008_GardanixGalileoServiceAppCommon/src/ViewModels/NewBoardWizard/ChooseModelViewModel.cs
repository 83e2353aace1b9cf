/*
 * Backs the new-board wizard step where the user picks a machine configuration and enters a serial
 * number, and tells the wizard whether it may move on. Both constructors fill the selectable list
 * from configurations related to either a given configuration or a product ID. Each change to the
 * selection or to either serial box re-evaluates CanContinue and publishes the result as a
 * CanContinueEvent through the event aggregator. Reading CanContinue also updates
 * ValidationMessage, so the shown message tracks the last evaluation.
 */
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard
{
    public class ChooseModelViewModel : PropertyChangedBase
    {
        #region Private Variables

        /// <summary>
        /// Both serial fields start empty rather than null. Before any typing they compare equal,
        /// so the blank check in CanContinue decides the result, not the mismatch check.
        /// </summary>
        private string _SerialNumber = string.Empty;
        private string _RetypeSerialNumber = string.Empty;
        private IApplicationResourcesManager _resources;
        private USBConnectionManager _connectionManager;
        private IApplicationOptionsProvider _optionsProvider;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;

        #endregion

        public ChooseModelViewModel(MachineConfig config, IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator, IApplicationOptionsProvider optionsProvider)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _optionsProvider = optionsProvider;
            // The translator is built here rather than passed in. CanContinue uses it for the
            // mismatch message.
            _translator = new TextTranslator();

            // Each related configuration is wrapped in its own MachineConfigViewModel. Nothing is
            // selected yet, so CanContinue starts false unless the CE-only option is on.
            MachineConfigs = new BindableCollection<MachineConfigViewModel>(_resources.FindRelatedMachineConfigs(config).Select(c => new MachineConfigViewModel(c)));
        }

        public ChooseModelViewModel(ushort productID, IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator, IApplicationOptionsProvider optionsProvider)
        {
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _optionsProvider = optionsProvider;
            _translator = new TextTranslator();

            // Same as the other constructor, except that related configurations are looked up by
            // product ID instead of by an existing configuration.
            MachineConfigs = new BindableCollection<MachineConfigViewModel>(_resources.FindRelatedMachineConfigs(productID).Select(c => new MachineConfigViewModel(c)));
        }

        #region Methods
        /// <summary>
        /// Called after every change that can flip CanContinue. It raises a change for
        /// SerialValidationTextIsVisible, which depends on CanContinue, and then publishes the
        /// current CanContinue value to subscribers.
        /// </summary>
        private void CheckCanContinue()
        {
            NotifyOfPropertyChange(() => SerialValidationTextIsVisible);
            _eventAggregator.PublishOnCurrentThread(new CanContinueEvent(CanContinue));
        }
        #endregion

        #region Properties

        private BindableCollection<MachineConfigViewModel> _MachineConfigs;
        public BindableCollection<MachineConfigViewModel> MachineConfigs { get { return _MachineConfigs; } set { if (_MachineConfigs != value) { _MachineConfigs = value; NotifyOfPropertyChange(() => MachineConfigs); } } }

        /// <summary>
        /// Setting the selection also raises ExampleText, which is built from the selected model,
        /// and re-runs the continue check.
        /// </summary>
        private MachineConfigViewModel _SelectedMachineConfig;
        /// <summary>
        /// The machine configuration selected
        /// </summary>
        public MachineConfigViewModel SelectedMachineConfig { get { return _SelectedMachineConfig; } set { if (_SelectedMachineConfig != value) { _SelectedMachineConfig = value; NotifyOfPropertyChange(() => SelectedMachineConfig); NotifyOfPropertyChange(() => ExampleText); CheckCanContinue(); } } }
            
        /// <summary>
        /// The serial number to use
        /// </summary>
        public string SerialNumber { get { return _SerialNumber; } set { value = value.Replace(" ", string.Empty); if (_SerialNumber != value) { _SerialNumber = value; NotifyOfPropertyChange(() => SerialNumber); CheckCanContinue(); } } }

        /// <summary>
        /// Like SerialNumber, this strips spaces before storing, so typing "A1 23" stores "A123",
        /// which matches a first entry of "A123".
        /// </summary>
        public string RetypeSerialNumber { get { return _RetypeSerialNumber; } set { value = value.Replace(" ", string.Empty); if (_RetypeSerialNumber != value) { _RetypeSerialNumber = value; NotifyOfPropertyChange(() => RetypeSerialNumber); CheckCanContinue(); } } }
        /// <summary>
        /// In CE-only mode the retype box is hidden, matching CanContinue, which skips the
        /// comparison in that mode.
        /// </summary>
        public Visibility RetypeSerialNumberIsVisible { get { return _optionsProvider.IsOnlyforCE ? Visibility.Collapsed : Visibility.Visible; } }

        public bool NotNewOrBlankWarningIsVisible { get { return _connectionManager.IsConnected && !_connectionManager.IsNewOrBlankBoard; } }
        /// <summary>
        /// Evaluating this reads CanContinue, which also sets ValidationMessage as a side effect.
        /// </summary>
        public bool SerialValidationTextIsVisible { get { return !CanContinue; } }

        private string _ValidationMessage;
        public string ValidationMessage { get { return _ValidationMessage; } set { if (_ValidationMessage != value) { _ValidationMessage = value; NotifyOfPropertyChange(() => ValidationMessage); } } }

        /// <summary>
        /// Example: with a selected model of T300 this gives "Ex: T300-1234..."; with no selection
        /// it falls back to the fixed sample.
        /// </summary>
        public string ExampleText
        {
            get
            {
                if (_SelectedMachineConfig != null)
                {
                    return @"Ex: " + _SelectedMachineConfig.MachineModel + "-1234...";
                }
                else
                {
                    return @"Ex: T300-1234...";
                }
            }
        }

        /// <summary>
        /// The checks run in order. CE-only mode allows continuing outright and leaves
        /// ValidationMessage untouched. Next, a mismatch between the two serial entries fails with
        /// a translated message, even when no model is selected. Finally, a missing model or a
        /// blank serial fails with the message cleared. Example: serial "A1" with retype "A2" gives
        /// the mismatch message; "A1" in both boxes with no model gives false and a null message.
        /// </summary>
        public bool CanContinue
        {
            get
            {
                if (_optionsProvider.IsOnlyforCE)
                {
                    return true;
                }
                if (_SerialNumber != _RetypeSerialNumber)
                {
                    ValidationMessage = _translator.GetTranslation("SerialMismatch", "Serial numbers do not match");
                    return false;
                }
                if (_SelectedMachineConfig == null || string.IsNullOrWhiteSpace(SerialNumber))
                {
                    ValidationMessage = null;
                    return false;
                }

                return true;
            }
        }
        #endregion


    }
}

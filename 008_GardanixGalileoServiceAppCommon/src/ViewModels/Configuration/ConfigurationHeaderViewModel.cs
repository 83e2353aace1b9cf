/*
 * Backs the configuration screen's header. Most of its buttons forward to the shared
 * ConfigurationViewModel, while clearing the model works with the connected machine through the
 * USB connection manager. Any property change on the configuration view model makes the header
 * refresh all of its bindings, and a CanWriteAllParametersEvent from the event aggregator
 * re-evaluates the write guard. Clearing the model checks the machine config and asks the user to
 * confirm. It then reads the current product ID and serial for the log, writes the clear values
 * for model, product ID and serial, and finally asks the user to cycle the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using static Gardanix.Galileo.Library.Extensions;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.MachineInteraction.Programming;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigurationHeaderViewModel : PropertyChangedBase,
        IHandle<CanWriteAllParametersEvent>
    {
        ConfigurationViewModel configurationViewModel;

        IApplicationResourcesManager _resources;
        USBConnectionManager _connectionManager;
        IEventAggregator _eventAggregator;
        ITextTranslator _translator;
        IDialogService _dialogService;

        public ConfigurationHeaderViewModel(ConfigurationViewModel configurationViewModel,
            IApplicationResourcesManager resources,
            USBConnectionManager connectionManager,
            IEventAggregator eventAggregator,
            IApplicationOptionsProvider applicationOptions,
            ITextTranslator translator,
            IDialogService dialogService)
        {
            this.configurationViewModel = configurationViewModel;
            this._resources = resources;
            this._connectionManager = connectionManager;
            this._eventAggregator = eventAggregator;
            this._translator = translator;
            _dialogService = dialogService;

            // This subscription is what routes CanWriteAllParametersEvent to Handle below.
            this._eventAggregator.Subscribe(this);

            // Refresh raises a change notification for every property, so the guards and
            // visibility flags that read the configuration view model are re-read whenever any of
            // its properties changes.
            this.configurationViewModel.PropertyChanged += (e, s) =>
            {
                this.Refresh();
            };
        }        

        public void WriteAllParameters()
        {
            this.configurationViewModel.WriteAllParameters();
        }

        public void RefreshSettings()
        {
            configurationViewModel.RefreshSettings();
        }

        /// <summary>
        /// Does nothing, with no prompt, when no machine config is loaded. Each check below stops
        /// at the first failure with a prompt, before the user is asked to confirm and before
        /// anything is read from or written to the machine.
        /// </summary>
        public void ClearModel()
        {
            if(this._connectionManager.MachineConfig != null)
            {
                Parameter productIDParameter, serialParameter, modelParameter;
                if (!this._connectionManager.MachineConfig.TryGetModelParameter(out modelParameter))
                {
                    _dialogService.ShowPrompt("Could not find Model parameter in Machine Config.");
                    return;
                }

                if (!this._connectionManager.MachineConfig.TryGetProductIDParameter(out productIDParameter))
                {
                    _dialogService.ShowPrompt("Could not find Product ID parameter in Machine Config.");
                    return;
                }

                if (!this._connectionManager.MachineConfig.TryGetSerialNumberParameter(out serialParameter))
                {
                    _dialogService.ShowPrompt("Could not find Serial Number parameter in Machine Config.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(this._connectionManager.MachineConfig.ClearModel))
                {
                    _dialogService.ShowPrompt("ClearModel is not set in Machine Config.");
                    return;
                }

                if (string.IsNullOrWhiteSpace(this._connectionManager.MachineConfig.ClearProductID))
                {
                    _dialogService.ShowPrompt("ClearProductID is not set in Machine Config.");
                    return;
                }

                ushort productID;
                // The clear product ID is stored as hex text, so "FFFF" becomes 65535;
                // SetCanClearModel compares against the same hex text.
                if (!ushort.TryParse(this._connectionManager.MachineConfig.ClearProductID, System.Globalization.NumberStyles.HexNumber, System.Threading.Thread.CurrentThread.CurrentUICulture, out productID))
                {
                    _dialogService.ShowPrompt("ClearProductID is not a valid number in Machine Config.");
                    return;
                }

                var message = _translator.GetTranslation("Messages.ClearModelWarning", "Warning! Machine configuration and model information are going to be erased. After this is complete, you will be able to go through a machine reconfiguration process. Are you sure you want to do this?");
                if(!_dialogService.ShowPromptQuestion(message))
                {
                    return;
                }

                // Shown while the read and write run, and hidden again in the write callback.
                this.ModelClearingImageIsVisible = true;

                List<Parameter> parametersToRead = new List<Parameter>()
                {
                    productIDParameter,
                    serialParameter
                };

                // The product ID and serial are read first only so their values before the clear
                // can be logged; the write starts from inside this callback, after the read has
                // returned.
                _connectionManager.ConfigAPI.ReadParameters(parametersToRead, (parameters) =>
                {
                    DebugMessage.Log(DebugMessageType.UIAction, $"Device info before clear model: PID = {productIDParameter.ActualValue}, Model = {this._connectionManager.MachineConfig.GetModelValueOrDefault() ?? string.Empty}, Serial = {serialParameter.ActualValue}");

                    // Model takes the config's ClearModel text, product ID takes the parsed
                    // number, and serial takes the literal "Not Set"; all three are written in one
                    // call.
                    modelParameter.ActualValue = this._connectionManager.MachineConfig.ClearModel;
                    productIDParameter.ActualValue = productID;
                    serialParameter.ActualValue = "Not Set";

                    List<Parameter> parametersToWrite = new List<Parameter>()
                    {
                        modelParameter,
                        productIDParameter,
                        serialParameter
                    };

                    // Only after the write callback runs is the rebooter created; the header then
                    // refreshes, hides the clearing image and asks the user to cycle the key.
                    _connectionManager.ConfigAPI.WriteParameters(parametersToWrite, (complete) =>
                    {
                        var rebooter = new ModuleRebooter(this._connectionManager.MachineConfig, this._connectionManager, _eventAggregator, _dialogService, _translator);

                        this.Refresh();
                        this.ModelClearingImageIsVisible = false;
                        rebooter.RequestUserKeyCycle();
                    });
                });
            }
        }

        public void Unlock()
        {
            configurationViewModel.Unlock();
        }

        public bool CanUnlock
        {
            get
            {
                return this.configurationViewModel.CanUnlock;
            }
        }

        private bool _CanClearModel;
        public bool CanClearModel
        {
            get
            {
                return _CanClearModel;
            }
        }

        /// <summary>
        /// CanClearModel has no setter, so it only changes when this method runs, and it notifies
        /// the view itself.
        /// </summary>
        public void SetCanClearModel(MachineConfig config)
        {
            Parameter modelParameter, productIDParameter;

            // True only when the manager is connected, the config exists and defines model and
            // product ID parameters, and the machine does not already hold both clear values. That
            // means the product name differs from ClearModel, or the product ID formatted as
            // uppercase hex with "X" differs from ClearProductID. For example, a product ID of 419
            // formats as "1A3", so a ClearProductID of "1A3" together with a matching product name
            // leaves the result false.
            _CanClearModel =
                this._connectionManager.IsConnected &&
                config != null &&
                config.TryGetModelParameter(out modelParameter) &&
                config.TryGetProductIDParameter(out productIDParameter) &&
                (
                (this._connectionManager.ConnectionInfo.Product != config.ClearModel) || 
                (this._connectionManager.ConnectionInfo.ProductID.ToString("X") != config.ClearProductID)
                );

            NotifyOfPropertyChange(() => CanClearModel);
        }

        /// <summary>
        /// Only the write guard depends on this event; nothing else is re-read.
        /// </summary>
        public void Handle(CanWriteAllParametersEvent message)
        {
            NotifyOfPropertyChange(() => CanWriteAllParameters);
        }

        /// <summary>
        /// Read live from the connection manager; the view sees a new value only when a
        /// notification for it or a full Refresh is raised.
        /// </summary>
        public bool ModelClearedImageIsVisible
        {
            get
            {
                return _connectionManager.IsNewOrBlankBoard;
            }
        }

        private bool _ModelClearingImageIsVisible;
        public bool ModelClearingImageIsVisible
        {
            get { return _ModelClearingImageIsVisible; }
            set
            {
                if (this._ModelClearingImageIsVisible != value)
                {
                    _ModelClearingImageIsVisible = value;
                    NotifyOfPropertyChange(() => ModelClearingImageIsVisible);
                }
            }
        }

        private bool _ClearModelIsVisible;
        public bool ClearModelIsVisible
        {
            get { return _ClearModelIsVisible; }
            set
            {
                if (this._ClearModelIsVisible != value)
                {
                    _ClearModelIsVisible = value;
                    NotifyOfPropertyChange(() => ClearModelIsVisible);
                }
            }
        }

        private bool _WriteAllParametersIsVisible;
        public bool WriteAllParametersIsVisible
        {
            get { return _WriteAllParametersIsVisible; }
            set
            {
                if (this._WriteAllParametersIsVisible != value)
                {
                    _WriteAllParametersIsVisible = value;
                    NotifyOfPropertyChange(() => WriteAllParametersIsVisible);
                }
            }
        }

        /// <summary>
        /// Acts as the guard for WriteAllParameters under Caliburn.Micro's Can-prefixed naming.
        /// </summary>
        public bool CanWriteAllParameters
        {
            get
            {
                // Nothing can be written while the configuration view shows its waiting image.
                if (this.configurationViewModel.WaitingImageIsVisible)
                {
                    return false;
                }

                // In the simple attributes view, writing is allowed only if at least one parameter
                // reports CanUpdateSingle; with no parameter collection it is refused.
                if (!this.configurationViewModel.AdvancedViewIsVisible)
                {
                    if (this.configurationViewModel.AttributesView.Parameters != null)
                    {
                        return this.configurationViewModel.AttributesView.Parameters
                            .Any(p => p.CanUpdateSingle);
                    }

                    return false;
                }

                // The advanced view adds no further condition beyond the waiting check.
                return true;
            }
        }

        public bool CanRefreshSettings
        {
            get { return !this.configurationViewModel.WaitingImageIsVisible; }
        }

        private bool _RefreshSettingsIsVisible;
        public bool RefreshSettingsIsVisible
        {
            get { return _RefreshSettingsIsVisible; }
            set
            {
                if (this._RefreshSettingsIsVisible != value)
                {
                    _RefreshSettingsIsVisible = value;
                    NotifyOfPropertyChange(() => RefreshSettingsIsVisible);
                }
            }
        }

        /// <summary>
        /// Mirrors CanUnlock, so the unlock button is shown exactly when it can be used.
        /// </summary>
        public bool UnlockIsVisible
        {
            get { return CanUnlock; }
        }
    }
}

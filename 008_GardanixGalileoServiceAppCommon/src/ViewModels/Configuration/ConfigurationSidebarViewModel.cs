/*
 * Backs the configuration sidebar by exposing the configuration view model it was given and two
 * visibility flags computed once from the application options. ShowUnrestrictedIsVisible follows
 * unrestricted parameter access. ConfigSelectionIsVisible is on when there is unrestricted access
 * or any advanced parameter access.
 */
using Caliburn.Micro;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigurationSidebarViewModel : PropertyChangedBase
    {
        private ConfigurationViewModel _configurationViewModel;
        private IApplicationOptionsProvider _applicationOptions;
        private USBConnectionManager _connectionManager;

        public ConfigurationSidebarViewModel(ConfigurationViewModel configurationViewModel,
            IApplicationOptionsProvider applicationOptions,
            USBConnectionManager connectionManager)
        {
            this._configurationViewModel = configurationViewModel;
            this._applicationOptions = applicationOptions;
            this._connectionManager = connectionManager;

            // In design mode the options provider is not read, so both flags keep their default of
            // false.
            if (!PlatformProvider.Current.InDesignMode)
            {
                // The flags are computed only here; later changes to the application options show
                // up only if the setters are called again.
                this.ShowUnrestrictedIsVisible = this._applicationOptions.HasUnrestrictedParameterAccess;
                // Any non-null AdvancedParameterAccess counts, whatever it contains.
                this.ConfigSelectionIsVisible = 
                    this._applicationOptions.AdvancedParameterAccess != null ||
                    this._applicationOptions.HasUnrestrictedParameterAccess;
            }
        }

        /// <summary>
        /// Returns the instance passed to the constructor, not a copy.
        /// </summary>
        public ConfigurationViewModel ConfigurationView
        {
            get { return this._configurationViewModel; }
        }

        private bool _ConfigSelectionIsVisible;
        public bool ConfigSelectionIsVisible
        {
            get { return _ConfigSelectionIsVisible; }
            set
            {
                if (this._ConfigSelectionIsVisible != value)
                {
                    _ConfigSelectionIsVisible = value;
                    NotifyOfPropertyChange(() => ConfigSelectionIsVisible);
                }
            }
        }

        private bool _ShowUnrestrictedIsVisible;
        public bool ShowUnrestrictedIsVisible
        {
            get { return _ShowUnrestrictedIsVisible; }
            set
            {
                if (this._ShowUnrestrictedIsVisible != value)
                {
                    _ShowUnrestrictedIsVisible = value;
                    NotifyOfPropertyChange(() => ShowUnrestrictedIsVisible);
                }
            }
        }
    }
}

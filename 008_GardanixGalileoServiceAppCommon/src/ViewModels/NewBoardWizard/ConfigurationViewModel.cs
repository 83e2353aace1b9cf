/*
 * Supplies the new-board wizard's configuration step. All attribute display and editing is handed
 * to an AttributesViewModel built for the given machine configuration. On construction it reads
 * the current attributes from the connected machine, except at design time. A designer subclass
 * supplies an instance with no machine and an empty parameter list, so the view can render in a
 * designer.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard
{
    public class ConfigurationViewModel : PropertyChangedBase
    {
        #region Private Variables
        private IApplicationResourcesManager _resources;
        private IApplicationOptionsProvider _options;
        private IEventAggregator _eventAggregator;
        private MachineConfig _config;
        #endregion

        #region Constructor
        public ConfigurationViewModel(MachineConfig config, IApplicationResourcesManager resources, IEventAggregator eventAggregator, USBConnectionManager connectionManager, ITextTranslator translator, IApplicationOptionsProvider optionsProvider, IDialogService dialogService)
        {
            _config = config;
            _resources = resources;
            _eventAggregator = eventAggregator;
            _options = optionsProvider;

            // The dependencies are handed straight to the attributes view model, which does the
            // machine work. This class only keeps references to some of them.
            AttributesView = new AttributesViewModel(config, resources, connectionManager, eventAggregator, translator, false, optionsProvider, dialogService);

            // Don't physically read attributes from the machine when in the designer
            if (!Caliburn.Micro.PlatformProvider.Current.InDesignMode)
            {
                // Attributes are loaded at construction, so the step has values as soon as it
                // exists.
                AttributesView.RefreshAttributes(false);
            }
        }
        #endregion

        #region Properties

        private AttributesViewModel _AttributesView;
        public AttributesViewModel AttributesView { get { return _AttributesView; } set { if (_AttributesView != value) { _AttributesView = value; NotifyOfPropertyChange(() => AttributesView); } } }
        #endregion

    }


    public class ConfigurationDesignerViewModel : ConfigurationViewModel
    {
        /// <summary>
        /// The base constructor runs with every dependency null and, in design mode, skips the
        /// machine read. Its attributes view model is then replaced with one built with the true
        /// flag and an empty Parameters collection.
        /// </summary>
        public ConfigurationDesignerViewModel()
            : base(null, null, null, null, null, null, null)
        {
            AttributesView = new AttributesViewModel(null, null, null, null, null, true, null, null);
            AttributesView.Parameters = new BindableCollection<Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared.MultiSAPAttributeViewModel>(new System.Collections.Generic.List<Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared.MultiSAPAttributeViewModel>());
        }
    }
}

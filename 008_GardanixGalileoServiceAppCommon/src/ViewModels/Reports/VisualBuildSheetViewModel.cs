/*
 * Drives a build sheet screen fed by barcode scans: one scan supplies a serial number, another a
 * configuration barcode decoded by the options grid. Once both are present and the configuration
 * was read, it opens a modal popup holding a second instance of this view model in results mode.
 * It then resets itself for the next pair of scans. It listens for barcode events only between
 * OnDisplay and OnHide.
 */
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;
using Gardanix.Galileo.WPF.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class VisualBuildSheetViewModel : MainAreaContentViewModel, IHandle<BarcodeInputEvent>
    {
        private IEventAggregator _eventAggregator;
        private IApplicationResourcesManager _resources;
        private IWindowManager _windowManager;
        private ITextTranslator _translator;

        public VisualBuildSheetViewModel(IApplicationResourcesManager resources, IEventAggregator eventAggregator, IWindowManager windowManager, ITextTranslator translator)
        {
            ConfigOptions = new ConfigOptionsGridViewModel(resources) { ShowOptionDetails = true };
            _eventAggregator = eventAggregator;
            _resources = resources;
            _windowManager = windowManager;
            _translator = translator;

            ScanIsVisible = true;
        }

        #region Event Handlers

        public void Handle(BarcodeInputEvent message)
        {
            // Scans are told apart by length alone. Text of 18 characters or fewer is taken as a
            // serial number, and anything longer as configuration. Example: the 13-character
            // "T300-12345678" sets SerialNumber.
            if (message.Text.Length <= 18)
            {
                SerialNumber = message.Text;
            }
            else
            {
                // SetBarcode's result records whether the configuration was read. The model name
                // is then taken from the grid.
                ConfigReadImageIsVisible = ConfigOptions.SetBarcode(message.Text, false);
                ModelName = ConfigOptions.ModelName;
            }

            // This is true when the serial is not blank and the configuration was read. The two
            // scans may arrive in either order, and whichever completes the pair opens the popup.
            if (!(string.IsNullOrWhiteSpace(SerialNumber) || !ConfigReadImageIsVisible ))
            {
                ShowPopup();
            }

        }
        #endregion

        #region Methods
        public void ShowPopup()
        {
            // The popup gets its own instance, so this screen keeps its scan layout while the copy
            // shows results.
            var visualBuildSheet = new VisualBuildSheetViewModel(_resources, _eventAggregator, _windowManager, _translator);

            visualBuildSheet.ModelName = ModelName;
            visualBuildSheet.SerialNumber = SerialNumber;
            // The grid object is shared, not copied, so the popup shows the same grid that this
            // screen hands the next configuration scan to.
            visualBuildSheet.ConfigOptions = ConfigOptions;

            visualBuildSheet.ResultsIsVisible = true;
            visualBuildSheet.ScanIsVisible = false;

            // Clearing these before the dialog opens means the next pair of scans starts fresh,
            // and a leftover serial cannot trigger another popup.
            SerialNumber = null;
            ModelName = null;
            ConfigReadImageIsVisible = false;
            

            var vm = new ReportPopupViewModel( _translator.GetTranslation("BuildManifest", "Build Manifest"), visualBuildSheet);
            _windowManager.ShowDialog(vm);
        }
        #endregion

        #region Properties

        private string _ModelName;
        public string ModelName { get { return _ModelName; } set { if (_ModelName != value) { _ModelName = value; NotifyOfPropertyChange(() => ModelName); } } }

        private string _SerialNumber;
        public string SerialNumber { get { return _SerialNumber; } set { if (_SerialNumber != value) { _SerialNumber = value; NotifyOfPropertyChange(() => SerialNumber); } } }

        private ConfigOptionsGridViewModel _ConfigOptions;
        public ConfigOptionsGridViewModel ConfigOptions { get { return _ConfigOptions; } set { if (_ConfigOptions != value) { _ConfigOptions = value; NotifyOfPropertyChange(() => ConfigOptions); } } }

        private bool _ScanIsVisible;
        public bool ScanIsVisible { get { return _ScanIsVisible; } set { if (_ScanIsVisible != value) { _ScanIsVisible = value; NotifyOfPropertyChange(() => ScanIsVisible); } } }

        private bool _ResultsIsVisible;
        public bool ResultsIsVisible { get { return _ResultsIsVisible; } set { if (_ResultsIsVisible != value) { _ResultsIsVisible = value; NotifyOfPropertyChange(() => ResultsIsVisible); } } }

        private bool _ConfigReadImageIsVisible;
        public bool ConfigReadImageIsVisible { get { return _ConfigReadImageIsVisible; } set { if (_ConfigReadImageIsVisible != value) { _ConfigReadImageIsVisible = value; NotifyOfPropertyChange(() => ConfigReadImageIsVisible); } } }

        #endregion

        #region Base Class Overrides
        /// <summary>
        /// Subscribing only while displayed stops a hidden screen from reacting to scans. The null
        /// check covers the designer subclass, which has no aggregator.
        /// </summary>
        public override void OnDisplay()
        {
            if (_eventAggregator != null)
            {
                _eventAggregator.Subscribe(this);
            }
            base.OnDisplay();
        }

        public override void OnHide()
        {
            if (_eventAggregator != null)
            {
                _eventAggregator.Unsubscribe(this);
            }
            base.OnHide();
        }
        #endregion



        /// <summary>
        /// No sidebar or header is shown with this screen.
        /// </summary>
        public override object SidebarView
        {
            get { return null; }
        }

        public override object HeaderView
        {
            get { return null; }
        }
        public override bool CanNavigateHome
        {
            get
            {
                return true;
            }
        }

    }

    public class VisualBuildSheetDesignerViewModel : VisualBuildSheetViewModel
    {
        /// <summary>
        /// Fills in a sample model, serial and option rows for design-time rendering. All services
        /// are null, so the scan and popup paths do not apply.
        /// </summary>
        public VisualBuildSheetDesignerViewModel()
            : base(null, null, null, null)
        {
            ModelName = "T300";
            SerialNumber = "T300-12345678";

            ConfigOptions = new ConfigOptionsGridViewModel(null)
            {
                ConfigOptions = new ConfigOptionsGridDesignerViewModel().ConfigOptions,
            };

        }

    }
}

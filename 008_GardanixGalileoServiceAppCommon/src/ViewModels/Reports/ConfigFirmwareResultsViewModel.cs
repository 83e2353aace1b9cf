/*
 * Builds a report view that combines firmware update log entries with a configuration options grid
 * decoded from a barcode string. The logs are turned into display items once, at construction.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class ConfigFirmwareResultsViewModel : PropertyChangedBase
    {
        private string _BarcodeText;
        private ConfigOptionsGridViewModel _OptionsGrid;
        public ConfigFirmwareResultsViewModel(IEnumerable<FirmwareUpdateLog> logs, IApplicationResourcesManager resources, string barcodeText)
        {
            // ToList runs the projection now, so the logs are enumerated once and Items stays
            // fixed afterwards.
            Items = logs.Select(l => new FirmwareUpdateItemViewModel(l)).ToList();

            OptionsGrid = new ConfigOptionsGridViewModel(resources);
            // The grid, not this class, interprets the barcode text and turns it into option rows.
            OptionsGrid.SetBarcode(barcodeText, true);
        }

        public IEnumerable<FirmwareUpdateItemViewModel> Items { get; private set; }

        public string BarcodeText { get { return _BarcodeText; } set { if (_BarcodeText != value) { _BarcodeText = value; NotifyOfPropertyChange(() => BarcodeText); } } }

        public ConfigOptionsGridViewModel OptionsGrid { get { return _OptionsGrid; } set { if (_OptionsGrid != value) { _OptionsGrid = value; NotifyOfPropertyChange(() => OptionsGrid); } } }
    }
}

/*
 * Turns a scanned barcode into the option tiles shown in the grid. SetBarcode parses the text
 * through the resources manager, takes the model name from the parsed fields, and then builds
 * tiles in one of two ways. They come either from the SAP option definitions matched against the
 * barcode's field codes and values, or from the parameters of the machine configuration loaded for
 * that model and product ID. Either path replaces ConfigOptions with a new collection.
 * ShowOptionDetails is copied into each tile when it is built and pushed to every tile whenever it
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.WPF;
using System.IO;
using Gardanix.Galileo.Library.MachineConfiguration;
using System.Globalization;
using System.Threading;
using static Gardanix.Galileo.Library.Extensions;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ConfigOptionsGridViewModel : PropertyChangedBase
    {
        private IApplicationResourcesManager _resources;

        public ConfigOptionsGridViewModel(IApplicationResourcesManager resources)
        {
            this._resources = resources;
        }

        /// <summary>
        /// Returns false without touching ConfigOptions when parsing fails, when the parsed fields
        /// lack the CHG_MDL key, or when that value is blank.
        /// </summary>
        public bool SetBarcode(string barcodeText, bool limitToMachineAttributes)
        {
            Dictionary<string, string> barcodeValues;
            if (this._resources.TryParseBarcode(barcodeText, out barcodeValues) &&
                barcodeValues.ContainsKey("CHG_MDL"))
            {
                var modelName = barcodeValues["CHG_MDL"];

                if (string.IsNullOrWhiteSpace(modelName))
                {
                    return false;
                }

                // Every occurrence of "M-" is removed, so "M-X1" becomes "X1". ModelName is set
                // before loading because LoadFromMachineConfig reads it, and it stays set even if
                // the load fails.
                this.ModelName = modelName.Replace("M-", "");

                if (limitToMachineAttributes)
                {
                    return this.LoadFromMachineConfig(barcodeText, barcodeValues);
                }
                else
                {
                    return this.LoadAllOptions(barcodeValues);
                }
            }

            return false;
        }

        /// <summary>
        /// Returns true even when no barcode field matches and the grid ends up empty.
        /// </summary>
        private bool LoadAllOptions(Dictionary<string, string> barcodeValues)
        {
            var sapBarcodeOptions = this._resources.GetAllSAPOptions();
            List<ConfigOptionViewModel> options = new List<ConfigOptionViewModel>();

            foreach (var kvp in barcodeValues)
            {
                // Every option set is searched in order; the first set that defines the field
                // code is used. If no set defines it, this yields null and the field is skipped.
                var sapAttribute = sapBarcodeOptions
                    .Select(s => s.SAPAttributes
                        .FirstOrDefault(p => p.SAPFieldCode == kvp.Key)).FirstOrDefault(a => a != null);

                if (sapAttribute != null)
                {
                    var value = sapAttribute.Values
                        .FirstOrDefault(s => s.SAPValueCode == kvp.Value);

                    if (value != null)
                    {
                        // The value's own image is used first and the attribute's image is the
                        // fallback; a field with neither produces no tile. The file is not checked
                        // here, so a missing file gives a tile with no image.
                        var imagePath = value.Image;

                        if (string.IsNullOrWhiteSpace(imagePath))
                        {
                            imagePath = sapAttribute.Image;
                        }

                        if (!string.IsNullOrWhiteSpace(imagePath))
                        {
                            // CrossOutOption sets both flags, so each tile is marked to show
                            // exactly one of the cross-out mark and the value text.
                            options.Add(new ConfigOptionViewModel()
                            {
                                OverlayText = value.OverlayText,
                                ImagePath = Path.Combine(this._resources.BarcodeResourcesPath, imagePath),
                                OptionDetailsIsVisible = this.ShowOptionDetails,
                                OptionName = sapAttribute.DisplayName,
                                OptionValue = value.DisplayName,
                                CrossOutIsVisible = CrossOutOption(value),
                                ValueIsVisible = !CrossOutOption(value)
                            });
                        }
                    }
                }
            }

            // The tiles are sorted by option name, and the list returned by the Distribute
            // extension called with 3 becomes ConfigOptions.
            var distributedOptions = options
                .OrderBy(c => c.OptionName)
                .ToList()
                .Distribute(3);

            this.ConfigOptions = new BindableCollection<ConfigOptionViewModel>(distributedOptions);
            return true;
        }

        /// <summary>
        /// True when the value's Name is "no" or "without" in any letter case, such as "No" or
        /// "WITHOUT".
        /// </summary>
        private bool CrossOutOption(SAPValue sapValue)
        {
            return (sapValue.Name.Equals("no", StringComparison.InvariantCultureIgnoreCase) ||
                    sapValue.Name.Equals("without", StringComparison.InvariantCultureIgnoreCase));
        }

        private bool LoadFromMachineConfig(string barcodeText, Dictionary<string, string> barcodeValues)
        {
            MachineConfig machineConfig;
            string productIDParam;
            ushort productID = 0;

            barcodeValues.TryGetValue("CHG_ENG_PRD_ID", out productIDParam);
            // The product ID is read as hex, so "1A3" gives 419. If the field is absent or not
            // valid hex, TryParse leaves productID at 0 and the config lookup uses 0.
            ushort.TryParse(productIDParam, NumberStyles.HexNumber, Thread.CurrentThread.CurrentUICulture, out productID);

            // Returns false and leaves ConfigOptions unchanged if no config loads for this model
            // and product ID, or if the barcode cannot be parsed against it.
            if (this._resources.TryLoadMachineConfig(this.ModelName, productID, out machineConfig))
            {
                IEnumerable<MachineBarcodeParameter> machineConfigBarcodeParameters;
                if (this._resources.TryParseBarcode(barcodeText, machineConfig, out machineConfigBarcodeParameters))
                {
                    // Only parameters with a value whose image file exists under the barcode
                    // resources path become tiles. Unlike LoadAllOptions, this path has no
                    // sorting, no Distribute step and no cross-out flags.
                    var machineBarcodeParameters = machineConfigBarcodeParameters
                        .Where(p => p.SAPValue != null &&
                        !String.IsNullOrWhiteSpace(p.SAPValue.Image))
                        .Where(p => File.Exists(Path.Combine(this._resources.BarcodeResourcesPath, p.SAPValue.Image))).ToList();

                    this.ConfigOptions = new BindableCollection<ConfigOptionViewModel>(
                        machineBarcodeParameters.Select(o => new ConfigOptionViewModel()
                        {
                            OverlayText = o.SAPValue.OverlayText,
                            ImagePath = Path.Combine(this._resources.BarcodeResourcesPath, o.SAPValue.Image),
                            OptionDetailsIsVisible = this.ShowOptionDetails,
                            OptionName = o.SAPAttribute.DisplayName,
                            OptionValue = o.SAPValue.DisplayName
                        }));

                    return true; 
                }
            }

            return false;
        }

        private BindableCollection<ConfigOptionViewModel> _ConfigOptions;
        public BindableCollection<ConfigOptionViewModel> ConfigOptions
        {
            get { return _ConfigOptions; }
            set
            {
                if (this._ConfigOptions != value)
                {
                    _ConfigOptions = value;
                    NotifyOfPropertyChange(() => ConfigOptions);
                }
            }
        }

        private bool _ShowOptionDetails;
        public bool ShowOptionDetails
        {
            get { return _ShowOptionDetails; }
            set
            {
                if (this._ShowOptionDetails != value)
                {
                    _ShowOptionDetails = value;
                    NotifyOfPropertyChange(() => ShowOptionDetails);
                }

                // Runs even when the value is unchanged, so setting the same value again
                // re-applies it to every tile.
                if (ConfigOptions != null)
                {
                    foreach (var option in ConfigOptions)
                    {
                        option.OptionDetailsIsVisible = value;
                    }
                }
            }
        }

        private string _ModelName;
        public string ModelName
        {
            get { return _ModelName; }
            set
            {
                if (this._ModelName != value)
                {
                    _ModelName = value;
                    NotifyOfPropertyChange(() => ModelName);
                }
            }
        }
    }
}

/*
 * Builds a display model for one battery device from the machine configuration. It looks the
 * device up by name and takes its display name. When the controller supports the device, it starts
 * polling and reads each dashboard element once, synchronously, during construction. Each raw
 * value is formatted through the translated display format and then adjusted: text containing
 * "Hours" is divided by 100, and text containing "°C" is reduced to a signed byte. The results go
 * into parallel outputs: a name list, a value list, one module item per element, and a CSV text of
 * "name,value" lines. All reading happens in the constructor, and the properties only expose what
 * it produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    using System.Threading;
    using System.Windows;
    using Library.Application;
    using Library.MachineConfiguration;
    using MachineInteraction;
    using PythonTesting;
    using WPF.ViewModels.Testing;

    public class BatteryElementViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Constructs an Element View Model to support display, entry, and action invocation.
        /// </summary>
        /// <param name="machineConfig">The machine configuration.</param>
        /// <param name="machineController">The machine controller.</param>
        /// <param name="configTranslator">The config translator.</param>
        /// <param name="name">The name of the device.</param>
        public BatteryElementViewModel(MachineConfig machineConfig,
            MachineController machineController,
            IConfigTranslator configTranslator,
            string name)
        {
            /// Name of element
            Name = name;
            // Kept in a field because the loop below translates each element's display format
            // through it.
            scriptTranslator = configTranslator;
            /// Initialize Connection list.
            Connections = new List<ElementGaugeConnection>();
            _elementListName = new List<string>();
            _elementListValue = new List<string>();
            _itemHandler = new ItemHandler();
            // The device is matched by its internal name. When nothing matches, nothing is read,
            // Name keeps the passed-in name, and IsBatteryVisible ends up false.
            Device batteryDevice = machineConfig.Devices.FirstOrDefault(d => d.Name == name);
            if (batteryDevice != null)
            {
                Name = batteryDevice.DisplayName;
                // An unsupported device keeps its display name and visibility, but its lists stay
                // empty and its CSV text stays null.
                if (machineController.SupportsDevice(name))
                {
                    // Field initializers run before this body, so source already exists here. It
                    // is cancelled only after the loop, so this check and the one inside the loop
                    // find it uncancelled during construction.
                    source.Token.ThrowIfCancellationRequested();
                    // Start polling in order to receive SDN notifications from Service
                    machineController.StartPolling(name);
                    // Elements are handled in dashboard order. The name list, the value list, the
                    // module items and the CSV lines all follow that order, with one entry per
                    // element.
                    foreach (var ele in batteryDevice.Dashboard.Elements)
                    {
                        // StringFormat is overwritten for each element. After the loop it holds
                        // the last element's format, or "{0:n}" through its getter when that
                        // format is null.
                        StringFormat = ele.DisplayFormat;
                        _elementListName.Add(ele.Name);
                        // .Result blocks the constructing thread until the asynchronous read
                        // finishes. A failed read surfaces from the constructor as an
                        // AggregateException.
                        object value = machineController.ReadValueAsync(name, ele.Name).Result;
                        if (ele.Name == "Number of Modules")
                        {
                            // Convert.ToInt16 turns a null reading into 0 and throws for values
                            // outside -32768..32767. The result is widened into the int field read
                            // by totalNumberOfModules.
                            _totalNumberOfModules = Convert.ToInt16(value);
                        }
                        // value is replaced by the formatted string, so every later check works on
                        // text. For example, if the translated format is "{0} A", a reading of 0
                        // becomes "0 A", which the CSV step below rewrites.
                        value = String.Format(scriptTranslator.GetTranslation(StringFormat), value);
                        if (value.ToString().Contains("Hours"))
                        {
                            // Only the first run of digits is taken. For example, "12345 Hours"
                            // yields "12345", which is divided by 100 to give 123.45 and is listed
                            // as "123.45 Hours". Text with no digits gives an empty match, and
                            // Double.Parse then throws FormatException.
                            string valueSplite = System.Text.RegularExpressions.Regex.Match(value.ToString(), @"\d+").Value;
                            convertHourResolutionBack = Double.Parse(valueSplite) / 100;
                            _elementListValue.Add(convertHourResolutionBack + " Hours");
                        }

                        else if (value.ToString().Contains("°C"))
                        {
                            // The optional minus sign keeps negative readings, so "-12 °C" yields
                            // "-12".
                            string valTrimString = System.Text.RegularExpressions.Regex.Match(value.ToString(), @"-?\d+").Value;
                            // The sbyte type limits accepted values to -128..127. For example,
                            // "200 °C" fails here, and the list gets the invalid-parameter text
                            // instead of a number.
                            isConversionValid = SByte.TryParse(valTrimString, out number);
                            if (isConversionValid)
                            {
                                // Parses the same digits again with an explicit leading-sign
                                // style. For any text that passed TryParse, this gives the same
                                // number.
                                number = sbyte.Parse(valTrimString, System.Globalization.NumberStyles.AllowLeadingSign);
                                // Kept in a field because the CSV step below reuses it for this
                                // same element.
                                convertTemperature = number;
                                _elementListValue.Add(number + " °C");
                            }
                            else
                            {
                                _elementListValue.Add("Invalid Conversion Parameter ");
                            }
                        }
                        else
                        {
                            _elementListValue.Add(value.ToString());
                        }
                        source.Token.ThrowIfCancellationRequested();
                        // The module item receives the formatted text, not the hours or
                        // temperature value adjusted above.
                        _itemHandler.Add(new BatteryModuleViewModel(null,ele.Name,value));
                        // Each CSV line is "name,value" followed by a newline. _csvStringFormat
                        // starts null, and string concatenation treats null as empty, so the first
                        // line needs no special case. A formatted "0 A" is written as "0.0 A".
                        if (value.ToString() == "0 A")
                        {
                            _csvStringFormat += ele.Name + "," + "0.0 A" + "\n";
                        }
                        else if (value.ToString().Contains("Hours"))
                        {
                            // Reuses the hours value computed above for this element, so the CSV
                            // line matches the list entry, e.g. "123.45 Hours".
                            _csvStringFormat += ele.Name + "," + convertHourResolutionBack + " Hours" + "\n";
                        }
                        else if (value.ToString().Contains("°C"))
                        {
                            // Reuses convertTemperature, which is assigned above only when the
                            // sbyte conversion succeeds.
                            _csvStringFormat += ele.Name + "," + convertTemperature + " °C" + "\n";
                        }
                        else
                        {
                            _csvStringFormat += ele.Name + "," + value + "\n";
                        }
                    }
                    // Marks the token cancelled once every element has been read.
                    source.Cancel();
                }
            }
            /// Establish whether this battery element should be visible.
            IsBatteryVisible = batteryDevice != null;
        }

        /// <summary>
        /// Collects one BatteryModuleViewModel per element read; ElementsVal returns its Items.
        /// </summary>
        readonly ItemHandler _itemHandler;
        /// <summary>
        /// Its token is checked inside the read loop and is cancelled when the loop ends.
        /// </summary>
        readonly CancellationTokenSource source = new CancellationTokenSource();

        #region Private Members

        private List<ElementGaugeConnection> _Connections;
        private string _Name;
        private List<string> _elementListName;
        private List<string> _elementListValue;
        private IConfigTranslator scriptTranslator;
        /// <summary>
        /// Stays 0 unless the device has an element named "Number of Modules".
        /// </summary>
        private int _totalNumberOfModules;
        private string _readingValue;
        /// <summary>
        /// Carries the hours value from the list step to the CSV step of the same loop iteration.
        /// </summary>
        private double convertHourResolutionBack;
        private int convertTemperature;
        private string _StringFormat;
        private CompositeGaugeViewModel _BatteryGaugesView;
        private bool _IsBatteryVisible;
        /// <summary>
        /// Scratch state for the temperature parse, overwritten for each "°C" element.
        /// </summary>
        private bool isConversionValid;
        private sbyte number;
        /// <summary>
        /// Null until the first element is read; after that it grows by one line per element.
        /// </summary>
        private string _csvStringFormat;
        private List<BatteryModuleViewModel> _ElementsVal;
        #endregion Private Members

        /// <summary>
        /// Gets or sets the connections.
        /// </summary>
        /// <value>The connections.</value>
        public List<ElementGaugeConnection> Connections
        {
            get { return _Connections; }
            set
            {
                // The comparison is by reference, so assigning a new list with the same contents
                // still raises the notification.
                if (_Connections != value)
                {
                    _Connections = value;
                    NotifyOfPropertyChange(() => Connections);
                }
            }
        }
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        /// <summary>
        /// Gets or sets the element list name.
        /// </summary>
        /// <value>The element list name.</value>
        public List<string> elementListName
        {
            get { return _elementListName; }
            set
            {
                if (_elementListName != value)
                {
                    _elementListName = value;
                    NotifyOfPropertyChange(() => elementListName);
                }
            }
        }
        /// <summary>
        /// Gets or sets the element list value.
        /// </summary>
        /// <value>The element list value.</value>
        public List<string> elementListValue
        {
            get { return _elementListValue; }
            set
            {
                if (_elementListValue != value)
                {
                    _elementListValue = value;
                    NotifyOfPropertyChange(() => elementListValue);
                }
            }
        }

        /// <summary>
        /// Gets the total number of modules.
        /// </summary>
        /// <value>The total number of modules.</value>
        public int totalNumberOfModules
        {
            // Read-only; only the constructor sets it.
            get { return _totalNumberOfModules; }

        }

        /// <summary>
        /// Gets or sets the reading value.
        /// </summary>
        /// <value>The reading value.</value>
        public string readingValue
        {
            get { return _readingValue; }
            set
            {
                if (_readingValue != value)
                {
                    _readingValue = value;
                    NotifyOfPropertyChange(() => readingValue);
                }
            }
        }
        /// <summary>
        /// Display string format of the element
        /// </summary>
        public string StringFormat
        {
            // Default if it is not available
            get { return _StringFormat ?? "{0:n}"; }
            set
            {
                if (_StringFormat != value)
                {
                    _StringFormat = value;
                    NotifyOfPropertyChange(() => StringFormat);
                }
            }
        }
        /// <summary>
        /// Battery guages view
        /// </summary>
        public CompositeGaugeViewModel BatteryGaugesView
        {
            get { return _BatteryGaugesView; }
            set
            {
                if (_BatteryGaugesView != value)
                {
                    _BatteryGaugesView = value;
                    NotifyOfPropertyChange(() => BatteryGaugesView);
                }
            }
        }
        /// <summary>
        /// Battery visibililty
        /// </summary>
        public bool IsBatteryVisible
        {
            get { return _IsBatteryVisible; }
            set
            {
                if (_IsBatteryVisible != value)
                {
                    _IsBatteryVisible = value;
                    NotifyOfPropertyChange(() => IsBatteryVisible);
                }
            }
        }
        /// <summary>
        /// Write CSV String format
        /// </summary>
        public string csvStringFormat
        {
            // Returns null when no element was read, for example when the device is missing or
            // unsupported.
            get { return _csvStringFormat; }
            set
            {
                if (_csvStringFormat != value)
                {
                    _csvStringFormat = value;
                    NotifyOfPropertyChange(() => csvStringFormat);
                }
            }
        }
        public List<BatteryModuleViewModel> ElementsVal
        {
            // Returns the items gathered by _itemHandler in the constructor, not _ElementsVal.
            get { return _itemHandler.Items; }
            set
            {
                if (_ElementsVal != value)
                {
                    _ElementsVal = value;
                    NotifyOfPropertyChange(() => ElementsVal);
                }
            }
        }
    }
}

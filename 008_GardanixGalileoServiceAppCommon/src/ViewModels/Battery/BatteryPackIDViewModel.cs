/*
 * Reads a battery pack's identity data: first the "BMS ID" device, then one "Module N ID" device
 * for each module the first read reports. Each element becomes both a name/value row and a
 * "name,value\n" line of CSV text. ReadDevice resets the rows and CSV text, and
 * ReadSelectedModule, called only from ReadDevice, appends to them. Serial numbers arrive as three
 * hex-encoded parts that are decoded to ASCII and joined when SN3 is seen. Manufacturing dates
 * arrive as packed 16-bit integers and are decoded to month/day/year text.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    using Device = Gardanix.Galileo.Library.MachineConfiguration.Device;

    public class BatteryPackIDViewModel : PropertyChangedBase
    {
        private ItemHandler _items;
        private int _numberOfModules;
        /// <summary>
        /// The three serial-number parts are shared by the pack read and every module read and are
        /// not cleared between them, so each holds the last decoded value until the next SN element
        /// overwrites it.
        /// </summary>
        private string _serialnumber1;
        private string _serialnumber2;
        private string _serialnumber3;

        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private MachineConfig _machineConfig;
        private IConfigTranslator _configTranslator;
        private MachineController _machineController;

        private BindableCollection<BatteryElementViewModel> _IDevices;
        private List<BatteryModuleViewModel> _IDevicesList;

        private string _csvStringFormatPackID;
        /// <summary>
        /// _serialnumber holds the last serial assembled, pack or module, while _bmsserialnumber is
        /// set only from the pack read.
        /// </summary>
        private string _serialnumber;
        private string _bmsserialnumber;

        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        private readonly object guard = new object();

        public BatteryPackIDViewModel(USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator, IConfigTranslator configTranslator)
        {
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _machineConfig = machineConfig;
            _configTranslator = configTranslator;

            IDevices = new BindableCollection<BatteryElementViewModel>();
            _items = new ItemHandler();

            // The designer passes no connection manager.
            if (connectionManager == null) return;
            connectionManager.DashboardAPI.IsEnabled = true;
            _machineController = new MachineController(connectionManager, machineConfig, eventAggregator);
        }

        public void BatteryPackIDRead()
        {
            ReadDevice(_machineConfig, _machineController, _configTranslator, "BMS ID");
        }

        /// <summary>
        /// Clears rows and CSV text, and then builds a BatteryElementViewModel for the named device
        /// if the controller supports it, converts its elements to rows and reads each module. If
        /// the device is unsupported, IDevicesList keeps its previous list while the CSV text is
        /// already empty.
        /// </summary>
        private void ReadDevice(
            MachineConfig machineConfig,
            MachineController machineController,
            IConfigTranslator configTranslator,
            string name,
            Func<Device, Element, object, bool> hideGaugeOnRead = null)
        {
            _items = new ItemHandler();
            // The backing fields are written directly here and below, so csvStringFormatPackID,
            // serialnumber and bmsserialnumber raise no change notification for these updates.
            _csvStringFormatPackID = string.Empty;

            if (machineController.SupportsDevice(name))
            {
                var view_model = new BatteryElementViewModel(machineConfig, machineController, configTranslator, name);
                _numberOfModules = view_model.totalNumberOfModules;

                // elementListName and elementListValue are read in parallel by position, so both
                // must list elements in the same order.
                for (int i = 0; i < view_model.elementListValue.Count; ++i)
                {
                    if (view_model.elementListName.ElementAt(i) == "SN1")
                    {
                        // SN1 and SN2 only update their fields, and the row appears when SN3 is
                        // reached, so SN3 must come after the other two to use this read's parts.
                        _serialnumber1 = HexStringToASCII(view_model.elementListValue.ElementAt(i));
                    }
                    else if (view_model.elementListName.ElementAt(i) == "SN2")
                    {
                        _serialnumber2 = HexStringToASCII(view_model.elementListValue.ElementAt(i).ToString());
                    }
                    else if (view_model.elementListName.ElementAt(i) == "SN3")
                    {
                        _serialnumber3 = HexStringToASCII(view_model.elementListValue.ElementAt(i));
                        // The parts are joined SN3 first: if SN3, SN2 and SN1 decode to "A1", "B2"
                        // and "C3", the serial is "A1B2C3".
                        _serialnumber = _serialnumber3 + _serialnumber2 + _serialnumber1;
                        _bmsserialnumber = _serialnumber3 + _serialnumber2 + _serialnumber1;
                        _csvStringFormatPackID = _csvStringFormatPackID + "BMS Serial Number" + "," + _serialnumber + "\n";
                        _items.Add(new BatteryModuleViewModel(null, "BMS Serial Number", _serialnumber));
                    }
                    else if (view_model.elementListName.ElementAt(i) == "BMS Manufacturing Date")
                    {
                        // Convert.ToInt32 parses the value text as a decimal number and throws on
                        // text that is not one.
                        string datemanufacturingbms = ConvertIntegerToDate(Convert.ToInt32(view_model.elementListValue.ElementAt(i)));
                        _csvStringFormatPackID = _csvStringFormatPackID + view_model.elementListName.ElementAt(i) + "," + datemanufacturingbms + "\n";
                        _items.Add(new BatteryModuleViewModel(null, view_model.elementListName.ElementAt(i), datemanufacturingbms));
                    }
                    else
                    {
                        _csvStringFormatPackID = _csvStringFormatPackID + view_model.elementListName.ElementAt(i) + "," + view_model.elementListValue.ElementAt(i) + "\n";
                        _items.Add(new BatteryModuleViewModel(null, view_model.elementListName.ElementAt(i), view_model.elementListValue.ElementAt(i)));
                    }
                }

                // Modules are numbered from 1, giving device names "Module 1 ID", "Module 2 ID"
                // and so on, and a count of 0 or less reads none.
                for (int i = 1; i <= _numberOfModules; i++)
                {
                    ReadSelectedModule(machineConfig, machineController, configTranslator, i, "Module " + i.ToString() + " ID");
                }


                // Any module read has already assigned this same list, so the setter's reference
                // check makes this line notify only when no module read reached its own
                // assignment.
                IDevicesList = _items.Items;

            }
        }

        /// <summary>
        /// Appends one module's elements to the rows and CSV text begun by ReadDevice. modulenumber
        /// labels the serial row and identifies the module's date element, and an unsupported
        /// module name adds nothing.
        /// </summary>
        private void ReadSelectedModule(
        MachineConfig machineConfig,
        MachineController machineController,
        IConfigTranslator configTranslator,
        int modulenumber,
        string name,
        Func<Device, Element, object, bool> hideGaugeOnRead = null)
        {
            if (machineController.SupportsDevice(name))
            {
                var view_model = new BatteryElementViewModel(machineConfig, machineController, configTranslator, name);

                for (int i = 0; i < view_model.elementListValue.Count; ++i)
                {
                    if (view_model.elementListName.ElementAt(i) == "SN1")
                    {
                        _serialnumber1 = HexStringToASCII(view_model.elementListValue.ElementAt(i));
                    }
                    else if (view_model.elementListName.ElementAt(i) == "SN2")
                    {
                        _serialnumber2 = HexStringToASCII(view_model.elementListValue.ElementAt(i).ToString());
                    }
                    else if (view_model.elementListName.ElementAt(i) == "SN3")
                    {
                        _serialnumber3 = HexStringToASCII(view_model.elementListValue.ElementAt(i));
                        // This is overwritten for each module, so after the loop it holds the last
                        // module's serial, and the pack serial remains only in _bmsserialnumber.
                        _serialnumber = _serialnumber3 + _serialnumber2 + _serialnumber1;
                        _csvStringFormatPackID = _csvStringFormatPackID + "Module " + modulenumber.ToString() + " Serial Number" + "," + _serialnumber + "\n";
                        _items.Add(new BatteryModuleViewModel(null, "Module " + modulenumber.ToString() + " Serial Number", _serialnumber));
                    }


                    else if (view_model.elementListName.ElementAt(i) == "Module " + modulenumber.ToString() + " Manufacturing Date")
                    {
                        string datemanufacturingmodule = ConvertIntegerToDate(Convert.ToInt32(view_model.elementListValue.ElementAt(i)));
                        _csvStringFormatPackID = _csvStringFormatPackID + view_model.elementListName.ElementAt(i) + "," + datemanufacturingmodule + "\n";
                        _items.Add(new BatteryModuleViewModel(null, view_model.elementListName.ElementAt(i), datemanufacturingmodule));
                    }
                    else
                    {
                        _csvStringFormatPackID = _csvStringFormatPackID + view_model.elementListName.ElementAt(i) + "," + view_model.elementListValue.ElementAt(i) + "\n";
                        _items.Add(new BatteryModuleViewModel(null, view_model.elementListName.ElementAt(i), view_model.elementListValue.ElementAt(i)));
                    }
                }

                // After the first module this assigns the same list again, so only the first
                // assignment in a ReadDevice call raises a change notification.
                IDevicesList = _items.Items;
            }
        }

        /// <summary>
        /// Decodes a 16-bit packed value: bits 0-4 are the day, bits 5-8 the month and bits 9-15
        /// the years after 1980, returned month first. Values of 65535 and above, or below zero,
        /// give "Invalid".
        /// </summary>
        private string ConvertIntegerToDate(int value)
        {
            int BigStartOfTime = 1980;

            if (value >= 65535 || value < 0)
            {
                return "Invalid";
            }

            // BitConverter uses machine byte order, and on a little-endian machine bytes[0] is the
            // low byte; for 0x5A6F the bytes are 0x6F and 0x5A.
            byte[] bytes = BitConverter.GetBytes(value);
            // Keeps the low five bits: 0x6F & 0x1F gives day 15.
            int day = Convert.ToInt16((bytes[0] & (~(0xFF << 5))));
            // Rebuilds the 16-bit value, keeps bits 0-8 and shifts out the day: (0x5A6F & 0x1FF)
            // >> 5 gives month 3.
            int month = Convert.ToInt16((((bytes[0] & (0xFF)) | ((bytes[1] & (0xFF)) << 8)) & (~(0xFF << 9))) >> 5);
            // Takes the top seven bits of the high byte: (0x5A & 0xFE) >> 1 gives 45, which is
            // added to 1980.
            int year = Convert.ToInt16(((bytes[1] & 0xFE) >> 1)) + BigStartOfTime;

            return month.ToString() + '/' + day.ToString() + '/' + year.ToString();
        }

        /// <summary>
        /// Turns each pair of hex digits into a byte and decodes the bytes as ASCII, returning "0"
        /// unchanged. 0xFF bytes are dropped and later bytes shift down, and unused slots stay zero
        /// and are trimmed, so "4142FF" gives "AB". An odd number of digits makes Substring throw.
        /// </summary>
        private string HexStringToASCII(string hexstring)
        {

            var bytes = new byte[hexstring.Length / 2];
            var j = 0;

            if (hexstring != "0")
            {
                for (int i = 0; i < hexstring.Length; i += 2)
                {
                    bytes[j] = Convert.ToByte(hexstring.Substring(i, 2), 16);
                    if (bytes[j] != 255) //255 character is end of string - cannot be displayed
                    {
                        j++;
                    }
                    else
                    {
                        // Zeroing the slot turns a trailing FF into a NUL, which the final Trim
                        // removes.
                        bytes[j] = 0;
                    }

                }
            }
            else { return "0"; }


            // Trim removes NULs only at the ends, and Encoding.ASCII turns bytes above 0x7F into
            // '?'.
            return Encoding.ASCII.GetString(bytes).Trim('\0');
        }


        public BindableCollection<BatteryElementViewModel> IDevices
        {
            get { return _IDevices; }
            set
            {
                if (_IDevices != value)
                {
                    _IDevices = value;
                    NotifyOfPropertyChange(() => IDevices);
                }
            }
        }

        /// <summary>
        /// The setter compares by reference, so reassigning the same list does not notify even
        /// after rows were added to it.
        /// </summary>
        public List<BatteryModuleViewModel> IDevicesList
        {
            get { return _IDevicesList; }
            set
            {
                if (_IDevicesList != value)
                {
                    _IDevicesList = value;
                    NotifyOfPropertyChange(() => IDevicesList);
                }
            }
        }

        public string csvStringFormatPackID
        {
            get
            {
                return _csvStringFormatPackID;
            }
            set
            {
                if (_csvStringFormatPackID != value)
                {
                    _csvStringFormatPackID = value;
                    NotifyOfPropertyChange(() => csvStringFormatPackID);
                }
            }
        }

        public string serialnumber
        {
            get
            {
                return _serialnumber;
            }
            set
            {
                if (_serialnumber != value)
                {
                    _serialnumber = value;
                    NotifyOfPropertyChange(() => serialnumber);
                }
            }
        }

        /// <summary>
        /// Holds the pack serial from the BMS ID read and is unaffected by module reads.
        /// </summary>
        public string bmsserialnumber
        {
            get
            {
                return _bmsserialnumber;
            }
            set
            {
                if (_bmsserialnumber != value)
                {
                    _bmsserialnumber = value;
                    NotifyOfPropertyChange(() => bmsserialnumber);
                }
            }
        }
    }
}

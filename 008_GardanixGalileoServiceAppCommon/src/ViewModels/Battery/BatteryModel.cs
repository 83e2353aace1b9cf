/*
 * Turns battery devices reported by a machine controller into two bindable views. Devices holds
 * one BatteryElementViewModel per supported device name. DevicesList flattens each element's
 * name/value pairs into BatteryModuleViewModel rows, collected through an ItemHandler. Both read
 * methods start a new ItemHandler and empty the CSV format text before reading, while Devices
 * keeps growing across calls. numberOfModules and csvStringFormat are filled as side effects of
 * the reads.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    public abstract class BatteryModel: PropertyChangedBase
    {
        public BatteryModel()
        {
            Devices = new BindableCollection<BatteryElementViewModel>();
            DevicesList = new List<BatteryModuleViewModel>();
            _items = new ItemHandler();
        }

        #region Properties

        /// <summary>
        /// Replaced at the start of each read, and DevicesList is assigned its Items after each
        /// supported device.
        /// </summary>
        ItemHandler _items;

        private BindableCollection<BatteryElementViewModel> _Devices;
        public BindableCollection<BatteryElementViewModel> Devices
        {
            get
            { return _Devices; }
            set
            {
                if (_Devices != value)
                {
                    _Devices = value;
                    NotifyOfPropertyChange(() => Devices);

                }
            }
        }

        private List<BatteryModuleViewModel> _DevicesList;
        public List<BatteryModuleViewModel> DevicesList
        {
            get { return _DevicesList; }
            set
            {
                if (_DevicesList != value)
                {
                    _DevicesList = value;
                    NotifyOfPropertyChange(() => DevicesList);
                }
            }
        }

        private int _numberOfModules;
        /// <summary>
        /// Set only by the read methods, directly on the field, so a change raises no property
        /// notification. After several devices it holds the count of the last supported one.
        /// </summary>
        public int numberOfModules
        {
            get { return _numberOfModules; }
        }

        private string _csvStringFormat;
        public string csvStringFormat
        {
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

        #endregion

        #region Methods

        public void ReadDevice(MachineConfig machineConfig, MachineController machineController, IConfigTranslator configTranslator, string name)
        {
            _items = new ItemHandler();
            // Written through the field here and in ReadMultipleDevices, so bindings to
            // csvStringFormat are not told of the new text.
            _csvStringFormat = string.Empty;
            // When the name is not supported, nothing is read and DevicesList keeps its previous
            // rows, although the handler and the CSV text have already been reset.
            if (machineController.SupportsDevice(name))
            {
                BatteryElementViewModel batEle = new BatteryElementViewModel(machineConfig, machineController, configTranslator, name);
                _csvStringFormat += batEle.csvStringFormat;
                _numberOfModules = batEle.totalNumberOfModules;
                // Pairs names and values by index: value i is shown under name i, so
                // elementListName needs at least as many entries as elementListValue.
                for (int i = 0; i < batEle.elementListValue.Count; i++)//Smash your list into the general list view
                {
                    _items.Add(new BatteryModuleViewModel(null, batEle.elementListName.ElementAt(i), batEle.elementListValue.ElementAt(i)));
                }
                DevicesList = _items.Items;
                // Devices is only appended to, so calling ReadDevice twice lists both elements.
                Devices.Add(batEle);
            }
        }

        /// <summary>
        /// Reads each supported name in order into one shared row handler, skipping unsupported
        /// names. Example: supported names A with 2 values and B with 3 values give 5 rows and two
        /// entries added to Devices, with numberOfModules taken from B.
        /// </summary>
        public void ReadMultipleDevices(MachineConfig machineConfig, MachineController machineController, IConfigTranslator configTranslator, List<string> name)
        {
            _items = new ItemHandler();
            DevicesList = new List<BatteryModuleViewModel>();
            _csvStringFormat = string.Empty;
            foreach (var c in name)
            {
                if (machineController.SupportsDevice(c))
                {
                    BatteryElementViewModel batEle = new BatteryElementViewModel(machineConfig, machineController, configTranslator, c);
                    _csvStringFormat += batEle.csvStringFormat;
                    _numberOfModules = batEle.totalNumberOfModules;
                    for (int i = 0; i < batEle.elementListValue.Count; i++)//Smash your list into the general list view
                    {
                        _items.Add(new BatteryModuleViewModel(null, batEle.elementListName.ElementAt(i), batEle.elementListValue.ElementAt(i)));
                    }
                    DevicesList = _items.Items;
                    Devices.Add(batEle);
                }
            }
        }
        #endregion
    }
}

/*
 * Builds a panel of linear gauges for one named device in the machine configuration and links each
 * gauge to an async read of one dashboard element. The constructor finds the device by name and
 * creates one hidden gauge per element in a shared CompositeGaugeViewModel. For each element it
 * also registers an ElementGaugeConnection whose delegate reads the value through the
 * MachineController, and it starts polling once they are all registered. Each read decides whether
 * its gauge is shown, or passes the value to the cell modem converter, and then sets the panel's
 * IsVisible to whether any gauge is visible.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gardanix.Galileo.API.Dashboard;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.PythonTesting;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.WPF.Converters;
using Gardanix.Galileo.WPF.ViewModels.Testing;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Home
{
    public class DeviceElementsViewModel : PropertyChangedBase
    {
        /// <summary>
        /// One connection per dashboard element, in the same order as the gauges added to
        /// GaugesView.
        /// </summary>
        private List<ElementGaugeConnection> _Connections;
        public List<ElementGaugeConnection> Connections
        {
            get { return _Connections; }
            set
            {
                if (_Connections != value)
                {
                    _Connections = value;
                    NotifyOfPropertyChange(() => Connections);
                }
            }
        }

        private string _Name;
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

        private CompositeGaugeViewModel _GaugesView;
        public CompositeGaugeViewModel GaugesView
        {
            get { return _GaugesView; }
            set
            {
                if (_GaugesView != value)
                {
                    _GaugesView = value;
                    NotifyOfPropertyChange(() => GaugesView);
                }
            }
        }

        private bool _IsVisible;
        public bool IsVisible
        {
            get { return _IsVisible; }
            set
            {
                if (_IsVisible != value)
                {
                    _IsVisible = value;

                    // IsVisible is also set from inside the read callbacks. A
                    // TaskCanceledException raised while sending the change notification is
                    // ignored, so the field keeps its new value and the callback still returns its
                    // reading.
                    try
                    {
                        NotifyOfPropertyChange(() => IsVisible);
                    }
                    catch (TaskCanceledException) { }
                }
            }
        }

        public DeviceElementsViewModel(CellModemDetailsConverter cellModemDetailsConverter,
                                       MachineConfig machineConfig,
                                       MachineController machineController,
                                       IConfigTranslator configTranslator,
                                       string name,
                                       Func<Library.MachineConfiguration.Device, Element, object, bool> hideGaugeOnRead = null)
        {
            GaugesView = new CompositeGaugeViewModel(Enumerable.Empty<GaugeViewModel>()) { Margin = 4 };
            Name = name;
            Connections = new List<ElementGaugeConnection>();

            // Only an exact name match is accepted. With no match, no gauges are built, Name keeps
            // the passed text, and IsVisible ends up false.
            var device = machineConfig.Devices.FirstOrDefault(d => d.Name == name);
            if (device != null)
            {
                Name = device.DisplayName;

                // If the controller does not support the device, the panel keeps its display name
                // and stays visible but has no gauges and no polling.
                if (machineController.SupportsDevice(name))
                {
                    foreach (var element in device.Dashboard.Elements)
                    {
                        GaugeViewModel gauge;

                        // The cell modem converter is given the shared gauge view and supplies the
                        // gauge titles. It is used only when the name is exactly "Cell Modem" and
                        // a converter was passed in.
                        if (name == "Cell Modem" && cellModemDetailsConverter != null)
                        {
                            cellModemDetailsConverter.GaugesView = GaugesView;
                            gauge = new GaugeViewModel(configTranslator, cellModemDetailsConverter.TranslateGaugeTitle(element.DisplayName), element.Minimum, element.Maximum, GaugeType.Linear, element.DisplayFormat);
                        }
                        else
                            gauge = new GaugeViewModel(configTranslator, element.DisplayName, element.Minimum, element.Maximum, GaugeType.Linear, element.DisplayFormat);

                        // Every gauge starts hidden and is shown only after a read decides it
                        // should be.
                        gauge.IsVisible = false;
                        GaugesView.AddGauge(gauge);

                        Connections.Add(new ElementGaugeConnection(gauge, async () =>
                        {
                            var rows = machineController.ReadValueAsync(device.Name, element.Name);

                            var value = await rows;

                            if (name == "Cell Modem" && cellModemDetailsConverter != null)
                            {
                                // For the cell modem, the converter produces the returned value,
                                // and this branch does not set the gauge's visibility.
                                value = cellModemDetailsConverter.Transform(gauge, value);
                            }
                            else
                            {
                                // Shown only when the read gave a real value and the optional
                                // predicate does not ask to hide it. For example, with no
                                // predicate a reading of 12.5 shows the gauge, and
                                // ElementNull.Value hides it.
                                gauge.IsVisible = (value != ElementNull.Value && (hideGaugeOnRead == null || !hideGaugeOnRead(device, element, value)));
                            }

                            // The panel's visibility follows its gauges: once every gauge is
                            // hidden, the whole panel hides.
                            IsVisible = GaugesView.Gauges.Any(g => g.IsVisible);

                            return value;
                        }));
                    }

                    machineController.StartPolling(name);
                }
            }

            // Any device found makes the panel visible at first, before any read has run. Later
            // reads replace this with the any-gauge-visible result.
            IsVisible = device != null;
        }
    }
}

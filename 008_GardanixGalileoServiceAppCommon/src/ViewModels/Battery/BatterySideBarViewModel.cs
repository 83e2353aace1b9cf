/*
 * Provides the sidebar for the battery screen. It keeps the battery view model, application
 * options and USB connection manager it is given. It exposes the battery view model through
 * BatteryView and holds a BatterySelectionIsVisible flag that starts true.
 */
using Caliburn.Micro;
using System.Windows;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery
{
    using Library.Application;
    using Library.MachineConfiguration;
    using MachineInteraction;
    using PythonTesting;
    using Providers;
    using WPF.ViewModels;
    using WPF.ViewModels.Testing;
    using WPF;

    public class BatterySideBarViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Returned unchanged by BatteryView, so the sidebar binds to the same battery view model
        /// instance that created it.
        /// </summary>
        BatteryViewModel _batteryViewModel ;
        IApplicationOptionsProvider _applicationOptions;
        USBConnectionManager _connectionManager;

        public BatterySideBarViewModel(BatteryViewModel batteryViewModel,
                                        IApplicationOptionsProvider applicationOptions,
                                        USBConnectionManager connectionManager)
        {
            _batteryViewModel = batteryViewModel;
            _applicationOptions = applicationOptions;
            // Visibility is set after the references are stored, and its setter raises a
            // notification because the field starts false.
            _connectionManager = connectionManager;
            /// Default view on when Galileo connected.
            BatterySelectionIsVisible = true;
        }



        /// <summary>
        /// Gets the battery view model.
        /// </summary>
        public BatteryViewModel BatteryView
        {
            get
            {
                return _batteryViewModel;
            }
        }

        private bool _BatterySelectionIsVisible;
        public bool BatterySelectionIsVisible
        {
            get { return _BatterySelectionIsVisible; }
            set
            {
                // Notifies only on an actual change, so assigning the same value again raises
                // nothing.
                if(_BatterySelectionIsVisible != value)
                {
                    _BatterySelectionIsVisible = value;
                    NotifyOfPropertyChange(() => BatterySelectionIsVisible); 
                }
            }
        }
    }
}

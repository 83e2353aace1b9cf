/*
 * Keeps one USB connection to a machine and exposes one API object per device protocol. Connect
 * opens the device with a live router, registers every API on it, then runs a chain of callbacks:
 * the general handshake enables the protocols the device offers, system info is read, the machine
 * config is loaded, the drive API is chosen from the device modules and a profile ID is read. The
 * last step starts cached background lookups for firmware, log and IoT options under one lock,
 * then either runs a pending reconnect callback or publishes DeviceConnectedEvent. Attach and
 * detach events from the aggregator drive automatic connecting and disconnecting, and the wait
 * callbacks let a caller outlast a device reset.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.USB;
using System;
using Gardanix.Galileo.API.Config;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.API;
using Gardanix.Galileo.API.IDrive;
using Gardanix.Galileo.API.C3;
using Gardanix.Galileo.API.Roboteq;
using Gardanix.Galileo.API.General;
using Gardanix.Galileo.API.Dashboard;
using Gardanix.Galileo.API.Control;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.Datalog;
using System.Threading.Tasks;

namespace Gardanix.Galileo.MachineInteraction
{
    /// <summary>
    /// Subscribes itself in the constructor, so the two Handle methods receive attach and detach
    /// events for as long as the aggregator holds this instance.
    /// </summary>
    public class USBConnectionManager :
        IHandle<DeviceDetachedEvent>,
        IHandle<DeviceAttachedEvent>
    {
        //====================================================================
        //API Routing
        //====================================================================
        private USBConnection _connectedDevice;
        /// <summary>
        /// These stay null until a Connect reaches an opened device. Each such Connect replaces
        /// them, and Disconnect only disables them, so the public properties can still return the
        /// previous session's objects with IsEnabled false.
        /// </summary>
        private TerminalAPI _terminalAPI;
        private SystemAPI _systemAPI;
        private ConfigAPI _configAPI;
        private IDriveAPI _iDriveAPI;
        private C3API _c3API;
        private RoboteqAPI _roboteqAPI;
        private GeneralAPI _generalAPI;
        private DashboardAPI _dashboardAPI;
        private ControlAPI _controlAPI;
        private FirmwareAPI _firmwareAPI;
        private DatalogAPI _datalogAPI;
        //====================================================================

        private Action _reconnectAction;
        private Action _disconnectAction;
        private IEventAggregator _eventAggregator;
        private IApplicationResourcesManager _resources;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private FirmwarePackageHandler _firmwarePackageHandler;
        /// <summary>
        /// Remembers that polling was requested, so a later connect restarts it as soon as the
        /// dashboard protocol is enabled.
        /// </summary>
        private bool _isErrorPolling;
        /// <summary>
        /// The connect callback reads both values after protocol discovery. They stay as set until
        /// SetUSBDelay is called again.
        /// </summary>
        private bool _delayUSBConnection;
        private int _resetTimer;
        /// <summary>
        /// Guards creation and clearing of the three cached task fields below.
        /// </summary>
        private object firmwarelock = new object();
        private bool _isLionPackInstalled;
        private bool _isHerculesBoard;
        private bool _isLogOptionAvailable;
        private bool _transferHoursMeters;
        /// <summary>
        /// Set at the start of Connect and cleared either at the very end of the connect sequence
        /// or by Disconnect. While it is set, further Connect calls return without effect.
        /// </summary>
        private bool _isConnecting;

        /// <summary>
        /// Null means no lookup has started. The Get methods create a task once and then return
        /// that same task, even after it finishes, until the connect sequence sets the fields back
        /// to null.
        /// </summary>
        private Task<PackageManifest> _getLatestFirmwareTask;
        private Task<bool> _getLogOptionTask;
        private Task<bool> _getIotOptionTask;

        public USBConnectionManager(IEventAggregator eventAggregator, IApplicationResourcesManager resources, ITextTranslator translator,
            IDialogService dialogService, FirmwarePackageHandler firmwarePackageHandler)
        {
            _eventAggregator = eventAggregator;
            _resources = resources;
            _translator = translator;
            _dialogService = dialogService;
            _firmwarePackageHandler = firmwarePackageHandler;
            // Registers the Handle methods. The flags below repeat the default field values.
            _eventAggregator.Subscribe(this);
            _delayUSBConnection = false;
            _resetTimer = 0;
            _isLionPackInstalled = false;
            _isLogOptionAvailable = false;
            _transferHoursMeters = false;
            _isHerculesBoard = false;
        }
        public MachineConfig MachineConfig { get; private set; }
        /// <summary>
        /// Null when there is no device object, so every property built on it is false or null
        /// before a connect and after a disconnect.
        /// </summary>
        public USBDeviceInfo ConnectionInfo { get { return _connectedDevice == null ? null : _connectedDevice.ConnectionInfo; } }
        public bool IsConnected { get { return _connectedDevice != null && _connectedDevice.IsConnected; } }
        /// <summary>
        /// True from WaitForReconnection until the connect sequence consumes the callback or the
        /// wait is cancelled.
        /// </summary>
        public bool WaitingForReconnect { get { return _reconnectAction != null; } }
        private bool WaitingForDisconnect { get { return _disconnectAction != null; } }
        public TerminalAPI TerminalAPI { get { return _terminalAPI; } }
        public SystemAPI SystemAPI { get { return _systemAPI; } }
        public ConfigAPI ConfigAPI { get { return _configAPI; } }
        public IDriveAPI IDriveAPI { get { return _iDriveAPI; } }
        public C3API C3API { get { return _c3API; } }
        public RoboteqAPI RoboteqAPI { get { return _roboteqAPI; } }
        public DashboardAPI DashboardAPI { get { return _dashboardAPI; } }
        public ControlAPI ControlAPI { get { return _controlAPI; } }
        public FirmwareAPI FirmwareAPI { get { return _firmwareAPI; } }
        public DatalogAPI DatalogAPI { get { return _datalogAPI; } }

        /// <summary>
        /// Classification depends on the resources manager's model lists for the product name. All
        /// three are false without a device.
        /// </summary>
        public bool IsBlankBoard { get { return ConnectionInfo != null && _resources.IsBlankModel(ConnectionInfo.Product); } }
        public bool IsNewBoard { get { return ConnectionInfo != null && _resources.IsNewModel(ConnectionInfo.Product); } }
        public bool IsNewOrBlankBoard { get { return IsBlankBoard || IsNewBoard; } }
        /// <summary>
        /// Takes effect on the next connect sequence, which sleeps for resetTimerInMilliseconds
        /// after protocol discovery while isDelayingUSBConnection is true.
        /// </summary>
        public void SetUSBDelay(bool isDelayingUSBConnection, int resetTimerInMilliseconds)
        {
            _delayUSBConnection = isDelayingUSBConnection;
            _resetTimer = resetTimerInMilliseconds;
        }
        
        /// <summary>
        /// These flags are filled in by the connect sequence and its background lookups and reset
        /// by Disconnect. IoT availability reflects the response checked in CheckTheIrisResponse.
        /// </summary>
        public bool IsLiOnPackOptionAvailable { get { return _isLionPackInstalled; } }
        public bool IsIoTCloudOptionAvailable { get { return _isHerculesBoard; } }
        public bool IsLogOptionAvailable { get { return _isLogOptionAvailable; } }
        public bool TransferHoursMeters { get { return _transferHoursMeters; } set { _transferHoursMeters = value; } }

        /// <summary>
        /// Set from device reads during connect. They are not reset on Disconnect, and a read that
        /// returns nothing leaves the old value.
        /// </summary>
        public ushort IDriveProfileID { get; private set; }
        public ushort C3ProfileID { get; private set; }
        public ushort RoboteqProfileID { get; private set; }

        /// <summary>
        /// Returns immediately if a connect sequence is already running. Most of the work happens
        /// in nested callbacks after this method returns, and those callbacks clear _isConnecting
        /// at the end.
        /// </summary>
        public void Connect(USBDeviceInfo deviceInfo)
        {
            if (_isConnecting)
            {
                return;
            }

            _isConnecting = true;
            //set up all the API stuff
            var liveRouter = new Router();


            // The device is bound to liveRouter, which later receives every API as a processor so
            // that incoming data reaches them. Each API sends through its own Router wrapping the
            // device.
            _connectedDevice = USBManager.Connect(deviceInfo, liveRouter);

            // The device is already open at this point, so the failure path must call Disconnect
            // to close it. Disconnect also clears _isConnecting.
            var machines = _resources.FindAllMachineConfigs();
            if (machines.Count == 0)
            {
                DebugMessage.Log(DebugMessageType.Error, "Failed to find any Machine Configs. Please update your Resources in the Software Center");
                _dialogService.ShowPrompt("Failed to find any Machine Configs. Please update your Resources in the Software Center");
                Disconnect();
                return;
            }

            // All further setup depends on the device having opened. The API objects from a
            // previous session are kept otherwise.
            if (_connectedDevice.IsConnected)
            {
                _generalAPI = new GeneralAPI(new Router(_connectedDevice), _eventAggregator);
                _terminalAPI = new TerminalAPI(new Router(_connectedDevice), _eventAggregator);
                _systemAPI = new SystemAPI(new Router(_connectedDevice), _eventAggregator);
                _dashboardAPI = new DashboardAPI(new Router(_connectedDevice), _eventAggregator);
                _controlAPI = new ControlAPI(new Router(_connectedDevice), _eventAggregator);
                _configAPI = new ConfigAPI(new Router(_connectedDevice), _eventAggregator);
                _iDriveAPI = new IDriveAPI(new Router(_connectedDevice), _eventAggregator);
                _c3API = new C3API(new Router(_connectedDevice), _eventAggregator);
                _roboteqAPI = new RoboteqAPI(new Router(_connectedDevice), _eventAggregator);
                _firmwareAPI = new FirmwareAPI(new Router(_connectedDevice), _eventAggregator);
                _datalogAPI = new DatalogAPI(new Router(_connectedDevice), _eventAggregator);

                liveRouter.AddProcessor(_generalAPI);
                liveRouter.AddProcessor(_terminalAPI);
                liveRouter.AddProcessor(_systemAPI);
                liveRouter.AddProcessor(_dashboardAPI);
                liveRouter.AddProcessor(_controlAPI);
                liveRouter.AddProcessor(_configAPI);
                liveRouter.AddProcessor(_c3API);
                liveRouter.AddProcessor(_roboteqAPI);
                liveRouter.AddProcessor(_iDriveAPI);
                liveRouter.AddProcessor(_firmwareAPI);
                liveRouter.AddProcessor(_datalogAPI);

                // Only the general API is enabled before the handshake. The other APIs are enabled
                // from the protocol list the device reports.
                _generalAPI.IsEnabled = true;

                _generalAPI.Disconnect();

                // During a reconnect, subscribers see no connecting event, and later no connected
                // event either. Instead the reconnect callback runs.
                if (!WaitingForReconnect)
                {
                    _eventAggregator.PublishOnCurrentThread(new DeviceConnectingEvent());
                }

                // This callback runs after the handshake has filled AvailableProtocols.
                _generalAPI.Connect(() =>
                {
                    // Dashboard enabling is deferred until system info has been read inside
                    // GetAllInfo's callback.
                    var dashboardAPIEnabled = false;

                    // Each reported ID is compared against every known protocol ID, and unknown
                    // IDs are ignored. C3 and Roboteq are not enabled here. They are chosen later
                    // from the device modules.
                    foreach (var availableProtocol in _generalAPI.AvailableProtocols)
                    {
                        if (availableProtocol == GeneralAPI.TERMINAL_PROTOCOL_ID)
                        {
                            TerminalAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.SYSTEM_PROTOCOL_ID)
                        {
                            SystemAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.FIRMWARE_UPDATE_PROTOCOL_ID)
                        {
                            FirmwareAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.CONFIG_PROTOCOL_ID)
                        {
                            ConfigAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.IDRIVE_PROTOCOL_ID)
                        {
                            IDriveAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.CONTROL_PROTOCOL_ID)
                        {
                            ControlAPI.IsEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.DASHBOARD_PROTOCOL_ID)
                        {
                            dashboardAPIEnabled = true;
                        }
                        if (availableProtocol == GeneralAPI.DATALOG_PROTOCOL_ID)
                        {
                            DatalogAPI.IsEnabled = true;
                        }
                    }

                    // Blocks the thread running this callback for the configured reset time before
                    // system info is requested.
                    if (_delayUSBConnection)
                    {
                        Thread.Sleep(_resetTimer); //only should be set if connection after reset firmware
                    }

                    // Loading the machine config, reading the profile and publishing
                    // DeviceConnectedEvent all happen only when the device offers the system
                    // protocol.
                    if (SystemAPI.IsEnabled)
                    {
                        SystemAPI.GetAllInfo(() =>
                        {
                            // Polling is restarted only if StartErrorPolling was requested earlier
                            // and the device offers the dashboard protocol.
                            if (dashboardAPIEnabled)
                            {
                                _dashboardAPI.IsEnabled = true;
                                if (_isErrorPolling)
                                {
                                    DashboardAPI.StartErrorPolling();
                                }
                            }

                            // MachineConfig may be null after this. Every branch below then skips
                            // the profile reads but still reaches afterReadIDriveProfileID.
                            LoadMachineConfig();

                            // The final step shared by every branch below. Each path calls it
                            // exactly once, directly or from a read callback.
                            Action afterReadIDriveProfileID = () =>
                            {
                                lock (firmwarelock)
                                {

                                    // Cleared under the lock so that the calls below start fresh
                                    // lookups for the newly connected device instead of returning
                                    // tasks from a previous session.
                                    _getLatestFirmwareTask = null; //clear last task so latest firmware is requeried
                                    _getIotOptionTask = null;
                                    _getLogOptionTask = null;
                                }
                                //this is to proactively get the latest firmware from the available resources folder only(not from server because it downloads locks it for seconds blocks, only to find the same version is installed already)
                                GetLatestFirmware(); //keep this method outside of the task queue, so that other tasks can use the cached reference without blocking this task
                              
                                // Starts the log-option task. That task chains GetIotOption when
                                // the log option turns out to be available.
                                GetLogOption();//also move this method outside of the task queue, so that other stuff are not blocked by it
                                // Together these lines block the callback thread for 5.5 seconds
                                // before the connection is announced. Because _isConnecting is
                                // cleared only afterwards, any Connect arriving during the wait is
                                // ignored.
                                Thread.Sleep(5000);
                                Thread.Sleep(500); //sleep for a bit to try and avoid issues with firmware reset

                                // The field is cleared before the callback runs, so a callback
                                // that calls WaitForReconnection again keeps its new action.
                                if (_reconnectAction != null)
                                {
                                    var reconnectAction = _reconnectAction;
                                    _reconnectAction = null;
                                    reconnectAction();
                                }
                                else
                                {
                                    // Published on a background thread and only for a fresh
                                    // connection. A reconnect runs the stored callback instead.
                                    _eventAggregator.PublishOnBackgroundThread(new DeviceConnectedEvent());
                                }
                                _isConnecting = false;
                            };

                            // With the iDrive protocol offered and a config loaded, the modules
                            // are checked in the order iDrive, C3, Roboteq. For example, if iDrive
                            // is offered but the modules list only the C3 device ID, the second
                            // branch runs: C3 is enabled, iDrive is disabled and the C3 profile is
                            // read.
                            if (IDriveAPI.IsEnabled && MachineConfig != null)
                            {
                                // An iDrive device in any module selects the iDrive path. Roboteq
                                // and C3 stay disabled, and the profile ID is read from the
                                // config's storage tag.
                                if (SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == SystemAPI.IDRIVE_DEVICE_ID)))
                                {//old boards
                                    RoboteqAPI.IsEnabled = false;
                                    C3API.IsEnabled = false;
                                    if (IDriveAPI.IsEnabled && MachineConfig != null)
                                    {
                                        var parameter = new IDriveParameter();
                                        parameter.Tag = MachineConfig.IDriveProfileStorageTag;
                                        IDriveAPI.ReadParameters(new List<IDriveParameter> { parameter}, parameters =>
                                        {
                                            if (parameters.Any())
                                            {
                                                IDriveProfileID = parameters.First().Value;
                                            }
                                            afterReadIDriveProfileID();
                                        });
                                    }
                                }
                                else if (MachineConfig != null && SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == SystemAPI.XR2_C3_DEVICE_ID)))
                                {//new c3 products
                                    RoboteqAPI.IsEnabled = false;
                                    C3API.IsEnabled = true;
                                    IDriveAPI.IsEnabled = false;
                                    if (MachineConfig != null)
                                    {
                                        var readParameter = new C3Parameter();
                                        readParameter.Tag = MachineConfig.C3ProfileStorageTag;
                                        // If the read returns no parameters, or the first value
                                        // equals 57005, a "C3 is not connected" fault is raised.
                                        // In the 57005 case the value is still stored in
                                        // C3ProfileID. The finish step runs in every case.
                                        C3API.ReadParameters(new List<C3Parameter> { readParameter }, parameters =>
                                        {
                                            if(parameters.Any()) {
                                                if(parameters.First().Value == 57005)
                                                {
                                                    readParameter.IsOnline = true;
                                                    _eventAggregator.RaiseApplicationFault(string.Format("C3 is not connected."));
                                                }else
                                                {
                                                    readParameter.IsOnline = false;
                                                }
                                                C3ProfileID = parameters.First().Value;
                                            }else
                                            {
                                                readParameter.IsOnline = false;
                                                _eventAggregator.RaiseApplicationFault(string.Format("C3 is not connected."));
                                            }
                                            afterReadIDriveProfileID();
                                        });
                                    }
                                }else if (MachineConfig != null && SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == SystemAPI.XR2_ROBOTEQ_DEVICE_ID)))
                                {
                                    // Roboteq boards have no profile read, so the sequence
                                    // finishes immediately.
                                    RoboteqAPI.IsEnabled = true;
                                    C3API.IsEnabled = false;
                                    IDriveAPI.IsEnabled = false;
                                    if (MachineConfig != null)
                                    {
                                        afterReadIDriveProfileID();
                                    }
                                }else
                                {
                                    // No known drive device, so the sequence finishes without a
                                    // profile read.
                                    afterReadIDriveProfileID();
                                }
                            }
                            else
                            {
                                // Same module checks as above without the iDrive case. This path
                                // is taken when the iDrive protocol is not offered or no config
                                // was loaded. Without a config, it ends in the last else.
                                if (MachineConfig != null && SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == SystemAPI.XR2_C3_DEVICE_ID)))
                                {//new c3 products
                                    RoboteqAPI.IsEnabled = false;
                                    C3API.IsEnabled = true;
                                    IDriveAPI.IsEnabled = false;
                                    if (MachineConfig != null)
                                    {
                                        var readParameter = new C3Parameter();
                                        readParameter.Tag = MachineConfig.C3ProfileStorageTag;

                                        C3API.ReadParameters(new List<C3Parameter> { readParameter }, parameters =>
                                        {
                                            if (parameters.Any())
                                            {
                                                if (parameters.First().Value == 57005)
                                                {
                                                    readParameter.IsOnline = true;
                                                    _eventAggregator.RaiseApplicationFault(string.Format("C3 is not connected."));
                                                }
                                                else
                                                {
                                                    readParameter.IsOnline = false;
                                                }
                                                C3ProfileID = parameters.First().Value;
                                            }
                                            else
                                            {
                                                readParameter.IsOnline = false;
                                                _eventAggregator.RaiseApplicationFault(string.Format("C3 is not connected."));
                                            }
                                            afterReadIDriveProfileID();
                                        });
                                    }
                                }
                                else if (MachineConfig != null && SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == SystemAPI.XR2_ROBOTEQ_DEVICE_ID)))
                                {
                                    RoboteqAPI.IsEnabled = true;
                                    C3API.IsEnabled = false;
                                    IDriveAPI.IsEnabled = false;
                                    if (MachineConfig != null)
                                    {
                                        afterReadIDriveProfileID();
                                    }
                                }
                                else
                                {
                                    afterReadIDriveProfileID();
                                }
                            }

                            //Check if the machine has the LI-ON pack is installed on the specific machine
                            if (ConfigAPI.IsEnabled && MachineConfig != null) //If you open the app with no machine connected this will fail
                            {
                                // Only an exception leads to another attempt. A completed request
                                // or an empty match ends the loop at once. For example, three
                                // exceptions count tries down 3, 2, 1, 0, and the flag ends up
                                // false.
                                uint tries = 3;
                                while (tries > 0)
                                {
                                    try
                                    {
                                        // Matches the parameter name exactly. If the config has no
                                        // such parameter, the flag keeps its current value.
                                        List<Parameter> lionList = MachineConfig.Parameters.Where(p => p.Name.Equals("Li-Ion Battery Pack")).ToList();

                                        if (lionList.Count != 0)
                                        {
                                            _configAPI.ReadParameters(lionList, parameters =>
                                            {
                                                // Any matched parameter with a non-zero value sets
                                                // the flag. This callback never sets it back to
                                                // false.
                                                if(parameters.Any(p => Convert.ToInt32(p.ActualValue) != 0))
                                                {
                                                    _isLionPackInstalled = true;
                                                }
                                            });
                                            break;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        
                                        if (--tries <= 0)
                                        {
                                            _isLionPackInstalled = false;
                                        }
                                    }
                                }
                            }
                            return;
                        },true);
                    }

                    return;
                });
            }
        }

        /// <summary>
        /// Sets the IoT flag to true only when the first response byte is 1, and to false for any
        /// other first byte.
        /// </summary>
        private void CheckTheIrisResponse(byte[] bytes, bool status)
        {
            if (bytes.First().Equals(1))
            {
                _isHerculesBoard = true;
            }
            else
            {
                _isHerculesBoard = false;
            }
        }

        /// <summary>
        /// Does nothing when no device is connected, so no polling is remembered for a later
        /// connect.
        /// </summary>
        public void StartErrorPolling()
        {
            if (IsConnected)
            {
                _isErrorPolling = true;
                DashboardAPI.StartErrorPolling();
            }
        }

        /// <summary>
        /// Clears the remembered request whether or not a device is connected.
        /// </summary>
        public void StopErrorPolling()
        {
            _isErrorPolling = false;
            DashboardAPI.StopErrorPolling();
        }

        /// <summary>
        /// Wait requests are mutually exclusive. A second call of the same kind overwrites the
        /// earlier callback.
        /// </summary>
        public void WaitForReconnection(Action callback)
        {
            if (_disconnectAction != null)
            {
                throw new InvalidOperationException("Can't wait for reconnect and disconnect at the same time.");
            }
            _reconnectAction = callback;
        }
        public void CancelWaitForReconnection()
        {
            _reconnectAction = null;
        }

        /// <summary>
        /// Throws if a reconnect wait is pending. The callback runs from the detach handler when
        /// this device's path disappears.
        /// </summary>
        public void WaitForDisconnection(Action callback)
        {
            if (_reconnectAction != null)
            {
                throw new InvalidOperationException("Can't wait for reconnect and disconnect at the same time.");
            }
            _disconnectAction = callback;
        }
        public void CancelWaitForDisconnection()
        {
            _disconnectAction = null;
        }

        /// <summary>
        /// When a device is connected, closes it, disables every API and resets the option flags.
        /// In every case it clears _isConnecting, the pending disconnect callback and
        /// MachineConfig. Passing false keeps a pending reconnect callback for a later connect.
        /// </summary>
        public void Disconnect(bool cancelReconnect = true)
        {
            if (IsConnected)
            {
                // The device is closed before the APIs are disabled and the device object is
                // disposed.
                _connectedDevice.Disconnect();

                ConfigAPI.IsEnabled = false;
                ControlAPI.IsEnabled = false;
                DashboardAPI.IsEnabled = false;
                FirmwareAPI.IsEnabled = false;
                _generalAPI.IsEnabled = false;
                IDriveAPI.IsEnabled = false;
                C3API.IsEnabled = false;
                RoboteqAPI.IsEnabled = false;
                SystemAPI.IsEnabled = false;
                TerminalAPI.IsEnabled = false;
                DatalogAPI.IsEnabled = false;
                // The cached lookup tasks are not cleared here. They are replaced during the next
                // connect sequence.
                _isLogOptionAvailable = false;
                _isLionPackInstalled = false;
                _isHerculesBoard = false;

                if (_connectedDevice != null)
                {
                    _connectedDevice.Dispose();
                }
                _connectedDevice = null;
                // Published only when a connected device was actually closed.
                _eventAggregator.PublishOnCurrentThread(new DeviceDisconnectedEvent());
            }
            _isConnecting = false;

            if (cancelReconnect)
            {
                CancelWaitForReconnection();
            }
            CancelWaitForDisconnection();
            // Cleared even when no device was connected.
            MachineConfig = null;
        }

        /// <summary>
        /// A device is picked automatically only when exactly one Gardanix device is present. With
        /// zero or several devices, nothing happens.
        /// </summary>
        public void TryConnectGardanixDevice()
        {
            // While a reconnect is awaited, a new connect is attempted even if IsConnected is
            // still true.
            if (IsConnected && !WaitingForReconnect)
            {
                return;
            }

            // The doc comment applies here: with two devices attached, for example, nothing
            // connects until one is removed.
            if (USBManager.GardanixDevices.Count == 1)
            {
                Connect(USBManager.GardanixDevices.First());
            }           
        }

        /// <summary>
        /// Reacts only when the connected device's path no longer appears in the device list, so
        /// detaching some other device has no effect.
        /// </summary>
        public void Handle(DeviceDetachedEvent message)
        {
            if (_connectedDevice != null && !USBManager.GardanixDevices.Any(d => d.DevicePath == _connectedDevice.ConnectionInfo.DevicePath))
            {
                // A pending disconnect callback takes precedence over disconnecting. While a
                // reconnect is awaited, nothing happens, so the next attach can reconnect and run
                // the reconnect callback.
                if (_disconnectAction != null)
                {
                    var disconnectAction = _disconnectAction;
                    _disconnectAction = null;
                    disconnectAction();
                }
                // If the device doesn't exist anymore, disconnect.
                else if (!WaitingForReconnect)
                {
                    Disconnect(false);
                }
            }
        }

        /// <summary>
        /// Any attach triggers an automatic connect attempt under the rules of
        /// TryConnectGardanixDevice.
        /// </summary>
        public void Handle(DeviceAttachedEvent message)
        {
            TryConnectGardanixDevice();
        }

        /// <summary>
        /// Looks up the config by product name and product ID. On failure it logs and raises a
        /// translated fault with the PID in hex, for example 6699 shown as 1A2B, and then still
        /// assigns the null result.
        /// </summary>
        private void LoadMachineConfig()
        {
            MachineConfig mc;
            if (!_resources.TryLoadMachineConfig(ConnectionInfo.Product, ConnectionInfo.ProductID, out mc))
            {
                DebugMessage.Log(DebugMessageType.Error, string.Format("Failed to find a Machine Config for Product: {0} and PID: {1}", ConnectionInfo.Product, ConnectionInfo.ProductID.ToString("X")));
                _eventAggregator.RaiseApplicationFault(string.Format(_translator.GetTranslation("Messages.CouldNotLoadMachineConfigurationForModelFormat", "Could not load machine configuration for model {0} and PID ({1})."), ConnectionInfo.Product, ConnectionInfo.ProductID.ToString("X")));
            }
            MachineConfig = mc;
            // The dashboard receives the system info together with the possibly null config.
            DashboardAPI.SetMachineInfo(SystemAPI.SystemInfo, MachineConfig);
        }

        /// <summary>
        /// Returns one shared task per connect sequence. Repeated calls get the same task,
        /// including a finished one. The task yields null when no config is loaded, otherwise the
        /// manifest produced by the loader from the config, serial number and system info.
        /// </summary>
        public Task<PackageManifest> GetLatestFirmware()
        {
            lock (firmwarelock)
            {
                if (_getLatestFirmwareTask == null)
                {
                    _getLatestFirmwareTask = Task.Factory.StartNew(() =>
                    {
                        if (MachineConfig == null)
                        {
                            return null;
                        }
                        PackageManifest manifest;
                        FirmwareProgrammer.TryLoadLatestFirmwarePackage(
                            MachineConfig,
                            SystemAPI.SystemInfo.MachineSerialNumber,
                            SystemAPI.SystemInfo,
                            _firmwarePackageHandler,
                            false,
                            out manifest);
                        return manifest;
                    });
                }
            }
            return _getLatestFirmwareTask;
        }

        /// <summary>
        /// Starts a new task on every call, with no caching. The lock covers only starting the
        /// task, not the load itself.
        /// </summary>
        public Task<PackageManifest> GetSpecificFirmware(string version)
        {
            lock (firmwarelock)
            {
                return Task.Factory.StartNew(() =>
                {
                    if (MachineConfig == null)
                    {
                        return null;
                    }
                    PackageManifest manifest;
                    FirmwareProgrammer.TryLoadSpecificFirmwarePackage(
                        MachineConfig,
                        SystemAPI.SystemInfo,
                        _firmwarePackageHandler,
                        false,
                        version,
                        out manifest);
                    return manifest;
                });
            }
        }

        /// <summary>
        /// The task looks for a LogPriority parameter and reads it through the config API. The log
        /// option becomes available when the first value is non-null and the config's log method is
        /// "FILE", or is "USB" with the datalog protocol enabled. The task returns the flag as it
        /// stands when its body reaches the return.
        /// </summary>
        public Task<bool> GetLogOption()
        {
            lock (firmwarelock)
            {
                if (_getLogOptionTask == null)
                {
                    _getLogOptionTask = Task.Factory.StartNew(() =>
                    {
                        List<Parameter> list = MachineConfig.Parameters.Where(p => p.Name.Equals("LogPriority")).ToList();
                        if (list.Count != 0)
                        {
                            _configAPI.ReadParameters(list, (bytes => 
                            { 
                                if ((bytes[0].ActualValue != null && MachineConfig.DebugLogMethod == "USB" && _datalogAPI.IsEnabled == true) ||
                                     (bytes[0].ActualValue != null && MachineConfig.DebugLogMethod == "FILE"))
                                {
                                    _isLogOptionAvailable = true;
                                    // The IoT lookup is chained only after the log option is found
                                    // available.
                                    GetIotOption(); //check get iot option here, as we need to read one more parameter from afterreaddeflog, which the device app is supporting lesser parameter access
                                }
                                return;
                                
                            }));
                            
                        }
                        return _isLogOptionAvailable;
                    });
                }
            }
            return _getLogOptionTask;
        }

        /// <summary>
        /// Cached like the other lookups. The task reads data 0x15 only when some module lists
        /// device key 40033, and the response's first byte decides the flag through
        /// CheckTheIrisResponse. The task returns the flag as it stands at that moment.
        /// </summary>
        public Task<bool> GetIotOption()
        {
            lock (firmwarelock)
            {

                if (_getIotOptionTask == null)
                {
                    _getIotOptionTask = Task.Factory.StartNew(() =>
                    {
                        if (SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == 40033)))
                        {
                            ConfigAPI.ReadData(0x15, new Action<bool, byte, byte[]>((status, size, bytes) => 
                            {
                                CheckTheIrisResponse(bytes, status);
                            }));
                        }
                        
                        return _isHerculesBoard;
                    });
                }
            }

            return _getIotOptionTask;
        }
    }
}

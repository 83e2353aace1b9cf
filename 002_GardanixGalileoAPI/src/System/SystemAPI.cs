/*
 * Reads the machine's identity and module tree over protocol 16 into SystemInfo. GetAllInfo resets
 * SystemInfo, queues the machine-info and installed-modules requests in a PacketQueueManager and
 * sends the first; ProcessPacket then sends the next queued request after every reply. Handlers
 * queue further requests: an installed-modules reply queues details and a device list for each
 * module, and details in the 255.255 version form queue part B. The completion callback is invoked
 * when the last device list or part B arrives with nothing left queued, and also by a timer after
 * getAllInfoDelay milliseconds unless the reply path has already nulled _readContinuation.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Routing;
using Caliburn.Micro;
using System.ServiceProcess;

namespace Gardanix.Galileo.API.System
{
    public class SystemAPI : BaseAPI
    {
        /// <summary>
        /// This value represents the wait time before GetAllInfo returns no mater what.
        /// </summary>
        public int getAllInfoDelay = 40000;

        // Device IDs a module lists for the drive it controls.
        public const ushort IDRIVE_DEVICE_ID = 40010;
        public const ushort XR2_C3_DEVICE_ID = 40021;
        public const ushort XR2_ROBOTEQ_DEVICE_ID = 40022;

        /// <summary>
        /// QueuePacket writes these types at payload index 3, and HandleError reads the type back
        /// from there in LastPacketSent.
        /// </summary>
        protected static class SystemPacketType
        {
            internal const byte RequestInformation = 0x01;
            internal const byte Error = 0x02;
            internal const byte MachineInfo = 0x03;
            internal const byte InstalledModules = 0x0A;
            internal const byte ModuleDetails = 0x0B;
            internal const byte ModuleDetailsPartB = 0x0C;
            internal const byte Devices = 0x15;
            internal const byte GenericSystemInformation = 0x32;
        }

        /// <summary>
        /// This data member keeps track of if the system is loaded or not.
        /// </summary>
        private bool _systemInfoDownloaded;
        /// <summary>
        /// Holds one entry per module listed in the installed-modules reply and serves as a
        /// counter: each device-list reply removes one, and an empty bag means every list has been
        /// answered.
        /// </summary>
        private ConcurrentBag<byte> _loadingModules;
        private PacketQueueManager _loadingPacketManager;
        /// <summary>
        /// Completion callback from GetAllInfo; the timer invokes it while it is non-null, and the
        /// reply path nulls it after calling it.
        /// </summary>
        private Action _readContinuation;

        public SystemAPI(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            SystemInfo = new SystemInfo();
            _loadingPacketManager = new PacketQueueManager(router);
            _packetHandlers[SystemPacketType.Error] = HandleError;
            _packetHandlers[SystemPacketType.MachineInfo] = HandleMachineInfo;
            _packetHandlers[SystemPacketType.InstalledModules] = HandleInstalledModules;
            _packetHandlers[SystemPacketType.ModuleDetails] = HandleModuleDetails;
            _packetHandlers[SystemPacketType.ModuleDetailsPartB] = HandleModuleDetailsPartB;
            _packetHandlers[SystemPacketType.Devices] = HandleDevices;
            _packetHandlers[SystemPacketType.GenericSystemInformation] = HandleGenericSystemInformation;
        }

        public SystemInfo SystemInfo { get; private set; }

        /// <summary>
        /// With force left at its default of true a fresh download always starts; a new call
        /// replaces the stored callback, so an earlier call's timer will invoke the new one.
        /// </summary>
        public void GetAllInfo(Action complete, bool force = true)
        {
            _readContinuation = complete;
            if (force)
                _systemInfoDownloaded = false;
            //this code starts a timer which fires the callback once the defined delay has passed.
            Task.Delay(getAllInfoDelay).ContinueWith((t) =>
            {
                if (_readContinuation != null) // Checks to see if _readContinuation has been canceled
                {
                    _readContinuation.Invoke();                           
                }
            });
                
                
            if (!_systemInfoDownloaded)
            {
                // A new object replaces the old one, so references taken from the property earlier
                // keep the previous data.
                SystemInfo = new SystemInfo();
                _loadingModules = new ConcurrentBag<byte>();
                GetMachineInfo();
                GetModules();
                // Only the first queued request goes out here; the rest follow one per reply
                // through ProcessPacket.
                _loadingPacketManager.SendNext();
            }
        }

        private void GetMachineInfo()
        {
            //Get machine information
            QueuePacket(SystemPacketType.MachineInfo);
        }

        private void GetModules()
        {
            //Get installed modules
            QueuePacket(SystemPacketType.InstalledModules);
        }

        private void GetModules(byte moduleID)
        {
            //Get installed modules
            QueuePacket(SystemPacketType.InstalledModules, moduleID);
        }

        private void GetModuleDetails(byte moduleID)
        {
            QueuePacket(SystemPacketType.ModuleDetails, moduleID);
        }

        private void GetModuleDetailsPartB(byte moduleID)
        {
            QueuePacket(SystemPacketType.ModuleDetailsPartB, moduleID);
        }

        private void GetDevices(byte moduleID)
        {
            QueuePacket(SystemPacketType.Devices, moduleID);
        }

        private void GetGenericSystemInfo()
        {
            QueuePacket(SystemPacketType.GenericSystemInformation);
        }

        /// <summary>
        /// The last byte is the module ID, 0 for requests not tied to a module.
        /// </summary>
        private void QueuePacket(byte packetRequested, byte moduleID = 0)
        {
            var payload = new byte[] { 1, 3, 0, packetRequested, moduleID };
            var packet = new DataPacket(this.ProtocolNumber, payload);
            _loadingPacketManager.Enqueue(packet);
        }

        private void HandleError(DataPacket packet)
        {
            SystemError error = ErrorCode(packet.Payload[2]);
            if (error == SystemError.InvalidPacket) //This if check is temporary until we remove the machine info packet 
            {
                // An InvalidPacket reply is dropped only when the request last sent was a
                // machine-info request, read from index 3, where QueuePacket puts the type.
                if (_loadingPacketManager.LastPacketSent != null && _loadingPacketManager.LastPacketSent.Payload[3] == SystemPacketType.MachineInfo)
                    return;
            }
            _eventAggregator.PublishOnCurrentThread
                    (
                    new MachineErrorReceivedEvent
                    {
                        ProtocolNumber = ProtocolNumber,
                        ErrorMessage = error.ToString(),
                        ErrorNumber = packet.Payload[2],
                        Source = "SystemAPI"
                    }
                    );
        }

        /// <summary>
        /// The handler runs first, so any requests it queues are already in the queue when SendNext
        /// is called.
        /// </summary>
        public override ProcessResult ProcessPacket(DataPacket packet)
        {
            ProcessResult result = base.ProcessPacket(packet);
            _loadingPacketManager.SendNext();
            return result;
        }

        private void HandleInstalledModules(DataPacket packet)
        {
            // Byte 3 is the module count and IDs follow from byte 4, stopping early if the payload
            // is shorter; each listed module is replaced by a fresh Module, dropping details read
            // before.
            for (byte i = 0; i < packet.Payload[3] && 4 + i < packet.Payload.Length; i++)
            {
                var moduleID = packet.Payload[4 + i];
                SystemInfo.Modules[moduleID] = new Module { ModuleID = moduleID };
                if (_loadingModules != null)
                    _loadingModules.Add(moduleID);

            }
            // Details and device lists are queued for every module in the dictionary, including
            // ones held before this reply.
            foreach (var module in SystemInfo.Modules.Values)
            {
                GetModuleDetails(module.ModuleID);
                GetDevices(module.ModuleID);
            }
        }

        private void HandleModuleDetails(DataPacket packet)
        {
            byte moduleID = packet.Payload[3];
            if (!SystemInfo.Modules.ContainsKey(moduleID))
                SystemInfo.Modules[moduleID] = new Module { ModuleID = moduleID };

            var module = SystemInfo.Modules[moduleID];
            module.IsOnline = (packet.Payload[2] & 0x01) == 0;
            module.SoftwareMajorVersion = packet.Payload[4];
            module.SoftwareMinorVersion = packet.Payload[5];
            // A 255.255 software version marks the newer firmware format: part B is queued for the
            // real version, and IsNewFwFormat tells HandleModuleDetailsPartB to parse it.
            if (module.SoftwareMajorVersion == 255 && module.SoftwareMinorVersion == 255)
            {
                GetModuleDetailsPartB(module.ModuleID);
                module.IsNewFwFormat = true;
            }
            else
                module.IsNewFwFormat = false;
            // The fixed offsets run to byte 60, so the details reply must be at least 61 bytes
            // long.
            module.HardwareMajorVersion = packet.Payload[6];
            module.HardwareMinorVersion = packet.Payload[7];
            module.BuildDate = packet.Payload.GetDate(8);
            module.MiscDate = packet.Payload.GetDate(12);
            module.SerialNumber = packet.Payload.GetAsciiString(13, 15);
            module.Description = packet.Payload.GetAsciiString(31, 27);
            module.OtherMajorVersion = packet.Payload[59];
            module.OtherMinorVersion = packet.Payload[60];
        }
        private void HandleModuleDetailsPartB(DataPacket packet)
        {
            short state = 1;
            short disired_state = 5;
            string intValue = "";
            var i = 0;
            bool intError = false;
            byte space_delimiter = 0x2E;
            byte dash_delimiter = 0x2D;
            byte newline_delimiter = 0x0A;
            // Part B carries the module ID at byte 2, not byte 3 as in the details reply, and byte
            // 1 caps how far the text is read.
            byte moduleID = packet.Payload[2];

            if (!SystemInfo.Modules.ContainsKey(moduleID))
                SystemInfo.Modules[moduleID] = new Module { ModuleID = moduleID };
            var length = Math.Min((int)packet.Payload[1], packet.Payload.Length);

            var module = SystemInfo.Modules[moduleID];
            if (module.IsNewFwFormat)
            {
                i = 3; //The parsed in data starts at byte 3
                // Reads ASCII digits into four numbers, each ended by byte 0x2E, 0x2D or 0x0A, for
                // major, minor, patch and build in that order; "1.2.3-45\n" gives 1, 2, 3 and 45.
                // A non-digit sets intError, which is never cleared, so that field and every later
                // one are stored as 0.
                for (; i < length; i++)
                {
                    if ((packet.Payload[i] != newline_delimiter) && (packet.Payload[i] != space_delimiter) && (packet.Payload[i] != dash_delimiter) && (state != disired_state))
                        if (packet.Payload[i] >= 0x30 && packet.Payload[i] <= 0x39)
                            intValue += (packet.Payload[i] - 0x30).ToString();
                        else
                            intError = true;
                    else
                    {
                        switch (state)
                        {
                            case 1:
                                if (intError)
                                    module.SoftwareMajorNewVersion = 0;
                                else
                                    module.SoftwareMajorNewVersion = int.Parse(intValue);
                                state = (short)(state + 1);
                                intValue = string.Empty;
                                break;
                            case 2:
                                if (intError)
                                    module.SoftwareMinorNewVersion = 0;
                                else
                                    module.SoftwareMinorNewVersion = int.Parse(intValue);
                                state = (short)(state + 1);
                                intValue = string.Empty;
                                break;
                            case 3:
                                if (intError)
                                    module.SoftwarePatchVersion = 0;
                                else
                                    module.SoftwarePatchVersion = int.Parse(intValue);
                                intValue = string.Empty;
                                state = (short)(state + 1);
                                break;
                            case 4:
                                if (intError)
                                    module.SoftwareBuildVersion = 0;
                                else
                                    module.SoftwareBuildVersion = int.Parse(intValue);
                                intValue = string.Empty;
                                state = (short)(state + 1);
                                break;
                        }
                        // After the build number the loop exits with i still on the delimiter that
                        // ended it, and the label is read from that position to the end.
                        if (state == disired_state)
                            break;
                    }
                }
                module.SoftwareLabelVersion = packet.Payload.GetAsciiString(i, Math.Max(length - i, 0)).TrimEnd('\n');
            }
            // With nothing left queued, a part B reply is taken as the last one and completes the
            // read.
            if ((_loadingPacketManager.Count == 0) && (_readContinuation != null))
            {
                _readContinuation.Invoke(); //We are assuming we are done here.
                _readContinuation = null;
            }
        }

        private void HandleDevices(DataPacket packet)
        {
            // Byte 3 is the module ID, byte 4 the device count, and 16-bit IDs follow from byte 5;
            // the bound 6 + i * 2 keeps both bytes of each ID inside the payload. Replies for
            // unknown modules add no devices, and devices already listed are kept.
            byte moduleID = packet.Payload[3];
            if (SystemInfo.Modules.ContainsKey(moduleID))
            {
                var module = SystemInfo.Modules[moduleID];
                for (byte i = 0; i < packet.Payload[4] && 6 + i * 2 < packet.Payload.Length; i++)
                {
                    var deviceID = packet.Payload.GetUInt16(5 + i * 2);
                    deviceID.ToString("X");
                    if (!module.Devices.ContainsKey(deviceID))
                        module.Devices[deviceID] = new Device { DeviceID = deviceID };
                }
            }
            if (_loadingModules != null)
            {
                byte junk;
                // Any one entry is removed, since the bag only counts outstanding device lists; a
                // reply for an unknown module still counts.
                _loadingModules.TryTake(out junk);
                // Both the bag and the request queue must be empty, so a pending part B request
                // holds off completion until its own reply.
                if ((_loadingModules.Count == 0) && (_loadingPacketManager.Count == 0) && (_readContinuation != null))
                {
                    _readContinuation.Invoke();
                    _readContinuation = null;
                }
            }
        }


        private void HandleMachineInfo(DataPacket packet)
        {
            // Serial number is 21 ASCII bytes from byte 3, with the factory build date at byte 24.
            SystemInfo.MachineSerialNumber = packet.Payload.GetAsciiString(3, 21);
            SystemInfo.FactoryBuildDate = packet.Payload.GetDate(24);
        }

        private void HandleGenericSystemInformation(DataPacket obj)
        {
        }

        private SystemError ErrorCode(byte errorByte)
        {
            // The lowest set bit of the error byte wins; 0 or only bits 6 and 7 give UnknownError.
            var errorList = new global::System.Collections.BitArray(new byte[] { errorByte });
            if (errorList.Get(0))
                return SystemError.GeneralError;
            if (errorList.Get(1))
                return SystemError.TimeoutError;
            if (errorList.Get(2))
                return SystemError.BadDevice;
            if (errorList.Get(3))
                return SystemError.BadCmd;
            if (errorList.Get(4))
                return SystemError.BufferFull;
            if (errorList.Get(5))
                return SystemError.InvalidPacket;

            return SystemError.UnknownError;
        }

        public override byte ProtocolNumber
        {
            get { return 16; }
        }
    }
}

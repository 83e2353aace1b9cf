/*
 * Polls machine devices for status over protocol 80 and turns the replies into events. Status
 * requests from CreateDeviceStatusPacket go through the router, either from the fault-table loop
 * started by StartErrorPolling or from loops that StartPollingDevice returns a cancellation source
 * for. Replies of type 0x01 or 0x0A reach HandlePacket, which passes fault-table replies to
 * HandleFaultPacket and publishes all others as DevicePollDataReceived. SetMachineInfo must come
 * first, since error polling and fault parsing both read the machine configuration.
 */
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gardanix.Galileo.API.Dashboard.Events;

namespace Gardanix.Galileo.API.Dashboard
{
    public class DashboardAPI : BaseAPI
    {
        /// <summary>
        /// 0x01 and 0x0A are reply types routed to HandlePacket; 0xFA is the first byte of every
        /// status request.
        /// </summary>
        protected static class DeviceDashboardPacketType
        {
            internal const byte PacketType1 = 0x01;
            internal const byte PacketType10 = 0x0A;

            internal const byte RequestDeviceStatus = 0xFA;

        }

        /// <summary>
        /// Device IDs found at payload offset 4; FaultTable has the same value as ERROR_DEVICE.
        /// </summary>
        protected static class DeviceDashboardDeviceID
        {
            internal const ushort FaultTable = 0x0001;
            internal const ushort HourMeters = 0x0004;
        }

        private const ushort ERROR_DEVICE = 0x01;

        private SystemInfo _systemInfo;
        private MachineConfig _configParameters;
        /// <summary>
        /// _isErrorPolling says whether a loop is still live; _shouldBeErrorPolling asks it to keep
        /// going and is read on each tick.
        /// </summary>
        private bool _isErrorPolling = false;
        private Dictionary<ushort, Action<DataPacket>> _deviceHandlers = new Dictionary<ushort, Action<DataPacket>>();
        private bool _shouldBeErrorPolling = true;

        public DashboardAPI(Router router, IEventAggregator eventAggregator) : base (router, eventAggregator)
        {
            _packetHandlers[DeviceDashboardPacketType.PacketType1] = this.HandlePacket;
            _packetHandlers[DeviceDashboardPacketType.PacketType10] = this.HandlePacket;
            _deviceHandlers[DeviceDashboardDeviceID.FaultTable] = this.HandleFaultPacket;
        }

        public override byte ProtocolNumber
        {
            get { return 80; }
        }

        /// <summary>
        /// Until this is called, StartErrorPolling does nothing.
        /// </summary>
        public void SetMachineInfo(SystemInfo systemInfo, MachineConfig config)
        {
            _systemInfo = systemInfo;
            _configParameters = config;
        }

        public void StartErrorPolling()
        {
            if (_isErrorPolling)
            {
                // A loop whose stop its next tick has not yet seen is kept going.
                _shouldBeErrorPolling = true;
                return;
            }
            // Polling starts only if some module lists device 0x01 and the configuration has an
            // entry for it, whose Dashboard.PollRate sets the interval.
            if (_systemInfo != null && _configParameters != null)
            {
                if (_systemInfo.Modules.Values.Any(m => m.Devices.ContainsKey(ERROR_DEVICE)))
                {
                    var errorDevice = _configParameters.Devices.FirstOrDefault(d => d.IDNumber == ERROR_DEVICE);
                    if (errorDevice != null)
                    {
                        // _shouldBeErrorPolling is set before RunMany starts, so a
                        // StopErrorPolling made before this point gets overwritten.
                        _isErrorPolling = true;
                        _shouldBeErrorPolling = true;
                        TimedAction
                            .RunMany(
                            () =>
                            {
                                // The request is sent before the flags are checked, so the tick
                                // that first sees a stop or a disable still sends one.
                                var packet = CreateDeviceStatusPacket(ERROR_DEVICE);
                                _router.Send(packet);
                                var keepPolling = this.IsEnabled && _shouldBeErrorPolling;
                                // Stored so StartErrorPolling can tell a finished loop from a live
                                // one; the same value is returned to RunMany.
                                _isErrorPolling = keepPolling;
                                return keepPolling;
                            },
                            errorDevice.Dashboard.PollRate);
                    }
                }
            }
        }

        public void StopErrorPolling()
        {
            _shouldBeErrorPolling = false;
        }

        /// <summary>
        /// Each call starts its own loop and checks IsEnabled and the token before sending, so
        /// cancelling the returned source stops requests without an extra send.
        /// </summary>
        public CancellationTokenSource StartPollingDevice(ushort deviceID, int pollRate)
        {
            var cancelToken = new CancellationTokenSource();
            var token = cancelToken.Token;

            TimedAction.RunMany(() =>
            {
                if (this.IsEnabled && !token.IsCancellationRequested)
                {
                    var packet = CreateDeviceStatusPacket(deviceID);
                    _router.Send(packet);
                    return true;
                }
                else
                    return false;
            }, pollRate, true);
            return cancelToken;
        }


        private void HandlePacket(DataPacket packet)
        {
            // Reads the device ID from offset 4, the same position CreateDeviceStatusPacket writes
            // it in requests.
            var deviceID = packet.Payload.GetUInt16(4);
            if (_deviceHandlers.ContainsKey(deviceID))
                _deviceHandlers[deviceID](packet);
            else
            {
                _eventAggregator.PublishOnCurrentThread
                (
                new DevicePollDataReceived
                {
                    DeviceID = deviceID,
                    Data = packet
                }
                );
            }
        }

        private void HandleFaultPacket(DataPacket packet)
        {
            var evt = new FaultTablePollDataReceivedEvent();
            // Byte 6 is the fault count and 16-bit codes follow from byte 7; the loop also stops
            // when the second byte of a code would be past the end, so an 11-byte payload with a
            // count of 3 yields only the codes at 7-8 and 9-10.
            var totalFaults = packet.Payload[6];
            for (var index = 0; index < totalFaults && 8 + index * 2 < packet.Payload.Length; index++)
            {
                var faultCode = packet.Payload.GetUInt16(7 + index * 2);
                // Zero codes are skipped; each kept fault is tied to the configured device with ID
                // 0x01, which needs SetMachineInfo to have run.
                if (faultCode != 0)
                {
                    evt.Faults.Add(new FaultTablePollData { Device = _configParameters.Devices.FirstOrDefault(d => d.IDNumber == 0x01), FaultCode = faultCode });
                }
            }
            _eventAggregator.PublishOnCurrentThread(evt);
        }

        private DataPacket CreateDeviceStatusPacket(ushort deviceID)
		{
			// Byte 0 is the request type, byte 1 the length 4, bytes 2-3 stay zero, and the device
			// ID goes from byte 4.
			var payload = new byte[6];
			payload[0] = DeviceDashboardPacketType.RequestDeviceStatus;
			payload[1] = 0x04; //length in bytes (should be size of the packet - 2)
			payload.Set(4, deviceID);
			return new DataPacket(ProtocolNumber, payload);
		}
    }

}

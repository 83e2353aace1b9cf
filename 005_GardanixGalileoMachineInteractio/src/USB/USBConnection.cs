using System;
using System.IO;
using System.Threading;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.USB
{
    /// <summary>
    /// One open connection to a controller. Packets routed to it are written to the device as
    /// reports, and a reader thread sends every packet the device reports back into the router.
    /// A report is laid out as: report ID (0), packet length, the packet's bytes (protocol number
    /// first), zero padding to the report length.
    /// </summary>
    public class USBConnection : IProcessDataPacket, IDisposable
    {
        private readonly Stream _stream;
        private readonly Router _router;
        private readonly int _reportLength;
        private readonly object _writeLock = new object();

        public USBConnection(USBDeviceInfo connectionInfo, Stream stream, Router router, int reportLength)
        {
            ConnectionInfo = connectionInfo;
            _stream = stream;
            _router = router;
            _reportLength = reportLength;
            IsConnected = stream != null;
            if (IsConnected)
            {
                new Thread(ReadReports) { IsBackground = true, Name = "USB read " + connectionInfo.DevicePath }.Start();
            }
        }

        public USBDeviceInfo ConnectionInfo { get; private set; }

        public bool IsConnected { get; private set; }

        public bool CanProcessPacket(DataPacket packet)
        {
            return IsConnected && packet != null;
        }

        public ProcessResult ProcessPacket(DataPacket packet)
        {
            var report = new byte[_reportLength];
            report[1] = (byte)packet.RawData.Length;
            Array.Copy(packet.RawData, 0, report, 2, packet.RawData.Length);
            try
            {
                lock (_writeLock)
                {
                    _stream.Write(report, 0, report.Length);
                }
                return ProcessResult.OK;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is TimeoutException)
            {
                // A device that is gone is reported by the detach notification, not here.
                DebugMessage.Log(DebugMessageType.Error, string.Format("Could not write to {0}: {1}", ConnectionInfo.Product, ex.Message));
                return ProcessResult.IGNORED;
            }
        }

        private void ReadReports()
        {
            var report = new byte[_reportLength];
            while (IsConnected)
            {
                try
                {
                    if (_stream.Read(report, 0, report.Length) < 2)
                    {
                        return;
                    }
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    return;
                }

                if (report[1] == 0 || report[1] > report.Length - 2)
                {
                    continue;
                }
                var rawData = new byte[report[1]];
                Array.Copy(report, 2, rawData, 0, rawData.Length);
                try
                {
                    _router.Send(new DataPacket(rawData));
                }
                catch (Exception ex)
                {
                    // A handler's fault must not end the reading of the device.
                    DebugMessage.Log(DebugMessageType.Error, string.Format("Packet {0} could not be handled: {1}", BitConverter.ToString(rawData), ex));
                }
            }
        }

        public void Disconnect()
        {
            if (IsConnected)
            {
                IsConnected = false;
                _stream.Dispose();
                USBManager.RaiseDeviceConnectionChanged();
            }
        }

        public void Dispose()
        {
            Disconnect();
        }
    }
}

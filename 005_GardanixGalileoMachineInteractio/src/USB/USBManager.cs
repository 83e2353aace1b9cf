/*
 * Tracks controllers in two lists. One holds HID devices with the Gardanix vendor ID, read on
 * first use and read again on each Windows arrival or removal. The other holds devices added
 * through Attach, each with its own stream factory. GardanixDevices merges both under _padlock.
 * Connect first tries an attached opener for the device path, then the matching HID device, and
 * hands back a USBConnection that is connected only if a stream opened. Arrival and removal events
 * need RegisterHidNotification to have been called on the window that routes its messages through
 * WindowProc.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Routing;
using HidSharp;

namespace Gardanix.Galileo.USB
{
    /// <summary>
    /// Keeps the list of attached controllers (HID devices of the Gardanix vendor ID, and devices
    /// attached through Attach), tells listeners when one comes or goes, and opens connections.
    /// </summary>
    public static class USBManager
    {
        /// <summary>
        /// Only HID devices with this vendor ID are listed; Connect matches on the device's own IDs
        /// instead.
        /// </summary>
        public const ushort GARDANIX_VENDOR_ID = 0x27DC;
        /// <summary>
        /// Report length, report ID byte included, of devices attached through Attach.
        /// </summary>
        public const int REPORT_LENGTH = 65;

        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        /// <summary>
        /// Used as the class filter in RegisterHidNotification.
        /// </summary>
        private static readonly Guid HID_INTERFACE_CLASS = new Guid("4D1E55B2-F16F-11CF-88CB-001111000030");

        /// <summary>
        /// Guards _attachedDevices, _hidDevices and _otherDevices; every event is raised after the
        /// lock is released.
        /// </summary>
        private static readonly object _padlock = new object();
        /// <summary>
        /// Keyed by DevicePath; Connect prefers an opener found here over the HID list.
        /// </summary>
        private static readonly Dictionary<string, Func<Stream>> _attachedDevices = new Dictionary<string, Func<Stream>>();
        /// <summary>
        /// Null until the first GardanixDevices read, then replaced whole by each
        /// RefreshHidDevices.
        /// </summary>
        private static List<USBDeviceInfo> _hidDevices;
        /// <summary>
        /// Replaced by a new list on every Attach and Detach rather than changed in place.
        /// </summary>
        private static List<USBDeviceInfo> _otherDevices = new List<USBDeviceInfo>();

        public static event Action DeviceAttached;
        public static event Action DeviceDetached;
        public static event Action DeviceConnectionChanged;

        public static List<USBDeviceInfo> GardanixDevices
        {
            get
            {
                lock (_padlock)
                {
                    if (_hidDevices == null)
                    {
                        RefreshHidDevices();
                    }
                    // Returns a fresh list each call, HID devices first, so callers may keep or
                    // change it freely.
                    return _hidDevices.Concat(_otherDevices).ToList();
                }
            }
        }

        /// <summary>
        /// Opens the device. The connection returned is not connected when the device could not be
        /// opened.
        /// </summary>
        public static USBConnection Connect(USBDeviceInfo deviceInfo, Router router)
        {
            Stream stream = null;
            // Attached devices keep REPORT_LENGTH; a HID device replaces it with its own maximum
            // output report length.
            int reportLength = REPORT_LENGTH;
            try
            {
                Func<Stream> open;
                lock (_padlock)
                {
                    // A null key would make TryGetValue throw, so a missing path is looked up as
                    // "".
                    _attachedDevices.TryGetValue(deviceInfo.DevicePath ?? "", out open);
                }
                if (open != null)
                {
                    // The opener runs outside the lock, so a slow open does not block the device
                    // list.
                    stream = open();
                }
                else
                {
                    var hidDevice = DeviceList.Local.GetHidDevices(deviceInfo.VendorID, deviceInfo.ProductID).FirstOrDefault(d => d.DevicePath == deviceInfo.DevicePath);
                    if (hidDevice != null)
                    {
                        var hidStream = hidDevice.Open();
                        // An infinite timeout makes the reader thread block until a report arrives
                        // instead of waking on timeouts.
                        hidStream.ReadTimeout = Timeout.Infinite;
                        reportLength = hidDevice.GetMaxOutputReportLength();
                        stream = hidStream;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure leaves stream null, so the caller gets an unconnected connection
                // rather than an exception.
                DebugMessage.Log(DebugMessageType.Error, string.Format("Could not open {0}: {1}", deviceInfo.DevicePath, ex.Message));
            }

            var connection = new USBConnection(deviceInfo, stream, router, reportLength);
            if (connection.IsConnected)
            {
                // Raised only when a stream opened; USBConnection.Disconnect raises it on the way
                // back down.
                RaiseDeviceConnectionChanged();
            }
            return connection;
        }

        /// <summary>
        /// Adds a controller that is not found through the HID device list; open gives its stream.
        /// </summary>
        public static void Attach(USBDeviceInfo deviceInfo, Func<Stream> open)
        {
            lock (_padlock)
            {
                // A second Attach for the same path replaces the earlier opener.
                _attachedDevices[deviceInfo.DevicePath] = open;
                // Drops any entry with the same path before appending, so a re-attach moves the
                // device to the end without creating a duplicate.
                _otherDevices = _otherDevices.Where(d => d.DevicePath != deviceInfo.DevicePath).Concat(new[] { deviceInfo }).ToList();
            }
            DeviceAttached?.Invoke();
        }

        public static void Detach(USBDeviceInfo deviceInfo)
        {
            lock (_padlock)
            {
                // Removing an unknown path does nothing, yet DeviceDetached is still raised.
                _attachedDevices.Remove(deviceInfo.DevicePath);
                _otherDevices = _otherDevices.Where(d => d.DevicePath != deviceInfo.DevicePath).ToList();
            }
            DeviceDetached?.Invoke();
        }

        internal static void RaiseDeviceConnectionChanged()
        {
            DeviceConnectionChanged?.Invoke();
        }

        private static void RefreshHidDevices()
        {
            try
            {
                _hidDevices = DeviceList.Local.GetHidDevices(GARDANIX_VENDOR_ID).Select(d => new USBDeviceInfo
                {
                    DevicePath = d.DevicePath,
                    Product = d.GetProductName(),
                    ProductID = (ushort)d.ProductID,
                    VendorID = (ushort)d.VendorID
                }).ToList();
            }
            catch (Exception ex)
            {
                DebugMessage.Log(DebugMessageType.Error, "Could not list the HID devices: " + ex.Message);
                // An empty list keeps GardanixDevices from failing on a null list after an
                // enumeration error.
                _hidDevices = new List<USBDeviceInfo>();
            }
        }

        /// <summary>
        /// Asks Windows to send the window WM_DEVICECHANGE messages for HID devices.
        /// </summary>
        public static void RegisterHidNotification(IntPtr windowHandle)
        {
            var filter = new DEV_BROADCAST_DEVICEINTERFACE
            {
                dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)),
                dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE,
                dbcc_classguid = HID_INTERFACE_CLASS
            };
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            try
            {
                Marshal.StructureToPtr(filter, buffer, false);
                // Flags 0 marks windowHandle as a window handle, so notifications arrive as window
                // messages.
                if (RegisterDeviceNotification(windowHandle, buffer, 0) == IntPtr.Zero)
                {
                    DebugMessage.Log(DebugMessageType.Error, "Could not register for USB device notifications.");
                }
            }
            finally
            {
                // Freed even if marshalling or registration throws.
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// Window hook: on a device arrival or removal the device list is read again and the
        /// matching event is raised.
        /// </summary>
        public static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Other device-change messages and events pass through untouched.
            if (msg == WM_DEVICECHANGE && (wParam.ToInt32() == DBT_DEVICEARRIVAL || wParam.ToInt32() == DBT_DEVICEREMOVECOMPLETE))
            {
                lock (_padlock)
                {
                    // Rereads the HID list under the lock; the event then fires outside it, so
                    // handlers can read GardanixDevices.
                    RefreshHidDevices();
                }
                if (wParam.ToInt32() == DBT_DEVICEARRIVAL)
                {
                    DeviceAttached?.Invoke();
                }
                else
                {
                    DeviceDetached?.Invoke();
                }
            }
            // handled is never set, so the message still reaches other hooks and the window.
            return IntPtr.Zero;
        }

        /// <summary>
        /// Sequential layout mirrors the Win32 DEV_BROADCAST_DEVICEINTERFACE; dbcc_name stands for
        /// the start of the variable-length name.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why registration failed.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);
    }
}

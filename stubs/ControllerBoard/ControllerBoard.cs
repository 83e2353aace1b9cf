// Stands in for the machine's controller board, a USB HID device. It answers the packets the
// protocol APIs send from the state it holds (protocol list, machine and module information,
// config parameters, firmware images, drive tags, Roboteq values, dashboard element bytes), and
// restarts on its reset command. Where the program's MachineEmulator already answers a request
// (writes of config parameters and drive tags, firmware packets), the board keeps what was written
// and lets the emulator send the acknowledgement.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gardanix.Galileo.API.Firmware;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Routing;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.USB;

namespace ControllerBoard
{
    public class ControllerBoard : IProcessDataPacket
    {
        private readonly MachineEmulator _emulator;
        private readonly object _padlock = new object();
        private BoardStream _stream;
        private List<byte> _configValue = new List<byte>();
        private List<byte> _image = new List<byte>();

        public ControllerBoard(USBDeviceInfo info)
        {
            Info = info;
            // The emulator's replies come back through ProcessPacket and go up to the host.
            _emulator = new MachineEmulator(new Router(this));
        }

        public USBDeviceInfo Info { get; private set; }
        public byte[] Protocols { get; set; } = { 8, 16, 32, 48, 0x31, 64 };
        public string SerialNumber { get; set; } = "";
        public List<Module> Modules { get; } = new List<Module>();
        public Dictionary<uint, byte[]> ConfigValues { get; } = new Dictionary<uint, byte[]>();
        public Dictionary<ushort, ushort> DriveValues { get; } = new Dictionary<ushort, ushort>();
        public Dictionary<string, int> RoboteqValues { get; } = new Dictionary<string, int>();
        /// <summary>
        /// Dashboard element bytes by device ID, sent back as that device's status.
        /// </summary>
        public Dictionary<ushort, byte[]> DashboardValues { get; } = new Dictionary<ushort, byte[]>();
        /// <summary>
        /// Verified firmware images by target node.
        /// </summary>
        public Dictionary<byte, byte[]> Firmware { get; } = new Dictionary<byte, byte[]>();
        public ushort ResetDeviceID { get; set; }
        public byte ResetCommandID { get; set; }
        public int Restarts { get; private set; }

        public void AddModule(byte moduleID, byte softwareMajor, byte softwareMinor, params ushort[] devices)
        {
            var module = new Module { ModuleID = moduleID, SoftwareMajorVersion = softwareMajor, SoftwareMinorVersion = softwareMinor, HardwareMajorVersion = 1, IsOnline = true };
            foreach (var device in devices)
            {
                module.Devices[device] = new Device { DeviceID = device };
            }
            Modules.Add(module);
        }

        /// <summary>
        /// Plugs the board in: the USB layer lists it and opens its stream.
        /// </summary>
        public void Attach()
        {
            var stream = new BoardStream(this);
            _stream = stream;
            USBManager.Attach(Info, () => stream);
        }

        public void Unplug()
        {
            _stream?.Lose();
            USBManager.Detach(Info);
        }

        internal void Receive(byte[] report)
        {
            var rawData = new byte[report[1]];
            Array.Copy(report, 2, rawData, 0, rawData.Length);
            lock (_padlock)
            {
                Handle(new DataPacket(rawData));
            }
        }

        private void Handle(DataPacket packet)
        {
            byte[] p = packet.Payload;
            switch (packet.ProtocolNumber)
            {
                case 0: // general: a connect request gets the protocol list
                    if (p[0] == 1 && p[2] == 1)
                    {
                        Reply(0, new byte[] { 2, (byte)Protocols.Length }.Concat(Protocols).ToArray());
                    }
                    return;
                case 16:
                    AnswerSystem(p[3], p[4]);
                    return;
                case 48: // config
                    if (p[0] == 3)
                    {
                        AnswerConfigRead(p.GetUInt32(2));
                        return;
                    }
                    if (p[0] == 1)
                    {
                        _configValue.AddRange(p.Skip(7).Take(p[6]));
                        if ((p[1] & 1) == 1)
                        {
                            ConfigValues[p.GetUInt32(2)] = _configValue.ToArray();
                            _configValue = new List<byte>();
                        }
                    }
                    break;
                case 32: // firmware
                    if (p[0] == 1)
                    {
                        _image = new List<byte>();
                    }
                    else if (p[0] == 2)
                    {
                        _image.AddRange(p.Skip(4).Take(p[1] - 2));
                    }
                    else if (p[0] == 3)
                    {
                        byte[] image = _image.ToArray();
                        int value = p[3] == (byte)FirmwareVerificationMode.CRC ? CRC.ComputeCRC16(image) : image.Get16BitChecksum();
                        if (value != p.GetInt32(4))
                        {
                            Reply(32, new byte[] { 4, 3, 3, 0x80, 0 });
                            return;
                        }
                        Firmware[p[2]] = image;
                    }
                    break;
                case 0x31: // iDrive and C3 tags
                    if (p[0] == 2)
                    {
                        ushort value;
                        DriveValues.TryGetValue(p.GetUInt16(1), out value);
                        Reply(0x31, new byte[] { 4, 2, 1, p[1], p[2], (byte)(value & 0xFF), (byte)(value >> 8), p[3] });
                        return;
                    }
                    if (p[0] == 1)
                    {
                        DriveValues[p.GetUInt16(1)] = p.GetUInt16(3);
                    }
                    break;
                case 52:
                    AnswerRoboteq(p);
                    return;
                case 80: // dashboard: a device status request gets the device's element bytes
                    byte[] elements;
                    if (p[0] == 0xFA && DashboardValues.TryGetValue(p.GetUInt16(4), out elements))
                    {
                        var status = new byte[6 + elements.Length];
                        status[0] = 1;
                        status[1] = (byte)(status.Length - 2);
                        status.Set(4, p.GetUInt16(4));
                        elements.CopyTo(status, 6);
                        Reply(80, status);
                    }
                    return;
                case 64: // control: acknowledge, and restart on the reset command
                    Reply(64, new byte[] { 1, 0, 0 });
                    if (p.GetUInt16(4) == ResetDeviceID && p[6] == ResetCommandID)
                    {
                        Restarts++;
                        Task.Run(() =>
                        {
                            Unplug();
                            Thread.Sleep(50);
                            Attach();
                        });
                    }
                    return;
                default:
                    return;
            }
            _emulator.ProcessPacket(packet);
        }

        private void AnswerSystem(byte request, byte moduleID)
        {
            Module module = Modules.FirstOrDefault(m => m.ModuleID == moduleID);
            byte[] r;
            if (request == 3)
            {
                r = new byte[28];
                r[0] = 3;
                Encoding.ASCII.GetBytes(SerialNumber).Take(21).ToArray().CopyTo(r, 3);
            }
            else if (request == 0x0A)
            {
                r = new byte[] { 0x0A, 0, 0, (byte)Modules.Count }.Concat(Modules.Select(m => m.ModuleID)).ToArray();
            }
            else if (request == 0x0B && module != null)
            {
                r = new byte[61];
                r[0] = 0x0B;
                r[2] = (byte)(module.IsOnline ? 0 : 1);
                r[3] = moduleID;
                r[4] = module.SoftwareMajorVersion;
                r[5] = module.SoftwareMinorVersion;
                r[6] = module.HardwareMajorVersion;
                r[7] = module.HardwareMinorVersion;
            }
            else if (request == 0x15 && module != null)
            {
                var devices = module.Devices.Keys.ToList();
                r = new byte[6 + 2 * devices.Count];
                r[0] = 0x15;
                r[3] = moduleID;
                r[4] = (byte)devices.Count;
                for (int i = 0; i < devices.Count; i++)
                {
                    r.Set(5 + 2 * i, devices[i]);
                }
            }
            else
            {
                r = new byte[] { 2, 0, 0x08 }; // bad command
            }
            Reply(16, r);
        }

        private void AnswerConfigRead(uint parameterNumber)
        {
            byte[] value;
            if (!ConfigValues.TryGetValue(parameterNumber, out value))
            {
                var error = new byte[7] { 4, 0x31, 0, 0, 0, 0, 0 }; // last packet, invalid parameter
                error.Set(2, parameterNumber);
                Reply(48, error);
                return;
            }
            var chunks = value.ToList().ChunkList(54);
            for (int i = 0; i < chunks.Count; i++)
            {
                var header = new byte[7] { 4, (byte)(i == chunks.Count - 1 ? 1 : 0), 0, 0, 0, 0, (byte)chunks[i].Count };
                header.Set(2, parameterNumber);
                Reply(48, header.Concat(chunks[i]).ToArray());
            }
        }

        private void AnswerRoboteq(byte[] p)
        {
            string text = p.Length > 2 ? Encoding.ASCII.GetString(p, 2, p.Length - 2).TrimEnd('\0') : "";
            if (p[0] == 1)
            {
                var parts = text.Split(' ');
                int value;
                if (parts.Length > 1 && int.TryParse(parts.Last(), out value))
                {
                    RoboteqValues[string.Join(" ", parts.Take(parts.Length - 1))] = value;
                }
                Reply(52, new byte[] { 4, 0, 1 });
            }
            else if (p[0] == 2)
            {
                int value;
                RoboteqValues.TryGetValue(text, out value);
                Reply(52, new byte[] { 5, 0 }.Concat(Encoding.ASCII.GetBytes(text.Split(' ')[0] + "=" + value)).ToArray());
            }
            else if (p[0] == 3)
            {
                Reply(52, new byte[] { 6, 0, 1 });
            }
        }

        private void Reply(byte protocolNumber, byte[] payload)
        {
            ProcessPacket(new DataPacket(protocolNumber, payload));
        }

        public bool CanProcessPacket(DataPacket packet)
        {
            return true;
        }

        /// <summary>
        /// Sends a packet up to the host as one report.
        /// </summary>
        public ProcessResult ProcessPacket(DataPacket packet)
        {
            var report = new byte[USBManager.REPORT_LENGTH];
            report[1] = (byte)packet.RawData.Length;
            Array.Copy(packet.RawData, 0, report, 2, packet.RawData.Length);
            _stream?.Send(report);
            return ProcessResult.OK;
        }
    }
}

/*
 * Tests the battery pack id and pack status screens by adding two dashboard devices to the rig's
 * machine config and writing it back before the board connects. The board is then given dashboard
 * answers for both device ids, and each view model reads its page through the connection manager.
 * The assertions check the assembled serial number and the formatted status rows.
 */
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Battery;
using Gardanix.Tests.MachineInteraction;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The battery screen's pack id and pack status pages on a controller stand-in whose dashboard
    /// reports a lithium pack.
    /// </summary>
    [Collection("Machine")]
    public class BatteryScreenTests
    {
        /// <summary>
        /// The pack id device is the drive device given to the rig; the status device is added as a
        /// second module below.
        /// </summary>
        private const ushort PackID = 0x2D01, PackStatus = 0x2D02;

        private static Device Device(ushort id, string name, params Element[] elements)
        {
            var device = new Device { IDNumber = id, Name = name };
            // Each dashboard lists its elements in order with a DisplayFormat, so the rows come
            // out in element order.
            device.Dashboard.PollRate = 50;
            device.Dashboard.Elements = elements.ToList();
            return device;
        }

        private static Element Element(int id, string name, string type, int size, string format) =>
            new Element { ID = id, Name = name, Type = type, Size = size, DisplayFormat = format };

        [Fact]
        public void PackIdAndStatusAreRead()
        {
            using (var rig = new MachineRig(PackID))
            {
                // The rig wrote exactly one config, so Single finds it.
                var config = rig.Resources.FindAllMachineConfigs().Single();
                // The pack serial is sent as three hex words, SN3 + SN2 + SN1 = "GX-001".
                config.Devices.Add(Device(PackID, "BMS ID",
                    Element(1, "SN1", "unsigned", 2, "{0:X}"), Element(2, "SN2", "unsigned", 2, "{0:X}"), Element(3, "SN3", "unsigned", 2, "{0:X}"),
                    Element(4, "Number of Modules", "unsigned", 1, "{0}")));
                config.Devices.Add(Device(PackStatus, "Battery Pack Status",
                    Element(1, "Pack Voltage", "unsigned", 2, "{0} V"), Element(2, "Pack Temperature", "signed", 1, "{0} °C")));
                // The edited config replaces the rig's file before the board is attached.
                new XmlFileSerializer().WriteXml(rig.ConfigPath, config);
                rig.Board.Protocols = new byte[] { 8, 16, 32, 48, 0x31, 64, 80 };
                // Adds a module carrying the status device, so the board answers for it as well as
                // for PackID.
                rig.Board.AddModule(45, 1, 0, PackStatus);
                // Raw dashboard answers, keyed by device id, that the board returns for the two
                // pages.
                rig.Board.DashboardValues[PackID] = new byte[] { 0x31, 0x30, 0x30, 0x2D, 0x58, 0x47, 0 };
                rig.Board.DashboardValues[PackStatus] = new byte[] { 48, 0, 0xFB };
                rig.Connect();

                var packID = new BatteryPackIDViewModel(rig.Manager, rig.Config, rig.Events, new Untranslated());
                packID.BatteryPackIDRead();
                var status = new BatteryPackStatusViewModel(rig.Manager, rig.Config, rig.Events, new Untranslated());
                status.BatteryPackRead();

                Assert.Equal("GX-001", packID.bmsserialnumber);
                Assert.Contains(packID.IDevicesList, row => row.Name == "BMS Serial Number" && (string)row.Value == "GX-001");
                // Each status value comes out through its element's DisplayFormat, "{0} V" and
                // "{0} °C", in element order.
                Assert.Equal(new[] { "48 V", "-5 °C" }, status.DevicesList.Select(row => row.Value.ToString()));
            }
        }

        /// <summary>
        /// Passes names through unchanged, so row names such as "BMS Serial Number" match.
        /// </summary>
        private class Untranslated : IConfigTranslator
        {
            public string GetTranslation(string english) => english;
        }
    }
}

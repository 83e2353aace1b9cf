/*
 * Tests the SIM REST client against a new local server per test, building the client the way the
 * program does, from a JSON credentials config. The tests cover reading a SIM's status, session
 * and device details, activating and deactivating the SIM, and the error path for an ICCID the
 * server does not know. Because PUTs change the server's state, later reads in the same test see
 * the new status and device id.
 */
using System.IO;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library.JasperATT;
using Newtonsoft.Json;
using Xunit;

namespace Gardanix.Tests.Cloud
{
    public class JasperTests
    {
        /// <summary>Builds the client as the program does: base URL and credentials from the Jasper config file.</summary>
        static JasperRESTAPI Client(JasperServer server, string iccid)
        {
            // The config text goes through a file and JasperCredential's deserialization, so the
            // same property mapping as the real config file is exercised.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"BaseURL\":\"" + server.BaseUrl + "\",\"ServiceEngeering\":{\"username\":\"se\",\"apikey\":\"key\"}}");
            var info = JsonConvert.DeserializeObject<JasperCredential>(File.ReadAllText(file));
            File.Delete(file);
            // The client's own board id is "SN-7"; only the ICCID differs between tests.
            return new JasperRESTAPI(info.BaseURL, info.SE.Username, info.SE.Key, "SN-7", iccid);
        }

        [Fact]
        public async Task SessionAndDetailsAreReadAndTheSimActivated()
        {
            using (var server = new JasperServer())
            {
                server.Devices["8901"] = new JasperGETDeviceDetails { iccid = "8901", status = "INVENTORY", deviceID = "" };
                server.Sessions["8901"] = new JasperGETSessionInfo { iccid = "8901", dateSessionStarted = "2018-03-20T15:12:13-07:00" };
                var jasper = Client(server, "8901");

                Assert.True(await jasper.DeviceIsInSession());
                Assert.Equal("INVENTORY", await jasper.GetSimStatus("SN-7"));
                // The stored deviceID is empty, so no other board is reported and the result is
                // the empty string.
                Assert.Equal(string.Empty, await jasper.WasSimLinkedToAnotherBoard("SN-7"));
                // Activation PUTs status and device id; the server stores both, which
                // SearchDeviceID then returns.
                Assert.True(await jasper.ActivateSim());
                var details = await jasper.SearchDeviceID("8901");
                Assert.Equal("ACTIVATED", details.status);
                Assert.Equal("SN-7", details.deviceID);
            }
        }

        [Fact]
        public async Task SimLinkedToAnotherBoardIsDeactivated()
        {
            using (var server = new JasperServer())
            {
                server.Devices["8902"] = new JasperGETDeviceDetails { iccid = "8902", status = "ACTIVATED", deviceID = "SN-OLD" };
                var jasper = Client(server, "8902");

                // The stored device id differs from "SN-7", so that other board's id is returned.
                Assert.Equal("SN-OLD", await jasper.WasSimLinkedToAnotherBoard("SN-7"));
                Assert.True(await jasper.DeactivateSim(jasper.Device));
                Assert.Equal("DEACTIVATED", await jasper.GetSimStatus("SN-7"));
            }
        }

        [Fact]
        public async Task UnknownSimAnswersWithAnErrorStatus()
        {
            using (var server = new JasperServer())
            {
                var jasper = Client(server, "8903");
                // No device is stored, so the server answers 404, which the client exposes as Code
                // "NotFound".
                Assert.False(await jasper.ActivateSim());
                Assert.Equal("NotFound", jasper.Code);
                Assert.False(await jasper.DeviceIsInSession());
                Assert.Null(await jasper.SearchDeviceID("8903"));
            }
        }
    }
}

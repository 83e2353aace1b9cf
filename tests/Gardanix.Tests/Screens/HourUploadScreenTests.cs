/*
 * Drives the hour upload view model through whole uploads against a simulated machine, with an
 * Azure IoT device client acting as the machine's cloud side. The constructor writes the DPS
 * settings file before each test. StartUpload seeds the board's serial, hub and endpoint name,
 * connects, starts the upload and waits for the cloud command addressed to that serial. Each test
 * then answers the command's uid with a batch of events (acknowledgement, recorded hours, final
 * status) and polls the screen's visibility flags to see which panel results. The last test calls
 * the endpoint helper directly, without the screen.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure;
using Gardanix.Tests.Cloud;
using Gardanix.Tests.MachineInteraction;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gardanix.Tests.Screens
{
    /// <summary>
    /// The hour upload screen on the controller stand-in (which tells the hub endpoint it is
    /// connected to) and the in-memory cloud stand-in, the test playing the machine's cloud side.
    /// </summary>
    [Collection("Machine")]
    public class HourUploadScreenTests
    {
        /// <summary>
        /// The one hub host used by the settings file, the board's config and the device connection
        /// string, so all three point at the same hub.
        /// </summary>
        private readonly string _hub = "hub-hour-upload.azure-devices.net";

        public HourUploadScreenTests()
        {
            // The DPS settings file the test App.config's AzureProdPath names (Mono reads a config
            // file once, so the path is fixed and the test writes the file). The other stages name
            // the same hub, as an endpoint that matches none is compared with each of them.
            var stage = new
            {
                EndpointName = "prod-primary", IotHubEndpoint = _hub, IotHubConnectionString = $"HostName={_hub};SharedAccessKeyName=iothubowner;SharedAccessKey=a2V5",
                IotHubEventEndpoint = "sb://ns.servicebus.windows.net/", EntityPath = _hub.Split('.')[0], SharedAccessKeyName = "service", SharedAccessKey = "a2V5"
            };
            // Every stage is the same object, so whichever stage the app picks resolves to this
            // hub; xUnit builds a new instance per test, so the file is rewritten before each one.
            File.WriteAllText(ConfigurationManager.AppSettings["AzureProdPath"], JsonConvert.SerializeObject(new
            {
                Primary = stage, Secondary = stage, Staging = stage, Dev = stage, DevSecondary = stage
            }));
        }

        /// <summary>Connects the machine and starts the upload on the screen (unplugging the machine during its 15 s wait if asked); returns the screen, the machine's cloud side and the uid of the command it receives.</summary>
        private async Task<(AzureUploadHourViewModel, DeviceClient, JToken)> StartUpload(MachineRig rig, bool unplugged = false)
        {
            // Seeds the three board config values the screen reads: the serial, the hub host and
            // the endpoint name, which matches EndpointName in the settings file.
            rig.Board.ConfigValues[0x02] = Encoding.ASCII.GetBytes("SN0001");
            rig.Board.ConfigValues[0x7F] = Encoding.ASCII.GetBytes(_hub);
            rig.Board.ConfigValues[0x92] = Encoding.ASCII.GetBytes("prod-primary");
            rig.Connect();
            // The serial passed here matches the device id below and the devices property checked
            // on the command.
            var screen = new AzureUploadHourViewModel(rig.Config, null, rig.Manager, rig.Events, new Options(), rig.Translator, rig.Dialogs, "SN0001", "T100", null, null);
            var machine = DeviceClient.CreateFromConnectionString($"HostName={_hub};DeviceId=SN0001;SharedAccessKey=a2V5");
            // Starting shows the wait panel at once; the command reaches the cloud side later.
            screen.StartUploadingHour();
            Assert.True(screen.WaitContentIsVisible);
            if (unplugged)
            {
                // Once the screen has had its serial number read.
                await Task.Delay(2000);
                rig.Board.Unplug();
            }
            Message command = null;
            // Polls ReceiveAsync for up to 40 seconds, which leaves room for the screen's wait. A
            // null message means nothing has arrived yet, so the loop keeps going.
            for (var wait = DateTime.Now.AddSeconds(40); command == null && DateTime.Now < wait;)
                command = await machine.ReceiveAsync();
            Assert.NotNull(command);
            Assert.Equal("SN0001", command.Properties["devices"]);
            // The uid is taken from the command's JSON body; the tests put it in each event they
            // send so the screen can match the events to this request.
            return (screen, machine, JObject.Parse(Encoding.ASCII.GetString(command.GetBytes()))["uid"]);
        }

        [Fact]
        public async Task HoursAreUploadedFromTheConnectedEndpoint()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                var (screen, machine, uid) = await StartUpload(rig);
                // Received, then recorded with 1234 hours, then success: together these must bring
                // up the pop-up holding the recorded payload.
                await machine.SendEventBatchAsync(new[]
                {
                    AzureTests.Event("commandack", "COMMAND_STATUS_RECEIVED", uid),
                    AzureTests.Event("recorded", null, uid, new { hours = 1234 }),
                    AzureTests.Event("commandack", "COMMAND_STATUS_SUCCESS", uid),
                });
                Assert.True(SpinWait.SpinUntil(() => screen.UploadHourPopUpViewIsVisible, 20000));
                Assert.Equal(1234, (int)((JObject)screen.JsonPayload)["hours"]);

                // Confirming the pop-up as valid must complete the upload before this call
                // returns, since the next check does not wait.
                rig.Events.PublishOnCurrentThread(new UploadHourPopUpValidEvent());
                Assert.True(screen.UploadingHourCompleteIsVisible);
            }
        }

        [Fact]
        public async Task WithTheMachineUnpluggedTheHoursAreStillRequestedOverTheCloud()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                var (screen, machine, uid) = await StartUpload(rig, unplugged: true);
                // The machine is already disconnected when the command arrives, yet the same
                // events must still lead to the pop-up.
                Assert.False(rig.Manager.IsConnected);
                await machine.SendEventBatchAsync(new[]
                {
                    AzureTests.Event("commandack", "COMMAND_STATUS_RECEIVED", uid),
                    AzureTests.Event("recorded", null, uid, new { hours = 1234 }),
                    AzureTests.Event("commandack", "COMMAND_STATUS_SUCCESS", uid),
                });
                Assert.True(SpinWait.SpinUntil(() => screen.UploadHourPopUpViewIsVisible, 20000));
                Assert.Equal(1234, (int)((JObject)screen.JsonPayload)["hours"]);
            }
        }

        [Fact]
        public async Task AFailureReportedByTheMachineIsShownWithoutWaitingForTheTimeout()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                var (screen, machine, uid) = await StartUpload(rig);
                // A failure acknowledgement right after received; the incomplete panel must appear
                // within 20 seconds and the pop-up must never show.
                await machine.SendEventBatchAsync(new[]
                {
                    AzureTests.Event("commandack", "COMMAND_STATUS_RECEIVED", uid),
                    AzureTests.Event("commandack", "COMMAND_STATUS_FAILURE", uid),
                });
                Assert.True(SpinWait.SpinUntil(() => screen.UploadingHourInCompleteIsVisible, 20000));
                Assert.False(screen.UploadHourPopUpViewIsVisible);
            }
        }

        [Fact]
        public async Task AMachineOnASecondaryEndpointIsNotSentTheUploadOverThePrimary()
        {
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                rig.Board.ConfigValues[0x02] = Encoding.ASCII.GetBytes("SN0001");
                rig.Board.ConfigValues[0x7F] = Encoding.ASCII.GetBytes(_hub);
                // The board reports an endpoint name that the settings file does not use, while
                // its hub host matches every stage.
                rig.Board.ConfigValues[0x92] = Encoding.ASCII.GetBytes("prod-secondary");
                rig.Connect();
                // The endpoint helper is driven directly, without the screen, so each step can be
                // checked on its own.
                var endpoint = new UploadingHourSelectedEndpoint(rig.Config, rig.Manager);
                // Once its serial number has been read, as the screen waits before it reads more.
                await Task.Delay(2000);
                var read = new TaskCompletionSource<bool>();
                // Each step reports through its callback, and each result must arrive within the
                // time Within allows.
                await endpoint.GetConnectedEndpoint(read.SetResult);
                Assert.True(MachineRig.Within(read));

                var checkedEndpoint = new TaskCompletionSource<bool>();
                endpoint.CheckCurrentEndpoint(checkedEndpoint.SetResult);
                Assert.True(MachineRig.Within(checkedEndpoint));
                var uploaded = new TaskCompletionSource<bool>();
                // The upload sent over the primary must not complete for this machine, and the
                // helper must then say that a switch is required.
                await endpoint.SwitchConnectedEndpointAndWaitForResponse(uploaded.SetResult);
                Assert.False(MachineRig.Within(uploaded));
                Assert.True(endpoint.IsRequiredToSwitchEndpoint());
            }
        }
    }
}

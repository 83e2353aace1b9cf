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
        private readonly string _hub = "hub" + Guid.NewGuid().ToString("N") + ".azure-devices.net";

        /// <summary>
        /// Points a setting the program reads at a value, as its App.config would.
        /// </summary>
        public static void AppSetting(string key, string value)
        {
            var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
            config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }

        private static Message Event(string type, string status, object uid, object data = null)
        {
            var body = JObject.FromObject(data ?? new { });
            if (status != null) body["status"] = status;
            body["metadata"] = JObject.FromObject(new { message_UUID = uid.ToString() });
            var message = new Message(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { data = body.ToString() })));
            message.Properties["type"] = type;
            return message;
        }

        [Fact]
        public async Task HoursAreUploadedFromTheConnectedEndpoint()
        {
            string dps = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "-dps.json");
            File.WriteAllText(dps, JsonConvert.SerializeObject(new
            {
                Primary = new
                {
                    EndpointName = "prod-primary", IotHubEndpoint = _hub, IotHubConnectionString = $"HostName={_hub};SharedAccessKeyName=iothubowner;SharedAccessKey=a2V5",
                    IotHubEventEndpoint = "sb://ns.servicebus.windows.net/", EntityPath = _hub.Split('.')[0], SharedAccessKeyName = "service", SharedAccessKey = "a2V5"
                }
            }));
            AppSetting("AzureProdPath", dps);
            using (var rig = new MachineRig(SystemAPI.IDRIVE_DEVICE_ID))
            {
                rig.Board.ConfigValues[0x02] = Encoding.ASCII.GetBytes("SN0001");
                rig.Board.ConfigValues[0x7F] = Encoding.ASCII.GetBytes(_hub);
                rig.Board.ConfigValues[0x92] = Encoding.ASCII.GetBytes("prod-primary");
                rig.Connect();
                var screen = new AzureUploadHourViewModel(rig.Config, null, rig.Manager, rig.Events, new Options(), rig.Translator, rig.Dialogs, "SN0001", "T100", null, null);
                var machine = DeviceClient.CreateFromConnectionString($"HostName={_hub};DeviceId=SN0001;SharedAccessKey=a2V5");

                screen.StartUploadingHour();
                Assert.True(screen.WaitContentIsVisible);
                Message command = null;
                for (var wait = DateTime.Now.AddSeconds(40); command == null && DateTime.Now < wait;)
                    command = await machine.ReceiveAsync();
                var uid = JObject.Parse(Encoding.ASCII.GetString(command.GetBytes()))["uid"];
                await machine.SendEventBatchAsync(new[]
                {
                    Event("commandack", "COMMAND_STATUS_RECEIVED", uid),
                    Event("recorded", null, uid, new { hours = 1234 }),
                    Event("commandack", "COMMAND_STATUS_SUCCESS", uid),
                });
                Assert.True(SpinWait.SpinUntil(() => screen.UploadHourPopUpViewIsVisible, 20000));
                Assert.Equal(1234, (int)((JObject)screen.JsonPayload)["hours"]);

                rig.Events.PublishOnCurrentThread(new UploadHourPopUpValidEvent());
                Assert.True(screen.UploadingHourCompleteIsVisible);
            }
        }
    }
}

/*
 * Tests the library's Azure provisioning, cloud-to-device command and event-reading classes end to
 * end, with each test acting as the machine through the device SDK. Each test instance makes its
 * own IoT hub and provisioning host names from fresh GUIDs, so devices and enrollments from one
 * test never meet another's. Command tests start the library call without awaiting it and then
 * play the machine's part: receive the command, complete it, and send events tagged with the
 * command's uid. Only after that do they await the call and check the status it reported through
 * its callback.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Gardanix.Galileo.Azure.Library;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Provisioning.Client;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Gardanix.Tests.Cloud
{
    /// <summary>
    /// The library against the in-memory Azure stand-in; the test plays the machine through the
    /// device side of the SDK. One class, since the library keeps its clients in statics.
    /// </summary>
    public class AzureTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets new host names and
        /// therefore an empty hub and provisioning service.
        /// </summary>
        readonly string hubHost = "hub" + Guid.NewGuid().ToString("N") + ".azure-devices.net";
        readonly string dpsHost = "dps" + Guid.NewGuid().ToString("N") + ".azure-devices-provisioning.net";
        string HubConnection => $"HostName={hubHost};SharedAccessKeyName=iothubowner;SharedAccessKey=a2V5";
        string DpsConnection => $"HostName={dpsHost};SharedAccessKeyName=provisioningserviceowner;SharedAccessKey=a2V5";
        /// <summary>
        /// Device-side client for one device id on a given hub, used to receive commands and send
        /// events as the machine would.
        /// </summary>
        DeviceClient Machine(string host, string id) => DeviceClient.CreateFromConnectionString($"HostName={host};DeviceId={id};SharedAccessKey=a2V5");
        /// <summary>
        /// The event hub name is the first label of the host: "hubab12.azure-devices.net" gives
        /// "hubab12", so the reader listens on the events of that hub.
        /// </summary>
        AzureReadDevicesToCloud Reader(string host) => new AzureReadDevicesToCloud("sb://ns.servicebus.windows.net/", host.Split('.')[0], "service", "a2V5", "primary");

        /// <summary>
        /// Builds a device-to-cloud event. The body becomes a JSON string stored under "data", so
        /// it is encoded twice, and "type" travels as an application property. For example,
        /// ("commandack", "COMMAND_STATUS_SUCCESS", uid) gives
        /// {"data":"{\"status\":\"COMMAND_STATUS_SUCCESS\",\"metadata\":{\"message_UUID\":\"&lt;uid&gt;\"}}"}.
        /// </summary>
        internal static Message Event(string type, string status, object uid, object data = null)
        {
            // With no data the body starts as an empty object; an anonymous object contributes its
            // properties, such as hours for a recorded event.
            var body = JObject.FromObject(data ?? new { });
            // A null status leaves the field out, as the "recorded" event needs.
            if (status != null) body["status"] = status;
            body["metadata"] = JObject.FromObject(new { message_UUID = uid.ToString() });
            var message = new Message(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { data = body.ToString() })));
            message.Properties["type"] = type;
            return message;
        }

        [Fact]
        public async Task ProvisioningEnrollsAndRegistersTheMachine()
        {
            var azure = new AzureProvisioning("reg-1", "ek-1", "SN-1", DpsConnection, HubConnection);
            azure.SetParameters("stage", "primary");
            await azure.StartProvisioning();
            Assert.Equal(AzureProvisioningStatus.Success, azure.Status);
            // Once StartProvisioning has created the enrollment, the existence check reports
            // Found.
            await azure.CheckIfTheDeviceIsAlreadyExist("reg-1");
            Assert.Equal(AzureProvisioningStatus.Found, azure.Status);

            // The registration id and endorsement key match the enrollment, and the assigned
            // device id is the serial given to AzureProvisioning, not the registration id.
            var registration = await ProvisioningDeviceClient.Create(dpsHost, hubHost, "reg-1", "ek-1").RegisterAsync();
            Assert.Equal("SN-1", registration.DeviceId);
            await azure.GetIndividualIoTEnrollment();
            Assert.Equal(AzureProvisioningStatus.Found, azure.Status);
            // The device is now registered and its twin exists, so a real timestamp is expected
            // rather than DateTime.MinValue.
            Assert.NotEqual(DateTime.MinValue, await azure.GetLastUpdateFromTwin());

            // The machine reports a nested property, which GetParameterFromTwin reads back by
            // section and key.
            await Machine(hubHost, "SN-1").UpdateReportedPropertiesAsync(new TwinCollection("{\"firmware\":{\"version\":\"2.1\"}}"));
            Assert.Equal("2.1", await azure.GetParameterFromTwin("firmware", "version"));
        }

        [Fact]
        public async Task UnknownMachineIsNotFoundAndCannotBeChanged()
        {
            var azure = new AzureProvisioning("reg-2", "ek-2", "SN-2", DpsConnection, HubConnection);
            await azure.CheckIfTheDeviceIsAlreadyExist("reg-2");
            Assert.Equal(AzureProvisioningStatus.NotFound, azure.Status);
            // Changing a parameter on a missing enrollment ends in Error, not NotFound.
            await azure.UpdateSpecificParameterIndividualEnrollmentAsync("stage", "dev");
            Assert.Equal(AzureProvisioningStatus.Error, azure.Status);
            await azure.GetIndividualIoTEnrollment();
            Assert.Equal(AzureProvisioningStatus.NotFound, azure.Status);
            Assert.Null(await azure.GetParameterFromTwin("firmware", "version"));
        }

        [Fact]
        public async Task SwitchEndpointIsConfirmedByDeliveryFeedback()
        {
            var cloudToDevice = new AzureCloudToDeviceMessages("SN-3", "primary", HubConnection);
            var process = new AzureUploadHourProcess("SN-3", cloudToDevice, null);
            AzureUploadHourStatus? result = null;
            // Not awaited: the switch only finishes after the machine has completed the command
            // below.
            var switching = process.SwitchEndpointCommand(cloudToDevice, "secondary", s => result = s);

            var machine = Machine(hubHost, "SN-3");
            var command = await machine.ReceiveAsync();
            Assert.Equal("secondary", command.Properties["stage"]);
            Assert.Equal("SWITCH_ENDPOINT", (string)JObject.Parse(Encoding.ASCII.GetString(command.GetBytes()))["command"]);
            // Completing the message produces the delivery feedback that SwitchEndpointCommand
            // waits for.
            await machine.CompleteAsync(command);
            await switching;
            Assert.Equal(AzureUploadHourStatus.Success, result);
        }

        [Fact]
        public async Task SwitchEndpointIsConfirmedByTheAckReadFromTheDestination()
        {
            var destinationHost = "dest" + Guid.NewGuid().ToString("N") + ".azure-devices.net";
            // The device client on the destination hub is created before the command goes out.
            var onDestination = Machine(destinationHost, "SN-4");
            var cloudToDevice = new AzureCloudToDeviceMessages("SN-4", "primary", HubConnection);
            var process = new AzureUploadHourProcess("SN-4", cloudToDevice, null);
            AzureUploadHourStatus? result = null;
            var switching = process.SendSwitchEndpointCommand(cloudToDevice, null, Reader(destinationHost), "secondary", s => result = s);

            var machine = Machine(hubHost, "SN-4");
            var command = await machine.ReceiveAsync();
            await machine.CompleteAsync(command);
            // The acknowledgement comes from the destination hub and carries the uid the process
            // itself holds, which it reads through the destination reader.
            await onDestination.SendEventBatchAsync(new[] { Event("commandack", "COMMAND_STATUS_SUCCESS", process.GetUUIDMessage()) });
            await switching;
            Assert.Equal(AzureUploadHourStatus.Success, result);
        }

        [Fact]
        public async Task UploadHourReturnsTheRecordedPayload()
        {
            var cloudToDevice = new AzureCloudToDeviceMessages("SN-5", "primary", HubConnection);
            var process = new AzureUploadHourProcess("SN-5", cloudToDevice, null);
            AzureUploadHourStatus? result = null;
            var upload = process.SendUploadHourCommand(cloudToDevice, Reader(hubHost), "primary", s => result = s);

            var machine = Machine(hubHost, "SN-5");
            var command = await machine.ReceiveAsync();
            var body = JObject.Parse(Encoding.ASCII.GetString(command.GetBytes()));
            Assert.Equal("UPLOAD_HOURS", (string)body["command"]);
            // Every event below reuses this uid, which ties it to the command.
            var uid = body["uid"];
            // Receipt acknowledgement, then the recorded data, then success; the process keeps the
            // recorded event's data as its payload.
            await machine.SendEventBatchAsync(new[]
            {
                Event("commandack", "COMMAND_STATUS_RECEIVED", uid),
                Event("recorded", null, uid, new { hours = 1234 }),
                Event("commandack", "COMMAND_STATUS_SUCCESS", uid),
            });
            await upload;
            Assert.Equal(AzureUploadHourStatus.Success, result);
            Assert.Equal(1234, (int)JObject.Parse(process.GetPayload())["hours"]);
        }

        [Fact]
        public async Task UploadHourAfterASwitchWithoutPayloadIsNotSuccess()
        {
            // No messages object is given here; each call below passes its own.
            var process = new AzureUploadHourProcess("SN-7", null, null);
            var machine = Machine(hubHost, "SN-7");
            var switching = process.SwitchEndpointCommand(new AzureCloudToDeviceMessages("SN-7", "primary", HubConnection), "secondary", s => { });
            await machine.CompleteAsync(await machine.ReceiveAsync());
            await switching;
            // After a finished switch the stored result is Success.
            Assert.Equal(AzureUploadHourStatus.Success, process.GetResult());

            AzureUploadHourStatus? result = null;
            var upload = process.SendUploadHourCommand(new AzureCloudToDeviceMessages("SN-7", "secondary", HubConnection), Reader(hubHost), "secondary", s => result = s);
            var uid = JObject.Parse(Encoding.ASCII.GetString((await machine.ReceiveAsync()).GetBytes()))["uid"];
            await machine.SendEventBatchAsync(new[] { Event("commandack", "COMMAND_STATUS_RECEIVED", uid), Event("commandack", "COMMAND_STATUS_SUCCESS", uid) });
            await upload;
            // With only acknowledgements and no recorded event, the upload reports NotStarted and
            // its payload stays empty.
            Assert.Equal(AzureUploadHourStatus.NotStarted, result);
            Assert.Equal("", process.GetPayload());
        }

        [Fact]
        public async Task UploadHourFailsWhenTheMachineReportsFailure()
        {
            var cloudToDevice = new AzureCloudToDeviceMessages("SN-6", "primary", HubConnection);
            var process = new AzureUploadHourProcess("SN-6", cloudToDevice, null);
            AzureUploadHourStatus? result = null;
            var upload = process.SendUploadHourCommand(cloudToDevice, Reader(hubHost), "primary", s => result = s);

            // Two DeviceClient instances share one device id: one receives the command and the
            // other sends the failure acknowledgement.
            var uid = JObject.Parse(Encoding.ASCII.GetString((await Machine(hubHost, "SN-6").ReceiveAsync()).GetBytes()))["uid"];
            await Machine(hubHost, "SN-6").SendEventBatchAsync(new[] { Event("commandack", "COMMAND_STATUS_FAILURE", uid) });
            await upload;
            Assert.Equal(AzureUploadHourStatus.Failed, result);
        }

        [Fact]
        public async Task ConnectToAMissingEventHubFails()
        {
            // No hub exists under this name, so Connect records Failed and an error message
            // instead of throwing.
            var reader = Reader("missing" + Guid.NewGuid().ToString("N"));
            await reader.Connect();
            Assert.Equal(AzureUploadHourStatus.Failed, reader.GetStatus());
            Assert.StartsWith("ErrorSource:", reader.ErrorMessage());
        }
    }
}

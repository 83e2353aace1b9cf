/*
 * Sends JSON cloud-to-device messages to one device through an IoT Hub service client and waits
 * for their delivery feedback. CreatePayload serializes an object, remembers the JSON text and
 * attaches string properties. SendCommand requests full acknowledgement and sends the message to
 * this instance's device id. ReceiveFeedbackAsync then reads feedback batches until one starts
 * with Success and reports it through a callback. Send, feedback and close failures are caught and
 * kept as text for GetErrorMessage, while GetStatus and GetMessageString expose the last status
 * and message text.
 */
using Microsoft.Azure.Devices;
using Newtonsoft.Json;
using System;
using System.Text;
using System.Threading.Tasks;
using System.Linq;

namespace Gardanix.Galileo.Azure.Library
{
    public class AzureCloudToDeviceMessages
    {
        #region Private Properties
        private string _connectionString;

        #endregion

        #region Properties

        /// <summary>
        /// Static, so it holds the latest failure text from any instance, and successful calls
        /// never clear it.
        /// </summary>
        public static string _errorMessage;

        /// <summary>
        /// Static as well: each constructor call and each SwitchConnection call replace the client
        /// that every instance sends, receives feedback and closes through.
        /// </summary>
        private static ServiceClient serviceClient = null;

        private FeedbackBatch feedback = null;

        /// <summary>
        /// Starts as NotStarted. ReceiveFeedbackAsync and a successful CloseConnection set it to
        /// Success, and a failed close sets it to Failed.
        /// </summary>
        private AzureUploadHourStatus _status;

        private string _message;

        /// <summary>
        /// Per instance, so SendCommand targets the device id given to this instance.
        /// </summary>
        private string _deviceId;

        #endregion

        #region Contructor
        public AzureCloudToDeviceMessages(string deviceId, string stage, string connectionString)
        {
            _deviceId = deviceId;
            _connectionString = connectionString;
            _status = AzureUploadHourStatus.NotStarted;
            // Because the client is static, building a second instance redirects earlier instances
            // to this connection string.
            serviceClient = ServiceClient.CreateFromConnectionString(_connectionString);
            feedback = new FeedbackBatch();
        }

        public void SwitchConnection(string connectionstring)
        {
            serviceClient = ServiceClient.CreateFromConnectionString(connectionstring);
        }
        #endregion

        #region Methods
        /// <summary>
        /// Waits for feedback batches, completing each non-Success one, until one reports Success;
        /// reports it through the callback, then completes that batch so the hub does not
        /// redeliver it.
        /// </summary>
        public async Task ReceiveFeedbackAsync(Action<AzureUploadHourStatus> complete)
        {
            // Any exception, including one thrown by the callback, ends the wait and is only
            // recorded in the shared error text.
            try
            {
                var feedbackReceiver = serviceClient.GetFeedbackReceiver();
                // Batches are received until one reports Success.
                var feedback = await feedbackReceiver.ReceiveAsync();
                while (true)
                {
                    if (feedback != null)
                    {
                        // Only the first record's status code is checked. If it is not Success, the
                        // batch is completed and another is received.
                        if (feedback.Records.Select(f => f.StatusCode).First().ToString() == "Success")
                            break;
                        await feedbackReceiver.CompleteAsync(feedback);
                    }
                    // A null batch is skipped, so the loop ends only on a Success batch or an
                    // exception.
                    feedback = await feedbackReceiver.ReceiveAsync();
                }

                _status = AzureUploadHourStatus.Success;
                // The callback runs before the batch is completed; if it throws, the Success batch
                // stays uncompleted.
                complete(_status);
                await feedbackReceiver.CompleteAsync(feedback);

            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }
        }

        public Microsoft.Azure.Devices.Message CreatePayload(object jsonobject, params (string, string)[] pairs)
        {
            var commandpayload = JsonConvert.SerializeObject(jsonobject);
            // ASCII encoding turns every non-ASCII character into '?', so a JSON value of "é"
            // reaches the device as "?".
            var payloadMessage = new Microsoft.Azure.Devices.Message(Encoding.ASCII.GetBytes(commandpayload));
            foreach (var item in pairs)
            {
                // Properties.Add throws on a repeated key, and nothing in this method catches it.
                payloadMessage.Properties.Add(item.Item1, item.Item2);
            }

            _message = commandpayload;

            return payloadMessage;
        }

        public async Task SendCommand(Microsoft.Azure.Devices.Message payloadMessage)
        {
            try
            {
                // Full acknowledgement asks the hub for feedback on both successful and failed
                // delivery, which ReceiveFeedbackAsync then reads.
                payloadMessage.Ack = DeliveryAcknowledgement.Full;
                await serviceClient.SendAsync(_deviceId, payloadMessage);
            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
            }
        }

        public async Task CloseConnection()
        {
            try
            {
                _message = "Close Connection";
                await serviceClient.CloseAsync();
                _status = AzureUploadHourStatus.Success;

            }
            catch (Exception ex)
            {
                _errorMessage = ex.Message;
                _status = AzureUploadHourStatus.Failed;
            }
        }

        public string GetMessageString()
        {
            return _message;
        }

        public string GetErrorMessage()
        {
            return _errorMessage;
        }

        public AzureUploadHourStatus GetStatus()
        {
            return _status;
        }
        #endregion

    }
}

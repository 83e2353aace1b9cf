/*
 * Sends device commands over Azure IoT Hub. Each command method builds a payload through
 * AzureCloudToDeviceMessages with a fresh uid and sends it. It then watches either cloud-to-device
 * feedback or device-to-cloud messages on every partition of an AzureReadDevicesToCloud reader.
 * The watch ends when an acknowledgement carrying that uid arrives, a failure is reported, or a
 * timeout passes. Results reach the caller's complete callback, and the latest status, debug text,
 * payload and errors stay in fields the getters read. An instance holds one uid at a time, so
 * starting a second command replaces the uid the first is matching.
 */
using Microsoft.Azure.Devices;
using System;
using System.Collections.Generic;

using System.Threading.Tasks;
using System.Threading;
using Newtonsoft.Json;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.Azure.Library
{
    public class AzureUploadHourProcess
    {
        /// <summary>
        /// Regenerated by every command method; receive callbacks compare a reader's GetUUID() with
        /// its string form to accept only the acknowledgement of the command this instance sent
        /// last.
        /// </summary>
        private Guid uuidMessage;
        private String _deviceID;
        /// <summary>
        /// Written both from the method bodies and from receive callbacks; GetResult returns
        /// whatever was written last.
        /// </summary>
        private AzureUploadHourStatus _status;
        private string _payload;
        private string _debugLog;
        /// <summary>
        /// After construction this is only appended to, so errors from several commands accumulate,
        /// each followed by a newline.
        /// </summary>
        private string _errorMessage;

  
        // Start a connection against the cloudToDevice and readD2C Instance
        public AzureUploadHourProcess(string deviceID, AzureCloudToDeviceMessages c2d,AzureReadDevicesToCloud readD2c)
        {
            // The device ID goes into the devices property of every command payload; the string
            // fields start empty so the getters do not return null before a command runs.
            this._deviceID = deviceID;
            this._status = AzureUploadHourStatus.NotStarted;
            this._payload = "";
            this._debugLog = "";
            this._errorMessage = "";
          
        }
       

        /// <summary>
        /// Sends SWITCH_ENDPOINT (version v2) and waits up to 30 seconds for cloud-to-device
        /// delivery feedback, without reading device-to-cloud messages. complete gets Success when
        /// feedback reports Success, MaxTimeout when 30000 ms pass first, or Failed on an
        /// exception; if the feedback task ends first without reporting Success, complete is not
        /// called.
        /// </summary>
        public async Task SwitchEndpointCommand(AzureCloudToDeviceMessages cloudToDevice, string destinationStage, Action<AzureUploadHourStatus> complete)
        {
            try
            {
                Message message = new Message();
                List<Task> tasks;
                uuidMessage = Guid.NewGuid();
                tasks = new List<Task>();

                CancellationTokenSource cts = new CancellationTokenSource();
                // The anonymous object becomes the message body and each name/value tuple a
                // message property; uid lets a reply name the command it answers.
                message = cloudToDevice.CreatePayload(new { command = "SWITCH_ENDPOINT", offline = "false", uid = uuidMessage, },
                    ( "devices",_deviceID),
                    ( "version", "v2"),
                     ("stage", destinationStage),
                     ("type", "command"));
                tasks.Add(cloudToDevice.SendCommand(message));

                Task receiveCommandFeedbackTask = cloudToDevice.ReceiveFeedbackAsync((status) =>
                {
                    if (status == AzureUploadHourStatus.Success)
                    {
                        _status = status;
                        _debugLog = "Switching Command Sent Succeeded.";
                        DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                        // The close task joins the same list, so the final WhenAll can wait for
                        // it.
                        tasks.Add(cloudToDevice.CloseConnection());
                        complete(_status);
                    }

                });
                // Races the feedback task against a 30-second delay: feedback finishing at 5 s
                // wins, while no feedback by 30 s selects the delay and leads to MaxTimeout.
                if (await Task.WhenAny(receiveCommandFeedbackTask, Task.Delay(30000)) != receiveCommandFeedbackTask)
                {
                    _status = AzureUploadHourStatus.MaxTimeout;
                    _debugLog = "Switching Command Timeout.";
                    DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                    tasks.Add(cloudToDevice.CloseConnection());
                    complete(_status);
                }
                await Task.WhenAll(tasks.ToArray());
            }
            catch (Exception ex)
            {
                _debugLog = ex.Message;
                DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                complete(AzureUploadHourStatus.Failed);
            }

        }

        /// <summary>
        /// Sends the same command as SwitchEndpointCommand, but confirmation comes from the device:
        /// it listens on each partition of Dest_readD2C for a CommandAck with the matching uid.
        /// Delivery feedback is only logged, and complete gets Success on the matching ack, or
        /// Failed on a reader failure or an exception.
        /// </summary>
        public async Task SendSwitchEndpointCommand(AzureCloudToDeviceMessages cloudToDevice, AzureReadDevicesToCloud Source_readD2C,AzureReadDevicesToCloud Dest_readD2C, string destinationStage, Action<AzureUploadHourStatus> complete)
        {
            try
            {
                Message message = new Message();
                uuidMessage = Guid.NewGuid();
                CancellationTokenSource cts;
             
                // partitions() is read only after Connect, and the command goes out only after
                // both.
                await Dest_readD2C.Connect();
               
                string[] _partitions = Dest_readD2C.partitions();
                List<Task> tasks;
                tasks = new List<Task>();
                cts = new CancellationTokenSource();
                message = cloudToDevice.CreatePayload(new { command = "SWITCH_ENDPOINT", offline = "false", uid = uuidMessage},
                    ("devices", _deviceID ),
                    ("version", "v2"),
                    ("stage", destinationStage),
                     ("type","command"));
                // Send and feedback are not awaited here; they run alongside the partition readers
                // and are awaited with them at the end.
                tasks.Add(cloudToDevice.SendCommand(message));
                tasks.Add(cloudToDevice.ReceiveFeedbackAsync((status) =>
                {
                    if (status == AzureUploadHourStatus.Success)
                    {
                        DebugMessage.Log(DebugMessageType.SEND, "Sending Command Success", null);
                    }
                    else
                    {
                        DebugMessage.Log(DebugMessageType.SEND, "Sending Command Fail", null);
                    }
                }));

                foreach (string partition in _partitions)
                {
                    // Starts one receive loop per partition; all loops share cts, so the first
                    // decisive result cancels every one of them.
                    tasks.Add(Dest_readD2C.ReceiveMessagesFromDeviceAsync(partition, cts.Token, async (status) =>
                    {
                        // Reader error text is appended to _errorMessage and the reader is closed,
                        // and the status is still checked below.
                        if(Dest_readD2C.ErrorMessage() != null)
                        {
                            _errorMessage = _errorMessage + "After Switching Endpoint Error Message:" + Dest_readD2C.ErrorMessage()+"\n";
                        DebugMessage.Log(DebugMessageType.SEND,_errorMessage, null);
                            await Dest_readD2C.CloseConnection();
                        }
                        if (status == AzureUploadHourStatus.Success)
                        {
                            if (Dest_readD2C.GetRecordType() == AzureRecordsType.CommandAck)
                            {
                                // Acks carrying any other uid, including an earlier one from this
                                // instance, are ignored and the loops keep running.
                                if (Dest_readD2C.GetUUID() == uuidMessage.ToString())
                                {
                                    cts.Cancel();
                                    _status = status;
                                    _debugLog = "Switching Endpoint is succeeded.";
                                    
                                    DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);

                                    await Dest_readD2C.CloseConnection();
                                    complete(_status);

                                }
                            }
                        }
                        else if (status == AzureUploadHourStatus.Failed)
                        {
                            cts.Cancel();
                            _status = status;
                             _debugLog = "Switching Endpoint is failed.";
                            
                            DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);

                            await Dest_readD2C.CloseConnection();
                            complete(_status);
                        }
                    }));

                    // Once a result has cancelled cts, no further partition readers are started.
                    if (cts.IsCancellationRequested)
                        break;
                }
                
                await Task.WhenAll(tasks.ToArray());

            }
            catch (Exception ex)
            {
                _debugLog = ex.Message;
                DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                complete(AzureUploadHourStatus.Failed);
            }
        }


        /// <summary>
        /// Sends UPLOAD_HOURS (version v1) for currentstage and gathers the device's reply from
        /// every partition of readD2C. It expects, in this order, a Received CommandAck with the
        /// matching uid, which sets _receivedCommand. Next comes a Recorded message reported as
        /// MaxTimeout, which stores the payload and sets Success. Last is a Success CommandAck with
        /// the uid, which cancels the readers and calls complete.
        /// </summary>
        public async Task SendUploadHourCommand(AzureCloudToDeviceMessages cloudToDevice, AzureReadDevicesToCloud readD2C, string currentstage, Action<AzureUploadHourStatus> complete)
        {
            try
            {
                Message message = new Message();
                uuidMessage = Guid.NewGuid();
                // Reset so that a Success left by an earlier call cannot be reported for this one.
                _status = AzureUploadHourStatus.NotStarted;
                await readD2C.Connect();
                string[] _partitions = readD2C.partitions();
                List<Task> tasks;
                tasks = new List<Task>();
                CancellationTokenSource cts = new CancellationTokenSource();

                // Captured by every partition callback, so an ack seen on one partition enables
                // payload and completion handling on all of them; Recorded messages arriving
                // before it are ignored.
                bool _receivedCommand = false;
               
                message = cloudToDevice.CreatePayload(new { command = "UPLOAD_HOURS", offline = "false", uid = uuidMessage },
                    ("devices", _deviceID ),
                    ("version", "v1"),
                     ("stage", currentstage),
                     ("type", "command"));
                        // Unlike the switch methods, the send is awaited and the cloud-to-device
                        // connection is closed before any reader starts, so no delivery feedback
                        // is read.
                        await cloudToDevice.SendCommand(message);
                        tasks.Add(cloudToDevice.CloseConnection());
                          
                foreach (string partition in _partitions)
                {
                  
                    tasks.Add(readD2C.ReceiveMessagesFromDeviceAsync(partition, cts.Token, async (status) =>
                    {
                        if(readD2C.ErrorMessage() != null)
                        {
                            _errorMessage = _errorMessage + "During UploadHour Error Message:" + readD2C.ErrorMessage()+"\n";
                        }
                        // for UPLOAD_HOURS command, status == MaxTimeout and Recorded means the Azure received mixed command of UPLOAD_HOURS and SWITCH_ENDPOINT, 
                        // devices get SWITCH_ENDPOINT command, so doesn't return CommandAck but the recorded data
                    if (status == AzureUploadHourStatus.MaxTimeout && readD2C.GetRecordType() == AzureRecordsType.Recorded && _receivedCommand != false)
                    {
                                _status = AzureUploadHourStatus.Success;
                                // Only the latest such message is kept; a later Recorded message
                                // overwrites this payload.
                                _payload = readD2C.GetMessage();
                                _debugLog = "Got payload";

                                DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                            }
                            else if (status == AzureUploadHourStatus.Received)
                            {
                                if (readD2C.GetRecordType() == AzureRecordsType.CommandAck)
                                {

                                    if (readD2C.GetUUID() == uuidMessage.ToString())
                                    {
                                        _receivedCommand = true;
                                        _debugLog = "Receive Upload Command";

                                       DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                                   }
                            }

                        }

                        else if (status == AzureUploadHourStatus.Success && _receivedCommand == true)
                        {
                            // Anything other than a matching CommandAck leaves the loops running.
                            if (readD2C.GetRecordType() == AzureRecordsType.CommandAck) {
                                if (readD2C.GetUUID() == uuidMessage.ToString()) {
                                    _debugLog = "Success Upload Command";
                                    cts.Cancel();
                                    await readD2C.CloseConnection();
                                    tasks.Add(cloudToDevice.CloseConnection());
                                    // Passes _status, which is Success only if a Recorded payload
                                    // already set it during this call; otherwise NotStarted is
                                    // reported.
                                    complete(_status);
                                    DebugMessage.Log(DebugMessageType.SEND, _debugLog, null);
                                }
                            }
                        }
                        else if (status == AzureUploadHourStatus.Failed)
                        {

                            // A Failed status from any partition ends the command, even before the
                            // uid ack arrives.
                            cts.Cancel();
                            await readD2C.CloseConnection();
                            complete(AzureUploadHourStatus.Failed);
                        }
                    }));
                    if (cts.IsCancellationRequested)
                        break; 
                }
                await Task.WhenAll(tasks.ToArray());
               

            }
            catch (Exception ex)
            {
                // Here complete fires before the exception is logged, unlike in the other two
                // methods.
                complete(AzureUploadHourStatus.Failed);
                _debugLog = ex.Message;
                DebugMessage.Log(DebugMessageType.SEND,_debugLog,null);
            }

        }


        /// <summary>
        /// Holds reader errors gathered from all commands run on this instance.
        /// </summary>
        public String GetErrorMessage()
        {
            return _errorMessage;
        }

        public String GetDebugLog()
        {
            return _debugLog;
        }


        /// <summary>
        /// Set only by SendUploadHourCommand, and empty until a Recorded message follows the uid
        /// ack.
        /// </summary>
        public String GetPayload()
        {
            return _payload;
        }

        /// <summary>
        /// The uid of the most recent command; each command method replaces it.
        /// </summary>
        public Guid GetUUIDMessage()
        {
            return uuidMessage;
        }

        public AzureUploadHourStatus GetResult()
        {

            return _status;
        }

    }
}

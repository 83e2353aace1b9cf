/*
 * Reads device-to-cloud messages from an Event Hubs endpoint and turns each message body into an
 * upload status that it reports through a callback. Connect must run first: it builds the client
 * and fetches the runtime information whose partition ids drive ReadDeviceMessage.
 * ReadDeviceMessage starts one receive task per partition and blocks until all finish. Each task
 * walks sixteen consumer groups and hands every event's properties and body to the two Check
 * methods. Those methods write results into fields shared by all tasks, which the getters expose.
 * CloseConnection closes the shared client at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.EventHubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Gardanix.Galileo.Azure.Library
{
  /// <summary>
  /// Holds connection settings and the last status, id and debug text seen, so one instance serves
  /// a whole connect, read and close cycle.
  /// </summary>
  public class AzureReadDevicesToCloud
    {   
        /// <summary>
        /// Last status set by any path, including SetStatus from outside; it starts as NotStarted.
        /// </summary>
        AzureUploadHourStatus _status;
        /// <summary>
        /// Static, so every instance shares it; only the branch for an unrecognized status writes
        /// it.
        /// </summary>
        static string _message;
        string _endpointaddress;
        string _entitypath;
        string _shareaccesskeyname;
        string _accesskey;
      

        /// <summary>
        /// Static, so a Connect on any instance replaces the client that every instance uses.
        /// </summary>
        static EventHubClient iothubClient;
        /// <summary>
        /// Static like the client, so an error from one instance is visible through ErrorMessage on
        /// all of them.
        /// </summary>
        static string _errorMessage;
        string _stage;
        EventHubRuntimeInformation runtimeInfo;
        const int timeoutMaxLimit = 30000;
        /// <summary>
        /// Upper bound on events per ReceiveAsync call, so each consumer group yields at most 10
        /// events here.
        /// </summary>
        const int maxMessagesCount = 10;
        /// <summary>
        /// The consumer group loop runs from 0 to this value inclusive: 16 groups, "$Default" then
        /// "capture-1" through "capture-15".
        /// </summary>
        const int maxConsumerGroup = 15;
        string _debugMessage;
        string _LogEventSystemProperties;
        string _LogEventDataMessage;
        /// <summary>
        /// Typed dynamic, so members such as status and metadata.message_UUID are bound at run
        /// time; a missing member throws and is caught as Failed.
        /// </summary>
        dynamic deserializeResponseMessage;
        string _UUID;
        /// <summary>
        /// Set by message properties and kept between messages, so a message that carries no type
        /// property is treated with the previous message's type.
        /// </summary>
        AzureRecordsType recordType;
        bool isCompressedPayload;
        /// <summary>
        /// Serializes message handling across the parallel partition tasks, because the shared
        /// flags and log strings are not otherwise guarded.
        /// </summary>
        readonly object _sync = new object();

        /// <summary>
        /// Only stores the settings; no network call is made until Connect.
        /// </summary>
        public AzureReadDevicesToCloud( string endpointaddress,
                                        string entitypath,
                                        string shareaccesskeyname,
                                        string accesskey,
                                        string stage)

        {
            _status = AzureUploadHourStatus.NotStarted;
            _endpointaddress = endpointaddress;
            _entitypath = entitypath;
            _shareaccesskeyname = shareaccesskeyname;
            _accesskey = accesskey;
            _stage = stage;
            runtimeInfo = new EventHubRuntimeInformation();
            recordType = AzureRecordsType.Undefined;
            isCompressedPayload = false;

        }

        public async Task Connect()
        {

            try
            {
                // Throws UriFormatException on a malformed endpoint, which the catch below does
                // not handle, so it reaches the caller.
                var connectionstring = new EventHubsConnectionStringBuilder(new Uri(_endpointaddress), _entitypath, _shareaccesskeyname, _accesskey);
                iothubClient = EventHubClient.CreateFromConnectionString(connectionstring.ToString());

                // The partition ids from this call are what ReadDeviceMessage and partitions()
                // read later.
                runtimeInfo =
                    await iothubClient.GetRuntimeInformationAsync();

                _status = AzureUploadHourStatus.Connected;

            }

            catch (EventHubsException e)
            {
                // Only EventHubsException is caught here; the status becomes Failed, but no
                // callback is called, so callers must check GetStatus.
                _status = AzureUploadHourStatus.Failed;
                _errorMessage = "ErrorSource:" + e.ErrorSource.ToString();
            }

        }

        /// <summary>
        /// Connect must have created the static client first.
        /// </summary>
        public async Task CloseConnection()
        {
            try
            {
                await iothubClient.CloseAsync();
            }

            catch (EventHubsException e)
            {
                _status = AzureUploadHourStatus.Failed;
                _errorMessage = "ErrorSource:" + e.ErrorSource.ToString();
            }


        }
        /// <summary>
        /// Synchronous: it blocks the calling thread until every partition task ends, so it should
        /// not run on a thread that those tasks need.
        /// </summary>
        public void ReadDeviceMessage(Action<AzureUploadHourStatus> status)
        {

            try
            {
                var d2cPartitions = runtimeInfo.PartitionIds;

                var tasks = new List<Task>();
                var cts = new CancellationTokenSource();

                foreach (string partition in d2cPartitions)
                {
                    // One task per partition, all sharing a token that this method never cancels,
                    // so each task ends only by its own breaks or an exception.
                    tasks.Add(ReceiveMessagesFromDeviceAsync(partition, cts.Token, status));
                }
                // WaitAll wraps any failure in an AggregateException, whose message is what the
                // catch records.
                Task.WaitAll(tasks.ToArray());

            }

            catch (Exception f)
            {
                _errorMessage = f.Message;
                _status = AzureUploadHourStatus.Failed;
                status(_status);
            }

        }

        /// <summary>
        /// Returns the ids cached by Connect rather than querying the hub again.
        /// </summary>
        public string[] partitions()
        {
            return runtimeInfo.PartitionIds;
        }

        // Asynchronously create a PartitionReceiver for a partition and then start 

        // reading any messages sent from the devices.

        public async Task ReceiveMessagesFromDeviceAsync(string partition, CancellationToken cts, Action<AzureUploadHourStatus> status)
        {


            try
            {
              
                // Index 0 uses the default group, and each later index switches to the numbered
                // capture group.
                string consumergroup = "$Default";
                
                //read manually each consumer group from $Default until capture-15 
                for (int i = 0; i <= maxConsumerGroup; i++)
                {
                  
                    if(i > 0)
                    {
                        consumergroup = "capture-"+i.ToString();                    
                    }
                   
                    // Starts at the current time, so only events enqueued after the receiver is
                    // created are read; earlier backlog is skipped.
                    var eventHubReceiver =
                        iothubClient.CreateReceiver(consumergroup, partition, EventPosition.FromEnqueuedTime(DateTime.Now));

                    while (!cts.IsCancellationRequested)
                    {

                        try
                        {

                            // A null result means nothing arrived within the receiver's default
                            // wait.
                            var data = await eventHubReceiver.ReceiveAsync(maxMessagesCount);

                            if (data == null) break;

                            foreach (var eventData in data)
                            {
                                lock (_sync)
                                {
                                // Decodes the whole backing array of the body segment as UTF-8
                                // text before any property is examined.
                                var myOutput = Encoding.UTF8.GetString(eventData.Body.Array);

                                foreach (var prop in eventData.Properties)
                                {
                                    // Appends, so this log grows across all messages and
                                    // partitions for the life of the instance.
                                    _LogEventDataMessage += string.Format("Key:{0}, Value:{1}\n", prop.Key,
                                        prop.Value);
 
                                    // Type and compression flags are kept in fields shared by all
                                    // partitions; the lock keeps each message's flags with its
                                    // own parsing.
                                    CheckTheResponseMessageType(prop.Key.ToString(), prop.Value.ToString());
                                }
                                foreach (var prop in eventData.SystemProperties)
                                {
                                    // Assigns rather than appends, so after the loop only the last
                                    // system property of the last message is kept.
                                    _LogEventSystemProperties = string.Format("Key:{0}, Value:{1}\n", prop.Key,
                                        prop.Value);

                                }
                               
                                // Runs after the properties loop so the type and compression flags
                                // for this message are already set when its body is parsed.
                                CheckStatusFromTheMessage(myOutput, status);
                                }

                            }
                            // Leaves the while loop after one batch, so each consumer group gets
                            // exactly one receive call before its receiver is closed.
                            break;
                            
                        }

                        catch (Exception)
                        {
                            // A receive error ends this consumer group silently and moves on to
                            // the next one.
                            break;
                        }
                    }

                    await eventHubReceiver.CloseAsync();

                }

              

            }

            catch (Exception f)
            {
                // Reached when creating or closing a receiver throws; the remaining consumer
                // groups for this partition are then skipped.
                _errorMessage = f.Message;
                _status = AzureUploadHourStatus.Failed;
                status(_status);
            }

        }

        /// <summary>
        /// Only the exact key and value pairs below change state; any other property, or a value
        /// such as "TRUE", leaves both flags unchanged.
        /// </summary>
        private void CheckTheResponseMessageType(string key, string value)
        {
            //commandack — Sent in response to a policy command and contain the command execution status.
            //recorded — Sent in response to a fetch or delete command and contain the recorded data
            if ((key == "type") && (value == "commandack"))
            {
                recordType = AzureRecordsType.CommandAck;
                return;
            }
            if ((key == "type") && (value == "recorded"))
            {
                recordType = AzureRecordsType.Recorded;
                return;
            }

            if ((key == "compressed") && (value == "true"))
            {
                isCompressedPayload = true;
                return;
            }
            if ((key == "compressed") && (value == "false"))
            {
                isCompressedPayload = false;
                return;
            }

        }
        /// <summary>
        /// The body is parsed twice: once as the envelope, then the envelope's data string as the
        /// inner BodyData that carries status and metadata.
        /// </summary>
        private void CheckStatusFromTheMessage(string message, Action<AzureUploadHourStatus> status)
        {
            try
            {
      
                var serializeResponseMessage = JsonConvert.DeserializeObject<ReceiveFeedbackMessage>(message);
                var data = serializeResponseMessage.data;


                // A compressed payload is not decoded; it is only saved as debug text, and no
                // status callback is made for it.
                if (!isCompressedPayload)
                {
                    deserializeResponseMessage = JsonConvert.DeserializeObject<BodyData>(data);
                }
                else
                {
                    _debugMessage = "Compressed Payload:" + message;
                    return;
                }

                if (recordType == AzureRecordsType.CommandAck)
                {
                    // A commandack carries the uid of the command it answers; a recorded message
                    // leaves the id from the last commandack in place.
                    _UUID = deserializeResponseMessage.metadata.message_UUID;
                }




                // Maps the inner status string to a status, for example "COMMAND_STATUS_SUCCESS"
                // gives Success, and reports it through the callback.
                if (deserializeResponseMessage.status == "COMMAND_STATUS_RECEIVED")
                {
                    _status = AzureUploadHourStatus.Received;
                    _debugMessage = message;
                    status(_status);
                }
                else if (deserializeResponseMessage.status == "COMMAND_STATUS_SUCCESS")
                {
                    _status = AzureUploadHourStatus.Success;
                    _debugMessage = message;
                    status(_status);
                }
                else if (deserializeResponseMessage.status == "COMMAND_STATUS_FAILURE")
                {
                    _status = AzureUploadHourStatus.Failed;
                    _debugMessage = message;
                    status(_status);
                }
                else
                {
                    // Any other status value is reported as MaxTimeout.
                    _status = AzureUploadHourStatus.MaxTimeout;
                    ReceiveFeedbackMessage C = JsonConvert.DeserializeObject<ReceiveFeedbackMessage>(message);
                    // Strips backslashes and unescapes the data text so an escaped JSON string
                    // parses as an object.
                    JObject debugOutput = JObject.Parse(Regex.Unescape(C.data.ToString().Replace("\\", string.Empty)));
                    _debugMessage = debugOutput.ToString();
                    _message = debugOutput.ToString();
                    // After this line, _message holds the formatted data JSON while _debugMessage
                    // holds the envelope's ToString text.
                    _debugMessage = C.ToString();
                    status(_status);
                }

            }

            catch (Exception exf)
            {
                // A parse failure or a missing dynamic member lands here, reporting Failed and
                // keeping the raw message for inspection.
                _errorMessage = exf.Message;
                _debugMessage = message;
                _status = AzureUploadHourStatus.Failed;
                status(_status);
            }


        }

        /// <summary>
        /// Null until a commandack message has been parsed.
        /// </summary>
        public string GetUUID()
        {
            return _UUID;
        }

        /// <summary>
        /// Lets the caller reset or override the status between reads.
        /// </summary>
        public void SetStatus(AzureUploadHourStatus status)
        {
            _status = status;
        }

        public AzureUploadHourStatus GetStatus()
        {
            return _status;
        }
        /// <summary>
        /// Returns the static text written only for unrecognized statuses.
        /// </summary>
        public string GetMessage()
        {
            return _message;
        }
        public string GetDebugMessage()
        {
            return _debugMessage;
        }
        public string GetLogEventDataMessage()
        {
            // Returns the accumulated property log of every message handled so far.
            return _LogEventDataMessage;
        }
        public string GetLogSystemProperties()
        {
            return _LogEventSystemProperties;
        }

        public AzureRecordsType GetRecordType()
        {
            return recordType;
        }

        public string ErrorMessage()
        {
            return _errorMessage;
        }

    }
}

/*
 * Downloads the machine's data log over protocol 96, sending requests through a PacketQueueManager
 * and waiting on flags that the reply handlers set. GetDataLog runs on a background task and
 * chains DisableLog, GetRecordCount and the log request; each step spins on a flag with a
 * Stopwatch timeout and then calls its callback with success or failure. Log chunks go to
 * HandleDatalog, which feeds every byte to dataInfo and acknowledges the chunk. When the device
 * acknowledges the log request with status 1 the log is cleared, and the clear's 0x80
 * acknowledgement marks completion and sends the enable command. Callbacks run on the thread that
 * did the waiting.
 */
using System;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library.Routing;
using Caliburn.Micro;
using System.ServiceProcess;
using Gardanix.Galileo.API.Datalog.Events;
using Gardanix.Galileo.API.System;
using System.Diagnostics;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.API.Datalog
{
    public class DatalogAPI : BaseAPI
    {
        /// <summary>
        /// Written as the last payload byte of count, clear and acknowledgement requests.
        /// </summary>
        private const int DATALOG_DEVICE = 200;
        /// <summary>
        /// GETLOG_MAX_TIMEOUT is compared in minutes; GETRECORD_COUNT_MAX_TIMEOUT is in seconds and
        /// also bounds DisableLog.
        /// </summary>
        private const int GETLOG_MAX_TIMEOUT = 15;
        private const int GETRECORD_COUNT_MAX_TIMEOUT = 10;
        private int recordTotalCount = 0;
        private PacketQueueManager _loadingPacketManager;
        /// <summary>
        /// isCompleted is cleared before each log request and isRecordCountRecieved before each
        /// count request.
        /// </summary>
        private bool isCompleted = false;
        private bool isRecordCountRecieved = false;
        /// <summary>
        /// Starts true and is flipped by every 0x80 acknowledgement of an enable/disable command,
        /// so it follows the device only while disable and enable acknowledgements alternate.
        /// </summary>
        private bool isLogEnable = true;

        protected static class DatalogPacketType
        {
            internal const byte DataLogCommand = 0x01;
            internal const byte Error = 0x02;
            internal const byte Datalog = 0x03;
            internal const byte Ack = 0x04;
            internal const byte RecordCount = 0x05;
            internal const byte RecordClear = 0x0A;
            internal const byte EnableDisableLog = 0x0B;
        }

        public DatalogAPI(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            this.dataInfo = new DatalogInfo();
            _loadingPacketManager = new PacketQueueManager(router);
            _packetHandlers[DatalogPacketType.RecordCount] = HandleRecordCount;
            _packetHandlers[DatalogPacketType.Datalog] = HandleDatalog;
            _packetHandlers[DatalogPacketType.Error] = HandleError;
            _packetHandlers[DatalogPacketType.Ack] = HandleAck;
            isCompleted = false;
        }

        /// <summary>
        /// Blocks the caller, spinning until HandleRecordCount sets the flag or 10 seconds pass;
        /// the count itself is then read from RecordCount.
        /// </summary>
        public void GetRecordCount(Action<Boolean> complete)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            isRecordCountRecieved = false;
            QueuePacket(DatalogPacketType.RecordCount);
            _loadingPacketManager.SendNext();
            do
            {
                if(isRecordCountRecieved)
                {
                    break;
                }
            }
            while (timer.Elapsed.TotalSeconds < GETRECORD_COUNT_MAX_TIMEOUT);
            timer.Stop();
            if (isRecordCountRecieved)
                complete(true);
            else
                complete(false);
        }

        public void SendClearLog()
        {
            QueuePacket(DatalogPacketType.RecordClear);
            _loadingPacketManager.SendNext();
        }

        public void SendEnableLog()
        {
            var payload = new byte[] { 1, 3, 0, DatalogPacketType.EnableDisableLog, 1 };
            var packet = new DataPacket(this.ProtocolNumber, payload);
            _loadingPacketManager.Enqueue(packet);
            _loadingPacketManager.SendNext();
        }

        /// <summary>
        /// Succeeds once isLogEnable is false within 10 seconds; the flag is not reset before
        /// sending, so if it is already false the call reports true at once.
        /// </summary>
        public void DisableLog(Action<bool> complete)
        {
            Stopwatch timer = new Stopwatch();
            timer.Start();
            SendDisableLog(); //Send disable logs command to device.
            do
            {
                if (!isLogEnable) //if Notification Success Recieved.
                {
                    break;
                }
            }
            while (timer.Elapsed.TotalSeconds < GETRECORD_COUNT_MAX_TIMEOUT);
            timer.Stop();
            if (!isLogEnable)
                complete(true);
            else
                complete(false);
        }

        public void SendDisableLog()
        {
            var payload = new byte[] { 1, 3, 0, DatalogPacketType.EnableDisableLog, 0 };
            var packet = new DataPacket(this.ProtocolNumber, payload);
            _loadingPacketManager.Enqueue(packet);
            _loadingPacketManager.SendNext();
        }

        public void GetDataLog(bool autosave, string model, string serialnumber, string localpath, bool update, Action<Boolean> complete)
        {
            // One timer serves the whole chain, so the 15-minute limit on the log wait also
            // includes the time spent disabling and counting.
            Stopwatch timer = new Stopwatch(); // Counting elapse here.
            timer.Start();
            global::System.Threading.Tasks.Task.Run(() =>
            {
                DisableLog((s) => //Disable datalog.
                {
                    if (s)
                    {
                        this.GetRecordCount((t) => //Get record count.
                        {
                            if (t)
                            {
                                // Reset just before the request so that entries from an earlier
                                // download are not counted.
                                isCompleted = false;
                                dataInfo = new DatalogInfo();
                                byte[] payload;
                                if (update)
                                    payload = new byte[] { 1, 3, 0, DatalogPacketType.Datalog, 0x00 };
                                else
                                    payload = new byte[] { 1, 3, 0, DatalogPacketType.Datalog, 0x01 };
                                var packet = new DataPacket(this.ProtocolNumber, payload);
                                _loadingPacketManager.Enqueue(packet);
                                _loadingPacketManager.SendNext();
                                do
                                {
                                    if (isCompleted)
                                    {
                                        break;
                                    }
                                }
                                while (timer.Elapsed.TotalMinutes < GETLOG_MAX_TIMEOUT);
                                timer.Stop();
                                // Success also needs the parsed entry count to equal the device's
                                // record count; entries that DatalogInfo discards as malformed are
                                // not counted, so one bad entry fails the download.
                                if (isCompleted && (recordTotalCount == dataInfo.TotalLogEntries()))
                                {
                                    if(autosave)
                                        dataInfo.SaveLogs(localpath, model, serialnumber);//Save Log.
                                    complete(true);
                                }
                                else
                                    complete(false);
                            }
                            else
                                complete(false);
                        });
                    }
                    else
                        complete(false);
                });
            });
                
        }

        private void QueuePacket(byte packetRequested)
        {
            // Layout shared by every request here: three fixed bytes, the request type at index 3,
            // then an argument byte.
            var payload = new byte[] { 1, 3, 0, packetRequested, DATALOG_DEVICE };
            var packet = new DataPacket(this.ProtocolNumber, payload);
            _loadingPacketManager.Enqueue(packet);
        }

        public override byte ProtocolNumber
        {
            get { return 96; }
        }

        private void HandleError(DataPacket packet)
        {
            // The error code is the third payload byte, decoded bit by bit in ErrorCode.
            DataLogError error = ErrorCode(packet.Payload[2]);
            _eventAggregator.PublishOnCurrentThread
                    (
                    new MachineErrorReceivedEvent
                    {
                        ProtocolNumber = ProtocolNumber,
                        ErrorMessage = error.ToString(),
                        ErrorNumber = packet.Payload[2],
                        Source = "SystemAPI"
                    }
                    );
        }
        private void HandleRecordCount(DataPacket packet)
        {
            // Little-endian 16-bit count from bytes 2 and 3; 0x34 then 0x12 gives 0x1234, which is
            // 4660 records.
            recordTotalCount = packet.Payload[2] | (packet.Payload[3] << 8);
            isRecordCountRecieved = true;
        }

        public int RecordCount
        {
            get{
                return recordTotalCount;
            }
        }

        private void HandleAck(DataPacket packet)
        {
            // Byte 2 names the command being acknowledged and byte 3 its status: 0x80 on a clear
            // finishes the download and re-enables logging, 0x80 on enable/disable flips
            // isLogEnable, and 1 on the log request starts the clear. Any other pair changes
            // nothing.
            var ackCommand = packet.Payload[2];
            switch (packet.Payload[3])
            {
                case 0x80:
                    if (ackCommand == DatalogPacketType.RecordClear)
                    {
                        isCompleted = true;
                        SendEnableLog(); //Enable datalog.
                    }
                    else if (ackCommand == DatalogPacketType.EnableDisableLog)
                    {
                        isLogEnable = !isLogEnable;
                    }
                    break;
                case 1:
                    if(ackCommand == DatalogPacketType.Datalog)
                        SendClearLog();
                    break;
                case 2:
                    break;
            }
        }

        //Send next packet if not complete.
        private void SendNextPacket()
        {
            // Queued and sent after every chunk HandleDatalog processes, with the Ack type and
            // DATALOG_DEVICE as its last byte.
            var payload = new byte[] { 1, 3, 0, DatalogPacketType.Ack, DATALOG_DEVICE };
            var packet = new DataPacket(this.ProtocolNumber, payload);
            _loadingPacketManager.Enqueue(packet);
            _loadingPacketManager.SendNext();
        }

        public bool IsCompleted()
        {
            return isCompleted;
        }

        public DatalogInfo dataInfo { get; private set; }

        private void HandleDatalog(DataPacket packet)
        {
            // Byte 1 plus 2 is the end index, capped at the real length; payload[1] = 10 in a
            // 20-byte payload gives 12, so bytes 3 to 11 are parsed.
            int payloadMaxlen = Math.Min(packet.Payload[1] + 2, packet.Payload.Length); //Total length. 
            // Progress is the entries finished before this chunk divided by recordTotalCount, a
            // fraction such as 50 / 200 = 0.25 rather than a value out of 100.
            int percent = this.dataInfo.TotalLogEntries();
            _eventAggregator.PublishOnCurrentThread
                    (
                    new DatalogDownloadProgressEvent
                    {
                        PercentComplete = (double)percent / recordTotalCount
                    }
                    );
            // Byte 3 makes DatalogInfo format and store the entry built so far, byte 2 empties its
            // buffer, and any other byte is appended to it.
            for (int index=3; index < payloadMaxlen; index++)
            {
                char temp_char = Convert.ToChar(packet.Payload[index]); //Convert byte to char.
                if (temp_char == Convert.ToChar(3)) //if(End of text) single log entry complete.
                {
                    dataInfo.AddChar(packet.Payload[index],3);
                }
                else if (temp_char == Convert.ToChar(2)) //if(Start of text) single log entry in progress.
                {
                    dataInfo.AddChar(packet.Payload[index], 2);
                }
                else //single log entry in progress.
                {
                    dataInfo.AddChar(packet.Payload[index], 1);
                }
            }
            SendNextPacket(); //Send next packet after complete for all bytes have been procssed.
        }

        private DataLogError ErrorCode(byte errorByte)
        {
            // BitArray puts the byte's lowest bit at index 0 and the lowest set bit wins: 0x24
            // sets bits 2 and 5 and yields BadDevice, while 0 or only bits 6 and 7 yield
            // UnknownError.
            var errorList = new global::System.Collections.BitArray(new byte[] { errorByte });
            if (errorList.Get(0))
                return DataLogError.GeneralError;
            if (errorList.Get(1))
                return DataLogError.TimeoutError;
            if (errorList.Get(2))
                return DataLogError.BadDevice;
            if (errorList.Get(3))
                return DataLogError.BadCmd;
            if (errorList.Get(4))
                return DataLogError.BufferFull;
            if (errorList.Get(5))
                return DataLogError.InvalidPacket;
            return DataLogError.UnknownError;
        }
    }
}

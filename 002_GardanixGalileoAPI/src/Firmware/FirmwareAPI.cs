/*
 * Sends firmware to a device node over the router as a queue of packets, and reports progress and
 * the outcome. WriteFirmware builds the whole queue up front: a status packet, data chunks with
 * progress markers, a final progress marker and a verification packet. It then sends the first
 * one, and HandleAcknowledge sends each next packet as the node acknowledges the one before.
 * Progress markers at the head of the queue are never sent but are turned into
 * FirmwareWriteProgressEvent messages. The Mode field, shared with WriteFilesToMassStorage,
 * refuses a second write while one runs, and the continuation stored at the start is called when
 * the verification is acknowledged, or on a cancel, CAN error or verify failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using Caliburn.Micro;
using Gardanix.Galileo.API.Firmware.Events;
using Gardanix.Galileo.API.General.Events;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API.Firmware
{
    public class FirmwareAPI : BaseAPI
    {
        #region Constructor
        /// <summary>
        /// Registers HandleAcknowledge in the base class's handler table under packet type 4, the
        /// only firmware packet type registered here.
        /// </summary>
        public FirmwareAPI(Router router, IEventAggregator eventAggregator)
            : base(router, eventAggregator)
        {
            _packetHandlers[FirmwarePacketType.Acknowledge] = HandleAcknowledge;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Protocol 32 is stamped on every packet this class builds and on the error events it
        /// publishes.
        /// </summary>
        public override byte ProtocolNumber => 32;
        #endregion

        #region Members
        /// <summary>
        /// Holds Idle or Writing; both write entry points test and set it under _padlock, so a
        /// second write gets Error while one is running.
        /// </summary>
        private FirmwareAPIMode Mode = FirmwareAPIMode.Idle;
        private object _padlock = new object();
        /// <summary>
        /// Controls the Windows ShellHWDetection service, which is stopped before a mass-storage
        /// mount and restarted after an unmount or reboot.
        /// </summary>
        private readonly ServiceController _shellHWDetectionController = new ServiceController("ShellHWDetection");
        /// <summary>
        /// Created fresh for each firmware write; it holds the pending packets that
        /// acknowledgements release one at a time.
        /// </summary>
        private PacketQueueManager _packetManager;
        /// <summary>
        /// Module and node of the current firmware write, used for progress events and the
        /// verify-failed log, and cleared when a write finishes.
        /// </summary>
        private byte? _currentModuleID;
        private byte? _currentNodeID;
        /// <summary>
        /// Called with the final status of the current firmware write; set to a no-op if the caller
        /// passes null.
        /// </summary>
        private Action<FirmwareCompletionStatus> _writeContinuation;
        /// <summary>
        /// True only if the service was running when StopShellHWDetection last ran, so
        /// StartShellHWDetection never starts a service that was already stopped beforehand.
        /// </summary>
        private bool _shellHWDetectionStart = false;
        #endregion

        #region Enums
        protected enum FirmwareAPIMode
        {
            Writing,
            Idle
        }

        /// <summary>
        /// Values written to byte 0 of every payload; HandleAcknowledge compares byte 2 of an
        /// incoming acknowledgement against them.
        /// </summary>
        protected static class FirmwarePacketType
        {
            internal const byte Status = 1;
            internal const byte Data = 2;
            internal const byte DataVerification = 3;
            internal const byte Acknowledge = 4;
            internal const byte MassStorage = 5;
            internal const byte Progress = 6;
        }

        protected enum MassStorageAction : byte
        {
            Reboot = 0,
            Mount = 1,
            Unmount = 2
        }

        /// <summary>
        /// These are powers of two, but HandleAcknowledge matches exact values, so a byte combining
        /// two of them matches no case and is ignored.
        /// </summary>
        protected enum AcknowledgeType : byte
        {
            Acknowledge = 1,
            PauseTransmission = 2,
            ResumeTransmission = 4,
            Timeout = 16,
            Cancel = 32,
            CANError = 64,
            VerifyFailed = 128
        }
        #endregion

        #region Public Methods
        public void WriteFirmware(byte[] data, int memoryLocation, byte targetNodeID, byte moduleID, FirmwareVerificationMode verificationType, FirmwareFileType fileType, Action<FirmwareCompletionStatus> complete)
        {
            // Set only after Mode is claimed, so the catch resets Mode only for a write this call
            // started, never for one that was already running.
            var writing = false;
            try
            {
                lock (_padlock)
                {
                    if (Mode != FirmwareAPIMode.Idle)
                    {
                        complete(FirmwareCompletionStatus.Error);
                        return;
                    }

                    Mode = FirmwareAPIMode.Writing;
                    writing = true;
                }

                _writeContinuation = complete ?? (b => { });
                _currentModuleID = moduleID;
                _currentNodeID = targetNodeID;

                // A new queue for each write replaces whatever manager an earlier write left
                // behind.
                _packetManager = new PacketQueueManager(_router);

                // The same value goes into the status packet before the data and into the
                // verification packet after it.
                var verificationValue = CalculateVerificationValue(data, verificationType);

                var statusPacket = CreateStatusPacket(verificationType, fileType, data.Length, targetNodeID, verificationValue, memoryLocation);

                _packetManager.Enqueue(statusPacket);

                // Each chunk is placed at offset 4 of a 61-byte data payload, so a 57-byte chunk
                // fills it exactly.
                var dataPackets = data.ToList().ChunkList(57);

                var sentBytes = 0.0;
                var fileSize = data.LongLength;
                var count = 0;
                foreach (var packet in dataPackets)
                {
                    var packetAsArray = packet.ToArray();

                    sentBytes += packetAsArray.Length;

                    var dataPacket = CreateDataPacket(packetAsArray, targetNodeID);
                    _packetManager.Enqueue(dataPacket);

                    // count is tested before it increments, so a progress marker follows the first
                    // chunk and every tenth one after it. For 120 bytes the chunks are 57, 57 and
                    // 6, and a single marker of 57/120 = 0.475 follows the first chunk.
                    if (count++ % 10 != 0) continue;
                    var progressPacket = CreateProgressPacket(sentBytes / fileSize, targetNodeID);

                    _packetManager.Enqueue(progressPacket);
                }

                // Ensures a full 1.0 progress event comes before verification, since the last loop
                // marker can fall well before the end.
                var finalProgressPacket = CreateProgressPacket(1.0, targetNodeID);

                _packetManager.Enqueue(finalProgressPacket);

                var verificationPacket = CreateVerificationPacket(verificationType, verificationValue, targetNodeID);

                _packetManager.Enqueue(verificationPacket);

                // Sends only the status packet; every later packet waits for HandleAcknowledge.
                SendNextPacket();
            }
            catch (Exception)
            {
                // If the failure happens after this call set Mode to Writing, Mode goes back to
                // Idle so later writes can start.
                if (writing)
                {
                    lock (_padlock)
                    {
                        Mode = FirmwareAPIMode.Idle;
                    }
                }
                complete(FirmwareCompletionStatus.Error);
            }
        }

        /// <summary>
        /// Empties the queue, returns Mode to Idle and reports the given status; HandleAcknowledge
        /// calls it with Cancelled or Error.
        /// </summary>
        public void CancelWrite(FirmwareCompletionStatus status)
        {
            _packetManager?.Clear();

            Mode = FirmwareAPIMode.Idle;
            _writeContinuation?.Invoke(status);
        }

        /// <summary>
        /// Acts only while Writing; HandleAcknowledge calls it when the node sends
        /// PauseTransmission, and ResumeWrite mirrors it.
        /// </summary>
        public void PauseWrite()
        {
            if (Mode != FirmwareAPIMode.Writing) return;

            _packetManager?.Pause();
        }

        public void ResumeWrite()
        {
            if (Mode != FirmwareAPIMode.Writing) return;

            _packetManager?.Resume(true);
        }

        /// <summary>
        /// Stops the shell hardware service first, then sends the Mount request; nothing here waits
        /// for a reply.
        /// </summary>
        public void MountMassStorage(byte targetNodeID, int storageLocation)
        {
            StopShellHWDetection();

            var massStoragePacket = CreateMassStoragePacket(targetNodeID, storageLocation, MassStorageAction.Mount);

            _router.Send(massStoragePacket);
        }

        /// <summary>
        /// Sends Unmount before restarting the service, the reverse of the order used when
        /// mounting.
        /// </summary>
        public void UnmountMassStorage(byte targetNodeID, int storageLocation)
        {
            var massStoragePacket = CreateMassStoragePacket(targetNodeID, storageLocation, MassStorageAction.Unmount);

            _router.Send(massStoragePacket);

            StartShellHWDetection();
        }

        /// <summary>
        /// Sends Reboot with storage location 0, then restarts the service if a mount had stopped
        /// it.
        /// </summary>
        public void RebootMassStorage(byte targetNodeID)
        {
            var massStoragePacket = CreateMassStoragePacket(targetNodeID, 0, MassStorageAction.Reboot);

            _router.Send(massStoragePacket);

            StartShellHWDetection();
        }

        /// <summary>
        /// Copies each file from Name to DestinationName with FileSystemUtility, reporting progress
        /// both to the node as progress packets and locally as events. An empty list completes at
        /// once without touching Mode.
        /// </summary>
        public void WriteFilesToMassStorage(List<FirmwareFile> files, byte moduleID, byte targetNodeID, string destinationRootDirectory, Action<FirmwareCompletionStatus> complete)
        {
            if (!files.Any())
            {
                complete(FirmwareCompletionStatus.Complete);
                return;
            }

            lock (_padlock)
            {
                if (Mode != FirmwareAPIMode.Idle)
                {
                    complete(FirmwareCompletionStatus.Error);
                    return;
                }

                Mode = FirmwareAPIMode.Writing;
            }

            var fileList = files.Select(f => Tuple.Create(f.Name, f.DestinationName)).ToList();

            try
            {
                // The code treats the return of CopyFiles as the end of the copy; the callback
                // runs for each progress value it reports.
                new FileSystemUtility().CopyFiles(fileList, percentComplete =>
                {
                    var progressPacket = CreateProgressPacket(percentComplete, targetNodeID);

                    _router.Send(progressPacket);

                    _eventAggregator.PublishOnCurrentThread(new FirmwareWriteProgressEvent { ModuleID = moduleID, PercentComplete = percentComplete });
                });
            }
            catch (Exception)
            {
                lock (_padlock)
                {
                    Mode = FirmwareAPIMode.Idle;
                }

                complete(FirmwareCompletionStatus.Error);
                return;
            }

            // Reached only when CopyFiles succeeds; a failed copy resets Mode above.
            lock (_padlock)
            {
                Mode = FirmwareAPIMode.Idle;
            }

            complete(FirmwareCompletionStatus.Complete);
        }

        #endregion

        #region Private Methods
        /// <summary>
        /// Consumes any progress markers at the head first, so the packet actually sent is the next
        /// status, data or verification packet.
        /// </summary>
        private void SendNextPacket()
        {
            if (_packetManager.Count == 0) return;

            FilterProgressPacket();

            _packetManager.SendNext();
        }

        /// <summary>
        /// Recurses until the head is not a progress marker or the queue is empty, so consecutive
        /// markers, such as a loop marker directly followed by the final one, are all consumed in
        /// one call.
        /// </summary>
        private void FilterProgressPacket()
        {
            DataPacket packet;
            if (!_packetManager.TryPeek(out packet)) return;

            if (packet.Payload[0] != FirmwarePacketType.Progress) return;

            // Reverses the scaling in CreateProgressPacket: a stored 475 becomes 0.475.
            var progress = packet.Payload.GetUInt16(4) / 1000.0;

            _eventAggregator.PublishOnCurrentThread(new FirmwareWriteProgressEvent { ModuleID = _currentModuleID ?? 0, PercentComplete = progress });

            _packetManager.TryDequeue(out packet);

            FilterProgressPacket();
        }

        private void HandleAcknowledge(DataPacket packet)
        {
            // In an acknowledgement, byte 2 holds the packet type being acknowledged and byte 3
            // the kind of acknowledgement.
            var requestType = packet.Payload[2];
            var acknowledgeType = (AcknowledgeType)packet.Payload[3];

            switch (acknowledgeType)
            {
                case AcknowledgeType.Acknowledge:

                    // Status and Data acknowledgements release the next queued packet; a
                    // DataVerification acknowledgement ends the write with Complete.
                    if (requestType == FirmwarePacketType.Status)
                    {
                        SendNextPacket();
                    }
                    else if (requestType == FirmwarePacketType.Data)
                    {
                        SendNextPacket();
                    }
                    else if (requestType == FirmwarePacketType.DataVerification)
                    {
                        FinishFirmwareWrite();
                    }
                    break;

                case AcknowledgeType.Cancel:
                    CancelWrite(FirmwareCompletionStatus.Cancelled);
                    break;
                case AcknowledgeType.CANError:
                    // Error number 0x40 equals the CANError value 64, just as 0x80 below equals
                    // VerifyFailed, 128.
                    _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent { ErrorMessage = "CAN Error", ErrorNumber = 0x40, ProtocolNumber = ProtocolNumber, Source = "FirmwareAPI" });
                    DebugMessage.Log(DebugMessageType.Debug, "CAN error");
                    CancelWrite(FirmwareCompletionStatus.Error);
                    break;
                case AcknowledgeType.VerifyFailed:
                    _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent { ErrorMessage = "VerifyFailed", ErrorNumber = 0x80, ProtocolNumber = ProtocolNumber, Source = "FirmwareAPI" });
                    var moduleID = _currentModuleID.HasValue ? _currentModuleID.Value.ToString() : "N/A";
                    var nodeID = _currentNodeID.HasValue ? _currentNodeID.Value.ToString() : "N/A";
                    DebugMessage.Log(DebugMessageType.Debug, $"Firmware Download Verify Failed packet received, Module: {moduleID}, Node: {nodeID}");
                    CancelWrite(FirmwareCompletionStatus.Error);
                    break;
                case AcknowledgeType.PauseTransmission:
                    PauseWrite();
                    break;
                case AcknowledgeType.ResumeTransmission:
                    ResumeWrite();
                    break;
                // Timeout is only logged; Mode stays Writing and no packet is sent.
                case AcknowledgeType.Timeout:
                    DebugMessage.Log(DebugMessageType.Debug, $"Timeout error");
                    break;
            }
        }

        /// <summary>
        /// Reached only from a DataVerification acknowledgement; the state is reset before the
        /// continuation runs, so the continuation may start another write.
        /// </summary>
        private void FinishFirmwareWrite()
        {
            _packetManager.Clear();

            _currentModuleID = null;
            _currentNodeID = null;

            Mode = FirmwareAPIMode.Idle;
            _writeContinuation(FirmwareCompletionStatus.Complete);
        }

        /// <summary>
        /// Layout: type, count, node, verification kind (1 for checksum, 2 otherwise) and file
        /// type, then file size at 5, verification value at 13 and memory location at 17. The
        /// offsets step by 8 and 4, the sizes of long and int, so the last int ends at byte 20.
        /// </summary>
        private DataPacket CreateStatusPacket(FirmwareVerificationMode verificationType, FirmwareFileType fileType, long fileSize, byte targetNodeID, int verificationValue, int memoryLocation)
        {
            var payload = new byte[21];

            payload[0] = FirmwarePacketType.Status;
            payload[1] = 0x0F;
            payload[2] = targetNodeID;
            payload[3] = verificationType == FirmwareVerificationMode.Checksum ? (byte)0x01 : (byte)0x02;
            payload[4] = (byte)fileType;
            payload.Set(5, fileSize);
            payload.Set(13, verificationValue);
            payload.Set(17, memoryLocation);

            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateDataPacket(byte[] data, byte targetNodeID)
        {
            var payload = new byte[61];

            payload[0] = FirmwarePacketType.Data;
            // Chunk length plus 2, e.g. 59 for a full 57-byte chunk.
            payload[1] = (byte)(data.Length + 2);
            payload[2] = targetNodeID;
            payload.Set(4, data);

            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateVerificationPacket(FirmwareVerificationMode verificationType, int verificationValue, byte targetNodeID)
        {
            var payload = new byte[61];

            payload[0] = FirmwarePacketType.DataVerification;
            payload[1] = 0x06;
            payload[2] = targetNodeID;
            payload[3] = (byte)verificationType;
            payload.Set(4, verificationValue);

            return new DataPacket(ProtocolNumber, payload);
        }

        /// <summary>
        /// Clamps to 0 through 1, then scales to thousandths and truncates: 0.4755 becomes 475.
        /// FilterProgressPacket reads the value back from offset 4.
        /// </summary>
        private DataPacket CreateProgressPacket(double progress, byte targetNodeID)
        {
            if (progress > 1.0)
                progress = 1.0;

            if (progress < 0)
                progress = 0;

            var intProgress = (ushort)(progress * 1000);

            var payload = new byte[6];

            payload[0] = FirmwarePacketType.Progress;
            payload[1] = 0x04;
            payload[2] = targetNodeID;
            payload.Set(4, intProgress);

            return new DataPacket(ProtocolNumber, payload);
        }

        private DataPacket CreateMassStoragePacket(byte targetNodeID, int storageLocation, MassStorageAction action)
        {
            // Byte 3 stays zero; the action goes in byte 4 and the storage location at 5, which
            // fills the 9-byte payload with a four-byte int.
            var payload = new byte[9];

            payload[0] = FirmwarePacketType.MassStorage;
            payload[1] = 0x07;
            payload[2] = targetNodeID;
            payload[4] = (byte)action;
            payload.Set(5, storageLocation);

            return new DataPacket(ProtocolNumber, payload);
        }

        /// <summary>
        /// Returns a CRC16 in CRC mode and a 16-bit checksum for any other mode.
        /// </summary>
        private int CalculateVerificationValue(byte[] data, FirmwareVerificationMode type)
        {
            return type == FirmwareVerificationMode.CRC ? CRC.ComputeCRC16(data) : data.Get16BitChecksum();
        }

        /// <summary>
        /// Any exception from the service controller, including a WaitForStatus timeout after 5
        /// seconds, is published as an ExceptionEvent and not rethrown, so the mount still goes
        /// ahead.
        /// </summary>
        private void StopShellHWDetection()
        {
            try
            {
                _shellHWDetectionStart = _shellHWDetectionController.Status == ServiceControllerStatus.Running;
                if (_shellHWDetectionStart)
                {
                    _shellHWDetectionController.Stop();
                    _shellHWDetectionController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex)
            {
                _eventAggregator.PublishOnCurrentThread(new ExceptionEvent(ex));
            }
        }

        private void StartShellHWDetection()
        {
            try
            {
                // Restarts the service only if this class stopped it and it is not already
                // running.
                if (_shellHWDetectionStart && _shellHWDetectionController.Status != ServiceControllerStatus.Running)
                {
                    _shellHWDetectionController.Start();
                    _shellHWDetectionController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                }
            }
            catch (Exception ex)
            {
                _eventAggregator.PublishOnCurrentThread(new ExceptionEvent(ex));
            }
        }
        #endregion
    }
}

/*
 * Sends machine commands to devices over protocol number 64 and can wait for their
 * acknowledgement. ExecuteCommand builds the payload and records the device ID. When waiting, it
 * also creates a TaskCompletionSource and blocks on it while still holding the lock, so commands
 * run one at a time. HandleAcknowledge completes that task with success when the error code is
 * zero and publishes a MachineErrorReceivedEvent for any non-zero code.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Routing;
using System.Threading.Tasks;
using Gardanix.Galileo.API.General.Events;

namespace Gardanix.Galileo.API.Control
{
    public class ControlAPI : BaseAPI
    {
        // Local Declarations
        private object guard = new object();

        protected static class ControlPacketType
        {
            internal const byte Command = 0x0A;
            internal const byte Acknowledge = 0x01;
        }

        /// <summary>
        /// Holds at most one pending acknowledgement; null when the current command was sent
        /// without waiting.
        /// </summary>
        private TaskCompletionSource<bool> _executeCommandAck;

        /// <summary>
        /// Device of the most recent command, used to name the device in error events.
        /// </summary>
        private ushort previous_deviceID;

        private static readonly global::System.TimeSpan AcknowledgeTimeout = global::System.TimeSpan.FromSeconds(5);

        // Constructors
        public ControlAPI(Galileo.Library.Routing.Router router, IEventAggregator eventAggregator) : base(router, eventAggregator)
        {
            // Set up the packet handlers.
            _packetHandlers[0x00] = HandleAcknowledge;
            // Both type 0x00 and Acknowledge packets route to the same handler.
            _packetHandlers[ControlPacketType.Acknowledge] = HandleAcknowledge;
        }

        // Properties
        public override byte ProtocolNumber
        {
            get { return 64; }
        }

        // Methods

        public bool ExecuteCommand(ushort deviceID, Command command, bool waitForAck = true)
        {
            lock (guard)
            {
                // Eight header bytes plus four per parameter, e.g. two parameters make 16 bytes
                // and byte 1 holds 13.
                byte[] payloadBytes = new byte[8 + (command.Parameters.Count * 4)];

                payloadBytes[0] = ControlPacketType.Command;
                payloadBytes[1] = (byte)(payloadBytes.Length - 3);
                // Bytes 2 and 3 stay zero; the device ID starts at byte 4.
                payloadBytes.Set(4, deviceID);
                payloadBytes[6] = command.CommandID;
                payloadBytes[7] = (byte)command.Parameters.Count;
                for (int i = 0; i < command.Parameters.Count; i++)
                {
                    payloadBytes.Set(8 + (i * 4), command.Parameters[i].Value);
                }

                previous_deviceID = deviceID;

                if (waitForAck)
                {
                    _executeCommandAck = new TaskCompletionSource<bool>();
                }
                else
                {
                    _executeCommandAck = null;
                }

                _router.Send(new DataPacket(ProtocolNumber, payloadBytes));

                if (_executeCommandAck != null)
                {
                    // Blocks the calling thread until the acknowledgement arrives; with no reply
                    // within the timeout the command counts as failed and the lock is released.
                    return _executeCommandAck.Task.Wait(AcknowledgeTimeout) && _executeCommandAck.Task.Result;
                }
                else
                {
                    return true;
                }
            }
        }

        private void HandleAcknowledge(DataPacket packet)
        {
            byte errorCode = packet.Payload[2];

            if (_executeCommandAck != null)
            {
                // The result is true only for error code 0, read from payload byte 2.
                _executeCommandAck.SetResult(errorCode == 0);
            }

            if (errorCode > 0)
            {
                HandleError(errorCode);
            }
        }

        private void HandleError(byte errorCode)
        {
            // A code matching no ControlError member prints as its number; the device ID is shown
            // in hex.
            _eventAggregator.PublishOnCurrentThread(new MachineErrorReceivedEvent {
                ProtocolNumber = ProtocolNumber,
                ErrorMessage = ((ControlError)errorCode).ToString() + " on Device: " + previous_deviceID.ToString("X"),
                ErrorNumber = errorCode,
                Source = "ControlAPI"
            });
        }
    }
}

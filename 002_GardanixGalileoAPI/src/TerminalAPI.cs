/*
 * Bridges a text terminal over protocol 8. Typed characters are buffered until Enter and then sent
 * as one write packet. Replies with request byte 2 are decoded to ASCII and published as
 * TerminalDataReceivedEvent.
 */
using Caliburn.Micro;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Gardanix.Galileo.API.Events.Terminal;
using Gardanix.Galileo.Library.Routing;

namespace Gardanix.Galileo.API
{
    public class TerminalAPI : BaseAPI
    {

        public override byte ProtocolNumber { get => 8; }

        private List<char> commands = new List<char>();

        public TerminalAPI(Router router, IEventAggregator eventAggregator) : base(router, eventAggregator)
        {
            _packetHandlers[2] = HandlePacket;
        }

        public void HandlePacket(DataPacket packet)
        {
            if (packet.Payload.Length < 3) return;

            var available = packet.Payload.Length - 3;
            // payload[1] holds the data length plus one, clamped to what the payload actually
            // holds. For example, payload[1]=6 in a 10-byte payload gives min(5, 7) = 5
            // characters, starting at index 3.
            var dataLength = global::System.Math.Max(0, global::System.Math.Min(packet.Payload[1] - 1, available));
            var resultString = Encoding.ASCII.GetString(packet.Payload, 3, dataLength);
            _eventAggregator.PublishOnCurrentThread(new TerminalDataReceivedEvent { Data = resultString });
        }

        public void SendChar(char chr)
        {
            // All other control characters are dropped silently.
            if(chr >= 32 && chr <= 126 )// printable ASCII characters
            {
                commands.Add(chr);
            }
            else if (chr == 13)// < ENTER >
            {
                commands.Add(chr);

                var payload = Encoding.ASCII.GetBytes(commands.ToArray()).ToList();
                // The count covers the Enter byte plus one, matching what HandlePacket reads. For
                // example, "ls" then Enter gives the payload 1, 4, 0, 'l', 's', 13.
                byte bytecount = (byte)(commands.Count + 1);

                payload.Insert(0, (byte)1); // write data
                payload.Insert(1, bytecount);
                payload.Insert(2, (byte)0); // no display

                var packet = new DataPacket(ProtocolNumber, payload.ToArray());

                commands.Clear();

                _router.Send(packet);
            }
        }
    }
}

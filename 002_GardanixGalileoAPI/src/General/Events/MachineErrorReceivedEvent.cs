/*
 * Carries one machine error to event subscribers. Only GeneralAPI fills ErrorNumber; the C3 and
 * IDrive senders leave it at 0.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.API.General.Events
{
    public class MachineErrorReceivedEvent : IEvent
    {
        public MachineErrorReceivedEvent()
        {
        }

        public byte ProtocolNumber { get; set; }
        public string Source { get; set; }
        public ushort ErrorNumber { get; set; }
        public string ErrorMessage { get; set; }
    }
}

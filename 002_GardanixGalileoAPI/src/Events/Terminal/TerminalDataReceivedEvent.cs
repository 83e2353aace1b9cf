/*
 * Carries ASCII text decoded from a terminal reply to event subscribers.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.API.Events.Terminal
{
    public class TerminalDataReceivedEvent :IEvent
    {
        public string Data { get; set; }
    }
}

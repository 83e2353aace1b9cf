/*
 * Event payload that carries an IApplicationSession reference for subscribers to read.
 */
namespace Gardanix.Galileo.Library.Application.Events
{
    public class ApplicationSessionEndedEvent : IEvent
    {
        public IApplicationSession Session { get; set; }
    }
}

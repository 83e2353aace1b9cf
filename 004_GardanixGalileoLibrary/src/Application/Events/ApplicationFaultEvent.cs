/*
 * Event payload holding a fault's source and text; it has no behavior.
 */
namespace Gardanix.Galileo.Library.Application.Events
{
    public class ApplicationFaultEvent : IEvent
    {
        public string Source { get; set; }
        public string Text { get; set; }
    }
}

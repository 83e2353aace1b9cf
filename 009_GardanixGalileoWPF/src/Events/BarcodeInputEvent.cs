/*
 * A Text string carried as an event, marked with IEvent.
 */
namespace Gardanix.Galileo.WPF.Events
{
    using Library;

    public class BarcodeInputEvent : IEvent
    {
        public string Text { get; set; }
    }
}

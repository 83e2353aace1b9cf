/*
 * A memberless class marked with IEvent; only its type carries meaning.
 */
namespace Gardanix.Galileo.WPF.Events
{
    using Library;
    public class ErrorPopupCloseEvent : IEvent
    {
    }
}

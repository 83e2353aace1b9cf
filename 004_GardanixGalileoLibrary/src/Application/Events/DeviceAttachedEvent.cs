/*
 * Marker event with no fields; handlers act on its type alone.
 */
namespace Gardanix.Galileo.Library.Application.Events
{
    public class DeviceAttachedEvent : IEvent
    {

    }
}

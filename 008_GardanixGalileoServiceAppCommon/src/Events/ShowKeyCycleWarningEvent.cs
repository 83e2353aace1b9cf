/*
 * Empty marker class with no payload: the type alone is the message.
 */
namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class ShowKeyCycleWarningEvent
    {
    }
}

/*
 * An event with no members, told apart from other events only by its type.
 */
namespace Gardanix.Galileo.Library
{
    public class RetestPageContinueEvent : IEvent
    {
    }
}

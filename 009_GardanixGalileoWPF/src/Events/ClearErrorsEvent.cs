/*
 * A class with no members, so only its type carries meaning.
 */
namespace Gardanix.Galileo.WPF.Events
{
    public class ClearErrorsEvent
    {
    }
}

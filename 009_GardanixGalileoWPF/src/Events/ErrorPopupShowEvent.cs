/*
 * A memberless class with no base type or interface; only its type matters.
 */
namespace Gardanix.Galileo.WPF.Events
{
    public class ErrorPopupShowEvent
    {
    }
}

/*
 * Message object carrying one boolean, CanContinue, fixed by the constructor through a private
 * setter.
 */
namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class CanContinueEvent
    {
        public CanContinueEvent(bool canContinue)
        {
            CanContinue = canContinue;
        }

        public bool CanContinue { get; private set; }
    }
}

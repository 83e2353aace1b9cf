/*
 * Message object carrying one boolean, CanGoBack, set only by its constructor.
 */
namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class CanGoBackEvent
    {
        public CanGoBackEvent(bool canGoBack)
        {
            CanGoBack = canGoBack;
        }

        public bool CanGoBack { get; private set; }
    }
}

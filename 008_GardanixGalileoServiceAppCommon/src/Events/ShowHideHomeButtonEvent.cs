/*
 * IEvent message carrying one boolean, Visible; its public setter allows changes after
 * construction.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class ShowHideHomeButtonEvent : IEvent
    {
        public ShowHideHomeButtonEvent(bool visible)
        {
            Visible = visible;
        }

        public bool Visible { get; set; }
    }
}

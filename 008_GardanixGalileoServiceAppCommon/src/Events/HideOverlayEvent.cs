/*
 * Message object carrying a System.Type, OverlayType, set only by its constructor and read-only
 * afterwards.
 */
using System;

namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class HideOverlayEvent
    {
        public HideOverlayEvent(Type overlayType)
        {
            OverlayType = overlayType;
        }

        public Type OverlayType { get; private set; }
    }
}

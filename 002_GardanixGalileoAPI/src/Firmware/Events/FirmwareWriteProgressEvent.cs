/*
 * Event message pairing a module ID with a firmware write progress value.
 */
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.API.Firmware.Events
{
    public class FirmwareWriteProgressEvent : IEvent
    {
        public byte ModuleID { get; set; }
        public double PercentComplete { get; set; }
    }
}

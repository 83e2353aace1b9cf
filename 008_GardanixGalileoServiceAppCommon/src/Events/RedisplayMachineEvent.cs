/*
 * Message with one settable MachineConfig; no constructor, so Config is null until assigned.
 */
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class RedisplayMachineEvent
    {
        public MachineConfig Config { get; set; }
    }
}

/*
 * Holds what SystemAPI reads from the machine: serial number, factory build date and modules keyed
 * by byte module ID.
 */
using System;
using System.Collections.Generic;

namespace Gardanix.Galileo.API.System
{
    public class SystemInfo
    {
        public SystemInfo()
        {
            Modules = new Dictionary<byte, Module>();
        }

        public string MachineSerialNumber { get; set; }
        public DateTime FactoryBuildDate { get; set; }
        public Dictionary<byte, Module> Modules { get; private set; }
    }
}

/*
 * Builds the display model for one device module. AutoMapper copies matching values from the API
 * module onto this instance, and then a name from the machine configuration replaces the mapped
 * name.
 */
using AutoMapper;
using System;
using Caliburn.Micro;
using Gardanix.Galileo.API.System;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Device
{
    public class ModuleViewModel 
    {
        public ModuleViewModel(Gardanix.Galileo.API.System.Module systemModule, Gardanix.Galileo.Library.MachineConfiguration.Module configModule)
        {
            if (systemModule != null)
            {
                Mapper.Map<Gardanix.Galileo.API.System.Module, ModuleViewModel>(systemModule, this);
            }

            // Either argument may be null. A blank configuration name keeps whatever name the
            // mapping set, which may be null.
            if (configModule != null && !String.IsNullOrWhiteSpace(configModule.Name))
            {
                this.Name = configModule.Name;
            }
        }

        public bool IsOnline { get; set; }
        
        public byte ModuleID { get; set; }

        public string Name { get; set; }

        public string SerialNumber { get; set; }
        
        public decimal HardwareVersion { get; set; }

        public string SoftwareVersion { get; set; }
    }
}

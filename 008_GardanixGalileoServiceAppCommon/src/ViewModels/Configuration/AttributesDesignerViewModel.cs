/*
 * Gives the attributes view a parameterless constructor that passes null for every dependency and
 * true for the one flag, so an instance can exist without any services.
 */
using System.Collections.Generic;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using static Gardanix.Galileo.Library.Extensions;
using Gardanix.Galileo.Library.MachineConfiguration;
using Caliburn.Micro;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.Library.Debugging;
using System.Windows;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class AttributesDesignerViewModel : AttributesViewModel
    {
        public AttributesDesignerViewModel()
            : base(null, null, null, null, null, true, null, null)
        {
            // An empty collection rather than null, so anything enumerating Parameters sees zero
            // items.
            this.Parameters = new BindableCollection<MultiSAPAttributeViewModel>(new List<MultiSAPAttributeViewModel>());
        }
    }
}

/*
 * Adds a private delegate type to AzureProvisioningViewModel that takes a byte array and a boolean
 * status and returns nothing.
 */
using System.Runtime.Serialization.Json;
using Caliburn.Micro;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Azure.Library.JasperATT;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Being private, it can be named only inside AzureProvisioningViewModel.
        /// </summary>
        private delegate void SetResponse(byte[] bytes, bool status);
    }
}

using System.Runtime.Serialization.Json;
using Caliburn.Micro;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Azure.Library.JasperATT;
using Gardanix.Galileo.Azure.Common;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration.ViewModels;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Azure.Library.JasperIoTHub;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Services;
using Gardanix.Galileo.MachineInteraction.USB.System.Loggers;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.WPF.Controls.Dialogs;
using Gardanix.Galileo.Library.MachineConfiguration.Info;
using Gardanix.Galileo.MachineInteraction.USB.System.WriteParameters;
using Gardanix.Galileo.MachineInteraction.Models;
using Gardanix.Galileo.Library.UnitConversion;
using Gardanix.Galileo.WPF.Controls.Overlays;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Callback shape for a response: the raw bytes received and whether the exchange
        /// succeeded.
        /// </summary>
        private delegate void SetResponse(byte[] bytes, bool status);
    }
}

/*
 * Gives the service app its own error popup view model type by deriving from the shared WPF one,
 * adding no members and passing the event aggregator straight to the base constructor.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.MachineInteraction;
using System.Windows;
using static Gardanix.Galileo.Library.Extensions;
using System.Windows.Controls;
using Gardanix.Galileo.WPF.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class ErrorPopupViewModel : Gardanix.Galileo.WPF.ViewModels.Shared.ErrorPopupViewModel
    {
        public ErrorPopupViewModel(IEventAggregator eventAggregator) : base(eventAggregator)
        {
        }

    }
}

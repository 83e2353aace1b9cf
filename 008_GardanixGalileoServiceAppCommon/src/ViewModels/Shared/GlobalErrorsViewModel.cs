/*
 * Derives from the shared WPF global errors view model without adding members, and forwards the
 * event aggregator to the base constructor.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using static Gardanix.Galileo.Library.Extensions;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    public class GlobalErrorsViewModel : Gardanix.Galileo.WPF.ViewModels.Shared.GlobalErrorsViewModel
    {
        public GlobalErrorsViewModel(IEventAggregator eventAggregator) : base(eventAggregator)
        {
        }
    }
}

/*
 * Publishes an application fault event on the current thread, labelled with the type that raised
 * it.
 */
using System.Diagnostics;

using Caliburn.Micro;

using Gardanix.Galileo.Library.Application.Events;

namespace Gardanix.Galileo.MachineInteraction
{
    public static class EventAggregatorExtensions
    {
        public static void RaiseApplicationFault( this IEventAggregator eventAggregator, string text )
        {
            // StackTrace(1) skips this method, so frame 0 is the caller, and its declaring type's
            // name becomes Source.
            eventAggregator.PublishOnCurrentThread( new ApplicationFaultEvent { Text = text, Source = new StackTrace( 1 ).GetFrame( 0 ).GetMethod().DeclaringType.Name } );
        }
    }
}

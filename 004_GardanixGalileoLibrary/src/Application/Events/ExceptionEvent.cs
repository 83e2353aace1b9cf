/*
 * Wraps one exception that is fixed at construction; unlike its sibling events, it implements no
 * IEvent.
 */
using System;

namespace Gardanix.Galileo.Library.Application.Events
{
    public class ExceptionEvent
    {
        public Exception Exception { get; private set; }
        public ExceptionEvent(Exception ex)
        {
            Exception = ex;
        }
    }
}

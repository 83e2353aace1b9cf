// Stand-in for Caliburn.Micro 2.x ActionExecutionContext (WPF): what a view-model method bound to
// an element's event is handed when it takes one (the element, the event's args, the target).
using System;
using System.Reflection;
using System.Windows;

namespace Caliburn.Micro
{
    public class ActionExecutionContext
    {
        public FrameworkElement Source { get; set; }
        public EventArgs EventArgs { get; set; }
        public object Target { get; set; }
        public MethodInfo Method { get; set; }
    }
}

/*
 * Wires Caliburn services into StructureMap: each request gets a new window manager, while one
 * event aggregator is shared by the whole container.
 */
using Caliburn.Micro;
using StructureMap;

namespace Gardanix.Galileo.WPF
{
    public class CaliburnRegistry : Registry
    {
        public CaliburnRegistry()
        {
            For<IWindowManager>().Use<WindowManager>();
            For<IEventAggregator>().Singleton().Use<EventAggregator>();
        }
    }
}

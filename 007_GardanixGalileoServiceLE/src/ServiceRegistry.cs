/*
 * Registers the LE bindings on top of GardanixAppRegistry. ApplicationOptionsProvider and
 * TrueConnectivityTest are each set up as one shared instance.
 */
using StructureMap.Configuration.DSL;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.Service.LE
{
    public class ServiceRegistry : GardanixAppRegistry
    {
        public ServiceRegistry() : base(true)
        {
            For<IApplicationOptionsProvider>().Singleton().Use<ApplicationOptionsProvider>();
            For<IConnectivityTest>().Singleton().Use<TrueConnectivityTest>();
        }
    }
}

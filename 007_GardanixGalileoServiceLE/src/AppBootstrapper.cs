/*
 * Starts the LE desktop application. Configure runs the base setup, fills the StructureMap
 * container from three registries and then sets up AutoMapper. OnStartup opens the shell as the
 * root view once base startup has run. SelectAssemblies lists the assemblies searched for views
 * and view models.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using StructureMap;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.ServiceApp.Common;
using Gardanix.Galileo.ServiceApp.Common.ViewModels;
using Gardanix.Galileo.ServiceApp.Common.Views.Home;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.Service.LE
{
    public class AppBootstrapper : GardanixAppBootstrapper
    {
        protected override void Configure()
        {
            base.Configure();

            // Registries are added in this order; the later registration of a type wins, so
            // Service comes after Repository and its edition bindings (the connectivity check)
            // hold.
            ObjectFactory.Initialize(x =>
            {
                x.AddRegistry<CaliburnRegistry>();
                x.AddRegistry<RepositoryRegistry>();
                x.AddRegistry<ServiceRegistry>();
            });

            // Runs after ObjectFactory.Initialize, so the mappings are set up once the container
            // is filled.
            AutoMapperConfig.Configure();            
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            base.OnStartup(sender, e);
            // Comes after base.OnStartup, so any base startup work finishes before the shell
            // window appears.
            DisplayRootViewFor<ShellViewModel>();
        }

        protected override IEnumerable<Assembly> SelectAssemblies()
        {
            // The three assemblies are this LE assembly, the shared WPF library that holds
            // GaugesView, and the common service app assembly that holds MainMenuView.
            return new[]
            {
                Assembly.GetExecutingAssembly(),
                Assembly.GetAssembly(typeof (WPF.Views.Testing.GaugesView)),
                Assembly.GetAssembly(typeof (MainMenuView))
            };
        }
    }
}

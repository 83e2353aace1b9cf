/*
 * Caliburn bootstrapper that starts the WPF application, resolves Caliburn's service requests from
 * StructureMap's ObjectFactory and funnels exceptions into one handler. Exceptions from the UI
 * dispatcher, from other threads, from startup and from published ExceptionEvent messages all
 * reach ExceptionLogger.HandleUnhandledException. On startup, USB device notifications become
 * event-aggregator messages, and on exit the shared USB connection is closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using StructureMap;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.Repository;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.WPF
{
    public class GardanixAppBootstrapper : BootstrapperBase
    {
        private ExceptionLogger _logger;

        /// <summary>
        /// Passing true attaches the bootstrapper to the running WPF Application, so OnStartup,
        /// OnExit and OnUnhandledException are called.
        /// </summary>
        public GardanixAppBootstrapper()
            : base(true)
        {
            try
            {
                _logger = new ExceptionLogger();
                // Initialize runs Caliburn's setup, including the Configure override, before the
                // repository and style setup below.
                Initialize();

                
                PetaPocoRepositoryInitializer.Initialize();
                // Makes the application's Window style the default for every Window; FindResource
                // throws when no such style is found, and the catch below logs that exception.
                FrameworkElement.StyleProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata { DefaultValue = System.Windows.Application.Current.FindResource(typeof(Window)) });

                // This event cannot keep the process alive; it only gets the exception logged
                // before termination.
                System.AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler((s, e) =>
                {
                    //this catches calls from secondary threads
                    ExceptionLogger.HandleUnhandledException(e.ExceptionObject as System.Exception);
                });
            }
            catch (System.Exception ex) //so we can log startup errors
            {
                // Startup errors are logged without rethrowing, so construction completes even
                // when a step above failed.
                ExceptionLogger.HandleUnhandledException(ex);
            }
        }

        protected override void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            //this catches calls from the main thread
            e.Handled = true; //prevent the application from crashing entirely
            ExceptionLogger.HandleUnhandledException(e.Exception);
        }

        protected override void Configure()
        {
            base.Configure();
            Conventions.VisibilityConvention.Configure();
        }

        protected override object GetInstance(Type service, string key)
        {
            // The key is not used, so resolution is by type only; a null instance is turned into
            // an exception rather than returned.
            var instance = ObjectFactory.GetInstance(service);
            if (instance != null)
                return instance;

            throw new InvalidOperationException("Could not locate any instances.");
        }

        protected override IEnumerable<object> GetAllInstances(Type service)
        {
            return ObjectFactory.GetAllInstances(service).Cast<object>();
        }

        protected override void BuildUp(object instance)
        {
            // Fills the dependencies of an instance created elsewhere, using the container's
            // setter injection.
            ObjectFactory.BuildUp(instance);
        }

        protected override void OnStartup(object sender, StartupEventArgs e)
        {
            try
            {
                var eventAggregator = IoC.Get<IEventAggregator>();
                // PublishOnCurrentThread delivers on whichever thread raised the USB event, so
                // subscribers that touch the UI must marshal to it themselves.
                USBManager.DeviceAttached += () => eventAggregator.PublishOnCurrentThread(new DeviceAttachedEvent());
                USBManager.DeviceConnectionChanged += () => eventAggregator.PublishOnCurrentThread(new DeviceConnectionChangedEvent());
                USBManager.DeviceDetached += () => eventAggregator.PublishOnCurrentThread(new DeviceDetachedEvent());
                // Subscribing the logger routes published ExceptionEvent messages into the shared
                // exception handler.
                eventAggregator.Subscribe(_logger);
            }
            catch(System.Exception ex)
            {
                ExceptionLogger.HandleUnhandledException(ex);
                // Rethrown after logging so a failed startup still surfaces.
                throw;
            }
            
        }

        protected override void OnExit(object sender, System.EventArgs e)
        {
            // Resolves the singleton USBConnectionManager from the registry, so the connection
            // closed here is the one the rest of the application used.
            IoC.Get<USBConnectionManager>().Disconnect(true);
            base.OnExit(sender, e);
        }

        internal class ExceptionLogger : IHandle<ExceptionEvent>
        {
            private static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
            internal static void HandleUnhandledException(System.Exception ex)
            {
                try
                {
                    // Gardanix exceptions, either direct or one level inner, are shown to the user
                    // as an application fault, but only when a handler is subscribed; everything
                    // else is logged.
                    if (ex is GardanixException || (ex.InnerException != null && ex.InnerException is GardanixException))
                    {
                        var eventAggregator = IoC.Get<IEventAggregator>();
                        if (eventAggregator.HandlerExistsFor(typeof(Library.Application.Events.ApplicationFaultEvent)))
                        {
                            // The inner exception's message is shown whenever one exists, even if
                            // only the outer exception is a GardanixException.
                            eventAggregator.RaiseApplicationFault((ex.InnerException ?? ex).Message);
                        }
                        else
                        {
                            _logger.ErrorException("Unhandled exception: " + ex.Message, ex);
                        }
                    }
                    else
                    {
                        _logger.ErrorException("Unhandled exception: " + ex.Message, ex);
                    }
                }
                catch
                {
                    //we don't want this handler to thrown an exception, since we would not know what to do with it
                    _logger.ErrorException("Unhandled exception: " + ex.Message, ex);
                }
            }

            public void Handle(ExceptionEvent message)
            {
                HandleUnhandledException(message.Exception);
            }
        }
    }
}

// Stand-in for Caliburn.Micro 2.x BootstrapperBase (WPF): hooks the application's startup, exit and
// unhandled-exception events, sets IoC and the UI-thread marshaller, shows the root view model.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace Caliburn.Micro
{
    public abstract class BootstrapperBase
    {
        private readonly bool _useApplication;
        private bool _isInitialized;

        protected BootstrapperBase(bool useApplication = true)
        {
            _useApplication = useApplication;
        }

        protected Application Application { get; private set; }

        public void Initialize()
        {
            if (_isInitialized)
                return;
            _isInitialized = true;

            // Design mode is only recorded and startup carries on the same; Caliburn.Micro instead
            // takes a separate design-time path here that does not hook the application's events.
            Execute.InDesignMode = DesignerProperties.GetIsInDesignMode(new DependencyObject());
            var dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
            Execute.SetUIThreadMarshaller(action =>
            {
                if (dispatcher.CheckAccess())
                    action();
                else
                    dispatcher.Invoke(action);
            });
            ViewAware.ExecuteOnFirstLoad = (view, action) =>
            {
                var element = view as FrameworkElement;
                if (element == null || element.IsLoaded)
                {
                    action();
                    return;
                }
                RoutedEventHandler onLoaded = null;
                onLoaded = (s, e) => { element.Loaded -= onLoaded; action(); };
                element.Loaded += onLoaded;
            };

            if (_useApplication && Application.Current != null)
            {
                Application = Application.Current;
                Application.Startup += OnStartup;
                Application.Exit += OnExit;
                Application.DispatcherUnhandledException += OnUnhandledException;
            }

            AssemblySource.Instance.Clear();
            AssemblySource.Instance.AddRange(SelectAssemblies());

            Configure();
            IoC.GetInstance = GetInstance;
            IoC.GetAllInstances = GetAllInstances;
            IoC.BuildUp = BuildUp;
        }

        protected virtual void Configure() { }

        protected virtual IEnumerable<Assembly> SelectAssemblies()
        {
            return new[] { GetType().Assembly };
        }

        protected virtual object GetInstance(Type service, string key)
        {
            if (service == typeof(IWindowManager))
                service = typeof(WindowManager);
            return Activator.CreateInstance(service);
        }

        protected virtual IEnumerable<object> GetAllInstances(Type service)
        {
            return new[] { GetInstance(service, null) };
        }

        protected virtual void BuildUp(object instance) { }

        protected virtual void OnStartup(object sender, StartupEventArgs e) { }

        protected virtual void OnExit(object sender, EventArgs e) { }

        protected virtual void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) { }

        /// <summary>Shows the view of the container's <typeparamref name="TViewModel"/> as the main window.</summary>
        protected void DisplayRootViewFor<TViewModel>()
        {
            IoC.Get<IWindowManager>().ShowWindow(IoC.GetInstance(typeof(TViewModel), null));
        }
    }
}

// Stand-in for Caliburn.Micro 2.x view location (WPF): the view of "N.ViewModels.X.FooViewModel" is
// "N.Views.X.FooView", searched in the bootstrapper's assemblies; View.Model shows a model's view.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Caliburn.Micro
{
    public static class AssemblySource
    {
        public static readonly BindableCollection<Assembly> Instance = new BindableCollection<Assembly>();
    }

    public static class ViewLocator
    {
        public static Type LocateTypeForModelType(Type modelType)
        {
            var name = modelType.FullName;
            var tick = name.IndexOf('`');
            if (tick >= 0)
                name = name.Substring(0, tick);
            name = name.Replace(".ViewModels.", ".Views.");
            name = name.EndsWith("ViewModel") ? name.Substring(0, name.Length - "Model".Length) : name + "View";

            return AssemblySource.Instance.Concat(new[] { modelType.Assembly })
                .Select(a => a.GetType(name))
                .FirstOrDefault(t => t != null && typeof(UIElement).IsAssignableFrom(t));
        }

        public static UIElement LocateForModel(object model)
        {
            // Unlike Caliburn.Micro, a view cached by an IViewAware model is not reused, and a new
            // view is always made.
            var viewType = LocateTypeForModelType(model.GetType());
            if (viewType == null)
                return new TextBlock { Text = "Cannot find view for " + model.GetType() + "." };
            return (UIElement)Activator.CreateInstance(viewType);
        }
    }

    public static class View
    {
        /// <summary>Set on a ContentControl: its content becomes the bound view of the model.</summary>
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d) => d.GetValue(ModelProperty);

        public static void SetModel(DependencyObject d, object value) => d.SetValue(ModelProperty, value);

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = d as ContentControl;
            if (host == null || e.NewValue == e.OldValue)
                return;
            var model = e.NewValue;
            // Caliburn.Micro shows the cannot-find-view text here, but this stub shows the model
            // itself.
            if (model == null || ViewLocator.LocateTypeForModelType(model.GetType()) == null)
            {
                host.Content = model;
                return;
            }
            var view = ViewLocator.LocateForModel(model);
            ViewModelBinder.Bind(model, view);
            host.Content = view;
        }
    }
}

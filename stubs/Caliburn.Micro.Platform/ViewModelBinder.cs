// Stand-in for Caliburn.Micro 2.x ViewModelBinder (WPF): binds a view's x:Name elements to the view
// model's methods (element event -> method, Can... guard -> IsEnabled) and properties (conventions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Caliburn.Micro
{
    public static class ViewModelBinder
    {
        /// <summary>Binds elements to view-model properties; returns the elements left unbound.</summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindProperties = (elements, viewModelType) =>
        {
            var unmatched = new List<FrameworkElement>();
            foreach (var element in elements)
            {
                // Leading, trailing or doubled underscores give empty path parts here, so the
                // element stays unmatched. Caliburn.Micro trims and skips them, so "_Name" binds
                // to Name.
                var path = element.Name.Replace('_', '.');
                var property = GetPropertyPath(viewModelType, path);
                var convention = property == null ? null : ConventionManager.GetElementConvention(element.GetType());
                if (convention == null || !convention.ApplyBinding(viewModelType, path, property, element, convention))
                    unmatched.Add(element);
            }
            return unmatched;
        };

        /// <summary>Binds elements to view-model methods of their name; returns the elements left unbound.</summary>
        public static Func<IEnumerable<FrameworkElement>, Type, IEnumerable<FrameworkElement>> BindActions = (elements, viewModelType) =>
        {
            var unmatched = elements.ToList();
            // Only methods with no parameters or one ActionExecutionContext are bound.
            // Caliburn.Micro also binds methods with other parameters and fills them from named
            // elements or special values such as $eventArgs.
            var methods = viewModelType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => !m.IsSpecialName && IsCallable(m))
                .OrderBy(m => m.GetParameters().Length);
            foreach (var method in methods)
            {
                var element = unmatched.FirstOrDefault(e => string.Equals(e.Name, method.Name, StringComparison.OrdinalIgnoreCase));
                var convention = element == null ? null : ConventionManager.GetElementConvention(element.GetType());
                // Only routed events are found, so the TextBlock convention's DataContextChanged,
                // a plain CLR event, leaves its method unbound. Caliburn.Micro's event triggers
                // attach to plain events too.
                var routedEvent = convention == null ? null : FindRoutedEvent(element.GetType(), convention.EventName);
                if (routedEvent == null)
                    continue;

                var bound = method;
                element.AddHandler(routedEvent, new RoutedEventHandler((sender, e) => Invoke(bound, element, e, viewModelType)));
                // Only a Can property is used as a guard, while Caliburn.Micro also accepts a Can
                // method.
                var guard = ConventionManager.GetPropertyCaseInsensitive(viewModelType, "Can" + method.Name);
                if (guard != null && BindingOperations.GetBindingBase(element, UIElement.IsEnabledProperty) == null)
                    element.SetBinding(UIElement.IsEnabledProperty, new Binding(guard.Name) { Mode = BindingMode.OneWay });
                unmatched.Remove(element);
            }
            return unmatched;
        };

        /// <summary>Makes the model the view's DataContext, binds its named elements and tells the model of the view.</summary>
        public static void Bind(object viewModel, DependencyObject view)
        {
            var element = view as FrameworkElement;
            if (element == null)
                return;
            element.DataContext = viewModel;
            var viewModelType = viewModel.GetType();
            var unbound = BindActions(GetNamedElements(element), viewModelType);
            BindProperties(unbound, viewModelType);
            (viewModel as IViewAware)?.AttachView(view);
        }

        /// <summary>The named elements under the root, not looking inside nested user controls.</summary>
        private static List<FrameworkElement> GetNamedElements(FrameworkElement root)
        {
            var found = new List<FrameworkElement>();
            var pending = new Queue<DependencyObject>();
            pending.Enqueue(root);
            while (pending.Count > 0)
            {
                var current = pending.Dequeue();
                if (current != root && current is FrameworkElement element)
                {
                    if (!string.IsNullOrEmpty(element.Name))
                        found.Add(element);
                    if (element is UserControl)
                        continue;
                }
                foreach (var child in LogicalTreeHelper.GetChildren(current).OfType<DependencyObject>())
                    pending.Enqueue(child);
            }
            return found;
        }

        private static PropertyInfo GetPropertyPath(Type type, string path)
        {
            PropertyInfo property = null;
            foreach (var part in path.Split('.'))
            {
                property = ConventionManager.GetPropertyCaseInsensitive(type, part);
                if (property == null)
                    return null;
                type = property.PropertyType;
            }
            return property;
        }

        private static bool IsCallable(MethodInfo method)
        {
            var parameters = method.GetParameters();
            return parameters.Length == 0
                || (parameters.Length == 1 && parameters[0].ParameterType == typeof(ActionExecutionContext));
        }

        private static RoutedEvent FindRoutedEvent(Type elementType, string eventName)
        {
            for (var type = elementType; type != null && eventName != null; type = type.BaseType)
            {
                var routedEvent = EventManager.GetRoutedEventsForOwner(type)?.FirstOrDefault(r => r.Name == eventName);
                if (routedEvent != null)
                    return routedEvent;
            }
            return null;
        }

        private static void Invoke(MethodInfo method, FrameworkElement source, RoutedEventArgs e, Type viewModelType)
        {
            var target = FindTarget(source, viewModelType);
            if (target == null)
                return;
            var arguments = method.GetParameters().Length == 0 ? null : new object[]
            {
                new ActionExecutionContext { Source = source, EventArgs = e, Target = target, Method = method }
            };
            method.Invoke(target, arguments);
        }

        /// <summary>The nearest DataContext up the tree that is of the bound view-model type.</summary>
        private static object FindTarget(DependencyObject element, Type viewModelType)
        {
            for (var current = element; current != null;
                 current = LogicalTreeHelper.GetParent(current) ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null))
            {
                if (current is FrameworkElement fe && viewModelType.IsInstanceOfType(fe.DataContext))
                    return fe.DataContext;
            }
            return null;
        }
    }
}

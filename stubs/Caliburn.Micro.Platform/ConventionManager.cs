// Stand-in for Caliburn.Micro 2.x ConventionManager (WPF): per element type, which property an
// x:Name element binds to its view-model property of the same name, and how the binding is made.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Caliburn.Micro
{
    public class ElementConvention
    {
        public Type ElementType { get; set; }
        public string ParameterProperty { get; set; }
        public string EventName { get; set; }
        public Func<DependencyObject, DependencyProperty> GetBindableProperty { get; set; }
        public Func<Type, string, PropertyInfo, FrameworkElement, ElementConvention, bool> ApplyBinding { get; set; }
    }

    public static class ConventionManager
    {
        private static readonly Dictionary<Type, ElementConvention> Conventions = new Dictionary<Type, ElementConvention>();
        private static readonly IValueConverter BooleanToVisibility = new BooleanToVisibilityConverter();

        static ConventionManager()
        {
            // Caliburn.Micro also registers conventions for types such as PasswordBox, Slider,
            // DatePicker and TabControl. Without them, those types fall back here to a base type's
            // convention, so a Slider gets the FrameworkElement Visibility binding instead of
            // Value.
            AddElementConvention<FrameworkElement>(UIElement.VisibilityProperty, "DataContext", "Loaded");
            AddElementConvention<TextBlock>(TextBlock.TextProperty, "Text", "DataContextChanged");
            AddElementConvention<TextBox>(TextBox.TextProperty, "Text", "TextChanged");
            AddElementConvention<Image>(Image.SourceProperty, "Source", "Loaded");
            AddElementConvention<ButtonBase>(ContentControl.ContentProperty, "DataContext", "Click");
            AddElementConvention<ToggleButton>(ToggleButton.IsCheckedProperty, "IsChecked", "Click");
            AddElementConvention<ContentControl>(View.ModelProperty, "DataContext", "Loaded").GetBindableProperty = element =>
            {
                var control = (ContentControl)element;
                if (control.Content is DependencyObject)
                    return null;
                return control.ContentTemplate == null && control.ContentTemplateSelector == null
                    ? View.ModelProperty : ContentControl.ContentProperty;
            };
            AddElementConvention<ItemsControl>(ItemsControl.ItemsSourceProperty, "DataContext", "Loaded").ApplyBinding =
                (viewModelType, path, property, element, convention) =>
                {
                    if (!SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, ItemsControl.ItemsSourceProperty))
                        return false;
                    ApplyItemTemplate((ItemsControl)element);
                    return true;
                };
            AddElementConvention<Selector>(ItemsControl.ItemsSourceProperty, "SelectedItem", "SelectionChanged").ApplyBinding =
                (viewModelType, path, property, element, convention) =>
                {
                    if (!SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, convention, ItemsControl.ItemsSourceProperty))
                        return false;
                    ApplyItemTemplate((ItemsControl)element);
                    BindSelectedItem((Selector)element, path, property);
                    return true;
                };
        }

        public static ElementConvention AddElementConvention<T>(DependencyProperty bindableProperty, string parameterProperty, string eventName)
        {
            var convention = new ElementConvention
            {
                ElementType = typeof(T),
                ParameterProperty = parameterProperty,
                EventName = eventName,
                GetBindableProperty = element => bindableProperty,
            };
            convention.ApplyBinding = (viewModelType, path, property, element, c) =>
                SetBindingWithoutBindingOverwrite(viewModelType, path, property, element, c, c.GetBindableProperty(element));
            Conventions[typeof(T)] = convention;
            return convention;
        }

        /// <summary>The convention of the type or of its nearest base type that has one.</summary>
        public static ElementConvention GetElementConvention(Type elementType)
        {
            for (var type = elementType; type != null; type = type.BaseType)
                if (Conventions.TryGetValue(type, out var convention))
                    return convention;
            return null;
        }

        /// <summary>Binds the element's property to the path unless that property is already bound.</summary>
        public static bool SetBindingWithoutBindingOverwrite(Type viewModelType, string path, PropertyInfo property,
            FrameworkElement element, ElementConvention convention, DependencyProperty bindableProperty)
        {
            if (bindableProperty == null || BindingOperations.GetBindingBase(element, bindableProperty) != null)
                return false;

            var binding = new Binding(path);
            binding.Mode = property.CanWrite && property.GetSetMethod() != null && !bindableProperty.ReadOnly
                ? BindingMode.TwoWay : BindingMode.OneWay;
            if (bindableProperty == UIElement.VisibilityProperty && typeof(bool).IsAssignableFrom(property.PropertyType))
                binding.Converter = BooleanToVisibility;
            if (element is TextBox && bindableProperty == TextBox.TextProperty)
                binding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;

            BindingOperations.SetBinding(element, bindableProperty, binding);
            return true;
        }

        /// <summary>The public property of that name, an exact match first, then ignoring case.</summary>
        public static PropertyInfo GetPropertyCaseInsensitive(Type type, string propertyName)
        {
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            return properties.FirstOrDefault(p => p.Name == propertyName)
                ?? properties.FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The item type is not checked, unlike in Caliburn.Micro, so a collection of strings or
        /// value types also gets this model-view item template instead of the default display.
        /// </summary>
        private static void ApplyItemTemplate(ItemsControl itemsControl)
        {
            if (itemsControl is DataGrid || itemsControl.ItemTemplate != null || itemsControl.ItemTemplateSelector != null
                || !string.IsNullOrEmpty(itemsControl.DisplayMemberPath))
                return;
            var content = new FrameworkElementFactory(typeof(ContentControl));
            content.SetBinding(View.ModelProperty, new Binding());
            itemsControl.ItemTemplate = new DataTemplate { VisualTree = content };
        }

        /// <summary>Items "Devices" select into SelectedDevice, ActiveDevice or CurrentDevice, if present.</summary>
        private static void BindSelectedItem(Selector selector, string path, PropertyInfo property)
        {
            if (BindingOperations.GetBindingBase(selector, Selector.SelectedItemProperty) != null)
                return;
            var dot = path.LastIndexOf('.');
            var prefix = dot < 0 ? "" : path.Substring(0, dot + 1);
            var name = property.Name;
            var singular = name.EndsWith("ies") ? name.Substring(0, name.Length - 3) + "y"
                : name.EndsWith("s") ? name.Substring(0, name.Length - 1) : name;

            // Candidates are tried in the order Selected, Active, Current. Caliburn.Micro tries
            // Active first, so a model with both ActiveDevice and SelectedDevice binds a different
            // property here.
            foreach (var candidate in new[] { "Selected", "Active", "Current" }.Select(p => p + singular))
            {
                var selected = GetPropertyCaseInsensitive(property.ReflectedType, candidate);
                if (selected == null)
                    continue;
                selector.SetBinding(Selector.SelectedItemProperty, new Binding(prefix + selected.Name)
                {
                    Mode = selected.CanWrite ? BindingMode.TwoWay : BindingMode.OneWay
                });
                return;
            }
        }
    }
}

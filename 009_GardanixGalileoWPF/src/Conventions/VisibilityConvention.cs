using Caliburn.Micro;
using System.Collections.Generic;
using System.Windows;

namespace Gardanix.Galileo.WPF.Conventions
{
    public class VisibilityConvention
    {
        private const string SUFFIX = "IsVisible";

        public static void Configure()
        {
            // allow the use of Visiblity element conventions
            ConventionManager.AddElementConvention<UIElement>(
                bindableProperty: UIElement.VisibilityProperty,
                parameterProperty: "Visibility",
                eventName: "VisibilityChanged");

            // bind FrameworkElement visibility (*IsVisible=BOOL), when included in the ViewModel
            var baseBindProperties = ViewModelBinder.BindProperties;
            // Visibility is bound before the base binder runs, so an element's IsVisible property
            // is attached even if the base binding fails to match that element.
            ViewModelBinder.BindProperties = (frameWorkElements, viewModel) =>
            {
                BindVisiblityProperties(frameWorkElements, viewModel);
                return baseBindProperties(frameWorkElements, viewModel);
            };

            // bind FrameworkElement visibility (*IsVisible=BOOL), when included in the ViewModel
            var baseBindActions = ViewModelBinder.BindActions;
            // Action binding is wrapped too, so elements handled only on the action pass still get
            // their visibility bound.
            ViewModelBinder.BindActions = (frameWorkElements, viewModel) =>
            {
                BindVisiblityProperties(frameWorkElements, viewModel);
                return baseBindActions(frameWorkElements, viewModel);
            };
        }

        /// <summary>
        /// For an element named Save, a view-model property SaveIsVisible (any case) drives the
        /// element's visibility.
        /// </summary>
        private static void BindVisiblityProperties(IEnumerable<FrameworkElement> frameWorkElements, System.Type viewModel)
        {
            foreach (var element in frameWorkElements)
            {
                // set the bindable propertyName using the naming convention SUFFIX
                var propertyName = $"{element.Name}{SUFFIX}";

                // find a ViewModel visibility property that matches the naming convention
                var propertyBind = ConventionManager.GetPropertyCaseInsensitive(viewModel, propertyName);

                // skip if no matching propertyName exists in the ViewModel
                if (propertyBind != null)
                {
                    // Set the property binding using Caliburn.Micro conventions
                    var elementConvention = ConventionManager.GetElementConvention(
                        elementType: typeof(FrameworkElement));

                    // A binding already set in XAML is left in place.
                    ConventionManager.SetBindingWithoutBindingOverwrite(
                        viewModelType: viewModel,
                        path: propertyName,
                        property: propertyBind,
                        element: element,
                        convention: elementConvention,
                        bindableProperty: elementConvention.GetBindableProperty(element));
                }
            }
        }
    }
}

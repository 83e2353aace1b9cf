using System;
using System.Windows;
using System.Windows.Controls;
using Gardanix.Galileo.Library.Application;
using StructureMap;
using Caliburn.Micro;

namespace Gardanix.Galileo.WPF.Views.Shared
{
    public partial class HelpButton : UserControl
    {
        /// <summary>
        ///     The application name property
        /// </summary>
        public static readonly DependencyProperty ApplicationNameProperty = DependencyProperty.Register(
            "ApplicationName",
            typeof (String),
            typeof (HelpButton),
            new PropertyMetadata(
                "",
                HandleApplicationNameChanged));

        /// <summary>
        /// Null in design mode, where the constructor skips resolving it.
        /// </summary>
        IApplicationResourcesManager _resources;

        /// <summary>
        ///     Initializes a new instance of the <see cref="HelpButton" /> class.
        /// </summary>
        public HelpButton()
        {
            this.InitializeComponent();

            if (!PlatformProvider.Current.InDesignMode)
            {
                // Resolved from the container only at runtime, so the designer can render the
                // control without a configured container.
                _resources = ObjectFactory.GetInstance<IApplicationResourcesManager>();
                // Runs before any XAML-set ApplicationName is applied, so this checks the default
                // empty name; the change callback below re-evaluates once the real name arrives.
                Visibility = _resources.HasUserManual(ApplicationName) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        ///     Opens the user manual
        /// </summary>
        private void help_Click(object sender, RoutedEventArgs e)
        {
            // Uses the name current at click time, not the one checked when visibility was last
            // set.
            _resources.OpenUserManual(ApplicationName);
        }

        /// <summary>
        ///     The name of the application whose user manual is opened
        /// </summary>
        public String ApplicationName
        {
            get { return (String)GetValue(ApplicationNameProperty); }
            set { SetValue(ApplicationNameProperty, value); }

        }


        /// <summary>
        ///  Handles visibility of the help button depending on whether there is a user manual with the name of the application passed in
        /// </summary>
        private static void HandleApplicationNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Reads _resources, which the constructor fills only outside design mode, so this
            // guard must match the constructor's.
            if (!PlatformProvider.Current.InDesignMode)
            {
                //Show the help button only in applications that the user manual can be found for.
                ((HelpButton)d).Visibility = ((HelpButton)d)._resources.HasUserManual(e.NewValue.ToString()) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}

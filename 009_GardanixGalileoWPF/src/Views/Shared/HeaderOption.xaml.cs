/*
 * Defines a header option control whose Text, HeaderStatus and Identifier are dependency
 * properties, so they can be bound or styled. Change callbacks keep the control in step: a new
 * Text is copied into the inner text block, and a new HeaderStatus shows or collapses the whole
 * control.
 */
using System.Windows;
using Gardanix.Galileo.WPF.ViewModels;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;
using System.Windows.Controls;

namespace Gardanix.Galileo.WPF.Views.Shared
{
   #region Partial Class Declaration
   public partial class HeaderOption : UserControl
   {
      #region Constructor
      public HeaderOption()
      {
         InitializeComponent();
      }
      #endregion Constructor

      #region Dependency Properties

      public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        "Text", typeof(string), typeof(HeaderOption), new PropertyMetadata("", HandleTextValueChanged));

      public string Text
      {
         get { return (string)GetValue(TextProperty); }
         set { SetValue(TextProperty, value); }
      }

      /// <summary>
      /// Runs only when Text actually changes, so the default empty string never reaches the text
      /// block; a binding that sets "Save" shows "Save" at once.
      /// </summary>
      private static void HandleTextValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
      {
         var headerOption = d as HeaderOption;

         if (headerOption != null)
         {
            headerOption.textBlock.Text = args.NewValue.ToString();
         }
      }

      public static readonly DependencyProperty HeaderStatusProperty = DependencyProperty.Register(
        "HeaderStatus", typeof(HeaderStatus), typeof(HeaderOption), new PropertyMetadata(HeaderStatus.NotStarted, HandleHeaderStatusValueChanged));

      public HeaderStatus HeaderStatus
      {
         get { return (HeaderStatus)GetValue(HeaderStatusProperty); }
         set { SetValue(HeaderStatusProperty, value); }
      }

      /// <summary>
      /// Hidden collapses the control and takes it out of layout; any other status set later makes
      /// it visible again.
      /// </summary>
      private static void HandleHeaderStatusValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
      {
         var headerOption = d as HeaderOption;

         if (headerOption != null)
         {
            if ((HeaderStatus)args.NewValue == HeaderStatus.Hidden)
            {
               headerOption.Visibility = Visibility.Collapsed;
            }
            else
            {
               headerOption.Visibility = Visibility.Visible;
            }
         }
      }

      /// <summary>
      /// Identifier has no change callback, so this class never reacts to it; it only holds a value
      /// for bindings or other code to read.
      /// </summary>
      public static readonly DependencyProperty IdentifierProperty = DependencyProperty.Register(
        "Identifier", typeof(string), typeof(HeaderOption), new PropertyMetadata(""));

      public string Identifier
      {
         get { return (string)GetValue(IdentifierProperty); }
         set { SetValue(IdentifierProperty, value); }
      }
      #endregion Dependency Properties
   }
   #endregion Partial Class Declaration
}

/*
 * Code-behind for the component trace grid view; it only loads the layout defined in its markup
 * through InitializeComponent and adds no behavior of its own.
 */
namespace Gardanix.Galileo.WPF.Views.ComponentTracing
{
   #region Using Declarations
   using System.Windows.Controls;

   using Gardanix.Galileo.WPF.ViewModels.ComponentTracing;
   #endregion Using Declarations

   #region Partial Class Declaration
   public partial class ComponentTraceGridView : UserControl
   {
      #region Constructor
      public ComponentTraceGridView()
      {
         InitializeComponent();
      }
      #endregion Constructor
   }
   #endregion Partial Class Declaration
}

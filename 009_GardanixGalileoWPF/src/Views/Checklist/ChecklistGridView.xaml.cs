/*
 * Handles mouse presses in the checklist grid by reading the checklist item view model that the
 * clicked label or image carries in its Tag. A label press records a pass, fail or not-applicable
 * answer picked by the label's Name, but only while the item allows answers. An image press asks
 * the item to pop up its details.
 */
namespace Gardanix.Galileo.WPF.Views.Checklist
{
   #region Using Declarations
   using System.Windows;

   using Gardanix.Galileo.WPF.ViewModels.Checklist;
   using System.Windows.Input;
   using Gardanix.Galileo.Library;
   using UserControl = System.Windows.Controls.UserControl;
   using Label = System.Windows.Controls.Label;
   using Image = System.Windows.Controls.Image;
   #endregion Using Declarations

   #region Partial Class Declaration
   public partial class ChecklistGridView : UserControl
   {
      #region Constructor
      public ChecklistGridView()
      {
         InitializeComponent();
      }
      #endregion Constructor

      #region Events
      private void Label_MouseDown(object sender, MouseButtonEventArgs e)
      {
         var label = sender as Label;

         // A Tag that is not a checklist item view model gives null here, and the press is then
         // ignored.
         var checklistItem = label.Tag as ChecklistItemViewModel;

         if (checklistItem != null)
         {
            if (checklistItem.CanSelectAnswers)
            {
               // Names must match exactly; a label with any other Name leaves the status
               // unchanged.
               if (label.Name == "Pass")
               {
                  checklistItem.Status = TestStatus.Pass;
               }
               else if (label.Name == "Fail")
               {
                  checklistItem.Status = TestStatus.Fail;
               }
               else if(label.Name == "NA")
               {
                  checklistItem.Status = TestStatus.NotApplicable;
               }
            }            
         }
      }

      private void Image_MouseDown(object sender, MouseButtonEventArgs e)
      {
         var image = sender as Image;

         var checklistItem = image.Tag as ChecklistItemViewModel;

         checklistItem.PopupDetails();
      }

      #endregion Events
   }
   #endregion Partial Class Declaration
}

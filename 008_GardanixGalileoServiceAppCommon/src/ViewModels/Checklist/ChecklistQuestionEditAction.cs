/*
 * Two-value enum naming an edit action on a checklist question.
 */
namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public enum ChecklistQuestionEditAction
    {
        Save,
        Delete
    }
}

/*
 * Builds a checklist grid with one item per question, numbered from 1 in input order, then presets
 * each item's status from the stored answers keyed by question ID.
 */
namespace Gardanix.Galileo.WPF.ViewModels.Checklist
{
    using System.Collections.Generic;
    using System.Linq;
    using Caliburn.Micro;
    using Library.Application;
    using Library.Logging;

    public class ChecklistGridViewModel : PropertyChangedBase
    {
        public IEnumerable<ChecklistItemViewModel> Items { get; private set; }

        public ChecklistGridViewModel(
            IEnumerable<FullChecklistQuestion> questions, 
            Dictionary<int, ChecklistAnswer> answers,
            IApplicationResourcesManager resources, 
            IDialogService dialogService,
            ITextTranslator textTranslator,
            bool canSelectAnswers)
        {
            // The index is zero-based, so Step starts at 1. ToList materialises the items once, so
            // the statuses set below stay on the same instances the view binds to.
            this.Items = questions
                .Select((q, i) => new ChecklistItemViewModel(i + 1, q, resources, dialogService, textTranslator, canSelectAnswers))
                .ToList();

            if (answers != null)
            {
                /// also set the answer field
                foreach (ChecklistItemViewModel i in this.Items)
                {
                    if (answers.TryGetValue(i.Question.ChecklistQuestionID, out ChecklistAnswer a))
                    {
                        // R maps to Fail, A to Pass, N to NotApplicable, and any other code to
                        // NotRun. The Status setter drops values that the question does not allow,
                        // and NotRun is never accepted, so an unknown code leaves the item
                        // unanswered.
                        i.Status = a.Answer == "R"
                            ? Library.TestStatus.Fail
                            : a.Answer == "A"
                                ? Library.TestStatus.Pass
                                : a.Answer == "N"
                                    ? Library.TestStatus.NotApplicable
                                    : Library.TestStatus.NotRun;
                    }
                }
            }
        }
    }
}

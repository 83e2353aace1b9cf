/*
 * Extends ChecklistQuestion with its child collections, each created empty in the constructor, so
 * callers can add to them without null checks unless a setter later assigns null.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public class FullChecklistQuestion : ChecklistQuestion
    {
        public FullChecklistQuestion()
        {
            Translations                = new List<ChecklistQuestionTranslation>();
            FilterRuleSets              = new List<FullChecklistQuestionFilterRuleSet>();
            MachineAssignments          = new List<ChecklistQuestionMachineAssignment>();
            LocationAssignments         = new List<ChecklistQuestionLocationAssignment>();
            Images                      = new List<ChecklistQuestionImage>();
        }

        public List<ChecklistQuestionTranslation>           Translations    { get; set; }
        /// <summary>
        /// Each set's RulesApply decides whether the question fits a machine's barcode parameters.
        /// </summary>
        public List<FullChecklistQuestionFilterRuleSet>     FilterRuleSets  { get; set; }
        public List<ChecklistQuestionMachineAssignment>     MachineAssignments { get; set; }
        public List<ChecklistQuestionLocationAssignment>    LocationAssignments { get; set; }
        public List<ChecklistQuestionImage>                 Images { get; set; }
    }
}

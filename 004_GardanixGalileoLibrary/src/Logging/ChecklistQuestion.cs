/*
 * Data records attached to a checklist question (per-locale translations, filter rule sets,
 * machine and location assignments, and images), plus the logic that decides whether a question
 * applies to a machine's barcode parameters. A FullChecklistQuestionFilterRuleSet groups its rules
 * by SAP field code. A group matches when any rule in it finds a parameter with the same field and
 * value code, ignoring case. The set's ApplicationType then combines the group results with Any or
 * All.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.Library.Logging
{
    public class ChecklistQuestionTranslation
    {
        public int      ChecklistQuestionTranslationID  { get; set; }
        public int      ChecklistQuestionID             { get; set; }
        public string   Locale                          { get; set; }
        public string   Inspection                      { get; set; }
        public string   AcceptanceCriteria              { get; set; }
        public string   Method                          { get; set; }
    }

    public class ChecklistQuestionFilterRuleSet
    {
        public int                      ChecklistQuestionFilterRuleSetID    { get; set; }
        public int                      ChecklistQuestionID                 { get; set; }
        public RuleSetApplicationType   ApplicationType                     { get; set; }
    }

    public class FullChecklistQuestionFilterRuleSet : ChecklistQuestionFilterRuleSet
    {
        public FullChecklistQuestionFilterRuleSet()
        {
            FilterRules = new List<ChecklistQuestionFilterRule>();
        }

        public List<ChecklistQuestionFilterRule> FilterRules { get; set; }

        /// <summary>
        /// Example: rules COLOR=RED, COLOR=BLUE and SIZE=L form the groups COLOR and SIZE;
        /// parameters COLOR=blue and SIZE=M make COLOR true and SIZE false, so All gives false and
        /// Any gives true.
        /// </summary>
        public bool RulesApply(IEnumerable<MachineBarcodeParameter> parameters)
        {
            // A set with a null or empty rule list matches every machine.
            if (FilterRules == null || !FilterRules.Any())
            {
                return true;
            }

            // Grouping means rules for the same field act as alternatives, while different fields
            // are combined by ApplicationType.
            var attributeMatchGroups = FilterRules.GroupBy(f => f.SAPFieldCode)
                                                  .Select(f => new
                                                  {
                                                      SAPFieldCode = f.Key,
                                                      Result = f.Any(r => r.AppliesToAnyParameter(parameters))
                                                  })
                                                  .ToList();

            if (ApplicationType == RuleSetApplicationType.Any)
            {
                return attributeMatchGroups.Any(f => f.Result);
            }
            else if (ApplicationType == RuleSetApplicationType.All)
            {
                return attributeMatchGroups.All(f => f.Result);
            }
            // RuleSetApplicationType.None, or any undefined value, reaches this line, so such a
            // set never excludes a question.
            return true;
        }
    }

    public class ChecklistQuestionFilterRule
    {
        public int      ChecklistQuestionFilterRuleID       { get; set; }
        public int      ChecklistQuestionFilterRuleSetID    { get; set; } 
        public string   SAPFieldCode                        { get; set; }
        public string   SAPValueCode                        { get; set; }

        /// <summary>
        /// Every null along the path is guarded: a parameter lacking an SAP attribute, a value or
        /// either code never matches; the parameters sequence itself must not be null, or Any
        /// throws.
        /// </summary>
        public bool AppliesToAnyParameter(IEnumerable<MachineBarcodeParameter> parameters)
        {
            return parameters.Any(p =>  p.SAPAttribute != null && 
                                        p.SAPAttribute.SAPFieldCode != null &&
                                        p.SAPAttribute.SAPFieldCode.Equals(SAPFieldCode, StringComparison.InvariantCultureIgnoreCase) &&
                                        p.SAPValue != null && 
                                        p.SAPValue.SAPValueCode != null &&
                                        p.SAPValue.SAPValueCode.Equals(SAPValueCode, StringComparison.InvariantCultureIgnoreCase));
        }
    }

    public class ChecklistQuestionMachineAssignment
    {
        public int      ChecklistQuestionMachineAssignmentID    { get; set; }
        public int      ChecklistQuestionID { get; set; }
        public string   MachineModel { get; set; }
        public string   HexProductID { get; set; }
        /// <summary>
        /// Per-machine position that MachineAssignmentChecklistQuestionSortStrategy uses ahead of
        /// the question's own SortOrder.
        /// </summary>
        public short    SortOrder { get; set; }
    }

    public class ChecklistQuestionLocationAssignment
    {
        public int  ChecklistQuestionLocationAssignmentID   { get; set; }
        public int  ChecklistQuestionID                     { get; set; }
        public int  LocationID                              { get; set; }
        public bool EndOfLineCanUse                         { get; set; }
        public bool QualityCanUse                           { get; set; }
    }

    public class ChecklistQuestionImage
    {
        public int      ChecklistQuestionImageID    { get; set; }
        public int      ChecklistQuestionID         { get; set; }
        public byte[]   ImageContents               { get; set; }
        public int      Height                      { get; set; }
        public int      Width                       { get; set; }
        public string   ImageName                   { get; set; }
    }
}

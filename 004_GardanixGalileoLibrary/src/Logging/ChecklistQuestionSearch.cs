/*
 * Search criteria for checklist questions, plus two pluggable orderings and a history record. A
 * new search sorts by each question's own SortOrder. The machine-assignment strategy instead puts
 * questions assigned to the given model and hex product ID first, ordered by their assignment
 * SortOrder, and breaks ties with the question SortOrder. ChecklistHistoryItem bundles one session
 * with its questions and answers.
 */
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.Library.Logging
{
    public class ChecklistQuestionSearch
    {
        public ChecklistQuestionSearch()
        {
            // Default ordering, so a caller that never sets SortStrategy still gets a
            // deterministic order.
            SortStrategy = new DefaultChecklistQuestionSortStrategy();
        }

        public string MachineModel { get; set; }
        public string HexProductID { get; set; }
        public string Locale { get; set; }
        public IChecklistQuestionSortStrategy SortStrategy { get; set; }
        public IEnumerable<MachineBarcodeParameter> BarcodeParameters { get; set; }
        public int? LocationID { get; set; }
        public string SerialNumber { get; set; }
        public List<int> QuestionIDs { get; set; }
        public bool IncludeInactive { get; set; }
        public bool? EndOfLineCanUse { get; set; }
        public bool? QualityCanUse { get; set; }
    }

    public class DefaultChecklistQuestionSortStrategy : IChecklistQuestionSortStrategy
    {
        public IEnumerable<FullChecklistQuestion> Sort(IEnumerable<FullChecklistQuestion> questions)
        {
            return questions.OrderBy(q => q.SortOrder);
        }
    }

    public class MachineAssignmentChecklistQuestionSortStrategy : IChecklistQuestionSortStrategy
    {
        public MachineAssignmentChecklistQuestionSortStrategy(string machineModel, string hexProductID)
        {
            _machineModel = machineModel;
            _hexProductID = hexProductID;
        }

        public IEnumerable<FullChecklistQuestion> Sort(IEnumerable<FullChecklistQuestion> questions)
        {
            // Example: A is assigned with sort 2 and SortOrder 5, B is unassigned with SortOrder
            // 1, and C is assigned with sort 2 and SortOrder 0; the result is C, A, B.
            return questions.OrderBy(q =>
            {
                // Model and product ID are compared with ==, so case must match exactly; when
                // several assignments match, the first one wins.
                var matchingAssignment = q.MachineAssignments.FirstOrDefault(a => a.MachineModel == _machineModel
                                                                               && a.HexProductID == _hexProductID);
                if (matchingAssignment != null)
                {
                    return matchingAssignment.SortOrder;
                }
                // Unassigned questions sort after all assigned ones, but they tie with an
                // assignment whose SortOrder is also short.MaxValue.
                return (short)short.MaxValue;
            })
            .ThenBy(q => q.SortOrder);
        }

        string _hexProductID;
        string _machineModel;
    }

    public class ChecklistHistoryItem
    {
        public ChecklistHistoryItem()
        {
            Questions = new List<FullChecklistQuestion>();
            Answers = new List<ChecklistAnswer>();
        }

        public EOLSession Session { get; set; }
        public List<FullChecklistQuestion> Questions { get; set; }
        public List<ChecklistAnswer> Answers { get; set; }
    }
}

/*
 * Storage contract for checklist data: search questions with a ChecklistQuestionSearch, save or
 * delete questions, reorder them globally or per machine assignment, insert answers, and read the
 * latest answers or the full history by serial number.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface IChecklistRepository
    {
        IEnumerable<FullChecklistQuestion>      SearchQuestions(ChecklistQuestionSearch search);

        void                                    InsertAnswers(IEnumerable<ChecklistAnswer> answers);
        /// <summary>
        /// The application parameter is nullable, so a caller may leave the production application
        /// unspecified.
        /// </summary>
        IEnumerable<ChecklistAnswer>            GetLatestAnswers(string serialNumber, ProductionApplication? application);

        void                                    SaveQuestion(FullChecklistQuestion question);
        void                                    DeleteQuestion(int checklistQuestionID);
        void                                    SetQuestionSort(int checklistQuestionID, short sort);
        void                                    SetMachineAssignmentSort(int checklistQuestionMachineAssignmentID, short sort);
        IEnumerable<ChecklistHistoryItem>       GetChecklistHistory(string serialNumber, ProductionApplication? application);
    }
}

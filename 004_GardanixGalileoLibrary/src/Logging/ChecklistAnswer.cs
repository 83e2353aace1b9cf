/*
 * One recorded answer to a checklist question, tied to a session by Guid and timestamped in UTC.
 */
using System;
namespace Gardanix.Galileo.Library.Logging
{
    public class ChecklistAnswer
    {
        public int      ChecklistQuestionID { get; set; }
        public int      ChecklistAnswerID   { get; set; }
        public Guid     SessionID { get; set; }
        public string   Answer  { get; set; }
        public DateTime UtcAnswerTime { get; set; }
    }
}

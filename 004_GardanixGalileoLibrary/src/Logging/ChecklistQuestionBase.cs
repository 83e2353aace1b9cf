namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// A checklist question as stored (table ChecklistQuestion); ActiveStatus 'A' is active (a new question), 'D' deleted.
    /// </summary>
    public class ChecklistQuestion
    {
        public int ChecklistQuestionID { get; set; }
        public short SortOrder { get; set; }
        public string ActiveStatus { get; set; } = "A";
        public string EolAnswersAllowed { get; set; }
        public string Inspection { get; set; }
        public string AcceptanceCriteria { get; set; }
        public string Method { get; set; }
    }
}

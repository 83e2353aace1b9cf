/*
 * Reads and writes checklist data through PetaPoco: answers recorded against EOL sessions, and
 * questions with their translations, machine and location assignments, filter rule sets (with
 * their rules) and images. SearchQuestions loads the matching question rows. It then fetches each
 * child table with one query keyed by the found IDs and attaches the rows in memory, so callers
 * get fully populated FullChecklistQuestion objects. SaveQuestion writes such an object back in
 * one transaction: it upserts the question row, then reconciles each child collection so the
 * database holds exactly the children the object carries. GetChecklistHistory builds on
 * SearchQuestions to pair each session's answers with their questions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;
using LegacyEOLSession = Gardanix.Galileo.Library.Logging.LegacyEOLSession;
using PetaPoco;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library;
using System.Data;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// All data access goes through the Db instance inherited from RepositoryBase. Each public
    /// method issues its own queries, and only SaveQuestion groups its writes in a transaction.
    /// </summary>
    public class ChecklistRepository : RepositoryBase, IChecklistRepository
    {
        public ChecklistRepository(string connectionString, DbProviderFactory provider) : base(connectionString, provider) { }

        /// <summary>
        /// Replaces rather than duplicates: for each answer, any stored answer for the same
        /// question and session is deleted before the new row goes in, so a question keeps at most
        /// one answer per session. Answers are handled one at a time with no transaction, so a
        /// failure partway leaves the earlier answers written. If the input holds two answers for
        /// the same question and session, the later one wins, because the first is already inserted
        /// when the second looks it up.
        /// </summary>
        public void InsertAnswers(IEnumerable<ChecklistAnswer> answers)
        {
            foreach (var answer in answers)
            {
                var existingAnswer = Db.FirstOrDefault<ChecklistAnswer>(Sql.Builder.Where(@"ChecklistQuestionID = @0 AND SessionID = @1", answer.ChecklistQuestionID, answer.SessionID));
                if (existingAnswer != null)
                    Db.Delete("ChecklistAnswer", "ChecklistAnswerID", existingAnswer);

                // The true flag marks the key as auto-increment, so the database assigns
                // ChecklistAnswerID and PetaPoco writes it back onto the answer object.
                Db.Insert("ChecklistAnswer", "ChecklistAnswerID", true, answer);
            }
        }

        public IEnumerable<ChecklistAnswer> GetLatestAnswers(string serialNumber, ProductionApplication? application)
        {
            // The inner query numbers every answer for the serial number within its question,
            // newest UtcAnswerTime first, and the outer filter keeps row 1. This gives the most
            // recent answer per question across all of that serial's sessions. For example,
            // answers to one question at 08:00 and 09:30 get RN 2 and 1, so only the 09:30 answer
            // is returned. The join to ChecklistQuestion drops answers whose question row no
            // longer exists.
            const string query =
@"
SELECT ChecklistAnswer.*
FROM dbo.ChecklistAnswer
	JOIN(
		SELECT ChecklistAnswer.ChecklistAnswerID, ROW_NUMBER() OVER(PARTITION BY ChecklistAnswer.ChecklistQuestionID ORDER BY UtcAnswerTime DESC) RN
		FROM dbo.ChecklistAnswer
			JOIN dbo.EOLSession ON ChecklistAnswer.SessionID = EOLSession.SessionID
			JOIN dbo.ChecklistQuestion ON ChecklistAnswer.ChecklistQuestionID = ChecklistQuestion.ChecklistQuestionID
		WHERE EOLSession.BarcodeSerialNumber = @0
			AND (@1 IS NULL OR EOLSession.SourceApplication = @1)
	)A ON A.ChecklistAnswerID = ChecklistAnswer.ChecklistAnswerID
WHERE A.RN = 1
";

            // A null application passes a null @1, which makes the "@1 IS NULL" branch true and
            // turns off the source filter. Otherwise the enum member's name is compared with
            // SourceApplication.
            return Db.Fetch<ChecklistAnswer>(query, serialNumber, application.HasValue ? application.ToString() : null);
        }

        /// <summary>
        /// Builds the question query from whichever search fields are set; PetaPoco joins each
        /// added Where to the previous ones with AND.
        /// </summary>
        public IEnumerable<FullChecklistQuestion> SearchQuestions(ChecklistQuestionSearch search)
        {
            // The LEFT JOINs exist so the machine, location and translation filters below can test
            // child columns, and DISTINCT collapses the duplicate question rows they produce. Once
            // a filter on A, L or T is added, questions without a matching child row drop out, so
            // for those filters the joins act as inner joins.
            var sql = Sql.Builder.Append(
@"
SELECT DISTINCT Q.*
FROM dbo.ChecklistQuestion Q
	LEFT JOIN dbo.ChecklistQuestionMachineAssignment A ON Q.ChecklistQuestionID = A.ChecklistQuestionID
	LEFT JOIN dbo.ChecklistQuestionLocationAssignment L ON L.ChecklistQuestionID = Q.ChecklistQuestionID
	LEFT JOIN dbo.ChecklistQuestionTranslation T ON Q.ChecklistQuestionID = T.ChecklistQuestionID"
);
            if (!search.IncludeInactive)
                sql.Where("ActiveStatus = 'A'");

            if (!string.IsNullOrWhiteSpace(search.MachineModel))
                sql.Where("A.MachineModel = @0", search.MachineModel);

            if (!string.IsNullOrWhiteSpace(search.HexProductID))
                sql.Where("A.HexProductID = @0", search.HexProductID);

            // The locale filter only decides which questions match. Every translation of a matched
            // question is still attached later, because GetTranslations fetches by question ID
            // alone.
            if (!string.IsNullOrWhiteSpace(search.Locale))
                sql.Where("T.Locale = @0", search.Locale);

            if (search.LocationID != null)
                sql.Where("L.LocationID = @0", search.LocationID.Value);

            // Null means no ID filter. An empty list means none of these questions, so it returns
            // an empty result without querying.
            if (search.QuestionIDs != null)
            {
                if (!search.QuestionIDs.Any())
                    return Enumerable.Empty<FullChecklistQuestion>();

                sql.Where("Q.ChecklistQuestionID IN(@0)", search.QuestionIDs);
            }

            if (search.EndOfLineCanUse != null)
                sql.Where("L.EndOfLineCanUse = @0", search.EndOfLineCanUse.Value);

            if (search.QualityCanUse != null)
                sql.Where("L.QualityCanUse = @0", search.QualityCanUse.Value);

            sql.OrderBy("SortOrder");

            // Keyed by ID so the child rows can be attached below; DISTINCT Q.* keeps the keys
            // unique.
            var questions = Db.Fetch<FullChecklistQuestion>(sql).ToDictionary(k => k.ChecklistQuestionID);
            var questionIDs = questions.Values.Select(q => q.ChecklistQuestionID).ToList();

            var translations = new List<ChecklistQuestionTranslation>();
            var machineAssignments = new List<ChecklistQuestionMachineAssignment>();
            var filterRuleSets = new List<FullChecklistQuestionFilterRuleSet>();
            var assignments = new List<ChecklistQuestionLocationAssignment>();
            var images = new List<ChecklistQuestionImage>();

            // The child queries use IN over the found IDs, so they are skipped when no question
            // matched. The empty lists then leave the attach loops with nothing to do.
            if (questionIDs.Any())
            {
                translations = GetTranslations(questionIDs);
                machineAssignments = GetMachineAssignments(questionIDs);
                filterRuleSets = GetFilterRuleSets(questionIDs);
                assignments = GetLocationAssignments(questionIDs);
                images = GetImages(questionIDs);
            }


            // Every child row was fetched by one of the keys in questions, so each indexer lookup
            // finds its question.
            foreach (var translation in translations)
                questions[translation.ChecklistQuestionID].Translations.Add(translation);

            foreach (var assignment in machineAssignments)
                questions[assignment.ChecklistQuestionID].MachineAssignments.Add(assignment);

            foreach (var filterSet in filterRuleSets)
                questions[filterSet.ChecklistQuestionID].FilterRuleSets.Add(filterSet);

            foreach (var assignment in assignments)
                questions[assignment.ChecklistQuestionID].LocationAssignments.Add(assignment);

            foreach (var image in images)
                questions[image.ChecklistQuestionID].Images.Add(image);

            var results = questions.Values.ToList();
            // Barcode filtering happens in memory after loading. A question is kept when it has no
            // rule sets, or when every one of its rule sets reports RulesApply for the given
            // parameters. A null or empty parameter collection skips this filter.
            if (search.BarcodeParameters != null && search.BarcodeParameters.Any())
                results = results.Where(q => !q.FilterRuleSets.Any() || q.FilterRuleSets.All(rs => rs.RulesApply(search.BarcodeParameters))).ToList();

            // A supplied SortStrategy reorders the final list; without one, the list is returned
            // as taken from the dictionary's values.
            return search.SortStrategy != null ? search.SortStrategy.Sort(results).ToList() : results;
        }

        /// <summary>
        /// Soft delete: the row stays and ActiveStatus becomes 'D'. SearchQuestions hides it unless
        /// IncludeInactive is set, and the history lookup can still resolve it for past answers.
        /// </summary>
        public void DeleteQuestion(int checklistQuestionID)
        {
            Db.Execute("UPDATE dbo.ChecklistQuestion SET ActiveStatus = 'D' WHERE ChecklistQuestionID = @0", checklistQuestionID);
        }

        /// <summary>
        /// Everything below runs in one PetaPoco transaction. If anything throws before t.Complete,
        /// disposing the transaction rolls all of it back.
        /// </summary>
        public void SaveQuestion(FullChecklistQuestion question)
        {
            using (var t = Db.GetTransaction())
            {
                // Only the base ChecklistQuestion row is written here, through an AutoMapper copy.
                // The generated ID is read back from that copy and set on the full object so the
                // child rows can reference it.
                var checklistQuestionID = SaveQuestionInternal(AutoMapper.Mapper.Map<ChecklistQuestion>(question));
                question.ChecklistQuestionID = checklistQuestionID;

                // Attach new translations and remove missing translations (all passing questions must contain all translations)
                var existingTranslations = GetTranslations(checklistQuestionID).Where(et => !question.Translations.Any(qt => qt.ChecklistQuestionTranslationID == et.ChecklistQuestionTranslationID));
                // Stored rows whose IDs are absent from the incoming collection are deleted first.
                // Incoming children with an ID of zero or less are then inserted, and those with a
                // positive ID are updated. The same delete-then-upsert pattern repeats for each
                // child collection below.
                foreach(var translation in existingTranslations)
                    DeleteQuestionTranslation(translation);
                
                foreach (var translation in question.Translations)
                {
                    translation.ChecklistQuestionID = checklistQuestionID;
                    // Each save returns the row's key, possibly newly generated, and it is written
                    // back so the caller's object matches the stored rows after the call.
                    translation.ChecklistQuestionTranslationID = SaveQuestionTranslation(translation);
                }
                
                var existingAssignments = GetMachineAssignments(checklistQuestionID).Where(asssignment => !question.MachineAssignments.Any(a => a.ChecklistQuestionMachineAssignmentID == asssignment.ChecklistQuestionMachineAssignmentID)).ToList();
                foreach (var assignment in existingAssignments)
                    DeleteQuestionMachineAssignment(assignment);
                foreach (var machineAssignment in question.MachineAssignments)
                {
                    machineAssignment.ChecklistQuestionID = checklistQuestionID;
                    machineAssignment.ChecklistQuestionMachineAssignmentID = SaveQuestionMachineAssignment(machineAssignment);
                }

                // Filter rule sets are reconciled the same way. Each deleted set also removes its
                // rules, and each saved set reconciles its own rules inside
                // SaveQuestionFilterRuleSet.
                var existingFilterRuleSets = GetFilterRuleSets(checklistQuestionID).Where(f => !question.FilterRuleSets.Any(a => a.ChecklistQuestionFilterRuleSetID == f.ChecklistQuestionFilterRuleSetID)).ToList();
                foreach (var ruleSet in existingFilterRuleSets)
                    DeleteQuestionFilterRuleSet(ruleSet);
                foreach (var filterRuleSet in question.FilterRuleSets)
                {
                    filterRuleSet.ChecklistQuestionID = checklistQuestionID;
                    filterRuleSet.ChecklistQuestionFilterRuleSetID = SaveQuestionFilterRuleSet(filterRuleSet);
                }

                var existingAssignmens = GetLocationAssignments(checklistQuestionID).Where(ea => !question.LocationAssignments.Any(a => a.ChecklistQuestionLocationAssignmentID == ea.ChecklistQuestionLocationAssignmentID)).ToList();
                foreach (var assignment in existingAssignmens)
                    DeleteQuestionLocationAssignment(assignment);
                foreach (var assignment in question.LocationAssignments)
                {
                    assignment.ChecklistQuestionID = checklistQuestionID;
                    assignment.ChecklistQuestionLocationAssignmentID = SaveQuestionLocationAssignment(assignment);
                }

                var existingImages = GetImages(checklistQuestionID).Where(ea => !question.Images.Any(a => a.ChecklistQuestionImageID == ea.ChecklistQuestionImageID)).ToList();
                foreach (var image in existingImages)
                    DeleteQuestionImage(image);
                foreach (var image in question.Images)
                {
                    image.ChecklistQuestionID = checklistQuestionID;
                    image.ChecklistQuestionImageID = SaveQuestionImage(image);
                }
                 
                // Commits; without this call, disposing the transaction discards every write
                // above.
                t.Complete();
            }
        }

        private List<ChecklistQuestionImage> GetImages(int checklistQuestionID)
        {
            return Db.Fetch<ChecklistQuestionImage>(Sql.Builder.Where($"ChecklistQuestionID = @0", checklistQuestionID));
        }

        private List<ChecklistQuestionLocationAssignment> GetLocationAssignments(int checklistQuestionID)
        {
            return Db.Fetch<ChecklistQuestionLocationAssignment>(Sql.Builder.Where($"ChecklistQuestionID = @0", checklistQuestionID));
        }

        private List<ChecklistQuestionLocationAssignment> GetLocationAssignments(List<int> questionIDs)
        {
            return Db.Fetch<ChecklistQuestionLocationAssignment>(Sql.Builder.Where($"ChecklistQuestionID IN (@0)", questionIDs));
        }

        /// <summary>
        /// The single-ID form delegates to the list form so both paths build rule sets identically.
        /// </summary>
        private List<FullChecklistQuestionFilterRuleSet> GetFilterRuleSets(int checklistQuestionID)
        {
            return GetFilterRuleSets(new List<int> { checklistQuestionID });
        }
        
        private List<ChecklistQuestionImage> GetImages(List<int> questionIDs)
        {
            return Db.Fetch<ChecklistQuestionImage>(Sql.Builder.Where($"ChecklistQuestionID IN (@0)", questionIDs));
        }

        /// <summary>
        /// Loads the rule set rows for the given question IDs and maps each into a
        /// FullChecklistQuestionFilterRuleSet. It then issues one more query per rule set to fill
        /// FilterRules, so a search returning many rule sets makes that many extra round trips. The
        /// explicit column list limits the first fetch to the three base columns.
        /// </summary>
        private List<FullChecklistQuestionFilterRuleSet> GetFilterRuleSets(List<int> questionIDs)
        {
            return Db.Fetch<ChecklistQuestionFilterRuleSet>(Sql.Builder
                .Select("ChecklistQuestionFilterRuleSetID", "ChecklistQuestionID", "ApplicationType")
                .From("ChecklistQuestionFilterRuleSet")
                .Where($"ChecklistQuestionID IN (@0)", questionIDs))
                .Select(rs =>
                {
                    var result = AutoMapper.Mapper.Map<FullChecklistQuestionFilterRuleSet>(rs);
                    foreach (var filterRule in Db.Fetch<ChecklistQuestionFilterRule>(Sql.Builder.Where($"ChecklistQuestionFilterRuleSetID = @0", rs.ChecklistQuestionFilterRuleSetID)))
                        result.FilterRules.Add(filterRule);

                    return result;
                }).ToList();
        }

        private List<ChecklistQuestionMachineAssignment> GetMachineAssignments(int checklistQuestionID)
        {
            return Db.Fetch<ChecklistQuestionMachineAssignment>(Sql.Builder.Where($"ChecklistQuestionID = @0", checklistQuestionID));
        }

        private List<ChecklistQuestionMachineAssignment> GetMachineAssignments(List<int> questionIDs)
        {
            return Db.Fetch<ChecklistQuestionMachineAssignment>(Sql.Builder.Where($"ChecklistQuestionID IN (@0)", questionIDs));
        }

        private List<ChecklistQuestionTranslation> GetTranslations(int checklistQuestionID)
        {
            return Db.Fetch<ChecklistQuestionTranslation>(Sql.Builder.Where($"ChecklistQuestionID = @0", checklistQuestionID)).ToList();
        }

        private List<ChecklistQuestionTranslation> GetTranslations(List<int> questionIDs)
        {
            return Db.Fetch<ChecklistQuestionTranslation>(Sql.Builder.Where($"ChecklistQuestionID IN (@0)", questionIDs));
        }

        /// <summary>
        /// Upsert by key: an ID of zero or less means a new row. PetaPoco's Insert writes the
        /// generated key back onto the object, which is why the method can return
        /// question.ChecklistQuestionID in both branches. The other Save helpers below follow the
        /// same rule.
        /// </summary>
        private int SaveQuestionInternal(ChecklistQuestion question)
        {
            if (question.ChecklistQuestionID <= 0)
                Db.Insert("ChecklistQuestion", "ChecklistQuestionID", question);
            else
                Db.Update("ChecklistQuestion", "ChecklistQuestionID", question);

            return question.ChecklistQuestionID;
        }

        private int SaveQuestionTranslation(ChecklistQuestionTranslation translation)
        {
            if (translation.ChecklistQuestionTranslationID <= 0)
                Db.Insert("ChecklistQuestionTranslation", "ChecklistQuestionTranslationID", translation);
            else
                Db.Update("ChecklistQuestionTranslation", "ChecklistQuestionTranslationID", translation);

            return translation.ChecklistQuestionTranslationID;
        }

        private int SaveQuestionMachineAssignment(ChecklistQuestionMachineAssignment assignment)
        {
            if (assignment.ChecklistQuestionMachineAssignmentID <= 0)
                Db.Insert("ChecklistQuestionMachineAssignment", "ChecklistQuestionMachineAssignmentID", assignment);
            else
                Db.Update("ChecklistQuestionMachineAssignment", "ChecklistQuestionMachineAssignmentID", assignment);

            return assignment.ChecklistQuestionMachineAssignmentID;
        }

        private int SaveQuestionFilterRule(ChecklistQuestionFilterRule filterRule)
        {
            if (filterRule.ChecklistQuestionFilterRuleID <= 0)
                Db.Insert("ChecklistQuestionFilterRule", "ChecklistQuestionFilterRuleID", filterRule);
            else
                Db.Update("ChecklistQuestionFilterRule", "ChecklistQuestionFilterRuleID", filterRule);

            return filterRule.ChecklistQuestionFilterRuleID;
        }

        /// <summary>
        /// The full rule set is copied to the base row type for writing, and the key is then copied
        /// back from that copy, since the insert sets it only there. Its rules are reconciled like
        /// the other children: stored rules missing from FilterRules are deleted, and every listed
        /// rule gets the set's ID and is upserted.
        /// </summary>
        private int SaveQuestionFilterRuleSet(FullChecklistQuestionFilterRuleSet filterRuleSet)
        {
            var ruleSet = AutoMapper.Mapper.Map<ChecklistQuestionFilterRuleSet>(filterRuleSet);

            if (filterRuleSet.ChecklistQuestionFilterRuleSetID <= 0)
                Db.Insert("ChecklistQuestionFilterRuleSet", "ChecklistQuestionFilterRuleSetID", ruleSet);
            else
                Db.Update("ChecklistQuestionFilterRuleSet", "ChecklistQuestionFilterRuleSetID", ruleSet);

            filterRuleSet.ChecklistQuestionFilterRuleSetID = ruleSet.ChecklistQuestionFilterRuleSetID;
            
            var existingRules = Db.Fetch<ChecklistQuestionFilterRule>(Sql.Builder.Where($"ChecklistQuestionFilterRuleSetID = @0", filterRuleSet.ChecklistQuestionFilterRuleSetID)).Where(f => !filterRuleSet.FilterRules.Any(r => r.ChecklistQuestionFilterRuleID == f.ChecklistQuestionFilterRuleID)).ToList();
            foreach (var rule in existingRules)
                DeleteQuestionFilterRule(rule);

            foreach (var filterRule in filterRuleSet.FilterRules)
            {
                filterRule.ChecklistQuestionFilterRuleSetID = filterRuleSet.ChecklistQuestionFilterRuleSetID;
                filterRule.ChecklistQuestionFilterRuleID = SaveQuestionFilterRule(filterRule);
            }

            return filterRuleSet.ChecklistQuestionFilterRuleSetID;
        }

        private int SaveQuestionLocationAssignment(ChecklistQuestionLocationAssignment assignment)
        {
            if (assignment.ChecklistQuestionLocationAssignmentID <= 0)
                Db.Insert("ChecklistQuestionLocationAssignment", "ChecklistQuestionLocationAssignmentID", assignment);
            else
                Db.Update("ChecklistQuestionLocationAssignment", "ChecklistQuestionLocationAssignmentID", assignment);

            return assignment.ChecklistQuestionLocationAssignmentID;
        }

        private int SaveQuestionImage(ChecklistQuestionImage image)
        {
            if (image.ChecklistQuestionImageID <= 0)
                Db.Insert("ChecklistQuestionImage", "ChecklistQuestionImageID", image);
            else
                Db.Update("ChecklistQuestionImage", "ChecklistQuestionImageID", image);

            return image.ChecklistQuestionImageID;
        }

        private void DeleteQuestionTranslation(ChecklistQuestionTranslation translation)
        {
            Db.Delete("ChecklistQuestionTranslation", "ChecklistQuestionTranslationID", translation);
        }

        private void DeleteQuestionMachineAssignment(ChecklistQuestionMachineAssignment assignment)
        {
            Db.Delete("ChecklistQuestionMachineAssignment", "ChecklistQuestionMachineAssignmentID", assignment);
        }

        /// <summary>
        /// Rules are deleted before their set so no rule row is left pointing at a removed set.
        /// Only the rules held in FilterRules are removed; a set loaded by GetFilterRuleSets holds
        /// all of its stored rules at read time.
        /// </summary>
        private void DeleteQuestionFilterRuleSet(FullChecklistQuestionFilterRuleSet filterRuleSet)
        {
            foreach (var rule in filterRuleSet.FilterRules)
                DeleteQuestionFilterRule(rule);

            // The cast passes the base row type, which is the type the other rule set reads and
            // writes use.
            Db.Delete("ChecklistQuestionFilterRuleSet", "ChecklistQuestionFilterRuleSetID", (ChecklistQuestionFilterRuleSet)filterRuleSet);
        }

        private void DeleteQuestionFilterRule(ChecklistQuestionFilterRule filterRule)
        {
            Db.Delete("ChecklistQuestionFilterRule", "ChecklistQuestionFilterRuleID", filterRule);
        }

        private void DeleteQuestionLocationAssignment(ChecklistQuestionLocationAssignment assignment)
        {
            Db.Delete("ChecklistQuestionLocationAssignment", "ChecklistQuestionLocationAssignmentID", assignment);
        }

        private void DeleteQuestionImage(ChecklistQuestionImage image)
        {
            Db.Delete("ChecklistQuestionImage", "ChecklistQuestionImageID", image);
        }

        /// <summary>
        /// Writes only SortOrder, the column SearchQuestions orders by; an ID that matches no row
        /// updates nothing.
        /// </summary>
        public void SetQuestionSort(int checklistQuestionID, short sort)
        {
            const string query =
@"UPDATE dbo.ChecklistQuestion SET SortOrder = @0 WHERE ChecklistQuestionID = @1";

            Db.Execute(query, sort, checklistQuestionID);
        }

        /// <summary>
        /// The same single-column update as SetQuestionSort, applied to one machine assignment row.
        /// </summary>
        public void SetMachineAssignmentSort(int checklistQuestionMachineAssignmentID, short sort)
        {
            const string query =
@"UPDATE dbo.ChecklistQuestionMachineAssignment SET SortOrder = @0 WHERE ChecklistQuestionMachineAssignmentID = @1";

            Db.Execute(query, sort, checklistQuestionMachineAssignmentID);
        }

        /// <summary>
        /// Returns one item per session of the serial number that has answers, newest session
        /// first. Each item pairs the session with its answers and the questions those answers
        /// refer to.
        /// </summary>
        public IEnumerable<ChecklistHistoryItem> GetChecklistHistory(string serialNumber, ProductionApplication? app)
        {
            var sql = Sql.Builder.Where("BarcodeSerialNumber = @0", serialNumber);

            // Calling Where again on the builder appends another condition joined with AND.
            if (app.HasValue)
                sql = sql.Where("SourceApplication = @0", app.Value.ToString());

            List<EOLSession> sessions = null;

            // The fetch is first tried with the current EOLSession mapping. If it throws for any
            // reason, the same query runs with the legacy session type, and each result is
            // converted through the EOLSession constructor, so both session layouts yield the same
            // model.
            try
            {
                sessions = Db.Fetch<EOLSession>(sql);
            }
            catch 
            {
                sessions = new List<EOLSession>(); 
                var oldSessions = Db.Fetch<LegacyEOLSession.EOLSession>(sql);
                foreach (var oldSession in oldSessions)
                {
                    sessions.Add(new EOLSession(oldSession));    
                }
            }
            
            // Returning here also avoids running the answer query with an empty IN list.
            if (!sessions.Any())
                return Enumerable.Empty<ChecklistHistoryItem>();

            // One query covers the answers of every session; they are split per session in memory
            // below.
            List<ChecklistAnswer> answers = Db.Fetch<ChecklistAnswer>(Sql.Builder.Where("SessionID IN(@0)", sessions.Select(s => s.SessionID)));
            var questionIDs = answers.Select(a => a.ChecklistQuestionID).Distinct().ToList();

            // IncludeInactive is set so soft-deleted questions still resolve for past answers.
            // With no other filters, every answered question that still exists comes back, and the
            // non-null QuestionIDs list limits the search to those questions.
            var questions = SearchQuestions(new ChecklistQuestionSearch { QuestionIDs = questionIDs, IncludeInactive = true }).ToDictionary(q => q.ChecklistQuestionID);

            // Answers and Questions come from the same filtered sequence, so Questions[i] is the
            // question for Answers[i]. Sessions without answers get empty Questions and are
            // dropped before sorting by UtcStartTime descending. The dictionary lookup throws if
            // an answered question ID is not among the loaded questions.
            return sessions.Select(s => new ChecklistHistoryItem
            {
                Session = s,
                Answers = answers.Where(a => a.SessionID == s.SessionID).ToList(),
                Questions = answers.Where(a => a.SessionID == s.SessionID).Select(a => questions[a.ChecklistQuestionID]).ToList()
            }).Where(s => s.Questions != null && s.Questions.Any()).OrderByDescending(s => s.Session.UtcStartTime).ToList();
        }
    }
}

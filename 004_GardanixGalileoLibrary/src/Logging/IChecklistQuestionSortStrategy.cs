/*
 * Orders checklist questions; ChecklistQuestionSearch defaults to the implementation that sorts by
 * SortOrder.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface IChecklistQuestionSortStrategy
    {
        IEnumerable<FullChecklistQuestion> Sort(IEnumerable<FullChecklistQuestion> questions);
    }
}

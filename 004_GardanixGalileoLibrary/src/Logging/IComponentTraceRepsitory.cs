/*
 * Persists component trace records as a batch and queries them by ComponentSearch criteria.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface IComponentTraceRepsitory
    {
        void SaveComponents(List<ComponentTrace> components);

        List<ComponentTrace> SearchComponents(ComponentSearch componentSearch);
    }
}

/*
 * Read-only lookups of machine families and models, optionally narrowed to one family ID.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface IMachineRepository
    {
        List<MachineFamily>     GetFamilies();
        List<MachineModel>      GetModels();
        List<MachineModel>      GetModelsForFamily(string familyID);
    }
}

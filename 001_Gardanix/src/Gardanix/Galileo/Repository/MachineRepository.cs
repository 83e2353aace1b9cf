using PetaPoco;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// Repository wrapper around acessing Machine data.
    /// </summary>
    public class MachineRepository : RepositoryBase, IMachineRepository
    {
        /// <summary>
        /// Machine Repository Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="provider"></param>
        public MachineRepository(string connectionString, DbProviderFactory provider)
            : base(connectionString, provider)
        {

        }
        /// <summary>
        /// Gets the families.
        /// </summary>
        /// <returns></returns>
        public List<MachineFamily> GetFamilies()
        {
            // Sorted by name rather than ID, so families come back in display order.
            return Db.Fetch<MachineFamily>(Sql.Builder.OrderBy("MachineFamilyName"));
        }

        /// <summary>
        /// Gets the models.
        /// </summary>
        /// <returns></returns>
        public List<MachineModel> GetModels()
        {
            // Returns every model regardless of family, sorted by name.
            return Db.Fetch<MachineModel>(Sql.Builder.OrderBy("MachineModelName"));
        }

        /// <summary>
        /// Gets the models for family.
        /// </summary>
        /// <param name="familyID">The family ID.</param>
        /// <returns></returns>
        public List<MachineModel> GetModelsForFamily(string familyID)
        {
            // familyID is passed as a parameter, not concatenated into the SQL. An unknown ID
            // yields an empty list.
            return Db.Fetch<MachineModel>(Sql.Builder.Where("MachineFamilyID = @0", familyID).OrderBy("MachineModelName"));
        }
    }
}

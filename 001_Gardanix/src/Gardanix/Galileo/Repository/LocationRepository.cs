using PetaPoco;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// Repository wrapper around acessing Location data.
    /// </summary>
    public class LocationRepository : RepositoryBase, ILocationRepository
    {
        /// <summary>
        /// Location Repository Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="provider"></param>
        public LocationRepository(string connectionString, DbProviderFactory provider)
            : base(connectionString, provider)
        {

        }

        /// <summary>
        /// Gets the Locations
        /// </summary>
        /// <returns></returns>
        public List<Location> GetLocations()
        {
            // Returns every location unfiltered, ordered by LocationID so the order is stable
            // between calls. No rows gives an empty list.
            return Db.Fetch<Location>(Sql.Builder.OrderBy("LocationID"));
        }
    }
}

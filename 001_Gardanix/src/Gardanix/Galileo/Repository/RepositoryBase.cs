/*
 * Gives each repository one PetaPoco database, built in the constructor from the connection string
 * and provider, exposed to subclasses through Db.
 */
using System.Data.Common;

namespace Gardanix.Galileo.Repository
{
    public abstract class RepositoryBase
    {
        private PetaPoco.Database _db;

        public RepositoryBase(string connectionString, DbProviderFactory provider)
        {
            _db = new PetaPoco.Database(connectionString, provider);
        }

        protected PetaPoco.Database Db { get { return _db; } }
    }
}

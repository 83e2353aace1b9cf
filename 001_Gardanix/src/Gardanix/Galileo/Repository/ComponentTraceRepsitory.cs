using PetaPoco;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;
using AutoMapper;

namespace Gardanix.Galileo.Repository
{
	/// <summary>
	/// Component Trace Repositories
	/// </summary>
	public class ComponentTraceRepsitory : RepositoryBase, IComponentTraceRepsitory
	{
		/// <summary>
		/// Component Trace Repository Constructor
		/// </summary>
		/// <param name="connectionString"></param>
		/// <param name="provider"></param>
		public ComponentTraceRepsitory(string connectionString, DbProviderFactory provider)
			:base(connectionString, provider)
		{

		}

		/// <summary>
		/// Saves ICG Component Info.
		/// </summary>
		/// <param name="components"></param>
		public void SaveComponents(List<ComponentTrace> components)
		{
			// All deletes and inserts share one transaction; if any step throws before Complete,
			// none of the list is saved. An empty list commits nothing.
			using (ITransaction transaction = Db.GetTransaction())
			{
				foreach (ComponentTrace icgComponent in components)
				{
					// Each pair of machine serial and component name keeps a single row. An
					// existing match is deleted, then the new record is inserted with a
					// database-assigned ID.
					ComponentTrace dbComponent = Db.FirstOrDefault<ComponentTrace>(Sql.Builder.Where("MachineSerialNumber = @0 AND ComponentName = @1", icgComponent.MachineSerialNumber, icgComponent.ComponentName));
					if (dbComponent != null)
					{
						Db.Delete("ComponentTrace", "ComponentTraceID", dbComponent);
					}
					Db.Insert("ComponentTrace", "ComponentTraceID", true, icgComponent);
				}
				transaction.Complete();
			}
		}

		/// <summary>
		/// Searchs the icg components
		/// </summary>
		/// <param name="componentSearch">The search criteria.</param>
		/// <returns></returns>
		public List<ComponentTrace> SearchComponents(ComponentSearch componentSearch)
		{
			Sql query = Sql.Builder;
			// With no serial number the query has no WHERE clause, so every component trace is
			// returned.
			if (!string.IsNullOrWhiteSpace(componentSearch.SerialNumber))
			{
				query = query.Where("MachineSerialNumber = @0", componentSearch.SerialNumber);
			}
			return Db.Fetch<ComponentTrace>(query);
		}
	}
}

/*
 * Configures StructureMap registration for repository types based on RepositoryBase by setting two
 * of their constructor arguments: "connectionString" and "provider". The provider is always the
 * SQL Server client factory, and the connection string comes from the EndOfLineDb configuration
 * entry when it is usable.
 */
using System;
using System.Configuration;
using System.Data.Common;
using System.Data.SqlClient;
using StructureMap.Pipeline;
using Gardanix.Galileo.Library;
using StructureMapRegistry = StructureMap.Registry;

namespace Gardanix.Galileo.Repository {
    public class RepositoryRegistry : StructureMapRegistry {
        public RepositoryRegistry() {
            // A missing EndOfLineDb entry and one whose string is empty or whitespace both go to
            // the else branch.
            if(ConfigurationManager.ConnectionStrings["EndOfLineDb"] != null && !String.IsNullOrWhiteSpace(ConfigurationManager.ConnectionStrings["EndOfLineDb"].ConnectionString)) {
                this.ConfigureAssembly<RepositoryBase>((ConfiguredInstance a) => {
                    a.Ctor<String>("connectionString").Is(ConfigurationManager.ConnectionStrings["EndOfLineDb"].ConnectionString);
                    a.Ctor<DbProviderFactory>("provider").Is(SqlClientFactory.Instance);
                }, true);
            } else {
                this.ConfigureAssembly<RepositoryBase>((ConfiguredInstance a) => {
                    // Without a usable entry the repositories are still built, with the literal
                    // "NODBCONNECTION" as their connection string.
                    a.Ctor<String>("connectionString").Is("NODBCONNECTION");
                    a.Ctor<DbProviderFactory>("provider").Is(SqlClientFactory.Instance);
                }, true);
            }

        }
    }
}

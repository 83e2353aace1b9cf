/*
 * Starts one database connection test as soon as the object is built and hands every caller that
 * same task, so the connection is opened at most once per instance; the result is true when the
 * connection opens and closes without an exception, otherwise false.
 */
using PetaPoco;
using Gardanix.Galileo.Library;
using System.Threading.Tasks;
using System.Data.Common;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// Repository class for testing DB connectivity.
    /// </summary>
    public class ConnectivityTest : RepositoryBase, IConnectivityTest 
    {

        private string _connectionString;
        private DbProviderFactory _provider;
        private Task<bool> _connectTask; 

        public ConnectivityTest(string connectionString, DbProviderFactory provider)
            : base(connectionString, provider)
        {
            _provider = provider;
            _connectionString = connectionString;
            // The test runs in the background from construction, so it may already be done when
            // TryConnect is first called.
            _connectTask = Task.Run(() =>
                {
                    DbConnection conn = _provider.CreateConnection();
                    conn.ConnectionString = _connectionString;
                    try
                    {
                        conn.Open();
                        conn.Close();
                        return true;
                    }
                    catch
                    {
                        // Only failures from Open or Close become false; an exception from
                        // CreateConnection or from setting the connection string faults the task
                        // instead.
                        return false;
                    }
                });
        }

        /// <summary>
        /// Each call returns the same task, so it never retries.
        /// </summary>
        public Task<bool> TryConnect()
        {
            return _connectTask;
        }
    }
}

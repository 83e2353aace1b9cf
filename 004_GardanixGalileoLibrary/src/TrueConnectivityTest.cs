/*
 * A connectivity check that always succeeds: TryConnect returns the same completed-true task on
 * every call.
 */
using System.Threading.Tasks;

namespace Gardanix.Galileo.Library
{
    public class TrueConnectivityTest : IConnectivityTest
    {
        private Task<bool> _connectTest;

        public TrueConnectivityTest()
        {
            _connectTest = Task.Run(() => true);
        }

        public Task<bool> TryConnect()
        {
            return _connectTest;
        }
    }
}

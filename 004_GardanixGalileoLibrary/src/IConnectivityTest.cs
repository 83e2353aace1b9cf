/*
 * Async probe that reports whether a connection attempt succeeded.
 */
using System.Threading.Tasks;

namespace Gardanix.Galileo.Library
{
    public interface IConnectivityTest
    {
        Task<bool> TryConnect();
    }
}

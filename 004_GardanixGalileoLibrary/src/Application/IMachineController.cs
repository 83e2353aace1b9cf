/*
 * Disposable contract for talking to a machine's devices by name: polling, async element reads,
 * commands with numeric parameters, module version queries, and tagging a TestResult with device
 * and element IDs.
 */
using System;
using System.Threading.Tasks;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Library.Application
{
    public interface IMachineController : IDisposable
    {
        void StartPolling(string deviceName);
        Task<object>    ReadValueAsync(string deviceName, string elementName);

        bool SupportsDevice(string deviceName);
        bool SupportsModule(string module);

        string GetModuleVersion(string module);

        void ExecuteCommand(string deviceName, string command, double[] parameters);
        void SetDeviceAndElementID(TestResult result, string deviceName, string elementName);
    }
}

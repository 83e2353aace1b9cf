/*
 * Runs a Python script string with IronPython against a host object, exposing it to the script as
 * "Host" and the GaugeType type as "GaugeType". The two overloads differ only in the host type.
 * Each call builds a new engine and scope, so scripts share no variables.
 */
using Microsoft.Scripting.Hosting;
using IronPython.Hosting;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.PythonTesting
{
    /// <summary>
    /// Sequence view models look for this among a faulted task's inner exceptions; when found, the
    /// test counts as completed and its message becomes a failed step.
    /// </summary>
    public class PythonScriptExitException : GardanixException
    {
        public PythonScriptExitException(string message) : base(message) { }
    }

    public class PythonHelper
    {
        internal static void ExecuteScript(TestObject host, string script)
        {
            var engine = Python.CreateEngine();
            var scope = engine.CreateScope();
            scope.SetVariable("Host", host);
            scope.SetVariable("GaugeType", IronPython.Runtime.Types.DynamicHelpers.GetPythonTypeFromType(typeof(WPF.ViewModels.Testing.GaugeType)));
            engine.CreateScriptSourceFromString(script).Execute(scope);
        }

        internal static void ExecuteScript(ReTestObject host, string script)
        {
            var engine = Python.CreateEngine();
            var scope = engine.CreateScope();
            scope.SetVariable("Host", host);
            scope.SetVariable("GaugeType", IronPython.Runtime.Types.DynamicHelpers.GetPythonTypeFromType(typeof(WPF.ViewModels.Testing.GaugeType)));
            engine.CreateScriptSourceFromString(script).Execute(scope);
        }
    }
}

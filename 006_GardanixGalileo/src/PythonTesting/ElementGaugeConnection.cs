/*
 * Links one gauge view model to an asynchronous value reader: each UpdateValue call starts a fresh
 * read and writes the result to the gauge, which keeps its old value when the read fails.
 */
using System;
using System.Threading.Tasks;
using Gardanix.Galileo.WPF.ViewModels.Testing;

namespace Gardanix.Galileo.PythonTesting
{
    public class ElementGaugeConnection
    {
        GaugeViewModel gauge;
        Func<Task<object>> valueSource;

        public ElementGaugeConnection(GaugeViewModel gauge, Func<Task<object>> valueSource)
        {
            this.gauge = gauge;
            this.valueSource = valueSource;
        }

        public async Task UpdateValue() => gauge.Value = await GetCurrentValue();

        public Task<object> GetCurrentValue() => valueSource();
    }
}

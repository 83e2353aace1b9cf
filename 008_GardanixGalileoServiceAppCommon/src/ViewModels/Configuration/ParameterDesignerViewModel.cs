/*
 * Wraps a machine configuration parameter for the base view model, passing true to the base and
 * building a fixed sample parameter when no parameter is given.
 */
using System.Collections.Generic;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ParameterDesignerViewModel : ParameterViewModel
    {
        /// <summary>
        /// Supplies a string parameter with an empty, non-null value list.
        /// </summary>
        public ParameterDesignerViewModel()
            : base(new Parameter()
            {
                DisplayName = "Cleaning Width",
                DataType = "String",
                Values = new List<ParameterValue>()
            }, true)
        {
        }

        public ParameterDesignerViewModel(Parameter parameter)
            : base(parameter, true)
        {
        }
    }
}

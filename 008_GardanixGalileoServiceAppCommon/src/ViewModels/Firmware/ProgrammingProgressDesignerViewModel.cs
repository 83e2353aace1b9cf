using System;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    /// <summary>
    /// Design-time data only: it passes null as the first base argument, so it is built purely to
    /// preview how the view looks.
    /// </summary>
    public class ProgrammingProgressDesignerViewModel : ProgrammingProgressViewModel
    {
        public ProgrammingProgressDesignerViewModel() : base(null, new TextTranslator())
        {
            // This relies on the base constructor filling Values with at least three entries;
            // fewer would throw here.
            Values[0].Progress = MachineInteraction.Programming.ProgrammingProgress.Error;
            Values[1].Progress = MachineInteraction.Programming.ProgrammingProgress.Error;
            Values[2].Progress = MachineInteraction.Programming.ProgrammingProgress.Completed;
        }
    }
}

/*
 * Subclass of the progress view model that passes a null first argument, a new TextTranslator and
 * three fixed programming steps to the base constructor. It then gives those entries a mixed state
 * of two errors followed by one completion.
 */
using System;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Firmware
{
    public class ProgrammingProgressDesignerViewModel : ProgrammingProgressViewModel
    {
        public ProgrammingProgressDesignerViewModel() : base(null, new TextTranslator(), MachineInteraction.Programming.ProgrammingStep.ReadingFile, MachineInteraction.Programming.ProgrammingStep.PreparingDevice, MachineInteraction.Programming.ProgrammingStep.UpdateModuleFirmware)
        {
            // The three steps passed to the base constructor fill Values with the three entries
            // set here.
            Values[0].Progress = MachineInteraction.Programming.ProgrammingProgress.Error;
            Values[1].Progress = MachineInteraction.Programming.ProgrammingProgress.Error;
            Values[2].Progress = MachineInteraction.Programming.ProgrammingProgress.Completed;
        }
    }
}

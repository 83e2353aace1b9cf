/*
 * Gives a translation fixed sample text for its inspection, acceptance criteria and method, so a
 * bound view shows content without loaded data; Locale is never set, so LocaleName stays null.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class ChecklistQuestionTranslationDesignerViewModel : ChecklistQuestionTranslationViewModel
    {
        public ChecklistQuestionTranslationDesignerViewModel()
            : base()
        {
            Inspection = "E-Stop Function";
            AcceptanceCriteria = "Run Motor / Depress E-Stop";
            Method = "Power Shuts Down";
        }
    }
}

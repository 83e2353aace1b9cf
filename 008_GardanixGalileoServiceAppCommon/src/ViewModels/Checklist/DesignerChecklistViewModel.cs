/*
 * Supplies a checklist with three fixed sample questions, so the checklist view has content
 * without services or a repository. All five services are passed as null, and in design mode the
 * base constructor then skips subscribing and the initial load.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;
using System.Windows;
using AutoMapper;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class DesignerChecklistViewModel : ChecklistViewModel
    {
        public DesignerChecklistViewModel()
            : base(null, null, null, null, null)
        {
            // Replaces Questions with a new collection before adding. Each sample sets Step to the
            // same value through both the constructor and the initializer, giving 1, 2 and 3.
            Questions = new BindableCollection<ChecklistQuestionViewModel>();
            Questions.Add(new ChecklistQuestionViewModel(1, null)
            {
                Inspection = "Turn Key On",
                AcceptanceCriteria = "Power On",
                Method = "Visual",
                EolAnswersAllowed = "AR",
                Step = 1
            });

            Questions.Add(new ChecklistQuestionViewModel(2, null)
            {
                Inspection = "E-Stop Function",
                AcceptanceCriteria = "Run Motor / Depress E-Stop",
                Method = "Power Shuts Down",
                EolAnswersAllowed = "AR",
                Step = 2
            });

            Questions.Add(new ChecklistQuestionViewModel(3, null)
            {
                Inspection = "Battery Connections",
                AcceptanceCriteria = "1. Tight hardware connection 2. Terminal protector present (RED) 3.  White vent caps are tight",
                Method = "Visual",
                EolAnswersAllowed = "AR",
                Step = 3
            });
        }
    }
}

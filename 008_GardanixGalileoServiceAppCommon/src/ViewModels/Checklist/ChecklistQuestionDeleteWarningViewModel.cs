/*
 * Drives the confirmation shown before a checklist question is deleted. The constructor copies the
 * question's machine assignments and picks one of two warnings: the machine warning when any
 * assignment exists, the general warning otherwise. Cancel publishes an overlay event carrying
 * null. Delete marks the question for deletion and publishes the question itself through the
 * aggregator. A designer subclass supplies sample machines and no aggregator.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class ChecklistQuestionDeleteWarningViewModel : PropertyChangedBase
    {
        private IEventAggregator _eventAggregator;
        private ChecklistQuestionViewModel _checklistQuestion;
        private BindableCollection<ChecklistQuestionMachineAssignmentViewModel> _Machines;
        private bool _MachineWarningIsVisible;
        private bool _GeneralWarningIsVisible;

        public ChecklistQuestionDeleteWarningViewModel(IEventAggregator eventAggregator, ChecklistQuestionViewModel checklistQuestion)
        {
            _eventAggregator = eventAggregator;
            _checklistQuestion = checklistQuestion;

            // The items are copied into a new collection, so adding to or removing from this list
            // does not change the question's own assignments.
            this.Machines = new BindableCollection<ChecklistQuestionMachineAssignmentViewModel>(checklistQuestion.MachineAssignments);
            // Both flags are set once, here, and are never recomputed; after construction exactly
            // one of them is true.
            this.MachineWarningIsVisible = this.Machines.Count > 0;
            this.GeneralWarningIsVisible = !this.MachineWarningIsVisible;
        }

        public BindableCollection<ChecklistQuestionMachineAssignmentViewModel> Machines
        {
            get
            {
                return _Machines;
            }
            set
            {
                if (_Machines != value)
                {
                    _Machines = value;
                    NotifyOfPropertyChange(() => Machines);
                }
            }
        }

        public bool MachineWarningIsVisible
        {
            get
            {
                return _MachineWarningIsVisible;
            }
            set
            {
                if (_MachineWarningIsVisible != value)
                {
                    _MachineWarningIsVisible = value;
                    NotifyOfPropertyChange(() => MachineWarningIsVisible);
                }
            }
        }

        public bool GeneralWarningIsVisible
        {
            get
            {
                return _GeneralWarningIsVisible;
            }
            set
            {
                if (_GeneralWarningIsVisible != value)
                {
                    _GeneralWarningIsVisible = value;
                    NotifyOfPropertyChange(() => GeneralWarningIsVisible);
                }
            }
        }

        public void Cancel()
        {
            // The overlay event is published with null and nothing else, so the question is left
            // unchanged.
            _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(null));
        }

        public void Delete()
        {
            // Action must be set before publishing, because PublishOnCurrentThread delivers to
            // subscribers synchronously and they receive this same question object.
            _checklistQuestion.Action = ChecklistQuestionEditAction.Delete;
            _eventAggregator.PublishOnCurrentThread(_checklistQuestion);
        }



    }

    /// <summary>
    /// The base constructor computes the warning flags from a question built with (0, null) before
    /// Machines is replaced. The flags therefore reflect that question's assignments, not the two
    /// sample entries. Cancel and Delete rely on the aggregator, which is null here.
    /// </summary>
    public class ChecklistQuestionDeleteWarningDesignerViewModel : ChecklistQuestionDeleteWarningViewModel
    {
        public ChecklistQuestionDeleteWarningDesignerViewModel() : base(null, new ChecklistQuestionViewModel(0,null))
        {
            this.Machines = new BindableCollection<ChecklistQuestionMachineAssignmentViewModel>(new[]
            {
                new ChecklistQuestionMachineAssignmentViewModel(new List<Shared.MachineConfigViewModel>()) { MachineModel = "B7", HexProductID = "100" },
                new ChecklistQuestionMachineAssignmentViewModel(new List<Shared.MachineConfigViewModel>()) { MachineModel = "T300", HexProductID = "123" }
            });
        }




    }


}

/*
 * Holds one checklist question for display and editing. It carries the step number, the default
 * inspection, acceptance criteria and method text, and bindable collections of translations,
 * filter rule sets, machine and location assignments and images. Action holds the requested edit
 * when the question is sent as a message, and ChecklistViewModel.Handle uses it to choose between
 * saving and deleting.
 */
using System;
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
    public class ChecklistQuestionViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Identifies the stored question; ChecklistViewModel uses it to delete the question, to
        /// store its sort and to find the selection again after a refresh.
        /// </summary>
        public int ChecklistQuestionID { get; set; }

        /// <summary>
        /// Creates every collection empty so that bindings and HasImages can read them at once;
        /// step becomes the displayed Step.
        /// </summary>
        public ChecklistQuestionViewModel(short step,
                                            MachineConfigViewModel selectedMachineConfig)
        {
            this.Translations = new BindableCollection<ChecklistQuestionTranslationViewModel>();

            this.FilterRuleSets = new BindableCollection<ChecklistQuestionFilterRuleSetViewModel>();

            this.MachineAssignments = new BindableCollection<ChecklistQuestionMachineAssignmentViewModel>();

            this.LocationAssignments = new BindableCollection<ChecklistQuestionLocationAssignmentViewModel>();

            this.Images = new BindableCollection<ChecklistQuestionImageViewModel>();

            // Default code for the allowed end-of-line answers; the sample questions in
            // DesignerChecklistViewModel use the same code.
            this.EolAnswersAllowed = "AR";

            this.Step = step;
        }

        public string EolAnswersAllowed { get; set; }

        /// <summary>
        /// Read by ChecklistViewModel.Handle: Save maps and stores the question, Delete removes it,
        /// and any other value is ignored there.
        /// </summary>
        public ChecklistQuestionEditAction Action { get; set; }

        /// <summary>
        /// Computed on each read: false both when Images has been set to null and when it is empty.
        /// </summary>
        public bool HasImages
        {
            get
            {
                return Images != null && Images.Count > 0;
            }
        }

        /// <summary>
        /// Position shown in the list. ChecklistViewModel's reorder methods rewrite it to 1..n and
        /// persist only the values that change.
        /// </summary>
        private Int16 _Step;
        public Int16 Step
        {
            get { return _Step; }
            set
            {
                if (_Step != value)
                {
                    _Step = value;
                    NotifyOfPropertyChange(() => Step);
                }
            }
        }

        private string _Inspection;
        public string Inspection
        {
            get { return _Inspection; }
            set
            {
                if (_Inspection != value)
                {
                    _Inspection = value;

                    NotifyOfPropertyChange(() => Inspection);
                }
            }
        }

        private string _AcceptanceCriteria;
        public string AcceptanceCriteria
        {
            get { return _AcceptanceCriteria; }
            set
            {
                if (_AcceptanceCriteria != value)
                {
                    _AcceptanceCriteria = value;

                    NotifyOfPropertyChange(() => AcceptanceCriteria);
                }
            }
        }

        private string _Method;
        public string Method
        {
            get { return _Method; }
            set
            {
                if (_Method != value)
                {
                    _Method = value;

                    NotifyOfPropertyChange(() => Method);
                }
            }
        }

        /// <summary>
        /// Like the other collection setters, notifies only when a different collection is
        /// assigned; items added to the same collection are announced by BindableCollection's own
        /// change events.
        /// </summary>
        private BindableCollection<ChecklistQuestionTranslationViewModel> _Translations;
        public BindableCollection<ChecklistQuestionTranslationViewModel> Translations
        {
            get { return _Translations; }
            set
            {
                if (_Translations != value)
                {
                    _Translations = value;
                    NotifyOfPropertyChange(() => Translations);
                }
            }
        }

        private BindableCollection<ChecklistQuestionFilterRuleSetViewModel> _FilterRuleSets;
        public BindableCollection<ChecklistQuestionFilterRuleSetViewModel> FilterRuleSets
        {
            get { return _FilterRuleSets; }
            set
            {
                if (_FilterRuleSets != value)
                {
                    _FilterRuleSets = value;
                    NotifyOfPropertyChange(() => FilterRuleSets);
                }
            }
        }

        private BindableCollection<ChecklistQuestionMachineAssignmentViewModel> _MachineAssignments;
        public BindableCollection<ChecklistQuestionMachineAssignmentViewModel> MachineAssignments
        {
            get { return _MachineAssignments; }
            set
            {
                if (_MachineAssignments != value)
                {
                    _MachineAssignments = value;
                    NotifyOfPropertyChange(() => MachineAssignments);
                }
            }
        }

        private BindableCollection<ChecklistQuestionLocationAssignmentViewModel> _LocationAssignments;
        public BindableCollection<ChecklistQuestionLocationAssignmentViewModel> LocationAssignments
        {
            get { return _LocationAssignments; }
            set
            {
                if (_LocationAssignments != value)
                {
                    _LocationAssignments = value;
                    NotifyOfPropertyChange(() => LocationAssignments);
                }
            }
        }

        private BindableCollection<ChecklistQuestionImageViewModel> _Images;
        public BindableCollection<ChecklistQuestionImageViewModel> Images
        {
            get { return _Images; }
            set
            {
                if (_Images != value)
                {
                    _Images = value;
                    NotifyOfPropertyChange(() => Images);
                }
            }
        }
    }
}

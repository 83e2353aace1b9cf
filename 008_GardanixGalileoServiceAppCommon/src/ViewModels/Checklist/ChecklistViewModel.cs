/*
 * Shows the checklist questions for the machine configuration and test application chosen in the
 * header, and drives adding, editing, deleting and reordering them. Every list load goes through
 * RefreshQuestions, which builds a repository search from the header, rebuilds Questions and
 * restores the selection by ID. Adding and editing open ChecklistQuestionEditViewModel as an
 * overlay. A ChecklistQuestionViewModel received through the event aggregator carries an Action
 * that tells Handle to save or delete it, after which the matching overlay is hidden. Reordering
 * swaps neighbours and stores new sort values per machine assignment or per question.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Threading.Tasks;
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
    public class ChecklistViewModel : MainAreaContentViewModel, IHandle<ChecklistQuestionViewModel>
    {
        private IEventAggregator _eventAggregator;
        private IApplicationResourcesManager _resources;
        private IChecklistRepository _checklistRepository;
        private IDialogService _dialogService;
        private ILocationRepository _locationRepository;

        public ChecklistViewModel(IEventAggregator eventAggregator,
                                  IApplicationResourcesManager resources,
                                  IChecklistRepository checklistRepository,
                                  IDialogService dialogService,
                                  ILocationRepository locationRepository)
        {
            _eventAggregator = eventAggregator;
            _resources = resources;
            _checklistRepository = checklistRepository;
            _dialogService = dialogService;
            _locationRepository = locationRepository;

            SetHeaderView(new ChecklistHeaderViewModel(this, eventAggregator, resources));
            // Any change to the header's machine config or test application reloads the list;
            // other header properties are ignored.
            _HeaderView.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName == "SelectedMachineConfig"
                        || e.PropertyName == "TestApplication")
                    {
                        RefreshQuestions();
                    }
                };

            // Skipped in design mode. Subscribing lets Handle receive published questions. The
            // first load runs on a background task so construction does not wait for the
            // repository, and it is skipped if Questions was filled before the task runs.
            if (!PlatformProvider.Current.InDesignMode)
            {
                eventAggregator.Subscribe(this);

                Task.Factory.StartNew(() =>
                    {
                        if (Questions == null || !Questions.Any())
                        {
                            RefreshQuestions();
                        }
                    });
            }
        }

        /// <summary>
        /// Without a selected machine config, the search has no model or product filter and no sort
        /// strategy. QC sets QualityCanUse, EOL sets EndOfLineCanUse, and any other application
        /// sets neither flag.
        /// </summary>
        private void RefreshQuestions()
        {
            var search = new ChecklistQuestionSearch();

            if (_HeaderView.SelectedMachineConfig != null
                && _HeaderView.SelectedMachineConfig.MachineConfig != null)
            {
                search.MachineModel = _HeaderView.SelectedMachineConfig.MachineModel;
                search.HexProductID = _HeaderView.SelectedMachineConfig.HexProductID;
                search.SortStrategy = new MachineAssignmentChecklistQuestionSortStrategy(search.MachineModel,
                                                                                         search.HexProductID);
            }

            IEnumerable<FullChecklistQuestion> checklistQuestions;

            if (_HeaderView.TestApplication == ProductionApplication.QC)
            {
                search.QualityCanUse = true;
            }

            if (_HeaderView.TestApplication == ProductionApplication.EOL)
            {
                search.EndOfLineCanUse = true;
            }

            checklistQuestions = _checklistRepository.SearchQuestions(search);

            // The selection is remembered by ID because the rebuilt list holds new objects. With
            // no selection, ID 0 is looked up, which leaves nothing selected unless a question has
            // ID 0.
            var selectedQuestionID = 0;
            if (SelectedQuestion != null)
            {
                selectedQuestionID = SelectedQuestion.ChecklistQuestionID;
            }

            // step++ inside Select numbers the questions 1, 2, 3 in search order; the map then sets
            // each Step to the question's stored SortOrder.
            short step = 1;
            Questions = new BindableCollection<ChecklistQuestionViewModel>(checklistQuestions.Select(q => Mapper.Map(q,
                new ChecklistQuestionViewModel(step++, _HeaderView.SelectedMachineConfig))));

            SelectedQuestion = Questions.FirstOrDefault(q => q.ChecklistQuestionID == selectedQuestionID);
        }

        private BindableCollection<ChecklistQuestionViewModel> _Questions;
        public BindableCollection<ChecklistQuestionViewModel> Questions
        {
            get { return _Questions; }
            set
            {
                if (_Questions != value)
                {
                    _Questions = value;

                    NotifyOfPropertyChange(() => Questions);
                }
            }
        }

        private ChecklistQuestionViewModel _SelectedQuestion;
        public ChecklistQuestionViewModel SelectedQuestion
        {
            get { return _SelectedQuestion; }
            set
            {
                if (_SelectedQuestion != value)
                {
                    _SelectedQuestion = value;

                    NotifyOfPropertyChange(() => SelectedQuestion);
                }
            }
        }

        /// <summary>
        /// The new question gets Step Count + 1, for example 6 when five questions are listed, and
        /// is only shown in an overlay. It is not added to Questions here; a save through Handle
        /// reloads the list.
        /// </summary>
        public void AddQuestion()
        {
            ChecklistQuestionEditViewModel detailsScreen = new ChecklistQuestionEditViewModel(new ChecklistQuestionViewModel((short)(Questions.Count + 1),
                                                                       _HeaderView.SelectedMachineConfig),
                                                                       _eventAggregator,
                                                                       _dialogService,
                                                                       _resources,
                                                                       _locationRepository);

            _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(detailsScreen));
        }

        /// <summary>
        /// Moves the selected question one place up, then renumbers all questions 1..n and persists
        /// only those whose Step changed. Example: Steps 1, 2, 3 with the third selected (index 2)
        /// become the order 1, 3, 2; renumbering stores 2 and 3 for the two moved questions and
        /// leaves the first untouched. Index 0 (already first) or -1 (not in the list) returns
        /// early.
        /// </summary>
        public void SortQuestionUp()
        {
            if (SelectedQuestion == null)
                return;

            var index = Questions.IndexOf(SelectedQuestion);

            if (index <= 0)
                return;

            var precedingQuestion = Questions[index - 1];
            Questions[index - 1] = SelectedQuestion;
            Questions[index] = precedingQuestion;

            short sort = 0;

            foreach(var q in Questions)
            {
                sort++;

                if (q.Step != sort)
                {
                    q.Step = sort;

                    SortRepositoryQuestion(sort, q);
                }
            }

            // The moved question now sits at index - 1, so selecting that slot keeps it selected
            // after the item replacements.
            SelectedQuestion = Questions[index - 1];
        }

        /// <summary>
        /// Mirrors SortQuestionUp: swaps the question with the one that follows and renumbers; the
        /// last question (index Count - 1) cannot move down.
        /// </summary>
        public void SortQuestionDown()
        {
            if (SelectedQuestion == null)
                return;

            var index = Questions.IndexOf(SelectedQuestion);

            if (index >= Questions.Count - 1)
                return;

            var followingQuestion = Questions[index + 1];
            Questions[index + 1] = SelectedQuestion;
            Questions[index] = followingQuestion;

            short sort = 0;

            foreach(var q in Questions)
            {
                sort++;

                if (q.Step != sort)
                {
                    q.Step = sort;

                    SortRepositoryQuestion(sort, q);
                }
            }

            SelectedQuestion = Questions[index + 1];
        }

        /// <summary>
        /// With a machine config selected, the sort is stored on the question's assignment that
        /// matches that config's model and product ID, so the order is kept per machine; if the
        /// question has no such assignment, nothing is stored. Without a config, the question's own
        /// sort is stored.
        /// </summary>
        private void SortRepositoryQuestion(short sort, ChecklistQuestionViewModel question)
        {
            if (_HeaderView.SelectedMachineConfig != null
                && _HeaderView.SelectedMachineConfig.MachineConfig != null)
            {
                var sortMachineAssignment = question.MachineAssignments
                    .FirstOrDefault(m => m.MachineModel == _HeaderView.SelectedMachineConfig.MachineModel
                                    && m.HexProductID == _HeaderView.SelectedMachineConfig.HexProductID);

                if (sortMachineAssignment != null)
                    _checklistRepository.SetMachineAssignmentSort(sortMachineAssignment.ChecklistQuestionMachineAssignmentID, sort);
            }
            else
            {
                _checklistRepository.SetQuestionSort(question.ChecklistQuestionID, sort);
            }
        }

        public void WarnDelete(ChecklistQuestionViewModel checklistQuestion)
        {
            _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(new ChecklistQuestionDeleteWarningViewModel(_eventAggregator, checklistQuestion)));
        }

        /// <summary>
        /// Deletes from the repository first, then removes the same object from the displayed list
        /// without reloading.
        /// </summary>
        public void Delete(ChecklistQuestionViewModel checklistQuestion)
        {
            _checklistRepository.DeleteQuestion(checklistQuestion.ChecklistQuestionID);

            Questions.Remove(checklistQuestion);
        }

        public void Edit(ChecklistQuestionViewModel checklistQuestion)
        {
            var detailsScreen = new ChecklistQuestionEditViewModel(checklistQuestion,
                                                                   _eventAggregator,
                                                                   _dialogService,
                                                                   _resources,
                                                                   _locationRepository);

            _eventAggregator.PublishOnCurrentThread(new ShowOverlayEvent(detailsScreen));
        }
        
        /// <summary>
        /// Maps the view model to a FullChecklistQuestion for storage, then reloads the whole list
        /// so new or changed questions appear in search order. It always returns true, so Handle
        /// always hides the edit overlay after saving.
        /// </summary>
        public bool SaveQuestion(ChecklistQuestionViewModel message)
        {
            var question = Mapper.Map<FullChecklistQuestion>(message);
            _checklistRepository.SaveQuestion(question);

            RefreshQuestions();
            return true;
        }

        /// <summary>
        /// Save hides the edit overlay and Delete hides the delete warning overlay; any other
        /// Action leaves the message unhandled.
        /// </summary>
        public void Handle(ChecklistQuestionViewModel message)
        {
            switch (message.Action)
            {
                case ChecklistQuestionEditAction.Save:

                    if (SaveQuestion(message))
                    {
                        _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(ChecklistQuestionEditViewModel)));
                    }
                    break;

                case ChecklistQuestionEditAction.Delete:
                    Delete(message);

                    _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(ChecklistQuestionDeleteWarningViewModel)));
                    break;
            }
        }

        /// <summary>
        /// Set once in the constructor; HeaderView exposes it as object, while this class reads the
        /// typed field for SelectedMachineConfig and TestApplication.
        /// </summary>
        private ChecklistHeaderViewModel _HeaderView;
        public override object HeaderView
        {
            get { return _HeaderView; }
        }
        private void SetHeaderView(ChecklistHeaderViewModel value)
        {
            if (_HeaderView != value)
            {
                _HeaderView = value;

                NotifyOfPropertyChange(() => HeaderView);
            }
        }

        public override object SidebarView
        {
            get { return null; }
        }

        public override bool CanNavigateHome
        {
            get { return true; }
        }
    }
}

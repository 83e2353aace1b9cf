/*
 * Backs the header bar of the checklist editor. It passes the add and reorder commands on to the
 * owning ChecklistViewModel and keeps a list of machine configs that starts with a "Master
 * Inspection List" entry. It also turns a selected index into an optional production application.
 * ApplicationIndex drives TestApplication, and TestApplication drives both sort visibility flags,
 * so a change to the index raises change notices for all four properties.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class ChecklistHeaderViewModel : PropertyChangedBase
    {
        private ChecklistViewModel _checklistViewModel;
        private IEventAggregator _eventAggregator;
        private IApplicationResourcesManager _resources;
        private BindableCollection<MachineConfigViewModel> _MachineConfigs;
        private MachineConfigViewModel _SelectedMachineConfig;
        private int _ApplicationIndex;

        /// <summary>
        /// Configs are loaded here only at run time, because the designer has no resources manager
        /// to query.
        /// </summary>
        public ChecklistHeaderViewModel(ChecklistViewModel checklistViewModel, IEventAggregator eventAggregator, IApplicationResourcesManager resources)
        {
            _checklistViewModel = checklistViewModel;
            _resources = resources;
            _eventAggregator = eventAggregator;

            if (!Caliburn.Micro.PlatformProvider.Current.InDesignMode)
            {
                RefreshConfigs();
            }
        }

        public void AddQuestion()
        {
            _checklistViewModel.AddQuestion();
        }

        public void SortQuestionUp()
        {
            _checklistViewModel.SortQuestionUp();
        }

        public void SortQuestionDown()
        {
            _checklistViewModel.SortQuestionDown();
        }

        /// <summary>
        /// Builds a new collection on every call rather than editing the old one. The entry built
        /// with a null config sits at index 0 and stands for the master list. A selection that is
        /// already set is kept; only a null selection falls back to the master entry.
        /// </summary>
        public void RefreshConfigs()
        {
            try
            {
                this.MachineConfigs = new BindableCollection<MachineConfigViewModel>(_resources.FindAllMachineConfigs().Select(c => new MachineConfigViewModel(c)));
                this.MachineConfigs.Insert(0, new MachineConfigViewModel(null) { Name = "Master Inspection List" });
                if (this.SelectedMachineConfig == null)
                    this.SelectedMachineConfig = this.MachineConfigs[0];
            }
            catch(Exception ex)
            {
                // If FindAllMachineConfigs throws, the exception is reported as an application
                // fault instead of being rethrown, and MachineConfigs keeps whatever collection it
                // had before.
                _eventAggregator.RaiseApplicationFault($"Error loading machine configs: {ex.Message}");
            }
        }



        /// <summary>
        /// Index 1 gives EOL and index 2 gives QC. Any other value, including 0 and negative
        /// numbers, gives null, which means no application is chosen.
        /// </summary>
        public ProductionApplication? TestApplication
        {
            get
            {
                if (ApplicationIndex == 1)
                    return ProductionApplication.EOL;
                else if (ApplicationIndex == 2)
                    return ProductionApplication.QC;
                else
                    return null;
            }
        }

        public BindableCollection<MachineConfigViewModel> MachineConfigs
        {
            get
            {
                return _MachineConfigs;
            }
            set
            {
                if (_MachineConfigs != value)
                {
                    _MachineConfigs = value;
                    NotifyOfPropertyChange(() => MachineConfigs);
                }
            }
        }

        public MachineConfigViewModel SelectedMachineConfig
        {
            get
            {
                return _SelectedMachineConfig;
            }
            set
            {
                if (_SelectedMachineConfig != value)
                {
                    _SelectedMachineConfig = value;
                    NotifyOfPropertyChange(() => SelectedMachineConfig);
                }
            }
        }

        /// <summary>
        /// TestApplication and the two visibility flags have no backing fields and are computed
        /// from this index, so their notices must be raised here or bound views would show stale
        /// values.
        /// </summary>
        public int ApplicationIndex
        {
            get
            {
                return _ApplicationIndex;
            }
            set
            {
                if (_ApplicationIndex != value)
                {
                    _ApplicationIndex = value;
                    NotifyOfPropertyChange(() => ApplicationIndex);
                    NotifyOfPropertyChange(() => TestApplication);
                    NotifyOfPropertyChange(() => SortQuestionUpIsVisible);
                    NotifyOfPropertyChange(() => SortQuestionDownIsVisible);
                }
            }
        }

        /// <summary>
        /// True only while TestApplication is null, for example at index 0; indices 1 and 2 hide
        /// the button. SortQuestionDownIsVisible uses the same test, so both buttons always show
        /// and hide together.
        /// </summary>
        public bool SortQuestionUpIsVisible
        {
            get
            {
                return !TestApplication.HasValue;
            }
        }

        public bool SortQuestionDownIsVisible
        {
            get
            {
                return !TestApplication.HasValue;
            }
        }


    }
}

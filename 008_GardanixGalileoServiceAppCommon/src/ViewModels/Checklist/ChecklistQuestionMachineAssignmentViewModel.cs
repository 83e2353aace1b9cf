/*
 * Links a checklist question to one machine, kept both as the MachineModel/HexProductID pair and
 * as the matching MachineConfigViewModel chosen from MachineConfigs. Setting either string tries
 * to find a config matching both. Choosing a config copies its two strings back, so the pair and
 * the selection stay in step whichever side is set first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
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
    public class ChecklistQuestionMachineAssignmentViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Uses an empty config list, so TrySelectMachineConfig can never find a selection.
        /// </summary>
        public ChecklistQuestionMachineAssignmentViewModel()
            : this(new List<MachineConfigViewModel>())
        {
        }

        public ChecklistQuestionMachineAssignmentViewModel(List<MachineConfigViewModel> machineConfigs)
        {
            // Starts at -1 rather than the field's default 0, so the setter raises a change
            // notification.
            SortOrder = -1;

            MachineConfigs = new BindableCollection<MachineConfigViewModel>(machineConfigs);

        }

        /// <summary>
        /// Looks only when nothing is selected yet and not in design mode, and picks the first
        /// config whose model and product ID both equal the current values. Example: setting
        /// MachineModel and then HexProductID finds a match on the first call only if a config's
        /// HexProductID is also null, and selects on the second call.
        /// </summary>
        private void TrySelectMachineConfig()
        {
            if (SelectedMachineConfig == null && !PlatformProvider.Current.InDesignMode)
            {
                SelectedMachineConfig = MachineConfigs
                    .FirstOrDefault(c => c.MachineModel == MachineModel
                                    && c.HexProductID == HexProductID);
            }
        }

        public int ChecklistQuestionMachineAssignmentID { get; set; }

        public int ChecklistQuestionID { get; set; }

        private Int16 _SortOrder;
        public Int16 SortOrder
        {
            get { return _SortOrder; }
            set
            {
                if (_SortOrder != value)
                {
                    _SortOrder = value;
                    NotifyOfPropertyChange(() => SortOrder);
                }
            }
        }

        private string _MachineModel;
        public string MachineModel
        {
            get { return _MachineModel; }
            set
            {
                if (_MachineModel != value)
                {
                    _MachineModel = value;

                    NotifyOfPropertyChange(() => MachineModel);

                    TrySelectMachineConfig();
                }
            }
        }

        private string _HexProductID;
        public string HexProductID
        {
            get { return _HexProductID; }
            set
            {
                if (_HexProductID != value)
                {
                    _HexProductID = value;

                    NotifyOfPropertyChange(() => HexProductID);

                    TrySelectMachineConfig();
                }
            }
        }

        private BindableCollection<MachineConfigViewModel> _MachineConfigs;
        public BindableCollection<MachineConfigViewModel> MachineConfigs
        {
            get { return _MachineConfigs; }
            set
            {
                if (_MachineConfigs != value)
                {
                    _MachineConfigs = value;
                    NotifyOfPropertyChange(() => MachineConfigs);
                }
            }
        }

        private MachineConfigViewModel _SelectedMachineConfig;
        public MachineConfigViewModel SelectedMachineConfig
        {
            get { return _SelectedMachineConfig; }
            set
            {
                if (_SelectedMachineConfig != value)
                {
                    _SelectedMachineConfig = value;

                    NotifyOfPropertyChange(() => SelectedMachineConfig);

                    // Both strings are cleared before copying. With a non-null value,
                    // _SelectedMachineConfig is already assigned, so the TrySelectMachineConfig
                    // calls made by these setters change nothing.
                    MachineModel = "";
                    HexProductID = "";

                    if (value != null)
                    {
                        MachineModel = value.MachineModel;
                        HexProductID = value.HexProductID;
                    }
                }
            }
        }
    }
}

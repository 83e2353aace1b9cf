/*
 * Shows the connected machine's configuration parameters as an editable list and moves values
 * between that list and the device. RefreshSettings filters the loaded configuration's parameters
 * by the caller's access levels, reads them through ConfigAPI and builds one ParameterViewModel
 * row for each result. Validate, WriteAllParameters and WriteSingleParameter copy each row's
 * editor contents into its Parameter through UpdateParameterValue before writing, and
 * ReadSingleParameter reloads one row from the device. Unlocked decides which password-protected
 * rows are locked, and HasChanges is set once a write callback runs. Parameters must be filled by
 * RefreshSettings before Validate or WriteAllParameters is called, because both enumerate it
 * without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class AdvancedConfigurationViewModel : PropertyChangedBase
    {
        private IApplicationResourcesManager _resources;

        private USBConnectionManager _connectionManager;

        private IEventAggregator _eventAggregator;

        private ITextTranslator _translator;

        private IDialogService _dialogService;

        public AdvancedConfigurationViewModel(IApplicationResourcesManager resources, USBConnectionManager connectionManager, IEventAggregator eventAggregator, ITextTranslator translator, IDialogService dialogService)
        {
            _resources = resources;

            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;

            _translator = translator;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Fills Parameters asynchronously: with a connected device and a loaded configuration,
        /// only parameters that some entry in parameterAccess can access for the current locale are
        /// read; otherwise Parameters becomes an empty collection. complete runs in both branches,
        /// but in the connected case only from the read callback, so callers should wait for it
        /// rather than assume Parameters is ready when this method returns.
        /// </summary>
        public void RefreshSettings(List<AccessLevel> parameterAccess, Action complete)
        {
            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                var access = parameterAccess;
                var culture = this._resources.SelectedLocale;

                // A parameter is kept when any access level grants it, so an empty parameterAccess
                // sends an empty list to ReadParameters.
                var parameterList =
                    _connectionManager.MachineConfig.Parameters.Where(
                        p => access.Any(pa => pa.CanAccessParameter(p, culture)))
                        .ToList();

                _connectionManager.ConfigAPI.ReadParameters(parameterList, (List<Parameter> parameters) =>
                {
                    // Rows are sorted by ParameterNumber. A row is editable only when a single
                    // access level both grants the parameter and has Write permission. For
                    // example, a Read level that covers the parameter plus a Write level that does
                    // not leaves the row read-only.
                    this.Parameters = new BindableCollection<ParameterViewModel>(
                        parameters.OrderBy(p => p.ParameterNumber)
                                .Select(parameter => new ParameterViewModel(parameter, access.Any(pa => pa.CanAccessParameter(parameter, culture) && pa.Permission == AccessPermission.Write))
                                {
                                    // Password-protected rows start locked unless Unlocked is
                                    // already true; the Unlocked setter later applies this same
                                    // rule again to every row.
                                    Locked = parameter.RequiresPassword && !Unlocked
                                })
                        );
                    complete();

                });
            }
            else
            {
                this.Parameters = new BindableCollection<ParameterViewModel>();
                complete();
            }
        }

        /// <summary>
        /// Checks only editable rows, in two passes: each row's own Validate first, then converting
        /// each row into its Parameter and rejecting any whose ActualValue is null. Both failures
        /// show the same translated prompt and return false. The second pass changes the Parameter
        /// objects, so once it runs they hold the edited values.
        /// </summary>
        public bool Validate()
        {
            var parameters = Parameters.Where(p => p.CanEdit).ToList();
            if (!parameters.All(p => p.Validate()))
            {
                _dialogService.ShowPrompt(
                        _translator.GetTranslation("Messages.MakeSureAllParametersAreEntered", "Please make sure all parameters have been entered correctly.")
                    );
                return false;
            }

            var list = parameters.Select(parameterViewModel => UpdateParameterValue(parameterViewModel)).ToList();
            if (list.Any(p => p.ActualValue == null))
            {
                _dialogService.ShowPrompt(
                    _translator.GetTranslation("Messages.MakeSureAllParametersAreEntered", "Please make sure all parameters have been entered correctly.")
                    );
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes every editable row in a single ConfigAPI call after copying editor values into
        /// each Parameter; it does not call Validate itself. In the callback, a false status raises
        /// an application fault and each editable row's ValueIsUpdated is set to the status.
        /// HasChanges and the key-cycle warning happen whether or not the write succeeded, and only
        /// then does complete run.
        /// </summary>
        public void WriteAllParameters(Action complete)
        {
            var list = Parameters.Where(p => p.CanEdit).Select(parameterViewModel => UpdateParameterValue(parameterViewModel)).ToList();

            this._connectionManager.ConfigAPI.WriteParameters(list, (bool status) =>
            {
                if (!status)
                {
                    this._eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ConfigurationProgrammingErrorOccurred", "Configuration programming error occurred."));
                }
                foreach (var parameterModel in Parameters.Where(p => p.CanEdit))
                {
                    parameterModel.ValueIsUpdated = status;
                }
                this.HasChanges = true;
                this._eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                complete();
            });
        }

        /// <summary>
        /// Single-row form of WriteAllParameters. Rows that cannot be edited are ignored, and
        /// invalid input shows the prompt and writes nothing. There is no completion callback, so
        /// callers cannot tell when the write finishes.
        /// </summary>
        public void WriteSingleParameter(ParameterViewModel parameterViewModel)
        {
            if (parameterViewModel.CanEdit)
            {
                if (!parameterViewModel.Validate())
                {
                    _dialogService.ShowPrompt(
                        _translator.GetTranslation("Messages.MakeSureAllParametersAreEntered", "Please make sure all parameters have been entered correctly.")
                        );
                    return;
                }
                var list = new List<Parameter>() { UpdateParameterValue(parameterViewModel) };

                this._connectionManager.ConfigAPI.WriteParameters(list, (bool status) =>
                {
                    if (!status)
                    {
                        this._eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ConfigurationProgrammingErrorOccurred", "Configuration programming error occurred."));
                    }

                    parameterViewModel.ValueIsUpdated = status;
                    this._eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                    this.HasChanges = true;
                });
            }
        }

        /// <summary>
        /// Reads one parameter again from the device. The result is matched by Name, so if the
        /// device returns nothing with that name the row keeps its current value and ValueIsUpdated
        /// is left unchanged. Refresh runs in either case so the view rebinds.
        /// </summary>
        public void ReadSingleParameter(ParameterViewModel parameterViewModel)
        {
            var list = new List<Parameter>() { parameterViewModel.Parameter };
            this._connectionManager.ConfigAPI.ReadParameters(list, (List<Parameter> parameters) =>
            {
                var p = parameters.FirstOrDefault(cp => cp.Name == parameterViewModel.Parameter.Name);
                if (p != null)
                {
                    parameterViewModel.SetParameter(p);
                    parameterViewModel.ValueIsUpdated = false;
                }
                parameterViewModel.Refresh();
            });
        }


        /// <summary>
        /// Copies the row's visible editor into its Parameter. The value is reset to default first,
        /// so a row with none of the four editors visible returns its Parameter at the default
        /// value. Text and checkbox rows parse ActualValue, and dropdown rows parse the selected
        /// entry's Value. Array rows first push each child editor into its ParameterValue and then
        /// set the whole array from those values.
        /// </summary>
        Parameter UpdateParameterValue(ParameterViewModel parameterViewModel)
        {
            parameterViewModel.Parameter.SetDefaultValue();
            if (parameterViewModel.TextEntryIsVisible || parameterViewModel.CheckboxEntryIsVisible)
            {
                //update the parameter value from the text entry
                parameterViewModel.Parameter.SetValueFromString(parameterViewModel.ActualValue);
            }
            else if (parameterViewModel.ValuesIsVisible)
            {
                //update the parameter value from the combobox
                parameterViewModel.Parameter.SetValueFromString(parameterViewModel.SelectedValue.Value);
            }
            else if (parameterViewModel.ArrayEntryIsVisible)
            {
                foreach (var child in parameterViewModel.ArrayContent)
                {
                    UpdateParameterValueValue(child);
                }
                parameterViewModel.Parameter.SetArrayValues(parameterViewModel.ArrayContent.Select(a => a.ParameterValue).ToList());
            }

            return parameterViewModel.Parameter;
        }

        /// <summary>
        /// Recursive helper for array children: it writes editor contents straight into the child's
        /// ParameterValue.Value instead of going through a Parameter. A null child, or one without
        /// a ParameterValue, is skipped together with any nested children it has.
        /// </summary>
        void UpdateParameterValueValue(ParameterViewModel parameterViewModel)
        {
            if (parameterViewModel == null || parameterViewModel.ParameterValue == null)
            {
                return;
            }
            if (parameterViewModel.TextEntryIsVisible || parameterViewModel.CheckboxEntryIsVisible)
            {
                //update the parameter value from the text entry
                parameterViewModel.ParameterValue.Value = parameterViewModel.ActualValue;
            }
            else if (parameterViewModel.ValuesIsVisible)
            {
                //update the parameter value from the combobox
                parameterViewModel.ParameterValue.Value = parameterViewModel.SelectedValue.Value;
            }
            else if (parameterViewModel.ArrayEntryIsVisible)
            {
                foreach (var child in parameterViewModel.ArrayContent)
                {
                    UpdateParameterValueValue(child);
                }
            }
        }

        /// <summary>
        /// A real change recomputes Locked for every existing row. Password rows are locked while
        /// Unlocked is false and opened when it is true, and all other rows are set to unlocked
        /// either way. Assigning the current value does nothing. If Parameters is still null,
        /// RefreshSettings applies the flag when it builds the rows.
        /// </summary>
        public bool Unlocked
        {
            get
            {
                return _Unlocked;
            }
            set
            {
                if (_Unlocked != value)
                {
                    _Unlocked = value;
                    NotifyOfPropertyChange(() => Unlocked);

                    if (this.Parameters != null)
                    {
                        foreach (var param in this.Parameters)
                        {
                            // Locks or unlocks only rows that require a password.
                            param.Locked = param.Parameter.RequiresPassword && !value;
                        }
                    }
                }
            }
        }
        private bool _Unlocked;

        public BindableCollection<ParameterViewModel> Parameters
        {
            get
            {
                return _Parameters;
            }
            set
            {
                if (_Parameters != value)
                {
                    _Parameters = value;
                    NotifyOfPropertyChange(() => Parameters);
                }
            }
        }
        private BindableCollection<ParameterViewModel> _Parameters;

        /// <summary>
        /// WarningRowHeight is derived from this flag, so it is notified as well.
        /// </summary>
        public bool HasChanges
        {
            get
            {
                return _HasChanges;
            }
            set
            {
                if (_HasChanges != value)
                {
                    _HasChanges = value;
                    NotifyOfPropertyChange(() => HasChanges);
                    NotifyOfPropertyChange(() => WarningRowHeight);
                }
            }
        }
        private bool _HasChanges;
        /// <summary>
        /// Returns 0 until HasChanges becomes true, and 216 after that.
        /// </summary>
        public int WarningRowHeight
        {
            get
            {
                if (this.HasChanges == false)
                {
                    return 0;
                }
                return 216;
            }
        }

        /// <summary>
        /// True when at least one row needs a password and the user has permission to edit it;
        /// false when Parameters is null or empty.
        /// </summary>
        public bool RequiresPassword
        {
            get
            {
                if (this.Parameters != null)
                {
                    return this.Parameters.Any(p => p.Parameter.RequiresPassword && p.HasPermissionToEdit);
                }
                return false;
            }
        }

    }
}

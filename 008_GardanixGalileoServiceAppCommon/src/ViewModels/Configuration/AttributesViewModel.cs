/*
 * Presents a machine configuration's attributes as selectable SAP-coded options, reads their
 * current values from a USB-connected machine and writes chosen values back. RefreshAttributes
 * builds the Parameters collection of MultiSAPAttributeViewModel items, filtered by access level
 * and locale. ReadAllParameters or ReadSingleParameter then reads machine parameters and marks the
 * matching option on each item. Selections made while loading are stored in
 * _initialParameterValues, and once _finishedLoading is set, later selections are compared against
 * them to enable per-item updates. GetMachineParameters turns selections into
 * MachineBarcodeParameter entries, which WriteParameters merges by parameter number, writes
 * through ConfigAPI and, when needed, follows with a drive profile write.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.API.IDrive;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    /// <summary>
    /// Subscribes itself to the event aggregator outside design mode, so connection events replace
    /// _config, and every later method that reads _config sees whatever config the last event left.
    /// </summary>
    public class AttributesViewModel : PropertyChangedBase, IHandle<DeviceConnectedEvent>, IHandle<DeviceDisconnectedEvent>
    {
        #region Fields

        private IApplicationResourcesManager _resources;
        private IApplicationOptionsProvider _options;
        /// <summary>
        /// Replaced by the Handle methods on connect and disconnect; a disconnect leaves an empty
        /// MachineConfig rather than null.
        /// </summary>
        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;

        /// <summary>
        /// False while RefreshAttributes rebuilds items and until a read callback ends; while
        /// false, SelectedValue changes are stored as initial values instead of enabling
        /// CanUpdateSingle.
        /// </summary>
        private bool _finishedLoading;
        /// <summary>
        /// Keyed by item DisplayName, holding the SAPValueCodes list of the selection taken as the
        /// machine's current state, or null when no option matched; items that share a DisplayName
        /// share one entry.
        /// </summary>
        private readonly Dictionary<string, List<string>> _initialParameterValues;
        #endregion

        #region Events

        /// <summary>
        /// Raised only by WriteSingleParameter: Started before the write begins, Completed only
        /// when the write succeeds.
        /// </summary>
        public event EventHandler WritingSingleParameterStarted;
        public event EventHandler WritingSingleParameterCompleted;

        #endregion Events

        #region Constructors

        /// <summary>
        /// The canUpdateSingle argument is not stored; RefreshAttributes takes its own flag.
        /// </summary>
        public AttributesViewModel(MachineConfig config,
                                   IApplicationResourcesManager resources,
                                   USBConnectionManager connectionManager,
                                   IEventAggregator eventAggregator,
                                   ITextTranslator translator,
                                   bool canUpdateSingle,
                                   IApplicationOptionsProvider optionsProvider,
                                   IDialogService dialogService)
        {
            _config = config;
            _resources = resources;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _options = optionsProvider;
            _dialogService = dialogService;
            // Subscription is skipped in design mode, so there the Handle methods are never
            // reached through the aggregator.
            if (!PlatformProvider.Current.InDesignMode)
            {
                _eventAggregator.Subscribe(this);
            }
            _initialParameterValues = new Dictionary<string, List<string>>();
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Builds one MachineBarcodeParameter per SAP value code that a selected option resolves
        /// to, for each attribute the user may write. Attributes with no matching item or no
        /// selection add nothing. Example: an item with field codes A and B whose selected value
        /// has codes X and Y; the first feature whose codes all lie in {X, Y} is used, and for each
        /// of A and B, every feature code found among that field's SAP attribute values adds one
        /// entry.
        /// </summary>
        public List<MachineBarcodeParameter> GetMachineParameters()
        {
            var allSAPOptions = _resources.GetAllSAPOptions();
            var machineParameters = new List<MachineBarcodeParameter>();

            foreach (var attribute in _config.Attributes)
            {
                // This view uses MultiSAPAttributeViewModel to combine multiple SAP codes
                // into a single view model; e.g. Max Liquid is one VM containing three codes,
                // which we need so that those three codes get combined into a single parameter.
                // Then we find the VM whose field codes match the current attribute.
                int accessLevel;
                if (!int.TryParse(attribute.AccessLevel, out accessLevel))
                {
                    // Default to the highest access level if number is bad.
                    accessLevel = 1;
                }
                // Write access, not read access, decides inclusion here, so attributes shown
                // read-only are never written.
                var writeAccess = _options.AdvancedParameterAccess.FirstOrDefault(
                    p => p.Permission == AccessPermission.Write);
                if (writeAccess != null && writeAccess.MaxAccessLevel >= accessLevel &&
                    CanAccessLocaleAttribute(attribute))
                {
                    // Takes the first item whose field codes are all among the attribute's SAP
                    // codes.
                    var selectedParameter = Parameters.FirstOrDefault(p => p.SAPFieldCodes.All(c => attribute.SAPCodes.Contains(c)));

                    if (selectedParameter != null && selectedParameter.SelectedValue != null)
                    {
                        foreach (var sapFieldCode in selectedParameter.SAPFieldCodes)
                        {
                            // For each field code the first SAP option that defines it is used. If
                            // no option defines the code, the result is null and the code is skipped.
                            var sapAttribute =
                                allSAPOptions
                                .Select(s => s.SAPAttributes.FirstOrDefault(p => p.SAPFieldCode == sapFieldCode))
                                .FirstOrDefault(a => a != null);

                            if (sapAttribute != null)
                            {
                                // The first feature whose codes all appear in the selected value's
                                // codes is taken; later features that also qualify are ignored.
                                var feature =
                                    attribute.Features.FirstOrDefault(
                                        f => f.Codes.All(c => selectedParameter.SelectedValue.SAPValueCodes.Contains(c)));

                                // Features without parameters produce no entries, so choosing such
                                // an option writes nothing for this attribute.
                                if (feature != null && feature.Parameters != null && feature.Parameters.Any())
                                {
                                    // If feature has only one code, there should only be one parameter.
                                    // Otherwise, we have to get multiple codes
                                    foreach (var sapValueCode in feature.Codes)
                                    {
                                        var sapValue = sapAttribute.Values.FirstOrDefault(v => v.SAPValueCode == sapValueCode);
                                        if (sapValue != null)
                                        {
                                            machineParameters.Add(new MachineBarcodeParameter
                                            {
                                                MachineAttribute = attribute,
                                                SAPAttribute = sapAttribute,
                                                SAPValue = sapValue,
                                                Feature = feature,
                                                BarcodeString = sapValueCode
                                            });
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Empty when the config has no attributes or nothing is both selected and writable.
            return machineParameters;
        }

        /// <summary>
        /// Without a connection or config the list is emptied and complete runs at once; otherwise
        /// complete runs from the read callback.
        /// </summary>
        public void ReadAllParameters(Action complete)
        {
            if (this._connectionManager.IsConnected && this._config != null)
            {
                // Gathers the parameter numbers of every attribute, deduplicated, so each is read
                // once.
                var parameterNumbers = this._config.Attributes.SelectMany(a => a.GetDistinctParameterNumbers()).Distinct().ToList();
                ReadParameters(parameterNumbers, complete);
            }
            else
            {
                this.Parameters = new BindableCollection<MultiSAPAttributeViewModel>();
                complete();
            }
        }

        /// <summary>
        /// Reads only the parameters of attributes whose SAP codes all appear among the item's
        /// field codes; the completion is a no-op, and the read callback still updates
        /// SelectedValue and sets _finishedLoading.
        /// </summary>
        public void ReadSingleParameter(MultiSAPAttributeViewModel vm)
        {
            var attributes =
                this._config.Attributes.Where(
                    a => a.SAPCodes.All(c => vm.SAPFieldCodes.Contains(c)));

            if (attributes != null)
            {
                var parameterNumbers = attributes.SelectMany(a => a.GetDistinctParameterNumbers()).Distinct().ToList();
                ReadParameters(parameterNumbers, () => { });
            }
        }

        /// <summary>
        /// Reads the config parameters whose numbers are listed, then in the callback sets
        /// SelectedValue on each item tied to an attribute that uses any of those numbers. Numbers
        /// with no entry in _config.Parameters are not requested.
        /// </summary>
        private void ReadParameters(List<uint> parameterNumbers, Action complete)
        {
            // The dictionary serves only as a lookup set of parameter numbers.
            var parameterNumbersToRead = parameterNumbers.Distinct().ToDictionary(k => k, k => k);
            var parametersToRead =
                this._config.Parameters.Where(p => parameterNumbersToRead.ContainsKey(p.ParameterNumber)).ToList();

            _connectionManager.ConfigAPI.ReadParameters(
                parametersToRead,
                fromMachine =>
                {
                    // Loop through attributes with SAP codes
                    // Set the current SAP value based on the read parameters that
                    // we sent to the machine
                    foreach (var attr in _config.Attributes)
                    {
                        // Attributes untouched by this read are skipped, so a single-item read
                        // leaves other items as they were.
                        if (attr.GetDistinctParameterNumbers().Any(n => parameterNumbersToRead.ContainsKey(n)))
                        {
                            var parameterToSet = this.Parameters.FirstOrDefault(p => p.SAPFieldCodes.All(c => attr.SAPCodes.Contains(c)));
                            if (parameterToSet != null)
                            {
                                var wasFound = false;
                                // Every feature is tested; when several match, each later one
                                // overwrites SelectedValue, so the last matching feature in list
                                // order decides.
                                foreach (var feature in attr.Features)
                                {
                                    // A feature matches only when each of its parameters came back
                                    // from the machine and the actual value equals the feature
                                    // value converted with GetValueFromString; a feature with an
                                    // empty parameter list matches.
                                    var valueDoesMatch = feature.Parameters.All(fp =>
                                    {
                                        var parameter = fromMachine.FirstOrDefault(f => f.ParameterNumber == fp.ParameterNumber);

                                        if (parameter == null)
                                        {
                                            Gardanix.Galileo.Library.Debugging.DebugMessage.Log(Gardanix.Galileo.Library.Debugging.DebugMessageType.Info, $"*** Read parameter failed: unknown parameter ID {fp.ParameterNumber}. ***", null);
                                            return false;
                                        }

                                        // Array values are compared element by element and in
                                        // order with SequenceEqual, since Equals on two arrays
                                        // compares references.
                                        if (parameter.DataType == "Array")
                                        {
                                            // Determine for sure if arrays contain the same values and sequence
                                            if (parameter != null && parameter.ActualValue != null)
                                            {
                                                var aObject = parameter.ActualValue as object[];
                                                var bObject = parameter.GetValueFromString(fp.Value) as object[];

                                                if (aObject != null && bObject != null && aObject.SequenceEqual(bObject))
                                                {
                                                    return true;
                                                }
                                            }

                                            return false;
                                        }
                                        else
                                        {
                                            return parameter != null && parameter.ActualValue != null && parameter.ActualValue.Equals(parameter.GetValueFromString(fp.Value));
                                        }

                                    });

                                    if (valueDoesMatch)
                                    {
                                        // Picks the item value whose codes all lie in the
                                        // feature's codes; if none does, SelectedValue becomes
                                        // null yet the feature still counts as found.
                                        parameterToSet.SelectedValue = parameterToSet.Values.FirstOrDefault(v => v.SAPValueCodes.All(c => feature.Codes.Contains(c)));
                                        wasFound = true;
                                    }
                                }

                                // No value found! Use default of undefined.
                                if (!wasFound)
                                {
                                    // Recording null as the baseline lets any later non-null
                                    // selection enable single update.
                                    this._initialParameterValues[parameterToSet.DisplayName] = null;
                                    parameterToSet.SelectedValue = null;
                                }
                            }
                        }
                    }
                    // On the first read after RefreshAttributes the SelectedValue changes above
                    // happen while this is still false, so they are stored as initial values
                    // rather than treated as user edits.
                    this._finishedLoading = true;
                    complete();
                });
        }

        /// <summary>
        /// On success each item flagged CanUpdateSingle takes its current selection as the new
        /// initial value and is marked updated; on failure no item is reset. The status reaches
        /// complete either way.
        /// </summary>
        public void WriteAllParameters(Action<bool> complete)
        {
            var machineParameters = this.GetMachineParameters();
            WriteParameters(machineParameters, status =>
            {
                // Clear initial values and CanUpdatesingle for any items that will be updated
                if (status)
                {
                    foreach (var param in this.Parameters.Where(p => p.CanUpdateSingle))
                    {
                        this._initialParameterValues[param.DisplayName] = param.SelectedValue?.SAPValueCodes;
                        param.CanUpdateSingle = false;
                        param.ValueIsUpdated = true;
                    }
                }
                complete(status);
            });
        }

        /// <summary>
        /// Merges feature parameters by number, checks whether a drive profile must also be
        /// written, writes the merged set through ConfigAPI, then finishes through the profile
        /// write or directly. A feature parameter whose number is absent from _config.Parameters
        /// aborts the whole call with complete(false) before anything is sent or prompted.
        /// </summary>
        private void WriteParameters(List<MachineBarcodeParameter> machineParameters, Action<bool> complete)
        {
            var featureParameters = machineParameters.SelectMany(r => r.FeatureParameters).ToList();

            // Need to combine these together to remove duplicates (multiple options can have the
            // same parameter with the same value, options may overlap parameter values, etc.);
            // doing it this way ensures that multiple options can have settings for the same
            // parameter, but the last one in the list gets set at the end - absolute control
            // once the user has selected the options.
            var parametersToWrite = new Dictionary<uint, Parameter>();
            foreach (var parameterFromBarcode in featureParameters)
            {
                var parameter = _config.Parameters.FirstOrDefault(p => p.ParameterNumber == parameterFromBarcode.ParameterNumber);

                if (parameter == null)
                {
                    Gardanix.Galileo.Library.Debugging.DebugMessage.Log(Gardanix.Galileo.Library.Debugging.DebugMessageType.Info, $"*** Write parameter failed: unknown parameter ID {parameterFromBarcode.ParameterNumber}. ***", null);
                    complete(false);
                    return;
                }

                // AutoSend is taken from the feature parameter and stored on the config Parameter
                // object itself; a parameter whose AutoSend is false is not added to the write
                // set.
                parameter.AutoSend = parameterFromBarcode.AutoSend;
                if (parameter != null && parameter.AutoSend)
                {
                    // Each parameter number is kept once. Later feature parameters with the
                    // same number overwrite the earlier value, so the last one applies.
                    parameter.SetValueFromFeatureParameter(parameterFromBarcode);
                    parametersToWrite[parameter.ParameterNumber] = parameter;
                }
            }

            // Need to know whether to update iDrive profile if we have updates
            var readyToWriteParameters = machineParameters.Join(this.Parameters, (mp => mp.MachineAttribute), (p => p.MachineAttribute), ((mp, p) => new { MachineParameter = mp, CanUpdateSingle = p.CanUpdateSingle }));
            // Only entries whose item currently has CanUpdateSingle set are passed to the profile
            // check; entries are linked to items through MachineAttribute.
            var commandsToSend = CheckIDriveUpdate(readyToWriteParameters.Select(mp => mp.CanUpdateSingle ? mp.MachineParameter : null).Where(mp => mp != null).ToList(), out IDriveConfig iDriveProfile, out IDriveProgrammer iDriveProgrammer);

            // The prompt is shown before the parameter write starts.
            if (commandsToSend)
            {
                // The second argument is the default text handed to the translator with the key.
                _dialogService.ShowPrompt(String.Format(this._translator.GetTranslation("Messages.IDriveProfileWillBeUpdatedFormat", "Note! The configuration changes will cause the {0} iDrive profile to be written to the machine."), iDriveProfile.ProfileName));
            }

            this._connectionManager.ConfigAPI.WriteParameters(
                parametersToWrite.Values.ToList(),
                status =>
                {
                    // A failed write raises an application fault, but the flow goes on, and a due
                    // profile write still runs.
                    if (!status)
                    {
                        _eventAggregator.RaiseApplicationFault(this._translator.GetTranslation("Messages.ConfigurationProgrammingErrorOccurred", "Configuration programming error occurred."));
                    }
                    // When the profile is written, overall success needs both the parameter write
                    // and an iDrive status other than Error. HasChanges and the key cycle
                    // warning are then left to the caller's own callback.
                    if (commandsToSend)
                    {
                        iDriveProgrammer.WriteIDriveConfig(iDriveProfile,
                            iDriveStatus => complete(status && iDriveStatus != IDriveCompletionStatus.Error));
                    }
                    else
                    {
                        HasChanges = true;
                        _eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                        complete(status);
                    }
                });
        }

        /// <summary>
        /// Writes only the entries whose attribute has the same Name as the item's attribute. With
        /// no selection or no write access the list is empty, and an empty set is written. Nothing
        /// is reset on failure, and the Completed event fires only on success.
        /// </summary>
        public void WriteSingleParameter(MultiSAPAttributeViewModel vm)
        {
            var machineParameters = this.GetMachineParameters().Where(p => p.MachineAttribute.Name == vm.MachineAttribute.Name).ToList();
            if (WritingSingleParameterStarted != null)
            {
                WritingSingleParameterStarted.Invoke(this, new EventArgs());
            }
            this.WriteParameters(machineParameters, status =>
            {
                if (status)
                {
                    vm.ValueIsUpdated = true;
                    HasChanges = true;
                    _eventAggregator.PublishOnCurrentThread(new ShowKeyCycleWarningEvent());
                    if (WritingSingleParameterCompleted != null)
                    {
                        WritingSingleParameterCompleted.Invoke(this, new EventArgs());
                    }
                    this._initialParameterValues[vm.DisplayName] = vm.SelectedValue?.SAPValueCodes;
                    vm.CanUpdateSingle = false;
                }
            });
        }

        /// <summary>
        /// Rebuilds Parameters from scratch; _initialParameterValues is not cleared, so entries
        /// from before the rebuild remain under their display names.
        /// </summary>
        public void RefreshAttributes(bool canUpdateSingle)
        {
            this._finishedLoading = false;
            var allAttributes = SAPAttributeViewModel.GetDictionary(_resources, canUpdateSingle);
            this.Parameters = new BindableCollection<MultiSAPAttributeViewModel>();

            // The attribute named Model is never shown.
            foreach (var attr in this._config.Attributes.Where(a => a.Name != "Model"))
            {
                // Must have parameters to set in order to be visible.
                int accessLevel;
                Gardanix.Galileo.ServiceApp.Common.Providers.AccessLevel readAccess;
                Gardanix.Galileo.ServiceApp.Common.Providers.AccessLevel writeAccess;

                if (!int.TryParse(attr.AccessLevel, out accessLevel))
                {
                    // Default to the highest access level if number is bad.
                    accessLevel = 1;
                }
                readAccess = this._options.AdvancedParameterAccess.FirstOrDefault(p => p.Permission == AccessPermission.Read);
                writeAccess = this._options.AdvancedParameterAccess.FirstOrDefault(p => p.Permission == AccessPermission.Write);

                // Visibility needs read access at the attribute's level and a matching locale;
                // write access only controls UpdateSingleIsVisible.
                if (readAccess != null && readAccess.MaxAccessLevel >= accessLevel &&
                    this.CanAccessLocaleAttribute(attr))
                {
                    if (attr.Features.Any(f => f.Parameters != null && f.Parameters.Any()))
                    {
                        // Maps each SAP code to its view model; codes missing from the dictionary
                        // are dropped, which the count check below catches.
                        var attributesForSAP =
                            attr.SAPCodes.Where(c => allAttributes.ContainsKey(c))
                                .Select(c => allAttributes[c])
                                .ToList();

                        // All codes must be found in order to display this attribute.
                        if (attributesForSAP.Count == attr.SAPCodes.Count)
                        {
                            var multiParam = new MultiSAPAttributeViewModel(attributesForSAP, attr)
                            {
                                EventAggregator = _eventAggregator
                            };
                            if (writeAccess == null || writeAccess.MaxAccessLevel < accessLevel)
                            {
                                multiParam.UpdateSingleIsVisible = false;
                            }
                            this.Parameters.Add(multiParam);
                            // Every property change republishes CanContinue; only SelectedValue
                            // changes touch the initial-value bookkeeping.
                            multiParam.PropertyChanged += (s, e) =>
                            {
                                this.CheckCanContinue();

                                if (e.PropertyName == "SelectedValue")
                                {
                                    var vm = (MultiSAPAttributeViewModel)s;

                                    // Enable updating if there are changes between initial values and new values.
                                    if (this._finishedLoading)
                                    {
                                        // Enables single update when a baseline exists, a value is
                                        // selected and its code list differs from the baseline;
                                        // the != compares the list references, not their contents.
                                        vm.CanUpdateSingle = this._initialParameterValues.ContainsKey(vm.DisplayName) && vm.SelectedValue != null 
                                            && vm.SelectedValue.SAPValueCodes != this._initialParameterValues[vm.DisplayName];
                                        // Stays true only after a write has set HasChanges and
                                        // while the item has no pending change.
                                        vm.ValueIsUpdated = this.HasChanges && !vm.CanUpdateSingle;
                                    }
                                    else
                                    {
                                        // Before loading finishes, each selection, including null,
                                        // becomes the baseline.
                                        this._initialParameterValues[vm.DisplayName] = vm.SelectedValue?.SAPValueCodes;
                                    }
                                }
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Check the within config and if any of the items will be checked then compare the changes
        /// with the machine's current profile.
        /// </summary>
        /// <param name="machineParameters">Only items to check.</param>
        /// <param name="iDriveProfile">Profile matching.</param>
        /// <param name="iDriveProgrammer">Iniated profile.</param>
        private bool CheckIDriveUpdate(List<MachineBarcodeParameter> machineParameters, out IDriveConfig iDriveProfile, out IDriveProgrammer iDriveProgrammer)
        {
            // Need to add some dummy stuffers to make sure that we get a default profile
            // in case none of the attributes change the drive type.
            var additionalParametersToWrite = new List<MachineBarcodeParameter>
            {
                IDriveProgrammer.FakeDriveTypeParameter
            };

            // Determine if IDrive config needs to be updated based on all parameters to be written
            var iDriveAccess = this._options.IDriveProfileAccess;
            // Profile IDs of zero or below mean the feature carries no profile and are ignored.
            var iDriveProfileIDs =
                machineParameters
                    .Where(p => p.Feature.IDriveProfileID > 0)
                    .Select(p => p.Feature.IDriveProfileID)
                    .ToList();
            // The first profile in config order that the options allow and that some feature
            // requests is chosen; other requested profiles are ignored.
            iDriveProfile =
                this._config.IDriveConfigs.FirstOrDefault(
                    p => iDriveAccess.CanAccessIDriveConfig(p) && iDriveProfileIDs.Contains(p.ProfileID));
            // The programmer is created even when no profile is found, so both out values are
            // always set.
            iDriveProgrammer = new IDriveProgrammer(this._config, this._connectionManager, machineParameters.Concat(additionalParametersToWrite));

            // A profile write is needed only when a profile was found, its ID differs from the
            // machine's current profile ID, and the programmer reports that it should be written.
            return iDriveProfile != null && iDriveProfile.ProfileID != this._connectionManager.IDriveProfileID && iDriveProgrammer.ShouldWriteIDriveConfig(iDriveProfile);
        }

        /// <summary>
        /// Checks regional settings.
        /// </summary>
        /// <param name="attribute">The attribute with the allowed locales.</param>
        /// <returns>True if can access attribute in region.</returns>
        private bool CanAccessLocaleAttribute(MachineAttribute attribute)
        {
            // An attribute with no locale list is visible everywhere; otherwise the selected
            // locale's two-letter language code must be in the list.
            if (!attribute.AllowedLocalesList.Any())
            {
                return true;
            }
            else
            {
                return attribute.AllowedLocalesList.Any(l => this._resources.SelectedLocale.TwoLetterISOLanguageName == l);
            }
        }

        /// <summary>
        /// Disconnect will clear the configuration and this list will be empty.
        /// </summary>
        public void Handle(DeviceDisconnectedEvent message)
        {
            this._config = new MachineConfig();
        }

        /// <summary>
        /// Event when connected will get the config.
        /// </summary>
        public void Handle(DeviceConnectedEvent message)
        {
            // Takes the connection manager's config, which may differ from the one given to the
            // constructor; Parameters is not rebuilt here.
            this._config = this._connectionManager.MachineConfig;
        }

        /// <summary>
        /// Runs on every property change of any item, publishing the current CanContinue on the
        /// calling thread.
        /// </summary>
        private void CheckCanContinue()
        {
            this._eventAggregator.PublishOnCurrentThread(new CanContinueEvent(CanContinue));
        }
        #endregion

        #region Properties

        /// <summary>
        /// Parameters must have been set by RefreshAttributes or ReadAllParameters before this is
        /// read; an empty collection yields true.
        /// </summary>
        public bool CanContinue => Parameters.All(p => p.SelectedValue != null);

        private BindableCollection<MultiSAPAttributeViewModel> _Parameters;

        public BindableCollection<MultiSAPAttributeViewModel> Parameters
        {
            get { return _Parameters; }
            set
            {
                if (_Parameters != value)
                {
                    _Parameters = value;
                    NotifyOfPropertyChange(() => Parameters);
                }
            }
        }

        private bool _HasChanges;

        /// <summary>
        /// Only ever set to true in this class; a change also notifies WarningRowHeight, which
        /// derives from it.
        /// </summary>
        public bool HasChanges
        {
            get { return _HasChanges; }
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

        /// <summary>
        /// 216 while HasChanges is true, otherwise 0, which collapses the warning row.
        /// </summary>
        public int WarningRowHeight => this.HasChanges ? 216 : 0;

        #endregion Properties
    }
}

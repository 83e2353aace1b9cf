/*
 * Wraps one machine configuration parameter, or one value nested inside an Enum or Array
 * parameter, for editing. It keeps a scaled, formatted text (BoundValue) for the UI and derives
 * the descaled text (ActualValue) to send back. Top-level items load from a Parameter through
 * SetParameter. Each nested ParameterValue becomes a child that points to its parent and shares
 * the parent's Parameter, forming a tree whose ValueIsUpdated changes travel up to every ancestor.
 * DataType picks the visible editor and the validation rule, and editing needs HasPermissionToEdit
 * without Locked.
 */
using System;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Configuration
{
    public class ParameterViewModel : PropertyChangedBase
    {
        #region Member Variables

        /// <summary>
        /// Null for a top-level parameter and set for nested values; ButtonColumnWidth and
        /// ValueIsUpdated depend on it.
        /// </summary>
        private ParameterViewModel _parent;
        /// <summary>
        /// Scaled, formatted text shown and edited in the UI; ActualValue derives the descaled text
        /// from it.
        /// </summary>
        private string _BoundValue;
        private ParameterValue _SelectedValue;
        private BindableCollection<ParameterViewModel> _ArrayContent;
        private bool _UpdateSingleIsVisible;
        private bool _BorderIsVisible;
        private bool _ValueIsUpdated;
        private bool _WarningImageIsVisible;
        private bool _HasPermissionToEdit;
        private bool _Locked;

        #endregion Member Variables

        #region Constructors

        /// <summary> Used for values in an Enum or Array (parameter with data type is Enum|Array) </summary>
        public ParameterViewModel(ParameterViewModel parent, ParameterValue value, bool hasPermissionToEdit)
        {
            // parent must not be null, since its Parameter is read next; _parent is set first so
            // that ValueIsUpdated changes raised while building reach the parent.
            _parent = parent;
            Parameter = parent.Parameter;
            ParameterValue = value;
            HasPermissionToEdit = hasPermissionToEdit;
            UpdateSingleIsVisible = false;

            Name = value.Name;
            DisplayName = value.DisplayName;
            Values = new BindableCollection<ParameterValue>(value.Values ?? Enumerable.Empty<ParameterValue>());
            // Built recursively: a value whose Values hold further values gets its own children,
            // so arrays nest to any depth; null Values gives an empty list.
            ArrayContent = new BindableCollection<ParameterViewModel>(value.Values == null ? Enumerable.Empty<ParameterViewModel>() : value.Values.Select(v => new ParameterViewModel(this, v, hasPermissionToEdit)));
            DataType = value.DataType;

            // The child's selection is its own value, so an Enum-typed child passes the selection
            // check in Validate.
            SelectedValue = value;
            BoundValue = Format(value.ScaleValue(), this.DataType, value.ScaleFactor);
        }

        /// <summary> Used for a single parameter not in an array </summary>
        public ParameterViewModel(Parameter parameter, bool hasPermissionToEdit)
        {
            // Set before SetParameter so that the CanEdit passed to children reflects this
            // permission; Locked is still false here.
            HasPermissionToEdit = hasPermissionToEdit;
            SetParameter(parameter);
            // The stored flag is further gated by CanEdit in the getter.
            UpdateSingleIsVisible = hasPermissionToEdit;
            BorderIsVisible = true;

            ValueIsUpdated = false;
        }

        #endregion Constructors

        #region Properties

        public Parameter Parameter { get; private set; }
        public ParameterValue ParameterValue { get; set; }

        public string DataType { get; set; }

        public string Name { get; set; }
        public string DisplayName { get; set; }

        public string Units { get; set; }

        public BindableCollection<ParameterValue> Values { get; set; }

        /// <summary>
        /// Loads or reloads from a Parameter: rebuilds Values and the child view models, then picks
        /// the selected value and the formatted text from the parameter's ActualValue.
        /// </summary>
        public void SetParameter(Parameter parameter)
        {
            this.Parameter = parameter;
            this.Name = parameter.Name;
            this.DisplayName = parameter.DisplayName;
            this.Values = new BindableCollection<ParameterValue>(parameter.Values ?? Enumerable.Empty<ParameterValue>());
            // Children receive CanEdit as it is now; later changes to HasPermissionToEdit or
            // Locked on this object are not passed down.
            this.ArrayContent = new BindableCollection<ParameterViewModel>(parameter.Values == null ? Enumerable.Empty<ParameterViewModel>() : parameter.Values.Select(v => new ParameterViewModel(this, v, CanEdit)));
            this.DataType = parameter.DataType;
            this.ValueIsUpdated = false;

            // Update units
            if (parameter.Values != null)
            {
                // Units come from the first value with non-blank units; if none has any, Units
                // keeps its earlier value.
                var v = parameter.Values.FirstOrDefault(v1 => !String.IsNullOrWhiteSpace(v1.Units));
                if (v != null)
                    this.Units = v.Units;
            }

            // Matched by text: an ActualValue of 2 selects the value whose Value is "2". A null
            // ActualValue or no match leaves nothing selected, which fails Validate for an Enum.
            this.SelectedValue = this.Values.FirstOrDefault(v => parameter.ActualValue != null && v.Value == parameter.ActualValue.ToString());

            var scaledValue = parameter.ScaleActualValue();
            // A null scaled value leaves BoundValue as it was, which is null on a first load.
            if (scaledValue != null) BoundValue = Format(scaledValue, DataType, parameter.ScaleFactor);
        }

        #endregion Paramter Values

        #region Validation

        /// <summary>
        /// Checks to see if the BoundValue of this parameter is valid
        /// </summary>
        public bool Validate()
        {
            // Clear warning
            this.WarningImageIsVisible = false;

            // Must enter text
            if (this.TextEntryIsVisible)
            {
                // Check Parameter Value Data Type
                if (this.ParameterValue != null)
                    this.WarningImageIsVisible = !this.ParameterValue.IsValidValue(this.ActualValue);

                // Check Parameter Data Type
                if (this.ParameterValue == null)
                    this.WarningImageIsVisible = !this.Parameter.IsValidValue(this.ActualValue);
            }
            // Must select one
            else if (this.ValuesIsVisible)
            {
                this.WarningImageIsVisible = (this.SelectedValue == null);
            }
            // Must validate children
            else if(this.ArrayEntryIsVisible)
            {
                // Array: valid only if every child validates. All stops at the first failing
                // child, so later children are not re-checked, and this item's own warning stays
                // cleared.
                return this.ArrayContent.All(a => a.Validate());
            }

            // For Boolean and any unlisted data type no branch runs, so the warning stays cleared
            // and the result is true.
            return !this.WarningImageIsVisible;
        }

        #endregion Validation

        #region Display Control

        /// <summary>
        /// Editors are chosen by exact, case-sensitive DataType text; a type not named here shows
        /// none of these editors.
        /// </summary>
        public bool ValuesIsVisible { get { return this.DataType == "Enum"; } }
        public bool TextEntryIsVisible { get { return this.DataType == "String" || this.DataType == "Number"; } }
        public bool CheckboxEntryIsVisible { get { return this.DataType == "Boolean"; } }
        public bool ArrayEntryIsVisible { get { return this.DataType == "Array"; } }

        public int ButtonColumnWidth { get { return this._parent == null ? 160 : 0; } }

        /// <summary>
        /// For example, DisplayName Width with Units mm gives "Width (mm)"; blank Units gives the
        /// name alone.
        /// </summary>
        public string NameAndUnits { get { return String.IsNullOrWhiteSpace(this.Units) ? this.DisplayName : String.Format("{0} ({1})", this.DisplayName, this.Units); } }

        #endregion Display Control

        #region Binding

        // Valid input signifies bound data valid
        private static string Format(object value, string dataType, double scaleFactor)
        {
            if (value == null)
                return "";

            // Numbers with a scale factor below one get a fixed count of decimals, taken from the
            // scale factor.
            if (dataType == "Number" && scaleFactor < 1f)
            {
                const int stringLength = 5;
                var decimalPlaces = scaleFactor.NumberOfDecimalPlaces();
                // "{0:0." is five characters, so padding to five plus the decimal count adds that
                // many zeros: with 2 decimals the pattern is "{0:0.00}", and 12.5 prints as 12.50
                // in the current culture.
                return string.Format(("{0:0.").PadRight(stringLength + decimalPlaces, '0') + "}", Convert.ToDouble(value));
            }

            return value.ToString();
        }

        // Formatted to use scale factor for input
        public string BoundValue
        {
            get { return _BoundValue; }
            set
            {
                // Each change marks the value as not yet written, which also reaches every
                // ancestor, and re-validates.
                if (_BoundValue != value)
                {
                    _BoundValue = value;
                    NotifyOfPropertyChange(() => BoundValue);

                    this.ValueIsUpdated = false;
                    this.Validate();
                }
            }
        }

        // Unformatted to original data input by user
        public string ActualValue
        {
            // Nested values descale with their own ParameterValue and top-level ones with the
            // Parameter; a null result becomes empty text.
            get
            {
                object descaledValue = null;

                if (this.ParameterValue != null)
                    descaledValue = ParameterValue.DescaleValue(BoundValue);
                else
                    descaledValue = Parameter.DescaleValue(BoundValue);

                return (descaledValue ?? "").ToString();
            }
        }

        public ParameterValue SelectedValue
        {
            get { return _SelectedValue; }
            // Validate runs on every set, even when the value is unchanged, so reassigning the
            // same selection refreshes the warning.
            set
            {
                if (_SelectedValue != value)
                {
                    _SelectedValue = value;
                    NotifyOfPropertyChange(() => SelectedValue);

                    this.ValueIsUpdated = false;
                }

                // Check for validation against selection
                Validate();
            }
        }

        public BindableCollection<ParameterViewModel> ArrayContent
        {
            get { return _ArrayContent; }
            set
            {
                if (_ArrayContent != value)
                {
                    _ArrayContent = value;
                    NotifyOfPropertyChange(() => ArrayContent);
                }
            }
        }

        public bool UpdateSingleIsVisible
        {
            // Requires both the stored flag and CanEdit, so changes to HasPermissionToEdit and
            // Locked raise its notice too.
            get { return this._UpdateSingleIsVisible && this.CanEdit; }
            set
            {
                if (_UpdateSingleIsVisible != value)
                {
                    _UpdateSingleIsVisible = value;
                    NotifyOfPropertyChange(() => UpdateSingleIsVisible);
                }
            }
        }

        public bool BorderIsVisible
        {
            get { return this._BorderIsVisible; }
            set
            {
                if (_BorderIsVisible != value)
                {
                    _BorderIsVisible = value;
                    NotifyOfPropertyChange(() => BorderIsVisible);
                }
            }
        }

        public bool ValueIsUpdated
        {
            get { return this._ValueIsUpdated; }
            // The value is passed to the parent even when it is unchanged here, so marking a
            // nested value as updated marks every ancestor up to the top-level parameter.
            set
            {
                if (_ValueIsUpdated != value)
                {
                    _ValueIsUpdated = value;
                    NotifyOfPropertyChange(() => ValueIsUpdated);
                }

                // Update parent
                if (_parent != null)
                    _parent.ValueIsUpdated = value;
            }
        }

        public bool WarningImageIsVisible
        {
            get { return this._WarningImageIsVisible; }
            set
            {
                if (_WarningImageIsVisible != value)
                {
                    _WarningImageIsVisible = value;
                    NotifyOfPropertyChange(() => WarningImageIsVisible);
                }
            }
        }

        public bool HasPermissionToEdit
        {
            get { return _HasPermissionToEdit; }
            set
            {
                if (_HasPermissionToEdit != value)
                {
                    _HasPermissionToEdit = value;
                    NotifyOfPropertyChange(() => HasPermissionToEdit);
                    NotifyOfPropertyChange(() => UpdateSingleIsVisible);
                    NotifyOfPropertyChange(() => CanEdit);
                }
            }
        }

        public bool Locked
        {
            get { return _Locked; }
            set
            {
                if (_Locked != value)
                {
                    _Locked = value;
                    NotifyOfPropertyChange(() => Locked);
                    NotifyOfPropertyChange(() => CanEdit);
                    NotifyOfPropertyChange(() => UpdateSingleIsVisible);
                }
            }
        }

        /// <summary>
        /// For example, permission true with Locked true gives false, which also hides
        /// UpdateSingleIsVisible.
        /// </summary>
        public bool CanEdit => this.HasPermissionToEdit && !this.Locked;

        #endregion Binding
    }
}

/*
 * One component trace row holds a name, a required flag and a change-notifying serial number.
 * Readonly keeps the two visibility flags opposite, so exactly one of the serial-number editor or
 * the viewer is shown.
 */
namespace Gardanix.Galileo.WPF.ViewModels.ComponentTracing
{
    using Caliburn.Micro;
    using System.Windows;

    public class ComponentTraceItemViewModel : PropertyChangedBase
    {
        private string _ComponentSerialNumber;
        private bool _Readonly;
        private bool _SerialNumberEditorIsVisible;
        private bool _SerialNumberViewIsVisible;

        /// <summary>
        /// The fields all start false, so without this call neither the editor nor the viewer would
        /// be visible. The setter syncs the visibility even though the flag itself is unchanged.
        /// </summary>
        public ComponentTraceItemViewModel()
        {
            this.Readonly = false;
        }

        public string ComponentName { get; set; }

        public bool Required { get; set; }

        public string ComponentSerialNumber
        {
            get { return this._ComponentSerialNumber; }
            set
            {
                if (this._ComponentSerialNumber != value)
                {
                    this._ComponentSerialNumber = value;
                    this.NotifyOfPropertyChange(() => this.ComponentSerialNumber);
                }
            }
        }

        public bool Readonly
        {
            get { return this._Readonly; }
            set
            {
                if (this._Readonly != value)
                {
                    this._Readonly = value;
                    this.NotifyOfPropertyChange(() => this.Readonly);
                }

                // This runs outside the change check, so the visibility flags are resynced on
                // every assignment, including a repeated value.
                this.SerialNumberEditorIsVisible = !value;
                this.SerialNumberViewIsVisible = value;
            }
        }

        public bool SerialNumberEditorIsVisible
        {
            get { return this._SerialNumberEditorIsVisible; }
            set
            {
                if (this._SerialNumberEditorIsVisible != value)
                {
                    this._SerialNumberEditorIsVisible = value;
                    this.NotifyOfPropertyChange(() => this.SerialNumberEditorIsVisible);
                }
            }
        }

        public bool SerialNumberViewIsVisible
        {
            get { return this._SerialNumberViewIsVisible; }
            set
            {
                if (this._SerialNumberViewIsVisible != value)
                {
                    this._SerialNumberViewIsVisible = value;
                    this.NotifyOfPropertyChange(() => this.SerialNumberViewIsVisible);
                }
            }
        }
    }
}

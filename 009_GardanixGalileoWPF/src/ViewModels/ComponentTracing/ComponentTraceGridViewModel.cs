namespace Gardanix.Galileo.WPF.ViewModels.ComponentTracing
{
    using System.Collections.Generic;
    using System.Linq;
    using Caliburn.Micro;

    using API.System;
    using Library.Logging;
    using Library.MachineConfiguration;

    /// <summary>
    /// Grid of traceable parts and their serial numbers, shown either as an editable form or as a
    /// read-only view of saved logs.
    /// </summary>
    public class ComponentTraceGridViewModel : PropertyChangedBase
    {
        private BindableCollection<ComponentTraceItemViewModel> _Items;
        private bool _Readonly;

        public BindableCollection<ComponentTraceItemViewModel> Items
        {
            get { return this._Items; }
            set
            {
                if (this._Items != value)
                {
                    this._Items = value;
                    this.NotifyOfPropertyChange(() => this.Items);
                }
            }
        }

        public bool Readonly
        {
            get { return this._Readonly; }
            set
            {
                // Only a real change is pushed down to the rows; the new value is copied to every
                // current row so all of them switch editor and text view together.
                if (this._Readonly != value)
                {
                    this._Readonly = value;
                    this.NotifyOfPropertyChange(() => this.Readonly);

                    if (this.Items != null)
                    {
                        foreach (ComponentTraceItemViewModel item in this.Items)
                        {
                            item.Readonly = value;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets Readonly before building rows so each new row copies the editable state. Components
        /// are dropped when FilterByBarcode returns true, so an option match hides a part. A serial
        /// known to the machine takes priority over one from an earlier log.
        /// </summary>
        public void ShowEditView(List<TraceableComponent> components, List<ComponentTrace> existingLogs, Gardanix.Galileo.API.System.SystemInfo systemInfo, Dictionary<string, string> barcodeOptions)
        {
            // sets the view to editable mode
            this.Readonly = false;

            // Filter components by barcode options
            components = components.Where(c => !this.FilterByBarcode(c, barcodeOptions)).ToList();

            // creates the view model collection
            this.Items = new BindableCollection<ComponentTraceItemViewModel>(components.Select(t => new ComponentTraceItemViewModel
            {
                ComponentName = t.Name,
                Required = t.Required,
                ComponentSerialNumber = GetSerialNumberFromMachine(t.ModuleIDNumber, systemInfo) ?? UseExistingSerialNumber(t, existingLogs),
                Readonly = this.Readonly
            }));
        }

        /// <summary>
        /// Rows built from saved logs are never marked Required, so nothing in the view is
        /// mandatory.
        /// </summary>
        public void ShowLogs(List<ComponentTrace> logs)
        {
            this.Readonly = true;

            this.Items = new BindableCollection<ComponentTraceItemViewModel>(logs.Select(t => new ComponentTraceItemViewModel
            {
                ComponentName = t.ComponentName,
                ComponentSerialNumber = t.ComponentSerialNumber,
                Required = false,
                Readonly = this.Readonly
            }));
        }

        /// <summary>
        /// if the passed in component has an existing log entry then return it's serial number
        /// </summary>
        /// <param name="t"></param>
        /// <param name="existingLogs"></param>
        /// <returns></returns>
        private string UseExistingSerialNumber(TraceableComponent t, List<ComponentTrace> existingLogs)
        {
            // Matches by name only; when several logs share a name, the first one wins.
            ComponentTrace existingLog = existingLogs.FirstOrDefault(e => e.ComponentName == t.Name);

            if (existingLog != null)
            {
                return existingLog.ComponentSerialNumber;
            }

            // Returns an empty string rather than null, so a part without a log still shows an
            // empty editable box.
            return "";
        }

        /// <summary>
        /// if the EOL software knows the serial number of the module/component then use it
        /// </summary>
        /// <param name="moduleID"></param>
        /// <param name="systemInfo"></param>
        /// <returns></returns>
        private string GetSerialNumberFromMachine(byte moduleID, SystemInfo systemInfo)
        {
            // A module serial that is null or whitespace counts as unknown, so the caller falls
            // back to the logged value.
            if (systemInfo != null && systemInfo.Modules.TryGetValue(moduleID, out API.System.Module m) && !string.IsNullOrWhiteSpace(m.SerialNumber))
            {
                return m.SerialNumber;
            }

            // if null then the field will be normal editable text box, otherwise it will be set as text only
            return null;
        }

        /// <summary>
        /// filters or displays components based on the configuration defined by the SAP barcode parameters
        /// </summary>
        /// <param name="component"></param>
        /// <param name="barcodeOptions"></param>
        /// <returns></returns>
        private bool FilterByBarcode(TraceableComponent component, Dictionary<string, string> barcodeOptions)
        {
            // must have required SAP attributes, and the passed in parameters must be available
            if (barcodeOptions == null || component == null || component.RequiredSAPAttributes == null)
            {
                // With no options or no attributes nothing is filtered out, so the component stays
                // visible.
                return false;
            }

            // If the key code is found, and the collection matches the passed in value 
            return component.RequiredSAPAttributes.Any(a => barcodeOptions.ContainsKey(a.SAPFieldCode) && a.Values != null &&
                a.Values.Any(v => barcodeOptions[a.SAPFieldCode] == v.SAPValueCode));
        }
    }
}

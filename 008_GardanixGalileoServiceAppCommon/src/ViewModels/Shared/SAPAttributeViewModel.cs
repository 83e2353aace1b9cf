/*
 * Builds bindable view models for SAP barcode attributes and their possible values. GetDictionary
 * reads every SAP option set from the resources manager and makes one SAPAttributeViewModel per
 * field code, each with its value list and with image paths resolved under the barcode resources
 * folder. MultiSAPAttributeViewModel then merges several of those single-field attributes into one
 * combined attribute driven by a MachineAttribute, turning each feature's code list into a
 * MultiSAPValueViewModel. The shared base class keeps the selected value and derives the image,
 * overlay text and button column width from it.
 */
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared
{
    /// <summary>
    /// Base for attribute view models, where T is the value type. The selected value's image path
    /// and overlay text are exposed directly, so a view can bind to the attribute alone.
    /// </summary>
    public abstract class SAPAttributeViewModelBase<T>: PropertyChangedBase where T : SAPValueViewModelBase
    {
        public string ImagePath
        {
            get
            {
                // Returns null until a value is selected. The SelectedValue setter raises
                // notifications for this property and OverlayText.
                if (SelectedValue == null)
                    return null;
                return SelectedValue.ImagePath;
            }
        }
        public string OverlayText
        {
            get
            {
                if (SelectedValue == null)
                    return null;
                return SelectedValue.OverlayText;
            }
        }
        public int ButtonColumnWidth
        {
            get
            {
                // Gives 160 when the single-update button is visible, otherwise 0 so the column
                // collapses. The UpdateSingleIsVisible setter also notifies this property, so the
                // width follows the flag.
                if (UpdateSingleIsVisible == true)
                    return 160;
                return 0;
            }
        }

        private string _GeneralImagePath;
        public string GeneralImagePath
        {
            get { return _GeneralImagePath; }
            set
            {
                if (_GeneralImagePath != value)
                {
                    _GeneralImagePath = value;
                    NotifyOfPropertyChange(() => GeneralImagePath);
                }
            }
        }


        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        private bool _ValueIsUpdated;
        public bool ValueIsUpdated
        {
            get { return _ValueIsUpdated; }
            set
            {
                if (_ValueIsUpdated != value)
                {
                    _ValueIsUpdated = value;
                    NotifyOfPropertyChange(() => ValueIsUpdated);
                }
            }
        }

        private bool _UpdateSingleIsVisible;
        public bool UpdateSingleIsVisible
        {
            get { return _UpdateSingleIsVisible; }
            set
            {
                if (_UpdateSingleIsVisible != value)
                {
                    _UpdateSingleIsVisible = value;
                    NotifyOfPropertyChange(() => UpdateSingleIsVisible);
                    NotifyOfPropertyChange(() => ButtonColumnWidth);
                }
            }
        }

        private string _DisplayName;
        public string DisplayName
        {
            get { return _DisplayName; }
            set
            {
                if (_DisplayName != value)
                {
                    _DisplayName = value;
                    NotifyOfPropertyChange(() => DisplayName);
                }
            }
        }



        private T _SelectedValue;
        public T SelectedValue
        {
            get { return _SelectedValue; }
            set
            {
                // Compares references: assigning the same instance raises nothing, while a
                // different instance raises notifications for SelectedValue, ImagePath and
                // OverlayText.
                if (_SelectedValue != value)
                {
                    _SelectedValue = value;
                    NotifyOfPropertyChange(() => SelectedValue);
                    NotifyOfPropertyChange(() => ImagePath);
                    NotifyOfPropertyChange(() => OverlayText);
                }
            }
        }

        private BindableCollection<T> _Values;
        public BindableCollection<T> Values
        {
            get { return _Values; }
            set
            {
                if (_Values != value)
                {
                    _Values = value;
                    NotifyOfPropertyChange(() => Values);
                }
            }
        }
    }
    /// <summary>
    /// A single SAP field attribute, identified by its field code. It starts with an empty Values
    /// collection, so Values is never null after construction.
    /// </summary>
    public class SAPAttributeViewModel:SAPAttributeViewModelBase<SAPValueViewModel>
    {
        public SAPAttributeViewModel()
        {
            Values = new BindableCollection<SAPValueViewModel>();
        }

        private string _SAPFieldCode;
        public string SAPFieldCode
        {
            get { return _SAPFieldCode; }
            set
            {
                if (_SAPFieldCode != value)
                {
                    _SAPFieldCode = value;
                    NotifyOfPropertyChange(() => SAPFieldCode);
                }
            }
        }

        /// <summary>
        /// Keys are SAPFieldCode. If the same code appears in more than one option set or
        /// attribute, the later one replaces the earlier, so the dictionary holds one entry per
        /// code. canUpdateSingle sets UpdateSingleIsVisible on every attribute. Because
        /// Path.Combine is used, an absolute image path would replace the resources folder.
        /// </summary>
        public static Dictionary<string, SAPAttributeViewModel> GetDictionary(IApplicationResourcesManager resources, bool canUpdateSingle = false)
        {
            List<SAPBarcodeOptions> options = resources.GetAllSAPOptions();
            Dictionary<string, SAPAttributeViewModel> results = new Dictionary<string, SAPAttributeViewModel>();
            // SelectMany flattens every attribute of every option set, in list order, which
            // decides which duplicate wins.
            foreach (var attribute in options.SelectMany(s => s.SAPAttributes))
                results[attribute.SAPFieldCode] = new SAPAttributeViewModel()
                {
                    SAPFieldCode = attribute.SAPFieldCode,
                    Name = attribute.Name,
                    DisplayName = attribute.DisplayName,
                    UpdateSingleIsVisible = canUpdateSingle,
                    GeneralImagePath = Path.Combine(resources.BarcodeResourcesPath, attribute.Image),
                    Values = new BindableCollection<SAPValueViewModel>(attribute.Values.Select(v => new SAPValueViewModel()
                    {
                        SAPValueCode = v.SAPValueCode,
                        Name = v.Name,
                        DisplayName = v.DisplayName,
                        ImagePath = Path.Combine(resources.BarcodeResourcesPath, v.Image),
                        OverlayText = v.OverlayText
                    }))
            };



            return results;

        }

    }
    /// <summary>
    /// Combines several single-field attributes into one. SAPFieldCodes keeps their order, and that
    /// order must match the position of codes in each feature of the MachineAttribute.
    /// </summary>
    public class MultiSAPAttributeViewModel: SAPAttributeViewModelBase<MultiSAPValueViewModel>
    {
        public MachineAttribute MachineAttribute { get; set; }

        public List<string> SAPFieldCodes { get; set; }

        public IEventAggregator EventAggregator { get; set; }

        private bool _CanUpdateSingle;
        /// <summary>
        /// A change publishes CanWriteAllParametersEvent on the current thread only if
        /// EventAggregator has been set. Changing it before the aggregator is assigned notifies
        /// bindings only.
        /// </summary>
        public bool CanUpdateSingle
        {
            get { return _CanUpdateSingle; }
            set
            {
                if (_CanUpdateSingle != value)
                {
                    _CanUpdateSingle = value;
                    NotifyOfPropertyChange(() => CanUpdateSingle);
                    EventAggregator?.PublishOnCurrentThread(new Events.CanWriteAllParametersEvent());
                }
            }
        }

        public MultiSAPAttributeViewModel(List<SAPAttributeViewModel> vms, MachineAttribute attribute)
        {
            SAPFieldCodes = vms.Select(v => v.SAPFieldCode).ToList();
            MachineAttribute = attribute;
            // Joins display names in input order. For example, "Cleaning Type" and "Cleaning
            // Width" give "Cleaning Type/Cleaning Width".
            DisplayName = String.Join("/", vms.Select(v => v.DisplayName));
            // Takes the first non-blank general image among the inputs, or null if all are blank.
            GeneralImagePath = vms.Where(v => !String.IsNullOrWhiteSpace(v.GeneralImagePath)).Select(v => v.GeneralImagePath).FirstOrDefault();
            // The button shows only if every input shows it. All returns true for an empty list.
            UpdateSingleIsVisible = vms.All(v => v.UpdateSingleIsVisible);
            Values = new BindableCollection<MultiSAPValueViewModel>();
            // Code i of each feature is looked up among the values of vms[i], so vms needs at
            // least as many entries as any feature has codes, or the index throws. For example,
            // codes ["a2","b1"] pick value a2 from vms[0] and b1 from vms[1].
            foreach (var feature in attribute.Features)
            {
                var values = new List<SAPValueViewModel>();
                for (int i = 0; i < feature.Codes.Count; i++)
                {
                    var value = vms[i].Values.FirstOrDefault(v => v.SAPValueCode == feature.Codes[i]);
                    // Codes with no matching value are skipped. The value named "Without" is also
                    // left out, but only for the attribute named "Cleaning Type/Cleaning Width".
                    if (value != null)
                    {
                        if ((attribute.Name != "Cleaning Type/Cleaning Width") || (value.Name != "Without"))
                        { 
                            values.Add(value);
                        }
                    }
                }
                // A feature that ends up with no matched values adds no entry.
                if (values.Count > 0)
                    Values.Add(new MultiSAPValueViewModel(values));
            }
        }

    }
    /// <summary>
    /// Holds the display properties shared by single and combined values. Each setter notifies only
    /// when its value changes.
    /// </summary>
    public abstract class SAPValueViewModelBase : PropertyChangedBase
    {
        private string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (_Name != value)
                {
                    _Name = value;
                    NotifyOfPropertyChange(() => Name);
                }
            }
        }

        private string _ImagePath;
        public string ImagePath
        {
            get { return _ImagePath; }
            set
            {
                if (_ImagePath != value)
                {
                    _ImagePath = value;
                    NotifyOfPropertyChange(() => ImagePath);
                }
            }
        }

        private string _OverlayText;
        public string OverlayText
        {
            get { return _OverlayText; }
            set
            {
                if (_OverlayText != value)
                {
                    _OverlayText = value;
                    NotifyOfPropertyChange(() => OverlayText);
                }
            }
        }

        private string _DisplayName;
        public string DisplayName
        {
            get { return _DisplayName; }
            set
            {
                if (_DisplayName != value)
                {
                    _DisplayName = value;
                    NotifyOfPropertyChange(() => DisplayName);
                }
            }
        }
    }
    public class SAPValueViewModel : SAPValueViewModelBase
    {
        private string _SAPValueCode;
        public string SAPValueCode
        {
            get { return _SAPValueCode; }
            set
            {
                if (_SAPValueCode != value)
                {
                    _SAPValueCode = value;
                    NotifyOfPropertyChange(() => SAPValueCode);
                }
            }
        }
    }
    /// <summary>
    /// SAPValueCodes and the joined DisplayName follow the order of the given values. The image and
    /// overlay come from the first value that has a non-blank one, else null. The sequence is
    /// enumerated four times.
    /// </summary>
    public class MultiSAPValueViewModel:SAPValueViewModelBase
    {
        public List<string> SAPValueCodes { get; set; }
        public MultiSAPValueViewModel(IEnumerable<SAPValueViewModel> values)
        {
            SAPValueCodes = values.Select(v => v.SAPValueCode).ToList();
            DisplayName = String.Join("/", values.Select(v => v.DisplayName));
            ImagePath = values.Where(v => !String.IsNullOrWhiteSpace(v.ImagePath)).Select(v => v.ImagePath).FirstOrDefault();
            OverlayText = values.Where(v => !String.IsNullOrWhiteSpace(v.OverlayText)).Select(v => v.OverlayText).FirstOrDefault();
        }
    }
}

/*
 * Design-time view models for a checklist question editor: fixed sample data for the editor, plus
 * view models for filter rule sets, filter rules, images and location assignments. Each class
 * derives from Caliburn.Micro's PropertyChangedBase, and its notifying setters raise a change only
 * when the stored value differs. The designer constructor builds the sample collections and then
 * shows only the general section. Inside a rule set, IsAll, IsAny and ApplicationType keep each
 * other in step. Inside a filter rule, the field and value codes and the selected attribute and
 * value write into each other, and the equality guards are what end each round of those calls.
 */
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    /// <summary>
    /// Sample data for the question editor, so its sections have something to bind to. Nothing is
    /// loaded or saved here; all content comes from the constructor.
    /// </summary>
    public class ChecklistQuestionEditDesignerViewModel: PropertyChangedBase
    {
        private BindableCollection<ChecklistQuestionFilterRuleSetViewModel> _FilterRuleSets;
        private BindableCollection<ChecklistQuestionMachineAssignmentViewModel> _MachineAssignments;
        private BindableCollection<ChecklistQuestionLocationAssignmentViewModel> _LocationAssignments;
        private BindableCollection<ChecklistQuestionTranslationViewModel> _Translations;

        /// <summary>
        /// Four flags, one per editor section. The constructor leaves only the general section
        /// visible, and nothing in this class keeps the flags exclusive.
        /// </summary>
        bool _GeneralViewIsVisible, _RulesViewIsVisible, _MachinesViewIsVisible, _ImagesViewIsVisible;
        public bool GeneralViewIsVisible
        {
            get { return _GeneralViewIsVisible; }
            set
            {
                // Assigning true while the flag is already true returns here. Every other
                // assignment goes through the equality check below, so the flag can still be set
                // back to false.
                if (_GeneralViewIsVisible && value) return;
                if (_GeneralViewIsVisible != value)
                {
                    _GeneralViewIsVisible = value;
                    NotifyOfPropertyChange(() => GeneralViewIsVisible);                 
                }
            }
        }
        public bool RulesViewIsVisible
        {
            get { return _RulesViewIsVisible; }
            set 
            { 
                if (_RulesViewIsVisible != value)
                {
                    _RulesViewIsVisible = value;
                    NotifyOfPropertyChange(() => RulesViewIsVisible);
                }
            }
        }
        public bool MachinesViewIsVisible
        {
            get { return _MachinesViewIsVisible; }
            set
            {
                if (_MachinesViewIsVisible != value)
                {
                    _MachinesViewIsVisible = value;
                    NotifyOfPropertyChange(() => MachinesViewIsVisible);
                }
            }
        }
        public bool ImagesViewIsVisible
        {
            get { return _ImagesViewIsVisible; }
            set
            {
                if (_ImagesViewIsVisible != value)
                {
                    _ImagesViewIsVisible = value;
                    NotifyOfPropertyChange(() => ImagesViewIsVisible);
                }
            }
        }

        /// <summary>
        /// The constructor never sets this flag, so it starts false.
        /// </summary>
        bool _IsNotApplicable;
        public bool IsNotApplicable
        {
            get { return _IsNotApplicable; }
            set
            {
                if (_IsNotApplicable != value)
                {
                    _IsNotApplicable = value;
                    NotifyOfPropertyChange(() => IsNotApplicable);
                 }  
            }
        }
        /// <summary>
        /// The collection setters compare references. Assigning a new collection raises a change,
        /// but adding or removing items in the current one relies on BindableCollection's own
        /// notifications.
        /// </summary>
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

        /// <summary>
        /// The constructor sets none of the image fields, so the sizes start at zero and the name
        /// and contents start null.
        /// </summary>
        private int _ImageHeight;
        public int ImageHeight
        {
            get
            {
                return _ImageHeight;
            }
            set
            {
                if (_ImageHeight != value)
                {
                    _ImageHeight = value;
                    NotifyOfPropertyChange(() => ImageHeight);
                }
            }
        }

        private int _ImageWidth;
        public int ImageWidth
        {
            get
            {
                return _ImageWidth;
            }
            set
            {
                if (_ImageWidth != value)
                {
                    _ImageWidth = value;
                    NotifyOfPropertyChange(() => ImageWidth);
                }
            }
        }

        private string _ImageName;
        public string ImageName
        {
            get
            {
                return _ImageName;
            }
            set
            {
                // String inequality in C# compares contents, so assigning an equal string raises
                // no notification.
                if (_ImageName != value)
                {
                    _ImageName = value;
                    NotifyOfPropertyChange(() => ImageName);
                }
            }
        }

        private byte[] _ImageContents;
        public byte[] ImageContents
        {
            get
            {
                return _ImageContents;
            }
            set
            {
                // Arrays compare by reference, so a new array with identical bytes still raises a
                // notification.
                if (_ImageContents != value)
                {
                    _ImageContents = value;
                    NotifyOfPropertyChange(() => ImageContents);
                }
            }
        }
        public ChecklistQuestionEditDesignerViewModel()
        {
            // Four translations that carry only a locale code each.
            Translations = new BindableCollection<ChecklistQuestionTranslationViewModel>(new ChecklistQuestionTranslationViewModel[] {
                new ChecklistQuestionTranslationViewModel(){Locale="en" },
                new ChecklistQuestionTranslationViewModel(){Locale="pt" },
                new ChecklistQuestionTranslationViewModel(){Locale="zh" },
                new ChecklistQuestionTranslationViewModel(){Locale="nl" }

            });
            // One rule set holding three rules. Each rule gets an empty attribute dictionary, so
            // its Attributes list is empty. Setting SAPFieldCode finds no match and
            // SelectedAttribute stays null, so the codes stay as plain strings with no selected
            // attribute or value. Each rule is given a null rule set, so RuleSet stays null.
            FilterRuleSets = new BindableCollection<ChecklistQuestionFilterRuleSetViewModel>(new ChecklistQuestionFilterRuleSetViewModel[] { 
                new ChecklistQuestionFilterRuleSetViewModel(){
                    FilterRules=new BindableCollection<ChecklistQuestionFilterRuleViewModel>(new ChecklistQuestionFilterRuleViewModel[]{
                        new ChecklistQuestionFilterRuleViewModel(new Dictionary<string,SAPAttributeViewModel>(),null ){
                            SAPFieldCode="sfsdf",SAPValueCode="Safsadfsdf"
                        },
                        new ChecklistQuestionFilterRuleViewModel(new Dictionary<string,SAPAttributeViewModel>(),null ){ 
                            SAPFieldCode="erqwqrq",SAPValueCode="wrewerwer"
                        },
                        new ChecklistQuestionFilterRuleViewModel(new Dictionary<string,SAPAttributeViewModel>(),null ){ 
                            SAPFieldCode="xvzxzcv",SAPValueCode="zxvxzcv"
                        },
                    } )
                }
            });
            // Three machine configs, each built with a null argument and only a name set.
            List<MachineConfigViewModel> engineList = new List<MachineConfigViewModel>()
            {
                new MachineConfigViewModel(null){Name="B7"},
                new MachineConfigViewModel(null){Name="T300"},
                new MachineConfigViewModel(null){Name="T300_305"},
            };
            // Each assignment gets its own list from ToList(). The lists are separate objects, but
            // both hold the same three MachineConfigViewModel instances.
            MachineAssignments = new BindableCollection<ChecklistQuestionMachineAssignmentViewModel>(new ChecklistQuestionMachineAssignmentViewModel[] { 
                new ChecklistQuestionMachineAssignmentViewModel(engineList.ToList()){
                    MachineModel="B7", HexProductID="102"
                },
                new ChecklistQuestionMachineAssignmentViewModel(engineList.ToList()){
                    MachineModel="T300", HexProductID="304"
                },
            });
            // The Location setter copies each location's LocationID into the assignment. Only the
            // first entry sets QualityCanUse; the rest keep false.
            LocationAssignments = new BindableCollection<ChecklistQuestionLocationAssignmentViewModel>(new ChecklistQuestionLocationAssignmentViewModel[] { 
                new ChecklistQuestionLocationAssignmentViewModel(){
                    Location=new Galileo.Library.Logging.Location(){Name="Holland, US"},
                    EndOfLineCanUse=true,
                    QualityCanUse=true
                },
                new ChecklistQuestionLocationAssignmentViewModel(){ 
                    Location=new Galileo.Library.Logging.Location(){Name="Minneapolis, US"},
                    EndOfLineCanUse=true
                },
                new ChecklistQuestionLocationAssignmentViewModel(){ 
                    Location=new Galileo.Library.Logging.Location(){Name="China"},
                    EndOfLineCanUse=false
                },
                new ChecklistQuestionLocationAssignmentViewModel(){ 
                    Location=new Galileo.Library.Logging.Location(){Name="Brazil"},
                    EndOfLineCanUse=true
                },
                new ChecklistQuestionLocationAssignmentViewModel(){ 
                    Location=new Galileo.Library.Logging.Location(){Name="Netherlands"},
                    EndOfLineCanUse=false
                },
            });

            // Rules, Machines and Images are already false, so those three assignments raise
            // nothing. Only GeneralViewIsVisible changes and notifies.
            RulesViewIsVisible = false;
            GeneralViewIsVisible = true;
            MachinesViewIsVisible = false;
            ImagesViewIsVisible = false;
        }
    }

    /// <summary>
    /// Decides whether a question's filter rules apply as All or Any. Two bool properties mirror
    /// the enum so the view can bind radio-style controls.
    /// </summary>
    public class ChecklistQuestionFilterRuleSetViewModel : PropertyChangedBase
    { 
        bool _IsAll;
        public bool IsAll
        {
            get { return _IsAll; }
            set
            {
                if (_IsAll != value)
                {
                    _IsAll = value;
                    NotifyOfPropertyChange(() => IsAll);
                    // Only setting a flag to true changes ApplicationType. Clearing a flag leaves
                    // ApplicationType and the other flag as they were.
                    if (value)
                        ApplicationType = RuleSetApplicationType.All;
                }
            }
        }

        bool _IsAny;
        public bool IsAny
        {
            get { return _IsAny; }
            set
            {
                if (_IsAny != value)
                {
                    _IsAny = value;
                    NotifyOfPropertyChange(() => IsAny);
                    if (value)
                        ApplicationType = RuleSetApplicationType.Any;
                }
            }
        }

        RuleSetApplicationType _ApplicationType;
        public RuleSetApplicationType ApplicationType
        {
            get { return _ApplicationType; }
            set
            {
                // Writes the two flag fields directly rather than through their setters, then
                // raises all three notifications. Example: IsAll = true while the type is Any sets
                // _IsAll, calls this setter with All, which clears _IsAny, so a bound IsAny
                // control updates to false.
                if (_ApplicationType != value)
                {
                    _ApplicationType = value;
                    _IsAll = value == RuleSetApplicationType.All;
                    _IsAny = value == RuleSetApplicationType.Any;
                    NotifyOfPropertyChange(() => ApplicationType);
                    NotifyOfPropertyChange(() => IsAny);
                    NotifyOfPropertyChange(() => IsAll);
                }
            }
        }


        /// <summary>
        /// Plain identifiers with no change notification.
        /// </summary>
        public int ChecklistQuestionFilterRuleSetID { get; set; }
        public int ChecklistQuestionID { get; set; }
        BindableCollection<ChecklistQuestionFilterRuleViewModel> _FilterRules;
        public BindableCollection<ChecklistQuestionFilterRuleViewModel> FilterRules
        {
            get { return _FilterRules; }
            set
            {
                if (_FilterRules != value)
                {
                    _FilterRules = value;
                    NotifyOfPropertyChange(() => FilterRules);
                }
            }
        }

        public ChecklistQuestionFilterRuleSetViewModel()
        {
            // Goes through the setter, which updates the two flags only when Any differs from the
            // field's default enum value.
            ApplicationType = RuleSetApplicationType.Any;
            FilterRules = new BindableCollection<ChecklistQuestionFilterRuleViewModel>();
        }

     }
    
    /// <summary>
    /// One field/value condition within a rule set. SAPAttributes supplies the choices: each
    /// attribute has a field code and a list of values with value codes.
    /// </summary>
    public class ChecklistQuestionFilterRuleViewModel :PropertyChangedBase
    {
        public int ChecklistQuestionFilterRuleID { get; set; }
        public int ChecklistQuestionFilterRuleSetID { get; set; }
        /// <summary>
        /// Link back to the owning rule set. It is not notified and may be null, as in the designer
        /// data.
        /// </summary>
        public ChecklistQuestionFilterRuleSetViewModel RuleSet { get; set; }
        string _SAPFieldCode;
        public string SAPFieldCode
        {
            get { return _SAPFieldCode; }
            set
            {
                if (_SAPFieldCode != value)
                {
                    _SAPFieldCode = value;
                    NotifyOfPropertyChange(() => SAPFieldCode);
                    // Attributes must already exist here; both constructors create it before any
                    // code is set. If an attribute is found, its setter writes the same code back,
                    // and the guard above stops the loop. If an attribute was selected and the new
                    // code matches none, clearing the selection writes an empty string back into
                    // SAPFieldCode, so the unmatched code is not kept.
                    SelectedAttribute = this.Attributes.FirstOrDefault(v => v.SAPFieldCode == value);
                    
                }
            }
        }
        string _SAPValueCode;
        public string SAPValueCode
        {
            get { return _SAPValueCode; }
            set
            {
                if (_SAPValueCode != value)
                {
                    _SAPValueCode = value;
                    NotifyOfPropertyChange(() => SAPValueCode); 
                    // Writes the backing field instead of calling the SelectedValue setter, so
                    // that setter does not write SAPValueCode again. The value is looked up only
                    // among the selected attribute's values, and becomes null when there is no
                    // attribute or no match. The raw code is kept either way.
                    _SelectedValue = null;
                    if (SelectedAttribute != null)
                    {
                        _SelectedValue = SelectedAttribute.Values.FirstOrDefault(v => v.SAPValueCode==value);
                    }
                    NotifyOfPropertyChange(() => SelectedValue);
                }
            }
        }

        Dictionary<string, SAPAttributeViewModel> _SAPAttributes;
        public Dictionary<string, SAPAttributeViewModel> SAPAttributes
        {
            get { return _SAPAttributes; }
            set
            {
                if (_SAPAttributes != value)
                {//update Attributes bindable list
                    _SAPAttributes = value;
                    NotifyOfPropertyChange(() => SAPAttributes);
                    // Rebuilds the bindable list from the dictionary's values, sorted by Name. A
                    // null dictionary gives an empty list. The current selection is not reset.
                    if (value != null)
                        Attributes = new BindableCollection<SAPAttributeViewModel>(
                            from t in value.Values
                            orderby t.Name
                            select t);
                    else
                        Attributes = new BindableCollection<SAPAttributeViewModel>();

                }
            }
        }

        BindableCollection<SAPAttributeViewModel> _Attributes;
        public BindableCollection<SAPAttributeViewModel> Attributes
        {
            get { return _Attributes; }
            set
            {
                if (_Attributes != value)
                {
                    _Attributes = value;
                    NotifyOfPropertyChange(() => Attributes);
                }
            }
        }
        SAPAttributeViewModel _SelectedAttribute;
        public SAPAttributeViewModel SelectedAttribute
        {
            get { return _SelectedAttribute; }
            set
            {
                if (_SelectedAttribute != value)
                {
                  _SelectedAttribute = value;
                  NotifyOfPropertyChange(() => SelectedAttribute);
                  // Pushes the attribute's field code into SAPFieldCode. That setter looks the
                  // attribute up again and normally finds this same one, so the chain stops.
                  // Values then points at the attribute's own collection, not a copy. Clearing the
                  // attribute gives an empty code and an empty Values list.
                  SAPFieldCode = SelectedAttribute != null ? SelectedAttribute.SAPFieldCode : "";
                  Values = SelectedAttribute != null ? SelectedAttribute.Values : new BindableCollection<SAPValueViewModel>();
                }
            }
        }
        SAPValueViewModel _SelectedValue;
        public SAPValueViewModel SelectedValue
        {
            get { return _SelectedValue; }
            set
            {
                if (_SelectedValue != value)
                {
                    _SelectedValue = value;
                    NotifyOfPropertyChange(() => SelectedValue);
                    // Pushes the value code into SAPValueCode. That setter then sets
                    // _SelectedValue again from the selected attribute's values, so the selection
                    // becomes the first value with this code there, or null if no attribute is
                    // selected.
                    SAPValueCode = SelectedValue != null ? SelectedValue.SAPValueCode : "";
                }
            }
        }

        BindableCollection<SAPValueViewModel> _Values;
        public BindableCollection<SAPValueViewModel> Values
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

        /// <summary>
        /// Leaves SAPAttributes null but gives Values and Attributes empty lists, so the code
        /// setters can run their lookups.
        /// </summary>
        public ChecklistQuestionFilterRuleViewModel()
        {
            Values = new BindableCollection<SAPValueViewModel>();
            Attributes = new BindableCollection<SAPAttributeViewModel>();
        }
        /// <summary>
        /// Values is created first. Then a dictionary passed here fills Attributes through the
        /// SAPAttributes setter, sorted by name, before any field code is set.
        /// </summary>
        public ChecklistQuestionFilterRuleViewModel(Dictionary<string, SAPAttributeViewModel> sapAttributeValues, ChecklistQuestionFilterRuleSetViewModel ruleSet)
        {           
            this.Values = new BindableCollection<SAPValueViewModel>();
            SAPAttributes = sapAttributeValues;
            RuleSet = ruleSet;
        }
    }

    /// <summary>
    /// Notifying holder for one image of a question: its bytes, size and name, plus plain
    /// identifiers.
    /// </summary>
    public class ChecklistQuestionImageViewModel : PropertyChangedBase
    {
        public int ChecklistQuestionImageID { get; set; }
        public int ChecklistQuestionID { get; set; }

        /// <summary>
        /// Compared by reference in the setter, so only a different array object raises a
        /// notification.
        /// </summary>
        byte[] _ImageContents;
        public byte[] ImageContents
        {
            get { return _ImageContents; }
            set
            {
                if (_ImageContents != value)
                {
                    _ImageContents = value;
                    NotifyOfPropertyChange(() => ImageContents);
                }
            }
        }
        int _Height;
        public int Height
        {
            get { return _Height; }
            set
            {
                if (_Height != value)
                {
                    _Height = value;
                    NotifyOfPropertyChange(() => Height);
                }
            }
        }
        int _Width;
        public int Width
        {
            get { return _Width; }
            set
            {
                if (_Width != value)
                {
                    _Width = value;
                    NotifyOfPropertyChange(() => Width);
                }
            }
        }
        string _ImageName;
        public string ImageName
        {
            get { return _ImageName; }
            set
            {
                if (_ImageName != value)
                {
                    _ImageName = value;
                    NotifyOfPropertyChange(() => ImageName);
                }
            }
        }
    }

    /// <summary>
    /// Records whether a location may use the question, with separate end-of-line and quality
    /// flags.
    /// </summary>
    public class ChecklistQuestionLocationAssignmentViewModel : PropertyChangedBase
    {
        /// <summary>
        /// Plain auto property. It is kept in step with Location by that setter, but it raises no
        /// notification, and setting it directly does not change Location.
        /// </summary>
        public int LocationID { get; set; }
        public int ChecklistQuestionLocationAssignmentID { get; set; }
        public int ChecklistQuestionID { get; set; }

        Gardanix.Galileo.Library.Logging.Location _Location;
        public Gardanix.Galileo.Library.Logging.Location Location
        {
            get { return _Location; }
            set
            {
                if (_Location != value)
                {
                    _Location = value;
                    NotifyOfPropertyChange(() => Location);
                    // Copies the location's ID, or 0 when the location is cleared, so LocationID
                    // always matches the latest Location assigned.
                    LocationID = value != null ? value.LocationID : 0;
                }
            }
        }
        /// <summary>
        /// Whether end-of-line use is allowed at this location. It defaults to false and raises a
        /// notification only when it changes.
        /// </summary>
        bool _EndOfLineCanUse;
        public bool EndOfLineCanUse
        {
            get { return _EndOfLineCanUse; }
            set
            {
                if (_EndOfLineCanUse != value)
                {
                    _EndOfLineCanUse = value;
                    NotifyOfPropertyChange(() => EndOfLineCanUse);
                 }
            }
        }
        /// <summary>
        /// Whether quality use is allowed at this location. It is independent of the end-of-line
        /// flag and also defaults to false.
        /// </summary>
        bool _QualityCanUse;
        public bool QualityCanUse
        {
            get { return _QualityCanUse; }
            set
            {
                if (_QualityCanUse != value)
                {
                    _QualityCanUse = value;
                    NotifyOfPropertyChange(() => QualityCanUse);
                 }
            }
        }
    }
}

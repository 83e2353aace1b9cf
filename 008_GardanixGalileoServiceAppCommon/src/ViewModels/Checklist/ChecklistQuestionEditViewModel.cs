/*
 * Backs an editor for one checklist question: the constructor copies the question's translations,
 * filter rule sets, machine assignments, location assignments and first image into bindable
 * collections, and the view edits those copies through the Add/Remove and image methods. Save
 * trims blank rows, runs Validate, and only on success writes the collections back onto the
 * question and publishes it through the event aggregator with a Save action. Cancel publishes a
 * HideOverlayEvent and leaves the question's collections unreplaced. The constructor, RemoveRule,
 * RemoveMachineAssignment and a failed Save all keep at least one rule set and one machine
 * assignment row for the view to show. Image selection and removal write to the question's Images
 * straight away rather than waiting for Save.
 */
using AutoMapper;
using Caliburn.Micro;
using Microsoft.Win32;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Shared;
using Gardanix.Galileo.WPF;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Checklist
{
    public class ChecklistQuestionEditViewModel : PropertyChangedBase
    {
        private IEventAggregator _eventAggregator;
        /// <summary>
        /// The question being edited; Save replaces several of its collections with this class's
        /// own collections, so after a successful save both share the same instances.
        /// </summary>
        private ChecklistQuestionViewModel _question;
        private Library.Application.IDialogService _dialogService;
        private Library.Application.IApplicationResourcesManager _resources;
        /// <summary>
        /// Attribute lookup loaded once in the constructor; every rule receives its own dictionary
        /// copied from it, so rules never share a dictionary instance, though they do share its
        /// values.
        /// </summary>
        private Dictionary<string, SAPAttributeViewModel> _allAttributes;
        private ILocationRepository _locationRepository;

        /// <summary>
        /// Only GeneralViewIsVisible is set by this class (true in the constructor); the other
        /// three flags start false and change only through binding.
        /// </summary>
        private bool _GeneralViewIsVisible;
        private bool _RulesViewIsVisible;
        private bool _MachinesViewIsVisible;
        private bool _ImagesViewIsVisible;

        private bool _IsNotApplicable;

        private BindableCollection<ChecklistQuestionFilterRuleSetViewModel> _FilterRuleSets;
        private BindableCollection<ChecklistQuestionMachineAssignmentViewModel> _MachineAssignments;
        private BindableCollection<ChecklistQuestionLocationAssignmentViewModel> _LocationAssignments;
        private BindableCollection<ChecklistQuestionLocationAssignmentViewModel> _QualityLocationAssignments;
        private BindableCollection<ChecklistQuestionTranslationViewModel> _Translations;

        private int _ImageHeight;
        private int _ImageWidth;
        private string _ImageName;
        private byte[] _ImageContents;
        private ImageSource _ImageSource;
        private bool _RemoveImageIsVisible;

        public ChecklistQuestionEditViewModel(
            ChecklistQuestionViewModel question,
            IEventAggregator eventAggregator,
            Library.Application.IDialogService dialogService,
            Library.Application.IApplicationResourcesManager resources,
            ILocationRepository locationRepository)
        {
            _question = question;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _resources = resources;
            _locationRepository = locationRepository;

            GeneralViewIsVisible = true;

            // Marks the question as allowing the "N" answer when that letter appears anywhere in
            // EolAnswersAllowed; Save writes the field back as "ARN" or "AR" and drops any other
            // letters.
            IsNotApplicable = question.EolAnswersAllowed.Contains("N");

            // One row per application locale, in locale order: an existing translation whose
            // Locale matches the two-letter code is reused as the same object, otherwise a blank
            // one is made. With locales en and de and only an en translation, the rows are the
            // question's en object and a new blank de object. Edits to reused rows therefore
            // change the question's own translation objects even without Save.
            Translations = new BindableCollection<ChecklistQuestionTranslationViewModel>(resources.Locales.Select(l => question.Translations.FirstOrDefault(t => t.Locale == l.TwoLetterISOLanguageName) ?? new ChecklistQuestionTranslationViewModel { Locale = l.TwoLetterISOLanguageName }));

            _allAttributes = SAPAttributeViewModel.GetDictionary(_resources, false);

            // Rule sets and rules are rebuilt as new view models rather than reused, so the
            // question's own rule sets stay untouched until Save assigns this collection.
            FilterRuleSets = new BindableCollection<ChecklistQuestionFilterRuleSetViewModel>(question.FilterRuleSets.Select(f =>
            {
                var ruleSet = new ChecklistQuestionFilterRuleSetViewModel
                {
                    ChecklistQuestionFilterRuleSetID = f.ChecklistQuestionFilterRuleSetID,
                    ChecklistQuestionID = f.ChecklistQuestionID,
                    ApplicationType = f.ApplicationType
                };
                ruleSet.FilterRules = new BindableCollection<ChecklistQuestionFilterRuleViewModel>(f.FilterRules.Select(fr => new ChecklistQuestionFilterRuleViewModel(_allAttributes.ToDictionary(k => k.Key, v => v.Value), ruleSet)
                {
                    ChecklistQuestionFilterRuleID = fr.ChecklistQuestionFilterRuleID,
                    ChecklistQuestionFilterRuleSetID = fr.ChecklistQuestionFilterRuleSetID,
                    SAPFieldCode = fr.SAPFieldCode,
                    SAPValueCode = fr.SAPValueCode
                }));
                return ruleSet;
            }));
            
            // Loaded once here; each existing assignment gets its own list copy through ToList so
            // no two assignments share a list.
            var machineConfigs = _resources.FindAllMachineConfigs().Select(c => new MachineConfigViewModel(c)).ToList();
            
            MachineAssignments = new BindableCollection<ChecklistQuestionMachineAssignmentViewModel>(question.MachineAssignments.Select(f => new ChecklistQuestionMachineAssignmentViewModel(machineConfigs.ToList())
            {
                ChecklistQuestionMachineAssignmentID = f.ChecklistQuestionMachineAssignmentID,
                ChecklistQuestionID = f.ChecklistQuestionID,
                MachineModel = f.MachineModel,
                HexProductID = f.HexProductID
            }));
            
            // Starts from every location the repository returns and pairs each with the question's
            // assignment for that LocationID, if any; assignments whose LocationID the repository
            // does not return get no row and are lost on Save.
            var allLocations = _locationRepository.GetLocations().Select(l =>
                new
                {
                    Location = l,
                    QuestionLocation = question.LocationAssignments.FirstOrDefault(q => q.LocationID == l.LocationID)
                }).ToList();
            
            // Locations without an assignment get both flags false and IDs of 0; Save later
            // discards rows with neither flag set.
            LocationAssignments = new BindableCollection<ChecklistQuestionLocationAssignmentViewModel>(allLocations.Select(l => new ChecklistQuestionLocationAssignmentViewModel
            {
                Location = l.Location,
                EndOfLineCanUse = l.QuestionLocation?.EndOfLineCanUse ?? false,
                QualityCanUse = l.QuestionLocation?.QualityCanUse ?? false,
                ChecklistQuestionID = l.QuestionLocation != null ? l.QuestionLocation.ChecklistQuestionID : 0,
                ChecklistQuestionLocationAssignmentID = l.QuestionLocation != null ? l.QuestionLocation.ChecklistQuestionLocationAssignmentID : 0
            }));

            // Only the first image of the question is shown or edited.
            if (question.Images.Any())
            {
                ImageHeight = question.Images[0].Height;
                ImageWidth = question.Images[0].Width;
                ImageName = question.Images[0].ImageName;
                ImageContents = question.Images[0].ImageContents;
                ImageSource = question.Images[0].ImageContents.GetImageSource();
            }

            // Gives the view one blank rule set with one blank rule when the question has none;
            // existing rule sets that are empty keep zero rules here.
            if (FilterRuleSets.Count == 0)
            {
                FilterRuleSets.Add(CreateNewRuleSet());
            }

            if (MachineAssignments.Count == 0)
            {
                MachineAssignments.Add(CreateNewMachineAssignment());
            }
        }

        /// <summary>
        /// A new rule bound to the given set, with its own copy of the attribute dictionary.
        /// </summary>
        private ChecklistQuestionFilterRuleViewModel CreateNewRule(ChecklistQuestionFilterRuleSetViewModel ruleSet)
        {
            return new ChecklistQuestionFilterRuleViewModel(_allAttributes.ToDictionary(k => k.Key, v => v.Value), ruleSet);
        }

        /// <summary>
        /// A new set holding one blank rule, so the view always has a row to fill in.
        /// </summary>
        private ChecklistQuestionFilterRuleSetViewModel CreateNewRuleSet()
        {
            var ruleSet = new ChecklistQuestionFilterRuleSetViewModel();
            ruleSet.FilterRules = new BindableCollection<ChecklistQuestionFilterRuleViewModel>
            {
                new ChecklistQuestionFilterRuleViewModel(_allAttributes.ToDictionary(k => k.Key, v => v.Value), ruleSet)
            };
            return ruleSet;
        }
        
        /// <summary>
        /// Reloads machine configs on each call, unlike the constructor, which loads them once.
        /// </summary>
        private ChecklistQuestionMachineAssignmentViewModel CreateNewMachineAssignment()
        {
            return new ChecklistQuestionMachineAssignmentViewModel(_resources.FindAllMachineConfigs().Select(c => new MachineConfigViewModel(c)).ToList());
        }

        /// <summary>
        /// Inserts a blank rule directly after the sender in its own set; if the sender is not in
        /// that set (IndexOf gives -1) the rule is appended instead.
        /// </summary>
        public void AddRule(ChecklistQuestionFilterRuleViewModel sender)
        {
            int index = sender.RuleSet.FilterRules.IndexOf(sender);

            if (index >= 0)
            {
                sender.RuleSet.FilterRules.Insert(index + 1, CreateNewRule(sender.RuleSet));
            }
            else
            {
                sender.RuleSet.FilterRules.Add(CreateNewRule(sender.RuleSet));
            }
        }

        /// <summary>
        /// Removing a set's last rule puts a blank rule back, so a set never reaches zero rules
        /// here and sets themselves are never removed by this method.
        /// </summary>
        public void RemoveRule(ChecklistQuestionFilterRuleViewModel sender)
        {
            sender.RuleSet.FilterRules.Remove(sender);

            if (sender.RuleSet.FilterRules.Count == 0)
            {
                sender.RuleSet.FilterRules.Add(CreateNewRule(sender.RuleSet));
            }
        }
        
        /// <summary>
        /// Same placement as AddRule: right after the sender, or at the end when the sender is not
        /// found.
        /// </summary>
        public void AddMachineAssignment(ChecklistQuestionMachineAssignmentViewModel sender)
        {
            int index = MachineAssignments.IndexOf(sender);

            if (index >= 0)
            {
                MachineAssignments.Insert(index + 1, CreateNewMachineAssignment());
            }
            else
            {
                MachineAssignments.Add(CreateNewMachineAssignment());
            }
        }

        /// <summary>
        /// Keeps at least one machine assignment row by adding a blank one after the last is
        /// removed.
        /// </summary>
        public void RemoveMachineAssignment(ChecklistQuestionMachineAssignmentViewModel sender)
        {
            MachineAssignments.Remove(sender);

            if (MachineAssignments.Count == 0)
            {
                MachineAssignments.Add(CreateNewMachineAssignment());
            }
        }

        /// <summary>
        /// On confirming a file, the shown dimensions come from the image returned by
        /// ResizeImage(300, 300), while ImageContents holds the file's bytes as read from disk.
        /// </summary>
        public void SelectImage()
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "Images|*.jpg;*.jpeg;*.gif;*.png;*.bmp";

            if (dialog.ShowDialog() == true)
            {
                Image image = Image.FromFile(dialog.FileName).ResizeImage(300, 300);

                ImageHeight = image.Height;
                ImageWidth = image.Width;
                ImageName = Path.GetFileName(dialog.FileName);
                ImageContents = File.ReadAllBytes(dialog.FileName);
                ImageSource = ImageContents.GetImageSource();

                // Writes into the question's first image, creating it if absent, at once rather
                // than in Save, so the question carries the new image even if the editor is then
                // cancelled.
                var existingImage = _question.Images.FirstOrDefault();

                if (existingImage == null)
                {
                    existingImage = new ChecklistQuestionImageViewModel();
                    _question.Images.Add(existingImage);
                }
                
                existingImage.Height = ImageHeight;
                existingImage.Width = ImageWidth;
                existingImage.ImageName = ImageName;
                existingImage.ImageContents = ImageContents;
            }
        }

        /// <summary>
        /// Clears the shown image and replaces the question's Images with an empty collection
        /// immediately, independent of Save or Cancel.
        /// </summary>
        public void RemoveImage()
        {
            ImageHeight = 0;
            ImageWidth = 0;
            ImageName = "";
            ImageContents = null;
            ImageSource = null;

            _question.Images = new BindableCollection<ChecklistQuestionImageViewModel>();
        }

        /// <summary>
        /// Cleanup runs before validation so blank placeholder rows never trigger errors. Example:
        /// one set holding one rule with no field and no value loses that rule, then the empty set
        /// is removed, leaving FilterRuleSets empty, which passes validation and saves zero rule
        /// sets.
        /// </summary>
        public void Save()
        {
            FilterRuleSets.ToList().ForEach(fr =>
            {
                // A rule counts as blank only when both field and value are whitespace or null;
                // half-filled rules stay and are reported by Validate.
                fr.FilterRules.RemoveRange(fr.FilterRules.Where(f => string.IsNullOrWhiteSpace(f.SAPFieldCode) && string.IsNullOrWhiteSpace(f.SAPValueCode)).ToList());
            });

            FilterRuleSets.RemoveRange(FilterRuleSets.Where(f => !f.FilterRules.Any()).ToList());

            // Assignments with no machine config chosen are dropped rather than reported.
            MachineAssignments.RemoveRange(MachineAssignments.Where(f => f.SelectedMachineConfig == null).ToList());
            
            if (Validate())
            {
                // Only locations with at least one usage flag survive. Because this collection is
                // handed to the question, unticked locations are not saved as assignments; after a
                // failed validation they all stay in the editor.
                LocationAssignments.RemoveRange(LocationAssignments.Where(l => !l.EndOfLineCanUse && !l.QualityCanUse).ToList());
                // Only fully filled translations are kept; half-filled ones cannot reach here
                // because Validate rejects them.
                _question.Translations.Clear();
                _question.Translations.AddRange(Translations.Where(t => t.HasAllData()));
                // First cannot throw here, since Validate requires at least one translation with
                // all data; AutoMapper copies that translation's mapped values onto the question.
                Mapper.Map(_question.Translations.First(), _question);
                _question.LocationAssignments = LocationAssignments;
                _question.FilterRuleSets = FilterRuleSets;
                _question.MachineAssignments = MachineAssignments;
                _question.EolAnswersAllowed = IsNotApplicable ? "ARN" : "AR";
                _question.Action = ChecklistQuestionEditAction.Save;
                // Publishing the question itself is how the save reaches its handler; nothing is
                // stored by this class.
                _eventAggregator.PublishOnCurrentThread(_question);
            }
            else
            {
                // On failure the cleanup above may have emptied collections, so the placeholder
                // rows are restored to give the view something to show; the rejected rows stay for
                // correction.
                if (FilterRuleSets.Count == 0)
                {
                    FilterRuleSets.Add(CreateNewRuleSet());
                }

                FilterRuleSets.ToList().ForEach(fr =>
                {
                    if (fr.FilterRules.Count == 0)
                    {
                        fr.FilterRules.Add(CreateNewRule(fr));
                    }
                });

                if (MachineAssignments.Count == 0)
                {
                    MachineAssignments.Add(CreateNewMachineAssignment());
                }
            }
        }

        /// <summary>
        /// Collects every problem into one message so the user sees all of them in a single prompt;
        /// any message at all makes the result false.
        /// </summary>
        private bool Validate()
        {
            StringBuilder sb = new StringBuilder();

            // An else-if: the "all fields" check runs only when at least one translation is
            // complete, so with none complete only the first message appears.
            if (!Translations.Any(t => t.HasAllData()))
            {
                sb.AppendLine("At least one translation is required.");
            }
            else if (Translations.Any(t => t.HasAnyData() && !t.HasAllData()))
            {
                sb.AppendLine("All translation fields are required.");
            }

            // Runs after Save removed fully blank rules, so this catches rules with exactly one of
            // field or value set.
            if (FilterRuleSets.Any(fr => fr.FilterRules.Any(r => string.IsNullOrWhiteSpace(r.SAPFieldCode) || string.IsNullOrWhiteSpace(r.SAPValueCode))))
            {
                sb.AppendLine("All filter rules must have both attribute and value selected.");
            }

            foreach (var machineAssignment in MachineAssignments)
            {
                // Unselected assignments are skipped; Save has already removed them, and each
                // selected one can add up to two messages.
                if (machineAssignment.SelectedMachineConfig != null)
                {
                    if (string.IsNullOrWhiteSpace(machineAssignment.MachineModel))
                    {
                        sb.AppendFormat("Machine model could not be determined from the {0} machine config file.", machineAssignment.SelectedMachineConfig.Name).AppendLine();
                    }

                    if (string.IsNullOrWhiteSpace(machineAssignment.HexProductID))
                    {
                        sb.AppendFormat("Product ID could not be determined from the {0} machine config file.", machineAssignment.SelectedMachineConfig.Name).AppendLine();
                    }
                }
            }

            if (sb.Length > 0)
            {
                _dialogService.ShowPrompt(sb.ToString());
                return false;
            }

            return true;
        }

        public void Cancel()
        {
            // The type argument tells the handler which overlay to hide; the question is not
            // published, so no save action takes place.
            _eventAggregator.PublishOnCurrentThread(new HideOverlayEvent(typeof(ChecklistQuestionEditViewModel)));
        }
        
        public bool GeneralViewIsVisible
        {
            get => _GeneralViewIsVisible;
            set
            {
                // Setting true while already true returns with no notification; every other change
                // updates the field and notifies.
                if (_GeneralViewIsVisible && value)
                {
                    return;
                }

                if (_GeneralViewIsVisible != value)
                {
                    _GeneralViewIsVisible = value;
                    NotifyOfPropertyChange(() => GeneralViewIsVisible);
                }
            }
        }

        public bool RulesViewIsVisible
        {
            get => _RulesViewIsVisible;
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
            get => _MachinesViewIsVisible;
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
            get => _ImagesViewIsVisible;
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
        /// Bound to the not-applicable option; read only by Save, which turns it into the answer
        /// letters.
        /// </summary>
        public bool IsNotApplicable
        {
            get => _IsNotApplicable;
            set
            {
                if (_IsNotApplicable != value)
                {
                    _IsNotApplicable = value;
                    NotifyOfPropertyChange(() => IsNotApplicable);
                }
            }
        }
        
        public BindableCollection<ChecklistQuestionFilterRuleSetViewModel> FilterRuleSets
        {
            get => _FilterRuleSets;
            set
            {
                if (!ReferenceEquals(_FilterRuleSets, value))
                {
                    _FilterRuleSets = value;
                    NotifyOfPropertyChange(() => FilterRuleSets);
                }
            }
        }
        
        public BindableCollection<ChecklistQuestionMachineAssignmentViewModel> MachineAssignments
        {
            get => _MachineAssignments;
            set
            {
                if (!ReferenceEquals(_MachineAssignments, value))
                {
                    _MachineAssignments = value;
                    NotifyOfPropertyChange(() => MachineAssignments);
                }
            }
        }
        
        public BindableCollection<ChecklistQuestionLocationAssignmentViewModel> LocationAssignments
        {
            get => _LocationAssignments;
            set
            {
                if (!ReferenceEquals(_LocationAssignments, value))
                {
                    _LocationAssignments = value;
                    NotifyOfPropertyChange(() => LocationAssignments);
                }
            }
        }

        /// <summary>
        /// Exposed for binding like the others, though this class never assigns or reads it, so it
        /// stays null unless set from outside.
        /// </summary>
        public BindableCollection<ChecklistQuestionLocationAssignmentViewModel> QualityLocationAssignments
        {
            get => _QualityLocationAssignments;
            set
            {
                if (!ReferenceEquals(_QualityLocationAssignments, value))
                {
                    _QualityLocationAssignments = value;
                    NotifyOfPropertyChange(() => QualityLocationAssignments);
                }
            }
        }

        public BindableCollection<ChecklistQuestionTranslationViewModel> Translations
        {
            get => _Translations;
            set
            {
                if (!ReferenceEquals(_Translations, value))
                {
                    _Translations = value;
                    NotifyOfPropertyChange(() => Translations);
                }
            }
        }

        public int ImageHeight
        {
            get => _ImageHeight;
            set
            {
                if (_ImageHeight != value)
                {
                    _ImageHeight = value;
                    NotifyOfPropertyChange(() => ImageHeight);
                }
            }
        }

        public int ImageWidth
        {
            get => _ImageWidth;
            set
            {
                if (_ImageWidth != value)
                {
                    _ImageWidth = value;
                    NotifyOfPropertyChange(() => ImageWidth);
                }
            }
        }

        public string ImageName
        {
            get => _ImageName;
            set
            {
                if (_ImageName != value)
                {
                    _ImageName = value;
                    NotifyOfPropertyChange(() => ImageName);
                }
            }
        }

        /// <summary>
        /// The check compares array references, so assigning a different array with equal bytes
        /// still notifies.
        /// </summary>
        public byte[] ImageContents
        {
            get => _ImageContents;
            set
            {
                if (_ImageContents != value)
                {
                    _ImageContents = value;
                    NotifyOfPropertyChange(() => ImageContents);
                }
            }
        }

        public ImageSource ImageSource
        {
            get => _ImageSource;
            set
            {
                // A new source also updates RemoveImageIsVisible, showing the remove option
                // exactly when an image is present.
                if (!ReferenceEquals(_ImageSource, value))
                {
                    _ImageSource = value;
                    NotifyOfPropertyChange(() => ImageSource);
                    RemoveImageIsVisible = value != null;
                }
            }
        }

        /// <summary>
        /// Driven by the ImageSource setter.
        /// </summary>
        public bool RemoveImageIsVisible
        {
            get => _RemoveImageIsVisible;
            set
            {
                if (_RemoveImageIsVisible != value)
                {
                    _RemoveImageIsVisible = value;
                    NotifyOfPropertyChange(() => RemoveImageIsVisible);
                }
            }
        }
    }
}

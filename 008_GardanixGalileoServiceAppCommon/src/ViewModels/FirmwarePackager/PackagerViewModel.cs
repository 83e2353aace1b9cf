/*
 * Edits a firmware package manifest in memory: package header fields, an ordered list of targets
 * and, for each target, the files to include. AutoMapper copies between this view model and a
 * PackageManifest: outward for Download, which writes a .tuf file through the
 * FirmwarePackageHandler, and inward for OpenFile, which loads one. SelectedTarget is either an
 * entry of Targets or a draft made by New that Add appends. Guard properties such as CanAdd and
 * CanDownload are recomputed through notifications raised by the setters and by handlers on target
 * PropertyChanged events.
 */
using AutoMapper;
using Caliburn.Micro;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.ComponentModel;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.MachineInteraction.Programming;
using System.Collections;
using System.IO;
using System.Threading.Tasks;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.FirmwarePackager
{
    public class PackagerViewModel : MainAreaContentViewModel
    {

        /// <summary>
        /// Performs the actual reading and writing of package files for OpenFile and Download.
        /// </summary>
        public FirmwarePackageHandler PackageHandler { get; set; }

        /// <summary>
        /// Targets is created before anything reads it. The header view model subscribes to this
        /// instance's PropertyChanged, and New leaves a draft target selected.
        /// </summary>
        public PackagerViewModel(FirmwarePackageHandler packageHandler)
        {
            PackageHandler = packageHandler;
            Targets = new BindableCollection<PackageTargetViewModel>();
            SetHeaderView(new PackagerHeaderViewModel(this));
            New();
        }

        public void Download()
        {
            //Check for dup names
            var dups = Targets.SelectMany(t => t.Files).GroupBy(t => System.IO.Path.GetFileName(t.Name)).Where(g => g.Count() > 1).ToList();
            // Grouping is by file name without the directory, across all targets. So "a\boot.bin"
            // and "b\boot.bin" still count as duplicates and stop the download before any dialog
            // opens.
            if (dups.Any())
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("File names must be unique in a package. The following files are specified multiple times:");

                dups.ForEach(d => sb.AppendLine(d.Key));

                MessageBox.Show(sb.ToString());
                return;
            }

            // The resulting manifest's Model, ProductID and Revision then name the default output
            // file.
            PackageManifest model = Mapper.Map<PackagerViewModel, PackageManifest>(this);

            // ProductID is written in uppercase hex, so Model "X1", ProductID 255 and Revision "3"
            // give "X1_FF_3.tuf".
            string file = string.Format("{0}_{1}_{2}.tuf", model.Model, model.ProductID.ToString("X"), model.Revision);

            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.CheckPathExists = true;
            dlg.FileName = file;

            var result = dlg.ShowDialog();
            if (result == System.Windows.Forms.DialogResult.OK)
            {
                this.ProgressIsVisible = true;
                // The progress callback multiplies the reported value by 100, so a report of 0.25
                // shows as 25. The completion callback hides the progress display and confirms
                // with a message box.
                PackageHandler.WriteFile(dlg.FileName, model, progress => { Progress = progress * 100; }, () => { ProgressIsVisible = false; MessageBox.Show("Package creation complete."); });
            }
        }

        public bool CanDownload
        {
            get
            {
                // Download needs a non-blank Model and Description, a ProductID and at least one
                // added target. Revision and FormatRevision are not part of the rule, even though
                // their setters also raise CanDownload.
                return !string.IsNullOrWhiteSpace(Model)
                    && ProductIDNumber.HasValue
                    && !string.IsNullOrWhiteSpace(Description)
                    && this.Targets != null
                    && this.Targets.Count > 0;
            }
        }

        /// <summary>
        /// Loading runs in a task started after the dialog closes, so OpenFile returns before the
        /// package is read. Any exception from reading or mapping is caught and shown in a message
        /// box instead of reaching the caller.
        /// </summary>
        public void OpenFile()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.Filter = "Firmware Packages|*.tuf";
            // Display OpenFileDialog by calling ShowDialog method 
            bool? result = dlg.ShowDialog();

            if (result == true)
            {
                // Open document 
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Maps onto this existing instance rather than creating a new view model,
                        // so the header view model and bindings keep pointing at the same object.
                        Mapper.Map(PackageHandler.ReadFile(dlg.FileName), this);

                        if (Targets.Any())
                        {
                            SelectedTarget = Targets.ElementAt(0);

                            foreach (PackageTargetViewModel t in Targets)
                            {
                                foreach (FirmwareFileViewModel f in t.Files)
                                {
                                    // File names in the package are resolved against the package's
                                    // folder: package "D:\pkgs\x.tuf" with file "boot.bin" gives
                                    // "D:\pkgs\boot.bin". A file name that is already rooted is
                                    // kept as is by Path.Combine.
                                    f.Name = Path.Combine(System.IO.Path.GetDirectoryName(dlg.FileName), f.Name);
                                }
                            }
                        }
                        else
                        {
                            SelectedTarget = null;
                        }

                        // Refresh raises a change notification for every property, covering the
                        // values AutoMapper set.
                        Refresh();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error loading package file: " + ex.Message);
                    }
                });
            }
        }

        /// <summary>
        /// Set to true when WriteFile starts, and back to false by its completion callback.
        /// </summary>
        private bool _ProgressIsVisible;
        public bool ProgressIsVisible
        {
            get
            {
                return _ProgressIsVisible;
            }

            set
            {
                if (_ProgressIsVisible != value)
                {
                    _ProgressIsVisible = value;
                    NotifyOfPropertyChange(() => ProgressIsVisible);
                }
            }
        }

        private double _Progress;
        public double Progress
        {
            get
            {
                return _Progress;
            }

            set
            {
                if (_Progress != value)
                {
                    _Progress = value;
                    NotifyOfPropertyChange(() => Progress);
                }
            }
        }

        /// <summary>
        /// Adds a browsed file to SelectedTarget, which may be the unsaved draft. SelectedTarget
        /// must not be null here, because it is dereferenced without a check.
        /// </summary>
        public void SelectFilePath()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            var result = dlg.ShowDialog();

            if (result == true)
            {
                var file = new FirmwareFileViewModel() { Name = dlg.FileName };

                // UpdateMethod is stored as an enum name string, so the comparison is against the
                // name rather than the enum value.
                if (SelectedTarget.UpdateMethod == FirmwareUpdateMethod.MassStorage.ToString())
                {
                    // A new file on a MassStorage target gets location 1; other update methods leave
                    // it null.
                    file.StorageLocation = 1; //Default to the bootstrap section
                }

                SelectedTarget.Files.Add(file);
                SelectedTarget.SelectedFile = file;

                // CanAdd is raised after the file is added so its guard is read again.
                NotifyOfPropertyChange(() => CanAdd);
            }
        }

        public void RemoveFilePath()
        {
            if (SelectedTarget != null)
            {
                // The index is taken before removal so the next file moves into the same position.
                // Removing b from [a, b, c] selects c, and removing c selects a. If the list
                // becomes empty, SelectedFile is not changed here.
                var idx = SelectedTarget.Files.IndexOf(SelectedTarget.SelectedFile);

                SelectedTarget.Files.Remove(SelectedTarget.SelectedFile);

                if (idx >= 0 && idx <= SelectedTarget.Files.Count - 1)
                {
                    SelectedTarget.SelectedFile = SelectedTarget.Files[idx];
                }
                else if (SelectedTarget.Files.Count > 0)
                {
                    SelectedTarget.SelectedFile = SelectedTarget.Files[0];
                }
            }
        }

        /// <summary>
        /// Starts a fresh draft target, not yet in Targets, with the default HID update method
        /// and CRC verification.
        /// </summary>
        public void New()
        {
            // Assigning SelectedTarget also attaches the setter's CanAdd relay, so the draft ends
            // up with that handler as well as the one below.
            SelectedTarget = new PackageTargetViewModel()
            {
                UpdateMethod = FirmwareUpdateMethod.HID.ToString(),
                VerificationMode = FirmwareVerificationMode.CRC.ToString()
            };
            // This second handler also raises CanDownload whenever the draft's CanAdd changes.
            SelectedTarget.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "CanAdd")
                {
                    this.NotifyOfPropertyChange(() => CanAdd);
                    this.NotifyOfPropertyChange(() => CanDownload);
                }
            };
        }

        public void Add()
        {
            // Only a selected target that is not already in Targets, and whose own CanAdd holds,
            // is appended. Afterwards New starts the next draft.
            if (SelectedTarget != null && SelectedTarget.CanAdd && !this.Targets.Contains(SelectedTarget))
            {
                // SortOrder is the position at the time of adding: the first target gets 0, the
                // second 1.
                SelectedTarget.SortOrder = this.Targets.Count;
                Targets.Add(SelectedTarget);
                NotifyOfPropertyChange(() => Targets);
                NotifyOfPropertyChange(() => CanDownload);
                New();
            }
        }

        public bool CanAdd
        {
            get
            {
                return SelectedTarget != null && SelectedTarget.CanAdd;
            }
        }

        public void Remove()
        {
            // Uses the same reselection as RemoveFilePath: removing A from [A, B, C] selects B,
            // removing C selects A, and emptying the list starts a new draft. A draft that is not
            // in Targets removes nothing, but it is still replaced by Targets[0] when the list is
            // not empty. SortOrder values of the remaining targets are not renumbered here.
            int idx = Targets.IndexOf(SelectedTarget);
            Targets.Remove(SelectedTarget);

            if (idx >= 0 && idx <= Targets.Count - 1)
            {
                SelectedTarget = Targets[idx];
            }
            else if (Targets.Count > 0)
            {
                SelectedTarget = Targets[0];
            }
            else
                New();

            NotifyOfPropertyChange(() => Targets);
            NotifyOfPropertyChange(() => CanDownload);
        }

        public void NewPackage()
        {
            // Replaces the list instead of clearing it, so the Targets setter raises a change.
            // FormatRevision is not reset.
            Targets = new BindableCollection<PackageTargetViewModel>();
            New();
            ProductIDNumber = null;
            Revision = null;
            Model = Description = ChangeNotes = null;
        }

        public bool CanRemove
        {
            get
            {
                return SelectedTarget != null;
            }
        }

        public bool CanTargetUp
        {
            get
            {
                // Enabled only for a selected target whose SortOrder is above 0, in a list of at
                // least two.
                return Targets != null && Targets.Count > 1 && SelectedTarget != null && SelectedTarget.SortOrder > 0;
            }
        }

        public bool CanTargetDown
        {
            get
            {
                // True even for the last target, whose SortOrder is Count - 1; TargetDown's own
                // bounds check then makes the call do nothing.
                return Targets != null && Targets.Count > 1 && SelectedTarget != null && SelectedTarget.SortOrder < Targets.Count;
            }
        }

        public void TargetUp()
        {
            if (SelectedTarget == null) return;

            var idx = Targets.IndexOf(SelectedTarget);

            // A draft, which has index -1, and the first entry both stop here.
            if (idx <= 0) return;

            // Swaps with the previous entry by assigning both slots, then renumbers every
            // SortOrder from 0. For [A, B, C] with C selected, the list becomes [A, C, B] with
            // orders 0, 1, 2.
            var temp = Targets[idx - 1];

            Targets[idx - 1] = SelectedTarget;
            Targets[idx] = temp;

            int i = 0;

            foreach (PackageTargetViewModel target in Targets)
            {
                target.SortOrder = i++;
            }

            // This is the same object, so the SelectedTarget setter raises nothing. The two guard
            // notifications below are what refresh the move buttons.
            SelectedTarget = Targets[idx - 1];

            NotifyOfPropertyChange(() => CanTargetDown);
            NotifyOfPropertyChange(() => CanTargetUp);
        }

        public void TargetDown()
        {
            if (SelectedTarget == null) return;

            var idx = Targets.IndexOf(SelectedTarget);

            // A draft target has index -1 and stops here, as does the last listed target.
            if (idx < 0 || idx >= Targets.Count - 1) return;

            // Mirrors TargetUp: swap with the next entry, renumber SortOrder from 0, and notify
            // the move guards explicitly because reselecting the same object raises nothing.
            var temp = Targets[idx + 1];

            Targets[idx + 1] = SelectedTarget;
            Targets[idx] = temp;

            int i = 0;

            foreach (PackageTargetViewModel target in Targets)
            {
                target.SortOrder = i++;
            }

            SelectedTarget = Targets[idx + 1];

            NotifyOfPropertyChange(() => CanTargetDown);
            NotifyOfPropertyChange(() => CanTargetUp);
        }

        private BindableCollection<PackageTargetViewModel> _Targets;
        public BindableCollection<PackageTargetViewModel> Targets
        {
            get
            {
                return _Targets;
            }

            set
            {
                if (_Targets != value)
                {
                    _Targets = value;
                    NotifyOfPropertyChange(() => Targets);
                }
            }
        }

        private PackageTargetViewModel _SelectedTarget;
        public PackageTargetViewModel SelectedTarget
        {
            get
            {
                return _SelectedTarget;
            }

            set
            {
                if (_SelectedTarget != value)
                {
                    _SelectedTarget = value;
                    NotifyOfPropertyChange(() => SelectedTarget);
                    NotifyOfPropertyChange(() => CanTargetDown);
                    NotifyOfPropertyChange(() => CanTargetUp);
                    NotifyOfPropertyChange(() => CanRemove);
                    NotifyOfPropertyChange(() => CanAdd);

                    // Every assignment of a non-null target attaches another CanAdd relay, and
                    // none is detached here. A target that is selected again therefore receives an
                    // additional handler.
                    if (_SelectedTarget != null)
                    {
                        _SelectedTarget.PropertyChanged += (s, e) =>
                        {
                            if (e.PropertyName == "CanAdd") { this.NotifyOfPropertyChange(() => CanAdd); }
                        };
                    }


                }
            }
        }

        private string _Model;
        public string Model
        {
            get
            {
                return _Model;
            }
            set
            {
                if (_Model != value)
                {
                    _Model = value;
                    NotifyOfPropertyChange(() => Model);
                    NotifyOfPropertyChange(() => CanDownload);
                }
            }
        }

        private int? _ProductIDNumber;
        public int? ProductIDNumber
        {
            get
            {
                return _ProductIDNumber;
            }
            set
            {
                if (_ProductIDNumber != value)
                {
                    _ProductIDNumber = value;
                    NotifyOfPropertyChange(() => ProductIDNumber);
                    NotifyOfPropertyChange(() => CanDownload);
                }
            }
        }

        /// <summary>
        /// Hex string view of ProductIDNumber: 255 reads as "FF", and setting "ff" or "FF" stores
        /// 255. Setting it goes through ProductIDNumber, which raises ProductIDNumber and
        /// CanDownload but not ProductID. Int32.Parse throws on an empty, null or non-hex string.
        /// </summary>
        public string ProductID
        {
            get
            {
                if (!ProductIDNumber.HasValue)
                {
                    return "";
                }

                return ProductIDNumber.Value.ToString("X");
            }
            set
            {
                ProductIDNumber = Int32.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        private string _Revision;
        public string Revision
        {
            get
            {
                return _Revision;
            }
            set
            {
                if (_Revision != value)
                {
                    _Revision = value;
                    NotifyOfPropertyChange(() => Revision);
                    NotifyOfPropertyChange(() => CanDownload);
                }
            }
        }

        private decimal? _FormatRevision;
        public decimal? FormatRevision
        {
            get
            {
                return _FormatRevision;
            }
            set
            {
                if (_FormatRevision != value)
                {
                    _FormatRevision = value;
                    NotifyOfPropertyChange(() => FormatRevision);
                    NotifyOfPropertyChange(() => CanDownload);
                }
            }
        }

        private string _Description;
        public string Description
        {
            get
            {
                return _Description;
            }
            set
            {
                if (_Description != value)
                {
                    _Description = value;
                    NotifyOfPropertyChange(() => Description);
                    NotifyOfPropertyChange(() => CanDownload);
                }
            }
        }

        private string _ChangeNotes;
        public string ChangeNotes
        {
            get
            {
                return _ChangeNotes;
            }
            set
            {
                if (_ChangeNotes != value)
                {
                    _ChangeNotes = value;
                    NotifyOfPropertyChange(() => ChangeNotes);
                }
            }
        }

        private bool _DownloadPercentIsVisible;
        public bool DownloadPercentIsVisible
        {
            get
            {
                return _DownloadPercentIsVisible;
            }

            set
            {
                if (_DownloadPercentIsVisible != value)
                {
                    _DownloadPercentIsVisible = value;
                    NotifyOfPropertyChange(() => DownloadPercentIsVisible);
                }
            }
        }

        private double _DownloadPercentComplete;
        public double DownloadPercentComplete
        {
            get
            {
                return _DownloadPercentComplete;
            }

            set
            {
                if (_DownloadPercentComplete != value)
                {
                    _DownloadPercentComplete = value;
                    NotifyOfPropertyChange(() => DownloadPercentComplete);
                }
            }
        }

        /// <summary>
        /// Set once by the constructor, through SetHeaderView, to the PackagerHeaderViewModel.
        /// </summary>
        private object _HeaderView;

        public override object HeaderView
        {
            get
            {
                return _HeaderView;
            }
        }

        private void SetHeaderView(object value)
        {
            if (_HeaderView != value)
            {
                _HeaderView = value;
                NotifyOfPropertyChange(() => HeaderView);
            }
        }

        /// <summary>
        /// Enum names rather than values, matching the string-typed UpdateMethod, VerificationMode
        /// and CustomerReplacementType properties they feed.
        /// </summary>
        public IEnumerable<string> UpdateMethodValues
        {
            get
            {
                return Enum.GetNames(typeof(FirmwareUpdateMethod));
            }
        }

        public IEnumerable<string> VerificationModeValues
        {
            get
            {
                return Enum.GetNames(typeof(FirmwareVerificationMode));
            }
        }

        public IEnumerable<string> CustomerReplacementTypeValues
        {
            get
            {
                return Enum.GetNames(typeof(CustomerReplacementType));
            }
        }

        public override object SidebarView
        {
            get
            {
                // Returns null, so this screen supplies no sidebar content.
                return null;
            }
        }

        public override bool CanNavigateHome
        {
            get
            {
                return true;
            }
        }
    }
}

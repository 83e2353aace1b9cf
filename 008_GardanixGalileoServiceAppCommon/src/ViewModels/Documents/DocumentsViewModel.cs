/*
 * Lists the machine's documentation files for the selected interface language and opens one on
 * request. Each display rebuilds the list. Every configured document whose locale equals the
 * selected language's two-letter code has its full path resolved asynchronously against the
 * configured root paths. Each document that resolves is added on the UI thread, and the list is
 * then re-sorted by display name. A designer subclass fills in sample entries for the XAML
 * workspace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.FileSystem;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Documents
{
    public class DocumentsViewModel : MainAreaContentViewModel
    {
        MachineConfig _config;
        IApplicationResourcesManager _resources;

        public DocumentsViewModel(MachineConfig config, IApplicationResourcesManager resources)
            : base()
        {
            _resources = resources;
            _config = config;
        }

        public override void OnDisplay()
        {
            FileSystemUtility fsUtil = new FileSystemUtility();

            // A new collection on each display drops the entries shown on earlier visits.
            this.Documents = new BindableCollection<DocumentFileViewModel>();

            if (_config.Documents != null && _config.Documents.Files != null)
            {
                // Matching is exact string equality: a document with locale "en" appears only
                // while the selected culture's two-letter name is "en", and a document with no
                // locale never appears.
                foreach (DocumentFile document in _config.Documents.Files.Where(f=>f.Locale == _resources.SelectedLocale.TwoLetterISOLanguageName))
                {
                    // Paths resolve without being awaited, so OnDisplay returns before any
                    // document is added, and documents arrive in the order their lookups finish.
                    document.GetFullPath(_config.Documents.RootPaths).ContinueWith(t =>
                    {
                        string path = t.Result;

                        // A null or blank resolved path leaves that document out of the list.
                        if (!string.IsNullOrWhiteSpace(path))
                        {
                            // Dispatcher.Invoke runs the change on the UI thread, which owns the
                            // bound collection.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                lock (padlock)
                                {
                                    this.Documents.Add(new DocumentFileViewModel() { 
                                        Name = document.Name,  
                                        DisplayName = document.Name,  
                                        Path = path 
                                    });

                                    // A sorted copy replaces the collection after every add, which
                                    // raises a Documents change so the view rebinds. Three
                                    // resolved documents therefore cause three sorts and three
                                    // rebinds.
                                    this.Documents = new BindableCollection<DocumentFileViewModel>(this.Documents.OrderBy(d => d.DisplayName));
                                }
                            });
                        }
                    });
                }
            }

            base.OnDisplay();
        }

        public BindableCollection<DocumentFileViewModel> Documents
        {
            get
            {
                return _Documents;
            }

            set
            {
                if (_Documents != value)
                {
                    _Documents = value;
                    this.NotifyOfPropertyChange(() => Documents);
                }
            }
        }

        BindableCollection<DocumentFileViewModel> _Documents;

        public override object SidebarView
        {
            get
            {
                return null;
            }
        }

        public override object HeaderView
        {
            get
            {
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
        public override bool ReturnToMainMenuOnDisconnect
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Random instance shared by all instances of this class.
        /// </summary>
        static Random rnd = new Random();

        /// <summary>
        /// Guards the add-and-replace step for each document as a single unit.
        /// </summary>
        private object padlock = new object();
    }

    public class DocumentFileViewModel: PropertyChangedBase
    {
        public void OpenFile()
        {
            // With a file path, Process.Start opens the file in the program the shell associates
            // with its type.
            Process.Start(this.Path);
        }

        public string Name 
        {
            get
            {
                return _Name;
            }
            set 
            { 
                // Name, DisplayName and Path each raise a change notice only when the new value
                // differs from the old one.
                if(_Name != value)
                {
                    _Name = value;
                    this.NotifyOfPropertyChange(() => Name);
                }
            }
        }

        public string DisplayName 
        {
            get
            {
                return _DisplayName;
            }
            set 
            { 
                if(_DisplayName != value)
                {
                    _DisplayName = value;
                    this.NotifyOfPropertyChange(() => DisplayName);
                }
            }
        }

        public string Path
        {
            get
            {
                return _Path;
            }
            set
            {
                if (_Path != value)
                {
                    _Path = value;
                    this.NotifyOfPropertyChange(() => Path);
                }
            }
        }

        string _Name;
        string _DisplayName;
        string _Path;
    }

    //used for displaying in the XAML workspace
    public class DocumentsDesignerViewModel : DocumentsViewModel
    {
        /// <summary>
        /// Both dependencies are null, so this instance only holds the fixed sample list below;
        /// OnDisplay reads the configuration and cannot run on it.
        /// </summary>
        public DocumentsDesignerViewModel()
            : base(null, null)
        {
            this.Documents = new BindableCollection<DocumentFileViewModel>(new List<DocumentFileViewModel>() {
                new DocumentFileViewModel() { DisplayName="Machine Schematic", Name="Machine Schematic", Path="\\documents\\schematic.pdf" },
                new DocumentFileViewModel() { DisplayName="User Manual", Name="User Manual", Path="\\documents\\usermanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Service Manual", Name="Service Manual", Path="\\documents\\servicemanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Machine Schematic", Name="Machine Schematic", Path="\\documents\\schematic.pdf" },
                new DocumentFileViewModel() { DisplayName="User Manual", Name="User Manual", Path="\\documents\\usermanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Service Manual", Name="Service Manual", Path="\\documents\\servicemanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Machine Schematic", Name="Machine Schematic", Path="\\documents\\schematic.pdf" },
                new DocumentFileViewModel() { DisplayName="User Manual", Name="User Manual", Path="\\documents\\usermanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Service Manual", Name="Service Manual", Path="\\documents\\servicemanual.pdf" },
                new DocumentFileViewModel() { DisplayName="Machine Schematic", Name="Machine Schematic", Path="\\documents\\schematic.pdf" }
            });
        }
    }
}

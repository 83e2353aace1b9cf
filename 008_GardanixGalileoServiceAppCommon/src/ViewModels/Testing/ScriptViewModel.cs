/*
 * Wraps one test script file for editing in the UI. Contents holds the editor text, and changing
 * it sets IsChanged. IsChanged in turn refreshes Name, so the list shows a trailing asterisk while
 * edits are unsaved. Save writes Contents back to the file and clears the flag.
 */
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using System.IO;
using Gardanix.Galileo.Library.Application;
using System.Windows.Threading;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Testing
{
    public class ScriptViewModel : PropertyChangedBase
    {
        private TestFile _testFile;
        private IConfigTranslator _scriptTranslator;

        public ScriptViewModel(TestFile testFile, int sortOrder, IConfigTranslator scriptTranslator)
        {
            this._testFile = testFile;
            this._scriptTranslator = scriptTranslator;
            this.SortOrder = sortOrder;
            
            // Assigning Contents goes through its setter, which sets IsChanged to true, so the
            // next line resets the flag. These two lines must stay in this order.
            this.Contents = testFile.Contents;
            this.IsChanged = false;
        }

        public string Name
        {
            get
            {
                // Returns the translated display name of the file, with " *" appended while
                // unsaved. For example, a translated name X shows as X * after an edit.
                return this._scriptTranslator.GetTranslation(TestFile.GetDisplayName(this._testFile.Filename)) + (this.IsChanged ? " *" : "");
            }
        }

        public string Filename
        {
            get
            {
                return this._testFile.Filename;
            }
        }

        public void Save()
        {
            // Overwrites the file named by Filename. If the write throws, IsChanged stays true
            // because the reset comes after it.
            File.WriteAllText(this.Filename, this.Contents);
            this.IsChanged = false;
        }

        private bool _IsChanged;
        public bool IsChanged {
            get {
                return this._IsChanged;
            }
            set {
                if (this._IsChanged != value) {
                    this._IsChanged = value;
                    NotifyOfPropertyChange(() => this.IsChanged);
                    // Name depends on IsChanged, so both are raised together.
                    NotifyOfPropertyChange(() => this.Name);
                }
            }
        }
       
        private string _Contents;

        public string Contents
        {
            get { return _Contents; }
            set {
                if (_Contents != value) {
                    _Contents = value;
                    NotifyOfPropertyChange(() => this.Contents);
                    this.IsChanged = true;
                }
            }
        }

        private int _SortOrder;
        public int SortOrder
        {
            get { return _SortOrder; }
            set {
                if (_SortOrder != value) {
                    _SortOrder = value;
                    NotifyOfPropertyChange(() => this.SortOrder);
                }
            }
        }
    }
}

/*
 * One row of a test sequence: a numbered test file that can be run again and expanded to show its
 * step results. Name goes through the optional translator, while EnglishName keeps the
 * untranslated display name. Result and Condition copy the sole step's values only when Details
 * holds exactly one entry and the row is collapsed. An expanded row shows those values in its step
 * rows instead. Toggling IsExpanded asks the display model to rebuild AllRows. Execute reloads the
 * test file and hands this row to the sequence view model for a retest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    public class TestViewModel : PropertyChangedBase, ITestRowViewModel
    {
        private readonly TestSequenceViewModel sequenceViewModel;

        public int? Step { get; private set; }

        public TestFile TestFile { get; private set; }

        private IConfigTranslator scriptTranslator;
        public string Name
        {
            get {
                if (TestFile == null)
                    return "";
                // With no translator, Name equals EnglishName.
                if (scriptTranslator == null)
                    return TestFile.GetDisplayName(TestFile.Filename);
                return scriptTranslator.GetTranslation(TestFile.GetDisplayName(TestFile.Filename));  }
        }

        public string EnglishName
        {
            get
            {
                if (TestFile == null)
                    return "";
                return TestFile.GetDisplayName(TestFile.Filename);
            }
        }

        bool isExpanded;
        private TestSequenceDisplayViewModel sequenceDisplayModel;

        /// <summary>
        /// The property name is raised on the display model, not on this row, because expanding
        /// changes which step rows AllRows yields. This row's own Result and Condition get no
        /// notification here.
        /// </summary>
        public bool IsExpanded { get { return isExpanded; } set { isExpanded = value; if (sequenceDisplayModel != null)sequenceDisplayModel.NotifyOfPropertyChange("AllRows");  } }

        public bool CanExecute
        {
            // A row built without a sequence view model cannot run, because Execute calls through
            // it.
            get { return sequenceViewModel != null; }
        }

        public bool CanExpand
        {
            get 
            { 
                // A null or empty Details list leaves the row unexpandable.
                return Details != null && Details.Any(); 
            }
        }

        public string Condition
        {
            get
            {
                if (SingleResult == null || IsExpanded)
                    return null;
                return SingleResult.Condition;
            }
        }

        public string Result
        {
            get
            {
                if (SingleResult == null || IsExpanded)
                    return null;
                return SingleResult.Result;
            }
        }

        public string DisplayText
        {
            get
            { 
                // For example, step 3 with the name Voltage shows as "3. Voltage".
                return String.Format("{0}. {1}", this.Step, Name); 
            }
        }

        public void Execute()
        {
            // Reload the test file from the disk before executing it,
            // so that we allow the user to skip re-logging in to the fixture
            // just to update a test.
            TestFile = TestFile.Reload();
            // Retest receives this row after TestFile has been replaced, so it sees the reloaded
            // file.
            sequenceViewModel.Retest(this);
        }

        private TestStatus _Status = TestStatus.NotRun;
        public TestStatus Status
        {
            get
            {
                return _Status;
            }
            set
            {
                if (_Status != value)
                {
                    _Status = value;
                    NotifyOfPropertyChange(() => Status);
                }
            }
        }

        public IList<TestStepViewModel> Details
        {
            get; set;
        }

        private TestStepViewModel SingleResult
        {
            get
            {
                // Returns null for zero or several steps. For example, a test with three step rows
                // has no single result, so its collapsed row leaves Result and Condition empty.
                if (Details == null || Details.Count != 1)
                    return null;
                return Details.Single();
            }
        }

        /// <summary>
        /// The row keeps references to both the sequence view model, which runs tests, and the
        /// display model, which it refreshes on expansion. Either one may be null.
        /// </summary>
        public TestViewModel(TestSequenceViewModel sequenceViewModel,
            TestSequenceDisplayViewModel sequenceDisplayModel,
            int step, TestFile testFile, IConfigTranslator scriptTranslator)
        {
            this.sequenceViewModel = sequenceViewModel;
            this.sequenceDisplayModel = sequenceDisplayModel;
            TestFile = testFile;
            this.Step = step;
            this.scriptTranslator = scriptTranslator;
        }
    }
}

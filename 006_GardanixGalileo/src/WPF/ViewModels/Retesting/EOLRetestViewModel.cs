/*
 * Holds one test row: a TestFile with its 1-based step number, a display name translated when a
 * translator is present, the run Status, and the step Details filled in by the sequence. A
 * collapsed row with exactly one step shows that step's Result and Condition inline. Execute
 * reloads the file and asks the sequence to retest this row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF.ViewModels.Retesting
{
    public class EOLRetestViewModel : PropertyChangedBase, IEOLRetestRowViewModel
    {
        private readonly Retesting.EOLRetestSequenceViewModel sequenceViewModel;

        private readonly IConfigTranslator scriptTranslator;

        private Retesting.EOLRetestSequenceDisplayViewModel sequenceDisplayModel;

        public int? Step { get; private set; }

        public TestFile TestFile { get; private set; }

        public string Name
        {
            get
            {
                if (TestFile == null) return "";
                // Without a translator, as in the designer previews, the untranslated display name
                // is shown.
                if (scriptTranslator == null) return TestFile.GetDisplayName(TestFile.Filename);

                return scriptTranslator.GetTranslation(TestFile.GetDisplayName(TestFile.Filename));
            }
        }

        /// <remarks>
        /// Used by the QA Test System to associate Test Results with a Test Plan, which does not use Translations.
        /// </remarks>
        public string EnglishName
        {
            get
            {
                if (TestFile == null) return "";

                return TestFile.GetDisplayName(TestFile.Filename);
            }
        }

        private bool isExpanded;

        public bool IsExpanded
        {
            get { return isExpanded; }
            set
            {
                // There is no equality check, so every assignment re-raises AllRows on the display
                // model.
                isExpanded = value;
                if (sequenceDisplayModel != null)
                    sequenceDisplayModel.NotifyOfPropertyChange("AllRows");
            }
        }

        public bool CanExecute { get { return sequenceViewModel != null; } }

        /// <summary>
        /// An empty or null Details list counts as not expandable.
        /// </summary>
        public bool CanExpand { get { return Details != null && Details.Any(); } }
        /// <summary>
        /// With one step whose condition is "10 &lt; x &lt; 50", the collapsed row shows that text
        /// and the expanded row shows null, since the step row below shows it. With zero or two
        /// steps, the value is always null.
        /// </summary>
        public string Condition { get { return SingleResult == null || this.IsExpanded ? null : SingleResult.Condition; } }

        public string Result { get { return SingleResult == null || this.IsExpanded ? null : SingleResult.Result; } }

        public string DisplayText
        {
            get
            {
                // Step 2 gives "2. " followed by Name.
                return string.Format("{0}. {1}", Step.GetValueOrDefault(), Name);
            }
        }

        public void Execute()
        {
            // The sequence runs model.TestFile.Contents, so replacing TestFile before Retest makes
            // the retest use the reloaded file.
            TestFile = TestFile.Reload();
            sequenceViewModel.Retest(this);
        }

        private TestStatus _Status = TestStatus.NotRun;

        public TestStatus Status
        {
            get { return _Status; }
            set
            {
                if (_Status != value)
                {
                    _Status = value;
                    NotifyOfPropertyChange(() => Status);
                }
            }
        }

        public IList<EOLRetestStepViewModel> Details { get; set; }

        /// <summary>
        /// This is null when there are zero or several steps, which blanks Result and Condition.
        /// </summary>
        private EOLRetestStepViewModel SingleResult { get { return this.Details == null || this.Details.Count != 1 ? null : this.Details.Single(); } }

        public EOLRetestViewModel(Retesting.EOLRetestSequenceViewModel sequenceViewModel, Retesting.EOLRetestSequenceDisplayViewModel sequenceDisplayModel, int step, TestFile testFile, IConfigTranslator scriptTranslator)
        {
            this.sequenceViewModel = sequenceViewModel;
            this.sequenceDisplayModel = sequenceDisplayModel;
            this.TestFile = testFile;
            this.Step = step;
            this.scriptTranslator = scriptTranslator;
        }
    }
}

using Caliburn.Micro;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    /// <summary>
    /// Represents an inline sub-step of a regular test.
    /// 
    /// For regular execution, we really just want these visible so
    ///  we can see the step by step progress.  For tests flagged
    /// for alternate execution (e.g. debug or bulk data collection)
    /// there would be actual variability to the number and results
    /// here, and we would put in more logic to dynamically
    /// determine a pass/fail result for the overall test based
    /// on the results of the sub-steps.
    /// </summary>
    public class TestStepViewModel : PropertyChangedBase, ITestRowViewModel
    {
        /// <summary>
        /// Keeping this interface common allows certain templates
        /// (such as the one for indexes) to work the same for both
        /// the delegate and step -- even though we are not using
        /// it at all for this implementation.
        /// </summary>
        public int? Step { get { return null; } }

        // Properties for a sub-step
        public string Name { get; private set; }
        public string Result { get; private set; }
        public string Condition { get; private set; }
        public TestStatus Status { get; private set; }

        // Hackish, but we're reusing the same template.
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Steps are leaves: they never expand or re-run, and IsExpanded only exists for template
        /// binding.
        /// </summary>
        public bool CanExpand { get { return false; } }
        public bool CanExecute { get { return false; } }
        public void Execute() { /* nothing */ }

        public TestStepViewModel(string name, string result, string condition, TestStatus status)
        {
            // The four leading spaces indent the step name under its parent test in the shared row
            // template.
            Name = "    " + name;
            Result = result;
            Condition = condition;
            Status = status;
        }
    }
}

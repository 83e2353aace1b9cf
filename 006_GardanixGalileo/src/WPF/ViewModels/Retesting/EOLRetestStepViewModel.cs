/*
 * Holds one step row under a test: name, result, condition and status are set once in the
 * constructor. It has no step number and cannot expand or execute, so it shows only beneath an
 * expanded test row.
 */
using System.Windows;
using Caliburn.Micro;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.WPF.ViewModels.Retesting
{
    public class EOLRetestStepViewModel : PropertyChangedBase, IEOLRetestRowViewModel
    {
        public int? Step { get { return null; } }
        public string Name { get; private set; }
        public string Result { get; private set; }
        public string Condition { get; private set; }
        public TestStatus Status { get; private set; }
        public bool IsExpanded { get; set; }
        public bool CanExpand { get { return false; } }
        public bool CanExecute { get { return false; } }

        public bool Selected { get; set; }

        public void Execute() { }

        public EOLRetestStepViewModel(string name, string result, string condition, TestStatus status)
        {
            // The four-space prefix indents the step under its parent test in the shared name
            // column.
            this.Name = "    " + name;
            this.Result = result;
            this.Condition = condition;
            this.Status = status;
        }
    }
}

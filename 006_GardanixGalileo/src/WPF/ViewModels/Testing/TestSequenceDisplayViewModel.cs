using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;

namespace Gardanix.Galileo.WPF.ViewModels.Testing
{
    /// <summary>
    /// Flattens tests and their expanded steps into the one list of rows the view binds to.
    /// </summary>
    public class TestSequenceDisplayViewModel : PropertyChangedBase
    {
        public TestSequenceDisplayViewModel()
        {
            ShowRetestColumn = true;
        }

        IList<TestViewModel> _Values;

        /// <summary>
        /// Exposed for easy binding of combined delegate and test step entries.
        /// Could be more complex if we needed to display dynamic results
        /// in later versions.
        /// </summary>
        public  IEnumerable<ITestRowViewModel> AllRows
        {
            get
            {
                // Throws if Values is null, so Values must be set before AllRows is read.
                return Values.SelectMany(GetAllRows);
            }
        }

        IEnumerable<ITestRowViewModel> GetAllRows(TestViewModel model)
        {
            // Always need first row
            yield return model;

            // Sometimes we also need rows beneath
            if (model.IsExpanded)
                foreach (var step in model.Details)
                    yield return step;
        }

        /// <summary>
        /// Values keeps the same list reference after its rows change in place, so callers raise
        /// this to redraw.
        /// </summary>
        public void RefreshUI()
        {
            NotifyOfPropertyChange(() => Values);
            NotifyOfPropertyChange(() => AllRows);
        }

        public IList<TestViewModel> Values
        {
            get { return _Values; }
            set
            {
                if (_Values != value)
                {
                    this._Values = value;
                    RefreshUI();
                }
            }
        }

        bool _ShowRetestColumn;
        public bool ShowRetestColumn
        {
            get { return _ShowRetestColumn; }
            set
            {
                if (_ShowRetestColumn != value)
                {
                    _ShowRetestColumn = value;
                    NotifyOfPropertyChange(() => ShowRetestColumn);
                }
            }
        }
    }
}

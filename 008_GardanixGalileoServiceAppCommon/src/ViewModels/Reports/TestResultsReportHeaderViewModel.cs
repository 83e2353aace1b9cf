/*
 * Drives the header area of a test results report. It holds whether the quality report action is
 * visible and forwards the print request to the owning report view model.
 */
using Caliburn.Micro;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class TestResultsReportHeaderViewModel : PropertyChangedBase
    {
        #region Private Variables
        private TestResultsReportViewModel _parent;
        private bool _QualityReportIsVisible;
        #endregion

        #region Constructor
        public TestResultsReportHeaderViewModel(TestResultsReportViewModel parent)
        {
            _parent = parent;
        }
        #endregion

        #region Methods
        /// <summary>
        /// Printing is done entirely by the parent, so the parent passed to the constructor must
        /// not be null.
        /// </summary>
        public void PrintCustomerQualityReport()
        {
            _parent.PrintCustomerQualityReport();
        }
        #endregion

        #region Properties

        public bool QualityReportIsVisible { get { return _QualityReportIsVisible; } set { if (_QualityReportIsVisible != value) { _QualityReportIsVisible = value; NotifyOfPropertyChange(() => QualityReportIsVisible); } } }
        #endregion
    }
}

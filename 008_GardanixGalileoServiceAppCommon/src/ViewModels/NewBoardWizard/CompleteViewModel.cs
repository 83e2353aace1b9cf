/*
 * A view model for the wizard's completion step. It only stores the event aggregator it is given
 * and exposes no properties or actions.
 */
using Caliburn.Micro;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.NewBoardWizard
{
    public class CompleteViewModel : PropertyChangedBase
    {
        #region Private Variables
        private IEventAggregator _eventAggregator;
        #endregion

        #region Constructor
        public CompleteViewModel(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }
        #endregion
    }
}

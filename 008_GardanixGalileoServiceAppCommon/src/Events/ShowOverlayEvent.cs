/*
 * Message carrying an untyped object in a publicly settable ViewModel property.
 */
namespace Gardanix.Galileo.ServiceApp.Common.Events
{
    public class ShowOverlayEvent
    {
        public object ViewModel { get; set; }

        public ShowOverlayEvent(object viewModel)
        {
            ViewModel = viewModel;
        }
    }
}

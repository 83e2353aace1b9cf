using Caliburn.Micro;

namespace Gardanix.Galileo.WPF.ViewModels
{
    /// <summary>
    /// Base of the cloud upload helpers: change notification for the values they expose.
    /// </summary>
    public class GalileoViewModel : PropertyChangedBase
    {
    }
}

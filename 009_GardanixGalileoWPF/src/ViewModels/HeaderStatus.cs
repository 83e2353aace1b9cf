using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.WPF.ViewModels.Testing.StatusPages;

namespace Gardanix.Galileo.WPF.ViewModels
{
    /// <summary>
    /// Hidden is a separate value from the three progress stages.
    /// </summary>
    public enum HeaderStatus
    {
        NotStarted,
        InProgress,
        Complete,
        Hidden
    }
}

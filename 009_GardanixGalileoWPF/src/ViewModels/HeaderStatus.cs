/*
 * Names four header states: not started, in progress, complete, or hidden.
 */
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF.ViewModels
{
    public enum HeaderStatus
    {
        NotStarted,
        InProgress,
        Complete,
        Hidden
    }
}

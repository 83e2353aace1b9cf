/*
 * Lists the states a Roboteq operation can end in or report.
 */
namespace Gardanix.Galileo.API.Roboteq
{
    public enum RoboteqCompletionStatus
    {
        NotStarted,
        Complete,
        ResendLimitHit,
        Error
    }
}

/*
 * Lists the states a C3 operation can end in or report.
 */
namespace Gardanix.Galileo.API.C3
{
    public enum C3CompletionStatus
    {
        NotStarted,
        Complete,
        ResendLimitHit,
        Error
    }
}

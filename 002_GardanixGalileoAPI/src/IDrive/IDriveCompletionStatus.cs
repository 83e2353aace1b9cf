/*
 * Lists the states an IDrive operation can end in or report.
 */
namespace Gardanix.Galileo.API.IDrive
{
    public enum IDriveCompletionStatus
    {
        NotStarted,
        Complete,
        ResendLimitHit,
        Error
    }
}

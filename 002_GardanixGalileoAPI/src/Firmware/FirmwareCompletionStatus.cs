/*
 * Lists the states a firmware operation can end in or report.
 */
namespace Gardanix.Galileo.API.Firmware
{
    public enum FirmwareCompletionStatus
    {
        NotStarted,
        Complete,
        Cancelled,
        Error,
        FileCouldNotBeRead
    }
}

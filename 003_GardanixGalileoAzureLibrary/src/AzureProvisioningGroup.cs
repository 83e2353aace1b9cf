using Newtonsoft.Json;
using Microsoft.Azure.Devices;
using Gardanix.Galileo.Library.Debugging;

namespace Gardanix.Galileo.Azure.Library
{
    /// <summary>
    /// Numeric values differ from AzureUploadHourStatus, so the two enums must not be cast into
    /// each other.
    /// </summary>
    public enum AzureProvisioningStatus
    {
        NotStarted = 0,  // returned when process has not yet started
        Started = 1,    // returned when process has not yet finished
                        // returned when process finished status OK -- for UploadHours process, status == Server payload received successfully
        Success = 2,
        Error = 3,       // returned when an error occurred during the process
        NotFound = 4,    // returned when Azure did not locate the item
        Found = 5        // returned when Azure did locate the item
    }

    /// <summary>
    /// Success is 5 here but 2 in AzureProvisioningStatus.
    /// </summary>
    public enum AzureUploadHourStatus
    {
        NotStarted = 0,  // returned when process has not yet started
        BadRequest = 1,
        Started = 2,    // returned when process has not yet finished
        Connected = 3,
        Failed = 4,
                    // returned when process finished status OK -- for UploadHours process, status == Server payload received successfully
        Success = 5,
        /// <summary>
        /// Received marks a device message that is not yet final; the upload flow uses it for the
        /// CommandAck step.
        /// </summary>
        Received = 6,
        Sent = 7,
        MaxTimeout = 8
    }
    /// <summary>
    /// Classifies a device-to-cloud message: an ack of a command or recorded data.
    /// </summary>
    public enum AzureRecordsType
    {
        CommandAck = 0,
        Recorded = 1,
        Undefined = 2
    }
}

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// Writes provisioning and upload-hour telemetry.
    /// </summary>
    public interface ITelemetryLog
    {
        void InsertProvisioningStatus();
        void InsertUploadHourPayload(string payload);
    }
}

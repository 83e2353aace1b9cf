namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// The steps a programming run reports, in the order they run; the progress list marks a
    /// still-Ready step as done once a later step reports.
    /// </summary>
    public enum ProgrammingStep
    {
        NotStarted,
        SelectFirmwarePackage,
        DownloadDataLog,
        ReadingFile,
        ExtractFirmware,
        PreparingDevice,
        DisablingModules,
        ResetMachine,
        UpdateModuleFirmware,
        WritingPatch,
        WritingConfig,
        WritingCalibration,
        ResettingM2000,
        VerifyFirmware,
        PerformTest,
        ReceivedMachineModel,
        ReceivedTPM,
        Enrollment,
        ResetMachine4,
        RegisterationSuccess,
        ProvisionCleanUp,
        SwitchToSecondaryEndPoint,
        ReceivedSecondaryUploadHour,
        SwitchToPrimaryEndPoint,
        RecievedPrimaryUploadHour,
        UploadHourSucess,
        Complete
    }
}

/*
 * Names the kinds of content the main area can display; IStatus.Kind reports one of these values.
 */
namespace Gardanix.Galileo.Library.Application
{
    /// <summary>
    /// Used to determine what kind of status should be displayed.
    /// </summary>
    public enum MainAreaContent
    {
        /// <summary>
        /// Values are implicit, numbered from 0 in declaration order, so inserting or reordering
        /// members shifts the numbers of every member after it.
        /// </summary>
        Configuration,
        Firmware,
        Testing,
        TestManagement,
        Checklist,
        Status,
        TestResults,
        Terminal,
        FirmwarePackager,
        Utility,
        MainMenu,
        NewBoardWizard,
        IDrive,
        MachineReport,
        ComponentTrace,
        Documents,
        BuildManifest,
        EndOfLineStatus,
        WebReporting,
        C3,
        Battery,
        Aws,
        AzureUploadHour,
        Provisioning,
        UploadHours,
        Syslog,
        ReTesting,
        ReTestingResults,
        ReProvision,
        ReUploadHour,
        Roboteq,
        HelpGalileo
    }
}

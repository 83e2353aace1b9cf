using System;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    /// <summary>
    /// One row of the firmware update results, flattened from a log entry for display.
    /// </summary>
    public class FirmwareUpdateItemViewModel : PropertyChangedBase
    {
        public FirmwareUpdateItemViewModel(FirmwareUpdateLog log)
        {
            // Logs store UTC; the row shows the technician's local time.
            StartTime = log.UtcStartTime.ToLocalTime();
            ModuleName = log.ModuleName;
            HexModuleID = log.HexModuleID;
            // The full version string is preferred; the numeric version is only a fallback when
            // the full one is null or empty.
            OldVersionNumber = (string.IsNullOrEmpty(log.FullOldVersionNumber) ? log.OldVersionNumber.ToString() : log.FullOldVersionNumber);
            NewVersionNumber = (string.IsNullOrEmpty(log.FullNewVersionNumber) ? log.NewVersionNumber.ToString() : log.FullNewVersionNumber);
        }

        public DateTime StartTime { get; set; }
        public string ModuleName { get; set; }
        public string HexModuleID { get; set; }
        public string OldVersionNumber { get; set; }
        public string NewVersionNumber { get; set; }
    }
}

/*
 * Flattens one firmware update log entry into display-ready values. The start time is converted
 * from UTC to local time, and the old and new version numbers become strings.
 */
using System;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Reports
{
    public class FirmwareUpdateItemViewModel : PropertyChangedBase
    {
        public FirmwareUpdateItemViewModel(FirmwareUpdateLog log)
        {
            // Converting here means the report shows times in the local computer's time zone.
            StartTime = log.UtcStartTime.ToLocalTime();
            ModuleName = log.ModuleName;
            HexModuleID = log.HexModuleID;
            OldVersionNumber = log.OldVersionNumber.ToString();
            NewVersionNumber = log.NewVersionNumber.ToString();
        }

        public DateTime StartTime { get; set; }
        public string ModuleName { get; set; }
        public string HexModuleID { get; set; }
        public string OldVersionNumber { get; set; }
        public string NewVersionNumber { get; set; }
    }
}

/*
 * Holds one firmware update record for a module. A record is either built empty or built from a
 * LegacyLogging.FirmwareUpdateLog, whose thirteen matching properties, including its ID, are
 * assigned one for one.
 */
using System;

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// One firmware update of a machine's module (table FirmwareUpdateLog).
    /// </summary>
    public class FirmwareUpdateLog
    {
        public int FirmwareUpdateLogID { get; set; }
        public DateTime UtcStartTime { get; set; }
        /// <summary>
        /// Nullable, so a record can exist with no end time.
        /// </summary>
        public DateTime? UtcEndTime { get; set; }
        public string MachineSerialNumber { get; set; }
        public string MachineModelName { get; set; }
        public string MachineHexProductID { get; set; }
        /// <summary>
        /// Versions are decimals, so 1.10 and 1.1 are equal here.
        /// PackageManifestTarget.CompareRevisions, by contrast, ranks "1.10" above "1.9".
        /// </summary>
        public decimal OldVersionNumber { get; set; }
        public decimal NewVersionNumber { get; set; }
        public string LocalComputerName { get; set; }
        public int LocationID { get; set; }
        public string HexModuleID { get; set; }
        public string ModuleName { get; set; }
        /// <summary>
        /// Nullable, unlike EOLSession.SessionID, so an update need not belong to a session.
        /// </summary>
        public Guid? SessionID { get; set; }

        public FirmwareUpdateLog() { }

        /// <summary>
        /// Keeps the source's FirmwareUpdateLogID rather than starting from 0; a null log throws
        /// NullReferenceException.
        /// </summary>
        public FirmwareUpdateLog(LegacyLogging.FirmwareUpdateLog log)
        {
            FirmwareUpdateLogID = log.FirmwareUpdateLogID;
            UtcStartTime = log.UtcStartTime;
            UtcEndTime = log.UtcEndTime;
            MachineSerialNumber = log.MachineSerialNumber;
            MachineModelName = log.MachineModelName;
            MachineHexProductID = log.MachineHexProductID;
            OldVersionNumber = log.OldVersionNumber;
            NewVersionNumber = log.NewVersionNumber;
            LocalComputerName = log.LocalComputerName;
            LocationID = log.LocationID;
            HexModuleID = log.HexModuleID;
            ModuleName = log.ModuleName;
            SessionID = log.SessionID;
        }
    }
}

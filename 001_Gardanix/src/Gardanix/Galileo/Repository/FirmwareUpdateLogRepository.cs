using PetaPoco;
using System.Collections.Generic;
using System.Linq;
using System.Data.Common;
using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.Repository
{
    /// <summary>
    /// Repository wrapper around acessing FirmwareUpdateLog data.
    /// </summary>
    public class FirmwareUpdateLogRepository : RepositoryBase, IFirmwareUpdateLogRepository
    {
        /// <summary>
        /// Firmware Update Log Repository Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="provider"></param>
        public FirmwareUpdateLogRepository(string connectionString, DbProviderFactory provider)
            : base(connectionString, provider)
        {

        }

        /// <summary>
        /// Saves the firmware update log.
        /// </summary>
        /// <param name="log">The firmware update log.</param>
        public void SaveFirmwareUpdateLog(FirmwareUpdateLog log)
        {
            try
            {
                // An ID above zero means the row already exists and is updated. Zero or less
                // inserts the log and lets the database assign the ID.
                if (log.FirmwareUpdateLogID > 0)
                {
                    Db.Update("FirmwareUpdateLog", "FirmwareUpdateLogID", log);
                }
                else
                {
                    Db.Insert("FirmwareUpdateLog", "FirmwareUpdateLogID", true, log);
                }
            }
            catch //Put in place to Keep Compatibility with the older ICG.
            {
                // Any failure of the first save falls through to this legacy shape, not only a
                // schema mismatch. An exception here propagates to the caller.
                Library.LegacyLogging.FirmwareUpdateLog legacylog = new Library.LegacyLogging.FirmwareUpdateLog(log);
                if (legacylog.FirmwareUpdateLogID > 0)
                {
                    Db.Update("FirmwareUpdateLog", "FirmwareUpdateLogID", legacylog);
                }
                else
                {
                    Db.Insert("FirmwareUpdateLog", "FirmwareUpdateLogID", true, legacylog);
                    log.FirmwareUpdateLogID = legacylog.FirmwareUpdateLogID;
                }
            }
        }

        /// <summary>
        /// Gets the firmware update logs by serial number
        /// </summary>
        /// <param name="serial">The machine serial number.</param>
        /// <returns></returns>
        public List<FirmwareUpdateLog> GetFirmwareUpdateLogsBySerial(string serial)
        {
            List<FirmwareUpdateLog> firmwarelogs = new List<FirmwareUpdateLog>();
            try
            {
                // Oldest start time first.
                firmwarelogs = Db.Fetch<FirmwareUpdateLog>(Sql.Builder.Where("MachineSerialNumber = @0", serial).OrderBy("UtcStartTime"));
            }
            catch //Put in place to Keep Compatibility with the older ICG.
            {
                // Retries with the legacy record shape and converts each row to the current type.
                // firmwarelogs is only assigned when the first fetch succeeds, so it is still
                // empty here.
                foreach (Library.LegacyLogging.FirmwareUpdateLog legacy in Db.Fetch<Library.LegacyLogging.FirmwareUpdateLog>(Sql.Builder.Where("MachineSerialNumber = @0", serial).OrderBy("UtcStartTime")))
                {

                    firmwarelogs.Add(new FirmwareUpdateLog(legacy));
                }
            }
            // Returns an empty list, not null, when no logs match.
            return firmwarelogs;
        }
    }
}

/*
 * Saves firmware update log entries and lists the entries recorded for a given serial number.
 */
using System.Collections.Generic;

namespace Gardanix.Galileo.Library.Logging
{
    public interface IFirmwareUpdateLogRepository
    {
        void                     SaveFirmwareUpdateLog(FirmwareUpdateLog log);
        List<FirmwareUpdateLog>  GetFirmwareUpdateLogsBySerial(string serial);
    }
}

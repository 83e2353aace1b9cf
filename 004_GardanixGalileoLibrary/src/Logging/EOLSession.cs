/*
 * Holds one end-of-line session row and the latest-result row for a serial number. An EOLSession
 * is either built empty and filled in by the caller, or built from a LegacyEOLSession.EOLSession,
 * whose thirteen matching properties are assigned one for one.
 */
using System;

namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// One end-of-line session with a machine (table EOLSession).
    /// </summary>
    public class EOLSession
    {
        /// <summary>
        /// The same Guid type that TestRun.SessionID and FirmwareUpdateLog.SessionID hold.
        /// </summary>
        public Guid SessionID { get; set; }
        public DateTime UtcStartTime { get; set; }
        public string LocalComputerName { get; set; }
        public string Username { get; set; }
        public int LocationID { get; set; }
        public string MachineModelName { get; set; }
        public string MachineHexProductID { get; set; }
        /// <summary>
        /// The Machine and Barcode groups each hold a model name, a hex product ID and a serial
        /// number; each is set independently, and nothing here checks that the two groups agree.
        /// </summary>
        public string MachineSerialNumber { get; set; }
        public string BarcodeModelName { get; set; }
        public string BarcodeHexProductID { get; set; }
        public string BarcodeSerialNumber { get; set; }
        public string ConfigBarcodeScan { get; set; }
        public string SourceApplication { get; set; }

        /// <summary>
        /// Leaves SessionID as Guid.Empty and UtcStartTime as DateTime.MinValue until the caller
        /// sets them.
        /// </summary>
        public EOLSession() { }

        /// <summary>
        /// Assigns every property from session; a null session throws NullReferenceException on the
        /// first read.
        /// </summary>
        public EOLSession(LegacyEOLSession.EOLSession session)
        {
            SessionID = session.SessionID;
            UtcStartTime = session.UtcStartTime;
            LocalComputerName = session.LocalComputerName;
            Username = session.Username;
            LocationID = session.LocationID;
            MachineModelName = session.MachineModelName;
            MachineHexProductID = session.MachineHexProductID;
            MachineSerialNumber = session.MachineSerialNumber;
            BarcodeModelName = session.BarcodeModelName;
            BarcodeHexProductID = session.BarcodeHexProductID;
            BarcodeSerialNumber = session.BarcodeSerialNumber;
            ConfigBarcodeScan = session.ConfigBarcodeScan;
            SourceApplication = session.SourceApplication;
        }
    }

    /// <summary>
    /// The latest outcome for a machine serial number (table EOLSessionResult).
    /// </summary>
    public class EOLSessionResult
    {
        public string SerialNumber { get; set; }
    }
}

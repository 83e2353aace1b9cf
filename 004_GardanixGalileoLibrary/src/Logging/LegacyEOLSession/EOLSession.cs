/*
 * Session record in the LegacyEOLSession namespace that mirrors every field it reads from
 * Gardanix.Galileo.Library.Logging.EOLSession. The copy constructor copies the thirteen fields one
 * by one, so a new field must be added here and copied explicitly, or it is silently dropped.
 */
using System;

namespace Gardanix.Galileo.Library.Logging.LegacyEOLSession
{
    public class EOLSession
    {
        public Guid SessionID { get; set; }
        public DateTime UtcStartTime { get; set; }
        public string LocalComputerName { get; set; }
        public string Username { get; set; }
        public int LocationID { get; set; }
        public string MachineModelName { get; set; }
        public string MachineHexProductID { get; set; }
        public string MachineSerialNumber { get; set; }
        public string BarcodeModelName { get; set; }
        public string BarcodeHexProductID { get; set; }
        public string BarcodeSerialNumber { get; set; }
        public string ConfigBarcodeScan { get; set; }
        public string SourceApplication { get; set; }

        /// <summary>
        /// Leaves every field at its default: an empty Guid, DateTime.MinValue, zero and null
        /// strings.
        /// </summary>
        public EOLSession() { }

        /// <summary>
        /// Reads the session's members without a check, so a null session throws
        /// NullReferenceException.
        /// </summary>
        public EOLSession(Gardanix.Galileo.Library.Logging.EOLSession session)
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
}

using System;

namespace Gardanix.Galileo.Library.LegacyLogging
{
    /// <summary>
    /// This is a flat record of one firmware update. It mirrors Logging.FirmwareUpdateLog field for
    /// field.
    /// </summary>
    public class FirmwareUpdateLog
    {
        /// <summary>
        /// Gets or sets the ID of the firmware update log.
        /// </summary>
        /// <value>
        /// The entry ID.
        /// </value>
        public int FirmwareUpdateLogID { get; set; }

        /// <summary>
        /// Gets or sets the time that the firmware update checked in, in UTC.
        /// </summary>
        /// <value>
        /// The UTC start time of the firmware update.
        /// </value>
        public DateTime UtcStartTime { get; set; }

        /// <summary>
        /// Gets or sets the time that the firmware update rebooted, finished or received an error, in UTC.
        /// </summary>
        /// <value>
        /// The UTC end time of the firmware update.
        /// </value>
        public DateTime? UtcEndTime { get; set; }

        /// <summary>
        /// Gets or sets the serial number of the machine.
        /// </summary>
        /// <value>
        /// The machine serial number.
        /// </value>
        public string MachineSerialNumber { get; set; }

        /// <summary>
        /// Gets or sets the name of the machine model.
        /// </summary>
        /// <value>
        /// The name of the machine model.
        /// </value>
        public string MachineModelName { get; set; }

        /// <summary>
        /// Gets or sets the hex identifier of the machine.
        /// </summary>
        /// <value>
        /// The hex identifier of the machine.
        /// </value>
        public string MachineHexProductID { get; set; }

        /// <summary>
        /// Gets or sets the old version number of the firmware image.
        /// </summary>
        /// <value>
        /// The old version number.
        /// </value>
        public decimal OldVersionNumber { get; set; }

        /// <summary>
        /// Gets or sets the version number of the firmware image.
        /// </summary>
        /// <value>
        /// The new version number.
        /// </value>
        public decimal NewVersionNumber { get; set; }

        /// <summary>
        /// Gets or sets the name of the local computer running the firmware update, or Cloud if it was run as a web application.
        /// </summary>
        public string LocalComputerName { get; set; }

        /// <summary>
        /// Gets or sets the ID of the location where the firmware update happened, if applicable.
        /// </summary>
        public int LocationID { get; set; }

        /// <summary>
        /// Gets or sets the hex module ID of the machine.
        /// </summary>
        /// <value>
        /// The hex module ID.
        /// </value>
        public string HexModuleID { get; set; }

        /// <summary>
        /// Gets or sets the name of the module where the firmware is updated.
        /// </summary>
        public string ModuleName { get; set; }

        /// <summary>
        /// Gets or sets the ID of the communication session during which the firmware was updated.
        /// </summary>
        public Guid? SessionID { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateLog"/> class.
        /// </summary>
        public FirmwareUpdateLog()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FirmwareUpdateLog"/> class.
        /// </summary>
        /// <param name="log">The log.</param>
        public FirmwareUpdateLog(Gardanix.Galileo.Library.Logging.FirmwareUpdateLog log)
        {
            // Every field is copied one for one. A field added to either class has to be added
            // here too, or it stays at its default. A null log throws an exception.
            this.FirmwareUpdateLogID = log.FirmwareUpdateLogID;
            this.UtcStartTime = log.UtcStartTime;
            // A null end time means the update never reported a reboot, finish or error.
            this.UtcEndTime = log.UtcEndTime;
            this.MachineSerialNumber = log.MachineSerialNumber;
            this.MachineModelName = log.MachineModelName;
            this.MachineHexProductID = log.MachineHexProductID;
            this.OldVersionNumber = log.OldVersionNumber;
            this.NewVersionNumber = log.NewVersionNumber;
            this.LocalComputerName = log.LocalComputerName;
            this.LocationID = log.LocationID;
            this.HexModuleID = log.HexModuleID;
            this.ModuleName = log.ModuleName;
            this.SessionID = log.SessionID;
        }
    }
}

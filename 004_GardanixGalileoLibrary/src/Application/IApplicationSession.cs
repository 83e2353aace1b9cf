/*
 * Mutable state of one operator session with a machine: who is working and on which computer, the
 * machine's identity as read from it and as scanned from a barcode, the config and parameters
 * derived from the barcode, and a TestStatus for each stage.
 */
using System;
using System.Collections.Generic;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.Library.Application
{
    public interface IApplicationSession
    {
        void EndSession();
        void Initialize();
        string                          Username                 { get; set; }
        string                          LocalComputerName        { get; set; }
        string                          MachineSerialNumber      { get; set; }
        ushort                          MachineProductID         { get; set; }
        string                          MachineModel             { get; set; }
        /// <summary>
        /// Same Guid type as the SessionID on ChecklistAnswer and EOLSession records, so those
        /// records can be matched to this session.
        /// </summary>
        Guid                            SessionID                { get; set; }
        MachineConfig                   ConfigFromBarcode        { get; set; }
        IEnumerable<MachineBarcodeParameter> BarcodeParameters     { get; set; }
        string                          LastConfigBarcodeScan    { get; set; }
        /// <summary>
        /// One status per stage: checklist, testing, provisioning and hour upload, each using the
        /// TestStatus values.
        /// </summary>
        TestStatus                      ChecklistStatus          { get; set; }
        TestStatus                      TestingStatus            { get; set; }
        TestStatus                      ProvisionStatus          { get; set; }
        TestStatus                      UploadHourStatus         { get; set; }
        string                          BarcodeSerialNumber      { get; set; }
    }
}

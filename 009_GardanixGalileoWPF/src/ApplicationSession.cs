using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.MachineConfiguration;
using TestStatus = Gardanix.Galileo.Library.TestStatus;
namespace Gardanix.Galileo.WPF
{
    /// <summary>
    /// This class carries the information about the current Galileo Application tracking 
    /// all Galileo App activity with a single name.
    /// </summary>
    public class ApplicationSession : IApplicationSession
    {
        private IEventAggregator _eventAggregator;

        /// <summary>
        /// Constructor demands IEventAggregator to handle events
        /// </summary>
        /// <param name="eventAggregator">IEventAggregator</param>
        public ApplicationSession(IEventAggregator eventAggregator)
        {
            _eventAggregator = eventAggregator;
        }

        /// <summary>
        /// Ends the Application session, and publishes an ApplicationSessionEndedEvent on the 
        /// EventAggregator
        /// </summary>
        public void EndSession()
        {
            // EndSession clears the operator and computer identity as well, while Initialize fills
            // them from the environment, so after ending a session nothing remains of who worked
            // on which computer.
            MachineSerialNumber = "";
            Username = "";
            LocalComputerName = "";
            ConfigFromBarcode = null;

            MachineModel = "";
            MachineProductID = 0x0000;
            // Collections are reset to an empty sequence rather than null, so consumers can
            // enumerate BarcodeParameters without a null check at any point in the lifecycle.
            BarcodeParameters = Enumerable.Empty<MachineBarcodeParameter>();
            // Guid.Empty marks that no session is active; every started session gets a fresh Guid
            // from NewGuid.
            SessionID = Guid.Empty;
            LastConfigBarcodeScan = "";
            TestingStatus = TestStatus.NotRun;
            ChecklistStatus = TestStatus.NotRun;
            ProvisionStatus = TestStatus.NotRun;
            UploadHourStatus = TestStatus.NotRun;
            BarcodeSerialNumber = "";

            // Publishing comes after every field is reset, so handlers run synchronously on this
            // thread and see the session already emptied, not the values it held while it was
            // active.
            _eventAggregator.PublishOnCurrentThread(new ApplicationSessionEndedEvent() { Session = this });
        }

        /// <summary>
        /// Initializes the applications session, and published a ApplicationSessionStartedEvent on the 
        /// EventAggregator
        /// </summary>
        public void Initialize()
        {
            // Machine and barcode fields are cleared before the new identity is set, so calling
            // Initialize again without EndSession still starts from an empty machine record.
            MachineSerialNumber = "";
            ConfigFromBarcode = null;
            MachineModel = "";
            MachineProductID = 0x0000;
            LastConfigBarcodeScan = "";
            BarcodeSerialNumber = "";
            BarcodeParameters = Enumerable.Empty<MachineBarcodeParameter>();

            // The host name and user name are read only here, so they reflect the computer and
            // login at the time Initialize runs.
            LocalComputerName = Dns.GetHostName();
            Username = Environment.UserName;
            SessionID = Guid.NewGuid();
            // All four step statuses go back to WaitingToStart, so progress from an earlier
            // machine never carries into a new session.
            TestingStatus = TestStatus.NotRun;
            ChecklistStatus = TestStatus.NotRun;
            ProvisionStatus = TestStatus.NotRun;
            UploadHourStatus = TestStatus.NotRun;

            // Initialize publishes a started event carrying no payload, unlike EndSession, so
            // subscribers that need the session details must hold their own reference to this
            // object.
            _eventAggregator.PublishOnCurrentThread(new ApplicationSessionStartedEvent());

        }

        /// <summary>
        /// Gets/sets the name of the user for this Applications session.
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Gets/sets the application session's machine serial number.
        /// </summary>
        public string MachineSerialNumber { get; set; }

        /// <summary>
        /// Gets/sets the application session's computer name.
        /// </summary>
        public string LocalComputerName { get; set; }

        /// <summary>
        /// Gets/sets the application sessions machine's Product ID.
        /// </summary>
        public UInt16 MachineProductID { get; set; }

        /// <summary>
        /// Gets/sets the application session's machine model.
        /// </summary>
        public string MachineModel { get; set; }

        /// <summary>
        /// Gets/sets the application session's session ID.
        /// </summary>
        public Guid SessionID { get; set; }

        /// <summary>
        /// Gets/sets the last configuration barcode scan that was either entered (via keyboard input) or
        /// from a barcode scan execution.
        /// </summary>
        public string LastConfigBarcodeScan { get; set; }

        /// <summary>
        /// Gets/sets the applications session configuration that was created from the 
        /// LastConfigBarcodeScan. 
        /// </summary>
        public MachineConfig ConfigFromBarcode { get; set; }

        /// <summary>
        /// Gets/sets the individual Configuration Parameters leftover from the System Configuration barcode
        /// that are not tracked by the MachineConfig object.
        /// </summary>
        public IEnumerable<MachineBarcodeParameter> BarcodeParameters { get; set; }

        /// <summary>
        /// Gets/sets the checklist status
        /// </summary>
        public TestStatus ChecklistStatus { get; set; }

        /// <summary>
        /// Gets/sets the testing status
        /// </summary>
        public TestStatus TestingStatus { get; set; }

        /// <summary>
        /// Gets/sets the provisioning status
        /// </summary>
        public TestStatus ProvisionStatus { get; set; }

        /// <summary>
        /// Gets/sets the upload hour status
        /// </summary>
        public TestStatus UploadHourStatus { get; set; }

        /// <summary>
        /// Get/sets the machine serial number received via a barcode, to 
        /// verify that the serial number matches if testing all together.
        /// </summary>
        public string BarcodeSerialNumber { get; set; }
    }
}

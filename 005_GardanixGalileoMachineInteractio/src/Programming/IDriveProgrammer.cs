/*
 * Writes an IDrive parameter profile to the machine through the connection manager's IDrive API
 * and reads it back to check it, much as the C3 counterpart does, with its own differences. It
 * starts each step after only IDRIVE_START_DELAY_MILLISECONDS. A write reports any status other
 * than Complete as Error, and an exception raised while the write is scheduled is also reported as
 * Error. Verification builds new parameter objects for the read, then waits
 * IDRIVE_END_DELAY_MILLISECONDS before comparing the values read back with the expected hex text.
 * The last status is kept as an int and returned as an IDriveCompletionStatus.
 * ShouldWriteIDriveConfig looks for a device with key 40010.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.API.IDrive;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;

using System.Globalization;

using Gardanix.Galileo.API.System;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    public class IDriveProgrammer
    {
        /// <summary>
        /// Short wait before the write or read-back is started through TimedAction.RunOnce.
        /// </summary>
        private const int IDRIVE_START_DELAY_MILLISECONDS = 30;
        /// <summary>
        /// Pause after a successful write reply, and after every read-back before comparing.
        /// </summary>
        private const int IDRIVE_END_DELAY_MILLISECONDS = 1000;


        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEnumerable<MachineBarcodeParameter> _barcodeParameters;
        /// <summary>
        /// Integer form of the last status; get_current_state casts it back to the enum.
        /// </summary>
        private int current_state = 0;
        private List<String> readVal = new List<string>();
        private List<String> temp_listval = new List<string>();
        /// <summary>
        /// Parameters built for the read; index i gives the tag logged for a mismatch at index i.
        /// </summary>
        private List<IDriveParameter> listval = new List<IDriveParameter>();

        public IDriveProgrammer(MachineConfig config, USBConnectionManager connectionManager, IEnumerable<MachineBarcodeParameter> barcodeParameters)
        {
            _config = config;
            _connectionManager = connectionManager;
            _barcodeParameters = barcodeParameters;
        }

        private void set_current_state(int status)
        {
            current_state = status;
        }

        
        /// <summary>
        /// Before any operation finishes this returns the enum value whose integer is 0.
        /// </summary>
        public IDriveCompletionStatus get_current_state()
        {
            return (IDriveCompletionStatus)current_state;
        }
        public int convert_current_state(IDriveCompletionStatus status)
        {
            return (int)status;
        }
        public void WriteIDriveConfig(IDriveConfig iDriveConfig, Action<IDriveCompletionStatus> complete)
        {
            // The catch covers exceptions raised while logging and calling TimedAction.RunOnce,
            // and it reports them to complete as Error.
            try{
                DebugMessage.Log(DebugMessageType.Info, string.Format("Waiting {0} milliseconds, then writing IDrive configuration.", IDRIVE_START_DELAY_MILLISECONDS));
                TimedAction.RunOnce(() =>
                {
                    _connectionManager.IDriveAPI.WriteParameters(iDriveConfig.ProfileID, _config.IDriveProfileStorageTag, iDriveConfig.Parameters, (status) =>
                    {
                        // Only a Complete status waits IDRIVE_END_DELAY_MILLISECONDS and passes
                        // through unchanged. Any other status is reported as Error at once, with
                        // no log and no delay.
                        if (status == IDriveCompletionStatus.Complete)
                        {
                            DebugMessage.Log(DebugMessageType.Info, string.Format("IDrive write status is: {0}", status));
                            Thread.Sleep(IDRIVE_END_DELAY_MILLISECONDS);
                            // Assigned directly instead of through set_current_state, with the
                            // same effect on get_current_state.
                            current_state = (int)IDriveCompletionStatus.Complete;
                            complete(status);
                        }
                        else
                        {
                            current_state = (int)IDriveCompletionStatus.Error;
                            complete(IDriveCompletionStatus.Error);
                        }
                    });
                }, IDRIVE_START_DELAY_MILLISECONDS);
            }
            catch(Exception)
            {
               complete(IDriveCompletionStatus.Error);
            }
        }
        
        public void VerifyIDriveConfig(IDriveConfig iDriveConfig, 
            Action<IDriveCompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.Info, string.Format("Waiting {0} milliseconds, then Read Current IDrive configuration.", IDRIVE_START_DELAY_MILLISECONDS));
            // All three lists are instance fields that are cleared here, so verifications on one
            // instance must not overlap or their indices stop lining up.
            listval.Clear();
            temp_listval.Clear();
            readVal.Clear();
            foreach (IDriveParameter iDrive_parameter in iDriveConfig.Parameters)
            {
                
                int value = iDrive_parameter.Value;
                // A new IDriveParameter is built from each configured one, and the read works on
                // these rather than on the config's own objects.
                listval.Add(new IDriveParameter(iDrive_parameter));
                // Expected value as at least two uppercase hex digits; for example, 10 gives "0A"
                // and 300 gives "12C".
                temp_listval.Add(value.ToString("X2"));
            }
            TimedAction.RunOnce(() =>
            {
                _connectionManager.IDriveAPI.ReadParameters(listval, (parameters) =>
                {
                    parameters.ForEach((val) => {

                        SaveReadingValue(val.HexValue);

                    });
                    // This wait runs in the read callback after all readings are saved and before
                    // the comparison.
                    Thread.Sleep(IDRIVE_END_DELAY_MILLISECONDS);
                    IDriveCompletionStatus match_status = VerifyReadingValue();
                    int get_int_value_match_status = (int)match_status;
                    // The match is logged only when the status's integer value is 1; the state is
                    // stored either way.
                    if (get_int_value_match_status == 1)
                        DebugMessage.Log(DebugMessageType.Info, string.Format("The IDrive reading value is match with selected IDrive configuration."));

                   
                    set_current_state(get_int_value_match_status);

                    complete(match_status);

                });
            }, IDRIVE_START_DELAY_MILLISECONDS);
        }
        /* Private Functions */
        IDriveCompletionStatus VerifyReadingValue()
        {
            // Example: expected ["0A","FF"] and read ["0A","FE"] log the second tag with Actual
            // 0xFE and Expected 0xFF, and return Error. Differing counts return Error without
            // comparing or logging any tag.
            IDriveCompletionStatus match_completion = IDriveCompletionStatus.Complete;
            if (readVal.Count == temp_listval.Count)
            {
                for (var i = 0; i < readVal.Count; ++i)
                {
                    if (!string.Equals(readVal.ElementAt(i),temp_listval.ElementAt(i)))
                    {
                        match_completion = IDriveCompletionStatus.Error;
                        
                        DebugMessage.Log(DebugMessageType.Info, string.Format("Tag 0x{0} Actual 0x{1} Expected 0x{2}", 
                            listval.ElementAt(i).HexTag, 
                            readVal.ElementAt(i), 
                            temp_listval.ElementAt(i)
                            ));
                    }
                }
            }
            else
            {
                match_completion = IDriveCompletionStatus.Error;
            }
            return match_completion;
        }

        void SaveReadingValue(String hexString)
        {

            // Parsing and reformatting makes "ff" and "FF" both "FF". Text that is not hex throws
            // FormatException inside the read callback.
            int number = Int32.Parse(hexString, NumberStyles.HexNumber);
            readVal.Add(number.ToString("X2"));

        }



        public List<string> ReadIdriveFromMachine { get; private set; }

        public bool ShouldWriteIDriveConfig(IDriveConfig iDriveConfig)
        {
            // The checks short-circuit, so a null config or parameter set returns false before the
            // IDrive API or the system info is touched.
            if (_config != null &&
                iDriveConfig != null &&
                iDriveConfig.Parameters != null &&
                iDriveConfig.Parameters.Any() &&
                _config.IDriveSoftwarePowerControl &&
                _connectionManager.IDriveAPI.IsEnabled)
            {
                // True only when at least one module in the system info lists a device whose key
                // is 40010.
                return _connectionManager.SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == 40010));
            }

            return false;
        }

        public static MachineBarcodeParameter FakeDriveTypeParameter
        {
            get
            {
                // Each get returns a new instance with only the field code and value code set.
                return new MachineBarcodeParameter()
                {
                    SAPAttribute = new SAPAttribute()
                    {
                        SAPFieldCode = "CHG_CLN_DRT"
                    },
                    SAPValue = new SAPValue()
                    {
                        SAPValueCode = "SP"
                    }
                };
            }
        }
    }
}

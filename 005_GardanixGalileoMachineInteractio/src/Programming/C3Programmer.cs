/*
 * Writes a C3 parameter profile to the machine through the connection manager's C3 API, and reads
 * it back to check it. Each step starts after C3_START_DELAY_MILLISECONDS through
 * TimedAction.RunOnce. Each step stores its resulting status as an int in current_state, which
 * get_current_state returns, and then calls the caller's callback. Verification fills three lists
 * that line up by index: the parameters, their expected values as hex text, and the values read
 * back in the same format. ShouldWriteC3Config decides whether a write applies by checking
 * configuration flags, a non-empty parameter set, an enabled C3 API and a device with key 40021.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.API.C3;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;

using System.Globalization;

using Gardanix.Galileo.API.System;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    public class C3Programmer
    {
        /// <summary>
        /// Wait before the write or the read-back is started by TimedAction.RunOnce.
        /// </summary>
        private const int C3_START_DELAY_MILLISECONDS = 1000;
        /// <summary>
        /// Pause after a write reply, taken in the reply callback before current_state is set and
        /// complete is called.
        /// </summary>
        private const int C3_END_DELAY_MILLISECONDS = 1000;


        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEnumerable<MachineBarcodeParameter> _barcodeParameters;
        /// <summary>
        /// Integer form of the last write or verify status; it stays 0 until one of them finishes.
        /// </summary>
        private int current_state = 0;
        /// <summary>
        /// Values read back, each reformatted as at least two uppercase hex digits so they compare
        /// as text with temp_listval.
        /// </summary>
        private List<String> readVal = new List<string>();
        private List<String> temp_listval = new List<string>();
        /// <summary>
        /// Parameters passed to the read; index i here gives the tag logged for a mismatch at index
        /// i of readVal and temp_listval.
        /// </summary>
        private List<C3Parameter> listval = new List<C3Parameter>();

        public C3Programmer(MachineConfig config, USBConnectionManager connectionManager, IEnumerable<MachineBarcodeParameter> barcodeParameters)
        {
            _config = config;
            _connectionManager = connectionManager;
            _barcodeParameters = barcodeParameters;
        }

        private void set_current_state(int status)
        {
            current_state = status;
        }


        public int get_current_state()
        {
           return current_state;
        }
        public int convert_current_state(C3CompletionStatus status)
        {
            return (int)status;
        }
        /// <summary>
        /// After the start delay, writes the parameters under the config's profile ID and the
        /// machine's C3 storage tag. The reply status is logged, stored after the end delay, and
        /// passed to complete unchanged.
        /// </summary>
        public void WriteC3Config(C3Config C3Config, Action<C3CompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.Info, string.Format("Waiting {0} milliseconds, then writing C3 configuration.", C3_START_DELAY_MILLISECONDS));
            TimedAction.RunOnce(() =>
            {
                _connectionManager.C3API.WriteParameters(C3Config.ProfileID, _config.C3ProfileStorageTag, C3Config.Parameters, (status) =>
                {
                    DebugMessage.Log(DebugMessageType.Info, string.Format("C3 write status is: {0}", status));

                    Thread.Sleep(C3_END_DELAY_MILLISECONDS);
                    Func<int> return_current_state = () => { return convert_current_state(status);};
                    set_current_state(return_current_state());
                    complete(status);
                });
            }, C3_START_DELAY_MILLISECONDS);
        }

        public void VerifyC3Config(C3Config C3Config,
            Action<C3CompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.Info, string.Format("Waiting {0} milliseconds, then Read Current C3 configuration.", C3_START_DELAY_MILLISECONDS));
            // The lists are instance fields and are cleared here, so one verification must finish
            // before another starts on the same instance, or their entries mix.
            listval.Clear();
            temp_listval.Clear();
            readVal.Clear();
            foreach (C3Parameter c3_parameter in C3Config.Parameters)
            {

                int value = c3_parameter.Value;
                listval.Add(c3_parameter);
                // Example: a Value of 10 gives "0A" and 255 gives "FF"; 256 gives "100", because
                // X2 only sets a minimum width.
                temp_listval.Add(value.ToString("X2"));
            }
            TimedAction.RunOnce(() =>
            {
                // Each returned value is appended in the order the reply lists them, and that
                // order is matched against listval by position.
                _connectionManager.C3API.ReadParameters(listval, (parameters) =>
                {
                    parameters.ForEach((val) => {

                        SaveReadingValue(val.HexValue);
                    
                    });
                    C3CompletionStatus match_status = VerifyReadingValue();
                    int get_int_value_match_status = (int)match_status;
                    if(get_int_value_match_status == 1)
                        DebugMessage.Log(DebugMessageType.Info, string.Format("The C3 reading value is match with selected C3 configuration."));

                   
                    // The status is stored whether the values matched or not.
                    set_current_state(get_int_value_match_status);
                    complete(match_status);
                });
            }, C3_START_DELAY_MILLISECONDS);
        }

        /// <summary>
        /// Compares readings with the expected values by position and logs each mismatched tag. If
        /// the counts differ, no element is compared and Error is returned, so a short or empty
        /// read counts as a mismatch.
        /// </summary>
        C3CompletionStatus VerifyReadingValue()
        {
            C3CompletionStatus match_completion = C3CompletionStatus.Complete;
            if (readVal.Count == temp_listval.Count)
            {
                for (var i = 0; i < readVal.Count; ++i)
                {
                    // This is an ordinal text comparison, so both sides must use the X2 form. A
                    // reading of "a" becomes "0A" and matches an expected 10.
                    if (!string.Equals(readVal.ElementAt(i),
                        temp_listval.ElementAt(i)))
                    {
                        match_completion = C3CompletionStatus.Error;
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
                match_completion = C3CompletionStatus.Error;
            }
            return match_completion;
        }

        void SaveReadingValue(String hexString)
        {
            
            // Throws FormatException on text that is not hex, or OverflowException past eight hex
            // digits, inside the read callback before any comparison is made.
            int number = Int32.Parse(hexString, NumberStyles.HexNumber);
            readVal.Add(number.ToString("X2"));
            
        }
        public List<string> ReadC3FromMachine { get; private set; }

        public bool ShouldWriteC3Config(C3Config C3Config)
        {
            // The conditions short-circuit: a null config or parameter set returns false before
            // the C3 API or the system info is used.
            if (_config != null &&
                C3Config != null &&
                C3Config.Parameters != null &&
                C3Config.Parameters.Any() &&
                _config.C3SoftwarePowerControl &&
                _connectionManager.C3API.IsEnabled)
            {
                return _connectionManager.SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == 40021));
            }

            return false;
        }

        public static MachineBarcodeParameter FakeDriveTypeParameter
        {
            get
            {
                // Each get builds a new instance with only the field code and value code set.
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

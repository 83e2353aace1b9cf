/*
 * Drives a Roboteq motor controller through the USB connection manager's Roboteq API. It can write
 * a configuration, read it back to verify it, and calibrate the HSAT parameters with optional
 * retries. Every public operation clears CalibrationRequired and waits
 * ROBOTEQ_START_DELAY_MILLISECONDS through TimedAction.RunOnce. It then calls the API
 * asynchronously, and in the API's callback stores the result as an int in current_state before
 * invoking the caller's complete action. Callers can wait for complete or poll get_current_state
 * and get_calibration_required. Verification needs VerifyRoboteqConfig to fill listval and
 * x6CalibrationCommands before the delayed read, because VerifyReadingValue later reads those
 * fields rather than the callback argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gardanix.Galileo.API.Roboteq;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.USB;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    public class RoboteqProgrammer
    {
        /// <summary>
        /// Delay of 60 seconds before each device call; CalibrateRoboteqConfigWCheck waits it twice
        /// per attempt.
        /// </summary>
        private const int ROBOTEQ_START_DELAY_MILLISECONDS = 60000;
        private const int ROBOTEQ_END_DELAY_MILLISECONDS = 1000;
        /// <summary>
        /// Device key that ShouldWriteRoboteqConfig looks for among the devices of every system
        /// module.
        /// </summary>
        private const ushort ROBOTEQ_DEVICE_IDENTIFIER = 40022;
        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEnumerable<MachineBarcodeParameter> _barcodeParameters;
        /// <summary>
        /// Parameters last handed to ReadParameters by VerifyRoboteqConfig; VerifyReadingValue
        /// compares each one's Value against its ReadValue.
        /// </summary>
        private List<Item> listval = new List<Item>();
        /// <summary>
        /// X6 expectations copied from the configuration; a non-empty list switches
        /// VerifyReadingValue to the X6 rules and turns off the HSAT channel check.
        /// </summary>
        private List<X6Item> x6CalibrationCommands = new List<X6Item>();



        public RoboteqProgrammer(MachineConfig config, USBConnectionManager connectionManager, IEnumerable<MachineBarcodeParameter> barcodeParameters)
        {
            _config = config;
            _connectionManager = connectionManager;
            _barcodeParameters = barcodeParameters;
        }

        /// <summary>
        /// Last completion status cast to int, written only from the API callbacks, so it reflects
        /// the most recent finished operation.
        /// </summary>
        private int current_state;
        /// <summary>
        /// Cleared at the start of each operation; only VerifyReadingValue can set it true.
        /// </summary>
        private bool CalibrationRequired;
        private void set_current_state(int status) { current_state = status; }
        public int get_current_state() { return current_state; }
        public bool get_calibration_required() { return CalibrationRequired; }
        public int convert_current_state(RoboteqCompletionStatus status)
        {
            return (int)status;
        }
        /// <summary>
        /// The 60-second wait happens before the write, and complete is called once, from the API's
        /// callback, after the extra one-second sleep.
        /// </summary>
        public void WriteRoboteqConfig(RoboteqConfig RoboteqConfig, Action<RoboteqCompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Waiting {0} milliseconds, then writing Roboteq configuration.", ROBOTEQ_START_DELAY_MILLISECONDS));
            CalibrationRequired = false;
            TimedAction.RunOnce(() =>
            {
                _connectionManager.RoboteqAPI.WriteParameters(RoboteqConfig.Parameters,
                    status =>
                    {
                        DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Roboteq write status is: {0}", status));
                        System.Threading.Thread.Sleep(ROBOTEQ_END_DELAY_MILLISECONDS);     // Intentional delay to prevent getting read timeouts later.
                        Func<int> comp = () => convert_current_state(status);
                        set_current_state(comp());
                        complete(status);
                    });
            }, ROBOTEQ_START_DELAY_MILLISECONDS);
        }

        public void VerifyRoboteqConfig(RoboteqConfig RoboteqConfig, Action<RoboteqCompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Waiting {0} milliseconds, then Read Current Roboteq configuration.", ROBOTEQ_START_DELAY_MILLISECONDS));
            CalibrationRequired = false;
            // Fresh lists replace those of any earlier call, so one verification never checks
            // items left over from another configuration.
            listval = new List<Item>();
            foreach (var x in RoboteqConfig.Parameters)
            {
                listval.Add(x);
            }
            
            x6CalibrationCommands = new List<X6Item>();
            foreach (var x6 in RoboteqConfig.X6CalibrationCheck)
            {
                x6CalibrationCommands.Add(x6);
            }
            TimedAction.RunOnce(() =>
            {
                // The callback ignores its parameters argument and checks ReadValue on the same
                // listval items passed here.
                _connectionManager.RoboteqAPI.ReadParameters(listval,
                    parameters =>
                    {

                        // Only a Complete result is logged as a match; whatever the status, it is
                        // stored and passed on to complete.
                        RoboteqCompletionStatus status = VerifyReadingValue();
                        int comp = (int)status;
                        if (comp == (int)RoboteqCompletionStatus.Complete)
                        {
                            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("The Roboteq reading value matches the selected Roboteq configuration."));
                        }
                        set_current_state(comp);
                        complete(status);

                    });
            }, ROBOTEQ_START_DELAY_MILLISECONDS);
        }

        public List<string> ReadRoboteqFromMachine { get; private set; }

        public void CalibrateRoboteqConfig(RoboteqConfig RoboteqConfig, Action<RoboteqCompletionStatus> complete)
        {
            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Waiting {0} milliseconds, then calibrating Roboteq configuration.", ROBOTEQ_START_DELAY_MILLISECONDS));
            CalibrationRequired = false;
            // Only parameters whose Command contains "HSAT" are sent; when none match, FindAll
            // gives an empty list and the call still runs.
            var calibrationParameters = RoboteqConfig.Parameters.FindAll(x => x.Command.Contains("HSAT"));
            TimedAction.RunOnce(() =>
            {
                _connectionManager.RoboteqAPI.CalibrateMachine(calibrationParameters,
                    status =>
                    {
                        DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Roboteq write status is: {0}", status));
                        System.Threading.Thread.Sleep(ROBOTEQ_END_DELAY_MILLISECONDS);     // Intentional delay to prevent getting read timeouts later.
                        Func<int> comp = () => convert_current_state(status);
                        set_current_state(comp());
                        complete(status);
                    });
            }, ROBOTEQ_START_DELAY_MILLISECONDS);
        }
        /// <summary>
        /// Each attempt waits 60 s, calibrates, sleeps 1 s, waits 60 s again and reads the HSAT
        /// parameters back. A failed check recurses with remainingAttempts - 1, so
        /// remainingAttempts = 2 allows three attempts of at least 121 seconds each. complete runs
        /// only once, after success or after the last failure.
        /// </summary>
        public void CalibrateRoboteqConfigWCheck(RoboteqConfig RoboteqConfig, Action<RoboteqCompletionStatus> complete, int remainingAttempts)
        {
            // Recomputed from the configuration on every attempt, since each retry calls this
            // method again.
            bool x6Machine = RoboteqConfig.X6CalibrationCheck.Count > 0;
            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Waiting {0} milliseconds, then calibrating Roboteq configuration.", ROBOTEQ_START_DELAY_MILLISECONDS));
            CalibrationRequired = false;
            var calibrationParameters = RoboteqConfig.Parameters.FindAll(x => x.Command.Contains("HSAT"));
            TimedAction.RunOnce(() =>
            {
                _connectionManager.RoboteqAPI.CalibrateMachine(calibrationParameters,
                    status =>
                    {
                        DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Roboteq write status is: {0}", status));
                        System.Threading.Thread.Sleep(ROBOTEQ_END_DELAY_MILLISECONDS);     // Intentional delay to prevent getting read timeouts later.
                        TimedAction.RunOnce(() =>
                        {
                            _connectionManager.RoboteqAPI.ReadParameters(calibrationParameters,
                                parameters =>
                                {
                                    // On X6 machines VerifyCalibrationValue is skipped, so calcomp
                                    // keeps this preset value and calstatus its default, and these
                                    // alone pick the branch below.
                                    RoboteqCompletionStatus calstatus = 0;
                                    int calcomp = 1;
                                    if (!x6Machine)
                                    {
                                        calstatus = VerifyCalibrationValue(calibrationParameters);

                                        calcomp = (int)calstatus;
                                    }
                                    if (calcomp == (int)RoboteqCompletionStatus.Complete)
                                    {
                                        // On success the reported status is the calibration write
                                        // status, not calstatus.
                                        Func<int> comp = () => convert_current_state(status);
                                        set_current_state(comp());
                                        complete(status);
                                    }
                                    else if (remainingAttempts > 0)
                                    {
                                        CalibrateRoboteqConfigWCheck(RoboteqConfig, complete, remainingAttempts - 1);
                                    }
                                    else
                                    {
                                        // After the last attempt the failed check result is stored
                                        // and reported instead of the write status.
                                        set_current_state(calcomp);
                                        complete(calstatus);
                                    }
                                });
                        }, ROBOTEQ_START_DELAY_MILLISECONDS);
                    });
            }, ROBOTEQ_START_DELAY_MILLISECONDS);
        }



        /// <summary>
        /// Every condition must hold. The null checks come first so the chain stops before
        /// dereferencing a missing config or parameter list, and an empty parameter list also gives
        /// false.
        /// </summary>
        public bool ShouldWriteRoboteqConfig(RoboteqConfig RoboteqConfig)
        {
            return _config != null && RoboteqConfig != null && RoboteqConfig.Parameters != null && RoboteqConfig.Parameters.Any()
                && _config.RoboteqSoftwarePowerControl && _connectionManager.RoboteqAPI.IsEnabled
                && _connectionManager.SystemAPI.SystemInfo.Modules.Values.Any(m => m.Devices.Any(d => d.Key == ROBOTEQ_DEVICE_IDENTIFIER));
        }

        /// <summary>
        /// Builds a new instance on every get, so a caller that changes it does not affect other
        /// callers.
        /// </summary>
        public static MachineBarcodeParameter FakeDriveTypeParameter
        {
            get
            {
                return new MachineBarcodeParameter() { SAPAttribute = new SAPAttribute() { SAPFieldCode = "CHG_CLN_DRT" }, SAPValue = new SAPValue() { SAPValueCode = "SP" } };
            }
        }




        /// <summary>
        /// Status starts as Complete, and any failing item sets Error, which is never reset, so one
        /// mismatch fails the whole check. CalibrationRequired starts true and is cleared by any X6
        /// item that passes or by any non-zero HSAT read.
        /// </summary>
        private RoboteqCompletionStatus VerifyReadingValue()
        {
            RoboteqCompletionStatus status;
            status = RoboteqCompletionStatus.Complete;
            CalibrationRequired = true;
            var temphsatval = new Dictionary<int, int>();
            var hsatConsistent = new Dictionary<int, bool>();

            bool x6Machine = x6CalibrationCommands.Count > 0;
            for (int j = 0; j < listval.Count; j++)
            {
                // An item matches an X6 entry only when Command, Index and Multiplier all agree;
                // Find repeats the same test to fetch that entry.
                if (x6CalibrationCommands.Any(x => x.Command == listval[j].Command && x.Index == listval[j].Index && x.Multiplier == listval[j].Multiplier))
                {
                    var X6 = x6CalibrationCommands.Find(x => x.Command == listval[j].Command && x.Index == listval[j].Index && x.Multiplier == listval[j].Multiplier);
                    // Differing bounds mean an inclusive range check: with minimum 3 and maximum
                    // 7, a read of 7 passes and 8 fails. Equal bounds mean an exact match against
                    // X6.Value.
                    bool isRange = X6.MinimumValue != X6.MaximumValue;
                    if (isRange)
                    {
                        if (listval[j].ReadValue < X6.MinimumValue || listval[j].ReadValue > X6.MaximumValue)
                        {
                            DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("!!!! X6 Command {0} out of bounds. Should be greater than {1} and less than {2}", listval[j].WriteString(), X6.MinimumValue, X6.MaximumValue));
                            status = RoboteqCompletionStatus.Error;
                            // Skips the exact-match test below, so an out-of-range item cannot
                            // clear CalibrationRequired.
                            continue;
                        }
                    }
                    if (!isRange && listval[j].ReadValue != X6.Value)
                    {
                        DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("X6 Command {0} Actual {1}, Expected {2}", listval[j].WriteString(), listval[j].ReadValue, X6.Value));
                        status = RoboteqCompletionStatus.Error;
                    }
                    else
                    {
                        // Reached for an in-range or exactly matching X6 value.
                        CalibrationRequired = false;
                    }
                }
                else if (!listval[j].Command.Contains("HSAT") && !listval[j].Command.Contains("MMOD") && listval[j].Value != listval[j].ReadValue)
                {
                    // Non-HSAT, non-MMOD parameters must read back exactly the Value written; MMOD
                    // items are only logged further down and never fail the check.
                    status = RoboteqCompletionStatus.Error;
                    DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Command {0} Actual {1} Expected {2}", listval[j].WriteString(), listval[j].ReadValue, listval[j].Value));
                }

                //HALL Sensor Check - Values should not all be the same within a motor channel
                else if (!x6Machine && listval[j].Command.Contains("HSAT"))
                {
                    // HSAT items reach this branch only on non-X6 machines; on X6 machines they
                    // are checked only if an X6 entry matches them.
                    DebugMessage.Log(DebugMessageType.RoboteqMessage, "!!!! HSAT VALUES = " + listval[j].ReadValue + " !!!!");
                    if (listval[j].ReadValue == 0)
                    {
                        status = RoboteqCompletionStatus.Error;
                    }
                    // Node[6] serves as the motor-channel key that groups HSAT reads.
                    int mot = listval[j].Node[6];
                    // The first read of a channel becomes its reference, and a later non-zero read
                    // that differs marks the channel inconsistent. Reads 3, 3, 3 leave the flag
                    // true; reads 3, 5, 3 set it false.
                    if (temphsatval.ContainsKey(mot))
                    {
                        if ((listval[j].ReadValue != 0) && (listval[j].ReadValue != temphsatval[mot]))
                        {
                            hsatConsistent[mot] = false;
                        }
                    }
                    else
                    {
                        temphsatval[mot] = listval[j].ReadValue;
                        hsatConsistent[mot] = true;
                    }
                    
                    if (listval[j].ReadValue != 0)
                    {
                        CalibrationRequired = false;
                    }
                }
                else if (listval[j].Command.Contains("MMOD"))
                {
                    DebugMessage.Log(DebugMessageType.RoboteqMessage, string.Format("Command {0} Actual {1} Expected {2}", listval[j].WriteString(), listval[j].ReadValue, listval[j].Value));
                }
            }
            if (!x6Machine)
            {
                // Any channel whose reads all equalled its first fails the check, including a
                // channel with a single HSAT item.
                if (hsatConsistent.Any(x=>x.Value))
                {
                    status = RoboteqCompletionStatus.Error;
                    DebugMessage.Log(DebugMessageType.RoboteqMessage, "!!! Failure Case: All HSAT Values of a motor channel are the same !!!");
                }
            }
            return status;
        }




        /// <summary>
        /// Unlike VerifyReadingValue, this only rejects zero reads; an empty list returns Complete.
        /// </summary>
        private RoboteqCompletionStatus VerifyCalibrationValue(List<Item> callistval)
        {
            RoboteqCompletionStatus status = RoboteqCompletionStatus.Complete;

            for (int j = 0; j < callistval.Count; j++)
            {
                DebugMessage.Log(DebugMessageType.RoboteqMessage, "!!!! HSAT VALUES = " + callistval[j].ReadValue + " !!!!");
                if (callistval[j].ReadValue == 0)
                {
                    status = RoboteqCompletionStatus.Error;
                }

            }
            return status;

        }
    }
}

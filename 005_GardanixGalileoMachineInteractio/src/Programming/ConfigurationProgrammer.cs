/*
 * Programs a machine's parameter configuration over a USB connection and checks the result by
 * reading it back. WriteMachineConfig first resets each parameter to its default, then applies
 * barcode feature values and the new serial number. It then checks that auto-send parameter
 * numbers are unique and that none of them has a null value, publishing an ApplicationFaultEvent
 * for each problem found. The selected auto-send parameters are written, read back and compared,
 * and the complete callback gets true only if every value matched. Values are set on the config's
 * own parameter objects, so they remain after the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    public class ConfigurationProgrammer
    {
        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEnumerable<MachineBarcodeParameter> _barcodeParameters;
        private IEventAggregator _eventAggregator;

        public ConfigurationProgrammer(MachineConfig config, USBConnectionManager connectionManager, IEnumerable<MachineBarcodeParameter> barcodeParameters, IEventAggregator eventAggregator)
        {
            _config = config;
            _connectionManager = connectionManager;
            _barcodeParameters = barcodeParameters;
            _eventAggregator = eventAggregator;
        }

        public void WriteMachineConfig(string newSerialNumber, Action<bool> complete)
        {
            // Passes every parameter number in the config, so any parameter marked AutoSend is
            // eligible to be written.
            WriteMachineConfig(newSerialNumber, new HashSet<uint>(_config.Parameters.Select(p => p.ParameterNumber).Distinct()), complete);
        }

        public void WriteMachineConfig(string newSerialNumber, HashSet<uint> parameterNumbers, Action<bool> complete)
        {
            // Must run before the checks, because it can change both AutoSend and ActualValue,
            // which the checks read.
            SetParameterValues(newSerialNumber);

            // On a failed check, complete(false) is called at once and nothing is sent to the
            // machine.
            if (!ParameterNumbersUnique())
            {
                complete(false);
                return;
            }

            if (HasNullParameterValues())
            {
                complete(false);
                return;
            }
            
            // Keeps only auto-send parameters whose number is in the requested set. Requested
            // numbers with no matching parameter are ignored, and an empty set gives an empty
            // list.
            List<Parameter> valuesList = _config.Parameters.Where(p => p.AutoSend && parameterNumbers.Contains(p.ParameterNumber)).ToList();

            DebugMessage.Log(DebugMessageType.Misc, string.Format("Writing machine config: {0}.", String.Join(",", valuesList.Select(v => string.Format("{0}: {1}", v.Name, v.ActualValue)).ToArray())));

            // On each path, complete is called from inside this callback, not before
            // WriteParameters returns.
            _connectionManager.ConfigAPI.WriteParameters(valuesList, success =>
            {
                if (success)
                {
                    CompareParametersToMachine(valuesList, complete);
                }
                else
                {
                    DebugMessage.Log(DebugMessageType.Misc, string.Format("Writing failed"));
                    complete(false);
                }
            });
        }

        private void CompareParametersToMachine(List<Parameter> valuesList, Action<bool> complete)
        {
            _connectionManager.ConfigAPI.ReadParameters(valuesList, fromMachine => 
            {
                // Keyed by parameter number, so each written parameter finds its read-back value
                // whatever order the machine returns them in.
                Dictionary<uint, Parameter> fromMachineDictionary = fromMachine.ToDictionary(v => v.ParameterNumber);

                bool allOk = true;

                // The loop does not stop at the first failure, so every mismatch is reported.
                // allOk stays true only if every parameter was read back, non-null and equal.
                foreach (Parameter p1 in valuesList)
                {
                    Parameter p2;
                    if (fromMachineDictionary.TryGetValue(p1.ParameterNumber, out p2))
                    {
                        if (p2.ActualValue == null)
                        {
                            allOk = false;
                            string message = string.Format("Parameter {0} written to machine, but the value read back was null. Written: {1}.", p1.Name, p1.ActualValue);
                            DebugMessage.Log(DebugMessageType.Misc, message);
                            _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent { Text = message, Source = "ConfigurationProgrammer" });
                        }
                        else if (p1.ActualValue != p2.ActualValue)
                        {
                            allOk = false;
                            string message = string.Format("Parameter {0} written to machine, but the value read back was different. Written: {1}, Read: {2}.", p1.Name, p1.ActualValue, p2.ActualValue);
                            DebugMessage.Log(DebugMessageType.Misc, message);
                            _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent { Text = message, Source = "ConfigurationProgrammer" });
                        }
                    }
                    else
                    {
                        allOk = false;
                        string message = string.Format("Parameter {0} written to machine, but could not be read back.", p1.Name);
                        _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent { Text = message, Source = "ConfigurationProgrammer" });
                    }
                }

                complete(allOk);
            });
        }

        private bool ParameterNumbersUnique()
        {
            // Compares the distinct count with the total count of auto-send parameters. For
            // example, numbers 1, 2, 2 give 2 distinct against 3 total, so the check fails.
            // Duplicates among parameters not marked AutoSend are not checked.
            bool parameterNumbersUnique = _config.Parameters.Where(p => p.AutoSend).Select(p => p.ParameterNumber).Distinct().Count() == _config.Parameters.Count(p => p.AutoSend);
            
            if (!parameterNumbersUnique)
            {
                _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent { Text = "Parameter numbers are not unique. Can't continue to write values.", Source = "ConfigurationProgrammer" });
            }

            return parameterNumbersUnique;
        }

        private void SetParameterValues(string newSerialNumber)
        {
            List<FeatureParameter> allBarcodeValues = _barcodeParameters.SelectMany(r => r.FeatureParameters).ToList();

            foreach (Parameter parameter in _config.Parameters.ToList())
            {
                // Resets to the default first, so values from an earlier call do not carry over.
                // AutoSend changes only when a matching feature parameter exists; otherwise it
                // keeps its current flag.
                parameter.SetDefaultValue();
                // When several feature parameters share a number, each is applied in turn, so the
                // last one's AutoSend is the one kept.
                foreach (FeatureParameter f in allBarcodeValues.Where(p => p.ParameterNumber == parameter.ParameterNumber))
                {
                    parameter.SetValueFromFeatureParameter(f);
                    parameter.AutoSend = f.AutoSend;
                }
            }

            Parameter serialParam;
            // Applied after the barcode values, so it overrides them for the serial parameter. If
            // the config has no serial parameter, newSerialNumber is not used.
            if (_config.TryGetSerialNumberParameter(out serialParam))
            {
                serialParam.ActualValue = newSerialNumber;
            }
        }

        private bool HasNullParameterValues()
        {
            bool hasNullParams = false;

            // Publishes one fault for each null auto-send parameter, rather than stopping at the
            // first, so all missing values are reported.
            foreach (var param in _config.Parameters.Where(p => p.AutoSend && p.ActualValue == null))
            {
                hasNullParams = true;
                _eventAggregator.PublishOnCurrentThread(new ApplicationFaultEvent { Text = string.Format("Could not determine the value for parameter {0}.", param.Name), Source = "ConfigurationProgrammer" });
            }

            return hasNullParams;
        }
    }
}

/*
 * Hosts one Python test script run. ExecuteTestAsync builds the host on a pool thread, hands it to
 * PythonHelper.ExecuteScript, and afterwards stops the gauge loop, disposes the machine controller
 * and disposes the host. The script-facing methods each check the shared cancellation token first
 * and then forward to the controller, dialog service, translator, test logger or test view model.
 * Gauges created by the script are tied to element reads and refreshed about every 100 ms by a
 * background loop, with a lock over the list that the script thread and that loop share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.WPF.ViewModels.Testing;

namespace Gardanix.Galileo.PythonTesting
{
    // The "Host" exposed to the python tests
    public class TestObject : IDisposable
    {
        /// <summary>
        /// Receives each gauge made by DisplayGauge; the host only adds to it.
        /// </summary>
        readonly GaugesViewModel gaugesViewModel;
        readonly TestViewModel testViewModel;
        readonly IDialogService dialogService;
        readonly IMachineController machineInteraction;
        readonly TestRunLogger logger;
        /// <summary>
        /// The initial instance is replaced in the constructor by the caller's source or a new one;
        /// every script-facing method checks this token before acting.
        /// </summary>
        readonly CancellationTokenSource source = new CancellationTokenSource();
        readonly IConfigTranslator scriptTranslator;
        /// <summary>
        /// Shared between DisplayGauge on the script thread and UpdateGauges in the refresh loop,
        /// so it is read and changed only under guard.
        /// </summary>
        readonly List<ElementGaugeConnection> elements = new List<ElementGaugeConnection>();
        readonly object guard = new object();
        /// <summary>
        /// Assigned once in the constructor; a null argument becomes an empty map, so a lookup just
        /// misses.
        /// </summary>
        Dictionary<string, string> barcodeParameters;

        readonly bool weOwnCancellationSource;
        /// <summary>
        /// Linked to source; cancelled by the finally in ExecuteTestAsync and again in Dispose, or
        /// whenever source is cancelled.
        /// </summary>
        readonly CancellationTokenSource gaugeSource;

        TestObject(GaugesViewModel gaugesViewModel,
                   TestViewModel testViewModel,
                   IDialogService dialogService,
                   IMachineController machineInteraction,
                   TestRunLogger logger,
                   IConfigTranslator scriptTranslator,
                   Dictionary<string, string> barcodeParameters,
                   CancellationTokenSource cancellationTokenSource = null)
        {
            // Only a source created here is cancelled in Dispose; a caller-supplied source stays
            // under the caller's control, while the gauge loop uses its own linked source.
            this.weOwnCancellationSource = cancellationTokenSource == null ? true : false;
            this.source = cancellationTokenSource == null ? this.source = new CancellationTokenSource() : cancellationTokenSource;

            this.gaugesViewModel = gaugesViewModel;
            this.testViewModel = testViewModel;
            this.dialogService = dialogService;
            this.machineInteraction = machineInteraction;
            this.logger = logger;
            this.scriptTranslator = scriptTranslator;
            // Built from this.source after it is assigned, so cancelling whichever source the
            // script uses also stops the loop.
            this.gaugeSource = CancellationTokenSource.CreateLinkedTokenSource(this.source.Token);
            var token = this.gaugeSource.Token;

            this.barcodeParameters = barcodeParameters ?? new Dictionary<string, string>();
            // Refresh loop started as soon as the host exists; the task is discarded, so it ends
            // only by the OperationCanceledException from the token check or by an exception from
            // a gauge read.
            Task.Run(async () =>
            {
                while (true)
                {
                    // Throws when either source is cancelled, which is how the loop ends.
                    token.ThrowIfCancellationRequested();
                    await UpdateGauges();
                    // Roughly ten refreshes a second; because the delay ignores the token, the
                    // loop notices a cancellation only at its next check.
                    await Task.Delay(TimeSpan.FromMilliseconds(100));
                }
            });
        }

        /// <summary>
        /// Stops the loop before anything else, then cancels source only if this host created it.
        /// Cancel on the already-cancelled loop source does nothing, so the earlier cancel in
        /// ExecuteTestAsync does not conflict.
        /// </summary>
        public void Dispose()
        {
            gaugeSource.Cancel();
            gaugeSource.Dispose();
            if(weOwnCancellationSource)
            {
                source.Cancel();
            }
        }

        /// <summary>
        /// Cancellable wait: a cancellation wakes it early without throwing, and the next host call
        /// throws. Example: Sleep(2000) with cancellation at 500 ms returns at about 500 ms.
        /// </summary>
        public void Sleep(int milliseconds)
        {
            source.Token.ThrowIfCancellationRequested();
            source.Token.WaitHandle.WaitOne(milliseconds);
        }

        /// <summary>
        /// Creates the host on a pool thread, runs the script through PythonHelper, and disposes
        /// the given controller whatever happens, so each run needs its own controller. The source
        /// must be non-null because its Token is read while building the Task.Run call; a source
        /// already cancelled keeps the delegate from running.
        /// </summary>
        public static Task ExecuteTestAsync(GaugesViewModel gaugesViewModel,
                                            TestViewModel testViewModel,
                                            IDialogService dialogService,
                                            IMachineController machineInteraction,
                                            TestRunLogger logger,
                                            IConfigTranslator scriptTranslator,
                                            Dictionary<string, string> barcodeParameters,
                                            string script,
                                            CancellationTokenSource cancellationTokenSource)
        {
            return Task.Run(() =>
            {
                // Stored before the host is built, so the logger has the script text in every
                // outcome.
                logger.Script = script;
                using (var h = new TestObject(gaugesViewModel, testViewModel, dialogService, machineInteraction, logger, scriptTranslator,
                                              barcodeParameters, cancellationTokenSource))
                {
                    try
                    {
                        // Synchronous: this pool thread stays busy until the script finishes or
                        // throws.
                        PythonHelper.ExecuteScript(h, script);
                    }
                    catch (PythonScriptExitException)
                    {
                        // Exit requests come out as a faulted task carrying the script's reason,
                        // without a dialog.
                        throw;
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is not an error here: no dialog, and the task completes
                        // successfully.
                        return;
                    }
                    catch (Exception e)
                    {
                        // Other errors show their message in a prompt, then fault the returned
                        // task.
                        dialogService.ShowPrompt(e.Message);
                        throw;
                    }
                    finally
                    {
                        // The gauge loop is stopped and the controller is disposed on every
                        // outcome, before the using block disposes the host.
                        h.gaugeSource.Cancel();
                        machineInteraction.Dispose();
                    }
                }
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Public polling request; ReadElementValue goes through it, while DisplayGauge calls the
        /// controller directly inside its lock.
        /// </summary>
        public void StartPolling(string deviceName)
        {
            source.Token.ThrowIfCancellationRequested();
            machineInteraction.StartPolling(deviceName);
        }

        /// <summary>
        /// Creates and shows a gauge for one device element, with a translated title and min and
        /// max bounds, then registers a polling reader under guard so this call and the refresh
        /// loop never touch elements at once. Each call adds a separate gauge, even for an element
        /// already shown.
        /// </summary>
        public void DisplayGauge(string deviceName, string elementName, string title, double min, double max,
                                 GaugeType gaugeType = GaugeType.Radial)
        {
            source.Token.ThrowIfCancellationRequested();
            var g = new GaugeViewModel(scriptTranslator, scriptTranslator.GetTranslation(title), min, max, gaugeType);
            gaugesViewModel.AddGauge(g);
            lock (guard)
            {
                machineInteraction.StartPolling(deviceName);
                // Each refresh runs the lambda, starting a new controller read for the captured
                // names; the returned object is cast to Task<object>, which throws
                // InvalidCastException for any other kind.
                elements.Add(new ElementGaugeConnection(g, () => (Task<object>)machineInteraction.ReadValueAsync(deviceName, elementName)));
            }
        }

        /// <summary>
        /// Blocking read for scripts: the controller's task is waited on with Result, so a failed
        /// read arrives as AggregateException.
        /// </summary>
        public object ReadElementValue(string deviceName, string elementName)
        {
            source.Token.ThrowIfCancellationRequested();
            // if polling isn't already enabled it needs to be because the user might not be able to
            // tell that nothing is happening (polling had been paused or polling not active early
            // in the test sequence). 
            StartPolling(deviceName);
            return ((Task<object>)machineInteraction.ReadValueAsync(deviceName, elementName)).Result;
        }

        /// <summary>
        /// Translation happens before formatting, so each translated text must keep the same {n}
        /// placeholders; for Prompt("Value {0}", 3.2) the shown text is the translation of "Value
        /// {0}" with 3.2 filled in.
        /// </summary>
        public void Prompt(string message, params object[] args)
        {
            source.Token.ThrowIfCancellationRequested();
            dialogService.ShowPrompt(string.Format(scriptTranslator.GetTranslation(message), args));
        }

        /// <summary>
        /// Same translate-then-format order; returns the boolean answer from ShowPromptQuestion.
        /// </summary>
        public bool PromptQuestion(string message, params object[] args)
        {
            source.Token.ThrowIfCancellationRequested();
            return this.dialogService.ShowPromptQuestion(string.Format(scriptTranslator.GetTranslation(message), args));
        }

        /// <summary>
        /// Asks the dialog service for a double from the operator, with the message built as in
        /// Prompt.
        /// </summary>
        public double ReadUserInput(string message, params object[] args)
        {
            source.Token.ThrowIfCancellationRequested();
            return this.dialogService.ReadUserInput<double>(string.Format(scriptTranslator.GetTranslation(message), args));
        }

        /// <summary>
        /// Never returns normally: a blank reason becomes "Host.Exit called.", and any other reason
        /// is passed through. After cancellation the token check throws first, so the run ends
        /// quietly instead of faulting.
        /// </summary>
        public void Exit(string reason = "")
        {
            source.Token.ThrowIfCancellationRequested();
            if (string.IsNullOrWhiteSpace(reason))
            {
                throw new PythonScriptExitException("Host.Exit called.");
            }

            throw new PythonScriptExitException(reason);
        }

        /// <summary>
        /// Pass when min &lt;= actual &lt;= max, both ends included: min 0, max 10, actual 10
        /// passes, actual -0.01 fails, and NaN always fails. Condition text joins the bounds, e.g.
        /// "0 &lt;= x &lt;= 10", and the step row formats actual with N2, so 3.14159 shows as 3.14;
        /// only the row's message is translated.
        /// </summary>
        public void LogResult(string deviceName, string elementName, double min, double max, double actual, string message)
        {
            source.Token.ThrowIfCancellationRequested();
            var result = new TestResult()
            {
                TestName = testViewModel.EnglishName,
                LowValue = min,
                HighValue = max,
                MeasuredValue = actual,
                LogMessage = message,
                Status = min <= actual && actual <= max ? TestStatus.Pass : TestStatus.Fail,
                Condition = min + " <= x <= " + max,
                DeviceName = deviceName,
                ElementName = elementName
            };
            // The controller receives the result with its device and element names before it is
            // logged; the external variants skip this step.
            machineInteraction.SetDeviceAndElementID(result, deviceName, elementName);
            logger.LogResult(result);
            testViewModel.Details.Add(new TestStepViewModel(this.scriptTranslator.GetTranslation(message), actual.ToString("N2"), result.Condition, result.Status));
        }

        /// <summary>
        /// Script-judged variant: status comes only from pass, and result and condition stay free
        /// text. The row translates message, result and condition; the logged TestResult keeps them
        /// untranslated.
        /// </summary>
        public void LogResult(string deviceName, string elementName, string condition, string result, bool pass, string message)
        {
            source.Token.ThrowIfCancellationRequested();
            var r = new TestResult()
            {
                TestName = testViewModel.EnglishName,
                LogMessage = message,
                Status = pass ? TestStatus.Pass : TestStatus.Fail,
                Condition = condition,
                DeviceName = deviceName,
                ElementName = elementName,
                Result = result
            };
            machineInteraction.SetDeviceAndElementID(r, deviceName, elementName);
            logger.LogResult(r);
            testViewModel.Details.Add(new TestStepViewModel(this.scriptTranslator.GetTranslation(message), this.scriptTranslator.GetTranslation(result), this.scriptTranslator.GetTranslation(condition), r.Status));
        }

        /// <summary>
        /// Same scoring and row as the numeric LogResult, without SetDeviceAndElementID, so the
        /// controller never receives the result.
        /// </summary>
        public void LogExternalResult(string deviceName, string elementName, double min, double max, double actual, string message)
        {
            source.Token.ThrowIfCancellationRequested();
            var result = new TestResult()
            {
                TestName = testViewModel.EnglishName,
                LowValue = min,
                HighValue = max,
                MeasuredValue = actual,
                LogMessage = message,
                Status = min <= actual && actual <= max ? TestStatus.Pass : TestStatus.Fail,
                Condition = min + " <= x <= " + max,
                DeviceName = deviceName,
                ElementName = elementName
            };
            logger.LogResult(result);
            testViewModel.Details.Add(new TestStepViewModel(this.scriptTranslator.GetTranslation(message), actual.ToString("N2"), result.Condition, result.Status));
        }

        /// <summary>
        /// Text variant without the controller step; otherwise matches the text LogResult.
        /// </summary>
        public void LogExternalResult(string deviceName, string elementName, string condition, string result, bool pass, string message)
        {
            source.Token.ThrowIfCancellationRequested();
            var r = new TestResult()
            {
                TestName = testViewModel.EnglishName,
                LogMessage = message,
                Status = pass ? TestStatus.Pass : TestStatus.Fail,
                Condition = condition,
                DeviceName = deviceName,
                ElementName = elementName,
                Result = result
            };
            logger.LogResult(r);
            testViewModel.Details.Add(new TestStepViewModel(this.scriptTranslator.GetTranslation(message), this.scriptTranslator.GetTranslation(result), this.scriptTranslator.GetTranslation(condition), r.Status));
        }

        /// <summary>
        /// Passes the command and its parameters straight to the controller once cancellation is
        /// checked.
        /// </summary>
        public void ExecuteCommand(string deviceName, string command, params double[] parameters)
        {
            source.Token.ThrowIfCancellationRequested();
            machineInteraction.ExecuteCommand(deviceName, command, parameters);
        }

        /// <summary>
        /// The capability checks here and below just forward to the controller after the token
        /// check.
        /// </summary>
        public bool SupportsDevice(string deviceName)
        {
            source.Token.ThrowIfCancellationRequested();
            return machineInteraction.SupportsDevice(deviceName);
        }

        public bool SupportsModule(string module)
        {
            source.Token.ThrowIfCancellationRequested();
            return machineInteraction.SupportsModule(module);
        }

        public string GetModuleVersion(string module)
        {
            source.Token.ThrowIfCancellationRequested();
            return machineInteraction.GetModuleVersion(module);
        }

        /// <summary>
        /// Looks name up in the barcode map; an unknown name gives an empty string, and a null name
        /// makes TryGetValue throw ArgumentNullException.
        /// </summary>
        public string GetBarcodeValue(string name)
        {
            source.Token.ThrowIfCancellationRequested();
            if (this.barcodeParameters == null)
            {
                return "";
            }

            if (this.barcodeParameters.TryGetValue(name, out var result))
            {
                return result;
            }
            return "";
        }

        /// <summary>
        /// Called by the refresh loop. The lock covers only starting the reads, because ToArray
        /// forces each UpdateValue to begin; the WhenAll task completes, or faults on any failed
        /// read, outside the lock.
        /// </summary>
        Task UpdateGauges()
        {
            lock (guard)
            {
                return Task.WhenAll(elements.Select(e => e.UpdateValue()).ToArray());
            }
        }
    }
}

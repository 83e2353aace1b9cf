/*
 * Pushes meter readings from the Azure device twin onto the connected machine as configuration
 * parameters, and drives which provisioning screen is shown. AddMeterValue fills MeterValues from
 * the twin under a (section, meter name) key. WriteMeterValues turns each non-empty entry into a
 * parameter number through GetParameterNumber and writes the matching machine parameters. The
 * visibility properties raise change notifications for their sibling flags, and the Show methods
 * set those flags together to pick one outcome view. A failure can start BeginCleanup, which calls
 * RemoveEnrollment and CleanAllRegistration, waits for a reconnect and then shows the final
 * cancelled or failed view; separate helpers set and log the board clock in UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Azure.Library;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        #region Enum Mapping Methods
        /// <summary>
        /// Sends every non-empty twin meter value in MeterValues to the machine. Nothing happens
        /// when MeterValues is null, and entries whose meter name GetParameterNumber does not know
        /// are dropped.
        /// </summary>
        private void WriteMeterValues()
        {
            if(MeterValues != null)
            {
                // Builds a parameter number to string map. For example, the key
                // ("ScrubMachineProduct", "ScrubMeter") with value "1234" becomes _scrubMeterParam
                // -> "1234". Empty values are skipped, so they never overwrite a machine
                // parameter. Number 0 is the unknown-name result and is removed. If two entries
                // resolve to the same number, ToDictionary throws.
                var targetParameterNumbersAndValues = MeterValues.Where(mv => !String.IsNullOrEmpty(mv.Value))
                    .Select(mv => new KeyValuePair<uint, string>(GetParameterNumber(mv.Key.Value), mv.Value))
                    .Where(pn => pn.Key != 0) // skip if for some reason this is in there (id shouldn't be)
                    .ToDictionary(pair => pair.Key, pair => pair.Value);
                // The Select lambda only runs when ToList enumerates the query. At that point each
                // matching parameter from the machine configuration gets the new value from its
                // string before it is added to the write list.
                var watchedParameterList = _connectionManager.MachineConfig.Parameters
                    .Where(p => targetParameterNumbersAndValues.ContainsKey(p.ParameterNumber))
                    .Select(p =>
                    {
                        p.SetValueFromString(targetParameterNumbersAndValues[p.ParameterNumber]);
                        return p;
                    })
                    .ToList();
                // Writes only the parameters that matched, in one call. Each status the call
                // reports is printed to the console.
                _connectionManager.ConfigAPI.WriteParameters(watchedParameterList, status => Console.Write(status));
            }
        }

        /// <summary>
        /// Maps the meter-name half of a MeterValues key to one of the class's parameter-number
        /// fields. The strings must match the second element of the keys that AddMeterValue builds,
        /// such as "ECWaterMeter", or WriteMeterValues skips the value.
        /// </summary>
        private uint GetParameterNumber(string meterType)
        {
            switch (meterType)
            {
                case "MachineMeter":
                    return _machineMeterParam;
                case "VacuumMeter":
                    return _vacuumMeterParam;
                case "PropelMeter":
                    return _propelMeterParam;
                case "ScrubMeter":
                    return _scrubMeterParam;
                case "SweepMeter":
                    return _sweepMeterParam;
                case "RSideSweepMeter":
                    return _rSideSweepMeterParam;
                case "LSideSweepMeter":
                    return _lSideSweepMeterParam;
                case "ShakerMeter":
                    return _shakerMeterParam;
                case "VacWandMeter":
                    return _vacWandMeterParam;
                case "ECWaterMeter":
                    return _ecWaterMeterParam;
                case "DetergentMeter":
                    return _detergentMeterParam;
                case "QuietModeMeter":
                    return _quietModeMeterParam;
                case "BailMeter":
                    return _bailMeterParam;
                case "SideScrubMeter":
                    return _sideScrubMeterParam;
                case "EngineMeter":
                    return _engineMeterParam;
                case "ESMeter":
                    return _esMeterParam;
                case "FaSTFoamMeter":
                    return _faSTFoamMeter;

                // 0 marks an unknown meter name, and WriteMeterValues filters it out.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Maps a screen meter label to its twin section and property name, reads that property
        /// from the twin, and stores it in MeterValues. Any existing value under the key is
        /// replaced. A label that matches no case changes nothing.
        /// </summary>
        private void AddMeterValue(string meterElement)
        {
            switch (meterElement)
            {
                case "Machine":
                    // GetAwaiter().GetResult() blocks the calling thread until the twin read
                    // finishes, and it rethrows a failure directly instead of wrapping it in an
                    // AggregateException.
                    MeterValues[new KeyValuePair<string, string> ("General", "MachineMeter")] = azure.GetParameterFromTwin("General", "MachineMeter").GetAwaiter().GetResult();
                    break;
                case "Vacuum":
                    MeterValues[new KeyValuePair<string, string>("General", "VacuumMeter")] = azure.GetParameterFromTwin("General", "VacuumMeter").GetAwaiter().GetResult();
                    break;
                case "Propel":
                    MeterValues[new KeyValuePair<string, string>("General", "PropelMeter")] = azure.GetParameterFromTwin("General", "PropelMeter").GetAwaiter().GetResult();
                    break;
                case "Scrub":
                    MeterValues[new KeyValuePair<string, string>("ScrubMachineProduct", "ScrubMeter")] = azure.GetParameterFromTwin("ScrubMachineProduct", "ScrubMeter").GetAwaiter().GetResult();
                    break;
                case "Sweep":
                    MeterValues[new KeyValuePair<string, string>("General", "SweepMeter")] = azure.GetParameterFromTwin("General", "SweepMeter").GetAwaiter().GetResult();
                    break;
                case "RSideSweep":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "RSideSweepMeter")] = azure.GetParameterFromTwin("SweepMachineProduct", "RSideSweepMeter").GetAwaiter().GetResult();
                    break;
                case "LSideSweep":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "LSideSweepMeter")] = azure.GetParameterFromTwin("SweepMachineProduct", "LSideSweepMeter").GetAwaiter().GetResult();
                    break;
                case "Shaker":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "ShakerMeter")] = azure.GetParameterFromTwin("SweepMachineProduct", "ShakerMeter").GetAwaiter().GetResult();
                    break;
                case "VacWand":
                    MeterValues[new KeyValuePair<string, string>("SweepMachineProduct", "VacWandMeter")] = azure.GetParameterFromTwin("SweepMachineProduct", "VacWandMeter").GetAwaiter().GetResult();
                    break;
                // Labels and twin names differ in several cases: "EC-H2O" reads
                // ECWater/ECWaterMeter, and "Quiet Mode" reads QuietMode/QuietModeMeter.
                case "EC-H2O":
                    MeterValues[new KeyValuePair<string, string>("ECWater", "ECWaterMeter")] = azure.GetParameterFromTwin("ECWater", "ECWaterMeter").GetAwaiter().GetResult();
                    break;
                case "Detergent":
                    MeterValues[new KeyValuePair<string, string>("DetergentDispense", "DetergentMeter")] = azure.GetParameterFromTwin("DetergentDispense", "DetergentMeter").GetAwaiter().GetResult();
                    break;
                case "Quiet Mode":
                    MeterValues[new KeyValuePair<string, string>("QuietMode", "QuietModeMeter")] = azure.GetParameterFromTwin("QuietMode", "QuietModeMeter").GetAwaiter().GetResult();
                    break;
                case "Side Scrub Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "SideScrubMeter")] = azure.GetParameterFromTwin("IndustrialMachineProduct", "SideScrubMeter").GetAwaiter().GetResult();
                    break;
                case "Engine Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "EngineMeter")] = azure.GetParameterFromTwin("IndustrialMachineProduct", "EngineMeter").GetAwaiter().GetResult();
                    break;
                case "ES Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "ESMeter")] = azure.GetParameterFromTwin("IndustrialMachineProduct", "ESMeter").GetAwaiter().GetResult();
                    break;
                case "FaST Foam Meter":
                    MeterValues[new KeyValuePair<string, string>("IndustrialMachineProduct", "FaSTFoamMeter")] = azure.GetParameterFromTwin("IndustrialMachineProduct", "FaSTFoamMeter").GetAwaiter().GetResult();
                    break;
            }
        }

        #endregion

        /// <summary>
        /// One of the mutually exclusive outcome flags. Changing it also notifies the other
        /// screen-state properties, so views bound to derived properties such as
        /// DefaultContentIsVisible re-read their values.
        /// </summary>
        public bool ProvisioningCompleteIsVisible
        {
            get { return _ProvisioningCompleteIsVisible; }
            set
            {
                // Setting the same value raises no notifications and publishes no CanContinue
                // event.
                if (_ProvisioningCompleteIsVisible != value)
                {
                    _ProvisioningCompleteIsVisible = value;
                    // Of all the setters here, only this one also refreshes
                    // CheckConnectionBorderIsVisible.
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                    NotifyOfPropertyChange(() => SimIsNotActiveIsVisible);
                    NotifyOfPropertyChange(() => CheckConnectionBorderIsVisible);
                    // Publishes CanContinueEvent after the flag is stored, so that CanContinue is
                    // computed from the new state.
                    CheckCanContinue();
                }
            }
        }

        /// <summary>
        /// Shows the SIM-not-active view. It notifies a smaller set of siblings than the other
        /// flags and also re-checks CanContinue.
        /// </summary>
        public bool SimIsNotActiveIsVisible
        {
            get { return _SimIsNotActiveIsVisible; }
            set
            {
                if (_SimIsNotActiveIsVisible != value)
                {
                    _SimIsNotActiveIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => SimIsNotActiveIsVisible);
                    CheckCanContinue();
                }
            }
        }

        /// <summary>
        /// Flag for the failed-provisioning view that ShowFailureProvisioning sets. It notifies the
        /// sibling flags and re-checks CanContinue.
        /// </summary>
        public bool ProvisioningInCompleteIsVisible
        {
            get { return _ProvisioningInCompleteIsVisible; }
            set
            {
                if (_ProvisioningInCompleteIsVisible != value)
                {
                    _ProvisioningInCompleteIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                    CheckCanContinue();
                }
            }
        }

        /// <summary>
        /// Flag for the cancelled view that ShowCancelledProvisioning sets. It notifies all the
        /// sibling flags and re-checks CanContinue.
        /// </summary>
        public bool ProvisionCancelledIsVisible
        {
            get { return _ProvisionCancelledIsVisible; }
            set
            {
                if (_ProvisionCancelledIsVisible != value)
                {
                    _ProvisionCancelledIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => SimIsNotActiveIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                    CheckCanContinue();
                }
            }
        }

        /// <summary>
        /// Flag for the IMEI-mismatch view. Unlike the flags above, changing it publishes no
        /// CanContinue event.
        /// </summary>
        public bool ProvisioningIMEIMisMatchIsVisible
        {
            get { return _ProvisioningIMEIMisMatchIsVisible; }
            set
            {
                if (_ProvisioningIMEIMisMatchIsVisible != value)
                {
                    _ProvisioningIMEIMisMatchIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => SimIsNotActiveIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                }
            }
        }

        /// <summary>
        /// Flag for the waiting-for-enrollment view. It also refreshes ProvisionCancelIsVisible,
        /// ProvisionBothEndpoints and CheckConnectionGridIsVisible, and it publishes CanGoBackEvent
        /// rather than CanContinueEvent.
        /// </summary>
        public bool EnrollmentWaitContentIsVisible
        {
            get { return _EnrollmentWaitContentIsVisible; }
            set
            {
                if (_EnrollmentWaitContentIsVisible != value)
                {
                    _EnrollmentWaitContentIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                    // CanGoBack is re-published here, in the middle of the notifications, right
                    // after ProvisionCancelIsVisible is refreshed.
                    CheckCanGoBack();
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisionBothEndpoints);
                    NotifyOfPropertyChange(() => CheckConnectionGridIsVisible);
                }
            }
        }

        /// <summary>
        /// Flag for the cleanup view. ShowFailureProvisioning reads it to tell a failure during
        /// cleanup apart from a fresh failure.
        /// </summary>
        public bool ProvisionCleanUpContentIsVisible
        {
            get { return _ProvisionCleanUpContentIsVisible; }
            set
            {
                if (_ProvisionCleanUpContentIsVisible != value)
                {
                    _ProvisionCleanUpContentIsVisible = value;
                    NotifyOfPropertyChange(() => EnrollmentWaitContentIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningInCompleteIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCancelledIsVisible);
                    NotifyOfPropertyChange(() => ProvisioningIMEIMisMatchIsVisible);
                    NotifyOfPropertyChange(() => SimIsNotActiveIsVisible);
                    NotifyOfPropertyChange(() => ProvisionCleanUpContentIsVisible);
                }
            }
        }

        /// <summary>
        /// Notifies only when the text actually changes.
        /// </summary>
        public string Model
        {
            get { return _Model; }
            set
            {
                if (_Model != value)
                {
                    _Model = value;
                    NotifyOfPropertyChange(() => Model);
                }
            }
        }

        /// <summary>
        /// Switches to the enrollment-wait view. The other outcome flags are cleared around it, so
        /// only this view stays true.
        /// </summary>
        private void ShowWaitingProvisioning()
        {
            ProvisioningCompleteIsVisible = false;
            ProvisioningInCompleteIsVisible = false;
            ProvisionCancelledIsVisible = false;
            EnrollmentWaitContentIsVisible = true;
            ProvisioningIMEIMisMatchIsVisible = false;
            SimIsNotActiveIsVisible = false;
            ProvisionCleanUpContentIsVisible = false;
        }

        /// <summary>
        /// Shows the success view and ends the registration, then tells the shell whether the home
        /// button may be shown.
        /// </summary>
        private void ShowSuccessProvisioning()
        {
            // While the status says the machine is waiting to reconnect, or while cleanup is
            // running, a late success report is ignored so it cannot replace those screens.
            if(StatusUpdateMessage == _statusUpdateValues.WaitingForReconnect || _cleanupInProgress)
            {
                return;
            }

            _registrationInProgress = false;
            ProvisioningCompleteIsVisible = true;
            ProvisioningInCompleteIsVisible = false;
            ProvisionCancelledIsVisible = false;
            EnrollmentWaitContentIsVisible = false;
            ProvisioningIMEIMisMatchIsVisible = false;
            SimIsNotActiveIsVisible = false;
            ProvisionCleanUpContentIsVisible = false;
            StatusUpdateMessage = string.Empty;
            _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(CanNavigateHome));
        }

        /// <summary>
        /// Shows the failure view. With cleanup true and no cleanup already on screen, it starts
        /// BeginCleanup instead of showing errorMessage at once.
        /// </summary>
        private void ShowFailureProvisioning(string errorMessage, bool cleanup = true)
        {
            // A failure reported while waiting for a reconnect is ignored, leaving the reconnect
            // screen in place.
            if (StatusUpdateMessage == _statusUpdateValues.WaitingForReconnect)
            {
                return;
            }

            _registrationInProgress = false;
            ProvisioningCompleteIsVisible = false;
            ProvisioningInCompleteIsVisible = true;
            ProvisionCancelledIsVisible = false;
            EnrollmentWaitContentIsVisible = false;
            ProvisioningIMEIMisMatchIsVisible = false;

            // Read before the flag is cleared, because it records whether this call comes back
            // from BeginCleanup.
            var isCleaningUp = ProvisionCleanUpContentIsVisible;
            ProvisionCleanUpContentIsVisible = false;
            // The error text is shown directly in two cases: when cleanup was already on screen,
            // or when the caller asked for no cleanup. BeginCleanup relies on this. Its
            // reconnection callback calls this method with cleanup true, but ShowCleaningUp has
            // set the cleanup flag by then, so this branch runs and no second cleanup starts.
            if(isCleaningUp || !cleanup)
            {
                StatusUpdateMessage = errorMessage;
                _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(CanNavigateHome));
            }
            else if(cleanup)
            {
                // The failure view shows the wait-for-cleanup text while BeginCleanup runs. The
                // real error text is shown only once cleanup finishes.
                StatusUpdateMessage = _statusUpdateValues.WaitForCleanup;
                BeginCleanup(errorMessage);
            }
        }

        /// <summary>
        /// Final view after a cancel or a cleanup with no error. It clears the status text and
        /// updates the home button.
        /// </summary>
        private void ShowCancelledProvisioning()
        {
            _registrationInProgress = false;
            ProvisioningCompleteIsVisible = false;
            ProvisioningInCompleteIsVisible = false;
            ProvisionCancelledIsVisible = true;
            EnrollmentWaitContentIsVisible = false;
            ProvisioningIMEIMisMatchIsVisible = false;
            ProvisionCleanUpContentIsVisible = false;
            StatusUpdateMessage = string.Empty;
            _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(CanNavigateHome));
        }

        /// <summary>
        /// Shows only the cleanup view. Setting its flag is what later makes
        /// ShowFailureProvisioning show the error instead of starting cleanup again.
        /// </summary>
        private void ShowCleaningUp()
        {
            _registrationInProgress = false;
            ProvisioningCompleteIsVisible = false;
            ProvisioningInCompleteIsVisible = false;
            ProvisionCancelledIsVisible = false;
            EnrollmentWaitContentIsVisible = false;
            ProvisioningIMEIMisMatchIsVisible = false;
            SimIsNotActiveIsVisible = false;
            ProvisionCleanUpContentIsVisible = true;
        }

        /// <summary>
        /// Shows the SIM-not-active view unless a reconnect is pending. Then it clears the status
        /// text and updates the home button.
        /// </summary>
        private void ShowSimNotActivated()
        {
            if (StatusUpdateMessage == _statusUpdateValues.WaitingForReconnect)
            {
                return;
            }

            _registrationInProgress = false;
            ProvisioningCompleteIsVisible = false;
            ProvisioningInCompleteIsVisible = false;
            EnrollmentWaitContentIsVisible = false;
            ProvisioningIMEIMisMatchIsVisible = false;
            SimIsNotActiveIsVisible = true;
            StatusUpdateMessage = string.Empty;
            _eventAggregator.PublishOnCurrentThread(new ShowHideHomeButtonEvent(CanNavigateHome));
        }

        /// <summary>
        /// Undoes the provisioning registration and then shows the final view: cancelled when
        /// errorMessage is null, failed with errorMessage otherwise. Because the method is async
        /// void, callers get control back at the first await and cannot await its completion.
        /// </summary>
        private async void BeginCleanup(string errorMessage = null)
        {
            _registrationInProgress = false;
            CleanupInProgress = true;

            if(errorMessage != null)
            {
                // Only on the failure path, the failure view with its wait-for-cleanup text stays
                // up for _displayTime before the cleanup view replaces it.
                await Task.Delay(_displayTime);
            }

            // Without a connection nothing is removed. The method clears CleanupInProgress, shows
            // the final view and returns.
            if(!_connectionManager.IsConnected)
            {
                CleanupInProgress = false;
                if(errorMessage == null)
                {
                    ShowCancelledProvisioning();
                }
                else
                {
                    ShowFailureProvisioning(errorMessage, false);
                }
                return;
            }

            // From here the cleanup flag is true. Any ShowFailureProvisioning call that follows
            // shows the error directly.
            ShowCleaningUp();
            StatusUpdateMessage = _statusUpdateValues.Unenrolling;

            // The enrollment is removed before the status resets to NotStarted and the
            // cancellation is logged.
            await RemoveEnrollment(SelectedEnvironment);
            azure.Status = AzureProvisioningStatus.NotStarted;
            DebugMessage.Log(DebugMessageType.Info, "Device Provisioning has been cancelled.");

            StatusUpdateMessage = _statusUpdateValues.Rebooting;
            // Runs once cleanup has finished, either after the machine reconnects or right away.
            // It clears CleanupInProgress first, so the guard in ShowSuccessProvisioning no longer
            // applies. On the failure path the call below passes cleanup true, but the cleanup
            // flag set by ShowCleaningUp makes it show the error instead of recursing.
            Action reconnectionCallback = () =>
            {
                CleanupInProgress = false;
                if(errorMessage == null)
                {
                    ShowCancelledProvisioning();
                }
                else
                {
                    ShowFailureProvisioning(errorMessage);
                }
            };

            // When CleanAllRegistration reports success, the final view waits for the connection
            // manager's reconnect callback, and the cancel button visibility is refreshed.
            // Otherwise the callback runs at once and the final view appears without waiting.
            if (await CleanAllRegistration())
            {
                _connectionManager.WaitForReconnection(reconnectionCallback);
                NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                RebootTimeout();
            }
            else
            {
                reconnectionCallback.Invoke();
            }
        }

        /// <summary>
        /// Sends the current UTC time and date to the board's "Clock" device as two commands. It
        /// does nothing unless the machine is connected and a configuration is loaded.
        /// </summary>
        private void SetClockInUTCOnTheBoard()
        {
            string deviceName = "Clock";
            double[] timeArray = new double[2];
            double[] DateArray = new double[3];
            // The arrays are filled in the order the commands take them: time as [minute, hour],
            // date as [day, month, year]. For 14:05 UTC on day 3 of month 7 of a year Y, that
            // gives [5, 14] and [3, 7, Y].
            timeArray[0] = DateTime.UtcNow.Minute;
            timeArray[1] = DateTime.UtcNow.Hour;
            DateArray[0] = DateTime.UtcNow.Day;
            DateArray[1] = DateTime.UtcNow.Month;
            DateArray[2] = DateTime.UtcNow.Year;

            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                var controller = new MachineInteraction.MachineController(_connectionManager, _config, _eventAggregator);
                var device = _config.Devices.FirstOrDefault(d => d.Name == deviceName);
                controller.ExecuteCommand(deviceName, "Set Time (UTC)", timeArray);
                controller.ExecuteCommand(deviceName, "Set Date (UTC)", DateArray);
                }
            }

        /// <summary>
        /// Reads each dashboard element of the "Clock" device, builds one date-time string and
        /// writes it to the debug log. It only runs while connected with a configuration loaded.
        /// </summary>
        private void ReadClockInUTCOnTheBoard()
        {
            string deviceName = "Clock";
            List<string> numbers = new List<string>();
            if (_connectionManager.IsConnected && _connectionManager.MachineConfig != null)
            {
                var controller = new MachineInteraction.MachineController(_connectionManager, _config, _eventAggregator);
                var device = _config.Devices.FirstOrDefault(d => d.Name == deviceName);
                string Date_Time = "";

                // Each element's value is fetched in dashboard order, and .Result blocks this
                // thread until the read completes. A suffix marks the role of each part: Hour gets
                // ":", Day gets a leading space and "/", and Month gets "/".
                foreach (var item in device.Dashboard.Elements)
                {
                    controller.StartPolling(deviceName);
                    var value = controller.ReadValueAsync(deviceName, item.Name).Result;
                    if (item.Name == "Hour")
                    {
                        numbers.Add(value.ToString()+":");
                    }
                    else if(item.Name == "Minute")
                    {
                        numbers.Add(value.ToString());
                    }
                   else if (item.Name == "Day")
                    {
                        numbers.Add(" " + value.ToString()+"/");
                    }
                    else if (item.Name == "Month")
                    {
                        numbers.Add(value.ToString()+"/");
                    }
                    else
                    {
                        numbers.Add(value.ToString());
                    }
                }
                string storeVar = "";
                // Swaps the first two formatted parts before they are joined. This needs at least
                // two elements. If the dashboard lists Minute before Hour, "5" and "14:" become
                // "14:" and "5", and the log reads "14:5 3/7/Y".
                storeVar = numbers[0];
                numbers[0] = numbers[1];
                numbers[1] = storeVar;
                foreach (string day in numbers)
                {
                    Date_Time += day;
                }
                DebugMessage.Log(DebugMessageType.Info, "DateTime:" + Date_Time);
            }
        }

        /// <summary>
        /// Publishes the current CanContinue value, so the host screen can enable or disable its
        /// continue action after a state flag changes.
        /// </summary>
        private void CheckCanContinue()
        {
            _eventAggregator.PublishOnCurrentThread(new CanContinueEvent(CanContinue));
        }

        /// <summary>
        /// Publishes the current CanGoBack value. Only EnrollmentWaitContentIsVisible triggers it
        /// here.
        /// </summary>
        private void CheckCanGoBack()
        {
            _eventAggregator.PublishOnCurrentThread(new CanGoBackEvent(CanGoBack));
        }
    }
}

/*
 * Holds the bindable state of the Azure provisioning screen and keeps it consistent with the
 * provisioning flow. Most properties raise a change notification only when the value actually
 * changes. The status message setter rejects updates that do not fit the current phase, whether
 * that is cleanup or a reconnect prompt. Navigation flags are derived from visibility flags and
 * `_cleanupInProgress`, so the `CleanupInProgress` setter re-raises every dependent property and
 * rechecks navigation. On display, a sidebar is built from the machine connection; on hide, or
 * when the connection is lost, its polling is cancelled.
 */
#pragma warning disable SA1116 // Split parameters must start on line after declaration
#pragma warning disable SA1117 // Parameters must be on same line or separate lines
#pragma warning disable CA1031 // Do not catch general exception types
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Azure.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Reporting;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Events;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using Gardanix.Galileo.WPF;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    public partial class AzureProvisioningViewModel : MainAreaContentViewModel
    {
        /// <summary>
        /// Like the string properties that follow, this compares with string value equality, so
        /// assigning an equal string raises no notification and the bound view is not refreshed.
        /// </summary>
        public string SerialNumber
        {
            get => _SerialNumber;
            set
            {
                if (_SerialNumber != value)
                {
                    _SerialNumber = value;
                    NotifyOfPropertyChange(() => SerialNumber);
                }
            }
        }

        public string CustomerNumber
        {
            get => _CustomerNumber;
            set
            {
                if (_CustomerNumber != value)
                {
                    _CustomerNumber = value;
                    NotifyOfPropertyChange(() => CustomerNumber);
                }
            }
        }

        public string Region
        {
            get => _Region;
            set
            {
                if (_Region != value)
                {
                    _Region = value;
                    NotifyOfPropertyChange(() => Region);
                }
            }
        }

        public string FirmwarePackage
        {
            get => _FirmwarePackage;
            set
            {
                if (_FirmwarePackage != value)
                {
                    _FirmwarePackage = value;
                    NotifyOfPropertyChange(() => FirmwarePackage);
                }
            }
        }

        public string ProvisioningStatus
        {
            get => _ProvisioningStatus;
            set
            {
                if (_ProvisioningStatus != value)
                {
                    _ProvisioningStatus = value;
                    NotifyOfPropertyChange(() => ProvisioningStatus);
                }
            }
        }

        public string AutoUpdate
        {
            get => _AutoUpdate;
            set
            {
                if (_AutoUpdate != value)
                {
                    _AutoUpdate = value;
                    NotifyOfPropertyChange(() => AutoUpdate);
                }
            }
        }

        public string StatusUpdateMessage
        {
            get => _StatusUpdateMessage;
            set
            {
                if (_StatusUpdateMessage != value)
                {
                    // The check uses the message currently shown, not the incoming one, to decide
                    // whether the reconnect prompt is on screen.
                    bool waitingForReconnect = _StatusUpdateMessage == _statusUpdateValues.WaitingForReconnect;
                    // While the reconnect prompt is shown, only WaitForCleanup or
                    // RetrievingMachineInfo may replace it. Any other text, such as Configuring,
                    // is dropped without notification, so a late progress update cannot hide the
                    // prompt.
                    if (waitingForReconnect &&
                        (value != _statusUpdateValues.WaitForCleanup &&
                        value != _statusUpdateValues.RetrievingMachineInfo))
                    {
                        return;
                    }

                    // During cleanup, only cleanup-phase messages are accepted: Unenrolling,
                    // Rebooting, the slow-reboot warning, or the reconnect prompt. For example,
                    // Enrolling arriving after cleanup has started is ignored.
                    if (!waitingForReconnect && _cleanupInProgress &&
                        (value != _statusUpdateValues.Unenrolling &&
                        value != _statusUpdateValues.Rebooting &&
                        value != _statusUpdateValues.RebootLongerThanExpected &&
                        value != _statusUpdateValues.WaitingForReconnect))
                    {
                        return;
                    }

                    // The backing field is written only after both filters pass, so a rejected
                    // value leaves the previous message visible.
                    _StatusUpdateMessage = value;

                    NotifyOfPropertyChange(() => StatusUpdateMessage);
                    // Cancel visibility is notified here too, which suggests it depends on the
                    // current status message.
                    NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                }
            }
        }

        public string Environment
        {
            get => _Environment;
            set
            {
                if (_Environment != value)
                {
                    _Environment = value;
                    NotifyOfPropertyChange(() => Environment);
                }
            }
        }

        /// <summary>
        /// Continue is allowed once any outcome panel is shown. An incomplete result counts only
        /// after cleanup has finished: with ProvisioningInCompleteIsVisible true and cleanup
        /// running, this is false unless another panel flag is also set.
        /// </summary>
        public bool CanContinue =>
            ProvisioningCompleteIsVisible ||
            (ProvisioningInCompleteIsVisible && !_cleanupInProgress) ||
            SimIsNotActiveIsVisible ||
            ProvisionCancelledIsVisible;

        /// <summary>
        /// Going back is blocked both while enrollment is being awaited and while cleanup runs.
        /// </summary>
        public bool CanGoBack => !_EnrollmentWaitContentIsVisible && !_cleanupInProgress;

        /// <summary>
        /// Supplies every member of EnvironmentType for a selection list; the array is rebuilt on
        /// each read.
        /// </summary>
        public IEnumerable<EnvironmentType> SelectedEnvironmentValues => (IEnumerable<EnvironmentType>)Enum.GetValues(typeof(EnvironmentType));

        public bool ProvisionBothEndpoints
        {
            // Reads as false whenever the default content is hidden, even if the stored flag is
            // true. This is why CleanupInProgress re-raises this property when it changes.
            get => this._ProvisionBothEndpoints && this.DefaultContentIsVisible;
            set
            {
                if (this._ProvisionBothEndpoints != value)
                {
                    this._ProvisionBothEndpoints = value;
                    this.NotifyOfPropertyChange(() => this.ProvisionBothEndpoints);
                }
            }
        }

        public EnvironmentType SelectedEnvironment
        {
            get => this._SelectedEnvironment;
            set
            {
                if (this._SelectedEnvironment != value)
                {
                    this._SelectedEnvironment = value;
                    this.NotifyOfPropertyChange(() => this.SelectedEnvironment);
                }
            }
        }

        /// <summary>
        /// The sidebar is refreshed before the base display logic runs, so it reflects the
        /// connection state at the moment the screen appears.
        /// </summary>
        public override void OnDisplay()
        {
            SetSidebarView();
            base.OnDisplay();
        }

        public override void OnHide()
        {
            // Stops sidebar polling while the screen is not visible; OnDisplay builds a new
            // sidebar when it returns.
            _SidebarView?.CancelPolling();
            base.OnHide();
        }

        public void SetSidebarView()
        {
            // Without a connection, the existing sidebar only has its polling cancelled and stays
            // assigned, so the view keeps showing it.
            if (!_connectionManager.IsConnected)
            {
                _SidebarView?.CancelPolling();
                return;
            }

            // When no machine configuration is available, nothing is rebuilt and the current
            // sidebar is left as it is.
            if (_connectionManager.MachineConfig != null)
            {
                // Building the translator and sidebar runs in a task that is started and not
                // awaited. The method returns before the sidebar is replaced, and the swap plus
                // its notification happen from inside that task.
                Task t = new Task(() =>
                {
                    MachineConfigTranslator machineConfigTranslator = new MachineConfigTranslator(_connectionManager.MachineConfig, _resources, true);
                    MainMenuSidebarViewModel view = new MainMenuSidebarViewModel(_connectionManager, _connectionManager.MachineConfig, _eventAggregator, machineConfigTranslator);
                    SetSidebarView(view);
                });
                t.Start();
            }
        }

        public override object SidebarView => _SidebarView;

        /// <summary>
        /// Replacing the sidebar cancels the old one's polling first, so a discarded sidebar does
        /// not keep polling. Passing the instance already held does nothing.
        /// </summary>
        private void SetSidebarView(MainMenuSidebarViewModel value)
        {
            if (_SidebarView != value)
            {
                _SidebarView?.CancelPolling();

                _SidebarView = value;

                NotifyOfPropertyChange(() => SidebarView);
            }
        }

        /// <summary>
        /// This screen supplies no header view.
        /// </summary>
        public override object HeaderView => null;

        /// <summary>
        /// Home navigation is offered only when a report repository is available.
        /// </summary>
        public override bool CanNavigateHome => _reportRepository != null;

        /// <summary>
        /// Changing the cleanup flag affects cancel visibility, default content, the both-endpoints
        /// option, the connection-check grid and both navigation checks, so all of them are
        /// refreshed together. Setting the same value does nothing.
        /// </summary>
        private bool CleanupInProgress
        {
            get => _cleanupInProgress;
            set
            {
                if (value != _cleanupInProgress)
                {
                    _cleanupInProgress = value;
                    NotifyOfPropertyChange(() => ProvisionCancelIsVisible);
                    NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    NotifyOfPropertyChange(() => ProvisionBothEndpoints);
                    NotifyOfPropertyChange(() => CheckConnectionGridIsVisible);
                    CheckCanContinue();
                    CheckCanGoBack();
                }
            }
        }

        /// <summary>
        /// Translated status texts, resolved once from the translator. The StatusUpdateMessage
        /// setter matches incoming messages against these by string value, so callers must set
        /// exactly these texts for the phase filters to recognise them.
        /// </summary>
        private class StatusUpdateValues
        {
            public readonly string RetrievingMachineInfo;
            public readonly string Configuring;
            public readonly string Enrolling;
            public readonly string Unenrolling;
            public readonly string Rebooting;
            public readonly string RebootLongerThanExpected;
            public readonly string ConfirmingRegistration;
            public readonly string WaitingForReconnect;
            public readonly string WaitForCleanup;

            public StatusUpdateValues(ITextTranslator translator)
            {
                RetrievingMachineInfo = translator.GetTranslation("ProvisioningStep.RetrievingMachineInfo", "Retrieving machine information...");
                Configuring = translator.GetTranslation("ProvisioningStep.Configuring", "Configuring...");
                Enrolling = translator.GetTranslation("ProvisioningStep.Enrolling", "Enrolling device...");
                Unenrolling = translator.GetTranslation("ProvisioningStep.Unenrolling", "Unenrolling device..");
                Rebooting = translator.GetTranslation("ProvisioningStep.Rebooting", "Rebooting (takes around 60 seconds)...");
                RebootLongerThanExpected = translator.GetTranslation("ProvisioningStep.RebootLongerThanExpected", "Rebooting is taking longer than expected... Please ensure that the USB cable is connected.");
                ConfirmingRegistration = translator.GetTranslation("ProvisioningStep.ConfirmingRegistration", "Confirming registration...");
                // For reconnect
                WaitingForReconnect = translator.GetTranslation("ProvisioningStep.WaitingForReconnect", "Please reconnect USB cable.");
                // Shown when the device reconnects while cleanup is still running; it is one of
                // the two texts allowed to replace the reconnect prompt.
                WaitForCleanup = translator.GetTranslation("ProvisioningStep.WaitForCleanup", "Wait for cleanup process to complete.");
            }
        }

        /// <summary>
        /// Translated failure explanations, each pairing a failure cause with the action the user
        /// should take before retrying.
        /// </summary>
        private class FailureReasonsFixes
        {
            public readonly string Disconnected;
            public readonly string NoInternet;
            public readonly string EnrollmentFailure;
            public readonly string RegistrationTimeout;
            public readonly string JasperFailure;
            public readonly string UnknownFailure;

            public FailureReasonsFixes(ITextTranslator translator)
            {
                Disconnected = translator.GetTranslation("ProvisioningFailure.Disconnected", "The USB cable was disconnected. Please try again.");
                NoInternet = translator.GetTranslation("ProvisioningFailure.NoInternet", "Please connect your PC to the internet and try again.");
                EnrollmentFailure = translator.GetTranslation("ProvisioningFailure.EnrollmentFailure", "Device enrollment failed. Check your PC's internet connection and try again.");
                RegistrationTimeout = translator.GetTranslation("ProvisioningFailure.RegistrationTimeout", "Device registration timed out. Move the machine to another location for better signal and try again.");
                JasperFailure = translator.GetTranslation("ProvisioningFailure.JasperFailure", "Device configuration failed. Check your PC's internet connection and try again.");
                UnknownFailure = translator.GetTranslation("ProvisioningFailure.UnknownFailure", "Unknown failure occurred. Check your PC's internet connection, ensure that the USB cable is connected, and try again.");
            }
        }
    }
}

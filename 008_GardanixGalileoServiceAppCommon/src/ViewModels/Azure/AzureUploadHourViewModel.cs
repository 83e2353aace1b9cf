/*
 * Drives a screen that asks the connected machine, through UploadingHourSelectedEndpoint, for
 * upload-hour data and shows the outcome. The screen has four content panels: default, waiting,
 * complete and incomplete, plus a popup. StartUploadingHour shows the waiting panel, pauses,
 * starts the request with a callback, and races that callback against a four-minute timeout. Popup
 * close and valid events come back through the shared event aggregator. A valid event may start
 * the request one more time before success is shown. When the screen is displayed and the machine
 * is connected, a sidebar is built on a background task.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Caliburn.Micro;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.WPF;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.ServiceApp.Common.Providers;
using Gardanix.Galileo.ServiceApp.Common.Events;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Gardanix.Galileo.ServiceApp.Common.ViewModels.Home;
using Newtonsoft.Json.Linq;
using Gardanix.Galileo.Library.Logging;


namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Azure
{
    /// <summary>
    /// Both popup event types reach this class only because the constructor subscribes it to the
    /// aggregator.
    /// </summary>
    public class AzureUploadHourViewModel : MainAreaContentViewModel, IHandle<UploadHourPopUpCloseEvent>, IHandle<UploadHourPopUpValidEvent>
    {
        private IApplicationResourcesManager _resources;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private ITextTranslator _translator;
        private IDialogService _dialogService;
        private MachineConfig _config;
        private string _machineserialNumber;
        private ITestLoggingRepository _testLoggingRepository;

        /// <summary>
        /// Performs the machine request, and its status callback decides which panel or popup
        /// follows.
        /// </summary>
        private UploadingHourSelectedEndpoint uploadHour;
        private UploadHourPopUpViewModel _UploadHourPopUpView;
        private bool _UploadHourPopUpViewIsVisible;
        private bool _UploadingHourInCompleteIsVisible;
        private bool _UploadingHourCompleteIsVisible;

        private bool _DefaultContentIsVisible;
        private bool _WaitContentIsVisible;

        private MainMenuSidebarViewModel _SidebarView;

        public AzureUploadHourViewModel(MachineConfig config,
            IApplicationResourcesManager resources,
            USBConnectionManager connectionManager,
            IEventAggregator eventAggregator,
            IApplicationOptionsProvider applicationOptions,
            ITextTranslator translator,
            IDialogService dialogService,
            string machineSerialNumber,
            string machineType,
            IWindowManager windowManager,
            ITestLoggingRepository testLoggingRepository)
        {

            _connectionManager = connectionManager;
            _resources = resources;
            _dialogService = dialogService;
            _eventAggregator = eventAggregator;
            _translator = translator;
            _config = config;
            // Starting false means the first valid event that needs an endpoint switch triggers a
            // second request instead of success.
            isUploadHourValid = false;
            // Without this subscription neither Handle method would ever be called.
            _eventAggregator.Subscribe(this);
            _machineserialNumber = machineSerialNumber;
            _testLoggingRepository = testLoggingRepository;

            // The popup gets the same aggregator, so the events it publishes arrive at this
            // class's Handle methods.
            UploadHourPopUpView = new UploadHourPopUpViewModel(this._eventAggregator);
            this.uploadHour = new UploadingHourSelectedEndpoint(config, this._connectionManager);
            ShowDefaultContentButton();
        }

        /// <summary>
        /// Runs synchronously only up to the first await, so callers get control back while the
        /// waiting panel is already showing.
        /// </summary>
        public async void StartUploadingHour()
        {
            ShowWaitingUploadingHour();
            // Fixed 15-second pause before the request starts.
            await Task.Delay(TimeSpan.FromSeconds(15));

            // The request callback cancels this source, which ends the timeout wait below.
            var cts = new CancellationTokenSource();
            this.uploadHour.StartUploadingHour((status =>
             {
                 if (status)
                 {
                     ShowUploadHourPopup(this.uploadHour.GetUploadHourPayloadString());
                 }
                 else
                 {
                     ShowFailureUploadingHour();
                 }
                 // Cancelling stops the timeout branch from overwriting the panel the callback
                 // just chose.
                 cts.Cancel();

             }));



            try
            {
                // 240 * 1000 ms is 240 s, or four minutes. If the callback has not cancelled by
                // then, the attempt is logged and shown as a failure.
                await Task.Delay(240 * 1000, cts.Token);
                DebugMessage.Log(DebugMessageType.Error, "Requesting UploadHour is expired.");
                ShowFailureUploadingHour();
            }
            catch (TaskCanceledException) { }
        }

        /// <summary>
        /// Each Show helper sets exactly one of the four panel flags true and the rest false.
        /// </summary>
        private void ShowDefaultContentButton()
        {
            UploadingHourCompleteIsVisible = false;
            UploadingHourInCompleteIsVisible = false;
            WaitContentIsVisible = false;
            DefaultContentIsVisible = true;
        }
        private void ShowWaitingUploadingHour()
        {
            UploadingHourCompleteIsVisible = false;
            UploadingHourInCompleteIsVisible = false;
            WaitContentIsVisible = true;
            DefaultContentIsVisible = false;
        }
        private void ShowSuccessUploadingHour()
        {
            UploadingHourCompleteIsVisible = true;
            UploadingHourInCompleteIsVisible = false;
            WaitContentIsVisible = false;
            DefaultContentIsVisible = false;
        }

        private void ShowFailureUploadingHour()
        {
            UploadingHourCompleteIsVisible = false;
            UploadingHourInCompleteIsVisible = true;
            WaitContentIsVisible = false;
            DefaultContentIsVisible = false;
        }

        /// <summary>
        /// On valid JSON, the parsed object is kept in JsonPayload and its indented text is shown.
        /// On a parse error, the exception text is shown instead, and JsonPayload keeps its earlier
        /// value.
        /// </summary>
        public void ShowUploadHourPopup(String payload)
        {
            try
            {
                JObject obj = Newtonsoft.Json.Linq.JObject.Parse(payload);
                JsonPayload = obj;
                UploadHourPopUpView.UploadHourResult = obj.ToString();
                UploadHourPopUpViewIsVisible = true;
            }
            catch (Exception e)
            {
                UploadHourPopUpView.UploadHourResult = e.ToString();
                UploadHourPopUpViewIsVisible = true;
            }
        }

        /// <summary>
        /// Holds the last successfully parsed JObject, typed as Object.
        /// </summary>
        public Object JsonPayload { get; set; }

        /// <summary>
        /// Closing the popup counts as a failure and resets the flag, so a later valid event may
        /// trigger the extra request again.
        /// </summary>
        public void Handle(UploadHourPopUpCloseEvent message)
        {
            UploadHourPopUpViewIsVisible = false;
            isUploadHourValid = false;
            ShowFailureUploadingHour();
        }
        /// <summary>
        /// Trace: with an endpoint switch required and the flag false, the flag is set and the
        /// request reruns. On the next valid event the flag is true, so success is shown. With no
        /// switch required, success is shown at once.
        /// </summary>
        public void Handle(UploadHourPopUpValidEvent message)
        {
            UploadHourPopUpViewIsVisible = false;
            if (isUploadHourValid || (!this.uploadHour.IsRequiredToSwitchEndpoint()))
            {
                ShowSuccessUploadingHour();
            } else
          {
                this.isUploadHourValid = true;
                StartUploadingHour();
                // StartUploadingHour has returned at its first await by this point, so this runs
                // while its 15-second pause is pending.
                ShowWaitingUploadingHour();
            }
        }
        /// <summary>
        /// True once the extra request for an endpoint switch has been started.
        /// </summary>
        private bool isUploadHourValid
        {
            get;set;
        }
        public UploadHourPopUpViewModel UploadHourPopUpView
        {
            get
            {
                return _UploadHourPopUpView;
            }
            set
            {
                if (_UploadHourPopUpView != value)
                {
                    _UploadHourPopUpView = value;
                    this.NotifyOfPropertyChange(() => UploadHourPopUpView);
                }
            }
        }
        public bool UploadHourPopUpViewIsVisible
        {
            get
            {
                return _UploadHourPopUpViewIsVisible;
            }
            set
            {
                if (_UploadHourPopUpViewIsVisible != value)
                {
                    _UploadHourPopUpViewIsVisible = value;
                    this.NotifyOfPropertyChange(() => UploadHourPopUpViewIsVisible);
                }
            }
        }
        /// <summary>
        /// Each of the four visibility setters raises change notifications for all four flags, so
        /// bindings refresh together when a Show helper changes several of them.
        /// </summary>
        public bool UploadingHourInCompleteIsVisible
        {
            get
            {
                return _UploadingHourInCompleteIsVisible;
            }
            set
            {
                if (_UploadingHourInCompleteIsVisible != value)
                {
                    _UploadingHourInCompleteIsVisible = value;
                    this.NotifyOfPropertyChange(() => WaitContentIsVisible);
                    this.NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourCompleteIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourInCompleteIsVisible);
                }
            }
        }
        public bool UploadingHourCompleteIsVisible
        {
            get
            {
                return _UploadingHourCompleteIsVisible;
            }
            set
            {
                if (_UploadingHourCompleteIsVisible != value)
                {
                    _UploadingHourCompleteIsVisible = value;
                    this.NotifyOfPropertyChange(() => WaitContentIsVisible);
                    this.NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourCompleteIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourInCompleteIsVisible);
                }
            }
        }
        public bool DefaultContentIsVisible
        {
            get
            {
                return _DefaultContentIsVisible;
            }
            set
            {
                if (_DefaultContentIsVisible != value)
                {
                    _DefaultContentIsVisible = value;
                    this.NotifyOfPropertyChange(() => WaitContentIsVisible);
                    this.NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourCompleteIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourInCompleteIsVisible);
                }
            }
        }
        public bool WaitContentIsVisible
        {
            get
            {
                return _WaitContentIsVisible;
            }
            set
            {
                if (_WaitContentIsVisible != value)
                {
                    _WaitContentIsVisible = value;
                    this.NotifyOfPropertyChange(() => WaitContentIsVisible);
                    this.NotifyOfPropertyChange(() => DefaultContentIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourCompleteIsVisible);
                    this.NotifyOfPropertyChange(() => UploadingHourInCompleteIsVisible);
                }
            }
        }

        /// <summary>
        /// The sidebar is rebuilt every time the screen is displayed.
        /// </summary>
        public override void OnDisplay()
        {
            SetSidebarView();
            base.OnDisplay();
        }

        /// <summary>
        /// Stops the sidebar's polling when the screen is hidden.
        /// </summary>
        public override void OnHide()
        {
            _SidebarView?.CancelPolling();
            base.OnHide();
        }

        /// <summary>
        /// When disconnected, polling on the current sidebar is cancelled but the sidebar stays
        /// assigned. When connected without a MachineConfig, nothing changes.
        /// </summary>
        public void SetSidebarView()
        {
            if (!_connectionManager.IsConnected)
            {
                _SidebarView?.CancelPolling();
                return;
            }

            if (_connectionManager.MachineConfig != null)
            {
                // The translator and sidebar are built on a thread-pool task, and the private
                // overload below also runs on that task's thread.
                var task = new Task(() =>
                {
                    MachineConfigTranslator translatorWithRawData = new MachineConfigTranslator(_connectionManager.MachineConfig, _resources, true);
                    MainMenuSidebarViewModel machineView = new MainMenuSidebarViewModel(this._connectionManager, _connectionManager.MachineConfig, _eventAggregator, translatorWithRawData);

                    this.SetSidebarView(machineView);
                });
                task.Start();
            }
        }
        public override object SidebarView
        {
            get
            {
                return _SidebarView;
            }
        }

        /// <summary>
        /// Cancels polling on the replaced sidebar before notifying bindings of the new one.
        /// Passing the current instance does nothing.
        /// </summary>
        private void SetSidebarView(MainMenuSidebarViewModel value)
        {
            if (_SidebarView != value)
            {
                if (_SidebarView != null)
                {
                    _SidebarView.CancelPolling();
                }

                _SidebarView = value;
                this.NotifyOfPropertyChange(() => SidebarView);
            }
        }
        /// <summary>
        /// This screen has no header.
        /// </summary>
        public override object HeaderView
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Navigation home is always allowed from this screen.
        /// </summary>
        public override bool CanNavigateHome
        {
            get { return true; }
        }
    }
}

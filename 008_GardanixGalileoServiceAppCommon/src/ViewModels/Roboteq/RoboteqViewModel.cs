/*
 * Lets a service user program, validate and calibrate Roboteq configurations over the USB
 * connection. OnDisplay loads the configurations the user may access and picks the one to
 * preselect. The three operations follow the same pattern. Each sets its wait flag and clears
 * earlier result flags. It then builds a RoboteqProgrammer, stops error polling and starts the
 * asynchronous step. The step's callback restarts polling, copies the programmer state into
 * status_mode and runs a local complete action, which shows the complete panel when that state is
 * 1. The visibility setters also notify the derived Default and Selection panel properties, so the
 * view switches between idle, waiting and result panels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Caliburn.Micro;

using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.MachineInteraction.Programming;
using Gardanix.Galileo.ServiceApp.Common.Providers;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Roboteq
{
	class RoboteqViewModel : MainAreaContentViewModel
	{
		USBConnectionManager _connectionManager;
		private IApplicationResourcesManager _resources;
		private IDialogService _dialogService;
		private IEventAggregator _eventAggregator;
		private ITextTranslator _translator;
		private IApplicationOptionsProvider _options;
		public RoboteqViewModel(USBConnectionManager connectionManager, IApplicationResourcesManager resources, IDialogService dialogService
			, IEventAggregator eventAggregator, ITextTranslator translator,
			IApplicationOptionsProvider options)
		{
			_connectionManager = connectionManager;
			_resources = resources;
			this._dialogService = dialogService;
			this._eventAggregator = eventAggregator;
			this._translator = translator;
			this._options = options;

			_WritingCompleteIsVisible = false;
			_WritingInCompleteIsVisible = false;
			this.CalibrationHighlighted = false;

		}


		public override bool ReturnToMainMenuOnDisconnect
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// When not connected this does nothing, and the previous list stays in place. The
		/// selection is the accessible config whose ProfileID matches the connection's current
		/// profile. If none matches, the machine default is used, and that may not be in the
		/// filtered list or may be null. Refresh then raises change for every property, so the
		/// derived panel visibilities are recomputed.
		/// </summary>
		public override void OnDisplay()
		{
			if (_connectionManager.IsConnected)
			{
				RoboteqConfigs = new BindableCollection<RoboteqConfig>(_connectionManager.MachineConfig.RoboteqConfigs.Where(c => _options.RoboteqProfileAccess.CanAccessRoboteqConfig(c)));
				RoboteqConfig config = RoboteqConfigs.FirstOrDefault(c => c.ProfileID == _connectionManager.RoboteqProfileID);
				if (config == null)
				{
					config = _connectionManager.MachineConfig.DefaultRoboteqConfig;
				}

				SelectedRoboteqConfig = config;

				Refresh();
			}
		}

		/// <summary>
		/// Access is checked again here because OnDisplay may have selected the machine default,
		/// which bypasses the access filter.
		/// </summary>
		public bool CanRoboteqProgramSelected
		{
			get { return SelectedRoboteqConfig != null && _options.RoboteqProfileAccess.CanAccessRoboteqConfig(SelectedRoboteqConfig); }
		}

		public void ProgramRoboteqSelected()
		{
			ProgramRoboteq(SelectedRoboteqConfig);
		}

		/// <summary>
		/// Uses the same conditions as DefaultRoboteqContentIsVisible: no operation is waiting, a
		/// default config exists, and at most one accessible config is listed.
		/// </summary>
		public bool CanRoboteqProgramDefault
		{
			get { return !WaitRoboteqContentIsVisible && !this.WaitValidatingRoboteqContentIsVisible && !this.WaitCalibrationRoboteqContentIsVisible && _connectionManager.MachineConfig.DefaultRoboteqConfig != null && this.RoboteqConfigs != null && this.RoboteqConfigs.Count <= 1; }
		}

		public void ProgramRoboteqDefault()
		{
			ProgramRoboteq(_connectionManager.MachineConfig.DefaultRoboteqConfig);
		}

		/// <summary>
		/// The Default and Selected entry points differ only in which config they pass to the
		/// shared private method.
		/// </summary>
		public void ValidateRoboteqDefault()
		{
			ValidateRoboteq(_connectionManager.MachineConfig.DefaultRoboteqConfig);
		}

		public void CalibrateRoboteqDefault()
		{
			CalibrateRoboteq(_connectionManager.MachineConfig.DefaultRoboteqConfig);
		}

		public void ValidateRoboteqSelected()
		{
			ValidateRoboteq(SelectedRoboteqConfig);
		}

		public void CalibrateRoboteqSelected()
		{
			CalibrateRoboteq(SelectedRoboteqConfig);
		}
		/// <summary>
		/// Does nothing while disconnected or when the connection's RoboteqProfileID equals 0xDEAD.
		/// </summary>
		private void ProgramRoboteq(RoboteqConfig RoboteqConfig)
		{

			if (_connectionManager.IsConnected && _connectionManager.RoboteqProfileID != 0xDEAD)
			{
				{
					// The wait flag is set first. Both panel getters require every wait flag to be
					// false, so the selection and default panels hide while the write runs.
					WaitRoboteqContentIsVisible = true;

					WritingCompleteIsVisible = false;
					ValidatingRoboteqCompleteIsVisible = false;
					ValidatingRoboteqInCompleteIsVisible = false;
					CalibratingRoboteqCompleteIsVisible = false;
					CalibratingRoboteqInCompleteIsVisible = false;
					CalibrationHighlighted = false;


					// Any status_mode other than 1, including the initial 0, shows the incomplete
					// panel. status_mode must be assigned before this action is called.
					Action complete = () =>
					{
						WaitRoboteqContentIsVisible = false;
						if (status_mode == 1)
						{
							WritingCompleteIsVisible = true;
							WritingInCompleteIsVisible = false;
						}
						else
						{
							WritingInCompleteIsVisible = true;
							
							WritingCompleteIsVisible = false;
						}
					};

					// Without a machine config, complete runs at once using whatever status_mode
					// holds from an earlier operation.
					if (_connectionManager.MachineConfig != null)
					{
						List<MachineBarcodeParameter> conditionals = new List<MachineBarcodeParameter>() { RoboteqProgrammer.FakeDriveTypeParameter };
						RoboteqProgrammer programmer = new RoboteqProgrammer(_connectionManager.MachineConfig, _connectionManager, conditionals);

						ModuleRebooter rebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);

						// If ShouldWriteRoboteqConfig returns false, a translated application
						// fault is raised with an English fallback text. The state is still read
						// and complete still runs, so the wait panel is cleared.
						if (programmer.ShouldWriteRoboteqConfig(RoboteqConfig))
						{
							// Error polling stays stopped until the callback runs. If the callback
							// never runs, polling stays off and the wait flag stays set.
							_connectionManager.StopErrorPolling();
							programmer.WriteRoboteqConfig(RoboteqConfig, (status) =>
							   {
								   _connectionManager.StartErrorPolling();
								   status_mode = programmer.get_current_state();

								   // The border is highlighted after every write, whatever the
								   // resulting state.
								   CalibrationHighlighted = true;
							   
								   complete();

								   // The key-cycle request comes after the UI has been updated, so
								   // the result panel is already showing.
								   rebooter.RequestUserKeyCycle();
							   });
							
						}
						else
						{
							_eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportRoboteqProgramming", "This machine does not support Roboteq programming."));
							status_mode = programmer.get_current_state();

							complete();
						}
					}
					else
					{
						complete();
					}



				}
			}
		}

		/// <summary>
		/// Unlike programming and calibration, this path checks only IsConnected and makes no
		/// key-cycle request.
		/// </summary>
		private void ValidateRoboteq(RoboteqConfig RoboteqConfig)
		{
			 if (_connectionManager.IsConnected)
			 {

				{
					// All writing flags are cleared here, including WritingInCompleteIsVisible.
					WaitValidatingRoboteqContentIsVisible = true;

					WaitRoboteqContentIsVisible = false;
					ValidatingRoboteqCompleteIsVisible = false;
					ValidatingRoboteqInCompleteIsVisible = false;
					CalibratingRoboteqCompleteIsVisible = false;
					CalibratingRoboteqInCompleteIsVisible = false;

					WritingCompleteIsVisible = false;
					WritingInCompleteIsVisible = false;

					Action complete = () =>
					{
						if (status_mode == 1)
						{
							ValidatingRoboteqCompleteIsVisible = true;
							ValidatingRoboteqInCompleteIsVisible = false;
						}
						else
						{
							ValidatingRoboteqInCompleteIsVisible = true;
							
							ValidatingRoboteqCompleteIsVisible = false;
						}

						WaitValidatingRoboteqContentIsVisible = false;
					};

					if (_connectionManager.MachineConfig != null)
					{
						List<MachineBarcodeParameter> conditionals = new List<MachineBarcodeParameter>() { RoboteqProgrammer.FakeDriveTypeParameter };
						RoboteqProgrammer programmer = new RoboteqProgrammer(_connectionManager.MachineConfig, _connectionManager, conditionals);

						if (programmer.ShouldWriteRoboteqConfig(RoboteqConfig))
						{
							_connectionManager.StopErrorPolling();
							programmer.VerifyRoboteqConfig(RoboteqConfig, status =>
							{
								// Validation sets the border highlight from the programmer's
								// calibration-required result instead of clearing it.
								CalibrationHighlighted = programmer.get_calibration_required();
								
								_connectionManager.StartErrorPolling();
								status_mode = programmer.get_current_state();
								complete();
							});
						}
						else
						{
							_eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportRoboteqProgramming", "This machine does not support Roboteq programming."));
							status_mode = programmer.get_current_state();
							complete();
						}
					}
					else
					{
						complete();
					}


				}

			} 
		}

		/// <summary>
		/// This method has the same 0xDEAD guard and polling handling as ProgramRoboteq.
		/// </summary>
		private void CalibrateRoboteq(RoboteqConfig RoboteqConfig)
		{
			if (_connectionManager.IsConnected && _connectionManager.RoboteqProfileID != 0xDEAD)
			{
				{
					WaitCalibrationRoboteqContentIsVisible = true;

					WaitRoboteqContentIsVisible = false;
					WritingCompleteIsVisible = false;
					ValidatingRoboteqCompleteIsVisible = false;
					ValidatingRoboteqInCompleteIsVisible = false;
					CalibratingRoboteqCompleteIsVisible = false;
					CalibratingRoboteqInCompleteIsVisible = false;
					CalibrationHighlighted = false;


					Action complete = () =>
					{
						// This action clears both WaitRoboteqContentIsVisible and
						// WaitCalibrationRoboteqContentIsVisible.
						WaitRoboteqContentIsVisible = false;
						if (status_mode == 1)
						{
							CalibratingRoboteqCompleteIsVisible = true;
							CalibratingRoboteqInCompleteIsVisible = false;
						}
						else
						{

							CalibratingRoboteqInCompleteIsVisible = true;

							CalibratingRoboteqCompleteIsVisible = false;
						}

						WaitCalibrationRoboteqContentIsVisible = false;
					};

					if (_connectionManager.MachineConfig != null)
					{
						List<MachineBarcodeParameter> conditionals = new List<MachineBarcodeParameter>() { RoboteqProgrammer.FakeDriveTypeParameter };
						RoboteqProgrammer programmer = new RoboteqProgrammer(_connectionManager.MachineConfig, _connectionManager, conditionals);

						ModuleRebooter rebooter = new ModuleRebooter(_connectionManager.MachineConfig, _connectionManager, _eventAggregator, _dialogService, _translator);

						if (programmer.ShouldWriteRoboteqConfig(RoboteqConfig))
						{
							_connectionManager.StopErrorPolling();

							// The prompt appears after error polling has stopped and before
							// CalibrateRoboteqConfig is called.
							_dialogService.ShowPrompt("WARNING propel motor calibration will cause the machine to propel - machine drive wheels must be raised now. Press OK once the drive wheels have been raised.");


							programmer.CalibrateRoboteqConfig(RoboteqConfig, status =>
							{
								_connectionManager.StartErrorPolling();
								status_mode = programmer.get_current_state();
								complete();

								rebooter.RequestUserKeyCycle();
							});
						}
						else
						{
							_eventAggregator.RaiseApplicationFault(_translator.GetTranslation("Messages.ThisMachineDoesNotSupportRoboteqProgramming", "This machine does not support Roboteq programming."));
							status_mode = programmer.get_current_state();

							complete();
						}
					}
					else
					{
						complete();
					}



				}
			}
		}
		/// <summary>
		/// A new brush is created on every read. It is transparent (alpha 0) when not highlighted
		/// and opaque yellow (FF, FF, 00) when highlighted. It is refreshed only through the
		/// CalibrationHighlighted setter.
		/// </summary>
		public System.Windows.Media.Brush BorderHighlight
		{
			get
			{
				if (_calibrationHighlighted == false)
				{
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(00, 0x00, 0x00, 0x00));
				}
				else
				{
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0xFF, 0));
				}
			}
		}

		/// <summary>
		/// status_mode holds the last value returned by programmer.get_current_state. Each complete
		/// action treats 1 as success, and the field starts at 0.
		/// </summary>
		private int status_mode;
		private bool _calibrationHighlighted;
		/// <summary>
		/// The setter notifies BorderHighlight on every assignment, even when the value is
		/// unchanged. It does not raise a change for CalibrationHighlighted itself.
		/// </summary>
		public bool CalibrationHighlighted
		{
			set
			{
				_calibrationHighlighted = value;
				NotifyOfPropertyChange(() => BorderHighlight);
			}
			get { return _calibrationHighlighted; }
		}
		private bool _WaitRoboteqContentIsVisible;
		private bool _ValidatingRoboteqCompleteIsVisible;
		private bool _ValidatingRoboteqInCompleteIsVisible;
		private bool _CalibratingRoboteqCompleteIsVisible;
		private bool _CalibratingRoboteqInCompleteIsVisible;
		private bool _WritingCompleteIsVisible;
		private bool _WritingInCompleteIsVisible;

		private bool _WaitValidatingRoboteqContentIsVisible;
		private bool _WaitCalibrationRoboteqContentIsVisible;

		/// <summary>
		/// Shown when idle, at least one config is listed, and the default panel is not shown. With
		/// one config and a default, Default is true and Selection is false. With three configs,
		/// Count &lt;= 1 fails, Default is false and Selection is true.
		/// </summary>
		public bool SelectionRoboteqContentIsVisible
		{
			get { return !WaitRoboteqContentIsVisible && !WaitValidatingRoboteqContentIsVisible && !WaitCalibrationRoboteqContentIsVisible && !DefaultRoboteqContentIsVisible && RoboteqConfigs != null && RoboteqConfigs.Count > 0; }
		}
		/// <summary>
		/// Shown only when idle, a default config exists and at most one accessible config is
		/// listed. An empty list still counts, so a default alone can show this panel.
		/// </summary>
		public bool DefaultRoboteqContentIsVisible
		{
			get { return !WaitRoboteqContentIsVisible && !WaitValidatingRoboteqContentIsVisible && !WaitCalibrationRoboteqContentIsVisible && _connectionManager.MachineConfig.DefaultRoboteqConfig != null && RoboteqConfigs != null && this.RoboteqConfigs.Count <= 1; }
		}
		/// <summary>
		/// Each flag setter raises change only when the value actually changes. It always also
		/// notifies both derived panel properties, because their getters read the wait flags.
		/// </summary>
		public bool WaitRoboteqContentIsVisible
		{
			get { return _WaitRoboteqContentIsVisible; }
			set
			{
				if (_WaitRoboteqContentIsVisible != value)
				{
					_WaitRoboteqContentIsVisible = value;
					NotifyOfPropertyChange(() => WaitRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}
		public bool ValidatingRoboteqCompleteIsVisible
		{
			get { return _ValidatingRoboteqCompleteIsVisible; }
			set
			{
				if (_ValidatingRoboteqCompleteIsVisible != value)
				{
					_ValidatingRoboteqCompleteIsVisible = value;
					NotifyOfPropertyChange(() => ValidatingRoboteqCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}
		public bool ValidatingRoboteqInCompleteIsVisible
		{
			get { return _ValidatingRoboteqInCompleteIsVisible; }
			set
			{
				if (_ValidatingRoboteqInCompleteIsVisible != value)
				{
					_ValidatingRoboteqInCompleteIsVisible = value;
					NotifyOfPropertyChange(() => WaitCalibrationRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => ValidatingRoboteqInCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}
		public bool CalibratingRoboteqCompleteIsVisible
		{
			get { return _CalibratingRoboteqCompleteIsVisible; }
			set
			{
				if (_CalibratingRoboteqCompleteIsVisible != value)
				{
					_CalibratingRoboteqCompleteIsVisible = value;
					NotifyOfPropertyChange(() => WaitCalibrationRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => CalibratingRoboteqCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}
		public bool CalibratingRoboteqInCompleteIsVisible
		{
			get { return _CalibratingRoboteqInCompleteIsVisible; }
			set
			{
				if (_CalibratingRoboteqInCompleteIsVisible != value)
				{
					_CalibratingRoboteqInCompleteIsVisible = value;
					NotifyOfPropertyChange(() => WaitCalibrationRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => CalibratingRoboteqInCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}
		/// <summary>
		/// The writing complete and incomplete setters notify each other, because the complete
		/// actions always set them as an opposite pair.
		/// </summary>
		public bool WritingCompleteIsVisible
		{
			get { return _WritingCompleteIsVisible; }
			set
			{
				if (_WritingCompleteIsVisible != value)
				{
					_WritingCompleteIsVisible = value;
					NotifyOfPropertyChange(() => WritingCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WritingInCompleteIsVisible);
				}
			}
		}
		public bool WritingInCompleteIsVisible
		{
			get { return _WritingInCompleteIsVisible; }
			set
			{
				if (_WritingInCompleteIsVisible != value)
				{
					_WritingInCompleteIsVisible = value;
					NotifyOfPropertyChange(() => WritingInCompleteIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WritingCompleteIsVisible);
				}
			}
		}

		/// <summary>
		/// The wait-flag setters notify all three wait flags together with the derived panels.
		/// </summary>
		public bool WaitValidatingRoboteqContentIsVisible
		{
			get { return _WaitValidatingRoboteqContentIsVisible; }
			set
			{
				if (_WaitValidatingRoboteqContentIsVisible != value)
				{
					_WaitValidatingRoboteqContentIsVisible = value;
					NotifyOfPropertyChange(() => WaitCalibrationRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WaitValidatingRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WaitRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}

		public bool WaitCalibrationRoboteqContentIsVisible
		{
			get { return _WaitCalibrationRoboteqContentIsVisible; }
			set
			{
				if (_WaitCalibrationRoboteqContentIsVisible != value)
				{
					_WaitCalibrationRoboteqContentIsVisible = value;
					NotifyOfPropertyChange(() => WaitCalibrationRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WaitValidatingRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => WaitRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => DefaultRoboteqContentIsVisible);
					NotifyOfPropertyChange(() => SelectionRoboteqContentIsVisible);
				}
			}
		}

		private BindableCollection<RoboteqConfig> _RoboteqConfigs;

		private RoboteqConfig _SelectedRoboteqConfig;
		

		/// <summary>
		/// The setter notifies only RoboteqConfigs. The derived panel properties that read Count
		/// are recomputed by the Refresh call in OnDisplay.
		/// </summary>
		public BindableCollection<RoboteqConfig> RoboteqConfigs
		{
			get { return _RoboteqConfigs; }
			set
			{
				if (_RoboteqConfigs != value)
				{
					_RoboteqConfigs = value;
					NotifyOfPropertyChange(() => RoboteqConfigs);
				}
			}
		}

		/// <summary>
		/// CanRoboteqProgramSelected is notified because its result depends on the selection.
		/// </summary>
		public RoboteqConfig SelectedRoboteqConfig
		{
			get { return _SelectedRoboteqConfig; }
			set
			{
				if (_SelectedRoboteqConfig != value)
				{
					_SelectedRoboteqConfig = value;
					NotifyOfPropertyChange(() => CanRoboteqProgramSelected);
					NotifyOfPropertyChange(() => SelectedRoboteqConfig);
				}
			}
		}

		/// <summary>
		/// SidebarView and HeaderView both return null, so this screen provides no sidebar or
		/// header view.
		/// </summary>
		public override object SidebarView
		{
			get { return null; }
		}

		public override object HeaderView
		{
			get { return null; }
		}

		public override bool CanNavigateHome
		{
			get { return true; }
		}
	}
}

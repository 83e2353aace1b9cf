/*
 * Drives a text terminal over the USB connection. Text from the device arrives as events and is
 * appended to an on-screen transcript. Pressing Return in the command box sends the current
 * command to the device one character at a time through the connection's terminal API. The
 * constructor creates a saved-command sidebar and passes itself in, so sidebar entries run through
 * the same send path. Connect and disconnect events keep IsConnected current.
 */
using System;
using Gardanix.Galileo.Library.Application.Events;
using Caliburn.Micro;
using System.Windows.Input;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.MachineInteraction;
using System.Windows;
using Gardanix.Galileo.API.Events.Terminal;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Device
{
	public class TerminalViewModel : MainAreaContentViewModel, IHandle<TerminalDataReceivedEvent>, IHandle<DeviceDisconnectedEvent>, IHandle<DeviceConnectedEvent>
	{
		private USBConnectionManager _connectionManager;
		private IEventAggregator _eventAggregator;
		private ISavedCommandService _savedCommandService;
		private IDialogService _dialogService;

		public TerminalViewModel(
			USBConnectionManager connectionManager,
			IEventAggregator eventAggregator,
			IDialogService dialogService,
			ISavedCommandService savedCommandService)
			: base()
		{
			_connectionManager = connectionManager;
			_eventAggregator = eventAggregator;
			_savedCommandService = savedCommandService;
			_dialogService = dialogService;

			// Subscribing routes received terminal data and connection events to the Handle
			// methods.
			eventAggregator.Subscribe(this);
			// Starts as an empty string rather than null because TerminalKeyPress reads its
			// Length.
			this.TerminalCommand = "";

			this.SetSidebarView(new TerminalSidebarViewModel(_dialogService, _savedCommandService, _connectionManager, _eventAggregator, this));
		}

		public string TerminalText
		{
			get
			{
				return _TerminalText;
			}
			set
			{
				if (_TerminalText != value)
				{
					_TerminalText = value;
					this.NotifyOfPropertyChange(() => TerminalText);
				}
			}
		}

		public string TerminalCommand
		{
			get
			{
				return _TerminalCommand;
			}
			set
			{
				if (_TerminalCommand != value)
				{
					_TerminalCommand = value;
					this.NotifyOfPropertyChange(() => TerminalCommand);
				}
			}
		}

		public bool IsConnected
		{
			get
			{
				return _IsConnected;
			}
			set
			{
				if (_IsConnected != value)
				{
					_IsConnected = value;
					this.NotifyOfPropertyChange(() => IsConnected);
				}
			}
		}

		public override object SidebarView
		{
			get
			{
				return _SidebarView;
			}
		}

		private void SetSidebarView(TerminalSidebarViewModel value)
		{
			if (_SidebarView != value)
			{
				_SidebarView = value;
				this.NotifyOfPropertyChange(() => SidebarView);
			}
		}

		public void Handle(TerminalDataReceivedEvent message)
		{
			// A chunk ending in the ANSI clear-screen sequence wipes the transcript, and any other
			// text in that chunk is dropped with it.
			if (message.Data.EndsWith("[2J\r\n"))
			{
				ClearScreen();
			}
			else
			{
				this.TerminalText += message.Data;
			}

			// Trim strips every '>' at both ends of the whole transcript after each chunk, so a
			// trailing prompt character is not shown.
			this.TerminalText = this.TerminalText.Trim('>');
		}

		public void TerminalKeyPress(ActionExecutionContext executionContext)
		{
			if (executionContext.EventArgs is KeyEventArgs)
			{
				KeyEventArgs eventArgs = executionContext.EventArgs as KeyEventArgs;

				if (eventArgs.Key == Key.Return)
				{
					// Each command ends with a carriage return before it is sent.
					string commandText = this.GetCommandText() + '\r';

					// "clear", in any letter case, is handled locally and never reaches the
					// device.
					if (commandText.ToLower() == "clear\r")
					{
						this.ClearScreen();
						this.TerminalCommand = "";
						eventArgs.Handled = true;
					}
					else
					{
						SendTerminalCommand(commandText);
						this.TerminalCommand = "";
						eventArgs.Handled = true;
					}
				}

				// When the command box is empty, these keys are marked handled so the text box
				// ignores them.
				if (eventArgs.Key == Key.Delete || eventArgs.Key == Key.Back || eventArgs.Key == Key.Left)
				{
					if (this.TerminalCommand.Length == 0)
					{
						eventArgs.Handled = true;
					}
				}
			}
		}
          
		protected void SendTerminalCommand(string commandText)
		{

		   // One SendChar call per character: a five-character command plus its carriage return
		   // makes six calls.
		   foreach(char c in commandText)
		   {
		       _connectionManager.TerminalAPI.SendChar(c);
		   }
		 }

		private string GetCommandText()
		{
			if (string.IsNullOrWhiteSpace(this.TerminalCommand))
			{
				return "";
			}
			else
			{
				// Only the text after the last '>' counts. For "ok> >run 5" the substring from
				// index 4 is ">run 5", which trims to "run 5". With no '>', the whole box is used.
				int currentCommandStart = this.TerminalCommand.LastIndexOf(">");

				if (currentCommandStart < 0)
				{
					currentCommandStart = 0;
				}

				return this.TerminalCommand.Substring(currentCommandStart, this.TerminalCommand.Length - currentCommandStart).Trim('>').Trim();
			}
		}

		public void RunCommand(string command)
		{
			// Sidebar commands skip the "clear" check, so a saved "clear" is sent to the device.
			this.SendTerminalCommand(command + "\r");
		}

		public void ClearScreen()
		{
			this.TerminalText = "";
		}

		public void Handle(DeviceConnectedEvent message)
		{
			this.IsConnected = true;
		}

		public void Handle(DeviceDisconnectedEvent message)
		{
			this.IsConnected = false;
		}

		public override object HeaderView
		{
			get
			{
				return null;
			}
		}

		public override bool CanNavigateHome
		{
			get
			{
				return true;
			}
		}

		string _TerminalText;
		string _TerminalCommand;
		bool _IsConnected;
		TerminalSidebarViewModel _SidebarView;

	}
}

/*
 * Keeps a list of saved terminal commands for each machine, shown beside the terminal. The user
 * adds, deletes and runs entries, and each add or delete writes the list back through the
 * saved-command service, keyed by the connected machine's configuration name. Connection events
 * drive the list: a connect clears it and reloads it from storage, and a disconnect only clears
 * it. Running an entry hands it to the terminal view model given at construction, so saved
 * commands use the same send path as typed ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Caliburn.Micro;
using System.Windows;
using Gardanix.Galileo.Library.Application;
using static Gardanix.Galileo.Library.Utilities;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.MachineInteraction;

namespace Gardanix.Galileo.ServiceApp.Common.ViewModels.Device
{
    public class TerminalSidebarViewModel : PropertyChangedBase, IHandle<DeviceDisconnectedEvent>, IHandle<DeviceConnectedEvent>
    {
        IDialogService _dialogService;
        TerminalViewModel _terminalViewModel;
        ISavedCommandService _savedCommandService;
        USBConnectionManager _connectionManager;
        IEventAggregator _eventAggregator;

        public TerminalSidebarViewModel(IDialogService dialogService, ISavedCommandService savedCommandService, USBConnectionManager connectionManager, IEventAggregator eventAggregator, TerminalViewModel terminalViewModel)
        {
            _dialogService = dialogService;
            _terminalViewModel = terminalViewModel;
            _savedCommandService = savedCommandService;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;

            // Subscribing routes connect and disconnect events to the Handle methods below;
            // without it the list would never load.
            _eventAggregator.Subscribe(this);

            this.SavedCommands = new BindableCollection<string>();
        }

        public void AddSavedCommand()
        {
            string newCommand = _dialogService.ReadUserInput<string>("Enter a command");

            // Null or blank input adds nothing, and duplicates are rejected by exact,
            // case-sensitive comparison, so "Reset" and "reset" can both be saved.
            if (!string.IsNullOrWhiteSpace(newCommand) && !this.SavedCommands.Any(s => s == newCommand))
            {
                this.SavedCommands.Add(newCommand);
                this.FlushSavedCommandsToDisk();
            }
        }

        public void DeleteSavedCommand()
        {
            if (this.SelectedCommand != null)
            {
                this.SavedCommands.Remove(this.SelectedCommand);
                // Clearing the selection also re-raises DeleteSavedCommandIsVisible through the
                // SelectedCommand setter, so the delete control collapses.
                this.SelectedCommand = null;
                this.FlushSavedCommandsToDisk();
            }
        }

        public void ExecuteSavedCommand()
        {
            if (this.SelectedCommand != null)
            {
                // Entries are stored without a line ending because RunCommand appends the carriage
                // return.
                _terminalViewModel.RunCommand(this.SelectedCommand);
            }
        }

        /// <summary>
        /// Being async void, callers such as AddSavedCommand do not wait for the write, and it runs
        /// on a pool thread. Failures are logged, not thrown, so a failed write leaves the
        /// in-memory list unchanged.
        /// </summary>
        protected async void FlushSavedCommandsToDisk()
        {
            await Task.Run(() =>
            {
                try
                {
                    // The list is copied and the machine name read when the task runs, so the save
                    // is keyed to whichever machine is connected at that moment.
                    _savedCommandService.SaveCommands(_connectionManager.MachineConfig.Name, this.SavedCommands.ToList());
                }
                catch (Exception e)
                {
                    DebugMessage.Log(DebugMessageType.Error, "Failed to save commands to disk: " + e.Message);
                }
            });
        }

        protected async void LoadSavedCommandsFromDisk()
        {
            await Task.Run(() =>
            {
                try
                {
                    // Loaded entries are appended to the list that the connect handler has just
                    // cleared; a load failure is logged and leaves the list empty.
                    IList<string> commands = _savedCommandService.GetSavedCommands(_connectionManager.MachineConfig.Name);
                    this.SavedCommands.AddRange(commands);
                }
                catch (Exception e)
                {
                    DebugMessage.Log(DebugMessageType.Error, "Failed to load commands from disk: " + e.Message);
                }
            });
        }


        public void Handle(DeviceConnectedEvent message)
        {
            // Clearing before loading keeps one machine's commands from mixing with the previous
            // machine's.
            this.SavedCommands.Clear();
            this.LoadSavedCommandsFromDisk();
        }

        public void Handle(DeviceDisconnectedEvent message)
        {
            this.SavedCommands.Clear();
        }

        public BindableCollection<string> SavedCommands
        {
            get { return _SavedCommands; }
            set
            {
                if (_SavedCommands != value)
                {
                    _SavedCommands = value;
                    this.NotifyOfPropertyChange(() => SavedCommands);
                }
            }
        }

        public string SelectedCommand
        {
            get { return _SelectedCommand; }
            set
            {
                if (_SelectedCommand != value)
                {
                    _SelectedCommand = value;
                    this.NotifyOfPropertyChange(() => SelectedCommand);
                    this.NotifyOfPropertyChange(() => DeleteSavedCommandIsVisible);
                }
            }
        }

        public Visibility DeleteSavedCommandIsVisible
        {
            get
            {
                // Delete is offered only while an entry is selected.
                if (_SelectedCommand == null)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        BindableCollection<string> _SavedCommands;
        string _SelectedCommand;
    }
}

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Debugging;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.MachineInteraction.Programming
{
    /// <summary>
    /// Restarts the machine's modules through the "Reset" command of each module's device. When
    /// the master module restarts, the controller drops off USB and comes back; the connection
    /// manager reconnects it and the rebooter reports once that has happened.
    /// </summary>
    public class ModuleRebooter
    {
        private const string RESET_COMMAND_NAME = "Reset";

        private MachineConfig _config;
        private USBConnectionManager _connectionManager;
        private IEventAggregator _eventAggregator;
        private IDialogService _dialogService;
        private ITextTranslator _translator;

        public ModuleRebooter(MachineConfig config, USBConnectionManager connectionManager, IEventAggregator eventAggregator, IDialogService dialogService, ITextTranslator translator)
        {
            _config = config;
            _connectionManager = connectionManager;
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _translator = translator;
        }

        /// <summary>
        /// Resets the other modules in ResetOrder, each after its DelayBeforeReset and followed by
        /// its ResetDelay (milliseconds), then the master module. With waitForReconnect complete
        /// runs once the machine is back (or the master's reset timed out), else at once.
        /// </summary>
        public void ResetAllModules(Action complete, bool waitForReconnect)
        {
            Task.Run(() =>
            {
                foreach (var module in _config.Modules.Where(m => m.IDNumber != _config.MasterModuleID).OrderBy(m => m.ResetOrder))
                {
                    Thread.Sleep(module.DelayBeforeReset);
                    if (SendReset(module))
                    {
                        Thread.Sleep(module.ResetDelay);
                    }
                }

                if (waitForReconnect)
                {
                    ResetMasterModule(success => complete(), 0);
                }
                else
                {
                    SendReset(_config.Modules.FirstOrDefault(m => m.IDNumber == _config.MasterModuleID));
                    complete();
                }
            });
        }

        /// <summary>
        /// Resets the master module (moduleID 0) or the given module and waits up to
        /// MasterModuleResetTimeout seconds for the machine to reconnect; complete gets whether it
        /// did. A module without a reset command, or a machine that needs it, is restarted by the
        /// user with the key switch.
        /// </summary>
        public void ResetMasterModule(Action<bool> complete, byte moduleID)
        {
            byte id = moduleID == 0 ? _config.MasterModuleID : moduleID;
            int finished = 0;
            Action<bool> finish = success =>
            {
                if (Interlocked.Exchange(ref finished, 1) == 0)
                {
                    complete(success);
                }
            };

            _connectionManager.WaitForReconnection(() => finish(true));
            TimedAction.RunOnce(() =>
            {
                if (finished == 0)
                {
                    DebugMessage.Log(DebugMessageType.Error, string.Format("Module {0} did not reconnect within {1} seconds.", id, _config.MasterModuleResetTimeout));
                    _connectionManager.CancelWaitForReconnection();
                    finish(false);
                }
            }, _config.MasterModuleResetTimeout * 1000);

            if (_config.RequireUserKeyCycle || !SendReset(_config.Modules.FirstOrDefault(m => m.IDNumber == id)))
            {
                RequestUserKeyCycle();
            }
        }

        public void RequestUserKeyCycle()
        {
            _dialogService.ShowPrompt(_translator.GetTranslation("Messages.CycleKeySwitch", "Turn the key switch off, then on again to restart the machine."));
        }

        private bool SendReset(Module module)
        {
            Command reset = module == null ? null : _config.FindCommand(module.DeviceIDNumber, RESET_COMMAND_NAME);
            if (reset == null || !_connectionManager.IsConnected)
            {
                return false;
            }

            DebugMessage.Log(DebugMessageType.Info, string.Format("Resetting module {0}.", module.Name));
            // No acknowledgement is awaited: the module restarts instead of answering.
            _connectionManager.ControlAPI.ExecuteCommand(module.DeviceIDNumber, reset, false);
            return true;
        }
    }
}

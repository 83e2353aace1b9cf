/*
 * Assembles a machine the way the program joins one: a machine config XML under a temporary
 * Resources/T100 folder, a board object on the USB layer, and the program's resources manager,
 * package handler and connection manager over one EventAggregator. The USB layer's static attach
 * and detach events are bridged into aggregator events. The rig subscribes itself to the
 * aggregator, records every message, and lets tests block until a given event type arrives.
 * Dispose removes the static handlers before it disconnects and unplugs. The collection definition
 * makes rig tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Caliburn.Micro;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Application.Events;
using Gardanix.Galileo.Library.Firmware;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;
using Gardanix.Galileo.MachineInteraction;
using Gardanix.Galileo.USB;
using Gardanix.Galileo.WPF;
using Xunit;
using Board = ControllerBoard.ControllerBoard;

namespace Gardanix.Tests.MachineInteraction
{
    /// <summary>
    /// Tests that attach controller boards share the USB layer's device list, so they run one at a time.
    /// </summary>
    [CollectionDefinition("Machine", DisableParallelization = true)]
    public class MachineCollection { }

    /// <summary>
    /// A machine as the program joins it: a board on the USB layer whose attach and detach reach the
    /// connection manager through the event aggregator, and the program's resources manager over a
    /// Resources folder with a machine config file for its model.
    /// </summary>
    public class MachineRig : IDisposable, IHandle<object>
    {
        /// <summary>
        /// Every message published on Events. The lock on this list also serves as the monitor that
        /// Wait sleeps on.
        /// </summary>
        private readonly List<object> _seen = new List<object>();
        /// <summary>
        /// Kept in fields so Dispose can remove the same delegates it added to the static events.
        /// </summary>
        private readonly Action _attached, _detached;

        public MachineRig(ushort driveDevice)
        {
            Directory = Path.Combine(Path.GetTempPath(), "machine-" + Guid.NewGuid());
            // The folder is named after the board's Product "T100"; BatteryScreenTests finds this
            // file through FindAllMachineConfigs.
            ConfigPath = Path.Combine(Directory, "Resources", "T100", "MachineConfig.xml");
            new XmlFileSerializer().WriteXml(ConfigPath, MakeConfig());
            // ProductID 0x1234 is 4660, the value of the config's Product ID parameter.
            Board = new Board(new USBDeviceInfo { DevicePath = "board-" + Guid.NewGuid(), Product = "T100", ProductID = 0x1234, VendorID = USBManager.GARDANIX_VENDOR_ID })
            {
                // The serial matches the config's Serial Number parameter, and reset device 0x0100
                // with command 5 matches the config's Controller device and its Reset command.
                SerialNumber = "SN0001", ResetDeviceID = 0x0100, ResetCommandID = 5
            };
            Board.AddModule(1, 1, 2, 0x0100, driveDevice);
            // As the program's registry makes them: one temp folder for the manager and the package
            // handler, translations read-only (the LE edition).
            Resources = new ApplicationResourcesManager(Directory, Path.Combine(Directory, "temp"), Path.Combine(Directory, "user"), true);
            PackageHandler = new FirmwarePackageHandler(Resources.TempPath);
            // Subscribed before the manager exists, so nothing the manager publishes is missed.
            Events.Subscribe(this);
            Manager = new USBConnectionManager(Events, Resources, Translator, Dialogs, PackageHandler);
            // The USB events carry no payload; publishing on the current thread runs Handle
            // synchronously on whichever thread raised the USB event.
            _attached = () => Events.PublishOnCurrentThread(new DeviceAttachedEvent());
            _detached = () => Events.PublishOnCurrentThread(new DeviceDetachedEvent());
            // These events are static, so every live rig would react to every attach, which is why
            // the collection disables parallel runs.
            USBManager.DeviceAttached += _attached;
            USBManager.DeviceDetached += _detached;
        }

        public EventAggregator Events { get; } = new EventAggregator();
        public Dialogs Dialogs { get; } = new Dialogs();
        public ITextTranslator Translator { get; } = new Translator();
        public string Directory { get; }
        public string ConfigPath { get; }
        public ApplicationResourcesManager Resources { get; }
        public Board Board { get; }
        public FirmwarePackageHandler PackageHandler { get; }
        public USBConnectionManager Manager { get; }
        public MachineConfig Config => Manager.MachineConfig;

        /// <summary>
        /// Plugs the board in; the manager connects to it on the attach event.
        /// </summary>
        public MachineRig Connect()
        {
            Board.Attach();
            // Blocks for up to 10 s until the manager publishes DeviceConnectedEvent, and throws
            // TimeoutException if it does not.
            Wait<DeviceConnectedEvent>();
            return this;
        }

        public void Handle(object message)
        {
            lock (_seen)
            {
                _seen.Add(message);
                // Wakes every waiting Wait call so each one checks the list again.
                Monitor.PulseAll(_seen);
            }
        }

        public List<T> Seen<T>()
        {
            lock (_seen)
            {
                // Returns a copy, so callers can enumerate it outside the lock.
                return _seen.OfType<T>().ToList();
            }
        }

        /// <summary>
        /// Returns the first message of type T seen since the rig was made, even one published
        /// before the call. Messages are never removed, so waiting twice for the same type returns
        /// the same message at once.
        /// </summary>
        public T Wait<T>(int milliseconds = 10000) where T : class
        {
            // The deadline is fixed once; each wake-up works out the time left, so pulses for
            // other message types do not extend it.
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            lock (_seen)
            {
                while (true)
                {
                    T found = _seen.OfType<T>().FirstOrDefault();
                    if (found != null)
                        return found;
                    TimeSpan left = until - DateTime.Now;
                    if (left <= TimeSpan.Zero)
                        throw new TimeoutException(typeof(T).Name);
                    // Monitor.Wait releases the lock while sleeping, which lets Handle add
                    // messages.
                    Monitor.Wait(_seen, left);
                }
            }
        }

        public static T Within<T>(TaskCompletionSource<T> result, int milliseconds = 5000)
        {
            // Fails the test after 5000 ms without a result; after that, Result returns at once,
            // or throws if the task faulted.
            Assert.True(result.Task.Wait(milliseconds), "no answer in time");
            return result.Task.Result;
        }

        public void Dispose()
        {
            USBManager.DeviceAttached -= _attached;
            USBManager.DeviceDetached -= _detached;
            // The static handlers are already gone, so detach events from unplugging no longer
            // reach this rig's aggregator.
            Manager.Disconnect();
            Board.Unplug();
        }

        private static MachineConfig MakeConfig()
        {
            // A minimal T100 config: four parameters, one module on the controller device 0x0100,
            // the Reset command and one firmware package.
            var config = new MachineConfig { MasterModuleID = 1, MasterModuleResetTimeout = 15, IDriveSoftwarePowerControl = true, C3SoftwarePowerControl = true, RoboteqSoftwarePowerControl = true };
            config.Parameters.Add(Parameter(1, "Model", "String", 20, "T100"));
            config.Parameters.Add(Parameter(2, "Serial Number", "String", 21, "SN0001"));
            config.Parameters.Add(Parameter(3, "Product ID", "Number", 2, "4660"));
            config.Parameters.Add(Parameter(10, "Brush Pressure", "Number", 4, "7"));
            config.Modules.Add(new Gardanix.Galileo.Library.MachineConfiguration.Module { IDNumber = 1, Name = "User Interface", DeviceIDNumber = 0x0100 });
            var controller = new Device { IDNumber = 0x0100, Name = "Controller" };
            controller.Controls.Add(new Command { Name = "Reset", CommandID = 5 });
            config.Devices.Add(controller);
            config.Firmware = new List<FirmwarePackage> { new FirmwarePackage { Version = "1.03", File = "T100.tuf" } };
            return config;
        }

        public static Parameter Parameter(uint number, string name, string type, int size, string value)
        {
            // A parameter with a single value of the same size, sent automatically.
            var parameter = new Parameter { ParameterNumber = number, Name = name, DataType = type, Size = size, AutoSend = true };
            parameter.Values.Add(new ParameterValue { Value = value, Size = size });
            return parameter;
        }
    }

    public class Translator : ITextTranslator
    {
        /// <summary>
        /// Returns the default text, so prompts stay in readable English.
        /// </summary>
        public string GetTranslation(string key, string defaultValue) => defaultValue;
    }

    /// <summary>
    /// Records prompts, answers yes to every question, gives default input and an empty password,
    /// so no dialog ever blocks a test.
    /// </summary>
    public class Dialogs : IDialogService
    {
        public List<string> Prompts { get; } = new List<string>();
        public void ShowPrompt(string message) => Prompts.Add(message);
        public T ReadUserInput<T>(string message) where T : IConvertible => default(T);
        public bool ShowPromptQuestion(string message) => true;
        public string ShowPasswordPrompt(string message) => "";
    }
}

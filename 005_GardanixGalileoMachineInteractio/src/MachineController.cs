using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;

using Caliburn.Micro;

using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.API.Dashboard;
using Gardanix.Galileo.API.Dashboard.Events;
using Gardanix.Galileo.Library.Routing;
using Gardanix.Galileo.Library.Logging;
using Gardanix.Galileo.Library.Application.Events;

namespace Gardanix.Galileo.MachineInteraction
{
	/// <summary>
	/// Used to communicate with the attached machine. Currently supports reading
	/// values from the dashboard and executing commands against devices on the
	/// machine.
	/// </summary>
	public class MachineController : IMachineController, IHandle<DevicePollDataReceived>, IHandle<DeviceDisconnectedEvent>
	{
		private USBConnectionManager _connectionManager;
		private MachineConfig _config;
		private Dictionary<string, Device> _deviceMap = new Dictionary<string, Device>();
		/// <summary>
		/// One completion source per polled device ID. It completes with the first packet, and
		/// later packets replace the single entry in that same list.
		/// </summary>
		private Dictionary<ushort, TaskCompletionSource<List<DataPacket>>> _collectedData = new Dictionary<ushort, TaskCompletionSource<List<DataPacket>>>();
		private Dictionary<ushort, DashboardPacketReader> _packetReaders = new Dictionary<ushort, DashboardPacketReader>();
		private List<CancellationTokenSource> _cancellationTokens = new List<CancellationTokenSource>();

		private object guard = new object();

		/// <summary>
		/// Constructs a new instance of the MachineController, using the given
		/// connection manager and machine configuration.
		/// </summary>
		/// <param name="connectionManager">
		/// The connection manager that will be used to communicate with the attached
		/// machine.
		/// </param>
		/// <param name="machineConfig">The configuration of the machine we're talking to.</param>
		/// <param name="eventAggregator">An event aggregator used for communication with the rest of the application.</param>
		public MachineController( USBConnectionManager connectionManager, MachineConfig machineConfig, IEventAggregator eventAggregator )
		{
			_connectionManager = connectionManager;
			_config = machineConfig;

			// Only devices whose dashboard has elements get a packet reader, so ReadElement fails
			// for any other device. ToDictionary throws if two such devices share an ID.
			_packetReaders = machineConfig.Devices.Where( d => d.Dashboard != null && d.Dashboard.Elements != null ).ToDictionary( d => d.IDNumber, d => new DashboardPacketReader( d.Dashboard ) );
			// Keys are device names as written, so lookups here are case-sensitive, unlike
			// SupportsDevice. A duplicate name throws.
			_deviceMap = machineConfig.Devices.ToDictionary( d => d.Name , d => d );
			
			eventAggregator.Subscribe( this );
		}

		/// <summary>
		/// Destroys the MachineController
		/// </summary>
		public void Dispose()
		{
			// Tokens are cancelled before the pending sources so polling stops before waiting
			// readers see cancellation.
			_cancellationTokens.ForEach( t => t.Cancel() );
			// ToList forces the lazy Select to run; without it TrySetCanceled would never be
			// called.
			_collectedData.Values.Select( s => s.TrySetCanceled() ).ToList();
			_collectedData.Clear();
			_cancellationTokens.Clear();
		}

		/// <summary>
		/// Handles the device disconnected event. In this event, we cancel
		/// any active polling.
		/// </summary>
		/// <param name="message">The event data</param>
		public void Handle( DeviceDisconnectedEvent message )
		{
			lock( guard )
			{
				// Runs under the guard so no poll packet or read races the teardown. The
				// controller can then poll again, because the maps are empty.
				this.Dispose();
			}
		}

		/// <summary>
		/// Starts polling the device on the machine
		/// </summary>
		/// <param name="deviceName">The name of the device to start polling. May not be null.</param>
		public void StartPolling( string deviceName )
		{
			lock( guard )
			{
				Device device;
				// A device already polling is skipped, so a second call does not start a second
				// poll or replace its collector. Unknown names do nothing.
				if( _deviceMap.TryGetValue( deviceName, out device ) == true && _collectedData.ContainsKey( device.IDNumber ) == false )
				{
					// The returned token is kept so Dispose can stop this poll.
					_cancellationTokens.Add( _connectionManager.DashboardAPI.StartPollingDevice( device.IDNumber, device.Dashboard.PollRate ) );
					_collectedData.Add( device.IDNumber, new TaskCompletionSource<List<DataPacket>>() );
				}
			}
		}

		/// <summary>
		/// Reads the requested value from an element on a device. Expected to be
		/// called asynchronously. Polling must have been started for the
		/// device specified.
		/// </summary>
		/// <param name="deviceName">The device to read the element value from.</param>
		/// <param name="elementName">The name of the element to read the value of.</param>
		/// <returns>The value of the requested element. Usually a double.</returns>
		public Task<object> ReadValueAsync( string deviceName, string elementName )
		{
			lock( guard )
			{
				Device device;
				TaskCompletionSource<List<DataPacket>> myDataCollector;
				if( _deviceMap.TryGetValue( deviceName, out device ) == true && _collectedData.TryGetValue( device.IDNumber, out myDataCollector ) == true )
				{
					Element element = device.Dashboard.Elements.FirstOrDefault( e => e.Name == elementName );
					if( element != null )
					{
						// Once any packet has arrived, the read is answered at once from the
						// latest packet instead of waiting.
						if( myDataCollector.Task.IsCompleted == true )
						{
							List<DataPacket> result = myDataCollector.Task.Result;

							//these calls are thread safe
							return Task.FromResult( this.ReadElement( device, element, result ) );
						}

						// Before the first packet, the read waits for it. If polling is cancelled,
						// t.Result throws and the returned task faults.
						return myDataCollector.Task.ContinueWith(
							t => this.ReadElement( device, element, t.Result ) );
					}
				}
			}

			// Reached for an unknown device, an unknown element, or a device that is not being
			// polled.
			throw new MachineControllerException( string.Format( "Could not read the element {0} from device {1}.", elementName, deviceName ) );
		}

		/// <summary>
		/// Reads the value of an element from the network.
		/// </summary>
		/// <param name="device">The device containing the element that we're trying to read.</param>
		/// <param name="element">The element that we're trying to read.</param>
		/// <param name="packets">The network data collected while polling.</param>
		/// <returns>The value of the given element.</returns>
		private object ReadElement( Device device, Element element, List<DataPacket> packets )
		{
			DashboardPacketReader packetReader;

			// Only the last packet in the list is decoded, so each read sees the most recent poll
			// data.
			if( _packetReaders.TryGetValue( device.IDNumber, out packetReader ) == true && packetReader.TryReadElement( element.ID, packets.Last().Payload, out object value ) == true )
			{
				return value;
			}

			throw new MachineControllerException( string.Format( "Could not read the element {0} from device {1}.", element.Name, device.Name ) );
		}

		/// <summary>
		/// Receives dashboard packets from the dashboard API.
		/// </summary>
		/// <param name="message">The event data.</param>
		public void Handle( DevicePollDataReceived message )
		{
			lock( guard )
			{
				TaskCompletionSource<List<DataPacket>> myDataCollector;
				if( _collectedData.TryGetValue( message.DeviceID, out myDataCollector ) == true )
				{
					// After the first packet the list is mutated in place under the guard; readers
					// see it through the same completed task.
					if( myDataCollector.Task.IsCompleted == true )
					{
						//keep only the latest packet
						myDataCollector.Task.Result[0] = message.Data;
					}
					else
					{
						// The first packet completes the source and wakes any reads waiting in
						// ReadValueAsync.
						myDataCollector.TrySetResult( new List<DataPacket>( new[] { message.Data } ) );
					}
				}
			}
		}

		/// <summary>
		/// Reports whether or not the given device is supported by this
		/// MachineController.
		/// </summary>
		/// <param name="deviceName">The name of the device to check for.</param>
		public bool SupportsDevice( string deviceName )
		{
			// Matches without regard to case. SingleOrDefault throws if two configured devices
			// differ only in case.
			Device device = _config.Devices.Where( d => String.Equals( deviceName , d.Name , StringComparison.OrdinalIgnoreCase ) ).SingleOrDefault();
			// The device counts as supported only if some module the machine reports lists its ID.
			return device != null && this._connectionManager.SystemAPI.SystemInfo.Modules.Values.Any( m => m.Devices.ContainsKey( device.IDNumber ) );
		}

		/// <summary>
		/// Reports whether or not the given module is supported by this
		/// MachineController.
		/// </summary>
		/// <param name="moduleName">The name of the module to check for.</param>
		public bool SupportsModule( string moduleName )
		{
			Module module = _config.Modules.Where( m => String.Equals( moduleName , m.Name , StringComparison.OrdinalIgnoreCase ) ).SingleOrDefault();
			return module != null && this._connectionManager.SystemAPI.SystemInfo.Modules.ContainsKey( module.IDNumber );
		}

		/// <summary>
		/// Asks the attached machine for the version of the given module.
		/// </summary>
		/// <param name="module">The name of the module whose version to get.</param>
		public string GetModuleVersion( string module )
		{
			// Single throws if the module name is not configured or matches more than once. The
			// indexer below throws if the machine does not report the module.
			byte moduleID = this._config.Modules.Where( m => String.Equals( module , m.Name , StringComparison.OrdinalIgnoreCase ) ).Single().IDNumber;
			return this._connectionManager.SystemAPI.SystemInfo.Modules[moduleID].SoftwareVersion;
		}

		/// <summary>
		/// Executes the command on the device specified.
		/// </summary>
		/// <param name="deviceName">The name of the device to execute the command on.</param>
		/// <param name="commandName">The name of the command to execute.</param>
		/// <param name="parameters">A list of the arguments that will be passed to the command on the device.</param>
		public void ExecuteCommand( string deviceName, string commandName, double[] parameters )
		{
			// Indexing throws KeyNotFoundException for unknown names, not
			// MachineControllerException.
			ushort deviceID = _deviceMap[deviceName].IDNumber;
			Command command = BuildCommand(
				_deviceMap[deviceName]
					.Controls.Where( c => c.Name.Equals( commandName, StringComparison.OrdinalIgnoreCase ) )
					.Single(),
				parameters );

			this._connectionManager.ControlAPI.ExecuteCommand( deviceID, command, true );
		}

		/// <summary>
		/// Constructs a command to be executed.
		/// </summary>
		/// <param name="command">The command template.</param>
		/// <param name="parameters">The parameters to set on the command.</param>
		/// <returns>A command with the given parameters assigned.</returns>
		private Command BuildCommand( Command command, double[] parameters )
		{
			// Parameters map to the template by position, so the count must match exactly.
			if( parameters.Length != command.Parameters.Count )
			{
				throw new MachineControllerException( string.Format( "Incorrect number of parameters passed to '{0}' command", command.Name ) );
			}

			//set up command
			command = command.Clone();
			for( int i = 0; i < parameters.Length; i++ )
			{
				command.Parameters[i].SetValue( parameters[i] );
			}

			return command;
		}

		/// <summary>
		/// Assigns the Device ID and Element ID to a single upload result based off the Device Name and Element Name
		/// </summary>
		/// <param name="result"></param>
		/// <param name="deviceName"></param>
		/// <param name="elementName"></param>
		public void SetDeviceAndElementID( TestResult result, string deviceName, string elementName )
		{
			result.DeviceID = _deviceMap[deviceName].IDNumber;
			// Single throws if no element, or more than one, matches the name, ignoring case.
			result.ElementID = _deviceMap[deviceName].Dashboard.Elements.Single( e => e.Name.Equals( elementName, StringComparison.OrdinalIgnoreCase ) ).ID;
		}
	}
}

using System;
using System.Diagnostics;

using Caliburn.Micro;

using Gardanix.Galileo.Library;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.API.Dashboard;
using Gardanix.Galileo.API.Dashboard.Events;
using Gardanix.Galileo.Library.Routing;

using Type = System.Type;
using System.Threading;
using System.Threading.Tasks;

using Gardanix.Galileo.Library.Logging;

namespace Gardanix.Galileo.MachineInteraction
{
    /// <summary>
    /// A machine emulator. Currently meant to emulate receiving version packets
    /// for old-school, CES ROMs. It has not been tested with the emulation
    /// configurations available in newer ROMs.
    /// </summary>
    public class MachineEmulator : IProcessDataPacket, IMachineController
	{
		/// <summary>
		/// A static instance is shared by all emulators; Random is not thread-safe, and reads run
		/// on pool threads.
		/// </summary>
		private static Random _random = new Random();
		private Router _router;

		/// <summary>
		/// Constructs an instance of the MachineEmulator.
		/// </summary>
		/// <param name="router">A reference to the router..</param>
		public MachineEmulator( Router router )
		{
			_router = router;
		}

		#region IProcessDataPacket
		/// <summary>
		/// Reports that all packets sent can be processed.
		/// </summary>
		/// <param name="packet">The packet being emulated.</param>
		public bool CanProcessPacket( DataPacket packet )
		{
			//emulate everything
			return packet != null;
		}

		/// <summary>
		/// Emulates the behavior of packets sent.
		/// </summary>
		/// <param name="packet">The packet being emulated.</param>
		public ProcessResult ProcessPacket( DataPacket packet )
		{
			// Only firmware, config and drive protocols get a reply. Everything else is accepted
			// and returns OK with no reply.
			switch( packet.ProtocolNumber )
			{
				case 0x20:
					this.HandleFirmware( packet );
					break;
				case 0x30:
					this.HandleConfig( packet );
					break;
				case 0x31:
					this.HandleIDrive( packet );
					break;
			}

			return ProcessResult.OK;
		}

		/// <summary>
		/// Asynchronously send the data packet back into the router.
		/// </summary>
		/// <param name="packet">The packet we want to respond with.</param>
		/// <param name="millisecondDelay">The amount of time to delay before
		/// delivering the response.</param>
		private void EmulateRead( DataPacket packet, int millisecondDelay )
		{
			// A delay of zero or less is raised to 1 ms so the reply always goes out
			// asynchronously.
			if( millisecondDelay <= 0 )
			{
				millisecondDelay = 1;
			}
			TimedAction.RunOnce( () => _router.Send( packet ), millisecondDelay );
		}

		private void HandleConfig( DataPacket packet )
		{
			// Only request types 0x01 and 0x02 are echoed back. Other types get no reply.
			switch( packet.Payload[0] )
			{
				case 0x01:
				case 0x02:
					// The request's own payload array is changed in place and sent back with its
					// first byte set to 0x04.
					byte[] temp = packet.Payload;
					temp[0] = 0x04;
					EmulateRead( new DataPacket( 0x30, temp ), 10 );
					break;
			}
		}

		private void HandleIDrive( DataPacket packet )
		{
			// The reply is always 8 bytes: 0x04, the request type, a status byte, then up to 5
			// copied request bytes.
			byte[] newPayload = new byte[8];

			newPayload[0] = 0x04;
			newPayload[1] = packet.Payload[0];
			newPayload[2] = 0x01;

			switch( packet.Payload[0] )
			{
				case 0x01:
					// Type 0x01 copies request bytes 1 to 5 into reply bytes 3 to 7.
					Array.Copy( packet.Payload, 1, newPayload, 3, 5 );
					break;
				case 0x02:
					// Type 0x02 copies request bytes 1 and 2 into reply bytes 3 and 4, and request
					// byte 3 into reply byte 7. Reply bytes 5 and 6 stay zero.
					Array.Copy( packet.Payload, 1, newPayload, 3, 2 );
					Array.Copy( packet.Payload, 3, newPayload, 7, 1 );
					break;
				case 0x03:
					break;
				default:
					newPayload[2] = 0x01;
					break;
			}

			// The status byte is set to 0x01 on every path, so every drive request gets a reply.
			if( newPayload[2] == 0x01 )
			{
				EmulateRead( new DataPacket( 0x31, newPayload ), 10 );
			}
		}

		private void HandleFirmware( DataPacket packet )
		{
			// The reply is 5 bytes: 0x04, 0x03, the requested ID, 0x01, and a final byte that
			// stays zero.
			byte[] temp = new byte[5];
			temp[0] = 0x04;
			temp[1] = 0x03;
			temp[2] = packet.Payload[0];
			temp[3] = 0x01;

			System.Threading.Thread.Sleep( 1 );
			EmulateRead( new DataPacket( 0x20, temp ), 5 );
		}
		#endregion

		#region IMachineController
		/// <summary>
		/// Emulates the machine polling.
		/// </summary>
		/// <param name="deviceName">The device to start polling.</param>
		public void StartPolling( string deviceName )
		{
			//emulate everything
		}

		/// <summary>
		/// Returns a random value.
		/// </summary>
		/// <param name="deviceName">The name of the device to read from.</param>
		/// <param name="elementName">The name of the element to read from.</param>
		public Task<object> ReadValueAsync( string deviceName, string elementName )
		{
			return Task.Run<object>
			(
				()=>
				{
					// This device and element get a fixed string. Every other read returns a
					// random double in [0, 200).
					if( deviceName == "Head Switch" && elementName == "State" )
					{
						return "Burnish Mode";
					}
					return _random.NextDouble() * 200;
				}
			);
		}

		/// <summary>
		/// Reports whether or not the given device is supported by this
		/// MachineController.
		/// </summary>
		/// <param name="deviceName">The name of the device to check for.</param>
		public bool SupportsDevice( string deviceName )
		{
			//default to emulation
			return true;
		}

		/// <summary>
		/// Reports whether or not the given module is supported by this 
		/// MachineController.
		/// </summary>
		/// <param name="module">The name of the module to check for.</param>
		public bool SupportsModule( string module )
		{
			return true;
		}

		/// <summary>
		/// Reports a default version of the given module.
		/// </summary>
		/// <param name="module">The name of the module to report the 
		/// version for.</param>
		public string GetModuleVersion( string module )
		{
			return "1.1.0.0";
		}

		/// <summary>
		/// Does nothing.
		/// </summary>
		/// <param name="deviceName">The name of the device to execute the 
		/// command on.</param>
		/// <param name="command">The name of the command to execute.</param>
		/// <param name="parameters">The arguments that will be sent to the 
		/// command executed on the device.</param>
		public void ExecuteCommand( string deviceName, string command, double[] parameters )
		{
			//no need to do anything for emulation
		}

		/// <summary>
		/// Does nothing.
		/// </summary>
		public void Dispose()
		{
			//don't need to do anything
		}

		/// <summary>
		/// Assigns a DeviceID and ElementID to a Test Result.  Since this us 
		/// only emulating we don't need an accurate ID
		/// </summary>
		/// <param name="result"></param>
        public void SetDeviceAndElementID(TestResult result, string deviceName, string elementName)
        {
            result.DeviceID = 123;
            result.ElementID = 32;
        }
        #endregion
    }
}

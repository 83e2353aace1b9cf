using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.MachineInteraction
{
	/// <summary>
	/// An exception thrown by the MachineController.
	/// </summary>
	public class MachineControllerException : GardanixException
	{
		/// <summary>
		/// Constructs a new machine controller exception.
		/// </summary>
		/// <param name="message">The message attached to the exception</param>
		public MachineControllerException( string message )
			: base( message )
		{
		}
	}
}

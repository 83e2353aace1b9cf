namespace Gardanix.Galileo.Library.Routing
{
    /// <summary>
    /// Handlers for incoming machine data packets. CanProcessPacket should be checked before
    /// ProcessPacket is called, because a handler is not required to accept every packet it is
    /// given, and the outcome is reported through the returned ProcessResult.
    /// </summary>
    public interface IProcessDataPacket
    {
        /// <summary>
        /// Gets a value for whether the specified packet can be processed by the handler
        /// </summary>
        /// <param name="packet">The packet to process</param>
        /// <returns>True if the packet can be processed</returns>
        /// <remarks>A packet can be processed by default if it's indicating an irregular status</remarks>
        bool CanProcessPacket(DataPacket packet);

        /// <summary>
        /// Processes the packet.
        /// </summary>
        /// <param name="packet">The packet.</param>
        ProcessResult ProcessPacket(DataPacket packet);
    }
}

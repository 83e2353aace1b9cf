namespace Gardanix.Galileo.Library.Firmware
{
    /// <summary>
    /// Information about a file to be flashed to the controller's memory.
    /// </summary>
    public class FirmwareFile
    {
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>
        /// The name of the file.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the destination.
        /// </summary>
        /// <value>
        /// The name of the destination.
        /// </value>
        public string DestinationName { get; set; }

        /// <summary>
        /// Gets or sets the storage location.
        /// </summary>
        /// <value>
        /// The storage location.
        /// </value>
        public int? StorageLocation { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to extract the file before copying.
        /// </summary>
        /// <value>
        ///   <c>true</c> if the file should be extracted; otherwise, <c>false</c>.
        /// </value>
        public bool Extract { get; set; }

        /// <summary>
        /// Gets or sets the type of the customer replacement (quick edit).
        /// </summary>
        /// <value>
        /// The type of the customer replacement.
        /// </value>
        public CustomerReplacementType CustomerReplacementType { get; set; }
    }
}

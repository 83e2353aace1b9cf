using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.Firmware
{
    /// <summary>
    /// The file which describes the contents of a firmware package.
    /// </summary>
    [Serializable]
    public class PackageManifest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PackageManifest"/> class.
        /// </summary>
        public PackageManifest()
        {
            // These defaults apply when the manifest XML omits the attributes. The targets list
            // starts empty rather than null.
            this.FormatRevision = 1M;
            this.Revision = "0.0.0.0";
            this.Targets = new List<PackageManifestTarget>();
        }

        /// <summary>
        /// Gets or sets the name of the machine.
        /// </summary>
        [XmlAttribute]
        public string Model { get; set; }

        /// <summary>
        /// Gets or sets the product identifier.
        /// </summary>
        [XmlAttribute]
        public ushort ProductID { get; set; }

        /// <summary>
        /// Gets or sets the revision.
        /// </summary>
        [XmlAttribute]
        public string Revision { get; set; }

        /// <summary>
        /// Gets or sets the format revision.
        /// </summary>
        [XmlAttribute]
        public decimal FormatRevision { get; set; }

        /// <summary>
        /// Gets or sets the description of the firmware.
        /// </summary>
        [XmlAttribute]
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the change notes.
        /// </summary>
        [XmlElement]
        public string ChangeNotes { get; set; }

        /// <summary>
        /// Gets or sets the target MCUs.
        /// </summary>
        [XmlArray]
        public List<PackageManifestTarget> Targets { get; set; }

        /// <summary>
        /// Gets or sets the package location.
        /// </summary>
        /// <value>
        /// The package location.
        /// </value>
        [XmlIgnore]
        public string PackageLocation { get; set; }
    }
}

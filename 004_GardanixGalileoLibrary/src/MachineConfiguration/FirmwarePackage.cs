/*
 * Pairs a firmware version string with its file name, both read and written as XML attributes.
 */
#region Imports
using System;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    [Serializable]
    public class FirmwarePackage
    {
        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string File { get; set; }
    }
}

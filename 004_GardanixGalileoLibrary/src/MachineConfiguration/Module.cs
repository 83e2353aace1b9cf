/*
 * Describes one module for XML. Its byte ID and ushort device ID are held as numbers and exposed
 * as uppercase hex attributes, alongside its name, image and reset timing values.
 */
#region Imports
using System.Globalization;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    [System.Serializable]
    public class Module
    {
        public Module()
        {
            this.DelayBeforeReset = 0;
            this.NonprogramReset = 0;
            this.UpdateCycle = 0;
        }

        [XmlIgnore]
        public byte IDNumber { get; set; }

        [XmlAttribute]
        public string ID
        {
            // Writes uppercase hex without padding, e.g. IDNumber 10 gives A. The setter parses
            // hex, and values above FF do not fit in a byte.
            get { return this.IDNumber.ToString("X"); }
            set { this.IDNumber = byte.Parse(value, NumberStyles.HexNumber); }
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlIgnore]
        public ushort DeviceIDNumber { get; set; }

        [XmlAttribute]
        public string DeviceID
        {
            // Applies the same mapping to a ushort, e.g. 4660 gives 1234.
            get { return this.DeviceIDNumber.ToString("X"); }
            set { this.DeviceIDNumber = ushort.Parse(value, NumberStyles.HexNumber); }
        }

        [XmlAttribute]
        public string Image { get; set; }

        [XmlAttribute]
        public int ResetDelay { get; set; }

        [XmlAttribute]
        public int DelayBeforeReset { get; set; }

        [XmlAttribute]
        public int ResetOrder { get; set; }

        [XmlAttribute]
        public int NonprogramReset { get; set; }

        [XmlAttribute]
        public int UpdateCycle { get; set; }
    }
}

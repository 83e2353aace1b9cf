/*
 * Defines the XML shape of SAP barcode options: a root holding a version and a list of attributes.
 * Each attribute names a field with its SAP code, position and size, plus the values it can take,
 * each with a code, image and overlay text. The constructors set each serialized string to empty
 * and each list to empty, so objects built in code have no null fields to write. ToString returns
 * Name, so these objects show their names wherever they are turned into text.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    /// <summary>
    /// A class used to hold the information in a single barcode,
	/// used when we need a QR barcode 
    /// </summary>
    [Serializable()]
    [XmlRoot("sapbarcode")]
    public class SAPBarcodeOptions
    {
        /// <summary>
        /// Because XmlElement is placed on a list, each item is written as a repeated attribute
        /// element directly under the root, with no wrapping array element. Values below works the
        /// same way.
        /// </summary>
        [XmlElement("attribute")]
        public List<SAPAttribute> SAPAttributes { get; set; }

        [XmlAttribute()]
        public String Version { get; set; }

        /// <summary>
        /// Version defaults to "1"; a version attribute in the XML replaces it.
        /// </summary>
        public SAPBarcodeOptions()
        {
            SAPAttributes = new List<SAPAttribute>();
            Version = "1";
        }
    }

    [Serializable()]
    public class SAPAttribute
    {
        [XmlElement("value")]
        public List<SAPValue> Values { get; set; }

        [XmlAttribute("name")]
        public String Name { get; set; }

        [XmlAttribute("SAPFieldCode")]
        public String SAPFieldCode { get; set; }

        /// <summary>
        /// Startposition and Fieldsize are unsigned and default to 0. They are written as the
        /// attributes position and field_size.
        /// </summary>
        [XmlAttribute("position")]
        public UInt32 Startposition { get; set; }

        [XmlAttribute("field_size")]
        public UInt32 Fieldsize { get; set; }

        [XmlAttribute("image")]
        public String Image { get; set; }

        public SAPAttribute()
        {
            Values = new List<SAPValue>();
            Name = String.Empty;
            Startposition = 0;
            Fieldsize = 0;
            SAPFieldCode = String.Empty;
            Image = String.Empty;
        }
        public override string ToString()
        {
            return Name;
        }

        [XmlIgnore]
        public string DisplayName { get; set; }
    }
    [Serializable()]
    public class SAPValue
    {

        [XmlAttribute("name")]
        public String Name { get; set; }

        [XmlAttribute("SAPValueCode")]
        public String SAPValueCode { get; set; }

        [XmlAttribute("image")]
        public String Image { get; set; }

        [XmlAttribute("overlay_text")]
        public String OverlayText { get; set; }

        public SAPValue()
        {
            Name = String.Empty;
            SAPValueCode = String.Empty;
            Image = String.Empty;
            OverlayText = String.Empty;
        }
        public override string ToString()
        {
            return Name;
        }

        [XmlIgnore]
        public string DisplayName { get; set; }
    }
}

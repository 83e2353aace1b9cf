/*
 * Holds one model's number and product ID for XML, where the ProductID attribute is the hex text
 * of ProductIDNumber, e.g. 4660 is written as 1234 and 00FF reads back as 255.
 */
#region Imports
using System;
using System.Globalization;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    [Serializable]
    public class FamilyMember
    {
        [XmlAttribute]
        public string ModelNumber { get; set; }

        [XmlAttribute]
        public ushort ProductIDNumber { get; set; }

        [XmlAttribute]
        public string ProductID
        {
            get { return this.ProductIDNumber.ToString("X"); }
            set { this.ProductIDNumber = UInt16.Parse(value, NumberStyles.HexNumber); }
        }
    }
}

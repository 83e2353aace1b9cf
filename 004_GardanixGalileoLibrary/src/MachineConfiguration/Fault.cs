/*
 * Fault entry read from XML, keyed by a hex ID string.
 */
using System;
using System.Globalization;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class Fault
	{
		[XmlAttribute]
		public string ID { get; set; }

		/// <summary>
		/// Parses ID on every read, so "1F" yields 31, and a null or non-hex ID throws.
		/// </summary>
		[XmlIgnore]
		public int IDInt { get { return Int32.Parse(ID, NumberStyles.HexNumber); } private set { } }
		
		[XmlAttribute]
		public string Value { get; set; }


		[XmlIgnore]
		public string DisplayValue { get; set; }
	}
}

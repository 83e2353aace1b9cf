/*
 * Gives the XML form of a command sent to a device, addressed by a hex device ID, a command byte
 * and a list of unsigned parameters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class DeviceCommand
	{
		public DeviceCommand()
		{
			Parameters = new List<uint>();
		}

		[XmlAttribute]
		public int Index { get; set; }

		[XmlIgnore]
		public ushort DeviceIDInt { get; set; }

		/// <summary>
		/// Uses the same hex round-trip as Device.ID, so 255 is written as "FF".
		/// </summary>
		[XmlAttribute]
		public string DeviceID
		{
			get { return DeviceIDInt.ToString("X"); }
			set { DeviceIDInt = ushort.Parse(value, NumberStyles.HexNumber); }
		}

		[XmlAttribute]
		public byte CommandID { get; set; }

		[XmlArray]
		public List<uint> Parameters { get; set; }
	}
}

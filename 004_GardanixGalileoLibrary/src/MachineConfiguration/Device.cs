/*
 * Describes one device for XML. Its numeric ID is stored as a hex attribute, and it owns a
 * dashboard and a command list that both start empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class Device
	{
		public Device()
		{
			Dashboard = new Dashboard();
			Controls = new List<Command>();
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlIgnore]
		public ushort IDNumber { get; set; }

		/// <summary>
		/// Round-trips IDNumber as uppercase hex, so 26 is written as "1A". Reading parses the text
		/// as hex and throws on text above FFFF.
		/// </summary>
		[XmlAttribute]
		public string ID
		{
			get { return IDNumber.ToString("X"); }
			set { IDNumber = ushort.Parse(value, NumberStyles.HexNumber); }
		}

		[XmlAttribute]
		public string ImageName { get; set; }

		[XmlElement]
		public Dashboard Dashboard { get; set; }

		[XmlArray]
		public List<Command> Controls { get; set; }

		[XmlIgnore]
		public string DisplayName { get; set; }
	}
}

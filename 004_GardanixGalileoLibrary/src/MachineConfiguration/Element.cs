/*
 * Describes one dashboard element read from XML: name, type, size, integer range, default, display
 * format and optional enumerated states. Unlike ControlParameter, Scale here is a flag.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class Element
	{
		public Element()
		{
		}

		[XmlAttribute]
		public int ID { get; set; }

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string Type { get; set; }

		[XmlAttribute]
		public int Size { get; set; }

		[XmlAttribute]
		public int Minimum { get; set; }

		[XmlAttribute]
		public int Maximum { get; set; }

		[XmlAttribute]
		public bool Scale { get; set; }

		[XmlAttribute]
		public int Default { get; set; }

		[XmlAttribute]
		public string DisplayFormat { get; set; }

		/// <summary>
		/// Stays null unless the XML supplies it, because the constructor sets nothing.
		/// </summary>
		[XmlArray]
		public List<Enumeration> ElementEnum { get; set; }

		[XmlIgnore]
		public string DisplayName { get; set; }
	}
}

/*
 * Gives the XML shape of a device dashboard: a poll rate plus lists of display elements and fault
 * texts, both of which start null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class Dashboard
	{
		public Dashboard()
		{
		}

		[XmlAttribute]
		public int PollRate { get; set; }

		[XmlArray]
		public List<Element> Elements { get; set; }

		[XmlArray]
		public List<Fault> Faults { get; set; }
	}
}

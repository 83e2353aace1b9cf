/*
 * Maps one integer state of an element to its XML text, with a separate display text.
 */
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class Enumeration
	{
		[XmlAttribute]
		public int StateID { get; set; }

		[XmlAttribute]
		public string Value { get; set; }

		[XmlIgnore]
		public string DisplayValue { get; set; }
	}
}

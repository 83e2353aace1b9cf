/*
 * Holds one control setting from XML as an integer kept within a range, with a scale for
 * converting real-valued input; Scale starts at 1.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
	[System.Serializable]
	public class ControlParameter
	{
		public ControlParameter()
		{
			Scale = 1;
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public int Minimum { get; set; }

		[XmlAttribute]
		public int Maximum { get; set; }

		[XmlAttribute]
		public int Scale { get; set; }

		[XmlAttribute]
		public int Value { get; set; }

		[XmlAttribute]
		public string Units { get; set; }

		internal ControlParameter Clone()
		{
			return new ControlParameter
			{
				Name = Name,
				Minimum = Minimum,
				Maximum = Maximum,
				Scale = Scale,
				Value = Value,
				Units = Units
			};
		}

		/// <summary>
		/// Multiplies by Scale (treated as 1 when below 1), truncates, then clamps. Example: Scale
		/// 10 and input 2.57 give 25, which becomes 20 if Maximum is 20.
		/// </summary>
		public void SetValue(double value)
		{
			Value = (int)(value * Math.Max(Scale, 1));
			Value = Math.Min(Value, Maximum);
			Value = Math.Max(Value, Minimum);
		}

		[XmlIgnore]
		public string DisplayName { get; set; }
	}
}

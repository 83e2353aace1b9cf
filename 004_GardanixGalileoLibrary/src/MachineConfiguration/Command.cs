using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    /// <summary>
    /// A command a device can execute, with its parameters, as listed under a device's Controls.
    /// </summary>
    [System.Serializable]
    public class Command
    {
        public Command()
        {
            Parameters = new List<ControlParameter>();
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public byte CommandID { get; set; }

        [XmlArray]
        public List<ControlParameter> Parameters { get; set; }

        [XmlIgnore]
        public string DisplayName { get; set; }

        /// <summary>
        /// A copy whose parameters can take values without changing this template.
        /// </summary>
        public Command Clone()
        {
            return new Command
            {
                Name = Name,
                CommandID = CommandID,
                Parameters = Parameters.Select(p => p.Clone()).ToList()
            };
        }
    }
}

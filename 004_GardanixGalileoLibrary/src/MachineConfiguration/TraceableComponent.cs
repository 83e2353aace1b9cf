using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    /// <summary>
    /// A hardware component that has a serial number for tracking purposes.
    /// </summary>
    public class TraceableComponent
    {
        /// <summary>
        /// Gets or sets the component name.
        /// </summary>
        /// <value>
        /// The component name.
        /// </value>
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="TraceableComponent" /> is required.
        /// </summary>
        /// <value>
        ///   <c>true</c> if required; otherwise, <c>false</c>.
        /// </value>
        [XmlAttribute]
        public bool Required { get; set; }

        /// <summary>
        /// Gets or sets the module identifier as a number (decimal).
        /// </summary>
        /// <value>
        /// The module identifier number.
        /// </value>
        [XmlIgnore]
        public byte ModuleIDNumber { get; set; }

        /// <summary>
        /// Gets or sets the module identifier as a hex string.
        /// </summary>
        [XmlAttribute]
        public string ModuleID
        {
            get
            {
                // The value is written as uppercase hex without padding, so 10 becomes "A".
                return this.ModuleIDNumber.ToString("X");
            }
            set
            {
                // The text is parsed as hex, so "1F" gives 31. A value above FF or text that is
                // not hex throws an exception during deserialization.
                this.ModuleIDNumber = byte.Parse(value, NumberStyles.HexNumber);
            }
        }

        /// <summary>
        /// Gets the required SAP attributes.
        /// </summary>
        /// <value>
        /// The required SAP attributes.
        /// </value>
        [XmlElement("RequiredSAPAttribute")]
        public List<ComponentSAPAttribute> RequiredSAPAttributes { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TraceableComponent" /> class.
        /// </summary>
        public TraceableComponent()
        {
            // The list starts empty, so a component with no RequiredSAPAttribute elements still
            // has a list rather than null.
            this.RequiredSAPAttributes = new List<ComponentSAPAttribute>();
        }
    }

    /// <summary>
    /// An available field in SAP that can be assigned a value.
    /// </summary>
    [Serializable]
    public class ComponentSAPAttribute
    {
        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        [XmlElement("SAPValue")]
        public List<ComponentSAPValue> Values { get; set; }

        /// <summary>
        /// Gets or sets the 2-digit SAP field code.
        /// </summary>
        /// <value>
        /// The SAP field code.
        /// </value>
        [XmlAttribute("SAPFieldCode")]
        public string SAPFieldCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentSAPAttribute" /> class.
        /// </summary>
        public ComponentSAPAttribute()
        {
            // The list starts empty and the field code starts as an empty string, so neither is
            // null when the XML omits them.
            this.Values = new List<ComponentSAPValue>();
            this.SAPFieldCode = string.Empty;
        }
    }

    /// <summary>
    /// An available value in SAP than can be assigned that matches a code in SAP.
    /// </summary>
    [Serializable]
    public class ComponentSAPValue
    {
        /// <summary>
        /// Gets or sets the SAP value code.
        /// </summary>
        /// <value>
        /// The SAP value code.
        /// </value>
        [XmlAttribute("SAPValueCode")]
        public string SAPValueCode { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ComponentSAPValue" /> class.
        /// </summary>
        public ComponentSAPValue()
        {
            // The code defaults to an empty string when the XML has no SAPValueCode attribute.
            this.SAPValueCode = string.Empty;
        }
    }
}

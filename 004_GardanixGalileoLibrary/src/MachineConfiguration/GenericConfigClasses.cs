/*
 * Describes two XML-serialized parameter profiles, C3 and IDrive, which have the same shape. Each
 * profile has a version, profile name, ID, default flag and access level, and holds a list of
 * parameters. Each parameter keeps its tag, value and extension as hex text, and numeric
 * properties convert that text on every get and set.
 */
#region Imports
using System;
using System.Linq;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    public class C3Config
    {
        /// <summary>
        /// New profiles start at version 0.00, access level 0, an empty name and no parameters;
        /// IsDefault and ProfileID keep their type defaults.
        /// </summary>
        public C3Config()
        {
            this.Version = "0.00";
            this.AccessLevel = 0;
            this.ProfileName = "";
            this.Parameters = new System.Collections.Generic.List<C3Parameter>();
        }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string ProfileName { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        [XmlArray]
        public System.Collections.Generic.List<C3Parameter> Parameters { get; set; }

        [XmlAttribute]
        public ushort ProfileID { get; set; }

        [XmlAttribute]
        public int AccessLevel { get; set; }
    }

    public class C3Parameter
    {
        private string _HexTag;
        private string _HexValue;
        private string _HexExtension;
        private bool _IsOnline;

        public C3Parameter()
        {
            this._HexValue = "";
            // The extension text carries a 0x prefix, unlike the tag and value text.
            this._HexExtension = "0x00";
            this._HexTag = "";
        }

        [XmlAttribute]
        public string HexTag
        {
            get { return this._HexTag; }
            set { this._HexTag = value; }
        }

        public ushort Tag
        {
            // The text is parsed as base 16 on each read, so a HexTag of 1a or 0x1a reads as 26.
            get { return Convert.ToUInt16(this._HexTag, 16); }
            set
            {
                // GetBytes followed by ToUInt16 yields the same number, so this stores lowercase
                // hex without prefix or padding, e.g. 26 becomes 1a.
                this._HexTag = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        [XmlAttribute]
        public string HexValue
        {
            get { return this._HexValue; }
            set { this._HexValue = value; }
        }

        public ushort Value
        {
            get { return Convert.ToUInt16(this._HexValue, 16); }
            set
            {
                this._HexValue = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        [XmlAttribute]
        public string HexExtension
        {
            get { return this._HexExtension; }
            set { this._HexExtension = value; }
        }

        public byte Extension
        {
            get { return Convert.ToByte(this._HexExtension, 16); }
            // Writes 0x plus lowercase hex, e.g. 10 becomes 0xa, matching the 0x00 default; the
            // getter reads it back because base-16 parsing accepts the prefix.
            set { this._HexExtension = string.Format("0x{0:x}", value); }
        }

        public bool IsOnline
        {
            get { return this._IsOnline; }
            set { this._IsOnline = value; }
        }

        public override string ToString()
        {
            // Shows the tag and value in decimal, e.g. HexTag 1a and HexValue ff print 26: 255.
            return string.Format("{0}: {1}", this.Tag, this.Value);
        }
    }

    public class IDriveConfig
    {
        /// <summary>
        /// Uses the same defaults as C3Config.
        /// </summary>
        public IDriveConfig()
        {
            this.Version = "0.00";
            this.AccessLevel = 0;
            this.ProfileName = "";
            this.Parameters = new System.Collections.Generic.List<IDriveParameter>();
        }

        [XmlAttribute]
        public string Version { get; set; }

        [XmlAttribute]
        public string ProfileName { get; set; }

        [XmlAttribute]
        public bool IsDefault { get; set; }

        [XmlArray]
        public System.Collections.Generic.List<IDriveParameter> Parameters { get; set; }

        [XmlAttribute]
        public ushort ProfileID { get; set; }

        [XmlAttribute]
        public int AccessLevel { get; set; }
    }

    public class IDriveParameter
    {
        private string _HexTag;
        private string _HexValue;
        private string _HexExtension;
        private bool _IsOnline;

        public IDriveParameter()
        {
            this._HexValue = "";
            this._HexExtension = "0x00";
            this._HexTag = "";
        }

        /// <summary>
        /// Copies the hex text of the tag, value and extension; IsOnline is not copied and starts
        /// false.
        /// </summary>
        public IDriveParameter(IDriveParameter param)
        {
            this._HexValue = param._HexValue;
            this._HexExtension = param._HexExtension;
            this._HexTag = param._HexTag;
        }

        [XmlAttribute]
        public string HexTag
        {
            get { return this._HexTag; }
            set { this._HexTag = value; }
        }

        public ushort Tag
        {
            get { return Convert.ToUInt16(this._HexTag, 16); }
            set
            {
                // Uses the same round trip as C3Parameter.Tag, storing lowercase hex without a
                // prefix.
                this._HexTag = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        [XmlAttribute]
        public string HexValue
        {
            get { return this._HexValue; }
            set { this._HexValue = value; }
        }

        public ushort Value
        {
            get { return Convert.ToUInt16(this._HexValue, 16); }
            set
            {
                this._HexValue = string.Format("{0:x}", BitConverter.ToUInt16(BitConverter.GetBytes(value).ToArray(), 0));
            }
        }

        [XmlAttribute]
        public string HexExtension
        {
            get { return this._HexExtension; }
            set { this._HexExtension = value; }
        }

        public byte Extension
        {
            get { return Convert.ToByte(this._HexExtension, 16); }
            set { this._HexExtension = string.Format("0x{0:x}", value); }
        }

        public bool IsOnline
        {
            get { return this._IsOnline; }
            set { this._IsOnline = value; }
        }

        public override string ToString()
        {
            return string.Format("{0}: {1}", this.Tag, this.Value);
        }
    }
}

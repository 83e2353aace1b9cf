/*
 * Models machine attributes read from XML. Each attribute has a name, comma-separated SAP codes
 * and locales, an access level and a list of features. Each feature groups parameter number and
 * value pairs with profile IDs for the IDrive, C3 and Roboteq configs. MachineBarcodeParameter
 * ties one attribute, feature and SAP entry to a barcode string.
 */
#region Imports
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
#endregion

namespace Gardanix.Galileo.Library.MachineConfiguration
{
    [Serializable]
    public class MachineAttribute
    {
        public MachineAttribute()
        {
            this.Features = new List<Feature>();
            this.Name = "";
            this.SAPCode = "";
            // AccessLevel defaults to the text 1, not a number.
            this.AccessLevel = "1";
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string SAPCode { get; set; }

        [XmlIgnore]
        public List<string> SAPCodes
        {
            // Splits on commas, drops empty entries and trims each one, e.g. A1, B2,,C3 gives A1,
            // B2 and C3. A null SAPCode gives an empty list.
            get { return (this.SAPCode ?? "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select((s) => s.Trim()).ToList(); }
        }

        [XmlAttribute]
        public string AllowedLocales { get; set; }

        [XmlIgnore]
        public IEnumerable<string> AllowedLocalesList
        {
            // Unlike SAPCodes, entries are not trimmed, so en, de yields en and a space-led de.
            get { return (this.AllowedLocales ?? "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries); }
        }

        [XmlAttribute]
        public string AccessLevel { get; set; }

        [XmlElement(ElementName = "Feature")]
        public List<Feature> Features { get; set; }


        public List<UInt32> GetDistinctParameterNumbers()
        {
            if (Features == null)
            {
                return new List<UInt32>();
            }
            // Flattens the parameters of every feature and keeps each number once, in first-seen
            // order.
            return this.Features.SelectMany(f => f.Parameters).Select(p => p.ParameterNumber).Distinct().ToList();
        }

        [XmlIgnore]
        public string DisplayName { get; set; }
    }

    [Serializable]
    public class Feature
    {
        public Feature()
        {
            this.Code = "";
            this.Parameters = new List<FeatureParameter>();
            this.IDriveProfileID = 0;
            this.C3ProfileID = 0;
            this.RoboteqProfileID = 0;
        }

        [XmlAttribute]
        public string Code { get; set; }

        [XmlIgnore]
        public List<string> Codes
        {
            // Uses the same comma splitting and trimming as MachineAttribute.SAPCodes.
            get { return (this.Code ?? "").Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).Select((s) => s.Trim()).ToList(); }
        }

        [XmlAttribute]
        public ushort IDriveProfileID { get; set; }

        [XmlAttribute]
        public ushort C3ProfileID { get; set; }

        [XmlAttribute]
        public ushort RoboteqProfileID { get; set; }

        [XmlElement(ElementName = "Parameter")]
        public List<FeatureParameter> Parameters { get; set; }
    }

    [Serializable]
    public class FeatureParameter
    {
        public FeatureParameter()
        {
            this.Value = "";
            // AutoSend is true unless the XML sets it otherwise.
            this.AutoSend = true;
        }

        [XmlAttribute]
        public UInt32 ParameterNumber { get; set; }

        [XmlAttribute]
        public string Value { get; set; }

        [XmlAttribute]
        public bool AutoSend { get; set; }
    }

    public class MachineBarcodeParameter
    {
        public Feature Feature { get; set; }
        /// <summary>
        /// With no Feature, a fresh empty list is returned, so items added to it are not kept.
        /// </summary>
        public List<FeatureParameter> FeatureParameters { get { return this.Feature == null ? new List<FeatureParameter>() : this.Feature.Parameters; } }
        public MachineAttribute MachineAttribute { get; set; }
        public SAPAttribute SAPAttribute { get; set; }
        public SAPValue SAPValue { get; set; }
        public string BarcodeString { get; set; }

        public override string ToString()
        {
            return string.Format("{0} {1}", MachineAttribute.Name, BarcodeString);
        }
    }
}

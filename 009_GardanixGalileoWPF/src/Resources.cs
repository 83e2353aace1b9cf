using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardanix.Galileo.WPF
{
    public class Resources
    {
        public Resources()
        {
            // Collections are created up front so deserialised or new objects never hold null
            // lists.
            Documents = new Documents();
            Locales = new List<string>();
        }

        public List<string> Locales;

        public Documents Documents { get; set; }
    }

    public class Documents
    {
        public Documents()
        {
            Applications = new List<Application>();
        }

        [XmlArray]
        [XmlArrayItem(ElementName = "Application")]
        public List<Application> Applications { get; set; }
    }

    public class Application
    {
        public Application()
        {
            Files = new List<DocumentFile>();
        }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlArray]
        [XmlArrayItem(ElementName = "File")]
        public List<DocumentFile> Files { get; set; }
    }

    public class DocumentFile
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Path { get; set; }

        /// <summary>
        ///  Speed Cap needs 'en-GB' and 'en-us' for Operator and Mechanic both, so
        ///  we need to specify which document to use based on locale for that app.
        /// </summary>
        [XmlAttribute]
        public string Locale { get; set; }
    }
}

/*
 * Reads a culture's translations from a flat XML file through XmlFileSerializer; subclasses supply
 * only the path function.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;

namespace Gardanix.Galileo.WPF
{
    public abstract class FlatXmlTextTranslator : FileTextTranslator
    {
        protected XmlFileSerializer _xmlFileSerializer;//file generation uses the same format so it needs to access this

        public FlatXmlTextTranslator(IApplicationResourcesManager resources, System.Func<CultureInfo, string> getFileBasePath)
            : base(resources, getFileBasePath)
        {
            _xmlFileSerializer = new XmlFileSerializer();
        }

        protected override Translations ReadFile(CultureInfo culture)
        {
            var translations = new Translations();
            // A missing file yields an empty set, which the base class caches, so a file created
            // later is not read during this run.
            if (File.Exists(_getFileBasePath(culture)))
            {
                translations = _xmlFileSerializer.ReadXml<Translations>(_getFileBasePath(culture), new Translations());
            }
            return translations;
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.Xml;

namespace Gardanix.Galileo.WPF
{
    /// <summary>
    /// This class uses the same flat xml file as the FlatXmlTextTranslator,
    /// but adds a feature to add keys that are missing to the file.
    /// </summary>
    public class FileGeneratingFlatXmlTextTranslator : FileGeneratingTextTranslator
    {
        private XmlFileSerializer _xmlFileSerializer;

        public FileGeneratingFlatXmlTextTranslator(IApplicationResourcesManager resources, System.Func<CultureInfo, string> getFileBasePath)
            : base(resources, getFileBasePath)
        {
            _xmlFileSerializer = new XmlFileSerializer();

        }

        protected override Translations ReadFile(CultureInfo culture)
        {
            Translations translations = new Translations();
            // A missing file gives an empty Translations, so every lookup returns the key
            // unchanged.
            if (File.Exists(_getFileBasePath(culture)))
            {
                translations = _xmlFileSerializer.ReadXml<Translations>(_getFileBasePath(culture), new Translations());
            }
            return translations;
        }

        protected override void WriteFile(CultureInfo culture, Translations translations)
        {
            _xmlFileSerializer.WriteXml(_getFileBasePath(culture), translations);
        }
    }
}

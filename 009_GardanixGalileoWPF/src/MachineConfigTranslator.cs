/*
 * Translates machine-configuration text from a flat XML file picked per config and culture, and
 * records each looked-up key into that file unless the translator is read-only.
 */
using Gardanix.Galileo.Library.Application;
using Gardanix.Galileo.Library.MachineConfiguration;
using Gardanix.Galileo.Library.Xml;

namespace Gardanix.Galileo.WPF
{
    public class MachineConfigTranslator : FlatXmlTextTranslator, IConfigTranslator
    {
        private bool _isReadOnly;
        private FileGeneratingFlatXmlTextTranslator _fileGenerator;
        public MachineConfigTranslator(MachineConfig config, IApplicationResourcesManager resources, bool isReadOnly)
            : base(resources, culture => resources.GetConfigTranslationPath(config, culture))
        {
            _isReadOnly = isReadOnly;
            // The generator keeps its own cache, so a key it adds is not in this instance's cache
            // and its lookup returns the key itself.
            _fileGenerator = new FileGeneratingFlatXmlTextTranslator(resources, culture => resources.GetConfigTranslationPath(config, culture));
        }

        public override string GetTranslation(string english)
        {
            //this allows us to generate text file translation after running the software
            if (!_isReadOnly)
                _fileGenerator.SaveTranslations(english);
            return base.GetTranslation(english);
        }
    }
}

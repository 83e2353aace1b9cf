/*
 * Base for translators that read a plain text file of one entry per line. ReadFile drops a set
 * number of header and footer lines, passes each remaining line to the subclass's TryParseLine and
 * keeps the accepted ones. FileTextTranslator caches the result.
 */
using System.Linq;
using System.Globalization;
using System.IO;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF
{
    public abstract class TextFileTextTranslator : FileTextTranslator
    {
        public int HeaderLines;
        public int FooterLines;

        public TextFileTextTranslator(IApplicationResourcesManager resources, System.Func<CultureInfo, string> getFileBasePath, int headerLines=0, int footerLines=0)
            : base(resources, getFileBasePath)
        {
            HeaderLines = headerLines;
            FooterLines = footerLines;
        }

        protected override Translations ReadFile(CultureInfo culture)
        {
            var translations = new Translations();
            var path = _getFileBasePath(culture);
            if (File.Exists(path))
            {
                var lines = File.ReadAllLines(path).Skip(HeaderLines).ToList();
                // If FooterLines exceeds the lines left after the header, Take gets a negative
                // count and returns nothing.
                lines = lines.Take(lines.Count - FooterLines).ToList();
                foreach (var line in lines)
                {
                    Translation translation;
                    if (TryParseLine(line, out translation))
                    {
                        translations.TranslationsList.Add(translation);
                    }
                }
                // Rebuilding the dictionary indexes the new entries; for a repeated key the later
                // line wins.
                translations.RefreshDictionary();
            }
            return translations;
        }

        protected abstract bool TryParseLine(string line, out Translation translation);
    }
}

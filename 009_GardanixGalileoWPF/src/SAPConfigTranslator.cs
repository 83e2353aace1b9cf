/*
 * Reads SAP translations from a tab-separated UTF-16 text file per culture and answers attribute
 * and value lookups. Each row becomes up to two entries keyed attr:<key> and
 * attr:<key>:val:<valueKey>. The lookup methods build the same keys but return an empty string
 * instead of the key when nothing is found.
 */
using System.Linq;
using System.Globalization;
using System.IO;
using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF
{
    public class SAPConfigTranslator : TextFileTextTranslator
    {
        public SAPConfigTranslator(IApplicationResourcesManager resources)
            : base(resources, culture => resources.GetSapTranslationPath(culture), 6, 2) { }

        public string GetAttributeTranslation(string key)
        {
            key = string.Format("attr:{0}", key);
            var translation = base.GetTranslation(key);
            // The base returns the key itself when no entry exists, and that case becomes ""; for
            // example, a missing attr:COLOR yields an empty string.
            if (translation == key)
            {
                return "";
            }
            return translation;
        }

        public string GetValueTranslation(string attrkey, string valkey)
        {
            valkey = string.Format("attr:{0}:val:{1}", attrkey, valkey);
            var translation = base.GetTranslation(valkey);
            if (translation == valkey)
            {
                return "";
            }
            return translation;
        }

        protected override Translations ReadFile(CultureInfo culture)
        {
            var translations = new Translations();
            var path = _getFileBasePath(culture);
            if (File.Exists(path))
            {
                // This override replaces TextFileTextTranslator.ReadFile, so TryParseLine is never
                // called; the file is read as UTF-16.
                var lines = File.ReadAllLines(path, System.Text.Encoding.Unicode).Skip(HeaderLines).ToList();
                // With 10 lines, 6 are skipped and the last 2 of the remaining 4 are dropped,
                // leaving 2 rows; a file of 8 lines or fewer leaves none.
                lines = lines.Take(lines.Count - FooterLines).ToList();
                foreach (var line in lines)
                {
                    Translation attrTrans;
                    Translation valTrans;
                    ParseLine(line, out attrTrans, out valTrans);
                    if (attrTrans != default(Translation))
                        translations.TranslationsList.Add(attrTrans);
                    if (valTrans != default(Translation))
                        translations.TranslationsList.Add(valTrans);
                }
                // When several rows share an attribute key, each adds an entry and the dictionary
                // keeps the last one.
                translations.RefreshDictionary();
            }
            return translations;
        }

        protected override bool TryParseLine(string line, out Translation translation)
        {
            throw new System.NotImplementedException("implemented by ParseLine");
        }

        protected void ParseLine(string line, out Translation attributeTranslation, out Translation valueTranslation)
        {
            attributeTranslation = null;
            valueTranslation = null;

            var elements = line.Split('\t');
            // Rows with fewer than 13 tab-separated columns are ignored; zero-based columns 5 and
            // 6 hold the attribute key and text, and columns 10 and 12 hold the value key and
            // text.
            if (elements.Length >= 13)
            {
                var key = elements.ElementAt(5);
                var text = elements.ElementAt(6);
                if (!string.IsNullOrWhiteSpace(text) && !string.IsNullOrWhiteSpace(key))
                {
                    attributeTranslation = new Translation { Key = string.Format("attr:{0}", key), Text = text };
                    var valueKey = elements.ElementAt(10);
                    var valueText = elements.ElementAt(12);
                    if (!string.IsNullOrWhiteSpace(valueText) && !string.IsNullOrWhiteSpace(valueKey))
                    {
                        valueTranslation = new Translation { Key = string.Format("attr:{0}:val:{1}", key, valueKey), Text = valueText };
                        //else if value missing, then attrib is likely value and there are no values.
                    }
                }
            }
        }
    }
}

/*
 * XML-serializable translation set: the list is what gets read and written, and Dictionary is a
 * lazily built key index over it.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Gardanix.Galileo.WPF
{
    public class Translation
    {
        [XmlAttribute]
        public string Key { get; set; }

        [XmlText]
        public string Text { get; set; }
    }

    public class Translations
    {
        [XmlIgnore]
        private Lazy<Dictionary<string, Translation>> _dictionary;

        public Translations()
        {
            TranslationsList = new List<Translation>();
            RefreshDictionary();
        }

        [XmlElement(ElementName = "Translation")]
        public List<Translation> TranslationsList { get; set; }

        [XmlIgnore]
        public Dictionary<string, Translation> Dictionary
        {
            get { return _dictionary.Value; }
        }

        public void RefreshDictionary()
        {
            // The lambda reads TranslationsList when first evaluated, so a list filled by
            // XmlSerializer after the constructor is still indexed; changes made after that need
            // another RefreshDictionary.
            _dictionary = new Lazy<Dictionary<string, Translation>>(() =>
            {
                var dictionary = new Dictionary<string, Translation>();
                // A repeated key keeps the last entry.
                TranslationsList.ForEach(t => dictionary[t.Key] = t);
                return dictionary;
            }, true);
        }
    }
}

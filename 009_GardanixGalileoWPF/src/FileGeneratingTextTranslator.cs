/*
 * Translator that, on every lookup, records the English key in the translation file of each locale
 * the resources manager lists, so running the software builds up files of entries still to
 * translate. New entries use the English text as their translation. They go into the Translations
 * object cached by FileTextTranslator and are saved through the subclass's WriteFile.
 */
using System.Globalization;
using System.Linq;

using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF
{
    public abstract class FileGeneratingTextTranslator : FileTextTranslator
    {
        protected abstract void WriteFile(CultureInfo culture, Translations translations);

        public FileGeneratingTextTranslator(IApplicationResourcesManager resources, System.Func<CultureInfo, string> getFileBasePath)
            : base(resources, getFileBasePath)
        {
        }

        public override string GetTranslation(string english)
        {
            //this allows us to generate text file translation after running the software
            SaveTranslations(english);
            return base.GetTranslation(english);
        }

        public void SaveTranslations(string english)
        {
            foreach (var culture in _resources.Locales)
            {
                SaveTranslation(english, culture);
            }
        }

        public void SaveTranslation(string english, CultureInfo culture)
        {
            var translations = GetTranslations(culture);
            if (translations.Dictionary.ContainsKey(english))
            {
                if (string.IsNullOrWhiteSpace(translations.Dictionary[english].Text))
                {
                    AddTranslation(english, culture, translations);
                    return;
                }
            }
            else
            {
                // A key absent from the culture's file is added, so its lookup returns the English
                // text itself.
                AddTranslation(english, culture, translations);
            }
        }

        private void AddTranslation(string english, CultureInfo culture, Translations translations)
        {
            if (string.IsNullOrWhiteSpace(english)) { return; }
            // Blank keys and keys already in the list are skipped, so each key is written at most
            // once per culture.
            if (translations.TranslationsList.FirstOrDefault(t => t.Key == english) == null)
            {
                translations.TranslationsList.Add(new Translation { Key = english, Text = english });
                // RefreshDictionary is needed after the sort because the cached dictionary may
                // already have been built from the old list.
                translations.TranslationsList.Sort((x, y) => x.Key.CompareTo(y.Key));
                translations.RefreshDictionary();
                WriteFile(culture, translations);
            }
        }
    }
}

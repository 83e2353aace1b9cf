/*
 * Base for translators that read a per-culture file. GetTranslation gets the culture's
 * Translations from GetTranslations, which calls the subclass's ReadFile on the first request for
 * a language and caches the result. A key without a non-blank entry is returned unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;

using Gardanix.Galileo.Library.Application;

namespace Gardanix.Galileo.WPF
{
    public abstract class FileTextTranslator
    {        
        protected readonly IApplicationResourcesManager _resources;
        protected readonly Func<CultureInfo, string> _getFileBasePath;
        /// <summary>
        /// Keyed by two-letter language code, so en-GB and en-US share whichever file is read
        /// first.
        /// </summary>
        private ConcurrentDictionary<string, Translations> _translationCache;

        public FileTextTranslator(IApplicationResourcesManager resources, Func<CultureInfo, string> getFileBasePath)
        {
            _getFileBasePath = getFileBasePath;
            _resources = resources;
            _translationCache = new ConcurrentDictionary<string, Translations>();
        }

        public virtual string GetTranslation(string key)
        {
            // Uses the locale currently selected in the resources manager.
            return GetTranslation(key, _resources.SelectedLocale);
        }

        protected virtual string GetTranslation(string key, CultureInfo culture)
        {
            var translations = GetTranslations(culture);
            if (translations.Dictionary.ContainsKey(key) && !string.IsNullOrWhiteSpace(translations.Dictionary[key].Text))
            {
                return translations.Dictionary[key].Text;
            }
            return key;
        }

        /// <summary>
        /// Intended to be overwritten by inherited classes to create new instances specific to their format
        /// </summary>
        /// <param name="culture"></param>
        /// <returns></returns>
        protected abstract Translations ReadFile(CultureInfo culture);

        protected Translations GetTranslations(CultureInfo culture) // cache to only read once
        {
            Translations translations;
            if (_translationCache.TryGetValue(culture.TwoLetterISOLanguageName, out translations))
            {
                return translations;
            }

            translations = ReadFile(culture);
            // If another thread cached this language first, the update lambda keeps the stored
            // object and hands it back through translations, so every caller shares one instance.
            _translationCache.AddOrUpdate(culture.TwoLetterISOLanguageName, translations, (k, v) => { translations = v; return v; });
            return translations;
        }
    }
}

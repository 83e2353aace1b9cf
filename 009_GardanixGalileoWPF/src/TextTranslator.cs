/*
 * Switches and reads UI text held in WPF resource dictionaries, one XAML dictionary per language.
 * SetCulture replaces the translations dictionary merged into the application resources and
 * updates the UI thread's culture and each open window's Language. GetTranslation looks a key up
 * in whatever translations dictionary is merged at that moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace Gardanix.Galileo.WPF
{
    public class TextTranslator : Gardanix.Galileo.Library.Application.ITextTranslator
    {
        /// <summary>
        /// Built once in the static constructor and reused on every switch, keyed by culture name.
        /// </summary>
        private static Dictionary<string, ResourceDictionary> _resourceDictionaries;

        static TextTranslator()
        {
            _resourceDictionaries = new Dictionary<string, ResourceDictionary>();
            _resourceDictionaries["en"] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Resources/Translations/en.xaml", UriKind.Absolute) };
            _resourceDictionaries["nl"] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Resources/Translations/nl.xaml", UriKind.Absolute) };
            _resourceDictionaries["pt"] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Resources/Translations/pt.xaml", UriKind.Absolute) };
            _resourceDictionaries["zh"] = new ResourceDictionary { Source = new Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Resources/Translations/zh.xaml", UriKind.Absolute) };
        }

        
        public static void SetCulture(CultureInfo culture)
        {
            // A null culture falls back to English.
            if (culture == null) culture = new CultureInfo("en");
            // Matched on culture.Name, so only en, nl, pt and zh switch; en-GB has Name en-GB and
            // leaves everything, including the thread culture, unchanged.
            if (_resourceDictionaries.ContainsKey(culture.Name))
            {
                // Every merged dictionary from the Translations folder is removed first, leaving
                // exactly one after the Add; the ToList copy avoids changing the collection while
                // enumerating it.
                var mergedDictionaries = System.Windows.Application.Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.ToString().Contains("Resources/Translations/")).ToList();
                foreach (var mergedDictionary in mergedDictionaries)
                {
                    System.Windows.Application.Current.Resources.MergedDictionaries.Remove(mergedDictionary);
                }
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(_resourceDictionaries[culture.Name]);

                // Dispatcher.Invoke runs this synchronously on the UI thread, so it is that
                // thread's culture that changes, and each window's Language is taken from the
                // culture just set.
                System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    Thread.CurrentThread.CurrentCulture = culture;
                    Thread.CurrentThread.CurrentUICulture = culture;
                    //This is a hack needed to make previously opened windows update the language of input types, 
                    //dates, currency values, etc.
                    //Windows opened before changing the language would not pick up the changes, and since
                    //windows reuse one instance for all languages resource dictionaries don't seem to provide
                    //any way of changing the language containe within the window as defined through XML
                    
                    System.Windows.Application.Current.Windows.OfType<Window>().ToList().ForEach(w => w.Language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag));
                }));
            }
        }

        public string GetTranslation(string key, string defaultValue)
        {
            var foundTranslation = defaultValue;
            // If no translations dictionary is merged or none holds the key, defaultValue is
            // returned; otherwise the first match's text is returned.
            var mergedDictionaries = System.Windows.Application.Current.Resources.MergedDictionaries.Where(d => d.Source != null && d.Source.ToString().Contains("Resources/Translations/")).ToList();
            foreach (var mergedDictionary in mergedDictionaries)
            {
                var res = mergedDictionary[key];
                if (res != null)
                {
                    foundTranslation = res.ToString();
                    break;
                }
            }
            return foundTranslation;
        }
    }
}

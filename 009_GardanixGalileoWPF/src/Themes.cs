using System.Linq;
using System.Windows;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.WPF
{
    public class Themes
    {
        // Enum to allow for different themes
        public enum Style{Gardanix, Nobles, Alfa};

        /// <summary>
        /// Any style that is neither Nobles nor Alfa, including undefined values, gets the Gardanix
        /// styles.
        /// </summary>
        public static void SetTheme(Style style)
        {
            // NOTE: These should not be placed in a resource dictionary
            ResourceDictionary tenantStyles = new ResourceDictionary();
            tenantStyles.Source = new System.Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Styles/GardanixStyle.xaml", System.UriKind.Absolute);

            ResourceDictionary nobleStyles = new ResourceDictionary();
            nobleStyles.Source = new System.Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Styles/NoblesStyle.xaml", System.UriKind.Absolute);

            ResourceDictionary alfaStyles = new ResourceDictionary();
            alfaStyles.Source = new System.Uri("pack://application:,,,/Gardanix.Galileo.WPF;component/Styles/AlfaStyle.xaml", System.UriKind.Absolute);

            // Remove the old resources if they exist
            RemoveResource(tenantStyles.Source.ToString());
            RemoveResource(nobleStyles.Source.ToString());
            RemoveResource(alfaStyles.Source.ToString());
            
            if (style == Style.Nobles)
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(nobleStyles);                
            }
            else if (style == Style.Alfa)
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(alfaStyles);                
            }
            else
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(tenantStyles);
            }
        }

        private static void RemoveResource(string resourceToRemove)
        {
            var previousResource = System.Windows.Application.Current.Resources.MergedDictionaries.FirstOrDefault(
                    d => d.Source != null && d.Source.ToString() == resourceToRemove);

            if (previousResource != null)
            {
                System.Windows.Application.Current.Resources.MergedDictionaries.Remove(previousResource);
            }
        }   

        public static void SetThemeFromMachineConfig(MachineConfig config)
        {
            Style theme = Themes.Style.Gardanix;
            Parameter brandParam;
            if (config.TryGetBrandParameter(out brandParam) &&
                brandParam.Values != null &&
                brandParam.Values.Any() &&
                !System.Enum.TryParse(brandParam.Values.First().Name, out theme))
            {
                try
                {
                    // The cast does not check the range, so a number outside the enum (for example
                    // 7) produces an undefined Style, which SetTheme treats as Gardanix.
                    theme = (Themes.Style)System.Convert.ToInt32(brandParam.Values.First().Value);
                }
                // Default behavior - set a true (Gardanix) theme.
                catch
                {
                    theme = Themes.Style.Gardanix;
                }
            }

            Themes.SetTheme(theme);
        }
    }
}

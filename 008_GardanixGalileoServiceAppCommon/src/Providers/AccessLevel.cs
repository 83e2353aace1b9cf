using System.Linq;
using System.Globalization;
using Gardanix.Galileo.Library.MachineConfiguration;

namespace Gardanix.Galileo.ServiceApp.Common.Providers
{
    /// <summary>
    /// Defines the access level for the client and the permitted access to parameters.
    /// </summary>
    public class AccessLevel
    {
        public AccessPermission Permission { get; set; }

        public int MaxAccessLevel { get; set; }

        /// <summary>
        /// A parameter is visible only if its level is positive, its locale list permits the
        /// culture, and its level does not exceed MaxAccessLevel. For example, with MaxAccessLevel
        /// 3, level 2 passes, level 4 fails, and level 0 always fails.
        /// </summary>
        public bool CanAccessParameter(Parameter parameter, CultureInfo culture)
        {
            if (parameter.AccessLevel <= 0)
            {
                return false;
            }

            if (!CanCultureAccessParameter(parameter, culture))
            {
                return false;
            }

            return parameter.AccessLevel <= MaxAccessLevel;
        }

        private bool CanCultureAccessParameter(Parameter parameter, CultureInfo culture)
        {
            // An empty locale list means no language restriction.
            if (!parameter.AllowedLocalesList.Any())
            {
                return true; // If no locale specified - Then allow access
            }
            // Compares the two-letter language only, so "fr-CA" and "fr-FR" both match "fr".
            return parameter.AllowedLocalesList.Any(l => culture.TwoLetterISOLanguageName == l);
        }

        /// <summary>
        /// Zero or below always hides, whatever the user level. Otherwise the config level must not
        /// exceed MaxAccessLevel.
        /// </summary>
        public bool CanAccessIDriveConfig(IDriveConfig config)
        {
            // Hide all iDrive tabs if the access level below override value for hiding the tab
            if (config.AccessLevel <= 0)
            {
                return false;
            }

            return config.AccessLevel <= MaxAccessLevel;
        }

        public bool CanAccessC3Config(C3Config config)
        {
            // Hide all C3 tabs if the access level below override value for hiding the tab
            if (config.AccessLevel <= 0)
            {
                return false;
            }

            return config.AccessLevel <= MaxAccessLevel;
        }

        public bool CanAccessRoboteqConfig(RoboteqConfig config)
        {
            // Hide all Roboteq tabs if the access level below override value for hiding the tab
            if (config.AccessLevel <= 0)
            {
                return false;
            }

            return config.AccessLevel <= MaxAccessLevel;
        }
    }
}

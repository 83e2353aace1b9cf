using System;

namespace Gardanix.Galileo.Library
{
    public static class Utilities
    {
        /// <summary>
        /// Gets a value indicating whether the host OS is greater than Win7
        /// </summary>
        /// <returns><c>true</c> if the host OS is greater than Win7</returns>
        public static bool IsAboveWin7()
        {
            var isAboveWin7 = false;

            // Major version 6 with minor version 2 or higher, or any major above 6, counts as
            // above Windows 7.
            if (Environment.OSVersion.Version.Major > 6)
                isAboveWin7 = true;
            else if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 2)
                isAboveWin7 = true;

            return isAboveWin7;
        }
    }
}

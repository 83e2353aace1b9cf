/*
 * Pairs a file name with its text; Reload rereads the file into a new instance and leaves the old
 * one unchanged.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Gardanix.Galileo.Library
{
    public class TestFile
    {
        public readonly string Filename;
        public readonly string Contents;

        public TestFile(string filename, string contents)
        {
            Filename = filename;
            Contents = contents;
        }

        /// <summary>
        /// Strips an optional prefix of up to two characters followed by _ or -, so
        /// "01_Startup.xml" displays as "Startup".
        /// </summary>
        public static Regex DisplayNameRegex = new Regex("^((\\d|\\w)?.(_|-))?");

        public TestFile Reload()
        {
            return new TestFile(this.Filename, File.ReadAllText(this.Filename));
        }

        public static string GetDisplayName(string fileName)
        {
            return DisplayNameRegex.Replace(Path.GetFileNameWithoutExtension(fileName), "");
        }
    }
}

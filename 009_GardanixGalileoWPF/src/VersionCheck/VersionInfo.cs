/*
 * One version record whose hash and version strings map, through CsvHelper Name attributes, to CSV
 * columns of the same names.
 */
namespace Gardanix.Galileo.WPF.VersionCheck
{
    using CsvHelper.Configuration.Attributes;

    public class VersionInfo
    {
        [Name("HashValue")]
        public string HashValue { get; set; }

        [Name("ApplicationVersion")]
        public string ApplicationVersion { get; set; }
    }
}

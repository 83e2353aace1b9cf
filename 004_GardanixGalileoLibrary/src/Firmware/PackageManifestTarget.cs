using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.Firmware
{
    /// <summary>
    /// One module's firmware in a package: where and how it is written and which module versions
    /// may take it.
    /// </summary>
    [Serializable]
    public class PackageManifestTarget
    {
        public PackageManifestTarget()
        {
            FirmwareFiles = new List<FirmwareFile>();
        }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public byte ModuleID { get; set; }

        [XmlAttribute]
        public byte TargetNode { get; set; }

        [XmlAttribute]
        public int TargetAddress { get; set; }

        [XmlAttribute]
        public FirmwareVerificationMode VerificationMode { get; set; }

        [XmlAttribute]
        public FirmwareUpdateMethod UpdateMethod { get; set; }

        [XmlAttribute]
        public FirmwareFileType FileType { get; set; }

        [XmlAttribute]
        public string FileRevision { get; set; }

        [XmlAttribute]
        public int SortOrder { get; set; }

        [XmlElement]
        public decimal? MinimumHardwareRevision { get; set; }

        [XmlElement]
        public decimal? MaximumHardwareRevision { get; set; }

        [XmlAttribute]
        public string MinimumSoftwareRevision { get; set; }

        [XmlArray]
        public List<FirmwareFile> FirmwareFiles { get; set; }

        /// <summary>
        /// The revision as modules report it: without a "-label" suffix and surrounding spaces.
        /// </summary>
        public string CheckFileRevisionString(string revision)
        {
            if (string.IsNullOrWhiteSpace(revision))
                return string.Empty;

            revision = revision.Trim();
            return revision.Contains("-") ? revision.Remove(revision.IndexOf("-")) : revision;
        }

        /// <summary>
        /// True when the target's file is newer than the module's software version.
        /// </summary>
        public bool IsTargetFileValid(string moduleSoftwareVersion, string targetFileRevision)
        {
            return CompareRevisions(CheckFileRevisionString(targetFileRevision), CheckFileRevisionString(moduleSoftwareVersion)) > 0;
        }

        /// <summary>
        /// True when the module's hardware lies within the target's hardware range and its software
        /// is at least the target's minimum; an unset limit does not restrict.
        /// </summary>
        public bool IsValidForModuleVersion(decimal hardwareVersion, string softwareVersion)
        {
            if (MinimumHardwareRevision.HasValue && hardwareVersion < MinimumHardwareRevision.Value)
                return false;
            if (MaximumHardwareRevision.HasValue && hardwareVersion > MaximumHardwareRevision.Value)
                return false;
            if (!string.IsNullOrWhiteSpace(MinimumSoftwareRevision)
                && CompareRevisions(CheckFileRevisionString(softwareVersion), CheckFileRevisionString(MinimumSoftwareRevision)) < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Compares dotted revisions part by part as numbers ("1.10" is newer than "1.9"); a
        /// missing revision counts as 0.
        /// </summary>
        public static int CompareRevisions(string left, string right)
        {
            var l = (left ?? "").Split('.');
            var r = (right ?? "").Split('.');
            for (int i = 0; i < Math.Max(l.Length, r.Length); i++)
            {
                int a, b;
                int.TryParse(i < l.Length ? l[i] : "0", out a);
                int.TryParse(i < r.Length ? r[i] : "0", out b);
                if (a != b)
                    return a.CompareTo(b);
            }
            return 0;
        }
    }
}

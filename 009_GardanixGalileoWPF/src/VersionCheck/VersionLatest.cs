/*
 * The outcome of a version check: two up-to-date flags, plus connectivity, which defaults to true.
 */
namespace Gardanix.Galileo.WPF.VersionCheck
{
    public class VersionLatest
    {
        public bool IsApplicationLatest { get; set; }

        public bool IsResourceLatest { get; set; }

        public bool ConnectedToInternet { get; set; } = true;
    }
}

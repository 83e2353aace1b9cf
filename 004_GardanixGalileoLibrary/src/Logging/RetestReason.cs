namespace Gardanix.Galileo.Library.Logging
{
    /// <summary>
    /// Why a machine was tested again (table RetestReason), found by the hash of its text.
    /// </summary>
    public class RetestReason
    {
        public int RetestReasonID { get; set; }
        public string Locale { get; set; }
        public string MD5 { get; set; }
        public string ReasonText { get; set; }
    }
}

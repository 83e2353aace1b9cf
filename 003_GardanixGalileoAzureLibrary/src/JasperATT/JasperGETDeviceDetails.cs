namespace Gardanix.Galileo.Azure.Library.JasperATT
{
    /// <summary>
    /// REST API Response from https://restapi19.att.com/rws/api/v1/devices/ICCID?fields=iccid, status, deviceID (GET)
    /// { "status": "REGISTERED", "deviceID": "unique (enforced) alphanumeric identifier for device", "iccid": "ICCID is only supported (not IMEI) when specifying specific fields e.g. ?fields=iccid, status, deviceID" } Example: 
    /// "iccid": "12345678901234567890123",
    /// "status": "ACTIVATED",
    /// "deviceID": "938-004-600-004-061L"
    /// </summary>
    public class JasperGETDeviceDetails
    {
        /// <summary>
        /// Lowercase names match the JSON fields returned by the lookup.
        /// </summary>
        public string iccid { get; set; }
        public string status { get; set; }
        public string deviceID { get; set; }
    }
}

namespace Gardanix.Galileo.Azure.Library.JasperATT
{

    /// <summary>
    /// REST API Response from https://restapi19.att.com/rws/api/v1/devices/ICCID (PUT)
    /// { "status": "ACTIVATED", "deviceID": "unique (enforced) alphanumeric identifier for device" } Example: 
    /// "status":  "ACTIVATED",
    /// "deviceID": "938-004-600-004-061L"
    /// </summary>
    public class JasperPUTDeviceDetails
    {
        /// <summary>
        /// Serialized as the PUT body; the property names are the wire field names.
        /// </summary>
        public string status { get; set; }
        public string deviceID { get; set; }
    }
}

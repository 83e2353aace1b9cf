/*
 * Maps a device's identity JSON onto string properties through explicit key names: endorsement
 * key, registration id, board id, IMEI, ICCID and package version.
 */
using Newtonsoft.Json;

namespace Gardanix.Galileo.Azure.Library
{
    public class DeviceJsonParameter
    {
        [JsonProperty("EndorsementKey")]
        public string EndorsementKey { get; set; }

        [JsonProperty("RegistrationID")]
        public string RegistrationID { get; set; }

        [JsonProperty("BoardID")]
        public string BoardID { get; set; }

        [JsonProperty("IMEI")]
        public string IMEI { get; set; }

        [JsonProperty("ICCID")]
        public string ICCID { get; set; }

        [JsonProperty("PackageVersion")]
        public string PackageVersion { get; set; }
    }
}

/*
 * Json.NET data shapes: JasperCredential maps a settings document holding a base URL, a devices
 * resource and one username/apikey pair per site, matched by the JSON keys in the attributes.
 * DeviceInfo pairs an ICCID with an IMEI.
 */
using Newtonsoft.Json;

namespace Gardanix.Galileo.Azure.Library.JasperATT
{
    public class JasperCredential
    {
        [JsonProperty("BaseURL")]
        public string BaseURL { get; set; }
        
        [JsonProperty("Resource")]
        public ResourceParameter Resource { get; set; }

        [JsonProperty("Minneapolis")]
        public Credential Minneapolis { get; set; }

        [JsonProperty("Holland")]
        public Credential Holland { get; set; }

        [JsonProperty("China")]
        public Credential China { get; set; }
        
        [JsonProperty("Brazil")]
        public Credential Brazil { get; set; }
        
        [JsonProperty("Netherlands")]
        public Credential Netherlands { get; set; }
        
        /// <summary>
        /// Matching uses this attribute string, not the property name SE, so the JSON key must stay
        /// exactly as written.
        /// </summary>
        [JsonProperty("ServiceEngeering")]
        public Credential SE { get; set; }
    }

    public class ResourceParameter{
        [JsonProperty("Devices")]
        public string Devices { get; set; } 
    }

    public class Credential
    {
        [JsonProperty("username")]
        public string Username { get; set; }

        [JsonProperty("apikey")]
        public string Key { get; set; }
    }

    public class DeviceInfo
    {
        public string ICCID { get; set; }
        public string IMEI { get; set; }
    }
}

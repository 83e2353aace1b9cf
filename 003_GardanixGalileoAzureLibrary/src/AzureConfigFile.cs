/*
 * Configuration shapes mapped to JSON by Newtonsoft: endpoints and keys for each deployment stage,
 * and a flatter primary/secondary device configuration.
 */
using Newtonsoft.Json;
using Gardanix.Galileo.Library;

namespace Gardanix.Galileo.Azure.Library
{
    /// <summary>
    /// Holds one global endpoint plus five stage entries, each mapped from the JSON key of the same
    /// name; a stage missing from the JSON stays null.
    /// </summary>
    public class AzureDPS
    {
        [JsonProperty("GlobalEndpoint")]
        public string GlobalEndpoint { get; set; }

        [JsonProperty("Primary")]
        public AzureResponseMessage Primary { get; set; }

        [JsonProperty("Secondary")]
        public AzureResponseMessage Secondary { get; set; }

        [JsonProperty("Staging")]
        public AzureResponseMessage Staging { get; set; }

        [JsonProperty("Dev")]
        public AzureResponseMessage Dev { get; set; }

        [JsonProperty("DevSecondary")]
        public AzureResponseMessage DevSecondary { get; set; }
    }

    /// <summary>
    /// Endpoint and connection settings for one stage. The JSON key EndpointName fills Name, while
    /// every other property uses its own name as its key.
    /// </summary>
    public class AzureResponseMessage
    {
        [JsonProperty("EndpointName")]
        public string Name { get; set; }

        [JsonProperty("ConnectionString")]
        public string ConnectionString { get; set; }

        [JsonProperty("IotHubEndpoint")]
        public string IotHubEndpoint { get; set; }

        [JsonProperty("IDScope")]
        public string IDScope { get; set; }

        [JsonProperty("IotHubConnectionString")]
        public string IotHubConnectionString { get; set; }

        [JsonProperty("IotHubEventEndpoint")]
        public string IotHubEventEndpoint { get; set; }

        [JsonProperty("SharedAccessKeyName")]
        public string SharedAccessKeyName { get; set; }

        [JsonProperty("SharedAccessKey")]
        public string SharedAccessKey { get; set; }

        [JsonProperty("EntityPath")]
        public string EntityPath { get; set; }
    }

    /// <summary>
    /// Has no JsonProperty attributes, so Newtonsoft matches JSON keys such as
    /// iothub_endpoint_primary to the snake_case property names directly, pairing primary and
    /// secondary values per setting.
    /// </summary>
    public class IrisConfigFile
    {
        public string iothub_endpoint_primary { get; set; }
        public string iothub_endpoint_secondary { get; set; }
        public string id_scope_primary { get; set; }
        public string id_scope_secondary { get; set; }
        public string stage_name_primary { get; set; }
        public string stage_name_secondary { get; set; }
        public string global_dps_endpoint { get; set; }
        public string device_id { get; set; }
    }

}

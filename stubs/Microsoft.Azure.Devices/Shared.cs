// Stand-in for Microsoft.Azure.Devices.Shared: device twins and their property collections.
using System;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    public class TwinCollection
    {
        readonly JObject json;
        DateTime lastUpdated;
        long version;

        public TwinCollection() : this(new JObject()) { }
        public TwinCollection(string twinJson) : this(JObject.Parse(twinJson)) { }
        TwinCollection(JObject json) { this.json = json; lastUpdated = DateTime.UtcNow; }

        /// <summary>A nested object comes back as a collection, a leaf as its value; a missing name throws.</summary>
        public dynamic this[string propertyName]
        {
            get
            {
                var token = json[propertyName] ?? throw new ArgumentOutOfRangeException(propertyName);
                return token is JObject nested ? new TwinCollection(nested) : (object)((JValue)token).Value;
            }
            set
            {
                json[propertyName] = value is TwinCollection tc ? tc.json.DeepClone() : JToken.FromObject(value);
                lastUpdated = DateTime.UtcNow;
                version++;
            }
        }

        public Metadata GetMetadata() => new Metadata(lastUpdated, version);

        internal TwinCollection Copy() => new TwinCollection((JObject)json.DeepClone());

        internal void Merge(TwinCollection patch)
        {
            json.Merge(patch.json);
            lastUpdated = DateTime.UtcNow;
            version++;
        }
    }

    public class Metadata
    {
        public Metadata(DateTime lastUpdated, long lastUpdatedVersion) { LastUpdated = lastUpdated; LastUpdatedVersion = lastUpdatedVersion; }
        public DateTime LastUpdated { get; set; }
        public long? LastUpdatedVersion { get; set; }
    }

    public class TwinProperties
    {
        public TwinCollection Desired { get; set; } = new TwinCollection();
        public TwinCollection Reported { get; set; } = new TwinCollection();
    }

    public class Twin
    {
        public Twin(string deviceId) { DeviceId = deviceId; }
        public string DeviceId { get; set; }
        public string ETag { get; set; }
        public TwinProperties Properties { get; set; } = new TwinProperties();
    }

    public class TwinState
    {
        public TwinState(TwinCollection tags, TwinCollection desiredProperties) { Tags = tags; DesiredProperties = desiredProperties; }
        public TwinCollection Tags { get; set; }
        public TwinCollection DesiredProperties { get; set; }
    }
}

using System;
using Newtonsoft.Json;

namespace ServiceApp.Common.Serializer
{
    /// <summary>
    /// Class used to store objects in data base after serialization.
    /// </summary>
    public class ObjectMap
    {
        /// <summary>
        /// Guid of object.
        /// </summary>
        public Guid VersionId { set; get; }

        /// <summary>
        /// Serialized object.
        /// </summary>
        public string Json { set; get; }
    }
}

using System;
using Newtonsoft.Json;

namespace ServiceApp.Common.Serializer
{
    /// <summary>
    /// Default serializer class.
    /// </summary>
    public class SerializerJsonNet : ISerializer
    {
        /// <summary>
        /// Generic deserializer to deserialize stored string to object.
        /// </summary>
        /// <typeparam name="T">Type to be casted to after deserialization.</typeparam>
        /// <param name="json">String to be deserialized.</param>
        /// <returns>Object from deserializer as cheked type.</returns>
        public T Deserialize<T>(String json) where T : class
        {
            // Default settings are used, so the text "null" gives a null result rather than an
            // exception.
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Overload of deserializer to deserialize stored string to object.
        /// </summary>
        /// <param name="json">String to be deserialized.</param>
        /// <param name="type">Type to be casted to after deserialization.</param>
        /// <returns>Object from deserializer as cheked type.</returns>
        public Object Deserialize(String json, Type type)
        {
            // The caller casts the result; it is an instance of type only if the text holds an
            // object of that shape.
            return JsonConvert.DeserializeObject(json, type);
        }


        /// <summary>
        /// Serialize to string.
        /// </summary>
        /// <param name="obj">Object to be serialzed.</param>
        /// <returns>Serialized object in a string</returns>
        public string Serialize(Object obj)
        {
            // No type names are written, so reading it back needs the type supplied through T or
            // the type argument.
            return JsonConvert.SerializeObject(obj);
        }
    }
}

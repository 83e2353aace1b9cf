using System;

namespace ServiceApp.Common.Serializer
{
    /// <summary>
    /// Interface to be implemented when serializing objects.
    /// </summary>
    public interface ISerializer
    {
        /// <summary>
        /// Serailize object to string.
        /// </summary>
        /// <param name="obj">Object to be serialized.</param>
        /// <returns>Serialized object in form of string.</returns>
        String Serialize(Object obj);

        /// <summary>
        /// Generic method to deserialize string to serialize oject.
        /// </summary>
        /// <param name="json">Serialized result from Serialize function.</param>
        /// <returns>Object of type T</returns>
        T Deserialize<T>(String json) where T : class;

        /// <summary>
        /// Deserialize string to serialize object.
        /// </summary>
        /// <param name="json">Serialized result from Serialize function.</param>
        /// <param name="type">Type of exepted object.</param>
        /// <returns>Object as type</returns>
        Object Deserialize(String json, Type type);
    }
}

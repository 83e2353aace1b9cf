/*
 * Implements ISerializer with XmlSerializer: Serialize writes an object as XML using its runtime
 * type, and both Deserialize overloads parse that XML back, typed either by the generic argument
 * or by a Type given at run time, so the json parameters hold XML here.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace ServiceApp.Common.Serializer
{
    public class SerializerXmlNet : ISerializer
    {
        public T Deserialize<T>(string json) where T : class
        {
            var someClassObject = default(T);
            var reader = new XmlSerializer(typeof (T));

            using (TextReader textReader = new StringReader(json))
            {
                someClassObject = (T) reader.Deserialize(textReader);
            }
            return someClassObject;
        }

        public object Deserialize(string json, Type type)
        {
            object someClassObject;
            var reader = new XmlSerializer(type);

            using (TextReader textReader = new StringReader(json))
            {
                someClassObject = reader.Deserialize(textReader);
            }
            return someClassObject;
        }

        public string Serialize(object obj)
        {
            // Uses the runtime type, so a derived object serializes with its own members; a null
            // obj throws at this call.
            var serializer = new XmlSerializer(obj.GetType());
            var stream = new MemoryStream();

            serializer.Serialize(stream, obj);
            // Rewinds the stream after writing so XmlDocument.Load reads the XML from its start
            // rather than from the end.
            stream.Position = 0;

            var xmlDocument = new XmlDocument();
            xmlDocument.Load(stream);
            return xmlDocument.InnerXml;
        }
    }
}

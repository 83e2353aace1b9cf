/*
 * Saves objects to XML files and loads them back with XmlSerializer.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Gardanix.Galileo.Library.Xml
{
    public class XmlFileSerializer
    {

        public void WriteXml(string path, object obj)
        {
            XmlSerializer serializer = new XmlSerializer(obj.GetType());

            // Creates the folder first when the path names one. A bare file name is written to the
            // working directory, and an existing file is overwritten.
            if(!string.IsNullOrEmpty(Path.GetDirectoryName(path)) && !Directory.Exists(Path.GetDirectoryName(path)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
            }

            using (StreamWriter writer = new StreamWriter(path))
            {
                serializer.Serialize(writer, obj);
                writer.Flush();
            }
        }

        /// <summary>
        /// Returns obj unchanged when the file is missing, so the caller's default stands. The file
        /// is read as typeof(T), not as obj's runtime type.
        /// </summary>
        public T ReadXml<T>(string path, T obj)
        {
            if (File.Exists(path))
            {

                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (StreamReader fileStream = new StreamReader(path))
                {

                    obj = (T)serializer.Deserialize(fileStream);
                }
            }

            return obj;
        }

    }
}

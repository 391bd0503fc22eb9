/*
 * Turns a value into XML text and back with XmlSerializer, building a new serializer on each call.
 * Text written for one type must be read back with the same type.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace CydaNia.Data.ClientTypes.Communications
{
    /// <summary>
    /// Policy ranges and values as XML (lists of allowed values, lists of strings).
    /// </summary>
    public class SerializationHelper
    {
        public string SerializeToXml<T>(T value)
        {
            using (var writer = new StringWriter())
            {
                // The serializer is built for typeof(T), not for the value's runtime type.
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public T DeserializeFromXml<T>(string xml)
        {
            return (T)DeserializeFromXml(xml, typeof(T));
        }

        public object DeserializeFromXml(string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

/*
 * Converts objects to and from XML strings with XmlSerializer, treating empty input as no object
 * in both directions.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace SMSEasyType.Client.BL
{
    /// <summary>
    /// Xml serialization helper
    /// </summary>
    public class XmlSerializeHelperSl
    {
        /// <summary>
        /// Deserializes the specified a_strXML.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="a_strXML">The XML.</param>
        /// <returns></returns>
        public static T Deserialize<T>(string a_strXML)
        {
            // A null or empty string yields default(T), which is null for reference types, instead
            // of a serializer error.
            if (string.IsNullOrEmpty(a_strXML))
            {
                return default(T);
            }

            using (StringReader l_StringReader = new StringReader(a_strXML))
            {
                XmlSerializer l_XmlSerializer = new XmlSerializer(typeof(T));
                return (T)l_XmlSerializer.Deserialize(l_StringReader);
            }
        }

        /// <summary>
        /// Serializes the specified a_Object2Serialize.
        /// </summary>
        /// <param name="a_Object2Serialize">The Object2Serialize.</param>
        public static string Serialize<T>(object a_Object2Serialize)
        {
            // A null object serializes to an empty string, which Deserialize maps back to
            // default(T).
            if (a_Object2Serialize == null)
            {
                return string.Empty;
            }

            StringBuilder l_StringBuilder = new StringBuilder();
            using (StringWriter l_StringWriter = new StringWriter(l_StringBuilder))
            {
                // The serializer is built for T, not for the object's runtime type, so T decides
                // which type is written.
                XmlSerializer l_XmlSerializer = new XmlSerializer(typeof(T));
                l_XmlSerializer.Serialize(l_StringWriter, a_Object2Serialize);
            }

            return l_StringBuilder.ToString();
        }
    }
}

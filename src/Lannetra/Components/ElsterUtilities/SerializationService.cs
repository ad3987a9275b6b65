using System;
using System.IO;
using System.Xml.Serialization;

namespace Lannetra.Components.ElsterUtilities
{
    /// <summary>
    /// Reads the XML answers of the native libraries into their xsd classes.
    /// </summary>
    public static class SerializationService
    {
        /// <summary>
        /// Deserializes the XML text into an object of the given type; null when the text is
        /// null or empty.
        /// </summary>
        public static object Deserialize(string xml, Type type)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return null;
            }

            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}

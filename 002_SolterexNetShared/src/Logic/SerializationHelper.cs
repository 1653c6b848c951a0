/*
 * Generic helpers that turn an object into an XML stream and back with XmlSerializer; reading
 * prohibits DTDs and resolves no external resources.
 */
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Solterex.Net.Shared.Logic
{
    public class SerializationHelper
    {
        public static Stream ObjectToXmlToStream<T>(T subject)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            MemoryStream ms = new MemoryStream();
            xs.Serialize(ms, subject);
            // Rewinds to the first byte so the caller can read the XML immediately; the caller
            // owns the returned stream.
            ms.Position = 0;
            return ms;
        }

        public static T XmlStreamToObject<T>(Stream stream)
        {
            XmlSerializer xs = new XmlSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Prohibit;
            settings.XmlResolver = null;
            using (XmlReader reader = XmlReader.Create(stream, settings))
            {
                object r = xs.Deserialize(reader);
                return (T)r;
            }
        }
    }
}

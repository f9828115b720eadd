using System.IO;
using System.Xml.Serialization;

namespace MelsaRa.SafeErase.FunctionNano
{
    public class Serializer
    {
        /// <summary>
        /// Die XML in dem übergebenen String wird deserialisiert 
        /// und ein entsprechendes Objekt des Typs erstellt.
        /// </summary>
        /// <typeparam name="T">Der Typ des xml-Wurzelknotens</typeparam>
        /// <param name="input">Ein string mit der XML</param>
        /// <returns>Gecastet auf den angegebenen Typ</returns>
        public T Deserialize<T>(string input) where T : class
        {
            // The root element of the XML must match what the serializer expects for T, otherwise
            // deserialization throws.
            var ser = new XmlSerializer(typeof(T));

            using (var sr = new StringReader(input))
            {
                // The cast is exact because the serializer was built for T.
                return (T)ser.Deserialize(sr);
            }
        }

    }
}

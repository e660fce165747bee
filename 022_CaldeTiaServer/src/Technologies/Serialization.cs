/*
 * Writes an object of any type XmlSerializer can handle to a file as XML, and reads it back. Save
 * and Load mirror each other, and each call builds a new serializer for the requested type.
 */
using System.IO;
using System.Xml.Serialization;

namespace CaldeTia.Server.Technologies
{
    public class Serialization
    {
        #region "  serialization & deserialization "
        public static void Save<T>(string filename, T instance)
        {
            var serializer = new XmlSerializer(typeof(T));
            // StreamWriter creates the file or overwrites it, and the finally block closes it even
            // when serialization throws.
            var writer = new StreamWriter(filename);
            try { serializer.Serialize(writer, instance); }
            finally { writer.Close(); }
        }

        /// <summary>
        /// Loads an file and deserializes it.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static T Load<T>(string filename)
        {
            var serializer = new XmlSerializer(typeof(T));
            var reader = new StreamReader(filename);
            var instance = serializer.Deserialize(reader);
            reader.Close();
            return (T)instance;
        }          
        #endregion
    }
}

/*
 * Static helpers that move objects to and from XML files, streams and strings with XmlSerializer,
 * plus an in-memory binary deep clone. The overloads with extratypes pass those types to the
 * serializer so that derived types can be read and written. File saves delete any existing file
 * and write indented XML with "\n" line breaks in Encoding.Default. File loads open the file with
 * FileShare.ReadWrite. The generic overloads serialize by typeof(T), while the object overloads
 * use the instance's runtime type.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Selriza.Windows.Serialization
{

    public static class Xml
    {
        /// <summary>
        /// Reads the whole file through a StreamReader. Types listed in extratypes are accepted
        /// where the XML holds derived types.
        /// </summary>
        public static T LoadTypes<T>(string filename, Type[] extratypes)
        {
            XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T), extratypes);
            TextReader myTextReader = new StreamReader(filename);
            object result = mySerializer.Deserialize(myTextReader);
            myTextReader.Close();
            return (T)result;
        }

        /// <summary>
        /// StreamWriter creates the file or overwrites it. The finally block closes the writer even
        /// when Serialize throws, which can leave a partly written file.
        /// </summary>
        public static void SaveTypes<T>(string filename, T instance, Type[] extratypes)
        {
            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T), extratypes);
            TextWriter myTextWriter = new StreamWriter(filename);
            try
            {
                mySerializer.Serialize(myTextWriter, instance);
            }
            finally
            {
                myTextWriter.Close();
            }
        }

        /// <summary>
        /// Copies the whole object graph by serializing it with BinaryFormatter and reading it
        /// back, so the result shares no references with the original. Every object in the graph
        /// must be binary-serializable, or Serialize throws.
        /// </summary>
        public static object DeepClone(object obj)
        {
            object objResult = null;
            using (var ms = new System.IO.MemoryStream())
            {
                var bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                bf.Serialize(ms, obj);

                // Rewinds the stream so that Deserialize reads from the first byte written.
                ms.Position = 0;
                objResult = bf.Deserialize(ms);
            }
            return objResult;
        }

        public static T FromString<T>(string xml)
        {
            // A null or empty string returns default(T), which is null for reference types,
            // without running the serializer.
            if (string.IsNullOrEmpty(xml)) return default(T);
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlReaderSettings();

            using (var textReader = new StringReader(xml))
            using (var xmlReader = XmlReader.Create(textReader, settings))
            {
                return (T)serializer.Deserialize(xmlReader);
            }
        }

        public static string ToString<T>(T value)
        {
            // Serializes by the static type T, whereas ToStringObject uses the value's runtime
            // type.
            var serializer = new XmlSerializer(typeof(T));
            var settings = new XmlWriterSettings();
            settings.Indent = false;
            // With a StringWriter target, the declaration names the writer's UTF-16 encoding, not
            // this setting.
            settings.Encoding = Encoding.Default;
            // The returned string starts with the XML declaration.
            settings.OmitXmlDeclaration = false;
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    serializer.Serialize(xmlWriter, value);
                }
                return textWriter.ToString();
            }
        }

        //Serialize object to string
        public static string ToStringObject(object value)
        {
            // Calls GetType on value, so a null value throws NullReferenceException.
            var serializer = new XmlSerializer(value.GetType());
            var settings = new XmlWriterSettings();
            settings.Indent = false;
            settings.Encoding = Encoding.Default;
            settings.OmitXmlDeclaration = false;
            using (var textWriter = new StringWriter())
            {
                using (var xmlWriter = XmlWriter.Create(textWriter, settings))
                {
                    serializer.Serialize(xmlWriter, value);
                }
                return textWriter.ToString();
            }
        }

        /// <summary>
        /// Same steps as SaveTypes: the writer is closed in finally, even when serialization fails.
        /// </summary>
        public static void SaveWithTypes<T>(string filename, T instance, Type[] extratypes)
        {
            System.Xml.Serialization.XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T), extratypes);
            TextWriter myTextWriter = new StreamWriter(filename);
            try
            {
                mySerializer.Serialize(myTextWriter, instance);
            }
            finally
            {
                myTextWriter.Close();
            }
        }
        /// <summary>
        /// Same steps as LoadTypes: the extra types let the serializer read derived types.
        /// </summary>
        public static T LoadWithTypes<T>(string filename, Type[] extratypes)
        {
            XmlSerializer mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(T), extratypes);
            TextReader myTextReader = new StreamReader(filename);
            object result = mySerializer.Deserialize(myTextReader);
            myTextReader.Close();
            return (T)result;
        }

        public static void Save<T>(string file, T instance)
        {
            // Null namespaces makes the three-argument overload call the plain Serialize.
            Save<T>(file, instance, null);
        }
        public static void Save<T>(string file, T instance, XmlSerializerNamespaces namespaces)
        {
            // The file is deleted first, then FileMode.Create makes a fresh one.
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            using (Stream stream = File.Open(file, FileMode.Create))
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                // Line breaks are LF only, whatever the platform default is.
                settings.NewLineChars = "\n";
                // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on
                // .NET Core. It also sets the encoding named in the declaration.
                settings.Encoding = Encoding.Default;
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    if (namespaces == null)
                    {
                        serializer.Serialize(writer, instance);
                    }
                    else
                    {
                        // The given namespaces decide the prefixes and xmlns declarations on the
                        // root element.
                        serializer.Serialize(writer, instance, namespaces);
                    }
                }
            }
        }

        /// <summary>
        /// The stream belongs to the caller. Disposing the XmlWriter flushes it, but CloseOutput is
        /// false by default, so the stream stays open.
        /// </summary>
        public static void Save(Stream stream, object instance)
        {
            var settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.NewLineChars = "\n";
            settings.Encoding = Encoding.Default;
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                // The serializer is built from the runtime type, and a null instance throws.
                XmlSerializer serializer = new XmlSerializer(instance.GetType());
                serializer.Serialize(writer, instance);
            }
        }

        public static void Save(string file, object instance)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            using (Stream stream = File.Open(file, FileMode.Create))
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.NewLineChars = "\n";
                settings.Encoding = Encoding.Default;
                using (XmlWriter writer = XmlWriter.Create(stream, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(instance.GetType());
                    serializer.Serialize(writer, instance);
                }
            }
        }

        /// <summary>
        /// A missing file gives a new T() instead of an exception. A file that exists but cannot be
        /// parsed still throws from Load.
        /// </summary>
        public static T LoadOrEmpty<T>(string file) where T : new()
        {
            if (!File.Exists(file))
            {
                return new T();
            }

            return Load<T>(file);
        }

        /// <summary>
        /// Returns an untyped object for the caller to cast. Disposing the reader leaves the stream
        /// open.
        /// </summary>
        public static object Load(Stream stream, Type type)
        {
            using (XmlReader reader = XmlReader.Create(stream))
            {
                XmlSerializer serializer = new XmlSerializer(type);
                return serializer.Deserialize(reader);
            }
        }
        
        public static object Load(string file, Type type)
        {
            // FileShare.ReadWrite lets the file be read while another handle has it open for
            // writing.
            using (Stream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    XmlSerializer serializer = new XmlSerializer(type);
                    return serializer.Deserialize(reader);
                }
            }
        }

        /// <summary>
        /// Typed form of Load(string, Type): the cast to T happens inside.
        /// </summary>
        public static T Load<T>(string file)
        {
            using (Stream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (XmlReader reader = XmlReader.Create(stream))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(T));
                    return (T)serializer.Deserialize(reader);
                }
            }
        }
    }
}

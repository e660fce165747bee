/*
 * Converts objects to and from XML with XmlSerializer via strings, streams or files. The file
 * overloads open the file and pass it to the stream overloads, which dispose the XmlWriter or
 * XmlReader they create.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace CaldeTia.IO
{
	public class Serialization
	{
		/// <summary>
		/// Decodes the string as UTF-8 bytes before deserializing as T.
		/// </summary>
		public static T FromString<T>(string xmlsource)
		{
			var serializer = new XmlSerializer(typeof(T));
			var stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlsource));
			return (T)serializer.Deserialize(stream);
		}

		/// <summary>
		/// Uses the object's runtime type, whereas the other methods use T; the two differ when a
		/// derived instance is passed, and a null target throws.
		/// </summary>
		public static string ToString<T>(T target)
		{
			MemoryStream MS = new MemoryStream();
			XmlSerializer XS = new XmlSerializer(target.GetType());
			XmlWriter output = XmlWriter.Create(MS);
			XS.Serialize(output, target);
			var source = MS.ToArray();
			return Encoding.UTF8.GetString(source, 0, source.Length);
		}

		public static void Save<T>(T target, String filename)
		{
			using (Stream FS = File.Open(filename, FileMode.Create))
			{
				Save<T>(target, FS);
			}
		}

		/// <summary>
		/// Writes indented XML with "\n" line breaks; disposing the XmlWriter flushes it into the
		/// stream.
		/// </summary>
		public static void Save<T>(T target, Stream stream)
		{
			XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
			xmlWriterSettings.Indent = true;
			xmlWriterSettings.NewLineChars = "\n";
			using (XmlWriter output = XmlWriter.Create(stream, xmlWriterSettings))
			{
				XmlSerializer XS = new XmlSerializer(typeof(T));
				XS.Serialize(output, target);
			}
		}

		public static T Load<T>(String filename)
		{
			// FileShare.ReadWrite allows the read while another handle has the file open for
			// writing.
			using (Stream FS = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				return Load<T>(FS);
			}
		}

		public static T Load<T>(Stream stream)
		{
			using (XmlReader input = XmlReader.Create(stream))
			{
				XmlSerializer XS = new XmlSerializer(typeof(T));
				return (T)XS.Deserialize(input);
			}
		}
	}
}

/*
 * Static helpers for escaping attribute values, deflate compression of persistent data and XPath
 * namespace setup.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

namespace ZenbeFen.BaseDefinitions
{
	public class BaseFunctions
	{
		public static string EscapeForXMLAttributeValue(string value)
		{
			if (value == null)
			{
				return "";
			}
			// The ampersand is replaced first, so the entities added by the later replacements are
			// not escaped again.
			return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
		}

		/// <summary>Deflate-compresses the persistent data.</summary>
		public static byte[] CompressData(byte[] data)
		{
			MemoryStream compressed = new MemoryStream();
			// leaveOpen keeps the MemoryStream usable, and disposing the DeflateStream writes the
			// final block before ToArray.
			using (DeflateStream deflate = new DeflateStream(compressed, CompressionMode.Compress, true))
			{
				deflate.Write(data, 0, data.Length);
			}
			return compressed.ToArray();
		}

		public static byte[] DecompressData(byte[] compressedData, int uncompressedLength)
		{
			byte[] data = new byte[uncompressedLength];
			using (DeflateStream inflate = new DeflateStream(new MemoryStream(compressedData), CompressionMode.Decompress))
			{
				int read = 0;
				int count;
				// Read may return fewer bytes than asked, so it repeats until the length is filled
				// or the stream ends. A short stream throws, and bytes beyond the length are not
				// read.
				while (read < uncompressedLength && (count = inflate.Read(data, read, uncompressedLength - read)) > 0)
				{
					read += count;
				}
				if (read != uncompressedLength)
				{
					throw new InvalidDataException("Persistent data is " + read + " bytes instead of " + uncompressedLength);
				}
			}
			return data;
		}

		/// <summary>Binds "x" to the element's namespace and each prefix the element declares.</summary>
		public static void InitializeXMLNSManager(ref XmlNamespaceManager ns, XmlElement element)
		{
			if (element.NamespaceURI != "")
			{
				// XPath has no default namespace, so the element's namespace is reached through
				// the prefix "x", as in "x:Item".
				ns.AddNamespace("x", element.NamespaceURI);
			}
			foreach (XmlAttribute attribute in element.Attributes)
			{
				if (attribute.Prefix == "xmlns" && attribute.Value != "")
				{
					ns.AddNamespace(attribute.LocalName, attribute.Value);
				}
			}
		}
	}
}

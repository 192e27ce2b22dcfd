using System.Collections;
using System.IO;
using System.Xml;

namespace ZenbeFen.BaseDefinitions
{
	/// <summary>
	/// A device type, built from a document holding an fdt:DtmDeviceType element (with
	/// fdt:VersionInformation and fdt:BusCategories); it writes the element back under another
	/// document's element and names the device type's own files in a data folder.
	/// </summary>
	public class DeviceTypeInfo
	{
		internal const string FDTDATATYPES = "x-schema:FDTDataTypesSchema.xml";

		private XmlElement _DeviceType;
		private string _DeviceTypeRev = "";
		private string _DDRev = "0";
		private CLASSIFICATION _ClassificationId = CLASSIFICATION.CLASSIFICATION_UNKNOWN;

		public DeviceTypeInfo(string deviceType)
		{
			XmlDocument document = new XmlDocument();
			document.LoadXml(deviceType);
			_DeviceType = document.GetElementsByTagName("DtmDeviceType", FDTDATATYPES)[0] as XmlElement;
			if (_DeviceType == null)
			{
				throw new XmlException("The document holds no fdt:DtmDeviceType");
			}
		}

		public void GetDeviceTypeInfo(XmlDocument doc, XmlElement parent)
		{
			parent.AppendChild(doc.ImportNode(_DeviceType, true));
		}

		/// <summary>
		/// The files of this device type in the data folder that exist: "name\fileName", then
		/// "name\version\fileName".
		/// </summary>
		public ArrayList SpecificFilePaths(string dtmDataPath, string fileName)
		{
			ArrayList paths = new ArrayList();
			string folder = Path.Combine(dtmDataPath, VersionAttribute("name"));
			foreach (string path in new string[] { Path.Combine(folder, fileName), Path.Combine(Path.Combine(folder, Version), fileName) })
			{
				if (File.Exists(path))
				{
					paths.Add(path);
				}
			}
			return paths;
		}

		public string Version
		{
			get { return VersionAttribute("version"); }
		}

		public string DeviceTypeRev
		{
			get { return _DeviceTypeRev; }
		}

		public string DDRev
		{
			get { return _DDRev; }
		}

		public CLASSIFICATION ClassificationId
		{
			get { return _ClassificationId; }
		}

		public string SetDeviceTypeRev
		{
			set { _DeviceTypeRev = value; }
		}

		public string SetDDRev
		{
			set { _DDRev = value; }
		}

		public CLASSIFICATION SetClassificationId
		{
			set { _ClassificationId = value; }
		}

		private string VersionAttribute(string name)
		{
			XmlElement version = _DeviceType.GetElementsByTagName("VersionInformation", FDTDATATYPES)[0] as XmlElement;
			return version == null ? "" : version.GetAttribute(name);
		}
	}
}

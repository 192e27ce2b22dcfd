using System;
using System.Collections;
using System.Xml;
using ZenbeFen.BaseDefinitions;

namespace CyleNor
{
	/// <summary>
	/// The DTM's parameter document: the device type (with its bus categories) directly under FDT,
	/// the tag, the dataset and storage state, and the dataset's variables. CalculateParameters
	/// fills in vendor, version, date, description and the supported languages.
	/// </summary>
	public class ParameterInfo
	{
		private const string PARAMETERSCHEMA = "x-schema:DTMParameterSchema.xml";

		private CWBaseDTM _DTMModule;
		private STORAGE_STATE _StorageState = STORAGE_STATE.STORAGE_STATE_NONE;
		private DATASET_STATE _DataSetState = DATASET_STATE.STATE_DATASET_NONE;
		private ArrayList _SupportedLanguages = new ArrayList();

		public ParameterInfo(CWBaseDTM DTMModule)
		{
			_DTMModule = DTMModule;
			Tag = "";
			Vendor = "";
			Version = "";
			Description = "";
			Date = DateTime.Today;
		}

		public string Tag { get; set; }
		public string Vendor { get; set; }
		public string Version { get; set; }
		public DateTime Date { get; set; }
		public string Description { get; set; }

		public STORAGE_STATE SetStorageState
		{
			set { _StorageState = value; }
		}

		public DATASET_STATE SetDataSetState
		{
			set { _DataSetState = value; }
		}

		public STORAGE_STATE StorageState
		{
			get { return _StorageState; }
		}

		public DATASET_STATE DataSetState
		{
			get { return _DataSetState; }
		}

		public void AddSupportedLanguage(int languageId)
		{
			_SupportedLanguages.Add(languageId);
		}

		public bool IsSuppLanguage(int languageId)
		{
			return _SupportedLanguages.Contains(languageId);
		}

		/// <summary>Takes the tag of a parameter document that names one; a new tag marks the dataset modified and not saved.</summary>
		public void SetParameterInfo(XmlParameters xmlParameters)
		{
			if (xmlParameters != null && xmlParameters.Tag != null && xmlParameters.Tag != Tag)
			{
				Tag = xmlParameters.Tag;
				SetTransientValidModified();
			}
		}

		/// <summary>The dataset was changed here and is not saved yet.</summary>
		public void SetTransientValidModified()
		{
			_DataSetState = DATASET_STATE.STATE_DATASET_CHANGED;
			_StorageState = STORAGE_STATE.STORAGE_STATE_NONE;
		}

		public string GetParameterInfo()
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "", ""));
			XmlElement fdt = (XmlElement)doc.AppendChild(doc.CreateElement("FDT", PARAMETERSCHEMA));
			fdt.SetAttribute("xmlns:fdt", DeviceTypeInfo.FDTDATATYPES);
			if (_DTMModule.ThisDeviceType != null)
			{
				_DTMModule.ThisDeviceType.GetDeviceTypeInfo(doc, fdt);
			}
			XmlElement device = (XmlElement)fdt.AppendChild(doc.CreateElement("DtmDevice", PARAMETERSCHEMA));
			device.SetAttribute("tag", Tag);
			device.SetAttribute("dataSetState", _DataSetState.ToString());
			device.SetAttribute("storageState", _StorageState.ToString());
			XmlElement variables = (XmlElement)fdt.AppendChild(doc.CreateElement("DtmVariables", PARAMETERSCHEMA));
			if (_DTMModule.BOModule != null)
			{
				foreach (string name in _DTMModule.BOModule.VariableNames)
				{
					XmlElement variable = (XmlElement)variables.AppendChild(doc.CreateElement("DtmVariable", PARAMETERSCHEMA));
					variable.SetAttribute("name", name);
					variable.SetAttribute("value", _DTMModule.BOModule.GetValue(name));
				}
			}
			return doc.OuterXml;
		}
	}
}

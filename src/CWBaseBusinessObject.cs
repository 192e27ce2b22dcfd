using System.Collections;
using System.Resources;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;

namespace CyleNor
{
	/// <summary>
	/// Holds the DTM's dataset: named variables with their values as text. A DTM declares its
	/// variables in InitializeDataSet. While another holds the dataset lock, the dataset is read
	/// only.
	/// </summary>
	public class CWBaseBusinessObject
	{
		private const string CPERSISTPREFIX = "_BO_";

		private CWBaseDTM _DTMModule;
		private CWTracer _Tracer;
		private ArrayList _Names = new ArrayList();
		private Hashtable _Values = new Hashtable();
		private USERLEVEL _UserLevel = USERLEVEL.USERLEVEL_OBSERVER;
		private int _iLockedByOther = 0;
		private bool _bDatasetChanged = false;

		/// <summary>True when the GUI modules do not fit this business object; the DTM then offers no functions.</summary>
		public virtual bool GuiVersionMismatch
		{
			get { return false; }
		}

		/// <summary>True while a device method owns the dataset; no up- or download starts then.</summary>
		public virtual bool IsLockedByMethod
		{
			get { return false; }
		}

		/// <summary>Whether the dataset changed since it was last saved.</summary>
		public bool DatasetChanged
		{
			get { return _bDatasetChanged; }
			set { _bDatasetChanged = value; }
		}

		public USERLEVEL UserLevel
		{
			get { return _UserLevel; }
		}

		public string[] VariableNames
		{
			get { lock (this) return (string[])_Names.ToArray(typeof(string)); }
		}

		public void InitializeComponents(CWBaseDTM DTMModule, CWBaseComm CommModule, CWTracer Tracer)
		{
			_DTMModule = DTMModule;
			_Tracer = Tracer;
		}

		public void ReleaseComponents()
		{
			lock (this)
			{
				_Names.Clear();
				_Values.Clear();
			}
		}

		public void ComponentsConfigured()
		{
			OnConfigured();
		}

		/// <summary>Called once the DTM is configured, before it is parametrised.</summary>
		protected virtual void OnConfigured()
		{
		}

		/// <summary>Starts an empty dataset; a DTM adds its variables here with AddVariable.</summary>
		public virtual void InitializeDataSet(string deviceName)
		{
			lock (this)
			{
				_Names.Clear();
				_Values.Clear();
			}
		}

		protected void AddVariable(string name, string defaultValue)
		{
			lock (this)
			{
				if (!_Values.Contains(name))
				{
					_Names.Add(name);
				}
				_Values[name] = defaultValue;
			}
		}

		/// <summary>The value of a variable, null for an unknown one.</summary>
		public string GetValue(string name)
		{
			lock (this) return (string)_Values[name];
		}

		/// <summary>
		/// Writes a variable; refused for an unknown variable and while another holds the dataset.
		/// A new value marks the dataset modified and not saved.
		/// </summary>
		public bool SetValue(string name, string value)
		{
			lock (this)
			{
				if (!_Values.Contains(name) || _iLockedByOther > 0)
				{
					return false;
				}
				if ((string)_Values[name] == value)
				{
					return true;
				}
				_Values[name] = value;
				_bDatasetChanged = true;
			}
			if (_DTMModule.Parameter != null)
			{
				_DTMModule.Parameter.SetTransientValidModified();
			}
			return true;
		}

		/// <summary>The dataset's variables for the documentation document.</summary>
		public string CreateDocumentationSync(string strModule, DATASET dataSet)
		{
			string strDoc = "";
			foreach (string name in VariableNames)
			{
				strDoc += "<fdt:DtmVariable name=\"" + BaseFunctions.EscapeForXMLAttributeValue(name) + "\" value=\"" + BaseFunctions.EscapeForXMLAttributeValue(GetValue(name)) + "\"/>";
			}
			return strDoc;
		}

		public void SavePersistentData(ResXResourceWriter resxml)
		{
			foreach (string name in VariableNames)
			{
				resxml.AddResource(CPERSISTPREFIX + name, GetValue(name));
			}
		}

		public void LoadPersistentData(Hashtable dict)
		{
			lock (this)
			{
				foreach (string name in _Names)
				{
					if (dict.Contains(CPERSISTPREFIX + name))
					{
						_Values[name] = (string)dict[CPERSISTPREFIX + name];
					}
				}
			}
		}

		/// <summary>Another holds the dataset: it is read only until UnlockDataset.</summary>
		public void LockDataset()
		{
			lock (this) _iLockedByOther++;
		}

		public void UnlockDataset()
		{
			lock (this)
			{
				if (_iLockedByOther > 0)
				{
					_iLockedByOther--;
				}
			}
		}

		public void SetUserLevel(USERLEVEL userLevel)
		{
			_UserLevel = userLevel;
		}

		/// <summary>Takes the known variables of a parameter document; false when it has none.</summary>
		public bool ImportVariables(XmlParameters xmlParameters, EXPORT exportMode)
		{
			int iImported = 0;
			if (xmlParameters != null)
			{
				foreach (string name in xmlParameters.Variables.AllKeys)
				{
					if (SetValue(name, xmlParameters.Variables[name]))
					{
						iImported++;
					}
				}
			}
			if (_Tracer.IsEnabled)
			{
				_Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, iImported + " variables imported");
			}
			return iImported > 0;
		}

		public bool HandleIDtmDocumentation_GetDocumentation(string strXMLFDTFunctionCall, int functionId, ref string strXMLFDTDocumentation)
		{
			strXMLFDTDocumentation = _DTMModule.CreateDocumentation(_DTMModule.DtmDeviceName, functionId.ToString(), DATASET.DATASET_ACTIVE);
			return true;
		}
	}
}

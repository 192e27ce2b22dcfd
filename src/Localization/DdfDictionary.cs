using System;
using ZenbeFen.Tracer;

namespace CyleNor.Localization
{
	/// <summary>
	/// Summary description for DdfDictionary.
	/// LCID 1033 = English - United States
	/// LCID 1031 = German - Germany
	/// </summary>
	public class DdfDictionary : DtmDictionary
	{
		#region private fields

		private CWTracer _tracer = null;
		
		#endregion // private fields

		public DdfDictionary(CWTracer tracer) 
		{
			_tracer = tracer;
		}

		#region abstract function implementation

		public override void LoadDictionary(string strDtmDataPath)
		{
		}

		public override void LoadDeviceTypeDictionary(string dtmDataPath, ZenbeFen.BaseDefinitions.DeviceTypeInfo deviceType)
		{
		}

		public override string DictionaryLookup(string entry) 
		{
			string strReturnValue = entry;
			if (entry.StartsWith("[") && entry.EndsWith("]"))
			{
				strReturnValue = DtmResourceRegistry.GetResourceManager("Literals", this.GetType().Assembly, 1033u, this._tracer).GetString(entry.Trim('[', ']'));
			}
			return strReturnValue;
		}


		#endregion // abstract function implementation
	}
}

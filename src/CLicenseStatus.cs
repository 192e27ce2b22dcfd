using ZenbeFen.Tracer;

namespace CyleNor
{
	public enum enumLicenseStatus
	{
		LICENSE_STATUS_NONE,
		LICENSE_STATUS_DEFAULT,
		LICENSE_STATUS_TEST,
		LICENSE_STATUS_ONLINE,
		LICENSE_STATUS_EVALUATION
	}

	/// <summary>
	/// The licence status line a DTM's GUIs show: ConfigureLicenseStatus sets whether it shows
	/// and its text, which puts it on display at once; SetLicenseStatus shows it again.
	/// </summary>
	public class CLicenseStatus
	{
		private CWBaseDTM _DTMModule;
		private bool _bShowStatus = false;
		private string _strText = string.Empty;
		private string _strDisplayedText = string.Empty;

		public CLicenseStatus(CWBaseDTM DTMModule)
		{
			_DTMModule = DTMModule;
		}

		public bool ShowStatus
		{
			set { _bShowStatus = value; }
		}

		public string Text
		{
			set { _strText = value ?? string.Empty; SetLicenseStatus(); }
		}

		/// <summary>The status line on display; empty when no status is shown.</summary>
		public string DisplayedText
		{
			get { return _strDisplayedText; }
		}

		public void SetLicenseStatus()
		{
			_strDisplayedText = _bShowStatus ? _strText : string.Empty;
			if (_DTMModule.Tracer.IsEnabled)
			{
				_DTMModule.Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Licence status: " + _strDisplayedText);
			}
		}

		public void Dispose()
		{
			_strDisplayedText = string.Empty;
			_DTMModule = null;
		}
	}
}

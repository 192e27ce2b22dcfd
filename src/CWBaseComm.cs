using Jigfdt.Fdt100;
using ZenbeFen.Communication;
using ZenbeFen.Tracer;

namespace CyleNor
{
	/// <summary>
	/// Base of a DTM's communication module: the DTM's bus address and communication reference,
	/// the XML converter of the module's protocol, and the connect, disconnect and online
	/// parameter requests that the derived modules carry out.
	/// </summary>
	public abstract class CWBaseComm
	{
		private CWBaseDTM _DTMModule;
		private CWTracer _Tracer;
		private BaseCommXMLConverter _XMLConverter;
		private string _BusAddress = "";
		private string _CommunicationReference = "";
		private bool _RecoverConnection = false;
		private bool _TriedConnect = false;

		/// <summary>The protocol id the module speaks to its parent communication.</summary>
		protected abstract string ProtocolId { get; }

		public CWTracer Tracer
		{
			get { return _Tracer; }
		}

		public CWBaseDTM DTMModule
		{
			get { return _DTMModule; }
		}

		public DTMConfiguration Configuration
		{
			get { return _DTMModule.Configuration; }
		}

		public BaseCommXMLConverter XMLConverter
		{
			get { return _XMLConverter; }
		}

		public string BusAddress
		{
			get { return _BusAddress; }
			set { _BusAddress = value; }
		}

		public string CommunicationReference
		{
			get { return _CommunicationReference; }
		}

		public string SetCommunicationReference
		{
			set { _CommunicationReference = value; }
		}

		/// <summary>Set when a connection is dropped on purpose to be opened again.</summary>
		public bool RecoverConnection
		{
			get { return _RecoverConnection; }
			set { _RecoverConnection = value; }
		}

		/// <summary>Whether a connect was tried since the DTM was last parametrised.</summary>
		public bool TriedConnect
		{
			get { return _TriedConnect; }
			set { _TriedConnect = value; }
		}

		public abstract ITransactionManager TransactionManager { get; }

		internal abstract void SetCommunication(IFdtCommunication fdtCommunication);

		internal virtual void ReleaseComponents()
		{
			_XMLConverter = null;
		}

		/// <summary>Called when the module knows its DTM, business object and tracer.</summary>
		protected virtual void OnInitialized()
		{
			if (_Tracer.IsEnabled)
			{
				_Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Communication module initialized for protocol " + ProtocolId);
			}
		}

		/// <summary>Called once the DTM is configured, before it is parametrised.</summary>
		protected virtual void OnConfigured()
		{
		}

		/// <summary>A module without a parent communication refuses to connect.</summary>
		public virtual bool ConnectRequest()
		{
			return false;
		}

		public abstract bool ConnectRequest(BaseCommConnectInfo CInfo);

		/// <summary>A module without a parent communication refuses to disconnect.</summary>
		public virtual bool DisconnectRequest()
		{
			return false;
		}

		public abstract bool DisconnectRequest(BaseDisconnectInfo DInfo);

		/// <summary>A module without a parent communication has no online parameters.</summary>
		protected virtual bool HandleIDtmOnlineParameter_DownloadRequest(string invokeId, string parameterPath)
		{
			return false;
		}

		protected virtual bool HandleIDtmOnlineParameter_UploadRequest(string invokeId, string parameterPath)
		{
			return false;
		}

		protected virtual bool HandleIDtmOnlineParameter_CancelAction(string invokeId)
		{
			return false;
		}

		public bool UploadRequest(string invokeId, string parameterPath)
		{
			return HandleIDtmOnlineParameter_UploadRequest(invokeId, parameterPath);
		}

		public bool DownloadRequest(string invokeId, string parameterPath)
		{
			return HandleIDtmOnlineParameter_DownloadRequest(invokeId, parameterPath);
		}

		public bool CancelAction(string invokeId)
		{
			return HandleIDtmOnlineParameter_CancelAction(invokeId);
		}

		public void InitializeComponents(CWBaseDTM DTMModule, CWBaseBusinessObject BOModule, CWTracer Tracer)
		{
			_DTMModule = DTMModule;
			_Tracer = Tracer;
			_XMLConverter = new BaseCommXMLConverter(ProtocolId);
			OnInitialized();
		}

		public void ComponentsConfigured()
		{
			OnConfigured();
		}
	}
}

/*
 * Implements the shared core of a COM-exposed FDT device type manager (DTM). It answers the
 * frame's IDtm, parameter, information, ActiveX, documentation, import/export, event and
 * persistence calls, and hands device-specific work to overridable Handle… methods and to the
 * communication and business-object modules that a subclass attaches through InitializeComponents.
 * Each frame entry point first checks _CurrentState, and only SetState changes it; SetState also
 * fires side effects such as channel connection results and deferred disconnect requests.
 * Persistence writes a ResX dictionary, compresses it and puts a 20-byte header in front; loading
 * accepts that form or a bare ResX payload. Release and release of communication run as jobs on a
 * queue executed by ExecuteCall, with a timed save-request step and a shutdown step that retries.
 * Dataset writes take a counted lock from the container, and the last unlock can be deferred into
 * a container save request that Save later completes.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication.XmlProvider;
using ZenbeFen.JobManager;
using ZenbeFen.Tracer;
using CyleNor.Localization;
using Jigfdt.COMInterop;
using Jigfdt.Fdt100;
using Microsoft.Win32;
using SDKTYPELIBLib.Extension.Localization;



namespace CyleNor
{
	// Abstract Base Class.
	
	public abstract class CWBaseDTM : 
		Jigfdt.Fdt100.IDtm,
		Jigfdt.Fdt100.IDtmParameter,
		Jigfdt.Fdt100.IDtmInformation,
		Jigfdt.Fdt100.IDtmActiveXInformation,
		Jigfdt.Fdt100.IDtmDocumentation,
		Jigfdt.Fdt100.IDtmImportExport,
		Jigfdt.Fdt100.IFdtEvents,
		CWBASEINTERFACESLib.ICWGUIConnProvider,
		Jigfdt.COMInterop.UCOMIPersistStreamInit,
		UCOMIPersistPropertyBag,
		Jigfdt.COMInterop.UCOMIPersist,
		IErrorLogger
	{
		/// <summary>
		/// Every key that SavePersistentData writes itself and LoadPersistentData reads back starts
		/// with this prefix, for example "_DTM_Tag" or "_DTM_BusAddress". Components gets
		/// "_DTM_Components" as its own prefix, which keeps these keys apart from the entries that
		/// BOModule and Handle_SavePersistentData add to the same dictionary.
		/// </summary>
		internal const string CINTERNALPERSISTPREFIX = "_DTM_";
		
		/// <summary>
		/// The four GUID/ProgID pairs are fallbacks. The HandleIDtmActiveXInformation handlers
		/// return the pair matching _Configuration.Container only when Components supplies no value
		/// for the requested function.
		/// </summary>
		private const string GUICONTAINER1_GUID = "D6DA26C0-F84A-4FCF-8BCC-D8B9163A4629";
		private const string GUICONTAINER1_PROGID = "CWBaseDTMGuiContainer.CWGuiContainer";

		private const string GUICONTAINER2_GUID = "E3756265-F823-4AC2-AAE3-005F02CFE4E4";
		private const string GUICONTAINER2_PROGID = "CWBaseDTMGuiContainer.CWGuiContainer2";

		private const string GUICONTAINER3_GUID = "4BE9432C-3C3B-472B-B500-B7A2B87369EC";
		private const string GUICONTAINER3_PROGID = "CWBaseDTMGuiContainer.CWGuiContainer3";

		private const string GUICONTAINER7_GUID = "DCC7F374-2488-4936-898F-515F7077C09F";
		private const string GUICONTAINER7_PROGID = "CWGUICONTAINER.GUIContainer7";
		 
		/// <summary>
		/// Layout of the header: bytes 0-3 hold the preamble 'C','W','1','0', bytes 4-7 the
		/// compressed length, bytes 8-11 the uncompressed length, and bytes 12-19 are zero. For
		/// example, 300 compressed bytes from 1200 uncompressed bytes give a 320-byte buffer with
		/// the payload at offsets 20 to 319.
		/// </summary>
		private const int _ciPersistentHeaderSize = 20; //4-Bytes preamble, 4-Byte compressed payload length, 4-Byte uncompressed payload length, reserve

		private const int _ciPersistentHeaderPreambleFieldLength = 4; 
		private const int _ciPersistentHeaderCompressedSizeFieldLength = 4; 
		private const int _ciPersistentHeaderUnCompressedSizeFieldLength = 4; 

		/// <summary>
		/// Dictionary key looked up through Dict to produce the progress text shown while a failed
		/// shutdown attempt waits for its retry.
		/// </summary>
		private const string _cstrShutdownUserMessage = "[TriggerShutDownMessage]";
		private const string CSAVEDATE = "SAVEDATE";
		
		#region private fields
		
     	/// <summary>
     	/// int.MinValue means the release timer has not started. The first TriggerShutDown job
     	/// replaces it with TickTimerStart, and every retry keeps that value, so the release
     	/// timeout covers all attempts together rather than each one separately.
     	/// </summary>
     	private int _ReleaseTickCounterStart = int.MinValue;
     	  		
     	private DtmDictionary _Dictionary = null;

		/// <summary>
		/// Used as a set of function ids whose ActiveX control is open; values are always null.
		/// OnActiveXChanged maintains it, and CalculateFunctionsInternal rewrites the feature flags
		/// of these ids.
		/// </summary>
		private HybridDictionary _OpenFunctions;

		/// <summary>
		/// Subtracted in TickTimerStart together with the timeout. Both stored and current stamps
		/// carry the same offset, so it cancels out in TickTimerElapsed.
		/// </summary>
		private const int	RELEASETIMEOUTGRACEPERIOD = 20000; // [ms] ... ensures that the releasetimeout is not threatened by a "normal" value

		#endregion // private fields

		#region protected fields

		private InformationInfo _DtmInformation = null;
		private ParameterInfo	_Parameter = null;

		/// <summary>
		/// Set to true by ConfigureLicenseStatus when an expired evaluation license restricts the
		/// user to observer, so SetParameters still accepts writes in that case. Nothing in this
		/// class sets it back to false.
		/// </summary>
		private bool _AllowSetParametersAsObserver = false;
		
		#endregion // protected fields

		#region private fields

		/// <summary>
		/// Written only by SetState; almost every public entry point compares it against a list of
		/// allowed states before doing anything.
		/// </summary>
		private ZenbeFen.BaseDefinitions.FDT_STATE _CurrentState; 
		
		//FDT container interface of the FDT framework
		private IFdtContainer _FDTContainer;
		private string		_DeviceName= "";
		private	string		_AssemblyName= "";

		private CWBaseComm _CommModule;
		private CWBaseBusinessObject _BOModule;
		
		private ZenbeFen.Tracer.CWTracer	_Tracer;
		private DTMConfiguration	_Configuration ;
		private ZenbeFen.BaseDefinitions.FunctionInfo _FunctionInfo; 

		/// <summary>
		/// Directory that holds the DTM assembly. DebugCfg.xml and the dictionaries are read from
		/// here, and SetDtmDataPath can replace it.
		/// </summary>
		private string _DtmDataPath;

		//variables for environment-method
		private int _LanguageId = 1033;
		/// <summary>
		/// Matches the default language id 1033. SetLanguage replaces it through
		/// DDLocalizer.NormalizeLanguageId, and Dict passes it to the localizer.
		/// </summary>
		private string _normalizedLanguage = "|en|";

		private	ZenbeFen.BaseDefinitions.XmlUserInformation	_UserInfo;
		
		private string _SystemTag;  

		private System.Version _AssemblyVersion;
		private string		_SchemaPath;

		// variables of InitNew
		private ZenbeFen.BaseDefinitions.DeviceTypeInfo _DeviceType;

		// variables for "SetReleaseCommRequest"
		private bool _bReleaseCommSignaled = false;
		/// <summary>
		/// _bReleaseCommSignaled is set by PerformPrepareToReleaseCommunication and makes later
		/// SetState transitions request a disconnect or report readiness. _bReleasingComm is set
		/// when that readiness is reported and cleared by ReleaseCommunication. _bReleaseCalled
		/// lets PrepareToRelease queue its job only once.
		/// </summary>
		private bool _bReleasingComm = false;
		private bool _bReleaseCalled = false;

		//variables for PrivateDialog
		private bool _PrivateDialogEnabled;

		//variables for SetCommunication
		private IFdtCommunication _FdtCommunication;

		/// <summary>
		/// Every job this class queues is built with _FdtJobExecuter, so all of them come back into
		/// ExecuteCall, which dispatches on the job's type.
		/// </summary>
		private clsJobManager _JobManager = null;
		private delAsyncJobExecute _FdtJobExecuter = null;

		/// <summary>
		/// True while one TriggerShutDown attempt owns the shutdown; read and written only under
		/// _ShutDownAsyncInProgressSyncObject through GetLockForShutdown and
		/// ReleaseLockForShutdown.
		/// </summary>
		private bool			_bShutDownAsyncInProgress	= false;
		protected object		_ShutDownAsyncInProgressSyncObject = new object();

		// variables for IPersistStreamInit
		private byte[]		_PersistBuffer = null;

		private BaseXmlProvider	_XmlProvider = null;

		private ILicense _uLicense = null;
		private CLicenseStatus _LicenseStatus = null;



		/// <summary>
		/// Serializes Load, Save, GetSizeMax and SavePersistentData. Monitor locks are reentrant,
		/// so SavePersistentData can take it again inside Save.
		/// </summary>
		private object _SyncPersistency = new object();
		/// <summary>
		/// True after GetSizeMax has already built _PersistBuffer. The next Save then writes that
		/// buffer without serializing again and resets the flag.
		/// </summary>
		private bool	_bPersistRead = false;

		/// <summary>
		/// One-shot timer started when a save request is sent during release. If the container has
		/// not saved within 2000 ms, _bIgnoreSaveRequest is set and release goes on without saving.
		/// </summary>
		private System.Threading.Timer _TimeOut4SaveRequest = null;
		private bool _bIgnoreSaveRequest = false;

		/// <summary>
		/// Count of dataset locks that the container reports for other holders
		/// (OnLockDataSet/OnUnlockDataSet). While it is above zero, LockDataset and UnlockDataset
		/// do nothing.
		/// </summary>
		private int _iIsDatasetLocked = 0;
		/// <summary>
		/// Nesting count of this DTM's own dataset lock. The container is asked for the lock only
		/// on the 0→1 step and asked to unlock only on the 1→0 step.
		/// </summary>
		private int _iHasDatasetLock = 0;
		/// <summary>
		/// Set when the last UnlockDataset turns into a save request instead of an unlock. Save or
		/// the property-bag Save clears it and then drops the final lock count.
		/// </summary>
		private bool _bIsUnlockSequenceExpected = false;
		private object _SyncLocking = new object();

		//Packages

		private ProgressManager _ProgressManager = null;

		private PacTopology _PacTopology = null;
		private PacEvents _PacEvents = null;
		private PacDelegates _PacDelegates = null;
		private PacDialog _PacDialog = null;

		private PacBulkData _PacBulkData = null;
		private PacActiveX _PacActiveX = null;

		private PacResource _PacResource = null;

		private ComponentManager _PacComponents = null;

		private PacAuditTrail _PacAuditTrail = null;

		/// <summary>
		/// Created lazily by IErrorLogger.ErrorLog and dropped by Clear. It collects the text that
		/// ReleaseComponents copies from ComponentManager when a release fails.
		/// </summary>
		private ArrayList _ErrorLog = null;

		#endregion // private fields


		/// <summary>
		/// Native helper used only by GetDFOPath, which catches DllNotFoundException so a missing
		/// library does not stop the directory from being created.
		/// </summary>
		[DllImport("GrantFileAccess",EntryPoint = "GrantEveryoneFullAccess")]
		public static extern bool GrantEveryoneFullAccess(string pathName);
		
		/// <summary>
		/// Constructor of AbstractBaseClass 
		/// </summary>
		public CWBaseDTM()
		{
			string strAssemblyFullName = this.GetType().Assembly.FullName;
			_AssemblyName = strAssemblyFullName.Substring(0,strAssemblyFullName.IndexOf(","));

			System.Reflection.Assembly assembly = this.GetType().Assembly;
			
			if (assembly != null) 
			{
				System.Reflection.AssemblyName assemblyName = assembly.GetName();
				if (assemblyName != null)
				{
					_AssemblyVersion = assemblyName.Version;
				}
			}

			//find data path
			_DtmDataPath = this.GetType().Assembly.Location;
			// Cuts the location at the last directory separator, for example "C:\Dtm\MyDtm.dll"
			// gives "C:\Dtm".
			_DtmDataPath = _DtmDataPath.Substring(0,_DtmDataPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar));

			// create the tracer
			_Tracer = new ZenbeFen.Tracer.CWTracer();


			string strDebugCfg = System.IO.Path.Combine(_DtmDataPath, "DebugCfg.xml");
			
			// The tracer is set up before everything else because SetState and the later steps
			// trace through it.
			_Tracer.Initialize(AssemblyName, strDebugCfg);
			_Tracer.Trace(ZenbeFen.Tracer.TRACE_MODULE.CW_COMPONENT,ZenbeFen.Tracer.TRACE_LEVEL.TL_DEBUG,"CWBaseDtm created on Thread " + AppDomain.GetCurrentThreadId());


			// Records State_NONE as the starting state. This already raises
			// Delegates.OnStateChange, which creates the delegates package.
			SetState(FDT_STATE.State_NONE);

			_CommModule = null;
			_BOModule = null;
			_OpenFunctions= new HybridDictionary();

			_Configuration = new DTMConfiguration();

			// start "FDTJob" queue
			_JobManager = CreateJobManager();
			// CreateJobManager is virtual and runs inside the base constructor, so an override
			// runs before the derived class's constructor body has set its own fields.
			_JobManager.Initialize(new JobManagerLogger(_Tracer));
			
			// The delegate is wrapped once and shared by all jobs this class queues.
			_FdtJobExecuter = new delAsyncJobExecute(ExecuteCall);

			//create UserInfo using a XmlProvider			
			_XmlProvider = new BaseXmlProvider(this);
			// The base dictionary is loaded from the data path now; OnDeviceTypeChanged adds the
			// device-type part once a device type is known.
			_Dictionary = new DdfDictionary(_Tracer);
			_Dictionary.LoadDictionary(_DtmDataPath);

			_ProgressManager = new ProgressManager();
		}
     	
		/// <summary>
		/// The finalizer only drops the tracer reference; components are released by
		/// ReleaseComponents during the shutdown job.
		/// </summary>
		~CWBaseDTM()
		{
			_Tracer = null;
		}

		#region public properties

		public ZenbeFen.BaseDefinitions.FDT_STATE CurrentState
		{
			get{return _CurrentState;}
		}
		
		// Properties for CWGuiModule
		protected internal IFdtContainer FdtContainer 
		{
			get {return _FDTContainer;}
		}		
		
		// Properties for child DTM
		public CWBaseComm CommModule
		{
			get{return _CommModule;}
		}
		public CWBaseBusinessObject BOModule
		{
			get{return _BOModule;}
		}
		public ZenbeFen.Tracer.CWTracer Tracer
		{
			get{return _Tracer;}
		}
		public DTMConfiguration Configuration
		{
			get{return _Configuration;}
		}
		// DTM Info
		public InformationInfo DtmInformation
		{
			get{return _DtmInformation;}
		}
		// Parameter
		public ParameterInfo Parameter
		{
			get{return _Parameter;}
		}
		public ZenbeFen.BaseDefinitions.FunctionInfo Functions
		{
			get{return _FunctionInfo;}
		}
		public string DtmDataPath
		{
			get{return _DtmDataPath;}
		}

		/// <summary>
		/// Trailing backslashes are removed before the dictionary is reloaded, for example
		/// "C:\Data\\" becomes "C:\Data".
		/// </summary>
		internal string SetDtmDataPath
		{
			set 
			{
				this._DtmDataPath = value.TrimEnd('\\');
				_Dictionary.LoadDictionary(this._DtmDataPath);
			}
		}

		public ZenbeFen.BaseDefinitions.XmlUserInformation UserInfo
		{
			get{return _UserInfo;}
		}
		public string SystemTag
		{
			get{return _SystemTag;}
		}

		public string DtmDeviceName
		{
			get{return _DeviceName;}
		}

		internal string SetDtmDeviceName
		{
			set{_DeviceName = value;}
		}




		/// <summary> return the DTM assembly name</summary>
		public string AssemblyName
		{
			get	{ return _AssemblyName; }
		}

		public System.Version AssemblyVersion
		{
			get	{ return _AssemblyVersion; }
		}

		public virtual string DTMVersion
		{
			get	{ return _AssemblyVersion.ToString(4); }
		}
		
		/// <summary>
		/// _DeviceType is set only by HandleIDtm_InitNew or by LoadPersistentData when a device
		/// type was stored.
		/// </summary>
		public string DeviceTypeVersion
		{
			get	{ return _DeviceType.Version; }
		}
		
		// return the xmlschemapath name informed by the FDT container
		public string XMLSchemaPath
		{
			get
			{ 
				return _SchemaPath; 
			}
		}

		public ZenbeFen.BaseDefinitions.DeviceTypeInfo ThisDeviceType
		{
			get { return _DeviceType; }
		}

		/// <summary>
		/// Combines the frame's flag from PrivateDialogEnabled with a check that no upload or
		/// download is running.
		/// </summary>
		public bool IsPrivateDialogEnabled
		{
			get
			{
				return (_PrivateDialogEnabled && !Events.IsUpDownloadActive());
			}
		}
			
		internal IFdtCommunication FdtCommunication
		{
			get {return _FdtCommunication;}
			set{_FdtCommunication = value;}
		}
	
		public int LanguageId
		{
			get
			{
				return (_LanguageId);
			}
		}


		// ReleaseCommSignaled-property
		internal bool ReleaseCommSignaled
		{
			get {return _bReleaseCommSignaled;}
			set{_bReleaseCommSignaled = value;}
		}

		// ReleasingComm-property
		internal bool ReleasingComm
		{
			get {return _bReleasingComm;}
		}

		// ReleaseCalled-property
		internal bool ReleaseCalled
		{
			get {return _bReleaseCalled;}
		}

		public clsJobManager JobManager
		{
			get { return _JobManager;}
		}

		internal delAsyncJobExecute FdtJobExecuter
		{
			get { return _FdtJobExecuter;}
		}

		// License
		public ILicense License
		{
			get { return _uLicense; }
			set { _uLicense = value; }
		}

		public CLicenseStatus LicenseStatus
		{
			get { return _LicenseStatus; }
			set { _LicenseStatus = value; }
		}

		public DtmDictionary Dictionary
		{
			get { return _Dictionary; }
		}

		public ProgressManager ProgressManager
		{
			get { return _ProgressManager; }
		}

		#endregion // public properties

		/// <summary>
		/// Clears the shutdown flag. TriggerShutDownAsync calls it before queueing the next
		/// attempt, and the exception path of the shutdown job calls it too.
		/// </summary>
		private void ReleaseLockForShutdown()
		{			
			lock(_ShutDownAsyncInProgressSyncObject)
			{
				_bShutDownAsyncInProgress = false;	
			}
		}
		
		/// <summary>
		/// Test-and-set under the sync object: only the caller that switches the flag from false to
		/// true gets true. A second concurrent attempt gets false, is traced and does nothing.
		/// </summary>
		private bool GetLockForShutdown()
		{			
			bool bLockGrantedForShutdown;
			
			lock(_ShutDownAsyncInProgressSyncObject)
			{
				bLockGrantedForShutdown = !_bShutDownAsyncInProgress;	
				if(!_bShutDownAsyncInProgress) _bShutDownAsyncInProgress = true;	
			}

			if (!bLockGrantedForShutdown)
				Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Shutdownlock was requested but shutdown was already in progress.");
					
			return bLockGrantedForShutdown;
		}

		/// <summary>
		/// Default job manager for the FDT job queue. Subclasses can override it to supply another
		/// manager; it runs during base construction.
		/// </summary>
		protected virtual clsJobManager CreateJobManager()
		{
			return new clsJobManager(false, -1, this.GetType(), this.AssemblyName) ;
		}

		#region public methods

		/// <summary>
		/// Returns the error logger of this DTM
		/// </summary>
		/// <returns>IErrorLogger interface </returns>
		public IErrorLogger IErrorLogger
		{
			get { return this; }
		}

		public string GetCurrentLangIdString()
		{
			return GetLangStringFromLangId(_LanguageId);
		}

		/// <summary>
		/// Converts a Windows culture id to its two-letter ISO code, for example 1033 gives "en"
		/// and 1031 gives "de". CultureInfo throws for an id it does not know.
		/// </summary>
		public string GetLangStringFromLangId(int langId)
		{
			System.Globalization.CultureInfo cultureInfo = new System.Globalization.CultureInfo(langId);
			return cultureInfo.TwoLetterISOLanguageName;
		}

		/// <summary>
		/// Looks up the key in the loaded dictionaries, then picks the text for the current
		/// normalized language.
		/// </summary>
		public string Dict(string key)
		{
			string strEntry = _Dictionary.DictionaryLookup(key);
			return DDLocalizer.Localize(strEntry, _normalizedLanguage);
		}

		public virtual string GetGuiModuleHostProgID()
		{
			return null;
		}

		/// <summary>
		/// Needed by the Device Builder to get all Functions of the DTM for specific operationstates.
		/// Calls the function FktXmlDocument to fill the returned string
		/// </summary>
		/// <param name="operationState">String of XML doc with OperationState, see FDT spec </param>
		/// <returns>XML doc string representing the functions available in specific operation state, see FDT spec </returns>
		public string GetFunctions(string operationState) 
		{
			// Entry and exit are logged through LogHelper only when normal-level DTM tracing is
			// on, so callContext stays null otherwise.
			CWBaseDefinitions.CallContext callContext = null;
			if ((Tracer!= null) && Tracer.CheckTraceLevel(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL))
			{
				object[] args = new object[]{operationState};
				callContext = CWBaseDefinitions.LogHelper.OutCallPre(Tracer, TRACE_MODULE.CW_DTM,TRACE_LEVEL.TL_NORMAL,null,typeof(IDtm),"GetFunctions",args);
			}

            string sXmlFktInfo = "";
			// When BOModule reports a GUI version mismatch, the whole block is skipped and the
			// frame receives an empty string, not the empty Functions document.
			if (!this.BOModule.GuiVersionMismatch)
			{
				try
				{
					if(_CurrentState == FDT_STATE.State_CONFIGURED 
						|| _CurrentState == FDT_STATE.State_PARAMETRISED 
						|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
                        || _CurrentState == FDT_STATE.State_ONLINE
						|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED
						|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING
						|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING)
					{
						//create operationState
						ZenbeFen.BaseDefinitions.XmlOperationState xmlOperationState = null;
						// If the operation-state XML cannot be parsed, the result stays empty and
						// is replaced by the empty Functions document below.
						if(null != (xmlOperationState = _XmlProvider.GetInstance4OperationState(operationState)))
						{
							if(!HandleIDtm_GetFunctions(xmlOperationState.OperationState, ref sXmlFktInfo) || sXmlFktInfo=="")
							{
								sXmlFktInfo = "<?xml version=\"1.0\" ?><FDT xmlns=\"x-schema:DTMFunctionsSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\" >        <Functions label=\"Functions\" fdt:name=\"\" help=\"\"/></FDT>";
							}
						}
					}
					// Covers states outside the list as well as an empty result, so in those cases
					// the frame receives a valid, empty Functions document.
					if(sXmlFktInfo == "")
					{
						sXmlFktInfo = "<?xml version=\"1.0\" ?><FDT xmlns=\"x-schema:DTMFunctionsSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\" >        <Functions label=\"Functions\" fdt:name=\"\" help=\"\"/></FDT>";
					}
				}
				catch(Exception ex)
				{
					Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
					sXmlFktInfo = "<?xml version=\"1.0\" ?><FDT xmlns=\"x-schema:DTMFunctionsSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\" >        <Functions label=\"Functions\" fdt:name=\"\" help=\"\"/></FDT>";
				}
			}
			if ((Tracer!= null) && Tracer.CheckTraceLevel(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL))
			{
				CWBaseDefinitions.LogHelper.OutCallPost(Tracer,TRACE_MODULE.CW_DTM,TRACE_LEVEL.TL_NORMAL, callContext,sXmlFktInfo);
			}
			return sXmlFktInfo;
		}

		/// <summary>
		/// Accepted only in the listed states. Returns true for any supported language, even when
		/// it is already active. A real change updates the id and normalized language, notifies the
		/// delegates, and rebuilds the function list with a frame notification.
		/// </summary>
		public bool SetLanguage(int languageId)
		{
			Tracer.TraceIn();
			bool bLanguageSupported = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED_TRIGGERED
					|| _CurrentState == FDT_STATE.State_PREPARED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE )
				{
					if(Parameter.IsSuppLanguage(languageId))
					{
						bLanguageSupported = true;
						if(_LanguageId != languageId)
						{
							if (Tracer.IsEnabled)
							{
								Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "SetLanguage to " + languageId.ToString());
							}
							this._LanguageId = languageId;
							// The normalized form is derived from the two-letter ISO code of the
							// new id, so Dict picks texts for the new language from now on.
							this._normalizedLanguage = DDLocalizer.NormalizeLanguageId(GetCurrentLangIdString());
							Delegates.OnLanguageIdChange(languageId);
							RecalculateFunctions(true);
						}
						else if (Tracer.IsEnabled)
						{
							Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "Language is already set to " + languageId.ToString() + " -> no action");
						}
					}
					else if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "Language " + languageId.ToString() + " is not supported");
					}
					// Runs in every accepted state, whether or not the language changed or is
					// supported, so the license status label is resolved again.
					ConfigureLicenseStatus();
					if (LicenseStatus != null)
					{
						LicenseStatus.SetLicenseStatus();
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.SetLanguage(" + languageId.ToString() + ") returns :" + bLanguageSupported.ToString());
			Tracer.TraceOut();
			return bLanguageSupported;
		}

		/// <summary>
		/// Configure the Method for FDT Frame.
		/// </summary>
		/// <param name="userInfo">String of XML with UserInfo, see FDT Spec</param>
		/// <returns>True, if config is possible in current state.</returns>
		public bool Config(string userInfo) 
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.Config called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				// Config is accepted only in CONFIGURED. The frame's user information must parse,
				// and the license check in SetUserInfoAndCheckLicense must pass. After that the
				// DTM moves to PARAMETRISED and tells the frame its functions changed.
				if(_CurrentState == FDT_STATE.State_CONFIGURED)
				{
					ZenbeFen.BaseDefinitions.XmlUserInformation xmlUserInfo;
					if(null != (xmlUserInfo = _XmlProvider.GetInstance4UserInformation(userInfo)))
					{
						bRetVal = SetUserInfoAndCheckLicense(xmlUserInfo);
						if (bRetVal)
						{							
							bRetVal = HandleIDtm_Config(userInfo);
							SetState(FDT_STATE.State_PARAMETRISED);
							Events.OnFunctionChanged();
						}
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.Config(" + userInfo + ") returns :" + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}
		
		/// <summary>
		/// Release the used Communication for FDT Frame.
		/// </summary>
		/// <returns>True, if release communication is possible in current state.</returns>
		public bool ReleaseCommunication()
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.ReleaseCommunication called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				// Only PARAMETRISED_TRIGGERED can release. The comm module drops its communication
				// before the handler clears _FdtCommunication; on success the DTM returns to
				// PARAMETRISED. _bReleasingComm is cleared whatever the handler returns.
				if(_CurrentState == FDT_STATE.State_PARAMETRISED_TRIGGERED)
				{
					_bReleaseCommSignaled = false;
					if(_CommModule != null)
					{
						_CommModule.SetCommunication(null);
					}
					bRetVal = HandleIDtm_ReleaseCommunication();
					if(bRetVal) SetState(FDT_STATE.State_PARAMETRISED);
					_bReleasingComm =false;
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.ReleaseCommunication() returns " + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Prepare the DTM to be deleted
		/// </summary>
		/// <returns>True, if Prepare to delete is possible in current state.</returns>
		public bool PrepareToDelete()
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToDelete called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				// Deletion is refused while any ActiveX control of this DTM is still open.
				if(_CurrentState == FDT_STATE.State_PARAMETRISED 
					&& ActiveX.NumberOfOpenControls() == 0)
				{
					bRetVal = HandleIDtm_PrepareToDelete();
					if (bRetVal) SetState(FDT_STATE.State_PARAMETRISE_RELEASEABLE);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToDelete() returns " + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// The DTM creates its necessary data for a new instanciation.
		/// </summary>
		/// <param name="deviceType">String of XML devicetype, see FDT spec</param>
		/// <returns>True, if initNew is possible in current state.</returns>
		public bool InitNew(string deviceType)
		{ 			
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.InitNew called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				// PREPARED is the state reached after COM InitNew and Environment; this path
				// creates a new instance from a device-type description.
				if(_CurrentState == FDT_STATE.State_PREPARED)
				{
					bRetVal = HandleIDtm_InitNew(deviceType);
					// The device-type dictionary is reloaded even when the handler fails, because
					// the handler may already have replaced _DeviceType.
					OnDeviceTypeChanged();
					if (bRetVal)
					{
						if (this.BOModule != null)
						{
							try
							{
								// A new ParameterInfo starts with no storage and no dataset state.
								// Errors while initializing the dataset are reported to the frame,
								// but the DTM still moves to CONFIGURED.
								_Parameter = new ParameterInfo(this);
								Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_NONE;
								Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_NONE;

								this.BOModule.InitializeDataSet(_DeviceName);
								CalculateParameters(ref _Parameter);
							}
							catch(Exception ex)
							{
								Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
								Events.OnErrorMessage("Error while initializing dataset: \n" + ex.Message);
							}
						}
						// After CONFIGURED, an observer user information is installed until the
						// frame calls Config with the real user.
						SetState(FDT_STATE.State_CONFIGURED);
						SetUserInfoToObserverAndCheckLicense();
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.InitNew(" + deviceType + ") returns " + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Accepted in PREPARED, PARAMETRISED and PARAMETRISE_RELEASEABLE, and also in CONFIGURED
		/// when a license object exists and reports unlicensed. Only the first accepted call queues
		/// the job and returns true. The real release runs later in ExecuteCall.
		/// </summary>
		public bool PrepareToRelease()
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToRelease called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			
			bool retVal = false;

			try
			{
				if(_CurrentState == FDT_STATE.State_PREPARED
					|| _CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_PARAMETRISE_RELEASEABLE
					|| (_CurrentState == FDT_STATE.State_CONFIGURED 
					    && _uLicense != null 
					    && _uLicense.IsLicensed == false))
				{
					if(_bReleaseCalled == false)
					{
						
						_bReleaseCalled = true;
						_JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobPrepareToRelease(_FdtJobExecuter));
						retVal = true;
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToRelease returns " + retVal.ToString());
			Tracer.TraceOut();
			return retVal;
		}


		/// <summary>
		/// From FREE (new instance) the DTM moves to PREPARED. From DATA_ADDED (after Load) it
		/// calculates parameters, moves straight to CONFIGURED and gets the observer user
		/// information. HandleIDtm_Environment fails for an empty system tag or a null container.
		/// </summary>
		public bool Environment(string systemTag, IFdtContainer container)
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.Environment called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_FREE || _CurrentState == FDT_STATE.State_DATA_ADDED)
				{
					bRetVal = HandleIDtm_Environment(systemTag, container);
					if (bRetVal)
					{
						if(_CurrentState == FDT_STATE.State_DATA_ADDED)
						{
							CalculateParameters(ref _Parameter);
							SetState(FDT_STATE.State_CONFIGURED);
							
							SetUserInfoToObserverAndCheckLicense();
						}
						else
						{
							SetState(FDT_STATE.State_PREPARED);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}

			if (bRetVal)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.Environment: systemTag='" + systemTag + "'");
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// The handler can veto the release; otherwise the result is whether the job was queued.
		/// The work itself runs in PerformPrepareToReleaseCommunication on the job queue.
		/// </summary>
		public bool PrepareToReleaseCommunication()
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToReleaseCommunication called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_ONLINE_CONNECTING  
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED  
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE )
				{
					if( HandleIDtm_PrepareToReleaseCommunication())
					{
						bRetVal = _JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobPrepareToReleaseCommunication(_FdtJobExecuter));
					}				
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrepareToReleaseCommunication returns " + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Sets the release flag and then acts on the current state. CONNECTED and DFU_ONLINE
		/// request a disconnect, and SetState reports readiness once DISCONNECTING reaches
		/// PARAMETRISED_TRIGGERED. ONLINE reports readiness at once. CONNECTING and DISCONNECTING
		/// only keep the flag for a later transition. Only the disconnect path can return true.
		/// </summary>
		private bool PerformPrepareToReleaseCommunication()
		{
			bool retVal = false;

			if(_CurrentState == FDT_STATE.State_ONLINE_CONNECTING  
				|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
				|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
				|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
				|| _CurrentState == FDT_STATE.State_ONLINE )
			{
				_bReleaseCommSignaled = true;

				if(_CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE)
				{
					retVal = _CommModule.DisconnectRequest();				
				}
				else if(_CurrentState == FDT_STATE.State_ONLINE)
				{
					OnPreparedToReleaseCommunication();
				}
			}

			return retVal;
		}

	
		/// <summary>
		/// Accepted in PARAMETRISED and in the online states; the default handler just stores the
		/// flag that IsPrivateDialogEnabled reads.
		/// </summary>
		public bool PrivateDialogEnabled(bool enabled)
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrivateDialogEnabled called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					bRetVal = HandleIDtm_PrivateDialogEnabled(enabled);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.PrivateDialogEnabled(" + enabled.ToString() +") returns " + bRetVal.ToString());
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Accepted only in PARAMETRISED and only when there is no license object or it allows
		/// online work. A handler success without a comm module is turned into false. On success
		/// the DTM moves to PARAMETRISED_TRIGGERED and connects at once when DirectConnect is
		/// configured or an online dialog is open.
		/// </summary>
		public bool SetCommunication(IFdtCommunication communication)
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_PARAMETRISED) 
				{
					if (_uLicense == null || _uLicense.OnlineAllowed)
					{
						bRetVal = HandleIDtm_SetCommunication(communication);
						if (bRetVal)
						{
							if(_CommModule != null)
							{
								_CommModule.SetCommunication(communication);
								SetState(FDT_STATE.State_PARAMETRISED_TRIGGERED);
								if(_CommModule.Configuration.DirectConnect || ActiveX.IsOnlineDialogOpened) 
								{
									_CommModule.ConnectRequest();
								}
							}
							else { bRetVal = false; }
						}
					}
					else
					{
						Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Online operation is not licensed");
						OperationNotLicensed(LICENSE_OPERATION.LICENSE_OPERATION_ONLINE);
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			return bRetVal;
		}


		public bool InvokeFunctionRequest(string invokeId, string functionCall) 
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					// -1 stands for "no functionId attribute". A non-numeric attribute makes
					// Convert throw, and the outer catch then returns false.
					Int32 nFunctionId = -1;

					ZenbeFen.BaseDefinitions.XmlSeeker xpaFunctionCall = new ZenbeFen.BaseDefinitions.XmlSeeker(functionCall);
					System.Xml.XmlNode xnFunctionId= xpaFunctionCall.SelectSingleNode("//x:FDT/x:FDTFunctionCall/@func:functionId");
					if(null!=xnFunctionId)
					{
						nFunctionId = System.Convert.ToInt32(xnFunctionId.Value);
					}

					ZenbeFen.BaseDefinitions.FunctionInfo.FunctionEntry fct = Functions.GetFunctionEntry(System.Convert.ToInt32(nFunctionId));
					// A function entry that exists but is unlicensed is reported, and its
					// invocation is closed through OnInvokedFunctionFinished, while the call
					// itself returns false. A missing entry (fct null) goes on to the handler.
					if (fct != null && !fct.IsLicensed)
					{
						OperationNotLicensed(LICENSE_OPERATION.LICENSE_OPERATION_FUNCTION);
						Events.OnInvokedFunctionFinished(invokeId, true);
					}
					else
					{							
						bRetVal = HandleIDtm_InvokeFunctionRequest(invokeId, nFunctionId, functionCall);
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Returns the entry from the current function list; _FunctionInfo is null after
		/// ReleaseComponents and before the first calculation.
		/// </summary>
		public ZenbeFen.BaseDefinitions.FunctionInfo.FunctionEntry GetFunctionInfo(int functionId)
		{
			return _FunctionInfo.GetFunctionEntry(functionId);
		}


		public bool SetParameters(string parameterPath, string FdtXmlDocument) 
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{	
					// Observers may not write, except after an expired evaluation license has set
					// _AllowSetParametersAsObserver.
					if(UserInfo.UserLevel!=ZenbeFen.BaseDefinitions.USERLEVEL.USERLEVEL_OBSERVER || _AllowSetParametersAsObserver)
					{
						// The handler runs only inside a successful dataset lock, and its
						// exceptions are caught here so UnlockDataset follows every successful
						// lock. If the lock fails, the call returns false without writing.
						if(LockDataset())
						{
							try
							{
								bRetVal = HandleIDtmParameter_SetParameters(parameterPath, FdtXmlDocument);
							}
							catch(Exception ex)
							{
								Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
							}

							UnlockDataset();
						}

					}
					else
					{
						if(Tracer.IsEnabled)
						{
							Tracer.Error(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL, "SetParameters: Cannot write parameters if Userlevel is Observer");
						}
						bRetVal = false;
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		public string GetParameters(string parameterPath)
		{
			Tracer.TraceIn();
			string sXmlParameterInfo = "<?xml version=\"1.0\" ?><FDT></FDT>";
			try
			{
				if(_CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{	
					// A handler that returns false or leaves the string empty falls back to the
					// document built by ParameterInfo, or to an empty FDT document when no
					// ParameterInfo exists.
					if(!HandleIDtmParameter_GetParameters(parameterPath, ref sXmlParameterInfo) || sXmlParameterInfo == "")
					{
						if(_Parameter!=null)
						{
							sXmlParameterInfo =	_Parameter.GetParameterInfo();
						}
						else
						{
							sXmlParameterInfo = "<?xml version=\"1.0\" ?><FDT></FDT>";
						}
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			return sXmlParameterInfo;
		}

		public string GetInformation() 
		{
		
			Tracer.TraceIn();
			string sXmlDtmInfo = "";
			try
			{
				// Works in every state. The information object is created once and passed to the
				// subclass for filling on each call.
				if(_DtmInformation == null) _DtmInformation = new InformationInfo();

				try
				{
					HandleIDtmInformation_GetInformation(ref _DtmInformation);
				}
				catch(Exception ex)
				{
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Call to HandleIDtmInformation_GetInformation threw exception", ex);
				}
				
				// only create information document if the document was initialized
				try
				{
					// Filling and rendering are in separate try blocks, so an exception while
					// filling still lets an already initialized object be rendered. A render
					// failure returns an empty string.
					if (_DtmInformation.IsInitialized)
					{
						sXmlDtmInfo = _DtmInformation.GetInformationInfo();
					}
					else
					{
						sXmlDtmInfo = "<?xml version=\"1.0\" ?><FDT></FDT>";
					}
				}
				catch(Exception ex)
				{
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Creating Information document failed", ex);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			return sXmlDtmInfo;
		}

		public string GetActiveXProgId(string functionCall)
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.GetActiveXProgId called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			string sActiveXProgId = "";
			try
			{
				// Unlike InvokeFunctionRequest, this list also accepts PARAMETRISED_TRIGGERED and
				// PREPARED, and does not accept State_ONLINE.
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED_TRIGGERED 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_PREPARED)
				{
					Int32 nFunctionId = -1;

					ZenbeFen.BaseDefinitions.XmlSeeker xpaFunctionCall = new ZenbeFen.BaseDefinitions.XmlSeeker(functionCall);

					System.Xml.XmlNode xnFunctionId= xpaFunctionCall.SelectSingleNode("//x:FDT/x:FDTFunctionCall/@func:functionId");
						
					if(null!=xnFunctionId)
					{
						nFunctionId = System.Convert.ToInt32(xnFunctionId.Value);
					}

					// A handler that reports no match yields an empty ProgID, whatever it left in
					// the ref parameter.
					if(!HandleIDtmActiveXInformation_GetActiveXProgId(functionCall, nFunctionId, ref sActiveXProgId))
					{
						sActiveXProgId = "";
					}			
					if(Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL, "IDtmActiveXInformation.GetActiveXProgId(" + nFunctionId + ") returns: " + sActiveXProgId);
					}
				}
			}
			catch(Exception e)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, e);
			}
			Tracer.TraceOut();
			return sActiveXProgId;
		}

		public string GetActiveXGuid(string functionCall)
		{
			Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "IDtm.GetActiveXGuid called on thread " + AppDomain.GetCurrentThreadId());
			Tracer.TraceIn();
			string sActiveXGuid = "";
			try
			{
				// Same state list and functionId parsing as GetActiveXProgId; the result is a GUID
				// string, or empty when the handler reports no match.
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED_TRIGGERED 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_PREPARED)
				{
					Int32 nFunctionId = -1;

					ZenbeFen.BaseDefinitions.XmlSeeker xpaFunctionCall = new ZenbeFen.BaseDefinitions.XmlSeeker(functionCall);
					System.Xml.XmlNode xnFunctionId= xpaFunctionCall.SelectSingleNode("//x:FDT/x:FDTFunctionCall/@func:functionId");
						
					if(null!=xnFunctionId)
					{
						nFunctionId = System.Convert.ToInt32(xnFunctionId.Value);
					}

					if(!HandleIDtmActiveXInformation_GetActiveXGuid(functionCall, nFunctionId, ref sActiveXGuid))
					{
						sActiveXGuid = "";
					}
					if(Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL, "IDtmActiveXInformation.GetActiveXGuid(" + functionCall + "): " + sActiveXGuid);
					}
				}
			}
			catch(Exception e)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, e);
			}
			Tracer.TraceOut();
			return sActiveXGuid;
		}

		public void OnLockDataSet(string systemTag, string userName)
		{
			Tracer.TraceIn();
			try
			{
				// The lock event counts only in configured, parametrised or online states; the
				// default handler raises _iIsDatasetLocked and blocks the business object.
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					HandleIFdtEvents_OnLockDataSet(systemTag, userName);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
		}

		public void OnParameterChanged(string systemTag, string parameter)
		{
			Tracer.TraceIn();
			try
			{
				// Parameters changed by another DTM are imported only in these states; the default
				// handler also refuses observers.
				if(_CurrentState == FDT_STATE.State_CONFIGURED
					|| _CurrentState == FDT_STATE.State_PARAMETRISED
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					HandleIFdtEvents_OnParameterChanged(systemTag, parameter);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}			
			Tracer.TraceOut();
		}

		public bool OnUnlockDataSet(string systemTag, string userName)
		{
			Tracer.TraceIn();
			bool firstUnlockSetSaveRequest = false;
			try
			{
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					// The handler's result tells the frame whether to ask for a save after the
					// unlock.
					firstUnlockSetSaveRequest = HandleIFdtEvents_OnUnlockDataSet(systemTag, userName);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}
			Tracer.TraceOut();
			if(firstUnlockSetSaveRequest && _Configuration.ExportMode == ZenbeFen.BaseDefinitions.EXPORT.EXPORT_NEVER)
			{
				// ensures that no save-request will be sent to the FDT container when the application is configured "EXPORT_NEVER"
				firstUnlockSetSaveRequest = false;
			}
			return firstUnlockSetSaveRequest;
		}

		public void OnChildParameterChanged(string systemTag)
		{
			Tracer.TraceIn();
			try
			{
				if(_CurrentState == FDT_STATE.State_CONFIGURED 
					|| _CurrentState == FDT_STATE.State_PARAMETRISED 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE_CONNECTED 
					|| _CurrentState == FDT_STATE.State_DFU_ONLINE 
					|| _CurrentState == FDT_STATE.State_ONLINE_DISCONNECTING 
					|| _CurrentState == FDT_STATE.State_ONLINE)
				{
					HandleIFdtEvents_OnChildParameterChanged(systemTag);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
			}			
			Tracer.TraceOut();
		}

		public string GetDocumentation(string strXMLFDTFunctionCall)
		{
			Tracer.TraceIn();
			string sXmlDoc = "";
			try
			{
				// Documentation is produced in any state. When printing is not licensed, the frame
				// gets a document holding the localized no-license title and no variables, because
				// CreateDocumentation also skips the business-object part.
				if (_uLicense == null || _uLicense.PrintAllowed)
				{
					Int32 nFunctionId = -1;

					ZenbeFen.BaseDefinitions.XmlSeeker xpaFunctionCall = new ZenbeFen.BaseDefinitions.XmlSeeker(strXMLFDTFunctionCall);
					System.Xml.XmlNode xnFunctionId= xpaFunctionCall.SelectSingleNode("//x:FDT/x:FDTFunctionCall/@func:functionId");
						
					if(null!=xnFunctionId)
					{
						nFunctionId = System.Convert.ToInt32(xnFunctionId.Value);
					}

					if(!HandleIDtmDocumentation_GetDocumentation(strXMLFDTFunctionCall, nFunctionId, ref sXmlDoc))
					{
						sXmlDoc="";
					}
				}
				else
				{
					Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Print operation is not licensed");
					OperationNotLicensed(LICENSE_OPERATION.LICENSE_OPERATION_PRINT);
					sXmlDoc = CreateDocumentation(Dict("[No-valid-license-for-printing-message]"), "", DATASET.DATASET_ACTIVE);
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
				sXmlDoc="";
			}
			Tracer.TraceOut();
			return sXmlDoc; 
		}

		public bool Export(System.Runtime.InteropServices.UCOMIStream streamExport)
		{
			Tracer.TraceIn();
			bool bRetVal = false;

			// Export needs PARAMETRISED and a user above observer; handler exceptions are traced
			// and return false.
			if(_CurrentState == FDT_STATE.State_PARAMETRISED)
			{
				if(UserInfo.UserLevel!=ZenbeFen.BaseDefinitions.USERLEVEL.USERLEVEL_OBSERVER)
				{
					try
					{
						bRetVal = HandleIDtmImportExport_Export(streamExport);
					}
					catch(Exception ex)
					{
						Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
					}
				}
				else
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Export rejected due to UserLevel observer" + bRetVal.ToString());
					}
				}
			}
			if (Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "Export returns: " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}
		
		public bool Import(System.Runtime.InteropServices.UCOMIStream streamImport)
		{
			Tracer.TraceIn();
			bool bRetVal = false;
	
			// Same rule as Export; a rejected state is traced here as well.
			if(_CurrentState == FDT_STATE.State_PARAMETRISED)
			{
				if(UserInfo.UserLevel!=ZenbeFen.BaseDefinitions.USERLEVEL.USERLEVEL_OBSERVER)
				{
					try
					{
						bRetVal = HandleIDtmImportExport_Import(streamImport);
					}
					catch(Exception ex)
					{
						Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
					}
				}
				else
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Import rejected due to UserLevel observer" + bRetVal.ToString());
					}
				}
			}
			else
			{
				if (Tracer.IsEnabled)
				{
					Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Import rejected due to wrong DTM state" + bRetVal.ToString());
				}
			}
			if (Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_VERBOSE, "Import returns: " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		#endregion // public methods

		#region IErrorLogger interface method implementation 

		/// <summary>
		/// Created on first read, so readers never get null. After Clear the next read starts a
		/// new, empty list.
		/// </summary>
		ArrayList IErrorLogger.ErrorLog
		{
			get
			{
				if (_ErrorLog == null)
				{
					_ErrorLog = new ArrayList();
				}
				return _ErrorLog;
			}
		}

		void IErrorLogger.Clear()
		{
			_ErrorLog = null;
		}

		#endregion // IErrorLogger interface method implementation 
		
		#region child methods

		public CWBASEINTERFACESLib.ICWGUIConnector GetGuiConnector()
		{
			// The default in HandlerICWGuiConnector_GetGuiConnector returns the ComponentManager.
			return HandlerICWGuiConnector_GetGuiConnector();
		}

		internal virtual void GetChannelNames(ref string[] strChannelNames)
		{
		}

		public virtual CWChannel Channel(string strChannelName)
		{
			return null;
		}

		/// <summary>
		/// Builds the documentation XML by string concatenation, escaping every attribute value.
		/// Vendor, version, date and description appear only when a ParameterInfo exists, and the
		/// dataset variables from BOModule only when printing is allowed.
		/// </summary>
		public virtual string CreateDocumentation(string strTitle, string strModule, DATASET dataSet)
		{
            string strDOC ="<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMDocumentationSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" xmlns:dtmi=\"x-schema:DTMInformationSchema.xml\" title=\"" + BaseFunctions.EscapeForXMLAttributeValue(strTitle) + "\">";
			strDOC += "<fdt:VersionInformation name=\"" + BaseFunctions.EscapeForXMLAttributeValue(DtmDeviceName) + "\" ";
			if(Parameter!=null)
			{
				strDOC +="vendor=\"" + BaseFunctions.EscapeForXMLAttributeValue(this.Parameter.Vendor) + "\" "; 
				strDOC +="version=\"" + BaseFunctions.EscapeForXMLAttributeValue(this.Parameter.Version) + "\" "; 
				strDOC +="date=\"" + this.Parameter.Date.ToString("yyyy-MM-dd") + "\" "; 
				strDOC +="descriptor=\"" + BaseFunctions.EscapeForXMLAttributeValue(this.Parameter.Description) + "\" ";
			}
            strDOC += "/>";
			strDOC +="<DocumentVariables fdt:name=\"" + BaseFunctions.EscapeForXMLAttributeValue(strTitle) + "\">";
			if(this._uLicense == null || _uLicense.PrintAllowed)
			{
				strDOC +=this.BOModule.CreateDocumentationSync(strModule, dataSet);
			}
			strDOC +="</DocumentVariables>";


			strDOC += "</FDT>";
			return strDOC;
		}

		/// <summary>
		/// Copies every entry of the resource reader into the table. Hashtable.Add throws on a
		/// repeated key, so each key may occur only once in the stored data.
		/// </summary>
		internal void ReadResources(ResXResourceReader resxml, ref Hashtable dict)
		{
			IDictionaryEnumerator en = resxml.GetEnumerator();
			while(en.MoveNext())
			{
				DictionaryEntry de = (DictionaryEntry) en.Current;
				dict.Add(de.Key, de.Value);
			}
			if (en is IDisposable)
			{
				((IDisposable)en).Dispose();
			}
		}


		#endregion // child methods 
		
		#region UCOMIPersistStreamInit implementation
		
		/// <summary>
		/// Returns 0 on every call without checking any dataset or storage state.
		/// </summary>
		public int IsDirty()
		{
			Tracer.TraceIn();
			
			int _nCount = 0;
			Tracer.TraceOut();
			
			return _nCount;
		}

		public void Load([In] System.Runtime.InteropServices.UCOMIStream pstm)
		{
			Tracer.TraceIn();
			
			lock (_SyncPersistency)
			{
				IntPtr bytesRead = new System.IntPtr(0);

				STATSTG			statstg;
				// The stream size decides the buffer size, so the whole stream from its current
				// position is read into memory at once.
				pstm.Stat(out statstg, 1);

				int nPersistentDataLength = (int)statstg.cbSize;
				if (Tracer.IsEnabled)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Persistent data length: " + nPersistentDataLength.ToString());
				}
				
				byte[] baPersistentData = new byte[nPersistentDataLength];

				// The byte count from Read goes to bytesRead, which the code does not check; the
				// buffer is parsed as if it were full.
				pstm.Read(baPersistentData, nPersistentDataLength, bytesRead);
				try
				{
					LoadPersistentData(baPersistentData);

					// The state moves to DATA_ADDED only after a successful load. Load exceptions
					// are traced and swallowed, so the caller sees no failure and the state stays
					// as it was.
					SetState(FDT_STATE.State_DATA_ADDED);
				}
				catch(Exception ex)
				{
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, ex);
				}
			}
			
			Tracer.TraceOut();
		}


		// --------------------------------------------------------------
		// Save The DTM's Persistent Variables
		// --------------------------------------------------------------
		public virtual void Save([In] System.Runtime.InteropServices.UCOMIStream pstm, [In, MarshalAs(UnmanagedType.Bool)] bool fClearDirty)
		{
			Tracer.TraceIn();

			lock (_SyncPersistency)
			{
				IntPtr bytesWritten = new System.IntPtr(0);

				// When GetSizeMax came first, its buffer is written as it is; otherwise the data
				// is serialized now. A serialization exception leaves the stream untouched and
				// goes to the caller.
				if(_bPersistRead == false)
				{
					try
					{
						SavePersistentData(out _PersistBuffer);
					}
					catch(Exception ex)
					{
						// Nothing is written and the data stays unsaved; the caller hears of it.
						Tracer.Exception(TRACE_MODULE.CW_COMPONENT, ex);
						throw;
					}
				}

				// The flag is reset for every Save, so a later Save without GetSizeMax serializes
				// fresh data.
				_bPersistRead = false;
				
				// The parameters count as stored from here on, which stops UnlockDataset and the
				// release job from sending further save requests.
				Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_UPDATED;
				this.BOModule.DatasetChanged = false;

				if (Tracer.IsEnabled)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "[IPersistStream::Save] LENGTH: " + _PersistBuffer.GetLength(0).ToString());
				}
				pstm.Write(_PersistBuffer, _PersistBuffer.GetLength(0), bytesWritten);
				_PersistBuffer = null;
				
				bool saveDocumentInitializationCompleted = false;
				// Ends a deferred unlock. For example, SetParameters raised the count 0→1, and
				// UnlockDataset kept it at 1 and sent a save request. This Save drops it to 0 and
				// reports the save-document initialization as complete.
				lock (_SyncLocking)
				{
					if (HasDatasetLock && _bIsUnlockSequenceExpected)
					{
						_bIsUnlockSequenceExpected = false;
						_iHasDatasetLock--;
						if (_iHasDatasetLock == 0)
						{
							saveDocumentInitializationCompleted = true;
						}
					}
				}
				// The frame is told about the saved parameters, together with whether a deferred
				// unlock has just finished.
				Events.OnParameterChanged(Parameter.GetParameterInfo(), saveDocumentInitializationCompleted);
			}
			Tracer.TraceOut();
		}
		
		/// <summary>
		/// Serializes the data now and keeps the buffer for the following Save, reporting its full
		/// length. For example, a 300-byte compressed payload reports 320 bytes including the
		/// header.
		/// </summary>
		public void GetSizeMax(out long pcbSize)
		{
			Tracer.TraceIn();
			lock (_SyncPersistency)
			{
				try
				{
					_bPersistRead =  SavePersistentData(out _PersistBuffer);
				}
				catch(Exception ex)
				{
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, ex);
					throw;
				}
				pcbSize = _PersistBuffer.Length;
			}
			Tracer.TraceOut();
		}
		
		/// <summary>
		/// COM new-object path: only marks the DTM FREE, and Environment then moves it to PREPARED.
		/// </summary>
		public void InitNew()
		{
			Tracer.TraceIn();

			// set DTM's state "Free"
			SetState(FDT_STATE.State_FREE);
			
			Tracer.TraceOut();
		}

		/// <summary>
		/// Restores device name, device type and its revisions, then lets subclasses, components
		/// and the comm module read their entries. Finally it sets tag, dataset state and storage
		/// state. CommModule must already be attached by InitializeComponents, because the bus
		/// address is written into it.
		/// </summary>
		internal void LoadPersistentData(byte[] baPersistentData)
		{
			Tracer.TraceIn();


			//
			// data restore: split preamble if present, otherwise use the payload as it is
			//
			byte[] baUncompressedPersistentData;

			int nPersistentDataPosition = 0;
			{ // preamble 
				int nCompressedPersistentDataLength, nUncompressedPersistentDataLength;
				byte[] compressedPersistentData;


				// Only the first two preamble bytes are checked. Data that does not start with
				// 'C','W' is taken as an uncompressed ResX document.
				if (baPersistentData[0] == 'C' && baPersistentData[1] == 'W')
				{
					// compressed persistent data found skip preamble and decompress
					nPersistentDataPosition += _ciPersistentHeaderPreambleFieldLength;
					nCompressedPersistentDataLength = BitConverter.ToInt32(baPersistentData, nPersistentDataPosition);
					nPersistentDataPosition += _ciPersistentHeaderCompressedSizeFieldLength;
					nUncompressedPersistentDataLength = BitConverter.ToInt32(baPersistentData, nPersistentDataPosition);
					nPersistentDataPosition+= _ciPersistentHeaderUnCompressedSizeFieldLength;
					compressedPersistentData = new byte[nCompressedPersistentDataLength];
                    // The payload is copied from offset 20, the full header size; the running
                    // position only reaches 12, so the 8 reserved bytes are skipped through the
                    // constant.
                    Buffer.BlockCopy(baPersistentData, _ciPersistentHeaderSize, compressedPersistentData, 0, nCompressedPersistentDataLength);
					// The stored uncompressed length is passed to the decompressor as the expected
					// output size.
					baUncompressedPersistentData = BaseFunctions.DecompressData(compressedPersistentData, nUncompressedPersistentDataLength);
					
				}
				else
				{
					// payload only
					baUncompressedPersistentData = baPersistentData;
				}
				
			}

			ResXResourceReader resxml; 
			
			// The reader gets a read-only stream over the restored bytes.
			MemoryStream stream = new MemoryStream(baUncompressedPersistentData,false); //false indicates: not writeable
			resxml = new ResXResourceReader(stream);
			
			Hashtable dict = new Hashtable();
		
			ReadResources(resxml, ref dict);
			
			// Missing keys fall back to defaults: an empty device name, no device type, DDRev "0"
			// and classification 0.
			_DeviceName = (string) GetEntry(dict, CINTERNALPERSISTPREFIX + "DtmDeviceName","");

			string strDeviceType = (string) GetEntry(dict, CINTERNALPERSISTPREFIX + "DeviceType", "");
			// Without a stored device type, _DeviceType keeps its previous value and the revision
			// fields are not read.
			if(strDeviceType != "")
			{
				_DeviceType = new ZenbeFen.BaseDefinitions.DeviceTypeInfo(strDeviceType);
				_DeviceType.SetDeviceTypeRev = (string) GetEntry(dict, CINTERNALPERSISTPREFIX + "DeviceTypeRev", "");
				_DeviceType.SetDDRev = (string) GetEntry(dict, CINTERNALPERSISTPREFIX + "DDRev", "0");
				// The classification is stored as decimal text and parsed as Int16 before the
				// cast, for example "3" gives classification value 3.
				_DeviceType.SetClassificationId = (CLASSIFICATION)Convert.ToInt16((string) GetEntry(dict, CINTERNALPERSISTPREFIX + "ClassificationId", "0"));
			}

			// A fresh ParameterInfo exists before Handle_LoadPersistentData, so subclasses and the
			// business object can fill it while loading.
			_Parameter = new ParameterInfo(this);

			Handle_LoadPersistentData(dict);
			Components.LoadPersistentData(CINTERNALPERSISTPREFIX + "Components", dict);
			// The bus address is restored after components have loaded; a missing entry gives an
			// empty address.
			CommModule.BusAddress = (string) GetEntry(dict, CINTERNALPERSISTPREFIX + "BusAddress","");
			resxml.Close();
			stream.Close();
			// Loads the device-type dictionary for the device type just restored.
			OnDeviceTypeChanged();

			Parameter.Tag = Convert.ToString(GetEntry(dict, CINTERNALPERSISTPREFIX + "Tag",""));

			// The dataset state is stored as a byte. A missing key means ORIGINAL, and any value
			// that matches none of the four known states is treated as CHANGED.
			int datasetState = Convert.ToByte(GetEntry(dict, CINTERNALPERSISTPREFIX + "DataSetState",(byte)(int)DATASET_STATE.STATE_DATASET_ORIGINAL));
			switch ((DATASET_STATE)datasetState)
			{
				case DATASET_STATE.STATE_DATASET_NONE:
					Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_NONE;
					break;
				case DATASET_STATE.STATE_DATASET_ORIGINAL:
					Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_ORIGINAL;
					break;
				case DATASET_STATE.STATE_DATASET_CHANGED:
					Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_CHANGED;
					break;
				case DATASET_STATE.STATE_DATASET_DOWNLOADED:
					Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_DOWNLOADED;
					break;
				default:
					Parameter.SetDataSetState = DATASET_STATE.STATE_DATASET_CHANGED;
					break;
			}
			// Data that has just been read from the store counts as saved.
			Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_UPDATED;
			
			Tracer.TraceOut();
		}


		/// <summary>
		/// Writes the base keys into a ResX document, adds components, business-object and subclass
		/// data only when saving is allowed, then compresses the result and places it behind the
		/// 20-byte header. Without a save license the buffer still holds the base keys, and the
		/// method still returns true.
		/// </summary>
		private bool SavePersistentData(out byte[] baBuffer)
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			lock (_SyncPersistency)
			{
				if (Tracer.IsEnabled)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Collecting persistent data...");
				}
				MemoryStream stream = new MemoryStream();
				ResXResourceWriter resxml = new ResXResourceWriter(stream);
				
				resxml.AddResource(CINTERNALPERSISTPREFIX + "DtmDeviceName", _DeviceName);
				resxml.AddResource(CINTERNALPERSISTPREFIX + "BusAddress", CommModule.BusAddress);

				// Tag, dataset state and device-type keys are written only when parameters exist;
				// the device type is also skipped when none is known.
				if(_Parameter != null)
				{
					resxml.AddResource(CINTERNALPERSISTPREFIX + "Tag", Parameter.Tag);
					resxml.AddResource(CINTERNALPERSISTPREFIX + "DataSetState", (byte)(int)Parameter.DataSetState);

					if(_DeviceType != null)
					{
						XmlDocument xmlDoc = new XmlDocument();
						// The device type is serialized into a wrapper FDT element, and that
						// element's XML is stored as text that LoadPersistentData passes back to
						// DeviceTypeInfo.
						XmlElement xmlElement = xmlDoc.AppendChild(xmlDoc.CreateElement("FDT", "x-schema:FDTDataTypesSchema.xml")) as XmlElement;
						_DeviceType.GetDeviceTypeInfo(xmlDoc, xmlElement);
						resxml.AddResource(CINTERNALPERSISTPREFIX + "DeviceType", xmlDoc.InnerXml);
						resxml.AddResource(CINTERNALPERSISTPREFIX + "DeviceTypeRev", _DeviceType.DeviceTypeRev.ToString());
                        resxml.AddResource(CINTERNALPERSISTPREFIX + "DDRev", GetDDRev());
						resxml.AddResource(CINTERNALPERSISTPREFIX + "ClassificationId", ((Int32)_DeviceType.ClassificationId).ToString());
					}
				}

				// A missing license object counts as allowed here, as everywhere else in this
				// class.
				if(_uLicense == null || _uLicense.SaveAllowed)
				{
					Components.SavePersistentData(CINTERNALPERSISTPREFIX + "Components", resxml);
					BOModule.SavePersistentData(resxml);
					Handle_SavePersistentData(resxml);
				}
				else
				{
					Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Save operation not licensed");
					OperationNotLicensed(LICENSE_OPERATION.LICENSE_OPERATION_SAVE);
				}
				// Closing the writer emits the finished ResX document into the stream.
				// MemoryStream.ToArray still returns the bytes after the stream is closed.
				resxml.Close();
				stream.Close();

				byte[] baUncompressedData = stream.ToArray();
				// Both lengths are kept: the compressed one to cut the payload on load, and the
				// uncompressed one for the decompressor.
				byte[] baCompressedData = BaseFunctions.CompressData(baUncompressedData);

				//
				// data organization as big binary: preamble|payload
				//

				baBuffer = new byte[_ciPersistentHeaderSize+baCompressedData.Length];

				//preamble
				int runningByteArrayIndex = 0;

				// Only 'C','W' are checked on load; '1','0' fill the rest of the 4-byte preamble
				// field.
				baBuffer[0] = Convert.ToByte('C');
				baBuffer[1] = Convert.ToByte('W');
				baBuffer[2] = Convert.ToByte('1');
				baBuffer[3] = Convert.ToByte('0');
				runningByteArrayIndex = _ciPersistentHeaderPreambleFieldLength; 

				// BitConverter writes the lengths in the machine's byte order, and
				// LoadPersistentData reads them back the same way.
				byte[] numberDataBytes = BitConverter.GetBytes(baCompressedData.Length);
				Buffer.BlockCopy(numberDataBytes, 0, baBuffer, runningByteArrayIndex, numberDataBytes.Length);
				runningByteArrayIndex += _ciPersistentHeaderCompressedSizeFieldLength;

				numberDataBytes = BitConverter.GetBytes(baUncompressedData.Length);
				Buffer.BlockCopy(numberDataBytes, 0, baBuffer, runningByteArrayIndex, numberDataBytes.Length);
				runningByteArrayIndex += _ciPersistentHeaderUnCompressedSizeFieldLength;

				// Zeroes bytes 12 to 19, which the header keeps as reserve.
				for (int i = runningByteArrayIndex; i < _ciPersistentHeaderSize; i++)
				{
					baBuffer[i] = 0; // reserved bytes
				}

				//payload
				Buffer.BlockCopy(baCompressedData, 0, baBuffer, _ciPersistentHeaderSize, baCompressedData.Length); 

				bRetVal = true;
			}
			if(Tracer!=null)
			{
				Tracer.TraceOut();
			}
			return bRetVal;
		}
		
		/// <summary>
		/// Returns the stored value when the key exists, even if that value is null, and the given
		/// default only when the key is missing.
		/// </summary>
		internal object GetEntry(Hashtable dict, string key, object defval)
		{
			if (dict.Contains(key))
			{
				return dict[key];
			}
			return defval;
		}
		
        /// <summary>
        /// Overridable so a subclass can store a DDRev other than the device type's own revision.
        /// </summary>
        protected virtual string GetDDRev()
        {
            return _DeviceType.DDRev.ToString();
        }

		/// <summary>
		/// Dataset initialization errors are reported to the frame, but the business object still
		/// reads its stored entries.
		/// </summary>
		protected internal virtual void Handle_LoadPersistentData(Hashtable dict)
		{
	        // dataset is loaded - - - - - - - - - - - - - - - - - - - - - - - - - - -
			if(this.BOModule != null)
			{
				try
				{
					this.BOModule.InitializeDataSet(_DeviceName);
				}
				catch(Exception ex)
				{
					Events.OnErrorMessage("Error while initializing dataset: \n" + ex.Message);
				}
				this.BOModule.LoadPersistentData(dict);
			}
		}

		protected internal virtual void Handle_SavePersistentData(ResXResourceWriter xmlres)
		{
			// write here the values that are not in the dataset
		}

		#endregion // IPersistStreamInit interface implementation

		#region IPersistPropertyBag interface implementation

		void Jigfdt.COMInterop.UCOMIPersistPropertyBag.Load(Jigfdt.COMInterop.UCOMIPropertyBag pPropBag, Jigfdt.COMInterop.UCOMIErrorLog pErrorLog)
		{
			if(Tracer!=null)
			{
				Tracer.TraceIn();
			}
			
			lock (_SyncPersistency)
			{
				object objData;
				// The property bag is expected to hold the whole persisted buffer as a byte array
				// under "PersistentData".
				pPropBag.Read("PersistentData", out objData, null);

				// Unlike the stream Load, exceptions here are not caught: they leave the state
				// unchanged and go to the caller.
				LoadPersistentData((byte[]) objData);
				SetState(FDT_STATE.State_DATA_ADDED);
			}
			if(Tracer!=null)
			{
				Tracer.TraceOut();
			}
		}

		void Jigfdt.COMInterop.UCOMIPersistPropertyBag.Save(UCOMIPropertyBag pPropBag, bool fClearDirty, bool fSaveAllProperties)
		{
			if(Tracer!=null)
			{
				Tracer.TraceIn();
			}
			
			lock (_SyncPersistency)
			{
				try
				{
					// Always serializes again and ignores _bPersistRead, so any buffer kept by
					// GetSizeMax is replaced.
					SavePersistentData(out _PersistBuffer);
					Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_UPDATED;
					this.BOModule.DatasetChanged = false;
				}
				catch(Exception ex)
				{
					// Nothing is written into the bag; the caller hears of it.
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, ex);
					throw;
				}

				// The buffer is boxed for the ref parameter and then released after writing.
				object objData = this._PersistBuffer;
				pPropBag.Write("PersistentData", ref objData);
				_PersistBuffer = null;
				
				bool saveDocumentInitializationCompleted = false;
				// Same completion of a deferred unlock as in the stream Save, written with a
				// pre-decrement.
				lock (_SyncLocking)
				{
					if (HasDatasetLock && _bIsUnlockSequenceExpected)
					{
						_bIsUnlockSequenceExpected = false;
						if ((--_iHasDatasetLock) == 0)
						{
							saveDocumentInitializationCompleted = true;
						}
					}
				}
				Events.OnParameterChanged(Parameter.GetParameterInfo(), saveDocumentInitializationCompleted);
			
			}
			if(Tracer!=null)
			{
				Tracer.TraceOut();
			}
		}

		#endregion // IPersistPropertyBag interface implementation

		#region async receiver

		/// <summary>
		/// Runs every queued job and dispatches on its type. Each branch checks the state again,
		/// because the state may have changed between queueing and running.
		/// </summary>
		private bool ExecuteCall(ZenbeFen.JobManager.clsAsyncJob Job, bool bSynchronous)
		{			
			bool bRet = false;

			if(Job is ZenbeFen.JobManager.FDTJob.clsFDTJobTriggerShutDown)
			{				
                // The error log is cleared at the start of every shutdown attempt, so a timeout
                // message lists only the errors of the last attempt.
                this.IErrorLogger.Clear();

				try
				{
					if(_CurrentState == FDT_STATE.State_PARAMETRISED 
						|| _CurrentState == FDT_STATE.State_PREPARED 
						|| _CurrentState == FDT_STATE.State_PARAMETRISE_RELEASEABLE 
						|| ( _CurrentState == FDT_STATE.State_CONFIGURED && _uLicense != null && _uLicense.IsLicensed == false))
					{
						// A second attempt that arrives while one is running leaves immediately,
						// without touching state or timers.
						if(GetLockForShutdown())
						{

							// The container is used through its IDtmEvents interface for the final
							// error message and the prepared-to-release notification.
							IDtmEvents SerializeClient2 = _FDTContainer as IDtmEvents;

							// The start tick is taken once for the whole shutdown; retries compare
							// against it.
							if(_ReleaseTickCounterStart == int.MinValue) _ReleaseTickCounterStart = TickTimerStart(_Configuration.ReleaseTimeOut);

							if (ReleaseComponents() == false)
							{
								// When release fails and the timeout has passed, shutdown is
								// forced. The frame gets a message with the timeout and the
								// collected errors, and the DTM is marked RELEASED anyway.
								// TickTimerElapsed never reports elapsed for a timeout of zero or
								// less.
								if (TickTimerElapsed(_ReleaseTickCounterStart, _Configuration.ReleaseTimeOut)) 
								{
									string strShutDownTimeOutMessage = "Release DTM failed, force shutdown now!\n\nPlease send this information to your vendor!\n\n\n\nTimeOut value set to " + _Configuration.ReleaseTimeOut + " ms.\nDetailed information:\n\n";

									Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "*** ! Force releasing ! **** ");

                                    foreach (string strErrorLogEntry in this.IErrorLogger.ErrorLog) 
									{
										strShutDownTimeOutMessage += strErrorLogEntry + "\n";
									}
									SerializeClient2.OnErrorMessage(this.SystemTag, strShutDownTimeOutMessage);

									// Anyway, set the state ---------------------------------
									SetState(ZenbeFen.BaseDefinitions.FDT_STATE.State_RELEASED);
				
									// call IDtmEvents.OnPreparedToRelease()
									SerializeClient2.OnPreparedToRelease(this.SystemTag);

								}
								else 
								{
									// Before the timeout the user sees a progress message, and a
									// thread-pool item schedules the next attempt; the shutdown
									// lock stays taken until that item runs.
									ProgressManager.OnProgress(Dict(_cstrShutdownUserMessage),0,false);

									ThreadPool.QueueUserWorkItem(new WaitCallback(TriggerShutDownAsync));
								}
							}
							else
							{
								// Anyway, set the state ---------------------------------
								SetState(ZenbeFen.BaseDefinitions.FDT_STATE.State_RELEASED);
				
								// call IDtmEvents.OnPreparedToRelease()
								SerializeClient2.OnPreparedToRelease(this.SystemTag);
							}
						}
					}

					// The job counts as handled even when the state did not allow shutdown or
					// another attempt held the lock.
					bRet = true;
				}
				catch(Exception ex)
				{
                    string strShutDownExceptionMessage = "Release DTM failed, exception occurred !\nTimeOut value set to " + _Configuration.ReleaseTimeOut + " ms.\n";
                    if (this.IErrorLogger.ErrorLog.Count > 0)
					{
						strShutDownExceptionMessage += "Detailed information:\n";
                        foreach (string strErrorLogEntry in this.IErrorLogger.ErrorLog) 
						{
							strShutDownExceptionMessage += strErrorLogEntry + "\n";
						}
					}
					Tracer.Exception(TRACE_MODULE.CW_COMPONENT, strShutDownExceptionMessage, ex);

					// After an exception the lock is released so a later TriggerShutDown job can
					// try again; nothing here queues one.
					ReleaseLockForShutdown();
				}
			}
			else if(Job is ZenbeFen.JobManager.FDTJob.clsFDTJobCloseAllActiveX)
			{
				// Closes every open ActiveX control; PrepareToRelease runs this job synchronously
				// through RunJob.
				if( CurrentState == FDT_STATE.State_PARAMETRISED 
					|| CurrentState == FDT_STATE.State_PREPARED 
					|| CurrentState == FDT_STATE.State_PARAMETRISE_RELEASEABLE 
					|| ( _CurrentState == FDT_STATE.State_CONFIGURED && _uLicense != null && _uLicense.IsLicensed == false))
				{
					ActiveX.CloseAllActiveXControls();
				}
			}
			else if(Job is ZenbeFen.JobManager.FDTJob.clsFDTJobSaveRequest)
			{
				// A save request goes to the frame only while the parameters are not stored and
				// saving is allowed; exceptions from the container are traced and the job still
				// ends.
				if((CurrentState == FDT_STATE.State_PARAMETRISED
					|| CurrentState == FDT_STATE.State_PREPARED 
					|| CurrentState == FDT_STATE.State_PARAMETRISE_RELEASEABLE 
					|| ( _CurrentState == FDT_STATE.State_CONFIGURED && _uLicense != null && _uLicense.IsLicensed == false)) 
					&& FdtContainer != null)
				{
					try
					{
						if(_Parameter != null)
						{							
							if(_Parameter.StorageState == STORAGE_STATE.STORAGE_STATE_NONE)
							{
								if (_uLicense == null || _uLicense.SaveAllowed)
								{
									if (Tracer.IsEnabled)
									{
										Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL,"Sending SaveRequest");
									}
									FdtContainer.SaveRequest(SystemTag);
								}
							}
						}
					}
					catch(Exception ex)
					{
						Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "SaveRequest failed", ex);
					}
				}
			}
			else if(Job is ZenbeFen.JobManager.FDTJob.clsFDTJobPrepareToRelease)
			{
				// Release runs in steps: close the ActiveX controls, then ask the frame to save
				// unsaved data, then call the subclass hook and queue the shutdown job. A step
				// that must wait ends this job, and the save timeout queues it again.
				if(CurrentState == FDT_STATE.State_PARAMETRISED 
					|| CurrentState == FDT_STATE.State_PREPARED 
					|| CurrentState == FDT_STATE.State_PARAMETRISE_RELEASEABLE 
					|| ( _CurrentState == FDT_STATE.State_CONFIGURED && _uLicense != null && _uLicense.IsLicensed == false))
				{
					bool bIsWaitForNextCall = false;

					//close all activeX-dialogs
					if(ActiveX.NumberOfOpenControls() > 0)
					{
						// WaitDone4eachCall makes RunJob wait until the close job has run, so the
						// number of open controls can be checked again right after.
						this._JobManager.RunJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobCloseAllActiveX(_FdtJobExecuter), ZenbeFen.JobManager.clsInvokeManager.enumSyncWaitMethod.SyncWaitMethod_WaitDone4eachCall);
						bIsWaitForNextCall = (ActiveX.NumberOfOpenControls() > 0);
					}
				
					// A save request is sent only when no control is left open, the save timeout
					// has not fired, parameters exist, they are not stored, and the dataset is not
					// empty.
					if(!bIsWaitForNextCall && _bIgnoreSaveRequest == false && _Parameter !=null && _Parameter.StorageState == STORAGE_STATE.STORAGE_STATE_NONE && _Parameter.DataSetState != DATASET_STATE.STATE_DATASET_NONE)
					{
						if (_uLicense == null || _uLicense.SaveAllowed)
						{
							// ensures that the FDT container will call back to save the parameters to the data store 
							// (some very old container only flush the parameters when the SaveRequest method is called)
							ChangeTimer4SaveRequest(true);

							this._JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobSaveRequest(_FdtJobExecuter));
							bIsWaitForNextCall = true;
						}
					}
					// Reached when nothing needs waiting for, or once the save timeout has set
					// _bIgnoreSaveRequest.
					if(!bIsWaitForNextCall)
					{
						HandleIDtm_PrepareToRelease();
						try
						{
                            // The license is given back before the shutdown job is queued; an
                            // exception here is traced and leaves the shutdown unqueued.
                            UncheckLicense();

							this._JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobTriggerShutDown(_FdtJobExecuter));

						}
						catch(Exception ex)
						{
							Tracer.Exception(TRACE_MODULE.CW_DTM, ex);
						}
					}
				}
				bRet = true;
			}
			else if(Job is ZenbeFen.JobManager.FDTJob.clsFDTJobPrepareToReleaseCommunication)
			{
				// The job result is the disconnect request's result, or false when no disconnect
				// was needed.
				bRet = PerformPrepareToReleaseCommunication();
			}
			return bRet;
		}

		private void TriggerShutDownAsync(Object state)
		{
			// Give active threads some time to complete...
			Thread.Sleep(300);	
			
			// The lock is released only after the 300 ms pause, so the queued attempt can take it
			// again.
			ReleaseLockForShutdown();
			
			this._JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobTriggerShutDown(_FdtJobExecuter));
		}

		/// <summary>
		/// Starts or restarts a one-shot 2000 ms timer, or stops it and drops the reference.
		/// Restarting an existing timer only resets its due time.
		/// </summary>
		private void ChangeTimer4SaveRequest(bool start)
		{
			if (start)
			{
				if (_TimeOut4SaveRequest == null)
				{
					_TimeOut4SaveRequest = new System.Threading.Timer(new System.Threading.TimerCallback(TimeOut4SaveRequest_Callback), null, 2000, System.Threading.Timeout.Infinite);
				}
				else
				{
					_TimeOut4SaveRequest.Change(2000, System.Threading.Timeout.Infinite);
				}
			}
			else
			{
				if (_TimeOut4SaveRequest != null)
				{
					_TimeOut4SaveRequest.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
					_TimeOut4SaveRequest = null;
				}
			}	
		}

		/// <summary>
		/// Fired when the container did not save within 2000 ms. The timer is stopped, later save
		/// requests during release are skipped, and the release job is queued again; a queueing
		/// failure is ignored.
		/// </summary>
		private void TimeOut4SaveRequest_Callback(object state)
		{
			ChangeTimer4SaveRequest(false);

			_bIgnoreSaveRequest = true;
			if(null!=_JobManager)
			{
				try
				{
					_JobManager.QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobPrepareToRelease(_FdtJobExecuter));
				} 
				catch
				{
				}
			}
		}


		#endregion //async receiver

		#region private methods

		/// <summary>
		/// Masking with Int32.MaxValue keeps the tick value non-negative after
		/// Environment.TickCount wraps past int.MaxValue. For example, a tick of 100000 with a 5000
		/// ms timeout gives 100000 − 5000 − 20000 = 75000.
		/// </summary>
		private int TickTimerStart(int timeOutValue) 
		{
			return ((System.Environment.TickCount & Int32.MaxValue)- Math.Max(timeOutValue, 0) - RELEASETIMEOUTGRACEPERIOD);
		}

		/// <summary>
		/// Both stamps are built by TickTimerStart with the same timeout, so their difference is
		/// the real elapsed time. For example, 75000 then 81000 gives 6000 ≥ 5000, which counts as
		/// elapsed.
		/// </summary>
		private bool TickTimerElapsed(int startTimeTick, int timeOutValue) 
		{
			bool bElapsed = false;
			if (timeOutValue > 0) 
			{
				if ((TickTimerStart(timeOutValue)- startTimeTick) >= timeOutValue)
					bElapsed = true;
			}
			return bElapsed;
		}

		/// <summary>
		/// Formats the elapsed time for the trace: 800 gives "800 ms", 2500 gives "2 s 500 ms", and
		/// exactly 1000 still gives "1000 ms".
		/// </summary>
		private string TickTimerElapsedTime(int startTimeTick, int timeOutValue) 
		{
			int elapsedTime = TickTimerStart(timeOutValue) - startTimeTick;
			string strElapsed = Convert.ToString(elapsedTime) + " ms";
			if(elapsedTime > 1000)
			{
				strElapsed = Convert.ToString(elapsedTime/1000) + " s "+ Convert.ToString(elapsedTime%1000) + " ms";
			}
			return strElapsed;
		}		
		
		internal string GetDFOPath()
		{
			string sPath = Handle_GetDFOPath();

			// The directory is created and opened to everyone only when it does not exist yet; an
			// existing directory keeps its access rights.
			if(!Directory.Exists(sPath))
			{
				Directory.CreateDirectory(sPath);
                try
                {
                    GrantEveryoneFullAccess(sPath);
                }
                catch (DllNotFoundException) 
                {
                    // do not crash because of GrantFileAccess if this is not available
                }
			}
			return sPath;
		}

		/// <summary>
		/// Replaces the device-type part of the dictionary for the current _DeviceType.
		/// </summary>
		private void OnDeviceTypeChanged()
		{
			_Dictionary.LoadDeviceTypeDictionary(_DtmDataPath, _DeviceType);
		}

		/// <summary>
		/// The path is the common application data folder plus a fixed vendor folder plus the
		/// class's ProgId. Without a ProgId attribute the vendor folder itself is used.
		/// </summary>
		protected virtual string Handle_GetDFOPath()
		{
			string sPath = string.Empty;
			
			System.Attribute attr = System.Attribute.GetCustomAttribute(this.GetType(), typeof(System.Runtime.InteropServices.ProgIdAttribute));
			if(attr is System.Runtime.InteropServices.ProgIdAttribute)
			{
				sPath = ((System.Runtime.InteropServices.ProgIdAttribute)attr).Value;
			}

			String strDFOPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\ExampleVendor\\" + sPath;

			return strDFOPath;
		}

		/// <summary>
		/// Returns true when the current state is one of the given states; an empty list gives
		/// false.
		/// </summary>
		internal bool CheckState(params FDT_STATE[] fdtStates)
		{
			bool bRetVal = false;
			lock(this)
			{
				foreach (FDT_STATE fdtState in fdtStates)
				{
					if (fdtState == _CurrentState)
					{
						bRetVal = true;
						break;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// The state is written first and the delegates are told about every change except
		/// RELEASED. Follow-up work depends on the pair of old and new state. Exceptions from that
		/// work are traced and do not undo the change, and the method returns true in every case.
		/// </summary>
		internal bool SetState(FDT_STATE newState)
		{
			if ((Tracer != null) && Tracer.IsEnabled)
			{
				Tracer.TraceIn();
				Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "State change: " + _CurrentState.ToString() + "->" + newState.ToString());
			}

			FDT_STATE oldState = _CurrentState;
			_CurrentState = newState;

			if (newState != FDT_STATE.State_RELEASED)
			{
				Delegates.OnStateChange(oldState, newState);
			}

			try
			{
				// Entering PARAMETRISED resets the connect-attempt flag. Only the step from
				// CONFIGURED also runs OnConfigured and tells both modules that components are
				// configured.
				if (newState == FDT_STATE.State_PARAMETRISED)
				{
					CommModule.TriedConnect = false;
					if (oldState == FDT_STATE.State_CONFIGURED)
					{
						try
						{
							OnConfigured();
						}
						catch(Exception ex)
						{
							Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Exception during DTMModule->OnConfigured call", ex);
						}
						CommModule.ComponentsConfigured();
						BOModule.ComponentsConfigured();
					}
				}
				else if (newState == FDT_STATE.State_ONLINE_CONNECTING)
				{
					// Each connect attempt adds a progress task, which the disconnect and failure
					// transitions below remove again.
					CommModule.TriedConnect = true;
					ProgressManager.AddTask();
				}
				else if (oldState == FDT_STATE.State_ONLINE_DISCONNECTING && newState == FDT_STATE.State_PARAMETRISED_TRIGGERED)
				{
					// A completed disconnect reports offline, resets the converter, fails all
					// channels, and reports readiness if a communication release is pending.
					ProgressManager.RemoveAllTasks();
					Events.OnOnlineStateChanged(false);
					if (CommModule.XMLConverter != null)
					{
						CommModule.XMLConverter.OnDisconnect();
					}
					if (DTMHasChannels())
					{
						foreach (CWChannel channel in ((CWCommDTM)this).ChannelCollection)
						{
							channel.ConnectionResult(false);
						}
					}
					if (ReleaseCommSignaled)
					{
						OnPreparedToReleaseCommunication();
					}
				}
				else if (oldState == FDT_STATE.State_ONLINE_CONNECTING && newState == FDT_STATE.State_DFU_ONLINE)
				{
					// When a communication release was asked for while connecting, the disconnect
					// is requested right after the connection comes up.
					Events.OnOnlineStateChanged(true);
					if (ReleaseCommSignaled)
					{
						CommModule.DisconnectRequest();
					}
				}
				else if (oldState == FDT_STATE.State_DFU_ONLINE && newState == FDT_STATE.State_ONLINE_CONNECTED)
				{
					// Channels hear of the connection only when DFU_ONLINE moves on to
					// ONLINE_CONNECTED.
					if (DTMHasChannels())
					{
						CWCommDTM commDtm = (CWCommDTM)this;
						foreach (CWChannel channel in commDtm.ChannelCollection)
						{
							channel.ConnectionResult(true);
						}
					}
					if (ReleaseCommSignaled)
					{
						CommModule.DisconnectRequest();
					}
				}
				else if ((oldState == FDT_STATE.State_DFU_ONLINE && newState == FDT_STATE.State_ONLINE_DISCONNECTING)
					|| (oldState == FDT_STATE.State_DFU_ONLINE && newState == FDT_STATE.State_PARAMETRISED_TRIGGERED)
					|| (oldState == FDT_STATE.State_ONLINE_DISCONNECTING && newState == FDT_STATE.State_PARAMETRISED_TRIGGERED))
				{
					// Every way out of DFU_ONLINE, and DISCONNECTING to PARAMETRISED_TRIGGERED,
					// reports offline and fails the channels. That last pair is already caught by
					// the earlier branch, so this branch never sees it.
					Events.OnOnlineStateChanged(false);
					ProgressManager.RemoveAllTasks();
					if (CommModule.XMLConverter != null)
					{
						CommModule.XMLConverter.OnDisconnect();
					}
					if (DTMHasChannels())
					{
						CWCommDTM commDtm = (CWCommDTM)this;
						foreach (CWChannel channel in commDtm.ChannelCollection)
						{
							channel.ConnectionResult(false);
						}
					}
				}
				else if (oldState == FDT_STATE.State_ONLINE_CONNECTED && newState == FDT_STATE.State_PARAMETRISED_TRIGGERED)
				{
					// A direct drop from CONNECTED aborts all channel communication links instead
					// of reporting a connection result.
					ProgressManager.RemoveAllTasks();
					if (DTMHasChannels())
					{
						CWCommDTM commDtm = (CWCommDTM)this;
						foreach (CWChannel channel in commDtm.ChannelCollection)
						{
							channel.AbortAllCommLinks();
						}
					}
				}
				else if (oldState == FDT_STATE.State_ONLINE_CONNECTING && newState == FDT_STATE.State_ONLINE_CONNECTED)
				{
					// A direct connect reports online and a positive result to each channel, then
					// disconnects at once if a communication release is pending.
					Events.OnOnlineStateChanged(true);
					if (DTMHasChannels())
					{
						CWCommDTM commDtm = (CWCommDTM)this;
						foreach (CWChannel channel in commDtm.ChannelCollection)
						{
							channel.ConnectionResult(true);
						}
					}
					if (ReleaseCommSignaled)
					{
						CommModule.DisconnectRequest();
					}
				}
				else if (oldState == FDT_STATE.State_ONLINE_DISCONNECTING && newState == FDT_STATE.State_ONLINE_CONNECTED)
				{
					// A failed disconnect only leaves a trace; no flag or event changes.
					if ((Tracer != null) && Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL, "Disconnect failed. Returning to Online state");
					}
				}
				else if (oldState == FDT_STATE.State_ONLINE_CONNECTING && newState == FDT_STATE.State_PARAMETRISED_TRIGGERED)
				{
					// A connect that failed clears progress and reports a failed connection to
					// each channel.
					ProgressManager.RemoveAllTasks();
					if (DTMHasChannels())
					{
						CWCommDTM commDtm = (CWCommDTM)this;
						foreach (CWChannel channel in commDtm.ChannelCollection)
						{
							channel.ConnectionResult(false);
						}
					}
				}
			}
			catch(Exception ex)
			{
				Tracer.Exception(TRACE_MODULE.CW_COMPONENT, "Exception within handling of StateChange", ex);
			}

			if ((Tracer != null) && Tracer.IsEnabled)
			{
				Tracer.TraceOut();
			}
			return true;
		}

		/// <summary>
		/// Attaches the modules only on the first call with a comm module, and only while neither
		/// module is set. Each module receives this DTM, the other module and the tracer. The
		/// business object is optional. A new CLicenseStatus is created on every call, whatever
		/// happened before.
		/// </summary>
		protected virtual bool InitializeComponents(CWBaseComm CommModule, CWBaseBusinessObject BOModule)
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			if (_CommModule == null && _BOModule == null && CommModule != null)
			{
				_CommModule = CommModule;
				_CommModule.InitializeComponents(this, BOModule, _Tracer);
				bRetVal = true;
				if (BOModule != null)
				{
					_BOModule = BOModule;
					_BOModule.InitializeComponents(this, CommModule, _Tracer);
				}
			}
			_LicenseStatus = new CLicenseStatus(this);
			Tracer.TraceOut();
			return bRetVal;
		}

		protected virtual void OnConfigured()
		{
		}

		protected virtual bool ReleaseComponents()
		{
			bool bRetVal = true;
			// Called again on each shutdown retry; the trace shows the time passed since the first
			// attempt.
			Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "*** Releasing components ... [passed time :" + TickTimerElapsedTime(_ReleaseTickCounterStart, Configuration.ReleaseTimeOut) + "]***");

			if (_LicenseStatus != null)
			{
				Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "dispose LicenseStatus ...");
				_LicenseStatus.Dispose();
				_LicenseStatus = null;
			}

			if (_PacComponents != null)
			{
				Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacComponents ...");
				// The assignment decides the result: when the ComponentManager cannot release, its
				// errors are copied into this DTM's log, and everything below is left for the next
				// attempt.
				if (bRetVal = _PacComponents.Release())
				{
					_PacComponents = null;
				}
				else
				{
					this.IErrorLogger.ErrorLog.AddRange(_PacComponents.IErrorLogger.ErrorLog);
				}
			}

			// Reached only after the components have been released; from here on every part is
			// released and its reference cleared, with the job manager and the configuration last.
			if (bRetVal)
			{
				if (_FunctionInfo != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release FunctionInfo ...");
					_FunctionInfo.Release();
					_FunctionInfo = null;
				}
				if (_Parameter != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release Parameter .... ");
					_Parameter = null;
				}
				if (_CommModule != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release CommModule ...");
					_CommModule.ReleaseComponents();
					_CommModule = null;
				}
				if (_BOModule != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release BOModule ...");
					if (_PacActiveX != null)
					{
						// The ActiveX change delegate is removed before the business object goes.
						// Delegates with the same target and method compare equal, so the new
						// instance matches the one added in ActiveX.
						_PacActiveX.RemoveDelegate(new DelegateActiveXChange(OnActiveXChanged));
					}
					_BOModule.ReleaseComponents();
					_BOModule = null;
				}

				// Dropping the container reference here is why release has to happen on the
				// shutdown path only.
				_FDTContainer = null;

				if (_PacTopology != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacTopology ...");
					_PacTopology.Release();
					_PacTopology = null;
				}
				if (_PacEvents != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacEvents ...");
					_PacEvents.Release();
					_PacEvents = null;
				}
				if (_PacDelegates != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacDelegates ...");
					_PacDelegates.Release();
					_PacDelegates = null;
				}
				if (_PacDialog != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacDialog ...");
					_PacDialog.Release();
					_PacDialog = null;
				}
				if (_PacBulkData != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacBulkData ...");
					_PacBulkData.Release();
					_PacBulkData = null;
				}
				if (_PacActiveX != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacActiveX ...");
					_PacActiveX.Release();
					_PacActiveX = null;
				}
				if (_PacResource != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release PacResource ...");
					_PacResource.Release();
					_PacResource = null;
				}
				if (_TimeOut4SaveRequest != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "release TimeOut4SaveRequest ...");
					_TimeOut4SaveRequest.Dispose();
					_TimeOut4SaveRequest = null;
				}
				if (_JobManager != null)
				{
					Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "stop JobManager ...");
					_JobManager.StopExecution();
					_JobManager = null;
				}
				if (Configuration.TriggerGCOnShutDown)
				{
					GC.Collect(3);
				}
				// Configuration is cleared last, after its TriggerGCOnShutDown flag has been read.
				_Configuration = null;
			}
			return bRetVal;
		}

		#region COM registration methods

		/// <summary>
		/// Creates the category key and writes the same text as its default value and under the
		/// value name "409".
		/// </summary>
		private static void CreateFDTKey(Microsoft.Win32.RegistryKey mainKey, string strSubKey, string strValue)
		{
			mainKey.CreateSubKey(strSubKey);
			Microsoft.Win32.RegistryKey fdtSubKey = mainKey.OpenSubKey(strSubKey, true);
			fdtSubKey.SetValue("", strValue);
			fdtSubKey.SetValue("409", strValue);
			fdtSubKey.Close();
		}

		/// <summary>
		/// Marks the class as implementing the first FDT category and writes the display names of
		/// all listed categories. The class's CLSID key must already exist, because OpenSubKey
		/// returns null otherwise.
		/// </summary>
		protected static void RegisterAll(string key, string ClassId)
		{
			Microsoft.Win32.RegistryKey mainKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID\\{" + ClassId + "}\\Implemented Categories", true);
			mainKey.CreateSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}");
			mainKey.Close();

			Microsoft.Win32.RegistryKey mainKey2 = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("Component Categories", true);
			CreateFDTKey(mainKey2, "{036D1490-387B-11D4-86E1-00E0987270B9}", "FDT DTM");
			CreateFDTKey(mainKey2, "{036D1493-387B-11D4-86E1-00E0987270B9}", "FDT DTM Channel");
			CreateFDTKey(mainKey2, "{036D1494-387B-11D4-86E1-00E0987270B9}", "FDT DTM Communication");
			CreateFDTKey(mainKey2, "{036D1491-387B-11D4-86E1-00E0987270B9}", "FDT DTM Device");
			CreateFDTKey(mainKey2, "{036D1496-387B-11D4-86E1-00E0987270B9}", "FDT DTM Included Presentation");
			CreateFDTKey(mainKey2, "{036D1492-387B-11D4-86E1-00E0987270B9}", "FDT DTM Module");
			CreateFDTKey(mainKey2, "{036D1495-387B-11D4-86E1-00E0987270B9}", "FDT DTM Presentation ActiveXControl");
			CreateFDTKey(mainKey2, "{036D1498-387B-11D4-86E1-00E0987270B9}", "FDT FIELDBUS Hart");
			CreateFDTKey(mainKey2, "{036D1497-387B-11D4-86E1-00E0987270B9}", "FDT FIELDBUS Profibus DPV0");
			CreateFDTKey(mainKey2, "{036D1499-387B-11D4-86E1-00E0987270B9}", "FDT FIELDBUS Profibus DPV1");
		}

		/// <summary>
		/// Removes only the class's implemented-category entry; the shared category names stay in
		/// place.
		/// </summary>
		protected static void UnregisterAll(string key, string ClassId)
		{
			Microsoft.Win32.RegistryKey mainKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey("CLSID\\{" + ClassId + "}\\Implemented Categories", true);
			mainKey.DeleteSubKey("{036D1490-387B-11D4-86E1-00E0987270B9}");
			mainKey.Close();

			// Component Categories - remain untouched -----------------------------------------------------
		}

        private const string REGVALUE_NAME_FAMILY = "Family";
        private const string REGVALUE_NAME_MAINLIB = "MainLib";

        /// <summary>
        /// Creates or opens the key under HKEY_LOCAL_MACHINE and stores the family and main library
        /// values.
        /// </summary>
        protected static void RegisterWrapperData(string frameworkKey, string wrapperFamily, string mainLib)
        {
            Microsoft.Win32.RegistryKey mainkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(frameworkKey);
            mainkey.SetValue(REGVALUE_NAME_FAMILY, wrapperFamily);
            mainkey.SetValue(REGVALUE_NAME_MAINLIB, mainLib);
            mainkey.Close();
        }

        /// <summary>
        /// Passing false means a missing key is not an error.
        /// </summary>
        protected static void UnregisterWrapperData(string frameworkKey)
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKey(frameworkKey, false);
        }

        #endregion //generate and remove registry entries for COM component

		#endregion
		#region Dataset Locking
		
		/// <summary>
		/// Both properties take _SyncLocking. Monitor locks are reentrant, so LockDataset and
		/// UnlockDataset can read them while they already hold the lock.
		/// </summary>
		public bool IsDatasetLocked 
		{ 
			get 
			{ 
				bool bIsDatasetLocked;
				lock (_SyncLocking)
				{
					bIsDatasetLocked = _iIsDatasetLocked > 0; 
				}
				return bIsDatasetLocked;
			} 
		}
		public bool HasDatasetLock 
		{ 
			get 
			{ 
				bool bHasDatasetLock;
				lock (_SyncLocking)
				{
					bHasDatasetLock = _iHasDatasetLock > 0;
				}
				return bHasDatasetLock;
			} 
		}

		/// <summary>
		/// Ask the container only on the first nesting level. For example, from a count of 0 a
		/// granted lock gives 1, and a nested call raises it to 2 without asking. A refusal blocks
		/// the business object and returns false, and so does any lock held by others.
		/// </summary>
		internal bool LockDataset()
		{
			Tracer.TraceIn();
         	 		
			bool bRetVal = false;

			lock(_SyncLocking)
			{
				if (!IsDatasetLocked)
				{
					if(!HasDatasetLock)
					{
						// The container call is made while _SyncLocking is held.
						if(_FDTContainer.LockDataSet(SystemTag))
						{//Lock OK: We are the only token holder
							if (Tracer.IsEnabled)
							{
								Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Locking DataSet");
							}
							_iHasDatasetLock++;
							bRetVal = true;
						}
						else
						{// Failed: Someone else has the token
							if (Tracer.IsEnabled)
							{
								Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Locking of DataSet FAILED");
							}
							BOModule.LockDataset();
							bRetVal = false;
						}
					}
					else
					{
						_iHasDatasetLock++;
						bRetVal = true;
					}
				}
			}

			Tracer.TraceOut();
			
			return bRetVal;

		}

		/// <summary>
		/// Undoes one LockDataset level. On the last level with unsaved parameters, the count stays
		/// at 1 and a save request goes out; Save then drops it. With stored parameters the count
		/// drops to 0 and the container unlocks; a refused unlock is reported and returns false.
		/// </summary>
		internal bool UnlockDataset()
		{
			Tracer.TraceIn();
			
			bool bRetVal = false;
			bool bTokenSaveRequest = false;

			lock(_SyncLocking)
			{
				if(!IsDatasetLocked)
				{
					if(HasDatasetLock)
					{
						bRetVal = true;
						// Checks whether this call would release the last level, without changing
						// the count yet.
						if((_iHasDatasetLock - 1) ==0)
						{
							if (Parameter.StorageState == STORAGE_STATE.STORAGE_STATE_NONE)
							{
								// do not return the dataset token but send save request to the FDT container
								if (Tracer.IsEnabled)
								{
									Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL,"Sending SaveRequest");
								}
								bTokenSaveRequest = true;
                                _bIsUnlockSequenceExpected = true;
							}
							else
							{
								_iHasDatasetLock--;
								if(_FDTContainer.UnlockDataSet(SystemTag))
								{
									if (Tracer.IsEnabled)
									{
										Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Unlocking DataSet");
									}

								}
								else
								{
									if (Tracer.IsEnabled)
									{
										Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL,"Unlocking DataSet FAILED");
									}
									Events.OnErrorMessage("ERROR! Cannot unlock database!");

									bRetVal = false;
								}
							}
						}
						else
						{
							_iHasDatasetLock--;
						}
					}
					else
					{ // the internal lock counter is inconsistent
						// Reached when unlocking without a matching lock; nothing changes.
						Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL,"UnlockCounter is wrong");
					}
				}
			}
			// The save request is sent after _SyncLocking is released, so the container's callback
			// into Save can take that lock itself.
			if (bTokenSaveRequest)
			{
			    if (_uLicense == null || _uLicense.SaveAllowed)
			    {
				    _FDTContainer.SaveRequest(SystemTag);
			    }
			}
			Tracer.TraceOut();
			
			return bRetVal;
		}


		#endregion //private methods

		#region Packages
		// 1. Topology
		// 2. Events
		// 3. Delegates
		// 4. ActiveX
		// 5. Dialog
		// 6. Resource
		// 7. BulkData


		// Topology
		public PacTopology Topology
		{
			// Packages are created on first access with the container known at that time;
			// HandleIDtm_Environment reads Events right after storing the container.
			get	
			{
				if(_PacTopology==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <Topology>");
					}
					_PacTopology = new PacTopology(this,_FDTContainer);
				}
				return _PacTopology;
			}
		}
			
		// Events
		public PacEvents Events
		{
			get	
			{
				if(_PacEvents==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <Events>");
					}
					_PacEvents = new PacEvents(this,_FDTContainer);
				}
				return _PacEvents;
			}
		}
			
		// Delegates
		public PacDelegates Delegates
		{
			get	
			{
				if(_PacDelegates==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <Delegates>");
					}
					_PacDelegates = new PacDelegates(this);
				}
				return _PacDelegates;
			}
		}
			
		// Dialog
		public PacDialog Dialog
		{
			get	
			{
				if(_PacDialog==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <Dialog>");
					}
					_PacDialog = new PacDialog(this,_FDTContainer);
				}
				return _PacDialog;
			}
		}
			
		// BulkData
		public PacBulkData BulkData
		{
			get	
			{
				if(_PacBulkData==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <BulkData>");
					}
					_PacBulkData = new PacBulkData(this,_FDTContainer);
				}
				return _PacBulkData;
			}
		}
			
		// ActiveX
		public PacActiveX ActiveX
		{
			get	
			{
				if(_PacActiveX==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <ActiveX>");
					}
					_PacActiveX = new PacActiveX(this,_FDTContainer);
					// The ActiveX package reports every open and close to OnActiveXChanged;
					// ReleaseComponents removes this delegate again.
					_PacActiveX.AddDelegate(new DelegateActiveXChange(OnActiveXChanged));
				}
				return _PacActiveX;
			}
		}
			
		// Resource
		public PacResource Resource
		{
			get	
			{
				if(_PacResource==null)
				{
					if (Tracer.IsEnabled)
					{
						Tracer.Trace(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "Starting Package <Resource>");
					}
					_PacResource = new PacResource(this);
				}
				return _PacResource;
			}

			// A null value is ignored, so the current resource package stays.
			set
			{
				if(value!=null)
				{
					_PacResource = value;
				}
			}
		}

		public ComponentManager Components
		{
			get
			{
				if(_PacComponents==null)
				{
					_PacComponents = new ComponentManager();
					// The ComponentManager receives the comm and business-object modules present
					// at first access, so it must not be reached before InitializeComponents.
					_PacComponents.InitializeComponent(this, _CommModule, _BOModule);
				}
				return _PacComponents;
			}
		}

		#endregion //Packages

		#region Audit trail

		/// <summary>
		/// Access function for generating Audit Trail entries
		/// </summary>
		/// <value>Package for logging procedures</value>
		public PacAuditTrail AuditTrail
		{
			get
			{
				if(_PacAuditTrail == null) 
				{
					// Created with the container known at first access, like the other packages.
					_PacAuditTrail = new PacAuditTrail(this, FdtContainer);
				}
				return _PacAuditTrail;
			}
		}

		#endregion // Audit trail

		#region public virtual methods 

		/// <summary>
		/// The ComponentManager itself serves as the GUI connector.
		/// </summary>
		protected virtual CWBASEINTERFACESLib.ICWGUIConnector HandlerICWGuiConnector_GetGuiConnector()
		{// default implementation in CWBaseDTM
			return this.Components;
		}

		/// <summary>
		/// Default: every device name counts as licensed; a false result makes
		/// SetUserInfoAndCheckLicense report missing instantiation rights.
		/// </summary>
		protected virtual bool CheckLicense(string DtmDeviceName)
		{
			return true;
		}

		/// <summary>
		/// Called by the release job before the shutdown job is queued; the default does nothing.
		/// </summary>
		protected virtual void UncheckLicense()
		{
		}

		/// <summary>
		/// Only missing instantiation rights reach the frame as a message here; other operations
		/// pass silently unless a subclass handles them.
		/// </summary>
		protected virtual void OperationNotLicensed(LICENSE_OPERATION licenseOperation)
		{
			switch (licenseOperation)
			{
				case LICENSE_OPERATION.LICENSE_OPERATION_INSTANTIATION:
					Events.OnErrorMessage(Dict("[NoValidLicenseForInstantiationMessage]") + DtmDeviceName);
					break;
			}
		}

		public virtual void Handle_OnLicenseServerLost()
		{
		}

		public virtual void Handle_OnLicenseStateChanged(bool bOldState, bool bNewState)
		{
		}

		/// <summary>
		/// Checks in order: default, test, online, evaluation. For example, EvaluationPeriod 0
		/// gives EVALUATION, shown as expired, and −1 with no other flag gives NONE, as does a
		/// missing license object.
		/// </summary>
		public virtual enumLicenseStatus GetLicenseStatus()
		{
			enumLicenseStatus eRetVal = enumLicenseStatus.LICENSE_STATUS_NONE;
			if (_uLicense != null)
			{
				if (_uLicense.DefaultLicense)
				{
					eRetVal = enumLicenseStatus.LICENSE_STATUS_DEFAULT;
				}
				else if (_uLicense.TestLicense)
				{
					eRetVal = enumLicenseStatus.LICENSE_STATUS_TEST;
				}
				else if (_uLicense.OnlineLicense)
				{
					eRetVal = enumLicenseStatus.LICENSE_STATUS_ONLINE;
				}
				else if (_uLicense.EvaluationPeriod >= 0)
				{
					eRetVal = enumLicenseStatus.LICENSE_STATUS_EVALUATION;
				}
			}
			return eRetVal;
		}

		/// <summary>
		/// Sets the visible license label and the observer restriction from the license status. It
		/// does nothing before InitializeComponents has created _LicenseStatus.
		/// </summary>
		public virtual void ConfigureLicenseStatus()
		{
			if (_LicenseStatus != null)
			{
				bool bRestrictUserLevelToObserver = false;
				
				enumLicenseStatus eLicenseStatus = GetLicenseStatus();

				string sLabel;
				switch (eLicenseStatus)
				{
					case enumLicenseStatus.LICENSE_STATUS_NONE:
						_LicenseStatus.ShowStatus = false;
						_LicenseStatus.Text = string.Empty;
						break;
					case enumLicenseStatus.LICENSE_STATUS_ONLINE:
						_LicenseStatus.ShowStatus = true;
						_LicenseStatus.Text = Resource.GetResourceLabel("GLOBAL", "__ONLINE_LICENSE_STATUS_LABEL", DATASET.DATASET_ACTIVE);
						break;
					case enumLicenseStatus.LICENSE_STATUS_TEST:
						_LicenseStatus.ShowStatus = true;
						_LicenseStatus.Text = Resource.GetResourceLabel("GLOBAL", "__TEST_LICENSE_STATUS_LABEL", DATASET.DATASET_ACTIVE);
						break;
					case enumLicenseStatus.LICENSE_STATUS_DEFAULT:
						_LicenseStatus.ShowStatus = true;
						_LicenseStatus.Text = Resource.GetResourceLabel("GLOBAL", "__DEFAULT_LICENSE_STATUS_LABEL", DATASET.DATASET_ACTIVE);
						break;
					case enumLicenseStatus.LICENSE_STATUS_EVALUATION:
						int nEvaluationPeriod = 0;
						if (_uLicense != null)
						{
							nEvaluationPeriod = _uLicense.EvaluationPeriod;
						}
						string sFormattedLabel;
						// A positive period is put into the format label, for example "{0}" with
						// 12 shows 12. Zero means expired, which restricts the user to observer.
						if (nEvaluationPeriod > 0)
						{
							sFormattedLabel = Resource.GetResourceLabel("GLOBAL", "__EVALUATION_LICENSE_STATUS_LABEL_FORMAT", DATASET.DATASET_ACTIVE);
							sLabel = String.Format(sFormattedLabel, nEvaluationPeriod);
						}
						else
						{
							bRestrictUserLevelToObserver = true;
							sLabel = Resource.GetResourceLabel("GLOBAL", "__EVALUATION_LICENSE_EXPIRED_STATUS_LABEL", DATASET.DATASET_ACTIVE);
						}
						_LicenseStatus.ShowStatus = true;
						_LicenseStatus.Text = sLabel;
						break;
				}

				// The restriction is written into the user information each time, so a renewed
				// license lifts it again.
				if (_UserInfo != null)
				{
					_UserInfo.RestrictUserLevelToObserver = bRestrictUserLevelToObserver;
				}

				// Once set, the write permission for observers stays on.
				if (bRestrictUserLevelToObserver)
				{
					_AllowSetParametersAsObserver = true;
				}
			}
		}

		private void SetUserInfoToObserverAndCheckLicense()
		{
			// Default user information: observer level, with no project or user name.
			ZenbeFen.BaseDefinitions.XmlUserInformation defUserInfo = _XmlProvider.GetInstance4UserInformation("<?xml version='1.0' encoding='utf-8'?><FDT xmlns='x-schema:FDTUserInformationSchema.xml' xmlns:fdt='x-schema:FDTDataTypesSchema.xml'><FDTUserInformation projectName='' userName='' userLevel='observer' oemService='0' administrator='0' loginLocation='' /></FDT>");
			SetUserInfoAndCheckLicense(defUserInfo);
		}

		/// <summary>
		/// Stores the user information and passes its level to the business object before the
		/// license check, so BOModule must already be attached. True only when the license check
		/// passes.
		/// </summary>
		private bool SetUserInfoAndCheckLicense(ZenbeFen.BaseDefinitions.XmlUserInformation xmlUserInfo)
		{
			bool bRetVal = false;
			_UserInfo = xmlUserInfo;
			BOModule.SetUserLevel(_UserInfo.UserLevel); //Mark new UserLevel in BOModule
			if (!CheckLicense(_DeviceName))
			{
				OperationNotLicensed(LICENSE_OPERATION.LICENSE_OPERATION_INSTANTIATION);
				bRetVal = false;
			}
			else
			{
				ConfigureLicenseStatus();
				bRetVal = true;
			}
			return bRetVal;
		}

		#endregion //public virtual methods
		
		#region protected virtual methods
	
		protected internal virtual bool DTMHasChannels()
		{
			return false;
		}

		#endregion //protected virtual methods

        #region methods to be deleted or redesigned
        /// <summary>
        /// Builds a new function list, marks the functions whose controls are open, and tells the
        /// frame when asked. The result is the frame's answer, or true without notification.
        /// </summary>
        public bool RecalculateFunctions(bool bTriggerFrame)
        {
            Tracer.TraceIn();
            bool bRetVal = false;
            if (_FunctionInfo != null)
            {
                _FunctionInfo.Release();
                _FunctionInfo = null;
            }
            _FunctionInfo = new ZenbeFen.BaseDefinitions.FunctionInfo(this);
            CalculateFunctionsInternal(ref _FunctionInfo);
            if ( bTriggerFrame )
            {
                bRetVal =  Events.OnFunctionChanged();
            }
            else
            {
                bRetVal = true;
            }
            Tracer.TraceOut();
            return bRetVal;
        }

        /// <summary>
        /// Reports readiness once per signal: clearing the flag keeps a second transition from
        /// notifying the frame again.
        /// </summary>
        internal void OnPreparedToReleaseCommunication()
        {
            Tracer.TraceIn();
            if (_bReleaseCommSignaled == true)
            {
                _bReleasingComm = true;
                _bReleaseCommSignaled = false;
                Events.OnPreparedToReleaseCommunication();
            }
            Tracer.TraceOut();
        }

		/// <summary>
		/// The parameter handler is asked with "&lt;FDT/&gt;" first. Only when it returns false is
		/// the ParameterInfo document used; a true result with an empty string is passed on as it
		/// is.
		/// </summary>
		public bool OnParameterChanged(bool bTriggerFrame)
		{
			Tracer.TraceIn();
			bool bRetVal = false;
			string sXmlParameterInfo= "";

			//HandleIDtmParameter_GetParameters Call to make  possible changes to ParameterDocument before frame 
			if ( !HandleIDtmParameter_GetParameters("<FDT/>", ref sXmlParameterInfo))
			{
				if(_Parameter!=null)
				{
					sXmlParameterInfo =	_Parameter.GetParameterInfo();
				}
				else
				{
					sXmlParameterInfo = "<?xml version=\"1.0\" ?><FDT></FDT>";
				}
			}

			// Without a frame trigger the document is built but not sent, and the result is true.
			if ( bTriggerFrame )
			{
				bRetVal =  Events.OnParameterChanged(sXmlParameterInfo);
			}
			else
			{
				bRetVal = true;
			}

			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// The function list is rebuilt only when a function's first control opens or its last
		/// tracked control closes; further opens of the same id change nothing.
		/// </summary>
		private void OnActiveXChanged(bool bOpened, int functionId, string instanceId, int nInstances)
		{
			if (bOpened)
			{
				if(!_OpenFunctions.Contains(functionId))
				{
					_OpenFunctions.Add(functionId, null);
					RecalculateFunctions(true);
				}
			}
			else
			{
				if(_OpenFunctions.Contains(functionId))
				{
					_OpenFunctions.Remove(functionId);
					RecalculateFunctions(true);
				}
			}
		}

		#endregion

		#region abstract protected methods

		protected abstract bool HandleIDtm_SetCommunication(IFdtCommunication communication);

		protected abstract void HandleIDtmInformation_GetInformation(ref InformationInfo DtmInfo);

		/// <summary>
		/// Fills the ParameterInfo; called after InitNew, after Environment on a loaded instance,
		/// and after Import.
		/// </summary>
		protected abstract bool CalculateParameters(ref ParameterInfo ParameterInfo);
		
		#endregion //abstract protected methods

		#region virtual protected methods

		/// <summary>
		/// Trigger for the Config method.
		/// </summary>
		/// <param name="userInfo">String of XML with UserInfo, see FDT Spec</param>
		/// <returns></returns>
		protected virtual bool HandleIDtm_Config(string userInfo) 
		{
			// The default accepts every user information.
			Tracer.TraceIn();
			
			Tracer.TraceOut();
			return true;
			
		}

		protected bool HandleIDtm_Environment(string systemTag, IFdtContainer container)
		{
			Tracer.TraceIn();
			if (Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, systemTag);
			}
			bool bRetVal = false;

			// get informed about SystemTag  and Container
			_SystemTag = systemTag;
			// Container and tag are stored even when the result is false, and the schema path
			// comes from the container when there is one.
			_FDTContainer = container;
			if(_FDTContainer != null)
			{
				_SchemaPath = _FDTContainer.GetXmlSchemaPath();
			}

			if( _SystemTag!="" && _FDTContainer!=null)
				bRetVal = true;
			
			// The progress manager sends its events through the Events package, which gets created
			// here with the container just stored.
			_ProgressManager.Events = Events;
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// The base ignores the operation state and keeps one calculated list until
		/// RecalculateFunctions or release replaces it.
		/// </summary>
		protected virtual bool HandleIDtm_GetFunctions(ZenbeFen.BaseDefinitions.OPERATION_STATE operationState, ref string FktInfo)
		{
			if (_FunctionInfo == null)
			{
				_FunctionInfo = new ZenbeFen.BaseDefinitions.FunctionInfo(this);
				CalculateFunctionsInternal(ref _FunctionInfo);
			}
			FktInfo = _FunctionInfo.GetFunctionInfo();
			return true;
		}

		protected virtual bool HandleIDtm_InitNew(string deviceType)
		{
			Tracer.TraceIn();
			
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, deviceType);
			}
			bool bRetVal = false;


			// _DeviceType is replaced even when no device name is found and the result is false.
			_DeviceType = new ZenbeFen.BaseDefinitions.DeviceTypeInfo(deviceType);			

			ZenbeFen.BaseDefinitions.XmlSeeker xpaDevType = new ZenbeFen.BaseDefinitions.XmlSeeker(deviceType);
			// Success requires the name attribute of the device type's version information; its
			// value becomes the device name.
			System.Xml.XmlNode xnName= xpaDevType.SelectSingleNode("//x:FDT/fdt:DtmDeviceType/fdt:VersionInformation/@name");
			if(null!=xnName)
			{
				_DeviceName = xnName.Value;
				bRetVal = true;
			}				


			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// The base handles no non-GUI functions and returns false, so subclasses must override it
		/// for those.
		/// </summary>
		protected virtual bool HandleIDtm_InvokeFunctionRequest(string invokeId, Int64 functionId, string functionCall) 
		{
			if(Tracer.IsEnabled)
			{
				Tracer.TraceIn();
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "InvokeId:" + invokeId + "   FunctionId:" + functionId.ToString() + "   FunctionCall:" + functionCall);
				Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "IDtm_InvokeFunctionRequest not yet supported! You have to override HandleIDtm_InvokeFunctionRequest to handle non-GUI functions!");
			}
			bool bRetVal = false;
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "HandleIDtm_InvokeFunctionRequest returns " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Default: deletion is always allowed.
		/// </summary>
		protected virtual bool HandleIDtm_PrepareToDelete()
		{
			Tracer.TraceIn();
			bool bRetVal = true;
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "HandleIDtm_PrepareToDelete returns " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}


		protected virtual void HandleIDtm_PrepareToRelease()
		{
			Tracer.TraceIn();
			Tracer.TraceOut();
		}



		/// <summary>
		/// Default: no veto against releasing the communication.
		/// </summary>
		protected virtual bool HandleIDtm_PrepareToReleaseCommunication()
		{
			Tracer.TraceIn();
			bool bRetVal = true;
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "HandleIDtm_PrepareToReleaseCommunication returns " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}


		protected virtual bool HandleIDtm_PrivateDialogEnabled(bool enabled)
		{
			Tracer.TraceIn();
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "PrivateDialogEnabled is " + enabled.ToString());
			}

			// note down whether private dialogs are enabled
			_PrivateDialogEnabled = enabled;
			
			Tracer.TraceOut();
			return true;
		}

		protected virtual bool HandleIDtm_ReleaseCommunication()
		{
			bool bRetVal = true;
			Tracer.TraceIn();
			// Dropping the frame communication object is the only work the base does on release.
			_FdtCommunication = null;
			if(Tracer.IsEnabled)
			{
				Tracer.Trace(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_DEBUG, "HandleIDtm_ReleaseCommunication returns " + bRetVal.ToString());
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		protected virtual bool HandleIDtmParameter_GetParameters(string parameterPath, ref string Parameters)
		{
			Tracer.TraceIn();
			
			Tracer.TraceOut();
			return false;
		}


		protected virtual bool HandleIDtmParameter_SetParameters(string parameterPath, string FdtXmlDocument) 
		{
			bool bRetVal = true;
			Tracer.TraceIn();
			
			// The parameter document updates ParameterInfo first, then the business object imports
			// the variables under the configured export mode; a failed import is reported to the
			// frame.
			ZenbeFen.BaseDefinitions.XmlParameters xmlParameters = _XmlProvider.GetInstance4SetGetParameter(FdtXmlDocument);
			if(null != _Parameter)
			{
				_Parameter.SetParameterInfo(xmlParameters);
			}
			
			bRetVal = BOModule.ImportVariables(xmlParameters, _Configuration.ExportMode);
			if (!bRetVal)
			{
				Events.OnErrorMessage("SetParameters: No data could be read from Parameters document.");
			}
			Tracer.TraceOut();
			return bRetVal;
		}


		protected virtual bool HandleIDtmActiveXInformation_GetActiveXGuid(string functionCall, Int32 iFunctionId, ref string Guid)
		{
			Tracer.TraceIn();
			bool bRetVal=false;
			// Only functions that are currently available get a GUID; the second argument is
			// passed as true.
			if(Functions.IsFunctionAvailable(iFunctionId, true))
			{
				// A GUID from Components wins; otherwise the configured GUI container's GUID is
				// used.
				bRetVal = Components.GetGUIContainerGuid(iFunctionId, ref Guid);
				if(!bRetVal)
				{
					// provide Guid of container if not provided by child

					switch (_Configuration.Container)
					{
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V1:
							Guid = GUICONTAINER1_GUID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V2:
							Guid = GUICONTAINER2_GUID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V3:
							Guid = GUICONTAINER3_GUID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V7:
							Guid = GUICONTAINER7_GUID;
							bRetVal = true;
							break;
						default:
							Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "IDtmActiveXInformation_GetActiveXGuid not yet supported! You have to override HandleIDtmActiveXInformation_GetActiveXGuid to handle GUI functions!");
							break;
					}
				}
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Same selection as GetActiveXGuid, returning the container's ProgID instead.
		/// </summary>
		protected virtual bool HandleIDtmActiveXInformation_GetActiveXProgId(string functionCall, Int32 iFunctionId, ref string ProgId)
		{
			Tracer.TraceIn();
			bool bRetVal=false;
			if(Functions.IsFunctionAvailable(iFunctionId, true))
			{
				bRetVal = Components.GetGUIContainerProgId(iFunctionId, ref ProgId);
				if(!bRetVal)
				{
					// provide ProgId of container if not provided by child
					switch (_Configuration.Container)
					{
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V1:
							ProgId = GUICONTAINER1_PROGID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V2:
							ProgId = GUICONTAINER2_PROGID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V3:
							ProgId = GUICONTAINER3_PROGID;
							bRetVal = true;
							break;
						case ZenbeFen.BaseDefinitions.GUI_CONTAINER.GUI_CONTAINER_V7:
							ProgId = GUICONTAINER7_PROGID;
							bRetVal = true;
							break;
						default:
							Tracer.Error(TRACE_MODULE.CW_COMPONENT, TRACE_LEVEL.TL_NORMAL, "IDtmActiveXInformation_GetActiveXProgId not yet supported! You have to override HandleIDtmActiveXInformation_GetActiveXProgId to handle GUI functions!");
							break;
					}
				}
			}
			Tracer.TraceOut();
			return bRetVal;
		}

		/// <summary>
		/// Default: child parameter changes need no action.
		/// </summary>
		protected virtual bool HandleIFdtEvents_OnChildParameterChanged(string systemTag)
		{
			Tracer.TraceIn();
			Tracer.TraceOut();
			return true;
		}

		/// <summary>
		/// Counts a lock held elsewhere and blocks the business object;
		/// HandleIFdtEvents_OnUnlockDataSet reverses both steps.
		/// </summary>
		protected virtual bool HandleIFdtEvents_OnLockDataSet(string systemTag, string userName)
		{
			Tracer.TraceIn();
			lock (_SyncLocking)
			{
				_iIsDatasetLocked++;
				this.BOModule.LockDataset();
			}
			Tracer.TraceOut();
			return true;
		}

		protected virtual void HandleIFdtEvents_OnParameterChanged(string systemTag, string parameter)
		{
			Tracer.TraceIn();
			// Changes from other DTMs are imported only for users above observer.
			if(this.UserInfo.UserLevel != ZenbeFen.BaseDefinitions.USERLEVEL.USERLEVEL_OBSERVER)
			{
				ZenbeFen.BaseDefinitions.XmlParameters xmlParameters = _XmlProvider.GetInstance4SetGetParameter(parameter);
				if(null != _Parameter)
				{
					_Parameter.SetParameterInfo(xmlParameters);
				}
				BOModule.ImportVariables(xmlParameters, _Configuration.ExportMode);
			}
			else
			{
				if(Tracer.IsEnabled)
				{
					Tracer.Error(TRACE_MODULE.CW_DTM, TRACE_LEVEL.TL_NORMAL, "SetParameters: Cannot write parameters if Userlevel is Observer");
				}
			}
			Tracer.TraceOut();
		}


		/// <summary>
		/// Returning true lets OnUnlockDataSet ask the frame for a save unless the export mode is
		/// EXPORT_NEVER.
		/// </summary>
		protected virtual bool HandleIFdtEvents_OnUnlockDataSet(string systemTag, string userName)
		{
			Tracer.TraceIn();
			lock (_SyncLocking)
			{
				_iIsDatasetLocked--;
				BOModule.UnlockDataset();
			}

			Tracer.TraceOut();
			return true;
		}

		protected virtual bool HandleIDtmDocumentation_GetDocumentation(string strXMLFDTFunctionCall, int functionId, ref string strXMLFDTDocumentation)
		{
			// Documentation is produced entirely by the business object.
			return this.BOModule.HandleIDtmDocumentation_GetDocumentation(strXMLFDTFunctionCall, functionId, ref strXMLFDTDocumentation);
		}

		protected virtual bool HandleIDtmImportExport_Export(System.Runtime.InteropServices.UCOMIStream streamExport)
		{		        
			bool bRetVal=false;
			byte[] baBuffer;
			IntPtr bytesWritten = new System.IntPtr(0);

			// The exported stream holds the full persisted buffer, header included, so Import can
			// read it back through LoadPersistentData.
			if(bRetVal = SavePersistentData(out baBuffer))
			{				
				streamExport.Write(baBuffer, baBuffer.Length, bytesWritten);
			}
			return bRetVal;
		}

		protected virtual bool HandleIDtmImportExport_Import(System.Runtime.InteropServices.UCOMIStream streamImport)
		{
			bool bRetVal=false;
			byte[] baBuffer;
			IntPtr bytesRead = new System.IntPtr(0);

			STATSTG statstg;	
			// Reads the whole stream. An empty stream returns false and leaves the current data
			// unchanged.
			streamImport.Stat(out statstg, 0);
			if(statstg.cbSize>0)
			{
				//read Data
				baBuffer = new byte[statstg.cbSize];
				streamImport.Read(baBuffer, System.Convert.ToInt32(statstg.cbSize), bytesRead);
				// dataset
				LoadPersistentData(baBuffer);

				// Recalculate DocumentState
				_Parameter.SetTransientValidModified();
				// After the load, the document is marked as modified and the parameters are
				// calculated again.
				CalculateParameters(ref _Parameter);

				bRetVal = true;
			}
			return bRetVal;
		}
		#endregion //virtual protected methods

		/// <summary>
		/// For each function with an open control, the OPENED bit is cleared and the GUI feature is
		/// replaced. For example, a GUI function on the original dataset becomes PRINT, and any
		/// other dataset gives PARAMETRISE.
		/// </summary>
		private bool CalculateFunctionsInternal(ref ZenbeFen.BaseDefinitions.FunctionInfo FuncInfo)
		{
			bool bRetVal = CalculateFunctions(ref FuncInfo);
			
			foreach(int key in _OpenFunctions.Keys)
			{
				ZenbeFen.BaseDefinitions.FunctionInfo.FunctionEntry fkt = FuncInfo.GetFunctionEntry(key);
				if(fkt!=null)
				{
					fkt.Status = fkt.Status & ~ZenbeFen.BaseDefinitions.STATUS.STATUS_OPENED;

					if((fkt.Feature & ZenbeFen.BaseDefinitions.FEATURE.FEATURE_GUI) == ZenbeFen.BaseDefinitions.FEATURE.FEATURE_GUI)
					{
						fkt.Feature = fkt.Feature & ~ZenbeFen.BaseDefinitions.FEATURE.FEATURE_GUI;
						if(fkt.DataSet == ZenbeFen.BaseDefinitions.DATASET.DATASET_ORIGINAL)
						{
							fkt.Feature = fkt.Feature | ZenbeFen.BaseDefinitions.FEATURE.FEATURE_PRINT;
						}
						else
						{
							fkt.Feature = fkt.Feature | ZenbeFen.BaseDefinitions.FEATURE.FEATURE_PARAMETRISE;
						}
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Default: the ComponentManager supplies the functions.
		/// </summary>
		protected virtual bool CalculateFunctions(ref ZenbeFen.BaseDefinitions.FunctionInfo FuncInfo)
		{
			Components.GetFunctions(ref FuncInfo);
			return true;
		}
	}
}

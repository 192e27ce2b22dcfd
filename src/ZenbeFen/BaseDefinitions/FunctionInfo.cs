/*
 * Keeps a tree of function groups and function entries for one DTM module and renders it as the
 * function-list XML of the FDT schema. The root, built by the internal constructor, subscribes to
 * the module's communication-state and language events. Child groups made through
 * CreateFunctionGroup copy the root's communication flag when they are created. Lookups by
 * function id check each node's own entries before its child groups, depth first. GetFunctionInfo
 * on the root emits the whole document by calling GetFunctionInfoFragment on groups and
 * GetFunctionEntryFragment on entries. Release on the root tears the tree down and detaches the
 * handlers.
 */
using System;
using System.Collections;
using System.IO;

using ZenbeFen.Tracer;
using CyleNor;

namespace ZenbeFen.BaseDefinitions
{
	public class FunctionInfo
	{

        #region Members

        /// <summary>
        /// The owning module supplies dictionary lookups, language strings, the license check, the
        /// tracer and the frame notification. Release sets it to null.
        /// </summary>
        private CWBaseDTM _DTMModule;

        /// <summary>
        /// Entries placed directly at this level of the tree, kept in the order they were added.
        /// </summary>
        private ArrayList _ArrayFunctions;

		/// <summary>
		/// Child FunctionInfo groups, each of which may hold its own entries and groups.
		/// </summary>
		private ArrayList _ArraySubFunctions;

		private string _strLabel;

		private string _strHelp;

		private string _strFdtName;

        /// <summary>
        /// Application id of a standard group. The root and user groups hold -1, which
        /// GetApplicationString turns into an empty string.
        /// </summary>
        private APPLIDS _ApplId;

		private STATUS _enStatus;

		/// <summary>
		/// True for the root and for groups built from an APPLIDS. Only these accept
		/// AddStandardFunction, and non-root ones render as StandardFunctions. False for labelled
		/// user groups.
		/// </summary>
		private bool _bStandardFunction;

		/// <summary>
		/// Only the root holds the event subscriptions and raises OnFunctionChanged on language
		/// changes.
		/// </summary>
		private bool _bIsRoot;

		/// <summary>
		/// Decides whether FUNCTION_ENABLED or FUNCTION_OFFLINE makes a function enabled. Only the
		/// root's value follows communication-state events, while child groups keep the value
		/// copied when they were created.
		/// </summary>
		private bool _bHasCommunication;

        #endregion Members

        #region Methods

        internal FunctionInfo(CWBaseDTM DTMModule)
		{
            _DTMModule = DTMModule;
            _bStandardFunction = true;

			_ArrayFunctions		= new ArrayList();
			_ArraySubFunctions	= new ArrayList();

			_strLabel	= "";
            _ApplId     = (APPLIDS) (-1); //-1 is also the initial value of enumerated type APPLIDS
			_strHelp	= "";
			_strFdtName	= "";

            _enStatus = 0; 
            _bIsRoot = true;

            // Any of these five module states counts as having communication, and any other state
            // starts the root in offline mode.
            if ( (DTMModule.CurrentState == FDT_STATE.DTM_OFFLINE_STATE) ||
                 (DTMModule.CurrentState == FDT_STATE.DTM_PROGRESS_STATE) || 
                 (DTMModule.CurrentState == FDT_STATE.DTM_ONLINE_STATE)  ||
                 (DTMModule.CurrentState == FDT_STATE.DTM_SEMIONLINE_STATE) ||
                 (DTMModule.CurrentState == FDT_STATE.DTM_INITIALIZATION) )
            {
                _bHasCommunication = true;
            }
            else
            {
                _bHasCommunication = false;
            }
            
            // These handlers stay attached until Release is called on the root. Until then the
            // module's delegates keep a reference to this tree and keep calling it.
            DTMModule.Delegates.DelegateCommunicationStateChanged += new DelegateCommunicationStateChanged( OnCommunicationStateChange );
            DTMModule.Delegates.DelegateLanguageChanged += new DelegateLanguageChanged( OnLanguageIdChange );
		}

        /// <summary>
        /// Standard group constructor: the group is rendered as StandardFunctions with its
        /// application id and its own Status element.
        /// </summary>
        protected FunctionInfo(CWBaseDTM DTMModule, APPLIDS	applId, string strHelp, string strFdtName, STATUS enStatus, bool bHasCommunication)
		{
            _DTMModule = DTMModule;
            _bStandardFunction = true;

			_ArrayFunctions		= new ArrayList();
			_ArraySubFunctions	= new ArrayList();

			_strLabel	= "";
			_ApplId		= applId;
			_strHelp	= strHelp;
			_strFdtName	= strFdtName;
			_enStatus	= enStatus;

			_bIsRoot	= false;
			_bHasCommunication = bHasCommunication;
		}

		/// <summary>
		/// User group constructor: the label is stored exactly as passed, not looked up in the
		/// dictionary, and is written as the Functions label.
		/// </summary>
		protected FunctionInfo(CWBaseDTM DTMModule, string strDefaultLabel, string strHelp, string strFdtName, STATUS enStatus, bool bHasCommunication)
		{
            _DTMModule = DTMModule;
            _bStandardFunction = false;

			_ArrayFunctions		= new ArrayList();
			_ArraySubFunctions	= new ArrayList();

			_strLabel	= strDefaultLabel;
            _ApplId = (APPLIDS) (-1); //-1 is also the initial value of enumerated type APPLIDS
			_strHelp	= strHelp;
			_strFdtName	= strFdtName;
			_enStatus	= enStatus;

			_bIsRoot	= false;
			_bHasCommunication = bHasCommunication;
		}

		/// <summary>
		/// Child groups are released first, then the root detaches its handlers. Afterwards the
		/// node has no module, so any later call that reaches _DTMModule throws.
		/// </summary>
		internal void Release()
		{
			foreach (FunctionInfo info in _ArraySubFunctions)
			{
				info.Release();
			}

			if (_bIsRoot == true)
			{
				_DTMModule.Delegates.DelegateCommunicationStateChanged -= new DelegateCommunicationStateChanged( OnCommunicationStateChange );
				_DTMModule.Delegates.DelegateLanguageChanged -= new DelegateLanguageChanged( OnLanguageIdChange );
			}

            _ArraySubFunctions.Clear();
			_ArrayFunctions.Clear();
            _DTMModule = null;
		}

        /// <summary>
        /// Works only on the root, so standard groups hang directly below it. On any other group,
        /// or if construction throws, null is returned.
        /// </summary>
        public FunctionInfo CreateFunctionGroup(APPLIDS applId, string	strHelp, string	strFdtName, STATUS enStatus)
		{
			FunctionInfo info = null;
			try
			{
				if (_bIsRoot == true)
				{
                    info = new FunctionInfo(_DTMModule, applId, strHelp, strFdtName, enStatus, _bHasCommunication);
					_ArraySubFunctions.Add(info);
				}
			}
			catch
			{
				info = null;
				return info;
			}

			return info;
		}

		/// <summary>
		/// Unlike the APPLIDS overload, this works at any level, so user groups can nest to any
		/// depth.
		/// </summary>
		public FunctionInfo CreateFunctionGroup( string strDefaultLabel, string strHelp, string strFdtName, STATUS enStatus )
		{
			FunctionInfo info = null;
			
			try
			{
                info = new FunctionInfo(_DTMModule, strDefaultLabel, strHelp, strFdtName, enStatus, _bHasCommunication);
				_ArraySubFunctions.Add(info);
			}
			catch
			{
				info = null;
				return info;
			}

			return info;
		}

        public bool AddStandardFunction(APPLIDS applId, string strFdtName, string strHelp, int iFunctionId, STATUS enStatus, string strInnerProgId, string strInitString, DATASET enDataset)
        {
            // The default features are a non-modal GUI plus configurable printing, with no icon.
            return AddStandardFunction(applId, strFdtName, strHelp, iFunctionId, enStatus, (FEATURE)(FEATURE.FEATURE_SHOW_NON_MODAL | FEATURE.FEATURE_PRINTABLE_CONFIGUREABLE), strInnerProgId, strInitString, enDataset, null);
        }
        public bool AddStandardFunction(APPLIDS applId, string strFdtName, string strHelp, int iFunctionId, STATUS enStatus, FEATURE enFeature, string strInnerProgId, string strInitString, DATASET enDataset)
        {
            return AddStandardFunction(applId, strFdtName, strHelp, iFunctionId, enStatus, enFeature, strInnerProgId, strInitString, enDataset, null);
        }

		/// The passed progid is checked for a correct registration (query value set in
		/// constructor of functionEntry class)
		public bool AddStandardFunction(APPLIDS applId, string strFdtName, string strHelp, int iFunctionId, STATUS enStatus, FEATURE enFeature, string strInnerProgId, string strInitString, DATASET enDataset, string strIconPath)
		{
			bool bResult = false;
			// The help key is looked up for display, and the raw key is kept in the entry. The
			// entry's label is the FDT application name, which the fragment also writes as
			// applicationId. An APPLIDS outside the mapped set gives an empty label, and such an
			// entry is left out of the XML.
			string strHelpLanguageString = _DTMModule.Dict(strHelp);

			// Returns false on user groups, and also when an entry with the same id already exists
			// in this node or anywhere below it.
			if (_bStandardFunction == true)
			{
                if (GetFunctionEntry(iFunctionId) == null)
                {
                    _ArrayFunctions.Add(new FunctionInfo.FunctionEntry(true, GetApplicationString(applId), "", strFdtName, strHelpLanguageString, strHelp, iFunctionId, enStatus, enFeature, strInnerProgId, strInitString, enDataset, strIconPath));
                    bResult = true;
                }
			}
			return bResult;
		}

        public bool AddUserFunction(string strDefaultLabel, string strFdtName, string strHelp, int iFunctionId, STATUS enStatus, FEATURE enFeature, string strInnerProgId, string strInitString, DATASET enDataset)
        {
            // Same as the full overload, with no icon.
            return AddUserFunction(strDefaultLabel, strFdtName, strHelp, iFunctionId, enStatus, enFeature, strInnerProgId, strInitString, enDataset, null);
        }

		/// The passed progid is checked for a correct registration (query value set in
		/// constructor of functionEntry class)
		/// The function entry is marked as not licensed if no license is available for the progid
		/// passed (only checked if the FEATURE_SHOW_NON_MODAL flag is set on enFeature parameter)
		public bool AddUserFunction(string strDefaultLabel, string strFdtName, string strHelp, int iFunctionId, STATUS enStatus, FEATURE enFeature, string strInnerProgId, string strInitString, DATASET enDataset, string strIconPath)
		{
			bool bResult				= false;
			// The looked-up label may hold a '|'-separated list of language keys and texts.
			// GetFunctionEntryFragment resolves that list when rendering.
			string strDefaultLangString = _DTMModule.Dict(strDefaultLabel);
			string strHelpLanguageString= _DTMModule.Dict(strHelp);

            if (GetFunctionEntry(iFunctionId) == null)
            {
                FunctionInfo.FunctionEntry entry;
                // Applies only to GUI functions when the module has a license object that rejects
                // the ProgID. The features are then masked down to the configurable-printing bit.
                // For example, SHOW_NON_MODAL|PRINTABLE_CONFIGUREABLE|SIZE_VARIABLE becomes
                // PRINTABLE_CONFIGUREABLE, so the entry renders with hasGUI 0 and is no longer
                // offered as a GUI function.
                if ( ( (((int)(FEATURE.FEATURE_SHOW_NON_MODAL)) & ((int)(enFeature))) > 0 ) && _DTMModule.License != null && !_DTMModule.License.IsModuleLicensed(strInnerProgId, ""))
                {
                    enFeature &= FEATURE.FEATURE_PRINTABLE_CONFIGUREABLE; //if module needs a license and computer is not licensed -> keep only the printable flag
                    entry = new FunctionInfo.FunctionEntry( false, strDefaultLangString, strDefaultLabel, strFdtName, strHelpLanguageString, strHelp, iFunctionId, enStatus, enFeature, strInnerProgId, strInitString, enDataset, strIconPath);
                    entry.IsLicensed = false; //set field to show that function is not licensed -> with this markup we can check in synchronize status
                }
                else
                {
                    entry = new FunctionInfo.FunctionEntry( false, strDefaultLangString, strDefaultLabel, strFdtName, strHelpLanguageString, strHelp, iFunctionId, enStatus, enFeature, strInnerProgId, strInitString, enDataset, strIconPath);
                }
                // Entries start with the language key "en", and later language events reach them
                // only through their group. This call aligns the new entry with the module's
                // current language at once.
                entry.OnLanguageIdChange(_DTMModule.GetCurrentLangIdString());
                _ArrayFunctions.Add(entry);

                // Status is FUNCTION_DISABLED either because the caller passed it or because the
                // constructor found no registration for the ProgID. Entries with negative ids are
                // not traced.
                if (entry.Status == STATUS.FUNCTION_DISABLED && iFunctionId >= 0)
                {
                    _DTMModule.Tracer.Trace(TRACE_MODULE.TRACE_SCHEMA, TRACE_LEVEL.TRACE_LEVEL_WARNING, string.Format("Created hidden function: FunctionId={0}, Label={1}, ProgId={2}. Maybe the SDKModule is not installed properly.", iFunctionId, strDefaultLangString, strInnerProgId));
                }

                bResult = true;
            }

            return bResult;
		}

		/// <summary>
		/// Appends an entry with id -1 and the separator status, with no duplicate check, so
		/// several separators can share that id. Always returns true.
		/// </summary>
		public bool AddSeparator()
		{
			bool bResult				= false;

			_ArrayFunctions.Add(new FunctionInfo.FunctionEntry( false, "", "", "", "", "", -1, (STATUS)(STATUS.FUNCTION_SEPARATOR), 0, "", "", DATASET.DATASET_UNDEFINED, null));
			bResult = true;

			return bResult;
		}

		/// <summary>
		/// Child groups are dropped without Release. They hold no event subscriptions, because only
		/// the root subscribes.
		/// </summary>
		public void ClearAll()
		{
			_ArrayFunctions.Clear();
			_ArraySubFunctions.Clear();
		}

		/// <summary>
		/// Finds the first match in this subtree. It then removes it from this node's list, or lets
		/// each child group try in turn until one succeeds. Returns true whenever an entry was
		/// found.
		/// </summary>
		public bool RemoveFunction( int iFunctionId ) 
		{
			bool bEntryFound = false;

			FunctionInfo.FunctionEntry entry = GetFunctionEntry( iFunctionId );
			if (entry != null)
			{
				// The entry may live in a child group; it is removed where it stands.
				if (_ArrayFunctions.Contains( entry ))
				{
					_ArrayFunctions.Remove( entry );
				}
				else
				{
					foreach (FunctionInfo info in _ArraySubFunctions)
					{
						if (info.RemoveFunction( iFunctionId )) break;
					}
				}
				bEntryFound = true;
			}
			
			return bEntryFound;
		}

		/// <summary>
		/// Updates the first entry with this id anywhere in this subtree, or returns false if there
		/// is none. The new status takes effect at the next render or availability check.
		/// </summary>
		public bool SetStatus(int iFunctionId, STATUS status)
		{
			bool bFunctionFound = false;

			FunctionInfo.FunctionEntry entry = GetFunctionEntry( iFunctionId );
			if (entry != null)
			{
				entry.Status = status;
				bFunctionFound = true;
			}

			return bFunctionFound;
		}

        /// Applicable for standard or user function
        public bool SetFeature(int iFunctionId, FEATURE feature)
        {
            bool bFunctionFound = false;

            FunctionInfo.FunctionEntry entry = GetFunctionEntry(iFunctionId);
            if (entry != null)
            {
                entry.Feature = feature;
                bFunctionFound = true;
            }

            return bFunctionFound;
        }

		/// <summary>
		/// Searches depth first: this node's entries come first, then each child group in order.
		/// The first match wins, so with ids repeated in different groups the earlier one found is
		/// returned. Returns null when the id is absent.
		/// </summary>
		public FunctionInfo.FunctionEntry GetFunctionEntry(int FunctionId)
		{
			FunctionInfo.FunctionEntry entry = null;

			//first search in our array list
			foreach (FunctionInfo.FunctionEntry _entry in _ArrayFunctions)
			{
				if (_entry.FunctionId == FunctionId)
				{
					entry = _entry;
					break;
				}
			}

			// search in our sub-arrays if not found nothing test our sub arrays (recursiv)
			if (entry ==null)
			{
				foreach (FunctionInfo info in _ArraySubFunctions)
				{
					entry = info.GetFunctionEntry(FunctionId);
					if (entry != null) break;
				}
			}

			return entry;
		}

		/// <summary>
		/// Subscribed only on the root. It stores the new state and asks the frame to reread the
		/// function list, which then uses the new enabled rules.
		/// </summary>
		internal void OnCommunicationStateChange(bool bHasCommunication)
		{
			_bHasCommunication = bHasCommunication;
			_DTMModule.Events.OnFunctionChanged();
		}

		/// <summary>
		/// Each group converts the id into a language string itself and passes the numeric id down
		/// to its children.
		/// </summary>
		internal void OnLanguageIdChange(int idNewLanguage)
		{	
			// Set language string in all FunctionEntries of this FunctionGroup and of its sub functions
			string strLangString = _DTMModule.GetLangStringFromLangId(idNewLanguage);
			foreach (FunctionInfo.FunctionEntry entry in _ArrayFunctions)
			{
				entry.OnLanguageIdChange(strLangString);
			}
			
			// Child groups are updated at every depth; only the root tells the frame.
			foreach (FunctionInfo info in _ArraySubFunctions)
			{
				info.OnLanguageIdChange(idNewLanguage);
			}

			if (_bIsRoot == true)
			{
				_DTMModule.Events.OnFunctionChanged();
			}
		}

		/// <summary>
		/// A user function matches when its SHOW_NON_MODAL bit agrees with bAsGUIFunction, and a
		/// standard function matches only GUI requests. The status must then be ENABLED while
		/// online, or OFFLINE while offline, and must not be DISABLED. For example, a GUI user
		/// function with status FUNCTION_OFFLINE is available when this node has no communication
		/// and unavailable when it has. ENABLED|OFFLINE is available either way unless DISABLED is
		/// also set.
		/// </summary>
		internal bool IsFunctionAvailable(int iFunctionId, bool bAsGUIFunction)
		{
			bool bResult = false;
			
			FunctionInfo.FunctionEntry entry = GetFunctionEntry(iFunctionId);
			if (entry != null)
			{
				// Is the function a user function whose GUI flag matches the request?
				if ( (entry.IsStandardFunction == false) && ( ((entry.Feature & FEATURE.FEATURE_SHOW_NON_MODAL) != 0) == bAsGUIFunction ) ||
					 // or is it a StandardFunction and dialogFunctions are requested?
					 (entry.IsStandardFunction == true) && ( bAsGUIFunction == true) ) 
				{
					// if the function is enabled?
					// A hidden (disabled) function is never available.
					if ( ( ((entry.Status & STATUS.FUNCTION_ENABLED) > 0) && (_bHasCommunication == true) || 
						   ((entry.Status & STATUS.FUNCTION_OFFLINE) > 0) && (_bHasCommunication == false) ) &&
						 ((entry.Status & STATUS.FUNCTION_DISABLED) == 0) )
					{
						bResult = true;
					}
				}
			}
			
			return bResult;
		}

		/// <summary>
		/// Root-level output. Child groups are written before this level's entries, while
		/// GetFunctionInfoFragment writes entries first. The root's communication flag is passed
		/// down, so every level renders with the current state rather than its own copied flag.
		/// </summary>
		internal string GetFunctionInfo() //all available functions
		{
			string strResult;
			
			if ((_ArrayFunctions.Count > 0) || (_ArraySubFunctions.Count>0)) // only if functions or sub functions available return the xml string
			{
				strResult = "<?xml version=\"1.0\"?>";
				strResult += "<FDT xmlns=\"x-schema:DTMFunctionsSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" ";
				strResult += "xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\">";
				strResult += "<Functions label=\"Functions\" fdt:name=\"\" help=\"\">";

				// Call GetFunctionInfoFragment for all subfunctions. This is a recursiv function and gets information from
				// all sub levels from the function tree
				foreach (FunctionInfo info in _ArraySubFunctions)
				{
					strResult += info.GetFunctionInfoFragment(_bHasCommunication);
				}

				// get also the fragments of the included function entries to this level of functions
				foreach (FunctionInfo.FunctionEntry entry in _ArrayFunctions)
				{
					strResult += entry.GetFunctionEntryFragment(_DTMModule, _bHasCommunication);
				}

				strResult += "</Functions>";
				strResult += "</FDT>";
			}
			else //if no functions available just return the scheme-xml
			{
				// With no entries and no groups, a self-closed Functions element is returned so
				// the document still matches the schema.
				strResult = "<?xml version=\"1.0\" ?>" +
					"<FDT xmlns=\"x-schema:DTMFunctionsSchema.xml\" xmlns:fdt=\"x-schema:FDTDataTypesSchema.xml\" " +
					"xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\" >" +
					"        <Functions label=\"Functions\" fdt:name=\"\" help=\"\"/>" + 
					"</FDT>";
			}
			
			return strResult;
		}

		/// <summary>
		/// A user group opens Functions with its label, and a standard group opens
		/// StandardFunctions with its application id and Status element. Its own entries and then
		/// its child groups are appended recursively before the matching closing tag. The flag
		/// passed in from the root replaces this group's own flag.
		/// </summary>
		internal string GetFunctionInfoFragment(bool bHasCommmunication) //all available functions
		{
			string strResult;

			if (_bStandardFunction == false)
			{
				strResult = "<Functions label=\"" + _strLabel + "\" fdt:name=\"" + _strFdtName + "\" help=\"" + _strHelp  + "\">" ;
			}
			else
			{
				strResult = "<StandardFunctions fdt:name=\"" + _strFdtName + "\" help=\"" + _strHelp + "\">";
				strResult += "<appId:ApplicationId applicationId=\"" + GetApplicationString(_ApplId) + "\"/>";
				strResult += GetStatusXmlElement(_enStatus, bHasCommmunication);
			}

			//get also the fragments of included function entries
			foreach (FunctionInfo.FunctionEntry entry in _ArrayFunctions)
			{
				strResult += entry.GetFunctionEntryFragment(_DTMModule, bHasCommmunication);
			}

			//recursively call all sub functions to build complete documents
			foreach (FunctionInfo info in _ArraySubFunctions)
			{
				strResult += info.GetFunctionInfoFragment(bHasCommmunication);
			}

			if (_bStandardFunction == false)
			{
				strResult += "</Functions>";
			}
			else
			{
				strResult += "</StandardFunctions>";
			}

			return strResult;
		}

		/// <summary>
		/// Maps each supported application id to its FDT name. Any other value, including the -1
		/// held by the root and user groups, gives an empty string.
		/// </summary>
		private string GetApplicationString(APPLIDS applId)
		{
			string strResult = "";

			switch (applId)
			{
				case APPLIDS.Appl_AdjustSetValue:
					strResult += "fdtAdjustSetValue";
					break;
				case APPLIDS.Appl_AuditTrail:
					strResult += "fdtAuditTrail";
					break;

				case APPLIDS.Appl_Configuration:
					strResult += "fdtConfiguration";
					break;
				case APPLIDS.Appl_Diagnosis:
					strResult += "fdtDiagnosis";
					break;
				case APPLIDS.Appl_Force:
					strResult += "fdtForce";
					break;
				case APPLIDS.Appl_Observe:
					strResult += "fdtObserve";
					break;
				case APPLIDS.Appl_OfflineCompare:
					strResult += "fdtOfflineCompare";
					break;
				case APPLIDS.Appl_OfflineParameterize:
					strResult += "fdtOfflineParameterize";
					break;
				case APPLIDS.Appl_OnlineCompare:
					strResult += "fdtOnlineCompare";
					break;

				case APPLIDS.Appl_OnlineParameterize:
                    strResult += "fdtOnlineParameterize";
                    break;

				default:
					strResult = "";
					break;
			}
			return strResult;
		}

		/// <summary>
		/// Builds one Status element from the status bits. For example,
		/// FUNCTION_ENABLED|FUNCTION_CHECKED while online gives checked="1" enabled="1" toggle="0"
		/// hidden="0" separator="0". The same status while offline gives enabled="0" unless
		/// FUNCTION_OFFLINE is also set. toggle is always 0.
		/// </summary>
		private static string GetStatusXmlElement(STATUS iStatus, bool bShowOnlineFunctions)
		{
			string strResult;

			strResult = "<Status ";
			// Set the Checked propertie (For Radiobuttons)
			if ((iStatus & STATUS.FUNCTION_CHECKED) > 0)
			{
				strResult += "checked=\"1\" ";
			}
			else
			{
				strResult += "checked=\"0\" ";
			}
			// Set the enabled propertie
			if ( ( ((iStatus & STATUS.FUNCTION_ENABLED) > 0) && (bShowOnlineFunctions == true) ) ||
				 ( ((iStatus & STATUS.FUNCTION_OFFLINE) > 0) && (bShowOnlineFunctions == false) ) )
			{
				strResult += "enabled=\"1\" ";
			}
			else
			{
				strResult += "enabled=\"0\" ";
			}
			strResult += "toggle=\"0\" ";
			// Set the hidden propertie
			if ((iStatus & STATUS.FUNCTION_DISABLED) > 0)
			{
				strResult += "hidden=\"1\" ";
			}
			else
			{
				strResult += "hidden=\"0\" ";
			}
			// Set the separator propertie
			if ((iStatus & STATUS.FUNCTION_SEPARATOR) > 0)
			{
				strResult += "separator=\"1\" ";
			}
			else
			{
				strResult += "separator=\"0\" ";
			}
			
			strResult += "/>";

			return strResult;
		}
        #endregion Methods

        /// <summary>
        /// One function or standard function in a group: its labels and keys, id, status, features,
        /// ProgID, init string, dataset, icon and license mark, plus the language key used when
        /// rendering its label.
        /// </summary>
        public class FunctionEntry
        {
            /// <summary>
            /// The default language key, whose text is the label fallback when the current language
            /// is missing.
            /// </summary>
            private const string _strdefaultLangID          = "en";

            private bool _bStandardFunction;
            private string _strLabel;
            private string _strLabelKey;
            private string _strHelp;
            private string _strHelpKey;
            private string _strFdtName;
            private int _functionId;
            private STATUS _iStatus;
            private FEATURE _iFeature;
            private string _strProgID;
            private string _strInitString;
            private bool _bIsLicensed;
            private DATASET _dataset;
            private string _strIconPath;

            internal FunctionEntry(bool bStandardFunction, string label, string labelKey, string fdtName, string help, string helpKey, int functionId, STATUS iStatus, FEATURE iFeature, string strProgId, string strInitString, DATASET dataset, string strIconPath)
            {
                _bStandardFunction = bStandardFunction;
                _strFdtName = fdtName;
                _strLabel = label;
                _strLabelKey = labelKey;
                _strHelp = help;
                _strHelpKey = helpKey;
                _functionId = functionId;
                _iFeature = iFeature;
                _strProgID = strProgId;
                _strInitString = strInitString;
                _dataset = dataset;
                // Licensing is checked only in AddUserFunction, which clears this flag afterwards
                // for unlicensed GUI functions.
                _bIsLicensed = true; //set in standard case to true -> the licensing check is only done on addUserfunction call
                _strIconPath = strIconPath;				
                // Any ProgID that is not found, including a null or empty one, replaces the passed
                // status with FUNCTION_DISABLED. That status renders as hidden and makes
                // IsFunctionAvailable false.
                if (IsProgIdRegistered(strProgId)) //this check could be very time consuming
                {
                    _iStatus = iStatus;
                }
                else
                {
                    _iStatus = STATUS.FUNCTION_DISABLED;
                }
            }

            /// <summary>
            /// Where the runtime has no COM registry, a ProgID counts as registered when a loaded
            /// type carries it in its ProgId attribute.
            /// </summary>
            private static bool IsProgIdRegistered(string strProgId)
            {
                // A null or empty ProgID never counts as registered.
                if (string.IsNullOrEmpty(strProgId))
                {
                    return false;
                }
                try
                {
                    // A null result means the ProgID is not registered. A NotImplementedException
                    // falls through to the attribute scan, and any other exception goes to the
                    // caller.
                    return System.Type.GetTypeFromProgID(strProgId) != null;
                }
                catch (NotImplementedException)
                {
                }
                foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // Assemblies whose types cannot all be loaded are skipped whole. The
                        // ProgId comparison is exact and case-sensitive.
                        foreach (Type type in assembly.GetTypes())
                        {
                            System.Runtime.InteropServices.ProgIdAttribute progId = (System.Runtime.InteropServices.ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(System.Runtime.InteropServices.ProgIdAttribute));
                            if (progId != null && progId.Value == strProgId)
                            {
                                return true;
                            }
                        }
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                    }
                }
                return false;
            }

            public bool IsStandardFunction
            {
                get { return _bStandardFunction; }
            }

            public string FdtLabel
            {
                get { return _strLabel; }
            }

            public string FdtLabelKey
            {
                get { return _strLabelKey; }
            }

            public string FdtHelp
            {
                get { return _strHelp; }
            }

            public string FdtHelpKey
            {
                get { return _strHelpKey; }
            }

            public string FdtName
            {
                get { return _strFdtName; }
            }

            public int FunctionId
            {
                get { return _functionId; }
            }

            public STATUS Status
            {
                get { return _iStatus; }
                set { _iStatus = value; }
            }

            public FEATURE Feature
            {
                get { return _iFeature; }
                set { _iFeature = value; }
            }

            public string ProgID
            {
                get { return _strProgID; }
            }

            public string InitString
            {
                get { return _strInitString; }
            }

            internal bool IsLicensed
            {
                get { return _bIsLicensed; }
                set { _bIsLicensed = value; }
            }

            public DATASET DataSet
            {
                get { return _dataset; }
            }
			
            public string IconPath
            {
                get { return _strIconPath; }
            }

            /// <summary>
            /// The language key used to pick the label. It starts as "en" and is replaced through
            /// OnLanguageIdChange.
            /// </summary>
            private string _strLangID = _strdefaultLangID;

            /// <summary>
            /// Returns an empty string when the label is empty. Otherwise it writes a
            /// StandardFunction element (no label attribute; the label becomes applicationId) or a
            /// Function element whose label is resolved for the current language. The name, help,
            /// id and feature attributes follow, then an optional Icon and the Status element.
            /// </summary>
            internal string GetFunctionEntryFragment(CWBaseDTM DTMModule, bool bHasCommmunication)
            {
                string strStandardFunction = "";
                if (_strLabel != "")
                {
                    if (_bStandardFunction == true)
                    {
                        strStandardFunction = "<StandardFunction ";
                    }
                    else
                    {
                        strStandardFunction = "<Function ";

                        //use label from resource
                        string strLabel = null;
                        bool bResUsable = DTMModule.Resource.IsUsable;
                        if ( strLabel != null && strLabel.Length > 0 )
                        {
                            strStandardFunction = strStandardFunction + "label=\"" + strLabel + "\" ";
                        }
                        else
                        {   
                            // use internationalized label.
                            bool bLabelSet          = false;
                            bool bLanguageFound     = false;
                            bool bDefaultfound      = false;
                            string strDefaultLabel  = string.Empty;

                            if ( _strLabel != null ) 
                            {
                                // The label is read as alternating keys and texts. With
                                // "en|Open|fr|Ouvrir" and key "fr", the "en" token marks the next
                                // token "Open" as default, "fr" matches, and "Ouvrir" is written.
                                // With key "it" nothing matches, so "Open" is used.
                                string[] strKeyAndMessages = _strLabel.Split('|');
                                foreach ( string KeyOrMessage in strKeyAndMessages )
                                {
									if ( bLanguageFound )
                                    {
										//found language -> remove headlabel and use this value (following element is the value) 
										strStandardFunction = strStandardFunction + "label=\"" + BaseFunctions.EscapeForXMLAttributeValue(KeyOrMessage) + "\" ";
										bLabelSet = true;
										break;
                                    }

                                    // Check if previously the default language label was found -> this element is the value then
                                    if ( bDefaultfound )
                                    {
                                        strDefaultLabel = KeyOrMessage;
                                        bDefaultfound = false;
                                    }

									// The current language matches regardless of case, while the
									// default key must equal "en" exactly.
									if (string.Compare(KeyOrMessage, _strLangID, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
                                    {
										//found current language string -> it is the next string
										bLanguageFound = true;
									}
                                    else if ( KeyOrMessage.Equals(_strdefaultLangID) )
                                    {
										bDefaultfound = true;
									}
                                }
                            }
							// If no "en" entry was found either, the whole unsplit label string is
							// written.
							if (!bLabelSet)
							{
								//language not found use default label
								strStandardFunction = strStandardFunction + "label=\"" + BaseFunctions.EscapeForXMLAttributeValue((strDefaultLabel == string.Empty) ? _strLabel : strDefaultLabel) + "\" " ;
							}
                        }
                    }
                    //add the remaining options
                    strStandardFunction = strStandardFunction + "fdt:name=\"" + _strFdtName + "\" ";
                    strStandardFunction = strStandardFunction + "help=\"" + _strHelp + "\" ";
                    strStandardFunction = strStandardFunction + "functionId=\"" + _functionId + "\" ";

                    // A user function whose features are exactly FEATURE_SHOW_MODAL gets no
                    // hasGUI, printable or resizable attributes. Standard functions always get
                    // them, under the StandardFunction attribute names.
                    if ( (_iFeature != FEATURE.FEATURE_SHOW_MODAL) || (_bStandardFunction == true))
                    {
                        if (_bStandardFunction == false)
                        {
                            if ( ((_iFeature & FEATURE.FEATURE_SHOW_NON_MODAL) > 0) )
                            {
                                strStandardFunction += "hasGUI=\"1\" ";
                            }
                            else
                            {
                                strStandardFunction += "hasGUI=\"0\" ";
                            }
                        }
                        
						// Configurable printing follows the same enabled rule as the Status
						// element. The offline-configurable and non-configurable printing bits
						// always give 1, and with none of the three bits set the value is 0.
						if ( (_iFeature & FEATURE.FEATURE_PRINTABLE_CONFIGUREABLE) > 0)
						{
							if ( ( ((_iStatus & STATUS.FUNCTION_ENABLED) > 0) && (bHasCommmunication == true) ) ||
								 ( ((_iStatus & STATUS.FUNCTION_OFFLINE) > 0) && (bHasCommmunication == false) ) )
							{
								if (_bStandardFunction == true)
								{
									strStandardFunction += "printableStandardFunction=\"1\" ";
								}
								else
								{
									strStandardFunction += "printable=\"1\" ";
								}
							}
							else
							{
								if (_bStandardFunction == true)
								{
									strStandardFunction += "printableStandardFunction=\"0\" ";
								}
								else
								{
									strStandardFunction += "printable=\"0\" ";
								}
							}
						}
						else if ( (_iFeature & FEATURE.FEATURE_PRINTABLE_OFFLINE_CONF) > 0 || (_iFeature & FEATURE.FEATURE_PRINTABLE_NONCONFIGUREABLE) > 0)
                        {
                            if (_bStandardFunction == true)
                            {
                                strStandardFunction += "printableStandardFunction=\"1\" ";
                            }
                            else
                            {
                                strStandardFunction += "printable=\"1\" ";
                            }
                        }
                        else
                        {
                            if (_bStandardFunction == true)
                            {
                                strStandardFunction += "printableStandardFunction=\"0\" ";
                            }
                            else
                            {
                                strStandardFunction += "printable=\"0\" ";
                            }
                        }
                        // A function with the SIZE_VARIABLE flag is written as resizable.
                        if ( (_iFeature & FEATURE.FEATURE_SIZE_VARIABLE) > 0)
                        {
                            if (_bStandardFunction == true)
                            {
                                strStandardFunction += "resizableStandardFunction=\"1\" ";
                            }
                            else
                            {
                                strStandardFunction += "resizable=\"1\" ";
                            }
                        }
                        else
                        {
                            if (_bStandardFunction == true)
                            {
                                strStandardFunction += "resizableStandardFunction=\"0\" ";
                            }
                            else
                            {
                                strStandardFunction += "resizable=\"0\" ";
                            }
                        }
                    }
                    strStandardFunction = strStandardFunction + ">";

					// The icon is written only if the file exists when the XML is rendered, so a
					// missing file just drops the Icon element.
					if (_strIconPath != null && File.Exists(_strIconPath) == true)
					{
						strStandardFunction = strStandardFunction + "<Icon path=\"" + _strIconPath + "\"/>";
					}
                    strStandardFunction = strStandardFunction + FunctionInfo.GetStatusXmlElement(_iStatus, bHasCommmunication);

                    // For standard functions the label holds the FDT application name from
                    // GetApplicationString, so it doubles as the applicationId.
                    if (_bStandardFunction == true)
                    {
                        strStandardFunction = strStandardFunction + "<appId:ApplicationId applicationId=\"" + _strLabel + "\"/>";
                    }
                    if (_bStandardFunction == true)
                    {
                        strStandardFunction = strStandardFunction + "</StandardFunction>";
                    }
                    else
                    {
                        strStandardFunction = strStandardFunction + "</Function>";
                    }
                }			
                return strStandardFunction;
            }

            /// <summary>
            /// Takes a language key string, which the group has already derived from the numeric
            /// id, and stores it for the next render.
            /// </summary>
            internal void OnLanguageIdChange(string langid)
            {
                _strLangID = langid;
            }
        }        
	}
}

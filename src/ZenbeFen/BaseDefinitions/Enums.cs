namespace ZenbeFen.BaseDefinitions
{
	/// <summary>
	/// States of a DTM. The framework's parts name the same state in several families (State_*,
	/// COMMUNICATION_*, DTM_*, Idtm*, FDT_STATE_*); names that mean the same state share its value.
	/// </summary>
	public enum FDT_STATE
	{
		State_NONE = 0,
		State_FREE = 1,
		State_DATA_ADDED = 2,
		State_PREPARED = 3,
		State_RELEASED = 4,
		FDT_STATE_GUI_RELEASED = 5,

		State_CONFIGURED = 10,
		IdtmAdvancedEdit = State_CONFIGURED,

		State_PARAMETRISED = 11,
		IdtmStandardEdit = State_PARAMETRISED,
		FDT_STATE_IDLE = State_PARAMETRISED,

		State_PARAMETRISE_RELEASEABLE = 12,
		FDT_STATE_COMM_RELEASED = State_PARAMETRISE_RELEASEABLE,

		// communication set, not connected
		State_PARAMETRISED_TRIGGERED = 20,
		State_ONLINE = State_PARAMETRISED_TRIGGERED,
		COMMUNICATION_SET = State_PARAMETRISED_TRIGGERED,
		FDT_STATE_PREPARED_TO_RELEASE_COMM = State_PARAMETRISED_TRIGGERED,
		DTM_OFFLINE_STATE = State_PARAMETRISED_TRIGGERED,
		IdtmPIdle = State_PARAMETRISED_TRIGGERED,

		State_ONLINE_CONNECTING = 21,
		COMMUNICATION_WAIT = State_ONLINE_CONNECTING,
		DTM_INITIALIZATION = State_ONLINE_CONNECTING,
		IdtmPLockPending = State_ONLINE_CONNECTING,
		FDT_STATE_GUI_ATTACHED = State_ONLINE_CONNECTING,

		State_ONLINE_CONNECTED = 22,
		COMMUNICATION_UP = State_ONLINE_CONNECTED,
		DTM_ONLINE_STATE = State_ONLINE_CONNECTED,
		IdtmPStandardEdit = State_ONLINE_CONNECTED,
		FDT_STATE_ONLINE_OK_OR_WARN = State_ONLINE_CONNECTED,

		State_DFU_ONLINE = 23,
		COMMUNICATION_WAITD = State_DFU_ONLINE,
		DTM_SEMIONLINE_STATE = State_DFU_ONLINE,
		IdtmPGeneralEdit = State_DFU_ONLINE,
		FDT_STATE_ONLINE_ERROR = State_DFU_ONLINE,

		State_ONLINE_DISCONNECTING = 24,
		COMMUNICATION_WAITT = State_ONLINE_DISCONNECTING,
		DTM_PROGRESS_STATE = State_ONLINE_DISCONNECTING,
		IdtmBeingDownloadedOnline = State_ONLINE_DISCONNECTING,
		FDT_STATE_BUSY = State_ONLINE_DISCONNECTING
	}

	/// <summary>The dataset a function or lookup works on; the current dataset is the active one.</summary>
	public enum DATASET
	{
		DATASET_ACTIVE = 0,
		CURRENT = DATASET_ACTIVE,
		DATASET_ORIGINAL = 1,
		DATASET_UNDEFINED = 2
	}

	/// <summary>State of the dataset; after an up- or download it is consistent with the device.</summary>
	public enum DATASET_STATE
	{
		STATE_DATASET_NONE = 0,
		STATE_DATASET_ORIGINAL = 1,
		STATE_DATASET_CHANGED = 2,
		STATE_DATASET_DOWNLOADED = 3,
		DATASET_STATE_CONSISTENT_READ = STATE_DATASET_DOWNLOADED
	}

	public enum STORAGE_STATE
	{
		STORAGE_STATE_NONE = 0,
		STORAGE_STATE_UPDATED = 1,
		STORAGE_STATE_NVM_EQUALS_RAM = 2
	}

	/// <summary>
	/// Features of a function (flags). A function's GUI is its non-modal window; while it is open
	/// the function is offered to print (non-configurable) or to parametrise (configurable).
	/// </summary>
	[System.Flags]
	public enum FEATURE
	{
		FEATURE_SHOW_MODAL = 0x01,
		FEATURE_SHOW_NON_MODAL = 0x02,
		FEATURE_PRINTABLE_CONFIGUREABLE = 0x04,
		FEATURE_PRINTABLE_NONCONFIGUREABLE = 0x08,
		FEATURE_PRINTABLE_OFFLINE_CONF = 0x10,
		FEATURE_SIZE_VARIABLE = 0x20,
		FEATURE_GUI = FEATURE_SHOW_NON_MODAL,
		FEATURE_PRINT = FEATURE_PRINTABLE_NONCONFIGUREABLE,
		FEATURE_PARAMETRISE = FEATURE_PRINTABLE_CONFIGUREABLE
	}

	/// <summary>Status of a function (flags).</summary>
	[System.Flags]
	public enum STATUS
	{
		FUNCTION_ENABLED = 0x01,
		FUNCTION_OFFLINE = 0x02,
		FUNCTION_DISABLED = 0x04,
		FUNCTION_CHECKED = 0x08,
		FUNCTION_SEPARATOR = 0x10,
		STATUS_OPENED = 0x20
	}

	public enum APPLIDS
	{
		Appl_AdjustSetValue,
		Appl_AuditTrail,
		Appl_Configuration,
		Appl_Diagnosis,
		Appl_Force,
		Appl_Observe,
		Appl_OfflineCompare,
		Appl_OfflineParameterize,
		Appl_OnlineCompare,
		Appl_OnlineParameterize
	}

	public enum GUI_CONTAINER
	{
		GUI_CONTAINER_V1 = 1,
		GUI_CONTAINER_V2 = 2,
		GUI_CONTAINER_V3 = 3,
		GUI_CONTAINER_V7 = 7
	}

	/// <summary>User levels of the FDT user information, in its order.</summary>
	public enum USERLEVEL
	{
		USERLEVEL_OBSERVER,
		USERLEVEL_OPERATOR,
		USERLEVEL_MAINTENANCE,
		USERLEVEL_PLANNINGENGINEER
	}

	/// <summary>Whether the frame is asked to save the DTM's data.</summary>
	public enum EXPORT
	{
		EXPORT_ALWAYS,
		EXPORT_NEVER
	}

	public enum DTMACCESS
	{
		DTMACC_READ = 1,
		DTMACC_WRITE = 2,
		DTMACC_READ_WRITE = 3
	}

	public enum HANDLING
	{
	}

	public enum OBJECT_STATUS
	{
	}

	/// <summary>Operation phase of the frame's operation-state document.</summary>
	public enum OPERATION_STATE
	{
		OPERATION_STATE_ENGINEERING,
		OPERATION_STATE_COMMISSIONING,
		OPERATION_STATE_MAINTENANCE
	}

	/// <summary>How a transaction block ended.</summary>
	public enum TBLOCK_STATE
	{
		TBS_FINISHED,
		TBS_FAILED,
		TBS_CANCELLED
	}

	public enum CLASSIFICATION
	{
		CLASSIFICATION_UNKNOWN = 0
	}

	public enum LICENSE_OPERATION
	{
		LICENSE_OPERATION_INSTANTIATION,
		LICENSE_OPERATION_SAVE,
		LICENSE_OPERATION_PRINT,
		LICENSE_OPERATION_ONLINE,
		LICENSE_OPERATION_FUNCTION
	}

	public enum MSGBOXBTN
	{
		BTN_OK,
		BTN_CANCEL,
		BTN_ABORT,
		BTN_RETRY,
		BTN_IGNORE,
		BTN_YES,
		BTN_NO
	}

	public enum MSGBOXTYPE
	{
		MSGBOX_EXCLAMATION,
		MSGBOX_INFORMATION,
		MSGBOX_QUESTION,
		MSGBOX_STOP
	}

	public enum MSGBOXBTNGROUP
	{
		BUTTONS_OK,
		BUTTONS_OKCANCEL,
		BUTTONS_ABORTRETRYIGNORE,
		BUTTONS_RETRYCANCEL,
		BUTTONS_YESNO,
		BUTTONS_YESNOCANCEL
	}

	public enum COMMUNICATION_ERROR
	{
		COMMUNICATION_NO_ERROR,
		COMMUNICATION_ERROR_PERFORMING
	}

	public enum TRANSACTION_TYPE
	{
		TT_ACYCLIC
	}

	public enum TRANSACTION_PRIORITY
	{
		TP_TRANSPARENT
	}

	public enum TBLOCK_ATTRIBUTES
	{
		TBA_NONE
	}
}

using ZenbeFen.BaseDefinitions;

namespace CyleNor
{
	/// <summary>
	/// Tells the DTM's parts of a changed language and of communication becoming available or not.
	/// </summary>
	public class PacDelegates
	{
		private CWBaseDTM _DTMModule;
		private bool _bHasCommunication = false;

		public event DelegateCommunicationStateChanged DelegateCommunicationStateChanged;
		public event DelegateLanguageChanged DelegateLanguageChanged;

		public PacDelegates(CWBaseDTM DTMModule)
		{
			_DTMModule = DTMModule;
		}

		public void Release()
		{
			DelegateCommunicationStateChanged = null;
			DelegateLanguageChanged = null;
			_DTMModule = null;
		}

		public void OnLanguageIdChange(int languageId)
		{
			DelegateLanguageChanged handler = DelegateLanguageChanged;
			if (handler != null)
			{
				handler(languageId);
			}
		}

		/// <summary>Raised when the DTM gets or loses its communication (set, connecting, online, disconnecting).</summary>
		public void OnStateChange(FDT_STATE oldState, FDT_STATE newState)
		{
			bool bHasCommunication = newState == FDT_STATE.COMMUNICATION_SET
				|| newState == FDT_STATE.COMMUNICATION_WAIT
				|| newState == FDT_STATE.COMMUNICATION_UP
				|| newState == FDT_STATE.COMMUNICATION_WAITD
				|| newState == FDT_STATE.COMMUNICATION_WAITT;
			if (bHasCommunication != _bHasCommunication)
			{
				_bHasCommunication = bHasCommunication;
				DelegateCommunicationStateChanged handler = DelegateCommunicationStateChanged;
				if (handler != null)
				{
					handler(bHasCommunication);
				}
			}
		}
	}
}

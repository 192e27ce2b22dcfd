/*
 * Base for helpers that take transaction responses and block-state changes on behalf of the
 * CWBaseComm given at construction, which subclasses reach through CommModule.
 */
using ZenbeFen.Communication;
using ZenbeFen.BaseDefinitions;

namespace CyleNor
{
	public abstract class CWBaseCommunicationBypass : ITransactionCallback
	{
		#region private
		private CWBaseComm _CommModule;

		#endregion

		#region ITransactionCallback
		public abstract void OnTransactionResponse(BaseTransactionInfo TInfo);
		public abstract void OnTransactionBlockStateChange(TransactionBlock TBlock, ZenbeFen.BaseDefinitions.TBLOCK_STATE blockState);

		#endregion

		#region interface
		public CWBaseComm CommModule
		{
			get
			{
				return _CommModule;
			}
		}
		#endregion

		public CWBaseCommunicationBypass( CWBaseComm baseComm )
		{
			_CommModule = baseComm;
		}
	}
}

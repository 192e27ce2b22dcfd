using System;
using System.Collections;
using Jigfdt.Fdt100;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication;
using ZenbeFen.Tracer;

namespace CyleNor
{
	/// <summary>
	/// Runs a communication module's transaction blocks one after the other through the parent
	/// communication: each transaction is sent with TransactionRequest, its response goes to the
	/// block's callback, then the next one is sent. An up- or download is a block whose id is the
	/// transfer's invoke id, whose transactions the comm module gives when it starts; its end is
	/// reported to the frame through PacEvents.
	/// </summary>
	public class CWTransactionManagerFDT : ITransactionManager
	{
		private IFdtCommunication _FdtCommunication;
		private CWBaseDTM _DTMModule;
		private ArrayList _Blocks = new ArrayList();
		/// <summary>invoke id of each queued or running transfer -> true for an upload</summary>
		private Hashtable _Transfers = new Hashtable();
		private TransactionBlock _CurrentBlock;
		private BaseTransactionInfo _CurrentTransaction;
		private int _iBlockSize;
		private int _iBlockDone;

		public CWTransactionManagerFDT(IFdtCommunication fdtCommunication, CWBaseDTM DTMModule)
		{
			_FdtCommunication = fdtCommunication;
			_DTMModule = DTMModule;
		}

		public IFdtCommunication FdtCommunication
		{
			set { _FdtCommunication = value; }
		}

		/// <summary>
		/// Queues a block; null (no transactions) is ignored. A block asked for while none runs
		/// (the validation after a connect) goes before the transfers that wait for the connect.
		/// </summary>
		public void TransactionRequest(TransactionBlock TBlock)
		{
			if (TBlock != null)
			{
				lock (this)
				{
					int index = _Blocks.Count;
					while (_CurrentBlock == null && index > 0 && ((TransactionBlock)_Blocks[index - 1]).Queue == null)
					{
						index--;
					}
					_Blocks.Insert(index, TBlock);
				}
			}
		}

		/// <summary>
		/// Starts the next queued block when the DTM is connected and no block runs; true while a
		/// block runs.
		/// </summary>
		public bool TriggerNextJob()
		{
			lock (this)
			{
				if (_CurrentBlock != null)
				{
					return true;
				}
				FDT_STATE state = _DTMModule.CurrentState;
				if (state != FDT_STATE.COMMUNICATION_UP && state != FDT_STATE.COMMUNICATION_WAITD)
				{
					return false;
				}
				while (_Blocks.Count > 0)
				{
					_CurrentBlock = (TransactionBlock)_Blocks[0];
					_Blocks.RemoveAt(0);
					if (_CurrentBlock.Queue == null)
					{
						_CurrentBlock = TransferBlock(_CurrentBlock);
					}
					_iBlockSize = _CurrentBlock.Queue.Count;
					_iBlockDone = 0;
					if (SendNextTransaction())
					{
						return true;
					}
				}
				return false;
			}
		}

		public void OnTransactionResponse(string invokeId, string response)
		{
			lock (this)
			{
				if (_CurrentTransaction == null || string.Compare(_CurrentTransaction.InvokeID, invokeId, true) != 0)
				{
					_DTMModule.Tracer.Error(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_ERRORS, "Transaction response without request: " + invokeId);
					return;
				}
				BaseTransactionInfo transaction = _CurrentTransaction;
				_CurrentTransaction = null;
				transaction.FieldbusFrameResponse = response;
				try
				{
					_CurrentBlock.Callback.OnTransactionResponse(transaction);
				}
				catch (Exception ex)
				{
					_DTMModule.Tracer.Exception(TRACE_MODULE.TM_COMMUNICATION, "Transaction callback failed", ex);
				}
				_iBlockDone++;
				if (_Transfers.Contains(_CurrentBlock.Id) && _iBlockDone < _iBlockSize)
				{
					_DTMModule.ProgressManager.OnProgress(_CurrentBlock.Label, (short)(100 * _iBlockDone / _iBlockSize), true);
				}
				if (!SendNextTransaction())
				{
					TriggerNextJob();
				}
			}
		}

		/// <summary>Ends all queued and running blocks; transfers end as failed.</summary>
		public void ClearAllJobs(COMMUNICATION_ERROR commError)
		{
			TBLOCK_STATE endState = (commError == COMMUNICATION_ERROR.COMMUNICATION_NO_ERROR) ? TBLOCK_STATE.TBS_CANCELLED : TBLOCK_STATE.TBS_FAILED;
			foreach (TransactionBlock block in TakeBlocks(false))
			{
				EndBlock(block, endState);
			}
		}

		/// <summary>Ends the queued and running transfers as failed, with the message when given.</summary>
		public void CancelUpDownload(string strErrorMessage)
		{
			foreach (TransactionBlock block in TakeBlocks(true))
			{
				if (strErrorMessage != null)
				{
					_DTMModule.Events.OnErrorMessage(strErrorMessage);
				}
				EndBlock(block, TBLOCK_STATE.TBS_CANCELLED);
			}
		}

		public bool HandleIDtmOnlineParameter_DownloadRequest(string invokeId, string parameterPath)
		{
			return QueueTransfer(invokeId, false);
		}

		public bool HandleIDtmOnlineParameter_UploadRequest(string invokeId, string parameterPath)
		{
			return QueueTransfer(invokeId, true);
		}

		/// <summary>
		/// Cancels a transfer that waits in the queue: it is reported cancelled, its dataset lock
		/// released and its progress task ended. A running transfer goes on.
		/// </summary>
		public bool HandleIDtmOnlineParameter_CancelAction(string invokeId)
		{
			TransactionBlock cancelled = null;
			bool bUpload = false;
			lock (this)
			{
				foreach (TransactionBlock block in _Blocks)
				{
					if (block.Id == invokeId && _Transfers.Contains(invokeId))
					{
						cancelled = block;
						bUpload = (bool)_Transfers[invokeId];
						_Blocks.Remove(block);
						_Transfers.Remove(invokeId);
						break;
					}
				}
			}
			if (cancelled != null)
			{
				if (bUpload)
				{
					_DTMModule.Events.OnUploadCancelled(invokeId);
				}
				else
				{
					_DTMModule.Events.OnDownloadCancelled(invokeId);
				}
				_DTMModule.UnlockDataset();
				_DTMModule.ProgressManager.OnProgress(cancelled.Label, 100, false);
			}
			return cancelled != null;
		}

		private bool QueueTransfer(string invokeId, bool bUpload)
		{
			ITMUpDownload provider = _DTMModule.CommModule as ITMUpDownload;
			FDT_STATE state = _DTMModule.CurrentState;
			if (provider == null || !(state == FDT_STATE.COMMUNICATION_SET || state == FDT_STATE.COMMUNICATION_WAIT || state == FDT_STATE.COMMUNICATION_UP || state == FDT_STATE.COMMUNICATION_WAITD))
			{
				return false;
			}
			// the transactions are asked for when the transfer starts, once connected
			TransactionBlock block = new TransactionBlock(null, null, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, invokeId, bUpload ? "Upload" : "Download");
			lock (this)
			{
				_Transfers[invokeId] = bUpload;
				_Blocks.Add(block);
			}
			if (state == FDT_STATE.COMMUNICATION_SET)
			{
				// only the communication is set: connect first, the block runs once connected
				if (!_DTMModule.CommModule.ConnectRequest())
				{
					lock (this)
					{
						_Blocks.Remove(block);
						_Transfers.Remove(invokeId);
					}
					return false;
				}
			}
			else
			{
				TriggerNextJob();
			}
			return true;
		}

		/// <summary>The block of a queued transfer, with the comm module's transactions for it.</summary>
		private TransactionBlock TransferBlock(TransactionBlock transfer)
		{
			ITMUpDownload provider = (ITMUpDownload)_DTMModule.CommModule;
			TransactionQueue queue = new TransactionQueue();
			ITransactionCallback callback = provider as ITransactionCallback;
			if ((bool)_Transfers[transfer.Id])
			{
				provider.GetUploadTransactions(transfer.Id, ref queue, ref callback);
			}
			else
			{
				provider.GetDownloadTransactions(transfer.Id, ref queue, ref callback);
			}
			return new TransactionBlock(queue, callback, TRANSACTION_TYPE.TT_ACYCLIC, TRANSACTION_PRIORITY.TP_TRANSPARENT, TBLOCK_ATTRIBUTES.TBA_NONE, transfer.Id, transfer.Label);
		}

		/// <summary>Sends the running block's next transaction; ends the block when none is left or sending fails.</summary>
		private bool SendNextTransaction()
		{
			if (_CurrentBlock.Queue.Count == 0)
			{
				TransactionBlock block = _CurrentBlock;
				_CurrentBlock = null;
				EndBlock(block, TBLOCK_STATE.TBS_FINISHED);
				return false;
			}
			BaseTransactionInfo transaction = (BaseTransactionInfo)_CurrentBlock.Queue.Dequeue();
			transaction.InvokeID = Guid.NewGuid().ToString();
			transaction.TBlock = _CurrentBlock;
			_CurrentTransaction = transaction;
			bool bSent = false;
			try
			{
				bSent = _FdtCommunication != null && _FdtCommunication.TransactionRequest(transaction.InvokeID, transaction.FieldbusFrameRequest);
			}
			catch (Exception ex)
			{
				_DTMModule.Tracer.Exception(TRACE_MODULE.TM_COMMUNICATION, "Exception in TransactionRequest call to parent DTM", ex);
			}
			if (!bSent)
			{
				TransactionBlock block = _CurrentBlock;
				_CurrentBlock = null;
				_CurrentTransaction = null;
				EndBlock(block, TBLOCK_STATE.TBS_FAILED);
			}
			return bSent;
		}

		/// <summary>Takes the queued and the running blocks (only the transfers, or all).</summary>
		private ArrayList TakeBlocks(bool bTransfersOnly)
		{
			ArrayList taken = new ArrayList();
			lock (this)
			{
				ArrayList blocks = new ArrayList(_Blocks);
				if (_CurrentBlock != null)
				{
					blocks.Insert(0, _CurrentBlock);
				}
				foreach (TransactionBlock block in blocks)
				{
					if (!bTransfersOnly || _Transfers.Contains(block.Id))
					{
						taken.Add(block);
						_Blocks.Remove(block);
						if (block == _CurrentBlock)
						{
							_CurrentBlock = null;
							_CurrentTransaction = null;
						}
					}
				}
			}
			return taken;
		}

		/// <summary>Tells the block's callback, and the frame when the block is a transfer; ends the block's progress task.</summary>
		private void EndBlock(TransactionBlock block, TBLOCK_STATE endState)
		{
			bool bSuccess = (endState == TBLOCK_STATE.TBS_FINISHED);
			try
			{
				if (block.Callback != null)
				{
					block.Callback.OnTransactionBlockStateChange(block, endState);
				}
			}
			catch (Exception ex)
			{
				_DTMModule.Tracer.Exception(TRACE_MODULE.TM_COMMUNICATION, "Transaction callback failed", ex);
			}
			object bUpload;
			lock (this)
			{
				bUpload = _Transfers[block.Id];
				_Transfers.Remove(block.Id);
			}
			if (bUpload != null)
			{
				if ((bool)bUpload)
				{
					_DTMModule.Events.OnUploadFinished(block.Id, bSuccess);
				}
				else
				{
					_DTMModule.Events.OnDownloadFinished(block.Id, bSuccess);
				}
			}
			// the block's progress task ends however the block ends
			_DTMModule.ProgressManager.OnProgress(block.Label, 100, false);
		}
	}
}

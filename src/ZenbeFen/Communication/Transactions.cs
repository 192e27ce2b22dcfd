using System.Collections;
using ZenbeFen.BaseDefinitions;

namespace ZenbeFen.Communication
{
	/// <summary>Receives the responses of a transaction block and the block's end.</summary>
	public interface ITransactionCallback
	{
		void OnTransactionResponse(BaseTransactionInfo TInfo);
		void OnTransactionBlockStateChange(TransactionBlock TBlock, TBLOCK_STATE blockState);
	}

	/// <summary>Runs the transaction blocks of a communication module.</summary>
	public interface ITransactionManager
	{
	}

	/// <summary>Provides the transactions of an upload or a download.</summary>
	public interface ITMUpDownload
	{
		void GetUploadTransactions(string strInvokeId, ref TransactionQueue TUpload, ref ITransactionCallback TCallback);
		void GetDownloadTransactions(string strInvokeId, ref TransactionQueue TDownload, ref ITransactionCallback TCallback);
	}

	/// <summary>The transactions of one block, in the order they are sent.</summary>
	public class TransactionQueue : Queue
	{
		public TransactionQueue()
		{
		}
	}

	/// <summary>
	/// One transaction: the fieldbus frame sent to the parent communication and the response.
	/// </summary>
	public class BaseTransactionInfo
	{
		private string _InvokeID;
		private string _FieldbusFrameRequest;
		private string _FieldbusFrameResponse;
		private TransactionBlock _TBlock;

		public BaseTransactionInfo(string FieldbusFrame, string invokeID)
		{
			_FieldbusFrameRequest = FieldbusFrame;
			_InvokeID = invokeID;
		}

		public string InvokeID
		{
			get { return _InvokeID; }
			set { _InvokeID = value; }
		}

		public string FieldbusFrameRequest
		{
			get { return _FieldbusFrameRequest; }
		}

		public string FieldbusFrameResponse
		{
			get { return _FieldbusFrameResponse; }
			set { _FieldbusFrameResponse = value; }
		}

		/// <summary>The block the transaction is sent in, once it is sent.</summary>
		public TransactionBlock TBlock
		{
			get { return _TBlock; }
			set { _TBlock = value; }
		}
	}

	/// <summary>A connect request and its response; the converter sets the communication reference.</summary>
	public class BaseCommConnectInfo : BaseTransactionInfo
	{
		private bool _CheckDirectResponse = true;
		private string _CommRef;

		public BaseCommConnectInfo(string FieldbusFrame, string invokeID) : base(FieldbusFrame, invokeID)
		{
		}

		public string InvokeId
		{
			get { return InvokeID; }
		}

		public bool CheckDirectResponse
		{
			get { return _CheckDirectResponse; }
			set { _CheckDirectResponse = value; }
		}

		public string CommRef
		{
			get { return _CommRef; }
			set { _CommRef = value; }
		}
	}

	public class BaseDisconnectInfo : BaseTransactionInfo
	{
		public BaseDisconnectInfo(string FieldbusFrame, string invokeID) : base(FieldbusFrame, invokeID)
		{
		}
	}

	/// <summary>
	/// A queue of transactions with the callback that gets their responses. The id of an up- or
	/// download block is the invoke id of the transfer.
	/// </summary>
	public class TransactionBlock
	{
		private TransactionQueue _Queue;
		private ITransactionCallback _Callback;
		private string _Id;
		private string _Label;

		public TransactionBlock(TransactionQueue queue, ITransactionCallback callback, TRANSACTION_TYPE type, TRANSACTION_PRIORITY priority, TBLOCK_ATTRIBUTES attributes, string id, string label)
		{
			_Queue = queue;
			_Callback = callback;
			_Id = id;
			_Label = label;
		}

		public TransactionQueue Queue
		{
			get { return _Queue; }
		}

		public ITransactionCallback Callback
		{
			get { return _Callback; }
		}

		public string Id
		{
			get { return _Id; }
		}

		public string Label
		{
			get { return _Label; }
		}
	}
}

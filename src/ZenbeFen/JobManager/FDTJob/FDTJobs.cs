/*
 * Job types that carry the arguments of an FDT call to the delegate that handles it. clsAsyncJob
 * keeps the executer, and the job manager calls it with the job itself. The executer then reads
 * its inputs back through the job's getters, which return what the constructor stored. Response
 * jobs hold an invoke id and a response text, and result jobs hold an invoke id and a success
 * flag. The others hold a connect or disconnect info, changed parameters, a cancel, or nothing.
 */
using ZenbeFen.Communication;

namespace ZenbeFen.JobManager.FDTJob
{
	/// <summary>A job that carries a parent's response to a request.</summary>
	public abstract class clsFDTJobResponse : clsAsyncJob
	{
		private string _InvokeId;
		private string _Response;

		/// <summary>
		/// The response is stored as given, not parsed, so an empty or malformed text only shows up
		/// when the executer reads it.
		/// </summary>
		protected clsFDTJobResponse(delAsyncJobExecute executer, string invokeId, string response) : base(executer)
		{
			_InvokeId = invokeId;
			_Response = response;
		}

		public string InvokeId
		{
			get { return _InvokeId; }
		}

		public string Response
		{
			get { return _Response; }
		}
	}

	/// <summary>A job that carries the result of an invoked action.</summary>
	public abstract class clsFDTJobResult : clsAsyncJob
	{
		private string _InvokeId;
		private bool _Result;

		/// <summary>
		/// result is only a flag; no error text travels with it.
		/// </summary>
		protected clsFDTJobResult(delAsyncJobExecute executer, string invokeId, bool result) : base(executer)
		{
			_InvokeId = invokeId;
			_Result = result;
		}

		public string InvokeId
		{
			get { return _InvokeId; }
		}

		public bool Result
		{
			get { return _Result; }
		}
	}

	public class clsFDTJobConnectRequest : clsAsyncJob
	{
		private BaseCommConnectInfo _ConnectInfo;

		/// <summary>
		/// The info object is shared, not copied: when BaseCommXMLConverter.ConvertConnectResponse
		/// sets CommRef on the same object, whoever holds this job sees it.
		/// </summary>
		public clsFDTJobConnectRequest(delAsyncJobExecute executer, BaseCommConnectInfo connectInfo) : base(executer)
		{
			_ConnectInfo = connectInfo;
		}

		public BaseCommConnectInfo ConnectInfo
		{
			get { return _ConnectInfo; }
		}
	}

	public class clsFDTJobDisconnectRequest : clsAsyncJob
	{
		private BaseDisconnectInfo _DisconnectInfo;

		public clsFDTJobDisconnectRequest(delAsyncJobExecute executer, BaseDisconnectInfo disconnectInfo) : base(executer)
		{
			_DisconnectInfo = disconnectInfo;
		}

		public BaseDisconnectInfo DisconnectInfo
		{
			get { return _DisconnectInfo; }
		}
	}

	public class clsFDTJobOnConnectResponse : clsFDTJobResponse
	{
		public clsFDTJobOnConnectResponse(delAsyncJobExecute executer, string invokeId, string response) : base(executer, invokeId, response)
		{
		}
	}

	public class clsFDTJobOnDisconnectResponse : clsFDTJobResponse
	{
		public clsFDTJobOnDisconnectResponse(delAsyncJobExecute executer, string invokeId, string response) : base(executer, invokeId, response)
		{
		}
	}

	/// <summary>
	/// Carries no data, so its type is all that sets it apart; clsInvokeManager writes that type
	/// name to the debug log when it runs the job.
	/// </summary>
	public class clsFDTJobPrepareToRelease : clsAsyncJob
	{

		public clsFDTJobPrepareToRelease(delAsyncJobExecute executer) : base(executer)
		{
		}
	}

	public class clsFDTJobPrepareToReleaseCommunication : clsAsyncJob
	{

		public clsFDTJobPrepareToReleaseCommunication(delAsyncJobExecute executer) : base(executer)
		{
		}
	}

	public class clsFDTJobTriggerShutDown : clsAsyncJob
	{

		public clsFDTJobTriggerShutDown(delAsyncJobExecute executer) : base(executer)
		{
		}
	}

	public class clsFDTJobCloseAllActiveX : clsAsyncJob
	{

		public clsFDTJobCloseAllActiveX(delAsyncJobExecute executer) : base(executer)
		{
		}
	}

	public class clsFDTJobSaveRequest : clsAsyncJob
	{

		public clsFDTJobSaveRequest(delAsyncJobExecute executer) : base(executer)
		{
		}
	}

	public class clsFDTJobOnParameterChanged : clsAsyncJob
	{
		private string _Parameters;
		private bool _TryUnlock;

		public clsFDTJobOnParameterChanged(delAsyncJobExecute executer, string parameters, bool tryUnlock) : base(executer)
		{
			_Parameters = parameters;
			_TryUnlock = tryUnlock;
		}

		public string Parameters
		{
			get { return _Parameters; }
		}

		public bool TryUnlock
		{
			get { return _TryUnlock; }
		}
	}

	public class clsFDTJobOnUpDownloadCancelled : clsAsyncJob
	{
		private string _InvokeId;
		private bool _IsUploadCancel;

		/// <summary>
		/// One type serves both transfers: isUploadCancel is true for a cancelled upload and false
		/// for a cancelled download.
		/// </summary>
		public clsFDTJobOnUpDownloadCancelled(delAsyncJobExecute executer, string invokeId, bool isUploadCancel) : base(executer)
		{
			_InvokeId = invokeId;
			_IsUploadCancel = isUploadCancel;
		}

		public string InvokeId
		{
			get { return _InvokeId; }
		}

		public bool IsUploadCancel
		{
			get { return _IsUploadCancel; }
		}
	}

	/// <summary>
	/// The three result jobs differ only in type, so an executer shared by them must tell them
	/// apart by type, not by their fields.
	/// </summary>
	public class clsFDTJobOnDownloadFinished : clsFDTJobResult
	{
		public clsFDTJobOnDownloadFinished(delAsyncJobExecute executer, string invokeId, bool result) : base(executer, invokeId, result)
		{
		}
	}

	public class clsFDTJobOnUploadFinished : clsFDTJobResult
	{
		public clsFDTJobOnUploadFinished(delAsyncJobExecute executer, string invokeId, bool result) : base(executer, invokeId, result)
		{
		}
	}

	public class clsFDTJobOnInvokedFunctionFinished : clsFDTJobResult
	{
		public clsFDTJobOnInvokedFunctionFinished(delAsyncJobExecute executer, string invokeId, bool result) : base(executer, invokeId, result)
		{
		}
	}

	public class clsFDTJobOnPreparedToReleaseCommunication : clsAsyncJob
	{

		public clsFDTJobOnPreparedToReleaseCommunication(delAsyncJobExecute executer) : base(executer)
		{
		}
	}
}

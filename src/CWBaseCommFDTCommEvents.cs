/*
 * Links a DTM communication module to its parent's IFdtCommunication channel and turns connect,
 * disconnect, transaction and abort traffic into DTMModule state changes: COMMUNICATION_SET, WAIT,
 * UP, WAITD and WAITT. Frame-only connect and disconnect requests, and every connect or disconnect
 * response, are queued as jobs on the module's clsInvokeManager. The jobs return through
 * ExecuteCall, which dispatches them to the Perform methods. Two Hashtables keyed by lower-cased
 * invoke id match responses to the info objects of outstanding requests. The transaction manager
 * is built in OnInitialized, and it handles transaction responses, upload, download and cancel
 * calls, and the validation block a subclass supplies after a successful connect.
 */
using System;

using Jigfdt.Fdt100;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.JobManager;
using ZenbeFen.Communication;
using ZenbeFen.Tracer;

namespace CyleNor
{
public abstract class CWBaseCommFDTCommEvents : CWBaseComm, IFdtCommunicationEvents, ITransactionCallback, ITMUpDownload
{
	#region Membervariables

	/// <summary>
	/// Channel to the parent; null until SetCommunication runs, and every connect or disconnect
	/// sent to the parent goes through it.
	/// </summary>
	private IFdtCommunication _FdtCommunication;

	/// <summary>
	/// Keyed by invoke id; an entry is added before the parent is called and removed on refusal or
	/// when PerformOnConnectResponse matches a response. Hashtable.Add throws ArgumentException on
	/// a duplicate id.
	/// </summary>
	private System.Collections.Hashtable _PendingConnectRequests;
	/// <summary>
	/// Keyed by lower-cased invoke id; only DisconnectRequest(BaseDisconnectInfo) with a callback
	/// adds here, and the response handler or a refusal removes the entry.
	/// </summary>
	private System.Collections.Hashtable _PendingDisconnectRequests;

	/// <summary>
	/// Null until OnInitialized, so each member that delegates to it needs initialization to have
	/// happened first.
	/// </summary>
	private CWTransactionManagerFDT _TransactionManager;

	//function pointer for clsInvokeManager
	private ZenbeFen.JobManager.delAsyncJobExecute _CommJobExecuter;

	#endregion

	#region abstract transaction providers
	/// <summary>
	/// Returning false leaves PerformValidation without a block, so null is what reaches
	/// TransactionRequest after a connect.
	/// </summary>
	public abstract bool GetValidationTransactions(ref TransactionQueue TValidation, ref ITransactionCallback TCallback);
	public abstract void GetUploadTransactions(string strInvokeId, ref TransactionQueue TUpload, ref ITransactionCallback TCallback);
	public abstract void GetDownloadTransactions(string strInvokeId, ref TransactionQueue TDownload, ref ITransactionCallback TCallback);
	#endregion

	public CWBaseCommFDTCommEvents()
	{
		_FdtCommunication = null;

		_PendingConnectRequests = new System.Collections.Hashtable();
		_PendingDisconnectRequests = new System.Collections.Hashtable();

		// Binding the delegate to ExecuteCall makes every job this class queues come back into
		// this same instance.
		_CommJobExecuter = new ZenbeFen.JobManager.delAsyncJobExecute(this.ExecuteCall);
	}

    #region public interface implementations of base communication class

    protected override void OnInitialized()
    {
        // The channel may still be null here; SetCommunication pushes a later channel into the
        // manager.
        _TransactionManager = new CWTransactionManagerFDT(_FdtCommunication, DTMModule);
        base.OnInitialized();
    }

	internal sealed override void SetCommunication(IFdtCommunication fdtCommunication)
	{
		_FdtCommunication = fdtCommunication;
		// SetCommunication may run before OnInitialized, when no manager exists yet; the manager
		// then picks up the channel at construction.
		if (_TransactionManager != null)
		{
			_TransactionManager.FdtCommunication = _FdtCommunication;
		}
	}

	internal sealed override void ReleaseComponents()
	{
		_CommJobExecuter = null;
		base.ReleaseComponents();
	}


    public void OnConnectResponse(string invokeId, string response)
    {
        if (Tracer.IsEnabled)
        {
            Tracer.TraceIn();
            Tracer.Trace( TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_INPUTS, response);
        }

        // Lower-casing with the invariant culture makes the id match the keys stored by the
        // request methods; invokeId must not be null here.
        invokeId = invokeId.ToLower(System.Globalization.CultureInfo.InvariantCulture);

        (DTMModule.JobManager as clsInvokeManager).QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobOnConnectResponse( _CommJobExecuter, invokeId, response ));

        Tracer.TraceOut();
    }

    public void OnDisconnectResponse(string invokeId, string response)
    {
        if (Tracer.IsEnabled)
        {
            Tracer.TraceIn();
            Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_DETAILS, response);
        }

        // A null id is passed on to the job unchanged.
        if (invokeId != null )
            invokeId = invokeId.ToLower(System.Globalization.CultureInfo.InvariantCulture);

        (DTMModule.JobManager as clsInvokeManager).QueueJob(new ZenbeFen.JobManager.FDTJob.clsFDTJobOnDisconnectResponse( _CommJobExecuter, invokeId, response ));

        Tracer.TraceOut();
    }

    public void OnTransactionResponse( string invokeId, string response)
    {
        // Requires OnInitialized to have created the manager.
        _TransactionManager.OnTransactionResponse(invokeId, response);
    }

 
    public void OnAbort( string communicationReference)
    {
        Tracer.TraceIn();

        try
        {
            // A wrong state is only logged; the reference handling below runs in any state.
            if (DTMModule.CurrentState != FDT_STATE.COMMUNICATION_WAITD &&
                DTMModule.CurrentState != FDT_STATE.COMMUNICATION_UP   &&
                DTMModule.CurrentState != FDT_STATE.COMMUNICATION_WAIT &&
                DTMModule.CurrentState != FDT_STATE.COMMUNICATION_WAITT)
            {
                Tracer.Error(TRACE_MODULE.TM_GENERAL, TRACE_LEVEL.TL_ERRORS, "Got abort in wrong state " + DTMModule.CurrentState);
            }
            
            if (Tracer.IsEnabled)
            {
                Tracer.Trace(TRACE_MODULE.TM_GENERAL, TRACE_LEVEL.TL_ERRORS, "Abort received for CommRef: " + communicationReference);
            }
            
            // An abort for another reference either triggers a recovery disconnect, when the
            // converter knows the reference as bus specific, or is ignored.
            if( communicationReference != this.CommunicationReference )
            {
                if( XMLConverter.IsKnownBusSpecificCommReference( communicationReference ) )
                {
                    Tracer.Trace( TRACE_MODULE.TM_GENERAL, TRACE_LEVEL.TL_ERRORS, "Received known bus specific CommRef." );
                    this.DTMModule.CommModule.RecoverConnection = true;
                    this.DTMModule.CommModule.DisconnectRequest();
                }
                else
                {
                    Tracer.Trace( TRACE_MODULE.TM_GENERAL, TRACE_LEVEL.TL_ERRORS, "Received unknown bus specific CommRef. Ignoring OnAbort!" );
                }
            }
            else
            {
                Tracer.Trace( TRACE_MODULE.TM_GENERAL, TRACE_LEVEL.TL_ERRORS, "Received FDT CommRef. Processing OnAbort and going to COMMUNICATION_SET" );

                // The hook's return value is not used.
                this.HandleIFdtCommunicationEvent_OnAbort(communicationReference);

                //Should be allways possible to release resources
                DTMModule.SetState(FDT_STATE.COMMUNICATION_SET);
                // State is forced to COMMUNICATION_SET whatever it was, then listeners are told
                // the DTM is offline.
                DTMModule.Events.OnOnlineStateChanged(false);
                // With the reference cleared, a later abort that carries the old reference no
                // longer matches and goes to the bus-specific branch instead.
                this.SetCommunicationReference = "";

                // cancel pending upload's/download's
                this.CancelUpDownload( this.DTMModule.Dict("[OnAbort-is-called]") );
                this.ClearAllJobs(COMMUNICATION_ERROR.COMMUNICATION_ERROR_PERFORMING);
            }
        }
        catch(Exception e)
        {
            Tracer.Exception(TRACE_MODULE.TM_GENERAL, e);
        }

        Tracer.TraceOut();
    }



    /// <summary>
    /// Default returns true; OnAbort calls it before the state is forced to COMMUNICATION_SET.
    /// </summary>
    protected virtual bool HandleIFdtCommunicationEvent_OnAbort(string response)
    {
        return true;
    }



    /// <summary>
    /// Called with the response converted, before the communication reference and the
    /// COMMUNICATION_UP state are set, or before the fall back to COMMUNICATION_SET on failure.
    /// </summary>
    protected virtual void HandleIFdtCommunicationEvent_OnConnectResponse(bool bConnectSuccessful, BaseCommConnectInfo CInfo)
    {
    }

    /// <summary>
    /// Receives the raw response frame before the state changes to COMMUNICATION_SET or
    /// COMMUNICATION_WAITD.
    /// </summary>
    protected virtual void HandleIFdtCommunicationEvent_OnDisconnectResponse(bool bSuccess, string response)
    {
    }

    #endregion

	private delegate bool DelegateDisconnectRequest();
    
	#region OverWrite's of BaseCommunication Connect/Disconnect/Loginfo methodes
	public sealed override bool ConnectRequest()
	{
		bool bReturn = false;

		// Returns false without building a frame while a communication release is signaled or in
		// progress.
		if (( !DTMModule.ReleaseCommSignaled) && ( !DTMModule.ReleasingComm ))
		{
			bReturn = ConnectRequest (XMLConverter.ConvertConnectRequest(BusAddress));
		}
		return bReturn;
	}



	public sealed override bool DisconnectRequest()
	{
		// Starts as true, so the deferring branch below reports success even though no disconnect
		// was sent yet.
		bool bReturn = true;

		if (!Configuration.PerformTransactionsOnDisconnect)
		{
			bReturn = DisconnectRequest(XMLConverter.ConvertDisconnectRequest(CommunicationReference));
		}
		else
		{
			// TriggerNextJob returning false means no queued transaction is left, and only then is
			// the disconnect sent.
			if( _TransactionManager.TriggerNextJob() == false )
			{
				//wenn nix mehr zu tun ist, dann....
				bReturn = DisconnectRequest(XMLConverter.ConvertDisconnectRequest(CommunicationReference));
			}
		}
		return bReturn;
	}


	public sealed override bool DisconnectRequest(BaseDisconnectInfo DInfo)
	{
		bool bReturn = false;
        // Shares the lock on this with DisconnectRequest(string).
        lock(this)
        {
			// Without a callback nothing is recorded or sent, and the method returns false.
			if (DInfo.TBlock.Callback != null)
			{
                string invokeID = DInfo.InvokeID.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				// A duplicate id makes Add throw before the parent is called, and the exception
				// leaves this method because it is outside the try.
				_PendingDisconnectRequests.Add (invokeID, DInfo);

								
                try
				{
                    bReturn = _FdtCommunication.DisconnectRequest(invokeID, DInfo.FieldbusFrameRequest);
				}
				catch(Exception e)
				{
					Tracer.Exception(TRACE_MODULE.TM_GENERAL,"Exception in DisconnectRequest call to parent DTM", e);
					bReturn = false;
				}
				// A refused request gets no response, so its entry goes at once.
				if (!bReturn)
				{
					_PendingDisconnectRequests.Remove(invokeID);
				}
			}
		}
		return bReturn;
	}

    /// <summary>
    /// Returns whether the job was queued, not whether the parent accepted; PerformConnectRequest
    /// checks the state again when the job runs.
    /// </summary>
    protected virtual bool ConnectRequest(string FieldbusFrame)
    {
        Tracer.TraceIn();
        bool bReturn = false;
        if( (this.DTMModule != null ) && ( this.DTMModule.CurrentState == FDT_STATE.COMMUNICATION_SET ) && ( (this.DTMModule.ReleaseCommSignaled == false) && (this.DTMModule.ReleasingComm == false) ) )
        {
            string invokeID = System.Guid.NewGuid().ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
            BaseCommConnectInfo CInfo = new BaseCommConnectInfo(FieldbusFrame, invokeID);
            bReturn = (this.DTMModule.JobManager as clsInvokeManager).QueueJob( new ZenbeFen.JobManager.FDTJob.clsFDTJobConnectRequest( _CommJobExecuter, CInfo ));
        }
        Tracer.TraceOut();
        return bReturn;
    }

    /// <summary>
    /// Infos with a callback go straight to the parent in any state, and the DTM state is left
    /// unchanged. Infos without one need COMMUNICATION_SET, and the state moves to
    /// COMMUNICATION_WAIT only after the parent accepts.
    /// </summary>
    public override bool ConnectRequest(BaseCommConnectInfo CInfo)
    {
        bool bReturn = false;

        if (this.DTMModule != null)
        {
            if (CInfo.TBlock.Callback != null && (DTMModule.ReleaseCommSignaled == false) && (DTMModule.ReleasingComm == false))
            {
                string invokeID = CInfo.InvokeId.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                // In this branch the entry stays in the table even if the parent refuses.
                _PendingConnectRequests.Add(invokeID, CInfo);
                if (Tracer.IsEnabled)
                {
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "Sending ConnectRequest: " + invokeID);
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_OUTPUTS, CInfo.FieldbusFrameRequest);
                }
                try
                {
                    bReturn = _FdtCommunication.ConnectRequest(this.DTMModule, invokeID, XMLConverter.ProtocolId, CInfo.FieldbusFrameRequest);
                }
                catch (Exception e)
                {
                    Tracer.Exception(TRACE_MODULE.TM_GENERAL, "Exception in ConnectRequest call to parent DTM", e);
                    bReturn = false;
                }
            }
            else if (this.DTMModule.CurrentState == FDT_STATE.COMMUNICATION_SET && (DTMModule.ReleaseCommSignaled == false) && (DTMModule.ReleasingComm == false))
            {
                string invokeID = CInfo.InvokeId.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                CInfo.CheckDirectResponse = true;
                _PendingConnectRequests.Add(invokeID, CInfo);
                if (Tracer.IsEnabled)
                {
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "Sending ConnectRequest: " + invokeID);
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_OUTPUTS, CInfo.FieldbusFrameRequest);
                }
                try
                {
                    bReturn = _FdtCommunication.ConnectRequest(this.DTMModule, invokeID, XMLConverter.ProtocolId, CInfo.FieldbusFrameRequest);
                }
                catch (Exception e)
                {
                    Tracer.Exception(TRACE_MODULE.TM_GENERAL, "Exception in ConnectRequest call to parent DTM", e);
                    bReturn = false;
                }
                if (!bReturn)
                {
                    if (Tracer.IsEnabled)
                        Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "ConnectRequest rejected " + invokeID);
                    _PendingConnectRequests.Remove(invokeID);
                }

                // PerformOnConnectResponse processes responses only in COMMUNICATION_WAIT, so this
                // transition is what lets the reply be handled.
                if (bReturn && CInfo.CheckDirectResponse)
                {
                    CInfo.CheckDirectResponse = false;
                    DTMModule.SetState(FDT_STATE.COMMUNICATION_WAIT);
                }
            }
        }
        return bReturn;
    }

    internal bool DisconnectRequest(string FieldbusFrame)
    {
        bool bReturn = false;
        lock (this)
        {
            // Only a live or disconnect-waiting link can be disconnected, and the returned value
            // reports queuing only.
            if (DTMModule.CurrentState == FDT_STATE.COMMUNICATION_UP || DTMModule.CurrentState == FDT_STATE.COMMUNICATION_WAITD)
            {
                string invokeID = System.Guid.NewGuid().ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                // Held in no pending table, so its response takes the unmatched path in
                // PerformOnDisconnectResponse.
                BaseDisconnectInfo ConnectInfo = new BaseDisconnectInfo(FieldbusFrame, invokeID);
                
                bReturn = (this.DTMModule.JobManager as clsInvokeManager).QueueJob( new ZenbeFen.JobManager.FDTJob.clsFDTJobDisconnectRequest( _CommJobExecuter, ConnectInfo ));
            }
        }
        return bReturn;
	}


	#endregion


	#region PerformingMessages
	private ZenbeFen.Communication.TransactionBlock PerformValidation()
	{
		Tracer.TraceIn();
		// The subclass may replace this default callback; otherwise validation responses reach the
		// empty ITransactionCallback members below.
		ITransactionCallback TCallback = this;
		TransactionQueue TValidation = new TransactionQueue();

		ZenbeFen.Communication.TransactionBlock TBlock = null;
		if (GetValidationTransactions(ref TValidation, ref TCallback))
		{
			// Each validation block gets a fresh GUID and runs acyclic with transparent priority.
			TBlock = new TransactionBlock(
				TValidation,
				TCallback,
				TRANSACTION_TYPE.TT_ACYCLIC,
				TRANSACTION_PRIORITY.TP_TRANSPARENT,
				TBLOCK_ATTRIBUTES.TBA_NONE,
				System.Guid.NewGuid().ToString(),
				"");
		}
		Tracer.TraceOut();
		return TBlock;
	}
	#endregion


	protected override bool HandleIDtmOnlineParameter_DownloadRequest(string invokeId, string parameterPath)
	{
		// All three online-parameter handlers pass straight to the transaction manager and return
		// its answer.
		return _TransactionManager.HandleIDtmOnlineParameter_DownloadRequest(invokeId, parameterPath);
	}

	protected override bool HandleIDtmOnlineParameter_UploadRequest(string invokeId, string parameterPath)
	{
		return _TransactionManager.HandleIDtmOnlineParameter_UploadRequest(invokeId, parameterPath);
	}

	protected override bool HandleIDtmOnlineParameter_CancelAction( string invokeId )
	{
		return _TransactionManager.HandleIDtmOnlineParameter_CancelAction(invokeId);
	}


	#region ITransactionManager Members
    public override ZenbeFen.Communication.ITransactionManager TransactionManager
    {
        get 
        {
            // Null before OnInitialized.
            return _TransactionManager;
        }
    }
    #endregion

    

	private bool PerformDisconnect(BaseTransactionInfo TInfoNew)
	{
		Tracer.TraceIn();
		// Sends only in COMMUNICATION_WAITT; the parent's answer and any exception are traced and
		// then dropped.
		if (DTMModule.CurrentState == FDT_STATE.COMMUNICATION_WAITT)
		{
            bool bReturn = false;

			try
			{
                bReturn = _FdtCommunication.DisconnectRequest(TInfoNew.InvokeID.ToLower(System.Globalization.CultureInfo.InvariantCulture), TInfoNew.FieldbusFrameRequest);
			}
			catch(Exception e)
			{
				Tracer.Exception(TRACE_MODULE.TM_GENERAL, "Exception in DisconnectRequest call to parent DTM", e);
				bReturn = false;
			}
		}
		Tracer.TraceOut();
		// Always return true. Rising transactions is the 
		// sole task of the communication channel.
		return true;
	}

    private void ClearAllJobs(COMMUNICATION_ERROR commError)
    {
        _TransactionManager.ClearAllJobs(commError);
    }



    private void CancelUpDownload(string strErrorMessage)
    {
        _TransactionManager.CancelUpDownload(strErrorMessage);
    }


	#region ITransactionCallback Members
	/// <summary>
	/// Default target for validation responses when GetValidationTransactions keeps this as the
	/// callback.
	/// </summary>
	public virtual void OnTransactionResponse(ZenbeFen.Communication.BaseTransactionInfo TInfo)
	{
	}

	public virtual void OnTransactionBlockStateChange(ZenbeFen.Communication.TransactionBlock TBlock, ZenbeFen.BaseDefinitions.TBLOCK_STATE blockState)
	{
	}
	#endregion

	
    #region FDT JobSystem Connect/Disconnect/OnConnect/Ondisconnect Request

    //function pointer
    private delegate bool DelegatePerformNextJob(int nRecursionLevel);


    //function pointer delegate
    private bool ExecuteCall (clsAsyncJob Job, bool bSynchronous)
    {
        // Dispatches on the job's runtime type. Any other type is ignored, and the result is true
        // in every case.
        if (Job is ZenbeFen.JobManager.FDTJob.clsFDTJobConnectRequest)
        {
            //invoke ConnectRequest
            PerformConnectRequest((Job as ZenbeFen.JobManager.FDTJob.clsFDTJobConnectRequest).ConnectInfo);            
        }
        else if (Job is ZenbeFen.JobManager.FDTJob.clsFDTJobDisconnectRequest)
        {
            //invoke DisconnectRequest
            PerformDisconnectRequest((Job as ZenbeFen.JobManager.FDTJob.clsFDTJobDisconnectRequest).DisconnectInfo);
        }
        else if (Job is ZenbeFen.JobManager.FDTJob.clsFDTJobOnConnectResponse)
        {
            //invoke OnConnectResponse
            ZenbeFen.JobManager.FDTJob.clsFDTJobOnConnectResponse Instance = Job as ZenbeFen.JobManager.FDTJob.clsFDTJobOnConnectResponse;
            this.PerformOnConnectResponse(Instance.InvokeId, Instance.Response);
        }
        else if (Job is ZenbeFen.JobManager.FDTJob.clsFDTJobOnDisconnectResponse)
        {
            //invoke OnDisconnectResponse
            ZenbeFen.JobManager.FDTJob.clsFDTJobOnDisconnectResponse Instance = Job as ZenbeFen.JobManager.FDTJob.clsFDTJobOnDisconnectResponse;
            PerformOnDisconnectResponse(Instance.InvokeId, Instance.Response);
        }
        return true;
    }


    //__________________________________________________________________________________


    private void PerformConnectRequest(ZenbeFen.Communication.BaseCommConnectInfo CInfo)
    {
        // The state is checked again because it may have changed between queuing and running the
        // job.
        if( ( this.DTMModule.CurrentState == FDT_STATE.COMMUNICATION_SET ) && ( (this.DTMModule.ReleaseCommSignaled == false) && (this.DTMModule.ReleasingComm == false) ) )
        {
            // The id is used as stored in the info; ConnectRequest(string) has already lower-cased
            // it. A duplicate makes Add throw, which is not caught here.
            _PendingConnectRequests.Add(CInfo.InvokeId, CInfo);
            if (Tracer.IsEnabled)
            {
                Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "Sending ConnectRequest: " + CInfo.InvokeId);
                Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION,TRACE_LEVEL.TL_FUNCTION_OUTPUTS, CInfo.FieldbusFrameRequest);
            }
            bool bReturn = false;
            try
            {
                bReturn = _FdtCommunication.ConnectRequest(this.DTMModule, CInfo.InvokeId, XMLConverter.ProtocolId, CInfo.FieldbusFrameRequest);
            }
            catch (Exception e)
            {
                Tracer.Exception(TRACE_MODULE.TM_GENERAL, "Exception in ConnectRequest call to parent DTM", e);
                bReturn = false;
            }
            if (!bReturn)
            {
                if (Tracer.IsEnabled)
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_OUTPUTS, "ConnectRequest rejected" + CInfo.InvokeId);

                // A refused connect also cancels pending uploads and downloads.
                this.CancelUpDownload(this.DTMModule.Dict("[Connect-request-is-refused]"));    //The Connect request is refused.
                _PendingConnectRequests.Remove(CInfo.InvokeId);
            }
            
            
            // The move to COMMUNICATION_WAIT depends on the info's CheckDirectResponse flag as it
            // arrives here.
            if (bReturn && CInfo.CheckDirectResponse)
            {
                CInfo.CheckDirectResponse = false;
                DTMModule.SetState(FDT_STATE.COMMUNICATION_WAIT);
            }
        }
    }


    private void PerformDisconnectRequest(ZenbeFen.Communication.BaseDisconnectInfo DInfo)
    {
        // Traced before the state check, so requests that are then skipped still appear in the
        // trace.
        if (Tracer.IsEnabled)
        {
            Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "Sending DisconnectRequest: " + DInfo.InvokeID);
            Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_OUTPUTS, DInfo.FieldbusFrameRequest);
        }

        // A refused request leaves the state unchanged; an accepted one moves to
        // COMMUNICATION_WAITT and waits for PerformOnDisconnectResponse.
        if (this.DTMModule.CurrentState == FDT_STATE.COMMUNICATION_UP || this.DTMModule.CurrentState == FDT_STATE.COMMUNICATION_WAITD)
        {
            bool bReturn = false;
            try
            {
                bReturn = _FdtCommunication.DisconnectRequest(DInfo.InvokeID, DInfo.FieldbusFrameRequest);
            }
            catch(Exception e)
            {
                Tracer.Exception(TRACE_MODULE.TM_GENERAL, "Exception in DisconnectRequest call to parent DTM",e);
                bReturn = false;
            }
            if (bReturn == false)
            {
                if (Tracer.IsEnabled)
                    Tracer.Trace(TRACE_MODULE.TM_COMMUNICATION, TRACE_LEVEL.TL_FUNCTION_REQUESTS, "DisconnectRequest rejected " + DInfo.InvokeID);
            }
            else
                this.DTMModule.SetState(FDT_STATE.COMMUNICATION_WAITT);
        }
    }




    private void PerformOnConnectResponse(string strInvokeId, string strConnectResponse)
    {
        try
        {
            // Responses with unknown ids are dropped silently; a matched entry is removed before
            // any processing.
            if(this._PendingConnectRequests.Contains(strInvokeId))
            {
                ZenbeFen.Communication.BaseCommConnectInfo ConnectInfo = (BaseCommConnectInfo)_PendingConnectRequests[strInvokeId];
                _PendingConnectRequests.Remove(strInvokeId);
                ConnectInfo.FieldbusFrameResponse = strConnectResponse;


                // In any other state the response is discarded, and an assert fires only while
                // tracing is enabled.
                if (DTMModule.CurrentState == FDT_STATE.COMMUNICATION_WAIT)
                {
                    // Infos with a callback are taken out of the table but get no further handling
                    // here.
                    if (ConnectInfo.TBlock == null || ConnectInfo.TBlock.Callback == null)
                    {
                        //ConvertResponse in Connect
                        if (XMLConverter.ConvertConnectResponse(ConnectInfo.FieldbusFrameResponse, ref ConnectInfo ) )
                        {
                            this.HandleIFdtCommunicationEvent_OnConnectResponse(true, ConnectInfo);
                            SetCommunicationReference = ConnectInfo.CommRef;
                            DTMModule.SetState(FDT_STATE.COMMUNICATION_UP);
                            if (!this.DTMModule.ReleaseCommSignaled)
                            {
                                // The validation block may be null when the subclass supplies no
                                // validation transactions.
                                this._TransactionManager.TransactionRequest(this.PerformValidation());
                            }
                            else
                                this.DisconnectRequest();
                            
                            // Runs after either branch, so the validation block or the queued
                            // disconnect work starts.
                            this._TransactionManager.TriggerNextJob();
                        }

                        else
                        {
                            this.HandleIFdtCommunicationEvent_OnConnectResponse(false, ConnectInfo);
                            DTMModule.SetState(FDT_STATE.COMMUNICATION_SET);

                            this.CancelUpDownload( this.DTMModule.Dict("[Connect-response-has-some-errors]") );
                            // Lets a pending communication release finish once the failed connect
                            // has reset the state.
                            if (DTMModule.ReleaseCommSignaled)
                                DTMModule.OnPreparedToReleaseCommunication ();

                            this.ClearAllJobs(COMMUNICATION_ERROR.COMMUNICATION_ERROR_PERFORMING);

                        }
                    }
                }
                else if (Tracer.IsEnabled)
                {
                    Tracer.Assert(false, "Got connect response in state " + DTMModule.CurrentState );
                }
            }
        }
        catch(Exception e)
        {
            Tracer.Exception(TRACE_MODULE.TM_GENERAL, e);
        }
    }

        
    private void PerformOnDisconnectResponse(string strInvokeId, string strDisconnectResponse)
    {
        try
        {
            ZenbeFen.Communication.BaseDisconnectInfo DisconnectInfo = null;
            
            // A matched entry comes from DisconnectRequest(BaseDisconnectInfo) and only receives
            // the response frame; the state machine below runs only for unmatched responses.
            if (this._PendingDisconnectRequests.Contains(strInvokeId))
            {
                DisconnectInfo = (BaseDisconnectInfo)_PendingDisconnectRequests[strInvokeId];
                _PendingDisconnectRequests.Remove(strInvokeId);
                DisconnectInfo.FieldbusFrameResponse = strDisconnectResponse;                
            }


            if (DisconnectInfo == null)
            {
                try
                {
                    // on disconnect from slave or too big error

                    if (DTMModule.CurrentState != ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITT)
                    {
                        Tracer.Assert(false, "Got connect response in state " + DTMModule.CurrentState );
                    }
                
                    if (XMLConverter.ConvertDisconnectResponse(strDisconnectResponse, ref DisconnectInfo ))
                    {
                        this.HandleIFdtCommunicationEvent_OnDisconnectResponse(true, strDisconnectResponse);

                        //don't performing rest
                        CancelUpDownload(null);
                        this.ClearAllJobs(COMMUNICATION_ERROR.COMMUNICATION_ERROR_PERFORMING);


                        SetCommunicationReference = "";
                        DTMModule.SetState(FDT_STATE.COMMUNICATION_SET);
                        if (DTMModule.ReleaseCommSignaled)
                            DTMModule.OnPreparedToReleaseCommunication();                            
                    }
                    else
                    {
                        this.HandleIFdtCommunicationEvent_OnDisconnectResponse(false, strDisconnectResponse);
                        // Failure leaves COMMUNICATION_WAITD, a state from which
                        // DisconnectRequest(string) accepts a new attempt.
                        DTMModule.SetState(FDT_STATE.COMMUNICATION_WAITD);
                    }
                }
                catch(Exception e)
                {
                    Tracer.Exception(TRACE_MODULE.TM_GENERAL, e);
                }
            }
        }
        catch(Exception e)
        {
            Tracer.Exception(TRACE_MODULE.TM_GENERAL, e);
        }
    }

    #endregion


    #region no more used
        
    /// <summary>
    /// Ignores all its arguments.
    /// </summary>
    public void OnConnectResponse2(string invokeId, string parentInformation, string response)
    {
        return;
    }
	#endregion


}
}

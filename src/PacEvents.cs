/*
 * Forwards DTM events to the host's IDtmEvents receiver and keeps the bookkeeping for uploads,
 * downloads and their cancellation. Application-closed, function-changed, online-state,
 * prepared-to-release, scan, error, progress and print notices are sent at once on the calling
 * thread. Parameter changes, transfer completions, cancellations, invoked-function results and the
 * prepared-to-release-communication notice are wrapped in job objects and queued on the DTM's
 * JobManager, which later calls back into ExecuteCall through the delegate made in the
 * constructor. The download, upload and pending-cancel tables are shared by the start, cancel and
 * finish paths and guarded by locking on this instance. An audit trail transaction opens when the
 * first transfer registers and closes when the matching table empties, and finish or cancel jobs
 * are requeued while that transaction is open and the audit helper still has pending work.
 */
using System;
using System.Collections;

using Jigfdt.Fdt100;

using ZenbeFen.JobManager;
using ZenbeFen.JobManager.FDTJob;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;

#pragma warning disable
// ReSharper disable once InconsistentNaming
namespace CyleNor
{
    /// <summary>
    /// The FDT events sent by the DTM to the host application
    /// </summary>
    public class PacEvents
    {
        #region Local Variables
        /// <summary>
        /// Kept apart from _DtmEvents because ExecuteCall calls UnlockDataSet on the container
        /// itself.
        /// </summary>
        private IFdtContainer   _FdtContainer;  // Pointer to the FDT Container supplied from DTM on Start
        private IDtmEvents      _DtmEvents;     // Instance of the GUI event receiver
        private CWBaseDTM       _DTMModule;  // reference to comm DTM base class
        /// <summary>
        /// Each value is the trigger passed at start; when it is null, ExecuteCall reports the
        /// finish to the host's IDtmEvents instead of to a trigger.
        /// </summary>
        private Hashtable       _Downloads;     // invokeIds of current downloads (invokeId|CWGenericTrigger)
        private Hashtable       _Uploads;       // invokeIds of current uploads (invokeId|CWGenericTrigger)
        /// <summary>
        /// An entry here does not remove the transfer from _Downloads or _Uploads; both entries are
        /// removed together when ExecuteCall runs the cancel job. The stored value is the trigger
        /// looked up when the cancel was recorded, null if the id was not registered.
        /// </summary>
        private Hashtable       _UpDownloadCancel;     // invokeIds of current cancelled downloads (invokeId|CWGenericTrigger)
        /// <summary>
        /// Holds the result of AuditTrailStartTransaction, so a failed start leaves it false and a
        /// later first transfer tries to open the transaction again.
        /// </summary>
        private bool            _UpDownloadAuditTransactionStarted;   // true, if audit transaction was started during up or download
        private delAsyncJobExecute _JobExecuter;    // delegate to ExecuteCall
        /// <summary>
        /// Starts false, so an OnOnlineStateChanged(false) before any true is treated as a repeat
        /// and not sent.
        /// </summary>
        private bool            _LastOnlineState = false;
        #endregion

        #region Life Span
        /// <summary>
        /// Ctor
        /// </summary>
        internal PacEvents( CWBaseDTM DTMModule, IFdtContainer pContainer)
        {
            _FdtContainer = pContainer;
            // The as-cast gives null instead of throwing when the container lacks IDtmEvents; the
            // senders check for null and then skip the notification.
            _DtmEvents = pContainer as IDtmEvents;
            _DTMModule = DTMModule;
            _Downloads = new Hashtable();
            _Uploads = new Hashtable();
            _UpDownloadCancel = new Hashtable();
            // Every job queued by this class carries this delegate, so the JobManager calls
            // ExecuteCall when it runs the job.
            _JobExecuter = new delAsyncJobExecute(ExecuteCall);
            _UpDownloadAuditTransactionStarted = false;
        }
        /// <summary>
        /// Dtor
        /// </summary>
        internal void Release()
        {
            // After Release every member dereferences a null _DTMModule or a null table and throws
            // NullReferenceException, so no other member can be used afterwards.
            _FdtContainer = null;
            _DtmEvents = null;
            _DTMModule = null;
            // The tables are cleared without calling any registered trigger, so transfers still
            // running receive no finish or cancel notice.
            _Downloads.Clear();
            _Downloads = null;
            _Uploads.Clear();
            _Uploads = null;
            _UpDownloadCancel.Clear();
            _UpDownloadCancel = null;
            _JobExecuter = null;
        }
        #endregion

        #region FDT-Public Methods
        /// <summary>
        /// Delivers the notice synchronously and returns true only when the receiver returned
        /// normally; a null receiver or a thrown exception gives false, and the exception is
        /// traced, not rethrown.
        /// </summary>
        internal bool OnApplicationClosed( string invokeId )
        {   // A DTM sends this immediately after calling SetAppState to indicate that the specified window closed
            // when the AppState is Terminated (or Iconized).
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            if (_DtmEvents != null)
            {
                // The trace text is only built when tracing is enabled, so no strings are
                // concatenated otherwise.
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnApplicationClosed [InvokeId:" + invokeId + "]");
                }
                try
                {
                    _DtmEvents.OnApplicationClosed(invokeId);
                    bRet = true;
                }
                catch (Exception exc)
                {
                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                }
            }
            // This result trace runs even without a receiver, so a false result is still logged at
            // detailed level.
            if (_DTMModule.Tracer.IsEnabled)
            {
                _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_DETAILED, "IDtmEvents.OnApplicationClosed(InvokeId=" +
                    invokeId + ") returns " + bRet.ToString());
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        /// <summary>
        /// Passes only the DTM's SystemTag to the host; it returns true or false by the same rule
        /// as OnApplicationClosed.
        /// </summary>
        internal bool OnFunctionChanged()
        {   // A DTM sends this method after executing any function
            // that may have changed the data in memory from the
            // mainboards memory.
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            if ( _DtmEvents != null )
            {
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnFunctionChanged");
                }
                try
                {
                    _DtmEvents.OnFunctionChanged(_DTMModule.SystemTag);
                    bRet = true;
                }
                catch (Exception exc)
                {   
                    _DTMModule.Tracer.Exception( TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                }
                // This trace sits inside the receiver check, so nothing is logged when no receiver
                // exists.
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnFunctionChanged returned");
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        /// <summary>
        /// Overload without an unlock request; ExecuteCall then never asks the container to unlock
        /// the dataset for this change.
        /// </summary>
        internal bool OnParameterChanged(string strParameter)
        {
            return OnParameterChanged(strParameter, false);
        }

        /// <summary>
        /// Unlike the direct senders, this only queues a job: true means the job was queued, not
        /// that the host received it. The receiver and the dataset lock are checked later in
        /// ExecuteCall.
        /// </summary>
        internal bool OnParameterChanged(string strParameter, bool bTryUnlock)
        {   // A DTM sends this method after the first memory change after initialization
            // or if a function execution returned synchronously and modified any value.
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            if (_DTMModule.Tracer.IsEnabled)
            {
                _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnParameterChanged [Parameter:" + strParameter + "]");
            }
            try
            {
                // bTryUnlock travels with the job and decides in ExecuteCall whether the container
                // is asked to unlock the dataset.
                _DTMModule.JobManager.QueueJob(new clsFDTJobOnParameterChanged(_JobExecuter, strParameter, bTryUnlock));
                bRet = true;
            }
            catch (Exception exc)
            {   
                _DTMModule.Tracer.Exception( TRACE_MODULE.TR_MOD_PROT_DRV, exc);
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }
        #endregion

        #region UpDownload Management
        // Calls to methods of this class are always locked exclusively
        // on the object to block other threads.

        internal bool OnDownloadStarted(string invokeId, ITriggerUpDownloadHandler trigger)
        {
            // Registers a download under its invokeId and returns false when the start is refused
            // or the id is already known.
            bool bRet = false;
            lock (this)
            {
                // A start is refused while exactly one download and no upload are registered:
                // counts 0/0 pass, one download with no upload returns false, and with any upload
                // registered the start is accepted.
                if (_Downloads.Count != 1 || _Uploads.Count != 0)
                {
                    // A duplicate invokeId is traced as an error and returns false without
                    // replacing the stored trigger.
                    if (!_Downloads.Contains(invokeId))
                    {
                        bRet = true;
                        _Downloads.Add(invokeId, trigger);
                        // The transaction opens only when this add made the first and only
                        // transfer (one download, no upload), so later transfers join the already
                        // open transaction.
                        if (_DTMModule.Configuration.AuditTrailEnabled && !_UpDownloadAuditTransactionStarted && _Downloads.Count == 1 && _Uploads.Count == 0)
                        {
                            // If the start fails the flag stays false; finish and cancel jobs then
                            // skip the audit requeue check and never end a transaction.
                            _UpDownloadAuditTransactionStarted = _DTMModule.AuditTrail.AuditTrailStartTransaction();
                        }
                    }
                    else
                    {
                        _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnDownloadStarted called with existing invokeId: " + invokeId);
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Records the cancel and queues a job; the download is removed and its trigger notified
        /// only when ExecuteCall runs that job.
        /// </summary>
        public void OnDownloadCancelled(string invokeId)
        {   // A DTM sends this method whenever the system cancels a download process based on the
            // technology or technical implementations.
            // The operation could not be completed by the Host-Application

            bool bIsUploadCancel = false;
            lock (this)
            {
                // A repeated cancel keeps the first entry but still queues another job; once the
                // first job has removed the entries, the extra job only traces an error.
                if (!_UpDownloadCancel.Contains(invokeId))
                {
                    // Hashtable's indexer returns null for an unknown key, so cancelling an id
                    // that never started stores null, and ExecuteCall later rejects the job
                    // because the id is in neither transfer table.
                    _UpDownloadCancel.Add(invokeId, _Downloads[invokeId]);
                }
            }
            _DTMModule.Tracer.TraceIn();
            // bIsUploadCancel is false, so ExecuteCall removes the id from _Downloads.
            _DTMModule.JobManager.QueueJob(new clsFDTJobOnUpDownloadCancelled(_JobExecuter, invokeId, bIsUploadCancel));
            _DTMModule.Tracer.TraceOut();
        }

        /// <summary>
        /// Cancels an up or download manually
        /// </summary>
        internal void CancelDownload(string invokeId)
        {
            // Records the cancel only: no job is queued, so the entry stays until a cancel job for
            // this id runs in ExecuteCall, and IsUpDownloadActiveAndNotCancelled reports false
            // meanwhile.
            lock (this)
            {
                if (!_UpDownloadCancel.Contains(invokeId))
                {
                    _UpDownloadCancel.Add(invokeId, _Downloads[invokeId]);
                }
                else
                {
                    // Unlike OnDownloadCancelled, a repeat here is traced as an error.
                    _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnDownloadCancelled called with existing invokeId: " + invokeId);
                }
            }
        }

        /// <summary>
        /// This function checks if one or more upload/download is currently active and not cancelled.
        /// </summary>
        /// <returns>true, if any up or download is active</returns>
        internal bool IsUpDownloadActiveAndNotCancelled()
        {
            bool bStatus = false;
            lock (this)
            {
                // Any pending cancel, for any id, makes the result false even while other
                // transfers keep running; for example two downloads with one of them cancelled
                // gives false.
                if (_UpDownloadCancel.Count == 0)
                {
                    bStatus = ((_Downloads.Count != 0) || (_Uploads.Count != 0)) ? true : false;
                }
            }
            return bStatus;
        }

        /// <summary>
        /// This function checks if one or more upload/download is currently active
        /// </summary>
        /// <returns>true, if any up or download is active</returns>
        internal bool IsUpDownloadActive()
        {
            bool bStatus;
            lock (this)
            {
                // The counts include transfers with a pending cancel, since those stay registered
                // until their cancel job runs.
                bStatus = ((_Downloads.Count != 0) || (_Uploads.Count != 0)) ? true : false;
            }
            return bStatus;
        }
        /// <summary>
        /// This function checks if the supplied invoke id is a valid (and active) download id.
        /// </summary>
        /// <param name="invokeId"></param>
        /// <returns>true, if the supplied id is valid</returns>
        public bool IsDownloadInvokeId(string invokeId)
        {
            bool bStatus = false;
            lock (this)
            {
                // True from OnDownloadStarted until the finish or cancel job removes the id, so a
                // cancelled download whose job has not run yet still counts.
                if (_Downloads.Contains(invokeId))
                {
                    bStatus = true;
                }
            }
            return bStatus;
        }

        /// <summary>
        /// This function checks if the supplied invoke id is a valid (and active) upload id.
        /// </summary>
        /// <param name="invokeId"></param>
        /// <returns>true, if the supplied id is valid</returns>
        public bool IsUploadInvokeId(string invokeId)
        {
            bool bStatus = false;
            lock (this)
            {
                // Same lifetime rule as IsDownloadInvokeId, applied to the upload table.
                if (_Uploads.Contains(invokeId))
                {
                    bStatus = true;
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Always returns true because it only queues the job; the id check, the audit requeue and
        /// the removal happen when ExecuteCall runs it.
        /// </summary>
        public bool OnDownloadFinished(string invokeId, bool bSuccess)
        {   // A DTM sends this method to the Host-Application after the download was executed.
            // In some cases it is necessary to implement own threads in custom DTMs in order
            // to handle serial communication channel, timeout control, ...
            _DTMModule.Tracer.TraceIn();
            _DTMModule.JobManager.QueueJob(new clsFDTJobOnDownloadFinished(_JobExecuter, invokeId, bSuccess));
            _DTMModule.Tracer.TraceOut();
            return true;
        }
        #endregion

        #region InvokedFunction Management

        /// <summary>
        /// Always true; the queued job passes invokeId and result to the host and needs no
        /// registered transfer.
        /// </summary>
        public bool OnInvokedFunctionFinished(string invokeId, bool bSuccessful)
        {   // InvokeAsync made by Host locking a database was executed.
            // This message allows a custom DTM to release the dataset lock only send after execution is finished
            _DTMModule.Tracer.TraceIn();
            _DTMModule.JobManager.QueueJob(new clsFDTJobOnInvokedFunctionFinished(_JobExecuter, invokeId, bSuccessful));
            _DTMModule.Tracer.TraceOut();
            return true;
        }
        #endregion

        #region UpDownload Management

        /// <summary>
        /// Mirror of OnDownloadStarted: a start is refused while exactly one upload and no download
        /// are registered, and the audit transaction opens when this add leaves one upload and no
        /// download.
        /// </summary>
        internal bool OnUploadStarted(string invokeId, ITriggerUpDownloadHandler trigger)
        {
            bool bRet = false;
            lock (this)
            {
                if (_Uploads.Count != 1 || _Downloads.Count != 0)
                {
                    if (!_Uploads.Contains(invokeId))
                    {
                        bRet = true;
                        _Uploads.Add(invokeId, trigger);
                        if (_DTMModule.Configuration.AuditTrailEnabled && !_UpDownloadAuditTransactionStarted && _Downloads.Count == 0 && _Uploads.Count == 1)
                        {
                            _UpDownloadAuditTransactionStarted = _DTMModule.AuditTrail.AuditTrailStartTransaction();
                        }
                    }
                    else
                    {
                        _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnUploadStarted called with existing invokeId: " + invokeId);
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// Same flow as OnDownloadCancelled, with the trigger taken from _Uploads and
        /// bIsUploadCancel true, so ExecuteCall removes the id from _Uploads.
        /// </summary>
        public void OnUploadCancelled(string invokeId)
        {   // A DTM sends this method whenever the system cancels an upload process
            // based on the technology or technical implementations.
            // This message cancels an upload made by the Host-Application.
            bool bIsUploadCancel = true;
            lock (this)
            {
                if (!_UpDownloadCancel.Contains(invokeId))
                {
                    _UpDownloadCancel.Add(invokeId, _Uploads[invokeId]);
                }
            }

            _DTMModule.Tracer.TraceIn();
            _DTMModule.JobManager.QueueJob(new clsFDTJobOnUpDownloadCancelled(_JobExecuter, invokeId, bIsUploadCancel));
            _DTMModule.Tracer.TraceOut();
        }

        /// <summary>
        /// Records an upload cancel without queueing a job; a repeat is traced as an error.
        /// </summary>
        internal void CancelUpload(string invokeId)
        {
            lock (this)
            {
                if (!_UpDownloadCancel.Contains(invokeId))
                {
                    _UpDownloadCancel.Add(invokeId, _Uploads[invokeId]);
                }
                else
                {
                    _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnUploadCancelled called with existing invokeId: " + invokeId);
                }
            }
        }

        /// <summary>
        /// Always true; the id check, audit requeue, dataset state update and removal happen later
        /// in ExecuteCall.
        /// </summary>
        public bool OnUploadFinished(string invokeId, bool bSuccess)
        {   // A DTM sends this method to the Host-Application after the upload was executed.
            // In some cases it is necessary to implement own threads in Custom DTMs in order
            // to handle serial channel, timeout control, ...
            _DTMModule.Tracer.TraceIn();
            _DTMModule.JobManager.QueueJob(new clsFDTJobOnUploadFinished(_JobExecuter, invokeId, bSuccess));
            _DTMModule.Tracer.TraceOut();
            return true;
        }
        #endregion
        #region Further events

        /// <summary>
        /// In states outside the listed online-type states the call is ignored: it returns false
        /// and leaves _LastOnlineState unchanged.
        /// </summary>
        internal bool OnOnlineStateChanged(bool bChange)
        {   // A DTM sends this method to the Host-Application if the device's power status changed.
            // Depending on the Host-Application's structure it might be necessary
            // to stop outstanding function executions.
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            FDT_STATE currentState = _DTMModule.CurrentState;
            if ( currentState == FDT_STATE.FDT_STATE_ONLINE_OK_OR_WARN ||
                currentState == FDT_STATE.FDT_STATE_BUSY ||
                currentState == FDT_STATE.FDT_STATE_PREPARED_TO_RELEASE_COMM ||
                currentState == FDT_STATE.FDT_STATE_ONLINE_ERROR ||
                currentState == FDT_STATE.FDT_STATE_GUI_ATTACHED ||
                currentState == FDT_STATE.FDT_STATE_GUI_RELEASED
                )
            {
                if ( _DtmEvents != null )
                {
                    // _LastOnlineState is updated before the send, so a receiver that throws still
                    // counts as sent. For example true then true sends once and the second call
                    // returns false.
                    if ( _LastOnlineState != bChange )
                    {
                        _LastOnlineState = bChange;
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnOnlineState(" + bChange.ToString() + ")");
                        }
                        try
                        {
                            _DtmEvents.OnOnlineStateChanged(_DTMModule.SystemTag, bChange);
                            bRet = true;
                        }
                        catch (Exception exc)
                        {
                            _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                        }
                    }
                    else if (_DTMModule.Tracer.IsEnabled)
                    {
                        _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Prevented to send OnOnlineState(" + bChange.ToString() +") twice");
                    }
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        /// <summary>
        /// Returns false outside the accepted states or without a receiver; the outer catch also
        /// traces failures from reading CurrentState.
        /// </summary>
        internal bool OnPreparedToRelease()
        {   
            // Only send OnPreparedToRelease in BUSY or IDLE state
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            try
            {
                FDT_STATE currentState = _DTMModule.CurrentState;
                // COMM_RELEASED is accepted here as well as IDLE and BUSY.
                if (currentState == FDT_STATE.FDT_STATE_IDLE ||
                        currentState == FDT_STATE.FDT_STATE_BUSY ||
                        currentState == FDT_STATE.FDT_STATE_COMM_RELEASED)
                {
                    if (_DtmEvents != null)
                    {
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnPreparedToRelease");
                        }
                        try
                        {
                            _DtmEvents.OnPreparedToRelease(_DTMModule.SystemTag);
                            bRet = true;
                        }
                        catch (Exception exc)
                        {
                            _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (_DTMModule != null)
                {
                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, e);
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        /// <summary>
        /// Queues the notice instead of sending it, and does nothing outside
        /// PREPARED_TO_RELEASE_COMM or without a receiver.
        /// </summary>
        internal void OnPreparedToReleaseCommunication()
        {   // A DTM sends this method to the GUI to notify the receiving
            // Application that Communication.Connect() should not be called anymore.
            // State must be PREPARED_TO_RELEASE_COMM
            _DTMModule.Tracer.TraceIn();
            FDT_STATE currentState = _DTMModule.CurrentState;
            if (currentState == FDT_STATE.FDT_STATE_PREPARED_TO_RELEASE_COMM)
            {
                if (_DtmEvents != null)
                {
                    if (_DTMModule.Tracer.IsEnabled)
                    {
                        _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnPreparedToReleaseCommunication");
                    }
                    // ExecuteCall checks the state again when the job runs, so a state change in
                    // between drops the notice.
                    _DTMModule.JobManager.QueueJob(new clsFDTJobOnPreparedToReleaseCommunication(_JobExecuter));
                }
            }
            _DTMModule.Tracer.TraceOut();
        }

        /// <summary>
        /// Returns nothing: receiver failures are only traced, and both strings are passed to the
        /// host unchanged.
        /// </summary>
        internal virtual void OnScanResponse(string strActiveScan, string strDocument)
        {   // The Host-Application requested a list of the connected devices by calling ActiveScan()
            // at the actual DTM and this method is the response to this call.
            // Response the connected devices as list of BaseDtms separated by crlf. Each individual
            // consists of a Node (single #) and the devices DeviceType (Serial#Vendor#Product#...)
            // which is used for device selection at GUINewRequest.
            _DTMModule.Tracer.TraceIn();
            if ( _DtmEvents != null )
            {
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnScanResponse [Scan:" + strActiveScan + "] [Document:" + strDocument + "]");
                }
                try
                {
                    _DtmEvents.OnScanResponse(strActiveScan, strDocument);
                }
                catch (Exception exc)
                {   
                    _DTMModule.Tracer.Exception( TRACE_MODULE.TR_MOD_PROT_DRV, exc );
                }
            }
            _DTMModule.Tracer.TraceOut();
        }

        /// <summary>
        /// While any transfer is registered, the message is stored on a transfer's trigger as
        /// ErrorInformation instead of going to the host; it reaches the host only when no trigger
        /// takes it.
        /// </summary>
        public bool OnErrorMessage(string strMessage)
        {   // Message for user notification.
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            if ( _DtmEvents != null )
            {
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnErrorMessage [ErrorMessage:" + strMessage + "]");
                }
                try
                {
                    if (! IsUpDownloadActive())
                    {
                        _DtmEvents.OnErrorMessage(_DTMModule.SystemTag, strMessage);
                    }
                    else
                    {
                        // msg records whether a trigger accepted the message; it stays empty
                        // otherwise.
                        string msg = string.Empty;
                        // Uploads take precedence: with both an upload and a download registered,
                        // the message goes to an upload.
                        if (_Uploads.Count != 0)
                        {   // get current upload and set error
                            string curKey = string.Empty;
                            lock (this)
                            {
                                // Takes the first key the Hashtable enumerates; with several
                                // transfers, which one receives the error follows the table's
                                // internal order, not start order.
                                foreach (string key in _Uploads.Keys)
                                {
                                    curKey = key;
                                    break;
                                }
                            }
                            // If the table emptied after the count check, curKey stays empty, the
                            // lookup yields null and the message falls through to the host.
                            if (_Uploads[curKey] != null)
                            {
                                ((ITriggerUpDownloadHandler)_Uploads[curKey]).ErrorInformation = msg = strMessage;
                            }
                        }
                        else
                        {   // get current download and set error
                            string curKey = string.Empty;
                            lock (this)
                            {
                                foreach (string key in _Downloads.Keys)
                                {
                                    curKey = key;
                                    break;
                                }
                            }
                            if (_Downloads[curKey] != null)
                            {
                                ((ITriggerUpDownloadHandler)_Downloads[curKey]).ErrorInformation = msg = strMessage;
                            }
                        }

                        // An empty msg means no trigger took the message; for example a download
                        // registered with a null trigger still sends it to the host.
                        if (msg == string.Empty)
                        {
                            _DtmEvents.OnErrorMessage(_DTMModule.SystemTag, strMessage);
                        }
                    }
                    // True also when the message was only stored on a trigger and the host was not
                    // called.
                    bRet = true;
                }
                catch (Exception exc)
                {
                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        public bool OnProgress(string strLabel, short iPercent, bool bShow)
        {   // Progress event occured at lower protocol layers (i.e. serial layer).
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            // Values outside 0..100 are dropped with false, for example -1 or 101; 0 and 100 are
            // sent.
            if (iPercent >= 0 && iPercent <= 100 && _DtmEvents != null)
            {
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnProgress [Label:" + strLabel + "] [Percentage:" + iPercent.ToString() + "] [Show:" + bShow.ToString() + "]");
                }
                try
                {
                    _DtmEvents.OnProgress(_DTMModule.SystemTag, strLabel, iPercent, bShow);
                    bRet = true;
                }
                catch ( Exception exc)
                {   
                    _DTMModule.Tracer.Exception( TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }

        public bool OnPrint(int iFunctionId)
        {   // A DTM sends this method if the user pressed
            // the print button to print function values.
            _DTMModule.Tracer.TraceIn();
            bool bRet = false;
            if (_DtmEvents != null)
            {
                if (_DTMModule.Tracer.IsEnabled)
                {
                    _DTMModule.Tracer.Trace( TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnPrint [Functionid:" + iFunctionId + "]");
                }
                try
                {
                    // Wraps the function id in an FDT function call document, for example id 5
                    // gives func:functionId="5"; no other data is included.
                    String strContent = "<?xml version=\"1.0\"?><FDT xmlns=\"x-schema:DTMFunctionCallSchema.xml\" xmlns:func=\"x-schema:DTMFunctionsSchema.xml\" xmlns:appId=\"x-schema:FDTApplicationIdSchema.xml\" ><FDTFunctionCall func:functionId=\"" + iFunctionId.ToString() + "\"></FDTFunctionCall></FDT>";
                    _DtmEvents.OnPrint(_DTMModule.SystemTag, strContent);
                    bRet = true;
                }
                catch ( Exception exc )
                {   
                    _DTMModule.Tracer.Exception( TRACE_MODULE.TR_MOD_PROT_DRV, exc );
                }
            }
            _DTMModule.Tracer.TraceOut();
            return bRet;
        }
        #endregion

        #region Job Management
        /// <summary>
        /// Job callback run by the JobManager for every job queued here; it dispatches on the job's
        /// runtime type and returns false for a type none of the branches handle.
        /// </summary>
        private bool ExecuteCall(clsAsyncJob Job, bool bSynchronous)
        {
            bool bRet = false;
            if (Job is clsFDTJobOnInvokedFunctionFinished)
            {
                clsFDTJobOnInvokedFunctionFinished EventJob = (Job as clsFDTJobOnInvokedFunctionFinished);
                if (_DtmEvents != null)
                {
                    if (_DTMModule.Tracer.IsEnabled)
                    {
                        _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnInvokedFunctionFinished [InvokeId:" + EventJob.InvokeId + "] [Result:" + EventJob.Result.ToString() + "]");
                    }
                    try
                    {
                        _DtmEvents.OnInvokedFunctionFinished(EventJob.InvokeId, EventJob.Result);
                        bRet = true;
                    }
                    catch (Exception exc)
                    {
                        _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                    }
                }
                // Returns true even when no receiver exists or the send threw.
                return true;
            }
            if (Job is clsFDTJobOnUploadFinished)
            {   // After the upload is finished, a DTM is expected to load and interprete the
                // document from DataSet to show it on Gui_Manual.
                clsFDTJobOnUploadFinished EventJob = (Job as clsFDTJobOnUploadFinished);
                if (_DtmEvents != null)
                {
                    // An id no longer registered, for example already finished or cancelled, is
                    // only traced as an error, and the job still returns true.
                    if (_Uploads.Contains(EventJob.InvokeId))
                    {
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnUploadFinished [InvokeId:" + EventJob.InvokeId + "] [Result:" + EventJob.Result.ToString() + "]");
                        }

                        // While the audit helper still has pending work inside an open
                        // transaction, a fresh copy of this job is queued and this run does
                        // nothing else, so the finish is retried until the count drops to zero.
                        if ( _UpDownloadAuditTransactionStarted && (_DTMModule.AuditTrail.AuditTrailHelperPendingCount > 0))
                        {   // Do not send events while audit helper is working
                            _DTMModule.JobManager.QueueJob(new clsFDTJobOnUploadFinished(_JobExecuter, EventJob.InvokeId, EventJob.Result));
                        }
                        else
                        {
                            try
                            {
                                // Only a successful upload marks the dataset as consistently read
                                // and the storage state as NVM equal to RAM; a failed upload
                                // leaves both states unchanged.
                                if (EventJob.Result)
                                {
                                    _DTMModule.Parameter.SetDataSetState = DATASET_STATE.DATASET_STATE_CONSISTENT_READ;
                                    _DTMModule.Parameter.SetStorageState = STORAGE_STATE.STORAGE_STATE_NVM_EQUALS_RAM;
                                }
                                try
                                {
                                    // A registered trigger gets the result instead of the host
                                    // receiver; exactly one of the two is notified.
                                    if (_Uploads[EventJob.InvokeId] != null)
                                    {
                                        (_Uploads[EventJob.InvokeId] as ITriggerUpDownloadHandler).OnUploadFinished(EventJob.InvokeId, EventJob.Result);
                                    }
                                    else
                                    {
                                        _DtmEvents.OnUploadFinished(EventJob.InvokeId, EventJob.Result);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                                }
                                // remove invokeId only if GUI already called no matter if uplaod was successful or not
                                lock (this)
                                {
                                    // Removal comes after the notice, so the id is still
                                    // registered while the trigger or host handles the result, and
                                    // the inner catch keeps a throwing receiver from skipping it.
                                    _Uploads.Remove(EventJob.InvokeId);
                                    // The transaction ends when the upload table empties; for
                                    // example two uploads keep it open after the first finishes
                                    // and close it after the second. Registered downloads are not
                                    // counted here.
                                    if (_UpDownloadAuditTransactionStarted && (_Uploads.Count == 0))
                                    {   // the last upload is now finished, terminate audit trail transaction
                                        _DTMModule.AuditTrail.AuditTrailEndTransaction();
                                        _UpDownloadAuditTransactionStarted = false;
                                    }                             
                                }

                                // Unlocking runs after both success and failure, also when the
                                // receiver of the result threw.
                                _DTMModule.UnlockDataset();
                            }
                            catch (Exception exc)
                            {
                                _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                            }
                        }                        
                    }
                    else
                    {
                        _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnUploadFinished called for invalid invokeId [InvokeId:" + EventJob.InvokeId + "]");
                    }
                }
                bRet = true;
            }
            else if (Job is clsFDTJobOnDownloadFinished)
            {   // After the download is finished, a DTM is expected to access the edd to execute the
                // download with the protocol library.
                clsFDTJobOnDownloadFinished EventJob = (Job as clsFDTJobOnDownloadFinished);
                if (_DtmEvents != null)
                {
                    if (_Downloads.Contains(EventJob.InvokeId))
                    {
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending clsFDTJobOnDownloadFinished [InvokeId:" + EventJob.InvokeId + "] [Result:" + EventJob.Result.ToString() + "]");
                        }
                        if ( _UpDownloadAuditTransactionStarted && (_DTMModule.AuditTrail.AuditTrailHelperPendingCount > 0))
                        {   // Do not send events while audit trace is working
                            _DTMModule.JobManager.QueueJob(new clsFDTJobOnDownloadFinished(_JobExecuter, EventJob.InvokeId, EventJob.Result));
                        }
                        else
                        {
                            try
                            {
                                // A successful download sets only the dataset state; unlike an
                                // upload, the storage state is left as it was.
                                if (EventJob.Result)
                                {
                                    _DTMModule.Parameter.SetDataSetState = DATASET_STATE.DATASET_STATE_CONSISTENT_READ;
                                }
                                try
                                {
                                    // Same trigger-or-host choice as for uploads.
                                    if (_Downloads[EventJob.InvokeId] != null)
                                    {
                                        (_Downloads[EventJob.InvokeId] as ITriggerUpDownloadHandler).OnDownloadFinished(EventJob.InvokeId, EventJob.Result);
                                    }
                                    else
                                    {
                                        _DtmEvents.OnDownloadFinished(EventJob.InvokeId, EventJob.Result);
                                    }
                                }
                                catch (Exception exc)
                                {
                                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                                }
                                // remove invokeId only if GUI already called no matter if download was successful or not
                                lock (this)
                                {
                                    // Same removal and transaction rule as for uploads, counted on
                                    // the download table.
                                    _Downloads.Remove(EventJob.InvokeId);
                                    if (_UpDownloadAuditTransactionStarted && (_Downloads.Count == 0))
                                    {   // the last download is now finished, terminate audit trail transaction
                                        _DTMModule.AuditTrail.AuditTrailEndTransaction();
                                        _UpDownloadAuditTransactionStarted = false;
                                    }
                                }

                                // An exception from the removal block or AuditTrailEndTransaction
                                // skips this call; the outer catch only traces it.
                                _DTMModule.UnlockDataset();
                            }
                            catch (Exception exc)
                            {
                                _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                            }
                        }
                    }
                    else
                    {
                        _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnDownloadFinished called for invalid invokeId [InvokeId:" + EventJob.InvokeId + "]");
                    }
                }
                bRet = true;
            }
            else if (Job is clsFDTJobOnUpDownloadCancelled)
            {
                clsFDTJobOnUpDownloadCancelled EventJob = (Job as clsFDTJobOnUpDownloadCancelled);
                if (_DtmEvents != null)
                {
                    // A cancel is carried out only when the id is still a registered transfer and
                    // also has a pending entry in _UpDownloadCancel; both failing cases trace the
                    // same error text.
                    if (_Downloads.Contains(EventJob.InvokeId) || _Uploads.Contains(EventJob.InvokeId))
                    {
                        if (_UpDownloadCancel.Contains(EventJob.InvokeId))
                        {
                            if (_DTMModule.Tracer.IsEnabled)
                            {
                                _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Sending OnUpDownloadCancelled [InvokeId:" + EventJob.InvokeId + "] [IsUpload:" + EventJob.IsUploadCancel.ToString() + "]");
                            }
                            // Requeued like the finish jobs while the audit helper has pending
                            // work in an open transaction.
                            if (_UpDownloadAuditTransactionStarted && (_DTMModule.AuditTrail.AuditTrailHelperPendingCount > 0))
                            {
                                _DTMModule.JobManager.QueueJob(new clsFDTJobOnUpDownloadCancelled(_JobExecuter, EventJob.InvokeId, EventJob.IsUploadCancel));
                            }
                            else
                            {
                                try
                                {
                                    // The trigger's cancel notice, both removals and the
                                    // transaction end run inside one lock, so other callers of
                                    // this instance see them as a single step.
                                    lock (this)
                                    {
                                        // The flag from the queued job picks the table: true
                                        // removes the id from _Uploads, false from _Downloads.
                                        if (EventJob.IsUploadCancel)
                                        {
                                            // The trigger used is the one stored when the cancel
                                            // was recorded; a null entry skips the notice, but the
                                            // id is still removed.
                                            if (_UpDownloadCancel[EventJob.InvokeId] != null)
                                            {
                                                // tell the upload to cancel
                                                (_UpDownloadCancel[EventJob.InvokeId] as ITriggerUpDownloadHandler).OnUpDownloadCanceled(EventJob.InvokeId);
                                            }
                                            _Uploads.Remove(EventJob.InvokeId);
                                            _UpDownloadCancel.Remove(EventJob.InvokeId);
                                            // As with finishing, the transaction closes only when
                                            // the upload table becomes empty.
                                            if (_UpDownloadAuditTransactionStarted && (_Uploads.Count == 0))
                                            {   // the last upload is now finished, terminate audit trail transaction
                                                _DTMModule.AuditTrail.AuditTrailEndTransaction();
                                                _UpDownloadAuditTransactionStarted = false;
                                            }
                                        }
                                        else
                                        {
                                            if (_UpDownloadCancel[EventJob.InvokeId] != null)
                                            {
                                                // tell the download to cancel
                                                (_UpDownloadCancel[EventJob.InvokeId] as ITriggerUpDownloadHandler).OnUpDownloadCanceled(EventJob.InvokeId);
                                            }
                                            _Downloads.Remove(EventJob.InvokeId);
                                            _UpDownloadCancel.Remove(EventJob.InvokeId);
                                            if (_UpDownloadAuditTransactionStarted && (_Downloads.Count == 0))
                                            {   // the last download is now finished, terminate audit trail transaction
                                                _DTMModule.AuditTrail.AuditTrailEndTransaction();
                                                _UpDownloadAuditTransactionStarted = false;
                                            }
                                        }
                                    }
                                }
                                catch (Exception exc)
                                {
                                    _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                                }
                            }
                        }
                        else
                        {
                            _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnUpDownloadCancelled called for invalid invokeId [InvokeId:" + EventJob.InvokeId + "]");
                        }
                    }
                    else
                    {
                        _DTMModule.Tracer.Error(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "OnUpDownloadCancelled called for invalid invokeId [InvokeId:" + EventJob.InvokeId + "]");
                    }
                }
                bRet = true;
            }
            else if (Job is clsFDTJobOnParameterChanged)
            {
                clsFDTJobOnParameterChanged EventJob = (Job as clsFDTJobOnParameterChanged);
                // The change notice is withheld from the host while the DTM holds the dataset
                // lock.
                if (_DtmEvents != null && !_DTMModule.HasDatasetLock)
                {
                    _DtmEvents.OnParameterChanged(_DTMModule.SystemTag, EventJob.Parameters);
                }
                // The container is asked to unlock only when the job requested it and
                // HasDatasetLock is false; a failed unlock goes through OnErrorMessage, which may
                // store the text on a running transfer's trigger instead of showing it.
                if (EventJob.TryUnlock && !_DTMModule.HasDatasetLock)
                {
                    if ( _FdtContainer.UnlockDataSet(_DTMModule.SystemTag ))
                    {
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Unlocking DataSet");
                        }
                    }
                    else
                    {
                        if (_DTMModule.Tracer.IsEnabled)
                        {
                            _DTMModule.Tracer.Trace(TRACE_MODULE.TR_MOD_PROT_DRV, TRACE_LEVEL.TR_LEVEL_MINIMAL, "Unlocking DataSet FAILED");
                        }
                        if ( _DtmEvents != null)
                        {
                            OnErrorMessage("ERROR! Cannot unlock database!");
                        }
                        
                    }
                }
                // When a release was requested, the prepare-to-release job is queued on the DTM's
                // own executer only after this parameter notice has been handled.
                if (_DTMModule.ReleaseCalled)
                {
                    _DTMModule.JobManager.QueueJob(new clsFDTJobPrepareToRelease(_DTMModule.FdtJobExecuter));
                }
                bRet = true;
            }
            else if (Job is clsFDTJobOnPreparedToReleaseCommunication )
            {
                // The state is checked again at run time; unlike the other branches, bRet stays
                // false when the state has changed or the send threw.
                if (_DTMModule.CurrentState == FDT_STATE.FDT_STATE_PREPARED_TO_RELEASE_COMM)
                {
                    try
                    {
                        _DtmEvents.OnPreparedToReleaseCommunication(_DTMModule.SystemTag);
                        bRet = true;
                    }
                    catch (Exception exc)
                    {
                        _DTMModule.Tracer.Exception(TRACE_MODULE.TR_MOD_PROT_DRV, exc);
                    }
                }
            }

            return bRet;
        }
        #endregion
    }
}

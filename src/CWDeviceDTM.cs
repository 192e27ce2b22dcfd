using System;
using System.Resources;
using Jigfdt.Fdt100;
#if FDTVersion_12x
using Jigfdt.Fdt12x;
#endif
using ZenbeFen.Tracer;
using ZenbeFen.BaseDefinitions;
#if FDTVersion_12x
using CWCommunicationPI;
#endif

namespace CyleNor
{
    /// <summary>
    /// CWDeviceDTM is the Device DTM base class
    /// </summary>
    public abstract class CWDeviceDTM : CWBaseDTM, IFdtCommunicationEvents, IDtmOnlineParameter
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CWDeviceDTM()
        {
        }

        /// <summary>
        /// Sets the FDT Communication. This method is called by DTM host after initializing and setting up the DTM.
        /// </summary>
        /// <param name="communication">Communication implementation of the DTM host.</param>
        protected override bool HandleIDtm_SetCommunication(IFdtCommunication communication)
        {
            bool theResult = false;
            if (communication != null)
            {
                FdtCommunication = (IFdtCommunication)communication;
                theResult = true;
            }
            return theResult;
        }

        #region IDtmCoomunication_Related

        /// <summary>
        /// Checks whether the communication may be released.
        /// Release is refused while an upload or download is active and not cancelled.
        /// </summary>
        protected override bool HandleIDtm_PrepareToReleaseCommunication()
        {
            bool AbortIsAllowed=base.HandleIDtm_PrepareToReleaseCommunication();
            if(AbortIsAllowed)
                AbortIsAllowed=!this.Events.IsUpDownloadActiveAndNotCancelled();
            return AbortIsAllowed;
        }

        /// <summary>
        /// Notification function to be called when a connect operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnConnectResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnConnectResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a transaction operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnTransactionResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnTransactionResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a disconnect operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnDisconnectResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnDisconnectResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a communication asynchronous operation is aborted.
        /// </summary>
        /// <param name="communicationReference">The reference of the aborted communication.</param>
        public void OnAbort(string communicationReference)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnAbort(communicationReference);
        }
        #endregion //IDtmCoomunication_Related

        #region IDtmOnlineParameter_Related

        /// <summary>
        /// Requests a upload transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of that upload action.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <returns>True indicates that the upload was initiated and that no further action is required 
        /// (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool UploadRequest(string invokeId, string parameterPath)
        {
            Tracer.TraceIn();
            bool result = false;
            result = UploadRequestInternal(invokeId, parameterPath, null);
 
            Tracer.TraceOut();

            if(!result)
            {
               Events.OnErrorMessage(Dict("[UploadCouldNotPerformErrorMessage]"));
            }
            return result;

        }

        /// <summary>
        /// Requests a upload transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of that upload action.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <param name="trigger">Handler that triggered the upload, or null.</param>
        /// <returns>True indicates that the upload was initiated and that no further action is required 
        /// (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool UploadRequestInternal(string invokeId, string parameterPath,ITriggerUpDownloadHandler trigger)
        {
            bool result = false;
            try
            {
                if (!this.BOModule.IsLockedByMethod)
                {
                    FDT_STATE StateNow = this.CurrentState;
                    if ((FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                        (FDT_STATE.IdtmPLockPending == StateNow) ||
                        (FDT_STATE.IdtmPIdle == StateNow) ||
                        (FDT_STATE.IdtmPStandardEdit == StateNow))
                    {
                        bool bLocked = LockDataset();
                        if (bLocked && !Events.OnUploadStarted(invokeId, trigger))
                        {
                            UnlockDataset();
                        }
                        else if (bLocked)
                        {
                            // A request that throws counts as refused, so its lock is released.
                            try { result = CommModule.UploadRequest(invokeId, parameterPath); }
                            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
                            if (!result)
                            {
                                Events.OnUploadCancelled(invokeId);
                                UnlockDataset();
                            }
                            else
                                ProgressManager.AddTask();

                        }
                    }
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            return result;
        }

        /// <summary>
        /// Requests a download transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <returns>True indicates that the download was initiated and that no further action is 
        /// required (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool DownloadRequest(string invokeId, string parameterPath)
        {
            Tracer.TraceIn();

            bool result = false;
            result = DownloadRequestInternal(invokeId, parameterPath, null);

            Tracer.TraceOut();

            if(!result)
            {
               Events.OnErrorMessage(Dict("[DownloadCouldNotPerformErrorMessage]"));
            }

            return result;

        }
        /// <summary>
        /// Requests a download transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <param name="trigger">Handler that triggered the download, or null.</param>
        /// <returns>True indicates that the download was initiated and that no further action is 
        /// required (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool DownloadRequestInternal(string invokeId, string parameterPath, ITriggerUpDownloadHandler trigger)
        {
            bool result = false;
            try
            {
                if (!this.BOModule.IsLockedByMethod)
                {
                    FDT_STATE StateNow = this.CurrentState;
                    if ((FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                        (FDT_STATE.IdtmPLockPending == StateNow) ||
                        (FDT_STATE.IdtmPIdle == StateNow) ||
                        (FDT_STATE.IdtmPStandardEdit == StateNow))
                    {
                        bool bLocked = LockDataset();
                        if (bLocked && !Events.OnDownloadStarted(invokeId, trigger))
                        {
                            UnlockDataset();
                        }
                        else if (bLocked)
                        {
                            // A request that throws counts as refused, so its lock is released.
                            try { result = CommModule.DownloadRequest(invokeId, parameterPath); }
                            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
                            if (!result)
                            {
                                Events.OnDownloadCancelled(invokeId);
                                UnlockDataset();
                            }
                            else
                                ProgressManager.AddTask();
                        }
                    }
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            return result;
        }

        /// <summary>
        /// Indicates a cancel of a active upload/download.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <returns>True indicates that the cancelation method was initiated 
        /// and that no further action is required (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool CancelAction(string invokeId)
        {
            Tracer.TraceIn();

            bool result = false;
            result=CancelActionInternal(invokeId,null);
            Tracer.TraceOut();
            return result;
        }

        /// <summary>
        /// Indicates a cancel of a active upload/download.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <param name="trigger">Handler that triggered the cancel, or null.</param>
        /// <returns>True indicates that the cancelation method was initiated 
        /// and that no further action is required (e.g. DataSet locking is controlled by CWDeviceDTM internally).</returns>
        public bool CancelActionInternal(string invokeId, ITriggerUpDownloadHandler trigger)
        {
            bool result = false;
            try
            {
                FDT_STATE StateNow = this.CurrentState;
                if ((FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                    (FDT_STATE.IdtmPLockPending == StateNow) ||
                    (FDT_STATE.IdtmPIdle == StateNow) ||
                    (FDT_STATE.IdtmPStandardEdit == StateNow))
                {
                    result = this.CommModule.CancelAction(invokeId);
                }
                if (result)
                {
                    if (Events.IsDownloadInvokeId(invokeId))
                        Events.CancelDownload(invokeId);
                    if (Events.IsUploadInvokeId(invokeId))
                        Events.CancelUpload(invokeId);
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            return result;
        }

        #endregion

    }

    /// <summary>
    /// CWDeviceDTMWithoutOnlineDataDTM is the Device DTM base class
    /// for devices without online parameter access
    /// </summary>
    public abstract class CWDeviceDTMWithoutOnlineDataDTM : CWBaseDTM, IFdtCommunicationEvents
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CWDeviceDTMWithoutOnlineDataDTM()
        {
        }

        /// <summary>
        /// Sets the FDT Communication. This method is called by DTM host after initializing and setting up the DTM.
        /// </summary>
        /// <param name="communication">Communication implementation of the DTM host.</param>
        protected override bool HandleIDtm_SetCommunication(IFdtCommunication communication)
        {
            bool theResult = false;
            if (communication != null)
            {
                FdtCommunication = (IFdtCommunication)communication;
                theResult = true;
            }
            return theResult;
        }

        #region IDtmCoomunication_Related

        /// <summary>
        /// Notification function to be called when a connect operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnConnectResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnConnectResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a transaction operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnTransactionResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnTransactionResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a disconnect operation has terminated.
        /// </summary>
        /// <param name="invokeId">The InvokeId refers to the original request that has been provided by a DTM.</param>
        /// <param name="response">A XMLResponse embedded in the return parameter which contains the result.</param>
        public void OnDisconnectResponse(string invokeId, string response)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnDisconnectResponse(invokeId, response);
        }

        /// <summary>
        /// Notification function to be called when a communication asynchronous operation is aborted.
        /// </summary>
        /// <param name="communicationReference">The reference of the aborted communication.</param>
        public void OnAbort(string communicationReference)
        {
            ((CWBaseCommFDTCommEvents)this.CommModule).OnAbort(communicationReference);
        }
        #endregion //IDtmCoomunication_Related
    }
}

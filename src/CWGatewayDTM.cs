using System;
using Jigfdt.Fdt100;
#if FDTVersion_12x
using Jigfdt.Fdt12x;
#endif
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;
#if FDTVersion_12x
using CWCommunicationPI;
#endif

namespace CyleNor
{
    /// <summary>
    /// Gateway DTM base class
    /// </summary>
    public abstract class CWGatewayDTM :  CWCommDTM, IFdtCommunicationEvents, IDtmOnlineParameter
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CWGatewayDTM()
            : base()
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


        #region IDtmOnlineParameter_Related

        /// <summary>
        /// Requests a upload transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of that upload action.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <returns>True indicates that the upload was initiated and that no further action is required 
        /// (e.g. DataSet locking is controlled by CWGatewayDTM internally).</returns>
        public bool UploadRequest(string invokeId, string parameterPath)
        {
            Tracer.TraceIn();
            
            bool result = false;
            try
            {
                FDT_STATE StateNow = this.CurrentState;
                if ((FDT_STATE.IdtmPStandardEdit == StateNow) ||
                    (FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                    (FDT_STATE.IdtmPLockPending == StateNow) ||
                    (FDT_STATE.IdtmPIdle == StateNow))
                 {
                    bool bLocked = LockDataset();
                    if (bLocked && !Events.OnUploadStarted(invokeId, null))
                    {
                        UnlockDataset();
                    }
                    else if (bLocked)
                    {
                        // A request that throws counts as refused, so its lock is released.
                        try { result = this.CommModule.UploadRequest(invokeId, parameterPath); }
                        catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
                        if (!result)
                        {
                            Events.OnUploadCancelled(invokeId);
                            UnlockDataset();
                        }
                    }
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            Tracer.TraceOut();
            return result;
        }
        /// <summary>
        /// Requests a download transaction of the specified parameter.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <param name="parameterPath">Parameter XPath expression.</param>
        /// <returns>True indicates that the download was initiated and that no further action is 
        /// required (e.g. DataSet locking is controlled by CWGatewayDTM internally).</returns>
        public bool DownloadRequest(string invokeId, string parameterPath)
        {
            Tracer.TraceIn();

            bool result = false;
            try
            {
                FDT_STATE StateNow = this.CurrentState;
                if ((FDT_STATE.IdtmPStandardEdit == StateNow) ||
                    (FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                    (FDT_STATE.IdtmPLockPending == StateNow) ||
                    (FDT_STATE.IdtmPIdle == StateNow))
                {
                    bool bLocked = LockDataset();
                    if (bLocked && !Events.OnDownloadStarted(invokeId, null))
                    {
                        UnlockDataset();
                    }
                    else if (bLocked)
                    {
                        // A request that throws counts as refused, so its lock is released.
                        try { result = this.CommModule.DownloadRequest(invokeId, parameterPath); }
                        catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
                        if (!result)
                        {
                            Events.OnDownloadCancelled(invokeId);
                            UnlockDataset();
                        }                
                    }
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            Tracer.TraceOut();
            return result;
        }

        /// <summary>
        /// Indicates a cancel of a active upload/download.
        /// </summary>
        /// <param name="invokeId">InvokeId of the requested download request.</param>
        /// <returns>True indicates that the cancelation method was initiated 
        /// and that no further action is required.</returns>
        public bool CancelAction(string invokeId)
        {
            Tracer.TraceIn();

            bool result = false;
            try
            {
                FDT_STATE StateNow = this.CurrentState;
                if ((FDT_STATE.IdtmPStandardEdit == StateNow) ||
                    (FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                    (FDT_STATE.IdtmPLockPending == StateNow) ||
                    (FDT_STATE.IdtmPIdle == StateNow))
                {
                    result = this.CommModule.CancelAction(invokeId);
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }

            Tracer.TraceOut();
            return result;
        }

        #endregion
    }

    /// <summary>
    /// CWGatewayWithoutOnlineDataDTM is the Gateway DTM base class
    /// for gateways without online parameter access
    /// </summary>
    public abstract class CWGatewayWithoutOnlineDataDTM : CWCommDTM, IFdtCommunicationEvents
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public CWGatewayWithoutOnlineDataDTM()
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

/*
 * Communication base with no FDT channel: it has no transaction manager, ignores any channel given
 * to SetCommunication and refuses connect and disconnect with transaction infos.
 * FDTStateChangeRequest changes state only along transitions listed for the current state, then
 * asks DTMModule to apply them.
 */
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Communication;
using ZenbeFen.JobManager;
using ZenbeFen.Tracer;

namespace CyleNor
{
    public abstract class CWBaseCommunicationComm : CWBaseComm
    {
        //_____________________________________________
        public override ZenbeFen.Communication.ITransactionManager TransactionManager
        {
            get { return null; }
        }
		
        /// <summary>
        /// The bAsyncMode argument is not used.
        /// </summary>
        public CWBaseCommunicationComm(bool bAsyncMode)
        {
        }

        internal sealed override void SetCommunication( Jigfdt.Fdt100.IFdtCommunication fdtCommunication)
        {
        }

        //_____________________________________________
        protected bool FDTStateChangeRequest( ZenbeFen.BaseDefinitions.FDT_STATE eNewRequestedState)
        {
            // Stays false for any pair not listed, including every request from a state outside
            // the five cases; when a pair is allowed, the result is whatever DTMModule.SetState
            // returns.
            bool bSet = false;

            //check is valid and all pre conditions are fullfilled

            switch (DTMModule.CurrentState)
            {
                case ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_SET:
                    if (eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAIT)
                        bSet = true;
                    break;
                case ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAIT:
                    // OnlineValidationState decides the way out of COMMUNICATION_WAIT: with it
                    // set, UP is allowed, and without it, WAITD; SET is allowed either way. For
                    // example, WAIT to UP with the flag false is refused.
                    if (DTMModule.Configuration.OnlineValidationState)
                    {
                        if( eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_UP || eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_SET)
                            bSet = true;
                    }
                    else
                    {
                        if( eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITD || eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_SET )
                            bSet = true;
                    }
                    break;
                case ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_UP:
                    if( eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITD || eNewRequestedState  == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITT)
                        bSet = true;
                    break;
                case ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITD:
                    if(eNewRequestedState  == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITT)
                        bSet = true;
                    break;
                case ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITT:
                    if( eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_SET || eNewRequestedState == ZenbeFen.BaseDefinitions.FDT_STATE.COMMUNICATION_WAITD )
                        bSet = true;
                    break;
            }

            if (bSet)
            {
                bSet = DTMModule.SetState (eNewRequestedState);
            }
            return bSet; 
        }

        //_____________________________________________
        public sealed override bool ConnectRequest(BaseCommConnectInfo TransInfo )
        {
            // Sealed, so subclasses cannot override these overloads, and both always return false.
            return false;
        }

        public sealed override bool DisconnectRequest(BaseDisconnectInfo TransInfo)
        {
            
            return false;
        }

    }
}

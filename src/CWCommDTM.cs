using System;
using Jigfdt.Fdt100;
#if FDTVersion_12x
using Jigfdt.Fdt12x;
#endif
using System.Resources;
using System.Collections;
using ZenbeFen.Tracer;
using ZenbeFen.BaseDefinitions;
using System.Windows.Forms;
using System.Security.Cryptography;
#if FDTVersion_12x
using CWCommunicationPI;
#endif
namespace CyleNor
{
    /// <summary>
    /// CWCommDTM is Communication DTM base class
    /// All Communication DTMs derive from this class
    /// </summary>
    public abstract class CWCommDTM : CWBaseDTM, IDtmChannel, IFdtChannelCollection, System.Collections.IEnumerable
    {
        #region private members

        private System.Collections.ArrayList m_ChannelCollection;
        private System.Collections.ArrayList m_ChannelNameCollection;
        private System.Collections.Hashtable m_ChannelIndices;

        #endregion //private members

        #region public Properties

        public System.Collections.ArrayList ChannelCollection
        {
            get { return this.m_ChannelCollection; }
        }

        #endregion public Properties

        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        public CWCommDTM()
        {
            m_ChannelCollection = new ArrayList();
            m_ChannelNameCollection = new ArrayList();
            m_ChannelIndices = new Hashtable();
        }

        /// <summary>
        /// Sets the FDT Communication. This method is called by DTM host after initializing and setting up the DTM.
        /// </summary>
        /// <param name="communication">Communication implementation of the DTM host.</param>
        protected override bool HandleIDtm_SetCommunication(IFdtCommunication communication)
        {
            bool theResult = false;
            if (communication == null)
                theResult = true;
            return theResult;
        }

        #region IDtmChannel_Related

        /// <summary>
        /// Returns true when the DTM has channels.
        /// </summary>
        protected internal sealed override bool DTMHasChannels()
        {
            return (m_ChannelCollection != null && m_ChannelCollection.Count > 0);
        }

        /// <summary>
        /// Provides the channel collection for this DTM.
        /// </summary>
        /// <returns>Channel collection for this DTM.</returns>
        public IFdtChannelCollection GetChannels()
        {
            IFdtChannelCollection ChannelCollection = null;
            try
            {
                FDT_STATE StateNow = CurrentState;
                if ((FDT_STATE.IdtmStandardEdit == StateNow) ||
                    (FDT_STATE.IdtmAdvancedEdit == StateNow) ||
                    (FDT_STATE.IdtmBeingDownloadedOnline == StateNow) ||
                    (FDT_STATE.IdtmPGeneralEdit == StateNow) ||
                    (FDT_STATE.IdtmPLockPending == StateNow) ||
                    (FDT_STATE.IdtmPIdle == StateNow) ||
                    (FDT_STATE.IdtmPStandardEdit == StateNow))
                {
                    if (HandleIDtmChannel_GetChannels(ref ChannelCollection) == false)
                    {
                        ChannelCollection = this; // Channel Collection is the DTM itself
                    }
                }
            }
            catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
            return ChannelCollection;
        }

        /// <summary>
        /// Returns Enumerator of the channel collection to iterate through the channels.
        /// </summary>
        /// <returns>IEnumerator interface of the channel collection.</returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            return m_ChannelCollection.GetEnumerator();
        }

        /// <summary>
        /// Number of channels or devices contained in this collection.
        /// </summary>
        public int Count
        {
            get { return m_ChannelCollection.Count; }
        }

        /// <summary>
        /// Provides the channel object or sub DTM for a given index.
        /// </summary>
        /// <param name="pvarIndex">The index value or channel name.</param>
        /// <returns>IDtmChannel interface representing the channel.</returns>
        public IFdtChannel get_Item(ref object pvarIndex)
        {
            IFdtChannel Channel = null;
            if(pvarIndex.GetType() == Type.GetType("System.String"))
            {
                if (m_ChannelIndices.Contains(pvarIndex) == true)
                {
                    try
                    {
                        Channel = (IFdtChannel)m_ChannelCollection[(int)m_ChannelIndices[pvarIndex]];
                    }
                    catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CYLENOR, ex); }
                }
            }
            else
            {
                int iIndex = Convert.ToInt16(pvarIndex.ToString());
                Channel = (IFdtChannel)m_ChannelCollection[iIndex-1];
            }

            return Channel;
        }

        #endregion

        /// <summary>
        /// Overridable function to return the channel collection
        /// </summary>
        /// <param name="ChannelCollection">The implementation returns a channel Collection.</param>
        /// <returns></returns>
        protected virtual bool HandleIDtmChannel_GetChannels(ref IFdtChannelCollection ChannelCollection)
        {
            return false;
        }

        /// <summary>
        /// Overridable function to create the channels of this DTM.
        /// </summary>
        /// <param name="deviceName">The device name of the DTM.</param>
        protected virtual bool InitializeChannels(string deviceName)
        {
            return true;
        }

        /// <summary>
        /// Creates a new DTM and prepares it for storage of device specific information
        /// </summary>
        /// <param name="deviceType">The platform type to create a DTM for.</param>
        protected override bool HandleIDtm_InitNew(string deviceType)
        {
            bool theResult = base.HandleIDtm_InitNew(deviceType);
            InitializeChannels(this.DtmDeviceName);
            return theResult;
        }

        /// <summary>
        /// Called by the FDT frame application during the shutdown process.
        /// Releases the channels.
        /// </summary>
        protected override void HandleIDtm_PrepareToRelease()
        {
            foreach (CWChannel Channel in m_ChannelCollection)
            {
                Channel.Release();
            }
            m_ChannelCollection = null;
            m_ChannelIndices = null;
            m_ChannelNameCollection = null;
            base.HandleIDtm_PrepareToRelease();
        }

        /// <summary>
        /// Add a new Channel to the dtm list
        /// </summary>
        /// <param name="Channel">The channel to add</param>
        /// <returns>true if adding the channel worked out</returns>
        public virtual bool AddChannel(CWChannel Channel)
        {
            bool result = false;
            if (!m_ChannelIndices.Contains(Channel.ChannelName))
            {
                try
                {
                    m_ChannelIndices.Add(Channel.ChannelName, m_ChannelCollection.Add(Channel));
                    m_ChannelNameCollection.Add(Channel.ChannelName);
                    result = true;
                }
                catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CWCDTM, ex); }
            }
            return result;
        }

        /// <summary>
        /// returns all available Channelnames
        /// </summary>
        /// <param name="strChannelNames">a string array to be filled with the channelnames of this DTM</param>
        internal override void GetChannelNames(ref string[] strChannelNames)
        {
            strChannelNames = new String[m_ChannelNameCollection.Count];

            int i = 0;
            foreach (String pChannelName in m_ChannelNameCollection)
            {
                strChannelNames[i++] = pChannelName;
            }
        }

        /// <summary>
        /// Get channel by name
        /// </summary>
        /// <param name="strChannelName">Channelname to be searched</param>
        /// <returns>desired Channel or null if the channelame doesn't exist</returns>
        public override CWChannel Channel(string strChannelName)
        {
            CWChannel channel = null;
            if (m_ChannelIndices.Contains(strChannelName))
            {
                try
                {
                    channel = (CWChannel)m_ChannelCollection[(int)m_ChannelIndices[strChannelName]];
                }
                catch (System.Exception ex) { Tracer.Exception(TRACE_MODULE.TRC_CWCDTM, ex); }
            }
            return channel;
        }

        #region data_Persistency_Related

        /// <summary>
        /// Overridable function called upon parameter set loading.
        /// </summary>
        /// <param name="dict">The hash table represents the parameter set.</param>
        protected internal override void Handle_LoadPersistentData(Hashtable dict)
        {
            base.Handle_LoadPersistentData(dict);
            InitializeChannels(this.DtmDeviceName);
            foreach (CWChannel Channel in m_ChannelCollection)
            {
                Channel.Load(dict);
            }
        }

        /// <summary>
        /// Overridable function called upon parameter set saving.
        /// The opened ResXResourceWriter provides the ability to write 
        /// the parameter set of the channels.
        /// </summary>
        /// <param name="xmlres">The ResXResourceWriter through which the parameter set can be written.</param>
        protected internal override void Handle_SavePersistentData(ResXResourceWriter xmlres)
        {
            foreach (CWChannel Channel in m_ChannelCollection)
            {
                Channel.Save(xmlres);
            }
        }
        #endregion //data_Persistency_Related


    }
}

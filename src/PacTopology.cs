using System;
using System.Xml;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;
using Jigfdt.Fdt100;
using SDKTYPELIBLib.Extension;

namespace CyleNor
{
	/// <summary>
	/// Container for general topology services.
	/// </summary>
	public class PacTopology
	{
		///////////////////////////////////////////////////////////////////////
		#region LinkedDTM
		/// <summary>
		/// Helper object to hold the referenced DTM and number of references.
		/// </summary>
		private class LinkedDTM
		{
			/// <summary>
			/// Starts at 1 for the caller that first fetched the DTM; each further fetch of the
			/// same tag adds one.
			/// </summary>
			private int _iReferenceCount;
			private IDtm _pDTM;
            
			public int ReferenceCount
			{
				get
				{
					return this._iReferenceCount;
				}
				set
				{
					this._iReferenceCount = value;
				}
			}
			public IDtm DTM
			{
				get
				{
					return this._pDTM;
				}
				set
				{
					this._pDTM = value;
				}
			}

			public LinkedDTM (IDtm pDTM)
			{
				this._iReferenceCount = 1;
				this._pDTM = pDTM;
			}
            
		}		
		#endregion

		private IFdtTopology                _FdtTopology   = null;    //local reference
        private CWBaseDTM                   _DTMModule     = null;    //foreign
		/// <summary>
		/// Maps system tag to LinkedDTM so each DTM is fetched from the container once and shared
		/// by count; guarded by its SyncRoot.
		/// </summary>
		private System.Collections.Hashtable _LinkedDTMs    = null;

		#region Constructors
		/// <summary>
		/// Constructor for creating primary topology access.
		/// </summary>
		/// <param name="DTMModule">The master DTM</param>
		/// <param name="pContainer">Local reference of this object, although no reference count is incremented.</param>
		internal PacTopology(CWBaseDTM DTMModule, IFdtContainer pContainer)
		{
			// A container that is not a topology leaves _FdtTopology null, and then every topology
			// call here returns its empty default.
			if(pContainer is IFdtTopology)
			{
				this._FdtTopology = (IFdtTopology)pContainer;
			}

			this._DTMModule = DTMModule;

			this._LinkedDTMs = new System.Collections.Hashtable();
		}
		#endregion

		/// <summary>
		/// Called by PacDTM object to release all owned resources.
		/// </summary>
		internal void Release()
		{
            // HINT: temporary copy because you can't delete anything
            //       within foreach enumeration -> exception
            System.Collections.Hashtable _copy = null;
			lock(this._LinkedDTMs.SyncRoot)
			{
				// The clone is walked because the loop body releases entries and the table is
				// cleared afterwards.
				_copy = (System.Collections.Hashtable)this._LinkedDTMs.Clone();
				foreach(System.Collections.DictionaryEntry entry in _copy)
				{
					PacTopology.LinkedDTM mydtm = (PacTopology.LinkedDTM)entry.Value;

					try
					{
						// Release the DTM references
						this._DTMModule.Topology.ReleaseDtmForSystemTag((string)entry.Key);
					}
					catch (Exception exc)
					{
						this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
					}

					// Destroy this mydtm object...
					mydtm.DTM = null;
				}
                _copy.Clear();
                _copy = null;
				// ...and the IFdtDTMs...
				this._LinkedDTMs.Clear();
				// Nulled after release, so no lookup or release may run on this object after
				// Release.
				this._LinkedDTMs = null;
			}

			// Release pointers
			this._FdtTopology = null;
			this._DTMModule = null;
		}
		#region Implementation of IFdtTopology

		//
		// Implementation of IFdtTopology
		//

		/// <summary>
		/// Create a child DTM of this DTM, all calls from now on will go to the created child DTM.
		/// The Child of a primary Topology container is usually the gateway (= primary device).
        /// This means, the primary topology this.CreateChild() can only be called once.
		/// </summary>
		/// <param name="devInfo">DeviceType information.</param>
		/// <param name="ChannelPath">Zero based path full from root node to the last child that should be created. <see cref="ZenbeFen.Base.DeviceAccess.PacDTM.ChannelPath"/></param>
		/// <returns>System tag of the child DTM.</returns>
		public string CreateChild (DeviceTypeInfo devInfo, string ChannelPath)
		{
			// Builds an FDT init document with the three schema namespaces, lets devInfo fill in
			// the device element, then hands the text to the container.
			XmlDocument doc = new XmlDocument();
			XmlDeclaration declare;
			XmlElement fdtElement, devElement;
			string systemTag = "";

			if(this._FdtTopology != null)
			{
				try
				{
					declare = doc.CreateXmlDeclaration("1.0","","");
					doc.AppendChild(declare);
                    
					fdtElement = doc.CreateElement("FDT");
					fdtElement.SetAttribute("xmlns","x-schema:DTMInitSchema.xml");
					fdtElement.SetAttribute("xmlns:fdt","x-schema:FDTDataTypesSchema.xml");
					fdtElement.SetAttribute("xmlns:dtminfo","x-schema:DTMInformationSchema.xml");
            
					devElement = (XmlElement)doc.AppendChild(fdtElement);
            
					devInfo.GetDeviceTypeInfo(doc, devElement);
            
					// Any failure is traced and an empty system tag is returned, so callers must
					// test for "".
					systemTag = this._FdtTopology.CreateChild (doc.InnerXml, ChannelPath);
				}
				catch(Exception exc)
				{
					this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_INIT, exc );
				}
			}
			return systemTag;
		}
        /// <summary>
        /// Create a child DTM of this DTM, all calls from now on will go to the created child DTM.
        /// </summary>
        /// <param name="devInfo"> s.o.</param>
        /// <param name="ChannelPath">s.o.</param>
        /// <returns>System tag of the child DTM</returns>
        /// FullFdtXMLDeviceTypeInfo
		public string CreateChild (string devInfo, string ChannelPath)
		{
			
			string systemTag = "";

			if(this._FdtTopology != null)
			{
				try
				{
					systemTag = this._FdtTopology.CreateChild(devInfo, ChannelPath);
				}
				catch(Exception exc)
				{
					this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_INIT, exc );
				}
			}
			return systemTag;
		}

		/// <summary>
		/// Deletes the specified child DTM of this DTM. All calls from now on will go to the parent DTM. This means, the primary topology this.DeleteChild() can only be called after primary topology this.CreateChild() call.
		/// </summary>
		/// <param name="DTMSystemTag">The system tag of the referenced (parent) DTM.</param>
		/// <param name="ChannelPath">Zero based path full from root node to the child which should be deleted. <see cref="ZenbeFen.Base.DeviceAccess.PacDTM.ChannelPath"/></param>
		/// <returns>True if successful; otherwise false.</returns>
		public bool DeleteChild (string DTMSystemTag, string ChannelPath)
		{
			bool boRet = false;
			if(this._FdtTopology != null)
			{
				try
				{
					// Exceptions here are swallowed without tracing and the call reports false.
					boRet = this._FdtTopology.DeleteChild (DTMSystemTag, ChannelPath);
				}
				catch(Exception exc)
				{
					string me = exc.Message;
				}
			}
			return boRet;
		}


		/// <summary>
		/// Moves the specified DTM to a new position, described by the destination path. Both (source and destination) channel paths refer to the same parent DTM.
		/// </summary>
		/// <param name="SystemTag">The system tag of DTM being moved.</param>
		/// <param name="DestinationPath">Zero based channel path full from root node to the destination parent node. <see cref="ZenbeFen.Base.DeviceAccess.PacDTM.ChannelPath"/></param>
		/// <returns>True if successful; otherwise false.</returns>
		public bool MoveChild (string SystemTag, string DestinationPath)
		{
			bool boRet = false;
			if(this._FdtTopology != null)
			{
				try
				{
					boRet = this._FdtTopology.MoveChild (SystemTag, DestinationPath);
				}
				catch(Exception exc)
				{
					string me = exc.Message;
				}
			}
			return boRet;
		}

		/// <summary>
		/// Get the DTM system tags of the primary parent and all parents this DTM can connect to.
		/// The file FDTIdentParentList.xml gives detailed information about its format.
		/// </summary>
		/// <param name="SystemTag">The system tag of this DTM.</param>
		/// <param name="PrimaryParent">The system tag of the primary parent. The primary parent is the one DTM, where this DTM was created as child. All parents in the SystemTagList are in the ‘parent list’. Valid parents in SystemTagList are the main parents the user can use for connecting the device, to achieve full online functionality. Primary parent must not be included in the list.</param>
		/// <param name="SystemTagList">List of parents in format defined by FdtParentListType (acc. FDT schema). Primary parent must not be included in the list.</param>
		/// <returns>True if successful; otherwise false.</returns>
		public bool GetParentNodes (string SystemTag, ref string PrimaryParent, ref string[] SystemTagList)
		{
			bool boRet = false;
			
			string parentList = null;

            if (this._FdtTopology != null)
            {
                try
                {
                    // A failure leaves parentList null, so the method returns false and leaves the
                    // ref arguments untouched.
                    parentList = this._FdtTopology.GetParentNodes(SystemTag);
                }
                catch (Exception exc)
                {
                    this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
                }
                if (parentList != null)
				{
					boRet = true;

					ZenbeFen.BaseDefinitions.XmlSeeker sc = new ZenbeFen.BaseDefinitions.XmlSeeker(parentList);
					System.Xml.XmlNode pp = sc.SelectSingleNode("//x:FDT/x:DtmParentList/x:DtmPrimaryParentSystemTag/@systemTag");

					// With no primary parent in the list, the first entry of the system tag list
					// is used instead; if neither exists PrimaryParent keeps its incoming value
					// while the method still returns true.
					if(pp != null)
					{
						PrimaryParent = pp.Value;
					}
					else
					{
						pp = sc.SelectSingleNode("//x:FDT/x:DtmParentList/x:DtmSystemTagList/x:DtmSystemTag[1]/@systemTag");
						if(pp != null)
						{
							PrimaryParent = pp.Value;
						}
					}

					System.Xml.XmlNodeList parents = sc.SelectNodes("//x:FDT/x:DtmParentList/x:DtmSystemTagList/x:DtmSystemTag/@systemTag");
					SystemTagList = new string[parents.Count];
					for (int i = 0; i < parents.Count; i++)
					{
						SystemTagList[i] = parents[i].Value;
					}
				}
			}

			return boRet;
		}

		/// <summary>
		/// Get the DTM system tags all child DTMs of this DTM. A DTM without children returns an empty list.
		/// </summary>
		/// <param name="SystemTag">The system tag of a parent DTM.</param>
		/// <param name="ChannelPath">Zero based path/index from root node to a child node (parent). <see cref="ZenbeFen.Base.DeviceAccess.PacDTM.ChannelPath"/></param>
		/// <param name="SystemTagList">List of direct child DTM system tags (elements) for specific parent DTM.</param>
		/// <returns>True if successful; otherwise false.</returns>
		public bool GetChildNodes (string SystemTag, string ChannelPath, ref string[] SystemTagList)
		{
			bool boRet = false;
			string childList = null;
        
			if(this._FdtTopology != null)
			{
                try
                {
                    childList = this._FdtTopology.GetChildNodes(SystemTag, ChannelPath);
                }
                catch (Exception exc)
                {
                    this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
                }
				if(childList != null)
				{
					boRet = true;
					
					XmlDocument doc = new XmlDocument();
					// A malformed list throws here, outside the try, and reaches the caller.
					doc.LoadXml(childList);

					XmlNodeList childNodes;
					XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
					BaseFunctions.InitializeXMLNSManager(ref ns, doc.DocumentElement);

					childNodes = doc.SelectNodes("//x:FDT/x:DtmChildList/x:DtmSystemTagList/x:DtmSystemTag", ns);
					// An empty child list yields an array of length zero and a true result.
					SystemTagList = new string[childNodes.Count];

					int i = 0;
					foreach(XmlElement systemTag in childNodes)
					{
						SystemTagList[i] = systemTag.GetAttribute("systemTag");
						i++;
					}
				}
			}
			return boRet;
		}

		/// <summary>
		/// Return reference to requested DTM in this container.
		/// </summary>
		/// <param name="systemTag">The system tag of the requested DTM. </param>
		/// <returns>Pointer to the requested DTM. Empty pointer if the requested DTM does not exist.</returns>
		public IDtm GetDtmForSystemTag (string systemTag)
		{
			IDtm pdtm = null;
			PacTopology.LinkedDTM mydtm;
            
			if(this._FdtTopology != null)
			{
				// A cached DTM is handed out with its count raised, without asking the container
				// again.
				lock(this._LinkedDTMs.SyncRoot)
				{
					if(this._LinkedDTMs.Contains(systemTag))
					{
						mydtm = (PacTopology.LinkedDTM)this._LinkedDTMs[systemTag];
						mydtm.ReferenceCount++;
						pdtm = mydtm.DTM;
					}
				}
                
				if(pdtm==null)
				{
					//avoid Deadlocks! delegate call outside lock region!
					try
					{
						// Called outside the lock so a container that calls back into this object
						// cannot deadlock against it.
						pdtm = this._FdtTopology.GetDtmForSystemTag (systemTag);
					}
					catch(Exception exc)
					{
						this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
					}

					if(pdtm != null)
					{
						lock(this._LinkedDTMs.SyncRoot)
						{
							//Check again, if in the meantime another thread requested the same DTM O_o -> results in 2 LinkedDtms instead of 1
							if(this._LinkedDTMs.Contains(systemTag))
							{
                                // Release requested DTM since we need only one.
                                try
                                {
                                    this._FdtTopology.ReleaseDtmForSystemTag(systemTag);
                                }
                                catch (Exception exc)
                                {
                                    this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
                                }

								mydtm = (PacTopology.LinkedDTM)this._LinkedDTMs[systemTag];
								mydtm.ReferenceCount++;
							}
							else
							{
								this._LinkedDTMs.Add (systemTag, new PacTopology.LinkedDTM(pdtm));
							}
						}
					}
				}
			}

			return pdtm;

		}

		/// <summary>
		/// Free the child DTM reference.
		/// </summary>
		/// <param name="systemTag">DTM system tag referenced for a DTM object.</param>
		/// <returns>True if successful; otherwise false.</returns>
		public bool ReleaseDtmForSystemTag (string systemTag)
		{
			bool boRet = false;
			PacTopology.LinkedDTM mydtm;

			if(this._FdtTopology != null)
			{
				lock(this._LinkedDTMs.SyncRoot)
				{
					// An unknown tag, or a container that is not a topology, gives false without
					// any call.
					if(this._LinkedDTMs.Contains(systemTag))
					{
						mydtm = (PacTopology.LinkedDTM)this._LinkedDTMs[systemTag];
						// Only the last holder releases the container reference and drops the
						// entry; earlier callers just lower the count.
						if(mydtm.ReferenceCount == 1)
						{
							// Release DTM
							try
							{
								boRet = this._FdtTopology.ReleaseDtmForSystemTag (systemTag);
							}
							catch(Exception exc)
							{
								this._DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER,exc);
							}
							
							// Destroy DTM
							mydtm.DTM = null;
							this._LinkedDTMs.Remove(systemTag);
						}
						else
						{
							mydtm.ReferenceCount--;
							boRet = true;
						}
					}
				}
			}
			return boRet;
		}
        /// <summary>
        /// Allows to find out if this parent supports a protocol to a child.
        /// 
        /// The bAsSupported parameter determines if this is basically an intersection of the two busCategory lists (supported or required) which is typically done by a device driver.
        /// 
        /// E.g. if a network is capable of hosting HART but none of the devices supports HART (hence contains required busCategory HART), then the parameters would be:
        /// -        strProtocolId=”HART” (proprietary DTM cast of Profibus PA)
        /// -        bAsSupported = true
        /// 
        /// Another example where a Magnetic-inductive Flow Meter DTM does not really want to know of what parent it is used, it only wants to check on the PROFIBUS PA network only
        /// -        strProtocolId=”PROFIBUS”
        /// -        bAsSupported = false
        /// 
        /// before deciding to change its behavior
        /// </summary>
        /// <param name="strProtocolId"></param>
        /// <param name="bAsSupported"></param>
        /// <returns></returns>
        public bool DTMParentSupportsProtocol( string strProtocolId, bool bAsSupported)
        {
            bool retVal = false;
            string primParent = "";
            string[] childList = null;
            // Asks about this module's own system tag; with no primary parent found the answer is
            // false.
            GetParentNodes( _DTMModule.SystemTag, ref primParent,ref childList);
            if (primParent != "")
            {
                retVal = DTMSupportsProtocol(primParent, strProtocolId, bAsSupported);
            }
            return retVal;
        }

        /// <summary>
        /// Allows to find out if this DTM supports a protocol at channel.
        /// 
        /// The bAsSupported parameter determines if this is basically a query for the bus category supported or required.
        /// 
        /// E.g. if a communication DTM wants to find out whether a certain device DTM is able to transport FOUNDATION fieldbus or is FOUNDATION fieldbus capable, then the parameters would be:
        /// -        strProtocolId=”FF”
        /// -        bAsSupported = (next oxymoron) false
        /// </summary>
        /// <param name="strDtmSystemTag"></param>
        /// <param name="strProtocolId"></param>
        /// <param name="bAsSupported"></param>
        /// <returns></returns>
        public bool DTMSupportsProtocol( string strDtmSystemTag, string strProtocolId, bool bAsSupported)
        {
            bool retVal = false;
            IDtmParameter dtmParameter = null;
            IDtm dtm = null;
            if (_FdtTopology != null)
            {
                try
                {
                    // Fetched straight from the container, bypassing the shared cache, and
                    // released again below whatever the outcome.
                    dtm = _FdtTopology.GetDtmForSystemTag(strDtmSystemTag);
                    if (dtm is IDtmParameter)
                        dtmParameter = (IDtmParameter) dtm;
                }
                catch (Exception e)
                {
                    _DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER, e);
                }
                if (dtmParameter != null)
                {
                    try
                    {
                        XmlSeeker seeker = new XmlSeeker(dtmParameter.GetParameters("FDT"));
                        XmlNodeList busCategories = seeker.SelectNodes("//x:FDT/fdt:DtmDeviceType/fdt:BusCategories/fdt:BusCategory");
                        // Protocol ids are compared case-insensitively, e.g. "hart" matches
                        // busCategory "HART".
                        strProtocolId = strProtocolId.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                        foreach (XmlNode busCategory in busCategories)
                        {
                            XmlNode categoryNode = busCategory.Attributes.GetNamedItem("busCategory");
                            XmlNode typeNode = seeker.SelectSingleNode("//x:FDT/fdt:DtmDeviceType/fdt:BusCategories/fdt:BusCategory[@busCategory='" + categoryNode.InnerText + "']/fdt:CommunicationTypeEntry/@communicationType");
                            if (categoryNode.Value.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == strProtocolId)
                            {
                                // A matching category without a communication type counts as a
                                // match for both supported and required, but does not stop the
                                // loop.
                                if (typeNode != null)
                                {
                                    if ((bAsSupported && typeNode.Value == "supported") || (!bAsSupported && typeNode.Value == "required"))
                                    {
                                        retVal = true;
                                        break;
                                    }
                                }
                                else
                                    retVal = true;
                            }

                        }
                    }
                    catch (Exception e)
                    {
                        _DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER, e);
                    }
                }
                if (dtm != null)
                {
                    try
                    {
                        _FdtTopology.ReleaseDtmForSystemTag(strDtmSystemTag);
                    }
                    catch (Exception e1)
                    {
                        _DTMModule.Tracer.Exception(TRACE_MODULE.TM_USER, e1);
                    }

                }
            }
            return retVal;
        }

        public string GetDtmInfoList()
        {
            string retVal = "";
            try
            {
                retVal = _FdtTopology.GetDtmInfoList();
            }
            catch (Exception e)
            {
                _DTMModule.Tracer.Exception(TRACE_MODULE.TM_INIT, e);
            }
            return retVal;
        }
		#endregion
	}
}

/*
 * Collects identity data for a device module and serializes it as an FDT information XML string.
 * Initialize stores name, vendor, access mode, version and date, and it may run only once, because
 * a second call throws. AddDeviceType queues device-type objects. GetInformationInfo builds a
 * fresh XmlDocument on each call and writes the fixed FDT version, the version information element
 * with access flags, and a DtmDeviceTypes element. Each queued device-type object writes its own
 * children into that element.
 */
using System;
using System.Collections;
using System.Xml;

namespace CyleNor
{
	public class InformationInfo
	{
		/// <summary>
		/// Set by Initialize to the fixed values "1" and "2" and written as the major and minor
		/// attributes of FDTVersion.
		/// </summary>
		private string FdtMajorVersion;
		private string FdtMinorVersion;

        private string DtmName;
        private string DtmVendor;
        private ZenbeFen.BaseDefinitions.DTMACCESS Access;
        private string Version;
        private DateTime Date;
		private ArrayList DeviceTypes=new ArrayList();

		/// <summary>
		/// Makes Initialize a one-time step. The flag is never reset, so one instance describes one
		/// module for its whole life.
		/// </summary>
		private bool _bIsInitialized=false;
		internal bool IsInitialized{ get{return _bIsInitialized;}	}

		internal InformationInfo()
		{
		}

        public void Initialize( string name, string vendor, ZenbeFen.BaseDefinitions.DTMACCESS access, string version, DateTime date)
		{
			if (this._bIsInitialized == false)
			{
				this.FdtMajorVersion = "1";
				this.FdtMinorVersion = "2";
				this.DtmName = name;
				this.DtmVendor = vendor;
				this.Access = access;
				this.Version = version;
				this.Date = date;
				// Initialize replaces the list, so device types added before it are discarded.
				// Call AddDeviceType only after Initialize.
				this.DeviceTypes = new ArrayList();
				_bIsInitialized = true;

			}
			else
			{
				throw new Exception("Information object is already initialized");
			}	
		}

        public void AddDeviceType(ZenbeFen.BaseDefinitions.DeviceTypeInfo DevInfo )
		{
			this.DeviceTypes.Add(DevInfo);
		}

		public string GetInformationInfo()
		{
			string strResult;
			string strDate;

			XmlNode el;
			XmlElement tmpEl;

			XmlDeclaration xmldecl;

			XmlDocument doc= new XmlDocument();
			xmldecl=doc.CreateXmlDeclaration("1.0", "", "");
			doc.AppendChild(xmldecl);
			
			tmpEl=doc.CreateElement("FDT");
			tmpEl.SetAttribute("xmlns","x-schema:DTMInformationSchema.xml");
			tmpEl.SetAttribute("xmlns:fdt","x-schema:FDTDataTypesSchema.xml");
			tmpEl.SetAttribute("xmlns:fdtappid","x-schema:FDTApplicationIdSchema.xml");
			el=(XmlElement)doc.AppendChild(tmpEl);

			tmpEl=doc.CreateElement("DtmInfo");
			el=(XmlElement)el.AppendChild(tmpEl);

			tmpEl=doc.CreateElement("FDTVersion");
			tmpEl.SetAttribute("major",this.FdtMajorVersion);
			tmpEl.SetAttribute("minor",this.FdtMinorVersion);
			el.AppendChild(tmpEl);
			
			tmpEl=doc.CreateElement("fdt","VersionInformation","x-schema:FDTDataTypesSchema.xml");
			tmpEl.SetAttribute("name",this.DtmName);
			tmpEl.SetAttribute("vendor",this.DtmVendor);
			tmpEl.SetAttribute("version",this.Version);
			//convert DateTime to String

			strDate = this.Date.ToString("yyyy-MM-dd"); //ISO 8601 format, see also element definition in schema DTMInformationSchema.xml

			tmpEl.SetAttribute("date",strDate);
            // The access enum maps to two flags. DTMACC_READ_WRITE gives readAccess 1 and
            // writeAccess 1. DTMACC_READ gives 1 and 0, DTMACC_WRITE gives 0 and 1, and any other
            // value gives 0 and 0.
            if ((    this.Access == ZenbeFen.BaseDefinitions.DTMACCESS.DTMACC_READ) ||
                    (this.Access == ZenbeFen.BaseDefinitions.DTMACCESS.DTMACC_READ_WRITE))
			{
				tmpEl.SetAttribute("readAccess","1");
			}
			else
			{
				tmpEl.SetAttribute("readAccess","0");
			}

            if ( (this.Access == ZenbeFen.BaseDefinitions.DTMACCESS.DTMACC_WRITE) ||
                    (this.Access == ZenbeFen.BaseDefinitions.DTMACCESS.DTMACC_READ_WRITE))
			{
				tmpEl.SetAttribute("writeAccess","1");
			}
			else
			{
				tmpEl.SetAttribute("writeAccess","0");
			}
			el.AppendChild(tmpEl);


			tmpEl=doc.CreateElement("DtmDeviceTypes");
			el=(XmlElement)el.AppendChild(tmpEl);

            // tmpEl still refers to the DtmDeviceTypes element here, so each device type appends
            // itself there, in the order AddDeviceType received them.
            foreach ( ZenbeFen.BaseDefinitions.DeviceTypeInfo Info in DeviceTypes )
			{
				Info.GetDeviceTypeInfo(doc , tmpEl);
			}

			// InnerXml includes the declaration and the whole tree on one line, without
			// indentation.
			strResult =doc.InnerXml;
			
			return strResult;
		}
	}

	
}

using System.Collections;
using System.Xml;
using ZenbeFen.BaseDefinitions;
using ZenbeFen.Tracer;

namespace ZenbeFen.Communication
{
	/// <summary>
	/// Writes and reads the generic communication documents of a protocol:
	/// &lt;ConnectRequest busAddress="..."/&gt;, &lt;ConnectResponse communicationReference="..."/&gt;,
	/// &lt;DisconnectRequest communicationReference="..."/&gt; and &lt;DisconnectResponse .../&gt;.
	/// </summary>
	public class BaseCommXMLConverter
	{
		private string _ProtocolId;
		private BaseCommXmlProvider _CommXmlProvider = new BaseCommXmlProvider();
		private ArrayList _ConnectedReferences = new ArrayList();

		public BaseCommXMLConverter(string protocolId)
		{
			_ProtocolId = protocolId;
		}

		public string ProtocolId
		{
			get { return _ProtocolId; }
		}

		public BaseCommXmlProvider CommXmlProvider
		{
			get { return _CommXmlProvider; }
		}

		public string ConvertConnectRequest(string busAddress)
		{
			return "<?xml version=\"1.0\"?><FDT protocolId=\"" + BaseFunctions.EscapeForXMLAttributeValue(_ProtocolId) + "\"><ConnectRequest busAddress=\"" + BaseFunctions.EscapeForXMLAttributeValue(busAddress) + "\"/></FDT>";
		}

		/// <summary>True when the response names a communication reference; it is kept in connectInfo.</summary>
		public bool ConvertConnectResponse(string response, ref BaseCommConnectInfo connectInfo)
		{
			string reference = ReadReference(response, "ConnectResponse");
			if (reference == null || reference == "")
			{
				return false;
			}
			connectInfo.CommRef = reference;
			lock (_ConnectedReferences)
			{
				_ConnectedReferences.Add(reference);
			}
			return true;
		}

		public string ConvertDisconnectRequest(string communicationReference)
		{
			return "<?xml version=\"1.0\"?><FDT protocolId=\"" + BaseFunctions.EscapeForXMLAttributeValue(_ProtocolId) + "\"><DisconnectRequest communicationReference=\"" + BaseFunctions.EscapeForXMLAttributeValue(communicationReference) + "\"/></FDT>";
		}

		public bool ConvertDisconnectResponse(string response, ref BaseDisconnectInfo disconnectInfo)
		{
			return ReadReference(response, "DisconnectResponse") != null;
		}

		/// <summary>True for a reference this converter has seen connected and not yet disconnected.</summary>
		public bool IsKnownBusSpecificCommReference(string communicationReference)
		{
			lock (_ConnectedReferences)
			{
				return _ConnectedReferences.Contains(communicationReference);
			}
		}

		public void OnDisconnect()
		{
			lock (_ConnectedReferences)
			{
				_ConnectedReferences.Clear();
			}
		}

		/// <summary>The communicationReference of the named element, or null when there is none.</summary>
		private static string ReadReference(string response, string elementName)
		{
			try
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(response);
				XmlElement element = document.GetElementsByTagName(elementName)[0] as XmlElement;
				if (element != null && element.HasAttribute("communicationReference"))
				{
					return element.GetAttribute("communicationReference");
				}
			}
			catch (XmlException)
			{
			}
			return null;
		}
	}

	/// <summary>Makes the parameter documents of a protocol.</summary>
	public class BaseCommXmlProvider
	{
		public XmlParameters GetInstance4SetGetParameter(string xmlDocument, CWTracer tracer, string xmlSchemaPath, string dtmDataPath, string protocolId)
		{
			return new XmlParameters(xmlDocument, tracer, xmlSchemaPath, dtmDataPath, protocolId);
		}
	}
}

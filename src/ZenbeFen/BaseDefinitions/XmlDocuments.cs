using System.Collections.Specialized;
using System.Xml;
using ZenbeFen.Tracer;

namespace ZenbeFen.BaseDefinitions
{
	/// <summary>
	/// Base of the frame's documents: parses the text, and is valid when it parses and holds the
	/// element the document is about. The frame owns the FDT schemas, so no schema is checked.
	/// </summary>
	public abstract class XmlFdtDocument
	{
		protected XmlElement _Element;

		protected XmlFdtDocument(string xml, CWTracer tracer, string elementName)
		{
			try
			{
				XmlDocument document = new XmlDocument();
				document.LoadXml(xml);
				foreach (XmlNode node in document.GetElementsByTagName("*"))
				{
					if (node.LocalName == elementName)
					{
						_Element = (XmlElement)node;
						break;
					}
				}
			}
			catch (XmlException ex)
			{
				if (tracer != null)
				{
					tracer.Exception(TRACE_MODULE.CW_DTM, "Document is no XML", ex);
				}
			}
		}

		public virtual bool Validate()
		{
			return _Element != null;
		}
	}

	/// <summary>
	/// A parameter document: the tag of DtmDevice and the DtmVariable elements (name, value).
	/// </summary>
	public class XmlParameters : XmlFdtDocument
	{
		private NameValueCollection _Variables = new NameValueCollection();
		private string _Tag;

		public XmlParameters(string xml, CWTracer tracer, string xmlSchemaPath, string dtmDataPath, string protocolId)
			: base(xml, tracer, "FDT")
		{
			if (_Element != null)
			{
				foreach (XmlNode node in _Element.GetElementsByTagName("*"))
				{
					XmlElement element = (XmlElement)node;
					if (element.LocalName == "DtmDevice" && element.HasAttribute("tag"))
					{
						_Tag = element.GetAttribute("tag");
					}
					else if (element.LocalName == "DtmVariable")
					{
						_Variables[element.GetAttribute("name")] = element.GetAttribute("value");
					}
				}
			}
		}

		/// <summary>The tag, or null when the document has none.</summary>
		public string Tag
		{
			get { return _Tag; }
		}

		public NameValueCollection Variables
		{
			get { return _Variables; }
		}
	}

	/// <summary>The operation-state document: &lt;OperationState operationPhase="engineering"/&gt;.</summary>
	public class XmlOperationState : XmlFdtDocument
	{
		private static readonly string[] _Phases = { "engineering", "commissioning", "maintenance" };

		public XmlOperationState(string operationStateDoc, CWTracer tracer, string xmlSchemaPath, string dtmDataPath)
			: base(operationStateDoc, tracer, "OperationState")
		{
		}

		public override bool Validate()
		{
			return base.Validate() && System.Array.IndexOf(_Phases, _Element.GetAttribute("operationPhase")) >= 0;
		}

		public OPERATION_STATE OperationState
		{
			get { return (OPERATION_STATE)System.Array.IndexOf(_Phases, _Element.GetAttribute("operationPhase")); }
		}
	}

	/// <summary>
	/// The user-information document: &lt;FDTUserInformation userLevel="operator" .../&gt;. The user
	/// level may be restricted to observer, e.g. when the evaluation licence has expired.
	/// </summary>
	public class XmlUserInformation : XmlFdtDocument
	{
		private static readonly string[] _Levels = { "observer", "operator", "maintenance", "planningEngineer" };
		private bool _bRestrictToObserver = false;

		public XmlUserInformation(string userInfo, CWTracer tracer, string xmlSchemaPath, string dtmDataPath)
			: base(userInfo, tracer, "FDTUserInformation")
		{
		}

		public override bool Validate()
		{
			return base.Validate() && System.Array.IndexOf(_Levels, _Element.GetAttribute("userLevel")) >= 0;
		}

		public USERLEVEL UserLevel
		{
			get
			{
				if (_bRestrictToObserver)
				{
					return USERLEVEL.USERLEVEL_OBSERVER;
				}
				return (USERLEVEL)System.Array.IndexOf(_Levels, _Element.GetAttribute("userLevel"));
			}
		}

		public bool RestrictUserLevelToObserver
		{
			set { _bRestrictToObserver = value; }
		}
	}
}

using System.Xml;

namespace ZenbeFen.BaseDefinitions
{
	/// <summary>
	/// Parses an FDT document for XPath queries: the prefix "x" stands for the root element's own
	/// namespace, and every prefix declared on the root element can be used as it is.
	/// A text that is no XML throws an XmlException.
	/// </summary>
	public class XmlSeeker
	{
		private XmlDocument _Document;
		private XmlNamespaceManager _NamespaceManager;

		public XmlSeeker(string xml)
		{
			_Document = new XmlDocument();
			_Document.LoadXml(xml);
			_NamespaceManager = new XmlNamespaceManager(_Document.NameTable);
			BaseFunctions.InitializeXMLNSManager(ref _NamespaceManager, _Document.DocumentElement);
		}

		public XmlNode SelectSingleNode(string xpath)
		{
			return _Document.SelectSingleNode(xpath, _NamespaceManager);
		}

		public XmlNodeList SelectNodes(string xpath)
		{
			return _Document.SelectNodes(xpath, _NamespaceManager);
		}
	}
}

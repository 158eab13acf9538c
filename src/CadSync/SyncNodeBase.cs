/*
 * Holds the shared state of sync nodes: the Innovator connection, session info, the XML element
 * being processed with its owning document, and an optional log writer.
 */
using Aras.IOM;
using PwbArasCommon;
using System.Xml;

namespace CadSync
{
	internal abstract class SyncNodeBase
	{
		protected Innovator Innovator;

		protected PdmSessionInfo Context;

		protected XmlElement Element;

		protected XmlDocument Document;

		protected TempFileWriter TempWriter;

		/// <summary>
		/// Document comes from the element's OwnerDocument, so the element passed in must not be
		/// null.
		/// </summary>
		protected SyncNodeBase(Innovator innovator, PdmSessionInfo pwbExtConfig, ref XmlElement processedXmlElement, ref TempFileWriter tempFileWriter)
		{
			Innovator = innovator;
			Context = pwbExtConfig;
			Element = processedXmlElement;
			Document = Element.OwnerDocument;
			TempWriter = tempFileWriter;
		}

		/// <summary>
		/// Builds an &lt;a name="..."&gt;value&lt;/a&gt; element in Element's document and appends
		/// it to aElement.
		/// </summary>
		protected void AppendNamedElement(string name, string value, ref XmlElement aElement)
		{
			XmlDocument ownerDocument = Element.OwnerDocument;
			XmlElement xmlElement = ownerDocument.CreateElement("a");
			xmlElement.SetAttribute("name", name);
			XmlText newChild = ownerDocument.CreateTextNode(value);
			xmlElement.AppendChild(newChild);
			aElement.AppendChild(xmlElement);
		}

		protected PdmSessionInfo GetContext()
		{
			return Context;
		}

		protected void WriteLog(string message)
		{
			if (TempWriter != null)
			{
				TempWriter.WriteLine(message, true);
			}
		}
	}
}

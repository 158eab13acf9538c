/*
 * Reads a drawing node's properties from the request: its file name under the configured
 * attribute, OriginatedFromCad, ContextProduct and ContextProductId. It keeps them as settable
 * properties. Its response is a drwNode element with a properties child that carries only the file
 * name.
 */
using System.Collections.Generic;

using Aras.IOM;
using System.Xml;
using System.Xml.XPath;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	internal class DrwNodeForSync : NodeForSync
	{
		private string _CadFileName;
		private string _OriginatedFromCad;
		private string _ContextProduct;
		private string _ContextProductId;

		public DrwNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
		                         ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref PwbArasCommon.TempFileWriter Log)
			: base(RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			XmlUtil UtilObj = new XmlUtil();

			// The properties element is found by the configured tag; every value below is read
			// from its "a" children by their name attribute.
			XmlElement RequestPropertiesNode = UtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetPropertiesTag());

			_CadFileName = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"" + PdmSessionInfoObj.GetFileNamePwbAttr() + "\"]");

			_OriginatedFromCad = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"OriginatedFromCad\"]");

			_ContextProduct = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"ContextProduct\"]");

			_ContextProductId = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"ContextProductId\"]");
		}

		public string CadFileName
		{
			get
			{
				return _CadFileName;
			}

			set
			{
				_CadFileName = value;
			}
		}

		public string OriginatedFromCad
		{
			get
			{
				return _OriginatedFromCad;
			}

			set
			{
				_OriginatedFromCad = value;
			}
		}

		public string ContextProduct
		{
			get
			{
				return _ContextProduct;
			}

			set
			{
				_ContextProduct = value;
			}
		}

		public string ContextProductId
		{
			get
			{
				return _ContextProductId;
			}

			set
			{
				_ContextProductId = value;
			}
		}

		public XmlElement GetResponseXmlElement()
		{
			// Elements are created by the response function element's document, so they can be
			// appended into that response.
			XmlDocument ResponseXmlDocument = _ResponseFunctionXmlElement.OwnerDocument;

			XmlElement DrwNodeResponseXmlElement = ResponseXmlDocument.CreateElement("drwNode");

			XmlElement DrwPropNodeResponseXmlElement = ResponseXmlDocument.CreateElement(_PdmSessionInfoObj.GetPropertiesTag());
			DrwNodeResponseXmlElement.AppendChild(DrwPropNodeResponseXmlElement);

			// Only the file name goes back; the origin and context values are read but not written
			// to the response.
			AddPdmAttribute(_PdmSessionInfoObj.GetFileNamePwbAttr(), _CadFileName, ref DrwPropNodeResponseXmlElement);

			return DrwNodeResponseXmlElement;
		}
	}
}

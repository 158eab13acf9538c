/*
 * Reads one CAD instance's data from a request node: its name, unit and description,
 * Copied2DProductRelId, an optional 4x4 transformation matrix, the replaces attribute and a part
 * family instance name. The values are kept as properties. ChildStrucPsnNodeForSync reads the
 * instance name from here and appends GetXmlElement's result to its response. That result is a
 * psnInstanceInformation element carrying only the instance name.
 */
using System.Collections.Generic;
using System.Text;

using Aras.IOM;
using System.Xml;
using System.Xml.XPath;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	internal class InstanceInfoNodeForSync : NodeForSync
	{
		/// <summary>
		/// Null when the request has no matrix element; otherwise each of its 16 cells holds the
		/// raw text of one attribute.
		/// </summary>
		protected Matrix _TrafoMatrix;

		protected string _CadInstanceName;
		protected string _CadUnit;
		protected string _CadInstanceDescription;
		protected string _Copied2DProductRelId;
		protected string _ReplacesId;
		protected string _partFamilyInstanceName;

		public InstanceInfoNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
		                         ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref PwbArasCommon.TempFileWriter Log)
			: base(RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
		{
			XmlUtil UtilObj = new XmlUtil();

			XmlElement RequestPropertiesNode = UtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetPropertiesTag());

			_CadInstanceName = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"" + PdmSessionInfoObj.GetInstanceNamePwbInfoAttr() + "\"]");
			_CadUnit = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"" + PdmSessionInfoObj.GetCadUnitPwbAttr() + "\"]");
			_CadInstanceDescription = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"" + PdmSessionInfoObj.GetInstDescrNamePwbInfoAttr() + "\"]");
			_Copied2DProductRelId = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"Copied2DProductRelId\"]");

			XmlElement RequestMatrixNode = UtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetMatrixTag());
			if(RequestMatrixNode != null)
			{
				_TrafoMatrix = new Matrix(4, 4);
				// Attribute names are the configured prefix plus the 1-based row and column. For
				// example, the prefix followed by "23" fills cell [1, 2]. Values stay as text and
				// are not parsed as numbers.
				for(int RowIndex = 1; RowIndex <= 4; RowIndex++)
				{
					for(int ColIndex = 1; ColIndex <= 4; ColIndex++)
					{
						string AttributeName = PdmSessionInfoObj.GetMatrixAttrName() + RowIndex.ToString() + ColIndex.ToString();
						string AttributeValue = UtilObj.GetNodeValueByXPath(RequestMatrixNode, "a[@name=\"" + AttributeName + "\"]");
						_TrafoMatrix[RowIndex - 1, ColIndex - 1] = new StringBuilder(AttributeValue);
					}
				}
			}

			// XmlElement.GetAttribute returns an empty string for an absent attribute, so
			// ReplacesId is never null.
			_ReplacesId = RequestDrwNodeXmlElement.GetAttribute("replaces");
			if(_ReplacesId == null)
			{
				_ReplacesId = "";
			}

			_partFamilyInstanceName = UtilObj.GetNodeValueByXPath(RequestPropertiesNode, "a[@name=\"partFamilyInstanceName\"]");
		}

		public string CadInstanceName
		{
			get
			{
				return _CadInstanceName;
			}

			set
			{
				_CadInstanceName = value;
			}
		}

		public string CadUnit
		{
			get
			{
				return _CadUnit;
			}

			set
			{
				_CadUnit = value;
			}
		}

		public string CadInstanceDescription
		{
			get
			{
				return _CadInstanceDescription;
			}

			set
			{
				_CadInstanceDescription = value;
			}
		}

		public string Copied2DProductRelId
		{
			get
			{
				return _Copied2DProductRelId;
			}

			// The setter is private, so callers outside the class can only read this value.
			private set
			{
				_Copied2DProductRelId = value;
			}
		}

		public Matrix CadMatrix
		{
			get
			{
				return _TrafoMatrix;
			}

			set
			{
				_TrafoMatrix = value;
			}
		}

		public string ReplacesId
		{
			get
			{
				return _ReplacesId;
			}

			set
			{
				_ReplacesId  = value;
			}
		}

		public string PartFamilyInstanceName
		{
			get
			{
				return _partFamilyInstanceName;
			}

			set
			{
				_partFamilyInstanceName = value;
			}
		}

		public XmlElement GetXmlElement()
		{
			// Built in the base's response document; of all values read, only the instance name is
			// written back.
			XmlElement InstInfoResponseXmlElement = _ResponseXmlDocument.CreateElement("psnInstanceInformation");

			XmlElement InstInfoPropNodeResponseXmlElement = _ResponseXmlDocument.CreateElement(_PdmSessionInfoObj.GetPropertiesTag());
			InstInfoResponseXmlElement.AppendChild(InstInfoPropNodeResponseXmlElement);

			AddPdmAttribute(_PdmSessionInfoObj.GetInstanceNamePwbInfoAttr(), _CadInstanceName, ref InstInfoPropNodeResponseXmlElement);

			return InstInfoResponseXmlElement;
		}
	}
}

/*
 * Carries the per-instance data of a structure component: instance name, component name, product
 * id, copied relation id, replaces value, part-family instance name and an optional 4x4 transform.
 * All of it is read from the request XML in the constructor and exposed through plain getters and
 * setters. BuildPsnInstanceInformation writes back only the instance name.
 */
using Aras.IOM;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
	internal class PsnInstanceInfo : PdmFileNode
	{
		public PsnInstanceInfo(XmlElement methodXmlElement, Innovator innovator, PdmSessionInfo pwbExtConfig, ref XmlElement processedXmlElement, ref List<TypedMessage> fileNeededForApproval, ref TempFileWriter tempFileWriter) : base(methodXmlElement, innovator, pwbExtConfig, ref processedXmlElement, ref fileNeededForApproval, ref tempFileWriter)
		{
			XmlUtils xmlutil = new XmlUtils();
			XmlElement itemXmlElement = xmlutil.FindFirstChild(this.rootElement, pwbExtConfig.GetPropertiesTag());
			this.instanceNameValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"" + pwbExtConfig.GetInstanceNamePwbInfoAttr() + "\"]");
			this.componentNameValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"" + pwbExtConfig.GetCadUnitPwbAttr() + "\"]");
			this.productIdValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"" + pwbExtConfig.GetInstDescrNamePwbInfoAttr() + "\"]");
			this.copiedProductRelIdValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"Copied2DProductRelId\"]");
			// The matrix is built only when a matrix element exists; otherwise Matrix stays null.
			XmlElement xmlElement = xmlutil.FindFirstChild(this.rootElement, pwbExtConfig.GetMatrixTag());
			if (xmlElement != null)
			{
				this.Matrix = new Matrix2(4, 4);
				for (int i = 1; i <= 4; i++)
				{
					for (int j = 1; j <= 4; j++)
					{
						// Cell names are the session's matrix attribute prefix followed by the
						// 1-based row and column digits, stored at 0-based indices. For example,
						// row 2, column 3 reads prefix+"23" into cell (1, 2).
						string text = pwbExtConfig.GetMatrixAttrName() + i.ToString() + j.ToString();
						string text2 = xmlutil.GetSingleNodeValue(xmlElement, "a[@name=\"" + text + "\"]");
						this.Matrix.SetCell(i - 1, j - 1, new StringBuilder(text2));
					}
				}
			}
			// The replaces value is read from an attribute of the method element itself, not from
			// the properties element, and is set to "" if null.
			this.replacesValue = methodXmlElement.GetAttribute("replaces");
			if (this.replacesValue == null)
			{
				this.replacesValue = "";
			}
			this.partFamilyInstanceNameValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"partFamilyInstanceName\"]");
		}

		public string RootElement()
		{
			return this.instanceNameValue;
		}

		/// <summary>
		/// RootElement returns the instance name; WriteLog overwrites it, which changes what
		/// BuildPsnInstanceInformation writes.
		/// </summary>
		public void WriteLog(string value)
		{
			this.instanceNameValue = value;
		}

		/// <summary>
		/// Returns the component name read from the CAD-unit attribute.
		/// </summary>
		public string GetContext()
		{
			return this.componentNameValue;
		}

		public void ComponentName(string value)
		{
			this.componentNameValue = value;
		}

		public string ProductId()
		{
			return this.productIdValue;
		}

		public void ProductId(string value)
		{
			this.productIdValue = value;
		}

		public string CopiedProductRelId()
		{
			return this.copiedProductRelIdValue;
		}

		/// <summary>
		/// The setter is private, so the copied relation id can only be changed inside this class.
		/// </summary>
		private void CopiedProductRelId(string value)
		{
			this.copiedProductRelIdValue = value;
		}

		public Matrix2 TransformMatrix()
		{
			return this.Matrix;
		}

		public void TransformMatrix(Matrix2 value)
		{
			this.Matrix = value;
		}

		public string Replaces()
		{
			return this.replacesValue;
		}

		public void Replaces(string value)
		{
			this.replacesValue = value;
		}

		public string PartFamilyInstanceName()
		{
			return this.partFamilyInstanceNameValue;
		}

		public void PartFamilyInstanceName(string value)
		{
			this.partFamilyInstanceNameValue = value;
		}

		/// <summary>
		/// Produces psnInstanceInformation &gt; properties tag &gt; one &lt;a&gt; holding the
		/// instance name.
		/// </summary>
		public XmlElement BuildPsnInstanceInformation()
		{
			XmlElement xmlElement = this.Document.CreateElement("psnInstanceInformation");
			XmlElement xmlElement2 = this.Document.CreateElement(this.Context.GetPropertiesTag());
			xmlElement.AppendChild(xmlElement2);
			this.AppendNamedElement(this.Context.GetInstanceNamePwbInfoAttr(), this.instanceNameValue, ref xmlElement2);
			return xmlElement;
		}

		protected Matrix2 Matrix;

		protected string instanceNameValue;

		protected string componentNameValue;

		protected string productIdValue;

		protected string copiedProductRelIdValue;

		protected string replacesValue;

		protected string partFamilyInstanceNameValue;
	}
}

/*
 * Holds a drawing node's file name and its OriginatedFromCad, ContextProduct and ContextProductId
 * values, all read from the properties element of the request. It can write the name back as a
 * drwNode element.
 */
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
    class DrawingNode : PdmFileNode
    {
        #region vars/properties 通用

        public string RootElement()
        {
            return this.nameValue;
        }

        /// <summary>
        /// RootElement returns the file name read in the constructor; WriteLog replaces it, and
        /// BuildDrawingNode writes whatever value is current.
        /// </summary>
        public void WriteLog(string value)
        {
            this.nameValue = value;
        }

        /// <summary>
        /// Returns the OriginatedFromCad value; OriginatedFromCad(string) sets it.
        /// </summary>
        public string GetContext()
        {
            return this.originatedFromCadValue;
        }

        public void OriginatedFromCad(string value)
        {
            this.originatedFromCadValue = value;
        }

        public string ContextProduct()
        {
            return this.contextProductValue;
        }

        public void ContextProduct(string value)
        {
            this.contextProductValue = value;
        }

        public string ContextProductId()
        {
            return this.contextProductIdValue;
        }

        public void ContextProductId(string value)
        {
            this.contextProductIdValue = value;
        }

        #region 字段

        private string nameValue;

        private string originatedFromCadValue;

        private string contextProductValue;

        private string contextProductIdValue;
        #endregion
        #endregion

        #region const/construct func
        /// <summary>
        /// Each value comes from the &lt;a&gt; child of the properties element whose name attribute
        /// matches; the file-name attribute name comes from the session, while the other three
        /// names are fixed.
        /// </summary>
        public DrawingNode(XmlElement methodXmlElement, Innovator innovator, PdmSessionInfo pwbExtConfig, ref XmlElement processedXmlElement, ref List<TypedMessage> fileNeededForApproval, ref TempFileWriter tempFileWriter) : base(methodXmlElement, innovator, pwbExtConfig, ref processedXmlElement, ref fileNeededForApproval, ref tempFileWriter)
        {
            XmlUtils xmlutil = new XmlUtils();
            XmlElement itemXmlElement = xmlutil.FindFirstChild(this.rootElement, pwbExtConfig.GetPropertiesTag());
            this.nameValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"" + pwbExtConfig.GetFileNamePwbAttr() + "\"]");
            this.originatedFromCadValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"OriginatedFromCad\"]");
            this.contextProductValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"ContextProduct\"]");
            this.contextProductIdValue = xmlutil.GetSingleNodeValue(itemXmlElement, "a[@name=\"ContextProductId\"]");
        }
        #endregion

        #region 共有方法
        /// <summary>
        /// The output has the shape drwNode &gt; properties tag &gt; one &lt;a&gt; holding the file
        /// name; the other three values are not written.
        /// </summary>
        public XmlElement BuildDrawingNode()
        {
            XmlDocument ownerDocument = this.Element.OwnerDocument;
            XmlElement xmlElement = ownerDocument.CreateElement("drwNode");
            XmlElement xmlElement2 = ownerDocument.CreateElement(this.Context.GetPropertiesTag());
            xmlElement.AppendChild(xmlElement2);
            this.AppendNamedElement(this.Context.GetFileNamePwbAttr(), this.nameValue, ref xmlElement2);
            return xmlElement;
        }
        #endregion
    }
}

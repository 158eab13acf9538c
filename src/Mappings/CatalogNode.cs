/*
 * Wraps a file node that carries one extra value. The value is read from the properties child of
 * the request element when the node is built, and GetContext writes it back under a catalogNode
 * element. The constructor sets the value through WriteLog, and GetContext reads it through
 * RootElement, so both paths go through the isCat field.
 */
using System.Xml;
using System.Collections.Generic;
using System.Xml.Serialization;

using PwbArasCommon;
using CadSync;
using PdmActions;


namespace Mappings
{
    class CatalogNode : PdmFileNode
    {
        private string isCat;
        public CatalogNode(
            XmlElement swElement,
            Aras.IOM.Innovator inn,
            PdmSessionInfo settings,
            ref XmlElement outData,
            ref List<TypedMessage> messages,
            ref PwbArasCommon.TempFileWriter logWriter
        ) : base(swElement, inn, settings, ref outData, ref messages, ref logWriter)
        {
            XmlUtils xmlUtils = new XmlUtils();
            System.Xml.XmlElement attributeElement = xmlUtils.FindFirstChild(this.rootElement, settings.GetPropertiesTag());
            // This XPath selects the a child whose name attribute equals the configured file-name
            // attribute, and its value is stored through WriteLog.
            this.WriteLog(xmlUtils.GetSingleNodeValue(attributeElement, "a[@name=\"" + settings.GetFileNamePwbAttr() + "\"]"));
        }
        public string RootElement()
        {
            return this.isCat;
        }
        public void WriteLog(string value)
        {
            this.isCat = value;
        }
        public System.Xml.XmlElement GetContext()
        {
            System.Xml.XmlDocument xmlDocument = this.Element.OwnerDocument;
            // The returned element belongs to the owner document but is not attached to it, so the
            // caller must place it.
            System.Xml.XmlElement argu = xmlDocument.CreateElement("catalogNode");
            System.Xml.XmlElement element = xmlDocument.CreateElement(this.Context.GetPropertiesTag());
            argu.AppendChild(element);
            this.AppendNamedElement(this.Context.GetFileNamePwbAttr(), this.RootElement(), ref element);
            return argu;
        }
    }
}

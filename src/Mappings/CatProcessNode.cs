/*
 * Wraps a file node that carries one extra value, which is read from the request XML when the node
 * is built and written back out under a CATProcessNode element. The constructor stores the value
 * in flag. RootElement returns it, WriteLog replaces it, and GetContext serializes it.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
    class CatProcessNode : PdmFileNode
    {
        private string flag;
        public CatProcessNode(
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
            // attribute. For example, when GetFileNamePwbAttr returns X, it selects a[@name="X"]
            // inside the properties element.
            this.flag = xmlUtils.GetSingleNodeValue(attributeElement, "a[@name=\"" + settings.GetFileNamePwbAttr() + "\"]");
        }
        public string RootElement()
        {
            return this.flag;
        }
        public void WriteLog(string value)
        {
            this.flag = value;
        }
        public System.Xml.XmlElement GetContext()
        {
            System.Xml.XmlDocument xmlDocument = this.Element.OwnerDocument;
            // The element is created in the node's owner document but is not attached to it, so
            // the caller must insert the returned element itself.
            System.Xml.XmlElement argu = xmlDocument.CreateElement("CATProcessNode");
            System.Xml.XmlElement element = xmlDocument.CreateElement(this.Context.GetPropertiesTag());
            argu.AppendChild(element);
            // The properties child holds a single named entry, keyed by the same file-name
            // attribute that was read in the constructor.
            this.AppendNamedElement(this.Context.GetFileNamePwbAttr(), this.flag, ref element);
            return argu;
        }
    }
}

/*
 * Holds the CAD file name of one catalog request node during synchronisation and writes it back as
 * a response fragment. The constructor reads the name from the node's properties child through the
 * file-name attribute. GetResponseXmlElement wraps the current value in a catalogNode element,
 * which it builds from the response's owner document.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class CatalogNodeForSync : NodeForSync
    {
        // default constructor
        public CatalogNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
            : base(RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            XmlUtil xmlUtilObj = new XmlUtil();

            XmlElement propertiesnode = xmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetPropertiesTag());
            // Selects the child "a" whose name attribute equals the configured file-name attribute
            // and stores its value through the auto-property.
            CadFileName = xmlUtilObj.GetNodeValueByXPath(propertiesnode, "a[@name=\"" + PdmSessionInfoObj.GetFileNamePwbAttr() + "\"]");
        }

        public string CadFileName { get; set; }

        public XmlElement GetResponseXmlElement()
        {
            XmlDocument responsexmldoc = _ResponseFunctionXmlElement.OwnerDocument;
            // The returned catalogNode element is not attached to the response, so the caller
            // decides where it goes.
            XmlElement catalognode = responsexmldoc.CreateElement("catalogNode");

            XmlElement objectsnode = responsexmldoc.CreateElement(_PdmSessionInfoObj.GetPropertiesTag());
            catalognode.AppendChild(objectsnode);
            AddPdmAttribute(_PdmSessionInfoObj.GetFileNamePwbAttr(), CadFileName, ref objectsnode);

            return catalognode;
        }
    }
}

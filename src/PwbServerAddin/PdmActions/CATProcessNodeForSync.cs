/*
 * Holds the CAD file name of one CATProcess request node during synchronisation and writes it back
 * as a response fragment. The constructor reads the name once from the node's properties child.
 * The CadFileName property lets callers replace it. GetResponseXmlElement then emits whatever
 * value is current at the time it is called.
 */
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class CATProcessNodeForSync : NodeForSync
    {
        // properties prviate
        private string _CadFileName;

        // default constructor
        public CATProcessNodeForSync(XmlElement RequestDrwNodeXmlElement, Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlElement ResponseFunctionXmlElement, ref List<UserMessage> UserMessages, ref TempFileWriter Log)
            : base(RequestDrwNodeXmlElement, InnovatorObj, PdmSessionInfoObj, ref ResponseFunctionXmlElement, ref UserMessages, ref Log)
        {
            XmlUtil xmlUtilObj = new XmlUtil();

            XmlElement propertiesnode = xmlUtilObj.GetFirstChildXmlElement(_RequestNodeXmlElement, PdmSessionInfoObj.GetPropertiesTag());
            // The XPath picks the child "a" element whose name attribute equals the session's
            // file-name attribute. For example, with that attribute configured as X it evaluates
            // a[@name="X"] under the properties node.
            _CadFileName = xmlUtilObj.GetNodeValueByXPath(propertiesnode, "a[@name=\"" + PdmSessionInfoObj.GetFileNamePwbAttr() + "\"]");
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

        public XmlElement GetResponseXmlElement()
        {
            // The elements are created by the response function element's owner document so they
            // can be inserted into that response. The CATProcessNode element is returned
            // unattached, so the caller has to append it itself.
            XmlDocument responsexmldoc = _ResponseFunctionXmlElement.OwnerDocument;
            XmlElement catprocessnode = responsexmldoc.CreateElement("CATProcessNode");

            XmlElement objectsnode = responsexmldoc.CreateElement(_PdmSessionInfoObj.GetPropertiesTag());
            catprocessnode.AppendChild(objectsnode);
            AddPdmAttribute(_PdmSessionInfoObj.GetFileNamePwbAttr(), _CadFileName, ref objectsnode);

            return catprocessnode;
        }
    }
}

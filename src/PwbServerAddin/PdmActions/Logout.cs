/*
 * Answers a logout by appending status (success "true"), code and message elements to the
 * inherited response element. It returns the inherited response info unchanged, without calling
 * the server.
 */
using System.Xml;
using Aras.IOM;

using System.Linq;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    class Logout : PdmAction
    {
        public Logout(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("Logout.PerformAction", true);

            string msgStr = "Logout from Aras Innovator successful.";
            string statusStr = "true";
            string codeStr = "xxx";

            // Elements are created from _ResponseXmlDoc because XmlNode.AppendChild throws when
            // the child belongs to a different document than _ResponseFunctionXmlElement.
            XmlElement statusElem = _ResponseXmlDoc.CreateElement("status");
            statusElem.SetAttribute("success", statusStr);
            _ResponseFunctionXmlElement.AppendChild(statusElem);

            XmlElement codeElem = _ResponseXmlDoc.CreateElement("code");
            _ResponseFunctionXmlElement.AppendChild(codeElem);
            XmlText xText1 = _ResponseXmlDoc.CreateTextNode(codeStr);
            codeElem.AppendChild(xText1);

            XmlElement messageElem = _ResponseXmlDoc.CreateElement("message");
            _ResponseFunctionXmlElement.AppendChild(messageElem);
            XmlText xText2 = _ResponseXmlDoc.CreateTextNode(msgStr);
            messageElem.AppendChild(xText2);

            return _XmlResponseStringInfoObj;
        }
    }
}

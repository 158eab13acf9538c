/*
 * Answers a login request with a new standalone XML document: a login element with system "Aras"
 * holding a status element with success "true". It does not read the request or call the server.
 */
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    class Login : PdmAction
    {
        public Login(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("Login.PerformAction", true);

            XmlDocument response = new XmlDocument();
            XmlElement login = response.CreateElement("login");
            response.AppendChild(login);

            login.SetAttribute("system", "Aras");

            XmlElement status = response.CreateElement("status");
            login.AppendChild(status);
            status.SetAttribute("success", "true");

            // Replaces the inherited response info with one built from this separate login
            // element, so the base response element is not used here.
            _XmlResponseStringInfoObj = new XmlResponseStringInfo("login", login);
            return _XmlResponseStringInfoObj;
        }
    }
}

/*
 * Answers a login request with a fixed success reply and makes no server call. The reply is a
 * "login" element with system "Aras" that holds a status element with success "true". It is built
 * in a new XmlDocument and set as ResponseFunction; ResponseElement is not used.
 */
using System.Xml;

using Aras.IOM;

using CadSync;

namespace PdmActions
{
internal class LoginAction : PdmAction
{
    public LoginAction(Aras.IOM.Innovator arasInnovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref PwbArasCommon.TempFileWriter logWriter)
        : base(arasInnovator, requestElement, sessionInfo, ref logWriter)
    {
    }

    public override ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("Login.PerformAction", true);

        XmlDocument doc = new XmlDocument();

        XmlElement response = doc.CreateElement("login");
        doc.AppendChild(response);
        response.SetAttribute("system", "Aras");

        XmlElement statusEl = doc.CreateElement("status");
        response.AppendChild(statusEl);
        statusEl.SetAttribute("success", "true");

        ResponseFunction = new ResponseStringInfo("login", response);

        return ResponseFunction;
    }

}
}

/*
 * Answers a logout request by appending status, code and message elements to the inherited
 * ResponseElement, then returns ResponseFunction. The method makes no server call.
 */
using System.Xml;

using Aras.IOM;

using CadSync;

namespace PdmActions
{
internal class LogoutAction : PdmAction
{
    public LogoutAction(Innovator arasInnovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref PwbArasCommon.TempFileWriter logWriter)
        : base(arasInnovator, requestElement, sessionInfo, ref logWriter)
    {
    }

    public override ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("Logout.PerformAction", true);

        // All three values are constants: the reply always reports success, and the code text is
        // passed through exactly as written.
        string success = "true";
        string code = "xxx";
        string message = "Logout from Aras Innovator successful.";

        XmlElement xmlElement_Status = this.ResponseDocument.CreateElement("status");
        xmlElement_Status.SetAttribute("success", success);
        this.ResponseElement.AppendChild(xmlElement_Status);

        XmlElement xmlElement_Code = this.ResponseDocument.CreateElement("code");
        this.ResponseElement.AppendChild(xmlElement_Code);
        XmlText xmlTextNode_Code = this.ResponseDocument.CreateTextNode(code);
        xmlElement_Code.AppendChild(xmlTextNode_Code);

        XmlElement xmlElement_Message = this.ResponseDocument.CreateElement("message");
        this.ResponseElement.AppendChild(xmlElement_Message);
        XmlText xmlTextNode_Message = this.ResponseDocument.CreateTextNode(message);
        xmlElement_Message.AppendChild(xmlTextNode_Message);

        return ResponseFunction;
    }
}
}

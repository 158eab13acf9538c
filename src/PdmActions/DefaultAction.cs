/*
 * Fallback request handler: CreateResponse logs the request's name attribute as an unknown
 * function and then throws an ApplicationException, so a request reaching this action never
 * produces a response.
 */
namespace PdmActions
{
    using System;
    using System.Xml;

    using Aras.IOM;

    using PwbArasCommon;
    using PwbServerAddin.Base;

    using CadSync;
    using Mappings;

    class DefaultAction : PdmAction
    {
        public DefaultAction(global::Aras.IOM.Innovator Innovator, global::System.Xml.XmlElement Method, global::CadSync.PdmSessionInfo Config, ref TempFileWriter TempFileWriter)
            : base(Innovator, Method, Config, ref TempFileWriter)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            string FunctionName = RequestElement.GetAttribute("name");
            LogWriter.WriteLine("DefaultAction.PerformAction -> unknown function '" + FunctionName + "'", true);

            // Log entry and exception carry the same text, so both name the rejected function.
            throw (new System.ApplicationException("DefaultAction.PerformAction -> unknown function '" + FunctionName + "'"));
        }
    }
}

/*
 * Logs the request function's name attribute and then throws an ApplicationException, so
 * PerformAction never returns a response.
 */
using System;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    internal class DefaultAction : PdmAction
    {
        public DefaultAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
                                base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log) { }

        public override XmlResponseStringInfo PerformAction()
        {
            string pFunctionName = this._RequestFunctionElement.GetAttribute("name");     // unknown function
            this._Log.WriteLine("DefaultAction.PerformAction -> unknown function '" + pFunctionName + "'", true);

            // The log entry is written before the throw so the name is recorded even if the
            // exception is caught elsewhere; a missing name attribute gives empty quotes.
            throw new ApplicationException("DefaultAction.PerformAction -> unknown function '" + pFunctionName + "'");
        }
    }
}

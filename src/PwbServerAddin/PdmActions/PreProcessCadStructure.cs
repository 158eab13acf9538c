/*
 * Calls a configured server method that validates or pre-processes a CAD structure. The whole
 * request function XML is passed to it, and its result is turned into the response. The method
 * name comes from the structure-change validation setting and falls back to the pre-process
 * setting. If neither is set, the user gets an error message and no method is called.
 * PwbExceptions reach the user as messages, while other exceptions propagate out of PerformAction.
 */
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using System.Collections.Generic;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
    class PreProcessCadStructure : PdmAction
    {
        public PreProcessCadStructure(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        { }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("PreProcessCadStructure.PerformAction");

            try
            {
                string sFunctionName = _RequestFunctionElement.GetAttribute("name");
                _Log.WriteLine("PreProcessCadStructure.PerformAction -> FunctionName:'" + sFunctionName + "'");

                // get cad structure validation method (if any)
                string methodName = _PdmSessionInfoObj.GetValidateStructureChangesMethodName();
                // An empty validation setting falls back to the pre-process setting, so the
                // validation method takes precedence when both are configured.
                if (string.IsNullOrEmpty(methodName))
                {
                    methodName = _PdmSessionInfoObj.GetPreProcessCadStructureMethodName();
                }

                if (_ArasUtilObj.IsNullOrEmpty(methodName))
                {
                    AddMessageToUser("The setting '" + _PdmSessionInfoObj.PreProcessCadStructureSettingStr + "' is not defined!", MessageType.Error);
                    return _XmlResponseStringInfoObj;
                }

                // call CAD structure validation method
                _Log.WriteLine("PreProcessCadStructure.PerformAction -> trying to call '" + methodName + "'");
                IDictionary<string, string> dict = new Dictionary<string, string>();
                // The raw request is handed over as its full outer XML under the key
                // RequestContent, which the called method reads.
                dict.Add("RequestContent", _RequestFunctionElement.OuterXml);

                Item method_result = null;
                try
                {
                    PdmNodeUtil pdmNodeUtilObj = new PdmNodeUtil();
                    method_result = pdmNodeUtilObj.CallCustomServerMethodWithInputDict(_Innovator, _PdmSessionInfoObj, _PdmSessionInfoObj.GetLogObj(), _ArasUtilObj, methodName, dict);
                    _ArasUtilObj.CheckItem(method_result);
                }
                catch (System.Exception exception)
                {
                    _Log.WriteLine("PreProcessCadStructure.PerformAction -> caught error while trying to call '" + methodName + "': '" + exception.Message + "'");
                    _Log.WriteLine(exception.StackTrace);
                    throw;
                }

                if (method_result != null)
                {
                    ProcessResultItemForResponse(method_result);
                }
            }
            catch (PwbException pwbException)
            {
                Item method_result = pwbException.ErrorItem;
                if (method_result != null)
                {
                    AddErrorMessageToUser(method_result);
                }
                else
                {
                    AddMessageToUser(pwbException.Message, MessageType.Error);
                }
            }

            return _XmlResponseStringInfoObj;
        }

    }
}

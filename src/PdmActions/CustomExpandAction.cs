/*
 * Expands each requested object through a server call and returns the relationships it yields,
 * together with their related components, as response nodes. For every <o> element in the request
 * it reads the key and class attributes and maps the class to its main PDM class. It then applies
 * an item whose action comes from the request's 'information' attribute and whose configuration
 * name is the current session's. Two id sets, shared across the whole loop, keep relationships and
 * components unique in the response. Pending messages are processed before the response is
 * returned.
 */
#region

using System;
using System.Collections.Generic;
using Aras.IOM;
using PwbServerAddin.Base;
using System.Xml;

#endregion

namespace PdmActions;

internal class CustomExpandAction : CadSync.PdmAction
{
    public CustomExpandAction(Innovator innovator, XmlElement callingMethodElem, CadSync.PdmSessionInfo requestObj, ref PwbArasCommon.TempFileWriter logFile)
        : base(innovator, callingMethodElem, requestObj, ref logFile)
    {
    }


    public override CadSync.ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("CustomExpandByCusMethod.PerformAction", true);

        // Stays null when the request carries no 'information' attribute; otherwise the value
        // becomes the action of every starting item built below.
        string definedSourcePropertyStr = null;

        //* take the action from the server method attribute 'information' if given
        if (RequestElement.HasAttribute("information"))
        {
            definedSourcePropertyStr = RequestElement.GetAttribute("information");
        }

        // Both sets live outside the node loop, so de-duplication spans all input nodes: if two
        // starting objects both return relationship R1, only one R1 node is appended.
        var relIdHashSet = new HashSet<string>();
        var cpIdHashSet = new HashSet<string>();
        var nodeXmlList = XmlQuery.FindChildElements(RequestElement, "o");
        foreach (var nodeXmlElem in nodeXmlList)
        {
            var sourceIdStr = XmlQuery.GetElementValue(nodeXmlElem, new List<string> {"a"}, "name", SessionInfo.GetKeyAttribute());
            var sourceTypeStr =
                XmlQuery.GetElementValue(nodeXmlElem, new List<string> {"a"}, "name", SessionInfo.GetClassAttribute());
            LogWriter.WriteLine(
                "CustomExpandByCusMethod.PerformAction -> SourceObjectId:'" + sourceIdStr + "', SourceObjectType:'" +
                sourceTypeStr + "'", true);

            var objTypeStr = ClassNameMapper.GetMainClass(sourceTypeStr);
            var startingItem = Innovator.newItem(objTypeStr, definedSourcePropertyStr);
            startingItem.setID(sourceIdStr);
            startingItem.setProperty(SessionInfo.GetConfigurationItemNameKey(),
                SessionInfo.GetSessionData().SessionState.Name);
            var tmpRspsItem = startingItem.apply();
            // An error whose code is exactly "0" skips this starting object without failing the
            // action; any other error goes on to RequireItem.
            if (tmpRspsItem.isError() && tmpRspsItem.getErrorCode() == "0")
            {
                continue;
            }

            ArasHelper.RequireItem(tmpRspsItem); //* invoke our error handling

            var itemCount = tmpRspsItem.getItemCount();
            for (var clChildIdx = 0; clChildIdx < itemCount; clChildIdx++)
            {
                var relXItem = tmpRspsItem.getItemByIndex(clChildIdx);
                var relIdStr = relXItem.getID();
                if (relIdHashSet.Contains(relIdStr))
                {
                    continue;
                }

                relIdHashSet.Add(relIdStr);

                var bomObj = new Mappings.PdmRelation(Innovator, SessionInfo, relXItem, true, ref LogWriter,
                    "id,generation,is_current", "id");
                ResponseBuilder.AppendNode(bomObj, ref ResponseElement);


                // A relationship is appended for each new relationship id, but its component under
                // related_id is appended only the first time that component id is seen.
                var componentXItem = relXItem.getItemsByXPath("related_id/Item");
                var cpIdStr = componentXItem.getID();
                if (!cpIdHashSet.Contains(cpIdStr))
                {
                    var bomComponentObj = new Mappings.PdmObject2(Innovator, SessionInfo,
                        ref componentXItem, ref LogWriter);
                    cpIdHashSet.Add(cpIdStr);
                    ResponseBuilder.AppendNode(bomComponentObj, ref ResponseElement);
                }
            }
        }

        ProcessPendingMessages();

        return ResponseFunction;
    }
}

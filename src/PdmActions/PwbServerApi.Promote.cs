/*
 * Promotes the requested part, CAD and design-table objects after checking that each one is in a
 * promotable lifecycle state. The promote states come from session configuration, and the object's
 * current state must be one of their keys. GetClassName is then called on the wrapped item. Each
 * item from EnumerateAttributes is reported with its resulting state and appended to the response.
 * Objects of other types are skipped without a message.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
internal class PromoteAction : PdmAction
{
    public PromoteAction(Innovator arasInnovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref PwbArasCommon.TempFileWriter logWriter)
        : base(arasInnovator, requestElement, sessionInfo, ref logWriter)
    {}

    public override ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("Promote.PerformAction", true);

        XmlNodeList objects = RequestElement.SelectNodes("o");
        foreach (XmlNode node in objects)
        {
            string objId = XmlQuery.GetSingleNodeValue(node, "a[@name=\"OBID\"]");
            LogWriter.WriteLine("Promote.PerformAction: OBID=[" + objId + "]", true);

            string pdmClass = XmlQuery.GetSingleNodeValue(node, "a[@name=\"Class\"]");
            pdmClass = ClassNameMapper.GetMainClass(pdmClass);
            LogWriter.WriteLine("Promote.PerformAction: PdmClass=[" + pdmClass + "]", true);

            string name = ClassNameMapper.GetMainClass(pdmClass);
            if(SessionInfo.IsPartType(name) || SessionInfo.IsCadType(name) || SessionInfo.IsDesignTableType(name))
            {
                // Part types use the "Part" promote states and CAD types the "CAD" states.
                // Design-table types, and any type whose set is empty, use the general "" set.
                Dictionary<string, string> promoteNode = null;
                if(SessionInfo.IsPartType(name))
                {
                    SessionInfo.GetPromoteStates(out promoteNode, "Part");
                }
                else if(SessionInfo.IsCadType(name))
                {
                    SessionInfo.GetPromoteStates(out promoteNode, "CAD");
                }
                if((promoteNode == null) || (promoteNode.Count == 0))
                {
                    SessionInfo.GetPromoteStates(out promoteNode, "");
                }

                try
                {
                    // Get specified part
                    Item parentItem = Innovator.getItemById(pdmClass, objId);
                    ArasHelper.RequireItem(parentItem, "Object of type '" + pdmClass + "' does not exist.", null);

                    PdmObject2 childPdmObject = new PdmObject2(Innovator, SessionInfo, ref parentItem, ref LogWriter);
                    string pdmObjName = ((PdmNodeBase)childPdmObject).DescribeDetailed(true);
                    string currentLifeState = childPdmObject.GetItemProperty("state");
                    // An object whose current state is not a key of the map gets an information
                    // message and is skipped. The continue moves on to the next object.
                    if(!promoteNode.ContainsKey(currentLifeState))
                    {
                        LogWriter.WriteLine("Promote.PerformAction -> can not promote object '" + pdmObjName + "' (lifecycle state is '" + currentLifeState + "').", true);
                        ShowInformation(pdmObjName + " can not be promoted from life cycle state '" + currentLifeState + "'.");
                        continue;
                    }

                    // A null result from GetClassName makes RequireItem throw, and the object is
                    // reported through the catch below.
                    Item outerItem = childPdmObject.GetClassName();
                    ArasHelper.RequireItem(outerItem);

                    if(SessionInfo.IsClaimAsNewGenerationEnabled())
                    {
                        // Flexible item info is saved under "Promote" only when
                        // ClaimAsNewGeneration is enabled.
                        SessionInfo.RetrieveAndSaveFlexibleItemInfo("Promote", childPdmObject.EnumerateAttributes());
                    }

                    var fileList = childPdmObject.EnumerateAttributes();
                    // Each state is read from the enumerated object after GetClassName has run,
                    // and each object is appended to the response.
                    foreach(PdmObject2 fileObj in fileList)
                    {
                        string filesLifeState = fileObj.GetItemProperty("state");
                        ShowInformation("Promoted  " + ((PdmNodeBase)fileObj).DescribeDetailed(true) + " to life cycle state '" + filesLifeState + "'.");
                        ResponseBuilder.AppendNode(fileObj, ref ResponseElement);
                    }
                }
                catch (PwbArasCommon.PwbException e)
                {
                    Item errItem = e.ErrorItem;
                    if (errItem != null)
                    {
                        ReportItemError(errItem);
                    }
                    else
                    {
                        ShowMessage(e.Message, MessageType.Error);
                    }
                }
            }
        }

        return ResponseFunction;
    }
}
}

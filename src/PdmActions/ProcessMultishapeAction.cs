/*
 * Handles three multishape requests, chosen by the request's 'information' attribute.
 * SetMultishapeInfo writes an info string onto an existing PDM object and returns the updated
 * node. GetNewPartNumbers sends the root node and the path of child nodes to a configured server
 * method and returns the part numbers it produces. GetExistingMultishapeFiles lists the CAD files
 * related to a leaf node with their vault file data and read-only state. Any other value produces
 * a response with nothing added, and PwbExceptions raised while handling are shown to the user
 * instead of escaping.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.IOM;
using PwbServerAddin.Base;
using System.Xml;

#endregion

namespace PdmActions;

internal class ProcessMultishapeAction : CadSync.PdmAction
{
    public ProcessMultishapeAction(Innovator innovator, XmlElement callingMethodElem, CadSync.PdmSessionInfo requestObj, ref PwbArasCommon.TempFileWriter logFile)
        : base(innovator, callingMethodElem, requestObj, ref logFile)
    {
    }


    public override CadSync.ResponseStringInfo CreateResponse()
    {
        LogWriter.WriteLine("ProcessMultishape.PerformAction", true);

        // Only PwbException is caught here; other exception types, such as an ArgumentException
        // from a repeated attrsForCreate name, leave the method.
        try
        {
            // The 'name' attribute is only logged; branching depends solely on 'information',
            // compared case-sensitively.
            var instructionStr = RequestElement.GetAttribute("name");
            var contextStr = RequestElement.GetAttribute("information");
            LogWriter.WriteLine(
                "ProcessMultishape.PerformAction -> FunctionName:'" + instructionStr + "', Action:'" + contextStr +
                "'", true);

            var pscHandler = new XmlUtils();
            var xmlStr = RequestElement.OuterXml;
            LogWriter.WriteLine("ProcessMultishape.PerformAction -> XML:'" + xmlStr + "'", true);


            if (contextStr == "SetMultishapeInfo")
            {
                // The text of <infoString> is stored unchanged as the value of the configured
                // multishape info attribute.
                var mhInfoXmlNode = pscHandler.FindFirstChild(RequestElement, "infoString");
                var mhInfoXmlStr = mhInfoXmlNode.InnerText;
                LogWriter.WriteLine("ProcessMultishape.PerformAction -> 'infoString':'" + mhInfoXmlStr + "'", true);


                // Only a direct <o> child of the request is considered; when none exists a
                // PwbException is raised and the outer catch shows it as an error.
                var rootXmlNode = RequestElement.SelectSingleNode("o");
                if (rootXmlNode == null)
                {
                    throw new PwbArasCommon.PwbException(
                        "ProcessMultishape.PerformAction -> InputNode == null! Please contact your administrator.",
                        "");
                }

                var rootXmlElem = rootXmlNode as XmlElement;
                if (rootXmlElem == null)
                {
                    throw new PwbArasCommon.PwbException(
                        "ProcessMultishape.PerformAction -> InputElem == null! Please contact your administrator.",
                        "");
                }

                var pdmObj = new CadSync.VersionedItemInfo(rootXmlElem);
                var pdmClass = ClassNameMapper.GetMainClass(pdmObj.ClassName());
                // The object is fetched by id under its mapped main class, and RequireItem is
                // given a message naming that class for the case where it does not exist.
                var itemObj = Innovator.getItemById(pdmClass, pdmObj.ObjectId());
                ArasHelper.RequireItem(itemObj, "Object of type '" + pdmClass + "' does not exist.", null);
                var updatePdmObj = new Mappings.PdmObject2(Innovator, SessionInfo, ref itemObj, ref LogWriter);

                //* prepare attrsToBeUpdated: Multishape Info
                IDictionary<string, string> attrsToBeUpdated = new Dictionary<string, string>();
                attrsToBeUpdated.Add(SessionInfo.GetRequiredSessionValue("MultishapeInfoAttr"), mhInfoXmlStr);

                Item ebomResultItem;
                List<string> AttrsChanged;
                var updatedPdmObj = ((PdmNodeBase)updatePdmObj).LoadNode(attrsToBeUpdated, out ebomResultItem, out AttrsChanged, true, false);
                // An error result is reported but does not stop the branch, so the node returned
                // by LoadNode is still appended and logged.
                if (ebomResultItem.isError())
                {
                    ReportItemError(ebomResultItem);
                }

                ResponseBuilder.AppendNode(updatedPdmObj, ref ResponseElement);


                LogWriter.WriteLine(
                    "ProcessMultishape.PerformAction -> UpdatedPdmObj:'" + updatedPdmObj.CurrentItem().node.OuterXml + "'",
                    true);
                // The attribute names LoadNode reports as changed are written to the log only and
                // do not affect the response.
                foreach (var attrStr in AttrsChanged)
                {
                    LogWriter.WriteLine("ProcessMultishape.PerformAction -> Entry in AttrsChanged:'" + attrStr + "'",
                        true);
                }
            }
            else if (contextStr == "GetNewPartNumbers")
            {
                // The root node's four attributes are passed to the server method unchanged; a
                // missing attribute reads as an empty string.
                var rootNodeXmlElem = pscHandler.FindFirstChild(RequestElement, "rootNode");
                var rootNodePNStr = rootNodeXmlElem.GetAttribute("partNumber");
                var rootNodePtStr = rootNodeXmlElem.GetAttribute("partType");
                var rootNodePartIdStr = rootNodeXmlElem.GetAttribute("partItemId");
                var rootNodeCadIdStr = rootNodeXmlElem.GetAttribute("cadItemId");
                LogWriter.WriteLine(
                    "ProcessMultishape.PerformAction -> root node: '" + rootNodePNStr + "', '" + rootNodePtStr +
                    "', '" + rootNodePartIdStr + "', '" + rootNodeCadIdStr + "'", true);

                //* Get info about path to occurrence
                var pathToOccurrenceXmlElem = pscHandler.FindFirstChild(RequestElement, "pathToOccurrence");
                if (pathToOccurrenceXmlElem == null)
                {
                    throw new PwbArasCommon.PwbException(
                        "ProcessMultishape.PerformAction -> PathToOccurrenceXmlElem == null! Please contact your administrator.",
                        "");
                }

                // Each <node> under pathToOccurrence is one step of the path, handled in document
                // order, so the joined strings keep that order.
                var childNodeXmlList = pscHandler.FindChildElements(pathToOccurrenceXmlElem, "node");

                var childNodePartNumbersSb = new StringBuilder();
                var childNodePartTypesSb = new StringBuilder();
                var childNodePartIdsSb = new StringBuilder();
                var childNodeCadIdsSb = new StringBuilder();
                // Holds the attrsForCreate of the last child node that supplies non-empty ones,
                // because each such node replaces the previous item; it stays null when no node
                // supplies any.
                Item dlgAttrsDict = null;
                for (var j = 0; j < childNodeXmlList.Count; j++)
                {
                    var childPartNumberStr = childNodeXmlList[j].GetAttribute("partNumber");
                    var childPartTypeStr = childNodeXmlList[j].GetAttribute("partType");
                    var childPartIdStr = childNodeXmlList[j].GetAttribute("partItemId");
                    var childCadIdStr = childNodeXmlList[j].GetAttribute("cadItemId");
                    LogWriter.WriteLine(
                        "ProcessMultishape.PerformAction -> child node: '" + childPartNumberStr + "', '" +
                        childPartTypeStr + "', '" + childPartIdStr + "', '" + childCadIdStr + "'", true);

                    var attrsForCreateNode = pscHandler.FindFirstChild(childNodeXmlList[j], "attrsForCreate");
                    if (attrsForCreateNode != null && !string.IsNullOrEmpty(attrsForCreateNode.InnerText))
                    {
                        //* split attrs by comma ','
                        var attrsInfo = attrsForCreateNode.InnerText.Split(',');
                        var dataDictionary = new Dictionary<string, QueryResult>();
                        foreach (var attrStr in attrsInfo)
                        {
                            var valuesStr = attrStr.Split('=');
                            if (valuesStr.Length == 2 &&
                                !string.IsNullOrEmpty(valuesStr[0]) &&
                                !string.IsNullOrEmpty(valuesStr[1]))
                            {
                                // Dictionary.Add throws on a repeated name, e.g. "a=1,a=2".
                                dataDictionary.Add(valuesStr[0], new QueryResult(valuesStr[1]));
                            }
                        }

                        dlgAttrsDict =
                            ArasHelper.DialogAttrsDictionaryToItem(Innovator, dataDictionary);
                    }

                    childNodePartNumbersSb.Append(childPartNumberStr);
                    childNodePartTypesSb.Append(childPartTypeStr);
                    childNodePartIdsSb.Append(childPartIdStr);
                    childNodeCadIdsSb.Append(childCadIdStr);

                    // Separators go between entries only, so children P1, P2, P3 give "P1|P2|P3",
                    // a single child gives no '|' and an empty path gives empty strings. Each
                    // child appends to all four strings in the same step.
                    if (j < childNodeXmlList.Count - 1)
                    {
                        childNodePartNumbersSb.Append("|");
                        childNodePartTypesSb.Append("|");
                        childNodePartIdsSb.Append("|");
                        childNodeCadIdsSb.Append("|");
                    }
                }

                LogWriter.WriteLine("ProcessMultishape.PerformAction -> ChildNodePartNumbersStr:'" +
                             childNodePartNumbersSb + "'", true);
                LogWriter.WriteLine("ProcessMultishape.PerformAction -> ChildNodePartTypesStr:'" + childNodePartTypesSb +
                             "'", true);
                LogWriter.WriteLine("ProcessMultishape.PerformAction -> ChildNodePartIdsStr:'" + childNodePartIdsSb + "'",
                    true);
                LogWriter.WriteLine("ProcessMultishape.PerformAction -> ChildNodeCadIdsStr:'" + childNodeCadIdsSb + "'",
                    true);

                var scmMultishapeDefine = SessionInfo.GetDefineMultishapeMethod();
                // This uses the same IsNullOrEmpty check as the other configured-method lookups,
                // which throws when it reports true.
                if (ArasHelper.IsNullOrEmpty(scmMultishapeDefine))
                {
                    throw new PwbArasCommon.PwbException(
                        "The server method 'CustomMethod_DefineMultishape' is not defined. Please contact your administrator.",
                        "");
                }

                // All eight values go to the server method as properties, along with the session's
                // configuration name.
                var customMethodXItem = ArasHelper.CreateMethodItem(scmMultishapeDefine);
                customMethodXItem.setProperty("RootNodePartNumber", rootNodePNStr);
                customMethodXItem.setProperty("RootNodePartType", rootNodePtStr);
                customMethodXItem.setProperty("RootNodePartId", rootNodePartIdStr);
                customMethodXItem.setProperty("RootNodeCadId", rootNodeCadIdStr);
                customMethodXItem.setProperty("ChildNodePartNumbersStr", childNodePartNumbersSb.ToString());
                customMethodXItem.setProperty("ChildNodePartTypesStr", childNodePartTypesSb.ToString());
                customMethodXItem.setProperty("ChildNodePartIdsStr", childNodePartIdsSb.ToString());
                customMethodXItem.setProperty("ChildNodeCadIdsStr", childNodeCadIdsSb.ToString());

                if (dlgAttrsDict != null)
                {
                    customMethodXItem.setPropertyItem("attrsForCreate", dlgAttrsDict);
                }

                customMethodXItem.setProperty(SessionInfo.GetConfigurationItemNameKey(),
                    SessionInfo.GetSessionData().SessionState.Name);

                // Starts empty so that, if the call fails, the code below still runs against an
                // empty dictionary.
                IDictionary<string, string> customMethodResultDict = new Dictionary<string, string>();
                try
                {
                    var customMethodResultXItem = customMethodXItem.apply();
                    ArasHelper.RequireItem(customMethodResultXItem);
                    LogWriter.WriteLine("CustomMethodResultItem:'" + customMethodResultXItem + "'", true);
                    // The reply item becomes a name/value dictionary, from which
                    // ChildNodePartNumbers and the LogLines and UserLines entries are read below.
                    customMethodResultDict = ArasHelper.DialogAttrsItemToDictionary(customMethodResultXItem);
                }
                catch (Exception e)
                {
                    LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> caught exception:'" +
                                 e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);
                    // Only an exception whose message is exactly
                    // "Aras.Server.Core.ItemNotFoundException" becomes a "does not exist"
                    // PwbException, which the outer catch shows. Anything else, including a
                    // PwbException from RequireItem, is shown here and processing continues with
                    // the empty dictionary.
                    if (e.Message == "Aras.Server.Core.ItemNotFoundException")
                    {
                        throw new PwbArasCommon.PwbException(
                            "The server method '" + scmMultishapeDefine + "' does not exist.", "");
                    }

                    ShowMessage(e.Message, MessageType.Error);
                }

                // LogLines and UserLines are handled before the ChildNodePartNumbers check, so
                // they are processed even when that key is missing or the call failed.
                ProcessCustomMethodOutput(scmMultishapeDefine, customMethodResultDict, "LogLines",
                    CadSync.ModeI.First);
                ProcessCustomMethodOutput(scmMultishapeDefine, customMethodResultDict, "UserLines",
                    CadSync.ModeI.Second);

                var childNodePartNumbersKey = "ChildNodePartNumbers";
                // ShowMessage does not stop execution, so the method returns right after it when
                // the key is missing.
                if (!customMethodResultDict.ContainsKey(childNodePartNumbersKey))
                {
                    ShowMessage("The custom server method '" + scmMultishapeDefine + "' does not return '" + childNodePartNumbersKey +
                        "'. Please contact your administrator", MessageType.Error);
                    return ResponseFunction;
                }

                // The value is taken as one string and returned, unsplit and unchecked, as the
                // text of a <childNodePartNumbers> element under the response element.
                var childNodePartNumbersStr = customMethodResultDict[childNodePartNumbersKey];

                LogWriter.WriteLine("ResultStringValue:'" + childNodePartNumbersStr + "'", true);

                var childNodePartNumbersXElem = ResponseDocument.CreateElement("childNodePartNumbers");
                ResponseElement.AppendChild(childNodePartNumbersXElem);

                var textNode = ResponseDocument.CreateTextNode(childNodePartNumbersStr);
                childNodePartNumbersXElem.AppendChild(textNode);
            }
            else if (contextStr == "GetExistingMultishapeFiles")
            {
                // Only partNumber and cadItemId are read from <leafNode>. The part number appears
                // only in log and error text, while cadItemId becomes the source_id of the file
                // relationship query.
                var leafNodeXmlElem = pscHandler.FindFirstChild(RequestElement, "leafNode");
                var leafNodePNStr = leafNodeXmlElem.GetAttribute("partNumber");
                var leafNodeCadIdStr = leafNodeXmlElem.GetAttribute("cadItemId");
                LogWriter.WriteLine(
                    "ProcessMultishape.PerformAction -> Leaf node: '" + leafNodePNStr + "', '" + leafNodeCadIdStr +
                    "'", true);

                var fileIdPropStr = SessionInfo.GetCadFilesRelatedItemAttr();
                var isReadOnlyPropStr = SessionInfo.GetCadFilesStateAttr();
                var readOnlyLockStr = SessionInfo.GetCadFilesReadOnlyState();
                var fileClassificationPropStr = SessionInfo.GetCadFilesClassificationAttr();
                var fileCommentsPropStr = SessionInfo.GetCadFilesCommentsAttr();
                // The select list names the state, classification and comments properties and
                // expands the file property with (*), e.g. configured names S, C, M and F give
                // "S,C,M,F(*)".
                var selectStr = isReadOnlyPropStr + "," + fileClassificationPropStr + "," + fileCommentsPropStr +
                                ",";
                selectStr = selectStr + fileIdPropStr + "(*)";

                // Gets the relationships of the configured CAD-file type whose source_id is the
                // leaf's CAD item id.
                var i_fileXItem = Innovator.newItem(SessionInfo.GetCadFilesRelation(), "get");
                i_fileXItem.setAttribute("select", selectStr);
                i_fileXItem.setProperty("source_id", leafNodeCadIdStr);
                var multishapeFilesXItem = i_fileXItem.apply();

                ArasHelper.RequireItem(multishapeFilesXItem, "Failed to get CADFiles of " + leafNodePNStr, null);

                // Both branches emit one <t> element per file with the same five attributes; the
                // else branch covers a reply holding a single item, which is not a collection.
                if (multishapeFilesXItem.isCollection())
                {
                    for (var j = 0; j < multishapeFilesXItem.getItemCount(); j++)
                    {
                        var fileXItem = multishapeFilesXItem.getItemByIndex(j);
                        ArasHelper.RequireItem(fileXItem);
                        // The file property holds the vault file item expanded by the (*) select.
                        // Its id and filename go on the <t> element, while classification and
                        // comments come from the relationship itself.
                        var vaultFileXItem = fileXItem.getPropertyItem(fileIdPropStr);
                        ArasHelper.RequireItem(vaultFileXItem);

                        var multishapeFileXElem = ResponseDocument.CreateElement("t");
                        ResponseElement.AppendChild(multishapeFileXElem);
                        multishapeFileXElem.SetAttribute("FileId", vaultFileXItem.getID());
                        multishapeFileXElem.SetAttribute("filename", vaultFileXItem.getProperty("filename", ""));
                        multishapeFileXElem.SetAttribute("classification",
                            fileXItem.getProperty(fileClassificationPropStr, ""));
                        multishapeFileXElem.SetAttribute("comments",
                            fileXItem.getProperty(fileCommentsPropStr, ""));
                        // IsReadOnly is "true" only when the state property equals the configured
                        // read-only state string exactly.
                        var readOnlyLockOpenedInVaultStr = fileXItem.getProperty(isReadOnlyPropStr, "") == readOnlyLockStr ? "true" : "false";
                        multishapeFileXElem.SetAttribute("IsReadOnly", readOnlyLockOpenedInVaultStr);
                    }
                }
                else
                {
                    var vaultFileXItem = multishapeFilesXItem.getPropertyItem(fileIdPropStr);
                    ArasHelper.RequireItem(vaultFileXItem);

                    var multishapeFileXElem = ResponseDocument.CreateElement("t");
                    ResponseElement.AppendChild(multishapeFileXElem);
                    multishapeFileXElem.SetAttribute("FileId", vaultFileXItem.getID());
                    multishapeFileXElem.SetAttribute("filename", vaultFileXItem.getProperty("filename", ""));
                    multishapeFileXElem.SetAttribute("classification",
                        multishapeFilesXItem.getProperty(fileClassificationPropStr, ""));
                    multishapeFileXElem.SetAttribute("comments",
                        multishapeFilesXItem.getProperty(fileCommentsPropStr, ""));
                        var readOnlyLockOpenedInVaultStr = multishapeFilesXItem.getProperty(isReadOnlyPropStr, "") == readOnlyLockStr ? "true" : "false";
                        multishapeFileXElem.SetAttribute("IsReadOnly", readOnlyLockOpenedInVaultStr);
                }
            }
        }
        catch (PwbArasCommon.PwbException e)
        {
            var resultItem = e.ErrorItem;
            if (resultItem != null)
            {
                ReportItemError(resultItem);
            }
            else
            {
                ShowMessage(e.Message, MessageType.Error);
            }
        }

        return ResponseFunction;
    }
}

/*
 * Handles a request that names a server method as "type|methodname" and calls it through an Aras
 * method item. The request type decides the mode: a context action, a dialog update, a node-list
 * info request, or a script API call. First, any server API input, dialogs and input items are
 * written into the session info. Object and relation nodes are then collected, and the method is
 * called once per node or once for all of them. In some modes each item is re-read afterwards and
 * appended to the response. After every call, the output dialogs stored under each dialog key are
 * added to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;
using PwbServerAddin.PwbApi;
using CadSync;
using Mappings;

namespace PdmActions
{
    /// <summary>
    /// This class is used to implement the call of server side methods with a specific type and name.
    /// </summary>
    internal class ServerMethodAction : PdmAction
    {
        /// <summary>
        /// This is the constructor for instances of this class.
        /// </summary>
        /// <param name="inputInnovator">the name says it all.</param>
        /// <param name="methodNode">the name says it all.</param>
        /// <param name="applData">the session information.</param>
        /// <param name="logWriter">the name says it all.</param>
        public ServerMethodAction(Innovator inputInnovator, XmlElement methodNode, PdmSessionInfo applData, ref TempFileWriter logWriter)
            : base(inputInnovator, methodNode, applData, ref logWriter)
        { }

        /// <summary>
        ///  This method performs the call of the server side method that was specified in the arguments of the method. 
        /// </summary>
        /// <returns></returns>
        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("CallServerMethod.PerformAction", true);
            LogWriter.WriteLine("CallServerMethod.PerformAction -> cadClient:'" + SessionInfo.GetCadClient() + "'", true);

            // --------------------------------------------------
            // get input information
            // --------------------------------------------------
            string[] requestInformationArray = this.RequestElement.GetAttribute("information").Split('|');
            // For example, "MethodType-ContextAction|MyMethod" splits into two entries. A missing
            // information attribute yields "", which splits into one entry and is rejected here,
            // as is any value with extra "|" separators.
            if (requestInformationArray.Length != 2)
            {
                throw new PwbResponseException("CallServerMethod.PerformAction-> (RequestInformationArray.Length == " + requestInformationArray.Length.ToString() + ") != 2 !");
            }

            // 1. get 'type' attribute
            string inputType = requestInformationArray[0];
            // IsNullOrEmpty is used here as the emptiness check: a true result rejects the
            // request with a "MethodType is empty" error.
            if (ArasHelper.IsNullOrEmpty(inputType))
            {
                throw new PwbArasCommon.PwbException("CallServerMethod.PerformAction -> MethodType is empty!", "");
            }
            LogWriter.WriteLine("CallServerMethod.PerformAction -> MethodType:'" + inputType + "'", true);

            // The comparisons are exact and case-sensitive. An unmatched type leaves Invalid,
            // which none of the branches below handles, so no method is called and the response is
            // returned as it is.
            ModeA serverMethodType = ModeA.Invalid;
            if (inputType.Equals("MethodType-ContextAction"))
            {
                serverMethodType = ModeA.None;
            }
            else if (inputType.Equals("MethodType-DialogUpdate"))
            {
                serverMethodType = ModeA.Primary;
            }
            else if (inputType.Equals("MethodType-NodelistInfo"))
            {
                serverMethodType = ModeA.Secondary;
            }
            else if (inputType.Equals("MethodType-SkriptApi"))
            {
                serverMethodType = ModeA.Tertiary;
            }

            // 2. get 'methodname' attribute
            string inputMethodName = requestInformationArray[1];
            // Only the part before the first ':' is used as the method name. For example,
            // "MyMethod:a:b" gives three entries and the name "MyMethod"; the other entries are
            // only logged.
            string[] inputMethodInfoArr = inputMethodName.Split(':');
            LogWriter.WriteLine("CallServerMethod.PerformAction -> methodInfo:'" + inputMethodName + "' (" + inputMethodInfoArr.Length + ") entries.", true);
            string methodName = inputMethodInfoArr[0];
            if (ArasHelper.IsNullOrEmpty(methodName))
            {
                throw new PwbArasCommon.PwbException("CallServerMethod.PerformAction -> MethodName is empty!", "");
            }
            LogWriter.WriteLine("CallServerMethod.PerformAction -> MethodName:'" + methodName + "'", true);

            // --------------------------------------------------
            // store input dictionary values
            // --------------------------------------------------
            string dynDlgKey = "";
            // 1. server API input
            XmlNode serverApiInputNode = this.RequestElement.SelectSingleNode(ServerApiData.ServerApiInput.ToString());
            // The server API input is optional. Each child it contains is written into the session
            // before any server method of this request is called.
            if (serverApiInputNode != null)
            {
                // getting the modified cad models ...
                XmlNode modifiedCadsNode = serverApiInputNode.SelectSingleNode(ApiCommSlot.ModifiedCadModels.ToString());
                if (modifiedCadsNode != null)
                {
                    StoreApiInfo(ApiCommSlot.Default.ToString(), ApiCommSlot.ModifiedCadModels.ToString(), modifiedCadsNode);
                }
                // getting the active cad model ...
                XmlNode currentCadNode = serverApiInputNode.SelectSingleNode(ApiCommSlot.ActiveCadModel.ToString());
                if (currentCadNode != null)
                {
                    StoreApiInfo(ApiCommSlot.Default.ToString(), ApiCommSlot.ActiveCadModel.ToString(), currentCadNode);
                }
                // getting the client settings
                XmlNode clientSettingsNode = serverApiInputNode.SelectSingleNode(ApiCommSlot.Settings.ToString());
                if (clientSettingsNode != null)
                {
                    StoreClientSettings(clientSettingsNode);
                }
                // getting and storing the custom server method parameters ...
                XmlNode logDataNode = serverApiInputNode.SelectSingleNode(SessionInfo.CustomServerMethodParametersKey());
                if (logDataNode != null)
                {
                    // The custom parameters node is kept whole, as one item string under the
                    // configured key in the default slot.
                    String logDataInfoStr = ArasHelper.XmlElemToInnovItemString(logDataNode as XmlElement);
                    SessionInfo.SetServerApiValue(ServerApiData.ServerApiInput.ToString(), ApiCommSlot.Default.ToString(), SessionInfo.CustomServerMethodParametersKey(), logDataInfoStr);
                    XmlQuery.ReadAttributes(logDataNode, null, null, false);
                }
            }

            // 2. process multiple nodes as list?
            string processMultipleNodesStr = "ProcessMultipleNodes";
            Dictionary<string, string> dialogAttrDict = new Dictionary<string, string>();
            // Context action mode: the ProcessMultipleNodes attribute decides between one call for
            // all nodes and one call per node.
            if (serverMethodType == ModeA.None)
            {
                string processMultipleNodesValue = this.RequestElement.GetAttribute(processMultipleNodesStr);
                if (!ArasHelper.IsNullOrEmpty(processMultipleNodesValue))
                {
                    dialogAttrDict.Add(processMultipleNodesStr, processMultipleNodesValue);
                }
                LogWriter.WriteLine("CallServerMethod.PerformAction -> ProcessMultipleNodesStr:'" + processMultipleNodesStr + "'", true);

                string processMultipleNodes = "";
                if (dialogAttrDict.ContainsKey(processMultipleNodesStr))
                {
                    processMultipleNodes = dialogAttrDict[processMultipleNodesStr];
                }
                LogWriter.WriteLine("CallServerMethod.PerformAction -> ProcessMultipleNodesInServerMethod:'" + processMultipleNodes + "'", true);
                // Only the exact lowercase string "true" enables the single combined call. "True",
                // "1" or a missing attribute give one call per node.
                bool processMultipleNodesInServerMethod = processMultipleNodes.Equals("true");

                XmlNodeList objectsToProcess_Object = this.RequestElement.SelectNodes("o");
                // Object nodes are handled before relation nodes. Each group gets its own method
                // call or calls, and each group's re-read items are appended to the response.
                this.ProcessNodes(methodName, objectsToProcess_Object, true, processMultipleNodesInServerMethod);

                XmlNodeList objectsToProcess_Relationship = this.RequestElement.SelectNodes("r");
                this.ProcessNodes(methodName, objectsToProcess_Relationship, false, processMultipleNodesInServerMethod);
            }
            else if (serverMethodType == ModeA.Primary)
            {
                // Each dialog is stored under its own key. Dialogs without a key all share the
                // empty key, so a later one overwrites the data of an earlier one.
                foreach (XmlNode dialogNode in this.RequestElement.SelectNodes("d"))
                {
                    StoreDialogData(dialogNode, out string dialogAttributesStr, out string dialogAttributeTypesStr, out string generalDialogInfoStr, out dynDlgKey);
                    // store dialog in multi dict
                    SessionInfo.SetServerApiValue(ServerApiData.DialogData.ToString(), dynDlgKey, "DialogAttributes", dialogAttributesStr);
                    SessionInfo.SetServerApiValue(ServerApiData.DialogData.ToString(), dynDlgKey, "DialogAttributeTypes", dialogAttributeTypesStr);
                    SessionInfo.SetServerApiValue(ServerApiData.DialogData.ToString(), dynDlgKey, "GeneralDialogInfo", generalDialogInfoStr);
                }

                string objectAttributesStr = "";
                XmlNodeList objectNodes = this.RequestElement.SelectNodes("o");
                if (objectNodes.Count > 0)
                {
                    // Only the first object node feeds ObjectAttributes. Any further object nodes
                    // are only counted in the log.
                    if (objectNodes.Count > 1)
                    {
                        LogWriter.WriteLine("CallServerMethod.PerformAction -> " + objectNodes.Count + " objects found, only the first will be processed!", true);
                    }
                    XmlNode objectNode = objectNodes[0];
                    StoreBasicPdmObjectInformation(objectNode, out objectAttributesStr);
                }

                // store corresponding PDM object if available
                StoreImportantInputItem(InputItem.CorrespondingPdmObj);
                StoreImportantInputItem(InputItem.DuplicateSourceFile);
                StoreImportantInputItem(InputItem.DuplicateSourcePart);

                // The BOM parts are stored under their item ID, so two nodes that resolve to the
                // same ID leave only the last one.
                XmlNodeList bomPartNodes = this.RequestElement.SelectNodes(InputItemList.BomPartsInSession.ToString() + "/o");
                LogWriter.WriteLine("bomPartNodes.Count:" + bomPartNodes.Count, true);
                foreach (XmlNode bomPartNode in bomPartNodes)
                {
                    IDictionary<string, string> partBomAttributeDict = XmlQuery.ReadAttributes(bomPartNode, null, LogWriter, true);
                    Item bomPartItem = ArasHelper.DialogAttrsDictionaryToItem(Innovator, partBomAttributeDict);

                    SessionInfo.SetServerApiValue(ServerApiData.InputItemListData.ToString(), InputItemList.BomPartsInSession.ToString(), bomPartItem.getID(), bomPartItem.ToString());
                }

                // In dialog update mode the method is called once, with empty ID, type and
                // classification. Only the first object's attributes are passed in.
                this.CallCustomMethodInternal(methodName, "", "", "", "", "", objectAttributesStr, "");
            }
            else if (serverMethodType == ModeA.Secondary)
            {
                XmlNodeList objectsToProcess_Object = this.RequestElement.SelectNodes("o");
                XmlNodeList objectsToProcess_Dialog = this.RequestElement.SelectNodes("d");
                // Node-list info mode passes returnNodes as false. The method is called for the
                // objects, but no items are re-read or appended, and dialog nodes are matched to
                // object nodes by position.
                this.ProcessNodes(methodName, objectsToProcess_Object, true, false, false, objectsToProcess_Dialog);
            }
            else if (serverMethodType == ModeA.Tertiary)
            {
                // store dialog in multi dict
                IDictionary<string, string> inputAttributeDict = XmlQuery.ReadAttributes(this.RequestElement, null, null, false);
                string inputAttributeStr = ArasHelper.SerializeDictionary(inputAttributeDict, "|", "=", "", "");
                LogWriter.WriteLine("CallServerMethod.PerformAction -> MethodName Skript API:'" + methodName + "'", true);
                LogWriter.WriteLine("CallServerMethod.PerformAction -> AttrStr:'" + inputAttributeStr + "'", true);
                this.CallCustomMethodInternal(methodName, "", "", "", "", "", "", inputAttributeStr);
            }

            // The response holds only what the calls and the re-read nodes appended. In the
            // Invalid case it is returned untouched.
            return ResponseFunction;
        }

        /// <summary>
        ///  This method stores the pairs of CAD model and PDM object found below the given container node.
        /// </summary>
        /// <param name="parentSlotName"></param>
        /// <param name="currSlotName"></param>
        /// <param name="containerNode"></param>
        private void StoreApiInfo(string parentSlotName, string currSlotName, XmlNode containerNode)
        {
            // Each "o" child of the container becomes one entry holding its CadModel and PdmObject
            // item strings. The entry is serialized with the "@@@@" and "@@@" separators, the
            // entries are joined with "@@@@@", and the result goes into the given slot.
            List<string> outInfo = new List<string>();

            foreach (XmlElement apiInfoNode in XmlQuery.FindChildElements(containerNode as XmlElement, "o"))
            {
                Dictionary<string, string> itemDict = new Dictionary<string, string>();

                XmlElement cadModelNode = XmlQuery.FindFirstChild(apiInfoNode, "o", "name", ApiDef.CadModel.ToString());
                string cadModelInfo = ArasHelper.XmlElemToInnovItemString(cadModelNode);
                itemDict.Add(ApiDef.CadModel.ToString(), cadModelInfo);

                XmlElement pdmObjectNode = XmlQuery.FindFirstChild(apiInfoNode, "o", "name", ApiDef.PdmObject.ToString());
                string pdmObjectInfo = ArasHelper.XmlElemToInnovItemString(pdmObjectNode);
                itemDict.Add(ApiDef.PdmObject.ToString(), pdmObjectInfo);

                outInfo.Add(ArasHelper.SerializeDictionary(itemDict, "@@@@", "@@@", "", ""));
            }
            string itemDictStr = ArasHelper.JoinList(outInfo, "@@@@@");

            SessionInfo.SetServerApiValue(ServerApiData.ServerApiInput.ToString(), parentSlotName, currSlotName, itemDictStr);
        }

        /// <summary>
        ///  This method stores the information related to the CAD client settings.
        /// </summary>
        /// <param name="clientSettingsNode">input node</param>
        private void StoreClientSettings(XmlNode clientSettingsNode)
        {
            // outInfo only ever holds one entry here, so the join returns that serialized
            // dictionary unchanged.
            List<string> outInfo = new List<string>();

            XmlElement clientSettingsElem = (clientSettingsNode as XmlElement);
            Dictionary<string, string> itemDict = new Dictionary<string, string>();
            // The four setting groups are looked up in a fixed order. A group missing from the
            // node is left out of the dictionary instead of being stored empty.
            this.StoreNextClientSettingInfo(clientSettingsElem, ApiDef.ClientSettings.ToString(), itemDict);
            this.StoreNextClientSettingInfo(clientSettingsElem, ApiDef.CustomClientSettings.ToString(), itemDict);
            this.StoreNextClientSettingInfo(clientSettingsElem, ApiDef.PdmUpdateSettings.ToString(), itemDict);
            this.StoreNextClientSettingInfo(clientSettingsElem, ApiDef.CustomPdmUpdateSettings.ToString(), itemDict);
            outInfo.Add(ArasHelper.SerializeDictionary(itemDict, "@@@@", "@@@", "", ""));

            string itemDictStr = ArasHelper.JoinList(outInfo, "@@@@@");

            SessionInfo.SetServerApiValue(ServerApiData.ServerApiInput.ToString(), ApiCommSlot.Default.ToString(), ApiCommSlot.Settings.ToString(), itemDictStr);
        }

        /// <summary>
        ///  This method stores an single setting item within a client settings node.
        /// </summary>
        /// <param name="clientSettingNode">input node, e.g. PdmUpdateSettings</param>
        /// <param name="setting">setting string</param>
        /// <param name="settingsDictionary">dictionary to store the setting item</param>
        private void StoreNextClientSettingInfo(XmlElement clientSettingNode, String setting, Dictionary<string, string> settingsDictionary)
        {
            XmlElement settingNode = XmlQuery.FindFirstChild(clientSettingNode, "o", "name", setting);
            if (settingNode != null)
            {
                string settingNodeInfo = ArasHelper.XmlElemToInnovItemString(settingNode);
                settingsDictionary.Add(setting, settingNodeInfo);
            }
        }

        /// <summary>
        /// The enum value's name is used both as the slot and as the key, so each input item holds
        /// at most one stored item string.
        /// </summary>
        private void StoreImportantInputItem(InputItem inputItem)
        {
            XmlNodeList correspondingPdmNodes = this.RequestElement.SelectNodes(inputItem.ToString() + "/o");
            LogWriter.WriteLine("correspondingPdmNodes.Count:" + correspondingPdmNodes.Count, true);
            if (correspondingPdmNodes.Count > 0)
            {
                XmlNode correspondingPdmNode = correspondingPdmNodes[0];
                IDictionary<string, string> correspondingPdmDict = XmlQuery.ReadAttributes(correspondingPdmNode, null, LogWriter, false);

                Item correspondingPdmItem = ArasHelper.DialogAttrsDictionaryToItem(Innovator, correspondingPdmDict);

                SessionInfo.SetServerApiValue(ServerApiData.InputItemData.ToString(), inputItem.ToString(), inputItem.ToString(), correspondingPdmItem.ToString());
            }
        }

        /// <summary>
        ///  This method calls the server method for the given nodes and optionally returns the processed items.
        /// </summary>
        private void ProcessNodes(string methodName, XmlNodeList nodes, bool isObject, bool processMultipleNodesInServerMethod, bool returnNodes = true, XmlNodeList dialogNodes = null)
        {
            // Node information is gathered before the call, because relations are checked
            // afterwards against their pre-call source and related IDs.
            List<NodeInfo> nodeInfoList = this.CollectNodeListInformation(nodes, isObject);
            if (nodeInfoList.Count > 0)
            {
                this.CallCustomMethod(methodName, nodeInfoList, processMultipleNodesInServerMethod, nodes, dialogNodes);
            }
            if (!returnNodes)
            {
                return;
            }

            foreach (NodeInfo nodeInfo in nodeInfoList)
            {
                // The item is fetched again after the method call, so the response reflects any
                // changes the server method made.
                Item item = Innovator.getItemById(nodeInfo.ItemType, nodeInfo.ObjectId);
                try
                {
                    ArasHelper.RequireItem(item, "ProcessNodes: Object of type " + nodeInfo.ItemType + " does not exist.", null);
                }
                catch (Exception ex)
                {
                    LogWriter.WriteLine("CallServerMethod.ProcessNodes -> caught exception:'" + ex.Message + "'", true);
                    this.ShowMessage("Item of type '" + nodeInfo.ItemType + "' does not exist !", MessageType.Error);
                    continue;
                }

                if (isObject)
                {
                    PdmObject2 pdmObject = new PdmObject2(Innovator, this.GetSessionInfo2(), ref item, ref LogWriter);
                    LogWriter.WriteLine("CallServerMethod.ProcessNodes -> PDM attributes after method call:", true);
                    ((PdmNodeBase)pdmObject).PrintAttributes();
                    ResponseBuilder.AppendNode(pdmObject, ref ResponseElement);
                }
                else
                {
                    PdmRelation pdmRelation = new PdmRelation(Innovator, this.GetSessionInfo2(), item, true, ref LogWriter, "*", "*");
                    LogWriter.WriteLine("CallServerMethod.ProcessNodes -> PDM attributes after method call:", true);
                    ((PdmNodeBase)pdmRelation).PrintAttributes();
                    string leftId = item.getProperty("source_id");
                    string rightId = item.getProperty("related_id");
                    LogWriter.WriteLine("CallServerMethod.ProcessNodes -> relation left and right IDs after method call:'" + leftId + "'<->'" + rightId + "'", true);
                    // A relation is returned only if its source is unchanged and its related ID is
                    // either null or the same as before the call. A relation that the method moved
                    // to another related item is left out.
                    if (rightId == null && leftId.Equals(nodeInfo.LeftId))
                    {
                        LogWriter.WriteLine("CallServerMethod.ProcessNodes -> left IDs match, (NodeInfo.RightIdBeforeCall:'" + nodeInfo.RightIdBeforeCall + "'), returning relation item", true);
                        ResponseBuilder.AppendNode(pdmRelation, ref ResponseElement);
                    }
                    else if (leftId.Equals(nodeInfo.LeftId) && rightId.Equals(nodeInfo.RightIdBeforeCall))
                    {
                        LogWriter.WriteLine("CallServerMethod.ProcessNodes -> left and right IDs match, returning relation item", true);
                        ResponseBuilder.AppendNode(pdmRelation, ref ResponseElement);
                    }
                    else
                    {
                        LogWriter.WriteLine("CallServerMethod.ProcessNodes -> left and right IDs do NOT match, not returning relation item !", true);
                    }
                }
            }
        }

        /// <summary>
        ///  This method collects the identifying information of the given object or relation nodes.
        /// </summary>
        private List<NodeInfo> CollectNodeListInformation(XmlNodeList nodes, bool isObject)
        {
            List<NodeInfo> nodeInfoList = new List<NodeInfo>();
            foreach (XmlNode node in nodes)
            {
                // Each node is identified by its OBID and Class attributes. The class is mapped to
                // its main class before the lookup.
                string objectId = XmlQuery.GetSingleNodeValue(node, "a[@name=\"OBID\"]");
                LogWriter.WriteLine("CallServerMethod.CollectNodeListInformation: OBID=[" + objectId + "]", true);
                string pdmClass = XmlQuery.GetSingleNodeValue(node, "a[@name=\"Class\"]");
                pdmClass = ClassNameMapper.GetMainClass(pdmClass);
                LogWriter.WriteLine("CallServerMethod.CollectNodeListInformation: PdmClass=[" + pdmClass + "]", true);
                // The outer handler catches only PwbException and reports it for this node, with
                // its error item if one exists. Other exception types leave the method.
                try
                {
                    Item item = Innovator.getItemById(pdmClass, objectId);
                    try
                    {
                        ArasHelper.RequireItem(item, "Object of type " + pdmClass + " does not exist.", null);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLine("CallServerMethod.CollectNodeListInformation -> caught exception:'" + ex.Message + "'", true);
                        this.ShowMessage("Item of type '" + pdmClass + "' does not exist !", MessageType.Error);
                        // A missing item skips the node. Because the node is then absent from the
                        // list, list positions no longer match the request nodes.
                        continue;
                    }

                    PdmNodeBase pdmNode = null;
                    if (isObject)
                    {
                        pdmNode = new PdmObject2(Innovator, this.GetSessionInfo2(), ref item, ref LogWriter);
                    }
                    else
                    {
                        pdmNode = new PdmRelation(Innovator, this.GetSessionInfo2(), item, true, ref LogWriter, "*", "*");
                    }
                    LogWriter.WriteLine("CallServerMethod.CollectNodeListInformation -> PDM attributes before method call:", true);
                    pdmNode.PrintAttributes();

                    // Objects keep empty left and right IDs. Only relations record their source_id
                    // and related_id before the call.
                    string leftId = "";
                    string rightId = "";
                    if (!isObject)
                    {
                        leftId = item.getProperty("source_id");
                        rightId = item.getProperty("related_id");
                        LogWriter.WriteLine("CallServerMethod.ProcessNode -> relation left and right IDs before method call:'" + leftId + "'<->'" + rightId + "'", true);
                    }

                    NodeInfo nodeInfo = new NodeInfo();
                    nodeInfo.ObjectId = objectId;
                    nodeInfo.ItemType = pdmClass;
                    nodeInfo.Classification = item.getProperty("classification");
                    // Dialog attributes come from the node's own "d" child. If there is none,
                    // StoreDialogData gets null and yields the item string of an empty dictionary.
                    XmlNode dialogNode = node.SelectSingleNode("d");
                    this.StoreBasicPdmObjectInformation(dialogNode, out nodeInfo.DialogAttr);
                    LogWriter.WriteLine("CallServerMethod.CollectNodeListInformation -> NodeInfo.DialogAttr:'" + nodeInfo.DialogAttr + "'", true);
                    nodeInfo.LeftId = leftId;
                    nodeInfo.RightIdBeforeCall = rightId;
                    nodeInfoList.Add(nodeInfo);
                }
                catch (PwbArasCommon.PwbException ex)
                {
                    Item errorItem = ex.ErrorItem;
                    if (errorItem != null)
                    {
                        base.ReportItemError(errorItem);
                    }
                    else
                    {
                        this.ShowMessage(ex.Message, MessageType.Error);
                    }
                }
            }
            return nodeInfoList;
        }

        /// <summary>
        ///  This method converts the attributes of the given node to an item string.
        /// </summary>
        private void StoreBasicPdmObjectInformation(XmlNode node, out string attributesStr)
        {
            // Only the attribute string is wanted here, so the type, general info and key outputs
            // are discarded.
            string attributeTypesStr, generalInfoStr, dynDlgKey;
            this.StoreDialogData(node, out attributesStr, out attributeTypesStr, out generalInfoStr, out dynDlgKey);
        }

        /// <summary>
        ///  This method converts the attributes, attribute types and general information of a dialog node to item strings.
        /// </summary>
        private void StoreDialogData(XmlNode dialogNode, out string dialogAttributesStr, out string dialogAttributeTypesStr, out string generalDialogInfoStr, out string dynDlgKey)
        {
            // The key stays empty unless the dialog element has a non-empty key attribute. With a
            // null node both dictionaries stay empty, but all three strings are still built.
            dynDlgKey = "";
            IDictionary<string, string> dialogAttrDict = null;
            IDictionary<string, string> dialogAttrTypeDict = new Dictionary<string, string>();
            if (dialogNode != null)
            {
                dialogAttrDict = XmlQuery.ReadAttributes(dialogNode, dialogAttrTypeDict, null, false);
            }
            else
            {
                dialogAttrDict = new Dictionary<string, string>();
            }
            dialogAttributesStr = ArasHelper.DialogAttrsDictionaryToItem(Innovator, dialogAttrDict).ToString();
            dialogAttributeTypesStr = ArasHelper.DialogAttrsDictionaryToItem(Innovator, dialogAttrTypeDict).ToString();

            IDictionary<string, string> generalInfoDict = new Dictionary<string, string>();
            // The general info holds the key plus six fixed attributes, each added only when
            // non-empty. A non-element node gives an empty dictionary.
            XmlElement dialogElem = dialogNode as XmlElement;
            if (dialogElem != null)
            {
                string key = dialogElem.GetAttribute("key");
                if (!string.IsNullOrEmpty(key))
                {
                    generalInfoDict.Add("key", key);
                    dynDlgKey = key;
                }
                foreach (string attrName in new string[] { "class", "form", "changedAttr", "newAttrVal", "action", "actionData" })
                {
                    string attrValue = dialogElem.GetAttribute(attrName);
                    if (!string.IsNullOrEmpty(attrValue))
                    {
                        generalInfoDict.Add(attrName, attrValue);
                    }
                }
            }
            generalDialogInfoStr = ArasHelper.DialogAttrsDictionaryToItem(Innovator, generalInfoDict).ToString();
        }

        /// <summary>
        ///  This method calls the server method either once for all nodes or once per node.
        /// </summary>
        private void CallCustomMethod(string methodName, List<NodeInfo> nodeInfoList, bool processMultipleNodesInServerMethod, XmlNodeList objectNodes, XmlNodeList dialogNodes)
        {
            if (nodeInfoList.Count == 0)
            {
                return;
            }
            // Object and dialog attributes are sent only when no node was dropped. For example,
            // with three "o" nodes of which one is missing, two entries remain, the counts differ,
            // and every call gets empty object and dialog attributes.
            bool nodeCountMatches = objectNodes.Count == nodeInfoList.Count;

            if (processMultipleNodesInServerMethod)
            {
                // In combined mode the node values are joined with "|" in list order. For example,
                // nodes A (Part) and B (CAD) give Id "A|B" and Type "Part|CAD", and the
                // classifications and dialog attributes are joined the same way.
                string ids = string.Join("|", nodeInfoList.Select(n => n.ObjectId));
                string types = string.Join("|", nodeInfoList.Select(n => n.ItemType));
                string classifications = string.Join("|", nodeInfoList.Select(n => n.Classification));
                string dialogAttrs = string.Join("|", nodeInfoList.Select(n => n.DialogAttr));
                this.CallCustomMethodInternal(methodName, ids, types, classifications, dialogAttrs, "", "", "");
                return;
            }

            for (int index = 0; index < nodeInfoList.Count; index++)
            {
                NodeInfo nodeInfo = nodeInfoList[index];
                string objectAttributes = "";
                string dialogAttributes = "";
                if (nodeCountMatches)
                {
                    XmlNode objectNode = objectNodes[index];
                    if (dialogNodes != null)
                    {
                        // XmlNodeList's indexer returns null past the end, so a shorter dialog
                        // list yields empty dialog attributes rather than an error.
                        XmlNode dialogNode = dialogNodes[index];
                        this.StoreBasicPdmObjectInformation(dialogNode, out dialogAttributes);
                    }
                    this.StoreBasicPdmObjectInformation(objectNode, out objectAttributes);
                }
                // In per-node mode the dialog attribute types are always sent empty, and each node
                // triggers its own output dialog pass.
                this.CallCustomMethodInternal(methodName, nodeInfo.ObjectId, nodeInfo.ItemType, nodeInfo.Classification, nodeInfo.DialogAttr, "", objectAttributes, dialogAttributes);
            }
        }

        /// <summary>
        ///  This method builds the method item, applies it and processes its result and the output dialogs.
        /// </summary>
        private void CallCustomMethodInternal(string methodName, string id, string type, string classification, string dialogAttrString, string dialogAttrTypesString, string objectAttributes = "", string attributes = "")
        {
            LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> calling '" + methodName + "' with '" + type + "'/'" + id + "' / '" + classification + "'", true);
            if (!ArasHelper.IsNullOrEmpty(dialogAttrString))
            {
                LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> InputDialogAttrString:'" + dialogAttrString + "'", true);
            }
            if (!ArasHelper.IsNullOrEmpty(dialogAttrTypesString))
            {
                LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> InputDialogAttrTypesString:'" + dialogAttrTypesString + "'", true);
            }

            // The fixed properties are set first. Custom parameters and API inputs with the same
            // names overwrite them, and API inputs set later also overwrite custom parameters.
            Item methodItem = ArasHelper.CreateMethodItem(methodName);
            methodItem.setProperty("Type", type);
            methodItem.setProperty("Id", id);
            methodItem.setProperty("Classification", classification);
            methodItem.setProperty("DialogAttributes", dialogAttrString);
            methodItem.setProperty("DialogAttributeTypes", dialogAttrTypesString);
            methodItem.setProperty("ObjectAttributes", objectAttributes);
            methodItem.setProperty("Attributes", attributes);
            methodItem.setProperty("CadClient", SessionInfo.GetCadClient());

            Dictionary<string, string> customParameters;
            SessionInfo.ServerApiDataToStringDict(out customParameters);
            foreach (KeyValuePair<string, string> parameter in customParameters)
            {
                methodItem.setProperty(parameter.Key, parameter.Value);
            }
            foreach (KeyValuePair<string, string> apiInput in SessionInfo.GetServerApiInputs())
            {
                LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> adding attribute '" + apiInput.Key + "' -> '" + apiInput.Value + "'", true);
                methodItem.setProperty(apiInput.Key, apiInput.Value);
            }

            // Every failure here, including a missing result item, is logged with its stack trace.
            // It is then rethrown as a PwbException that names the method.
            try
            {
                // The name of the active configuration is added for the server method.
                methodItem.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);
                if (SessionInfo.IsNxClient())
                {
                    methodItem.setProperty("createPartMode", SessionInfo.GetNxCreatePartMode());
                }
                LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> outer XML:'" + methodItem.node.OuterXml + "'", true);
                Item resultItem = methodItem.apply();
                ArasHelper.RequireItem(resultItem, "Method '" + methodName + "' does not exist!", null);
                LogWriter.WriteLine("CustomMethodResultItem:'" + resultItem.ToString() + "'", true);
                this.ProcessMethodResultItem(methodName, resultItem);
            }
            catch (Exception ex)
            {
                LogWriter.WriteLine("CallServerMethod.CallCustomMethodInternal -> caught exception:'" + ex.Message + "'", true);
                LogWriter.WriteLine(ex.StackTrace, true);
                throw new PwbArasCommon.PwbException("Problem with calling server method '" + methodName + "': " + ex.Message, ex.Message);
            }

            // After every call, the output dialog XML stored under each dialog key is added to the
            // response. This includes keys from earlier calls in the same request.
            foreach (string dynDlgKey in SessionInfo.GetDialogDataKeys())
            {
                LogWriter.WriteLine("processing dynDlgKey '" + dynDlgKey + "' (output):", true);
                string outputDialogXml;
                SessionInfo.GetServerApiValue(ServerApiData.DialogData.ToString(), dynDlgKey, "OutputDialogXml", out outputDialogXml);
                this.AddDialogsToResponse(outputDialogXml);
            }
        }

        /// <summary>
        /// A snapshot of one node taken before the method call. Its fields default to empty
        /// strings, so objects and nodes without dialogs never carry null.
        /// </summary>
        private sealed class NodeInfo
        {
            public string ObjectId = "";
            public string ItemType = "";
            public string Classification = "";
            public string DialogAttr = "";
            public string LeftId = "";
            public string RightIdBeforeCall = "";
        }
    }
}

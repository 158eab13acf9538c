/*
 * Runs a custom Aras server method for a CAD client request and writes the outcome into the
 * response. PerformAction splits the request's "information" attribute into a method type and a
 * method name. It copies any ServerApiInput, dialog, input item and BOM data from the request into
 * the shared PdmSessionInfo store, then branches on the method type. Context actions and node-list
 * requests snapshot each referenced object or relation and call the method once per node or once
 * for the whole batch; context actions then reload the nodes and add the survivors to the
 * response. Every call goes through CallCustomMethodInternal, which copies the whole session store
 * onto the method item, so the store must be filled before a call, and dialog output is read back
 * from it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbServerAddin.PwbApi;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// PdmAction that works only through base-class members (log, utility objects, session info,
    /// Innovator connection and response objects) and keeps no state of its own.
    /// </summary>
    class CallServerMethod : PdmAction
    {
        #region public methods

        /// <summary>
        /// Passes everything to the base; the request element supplies all input that PerformAction
        /// reads.
        /// </summary>
        public CallServerMethod(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        /// <summary>
        /// Returns the shared response info object, which this method never assigns itself; the
        /// helpers it calls fill it. A method type string that matches none of the four known
        /// values leaves the type Invalid, so no branch runs and the response goes back without any
        /// server call.
        /// </summary>
        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("CallServerMethod.PerformAction", true);
            _Log.WriteLine("CallServerMethod.PerformAction -> cadClient:'" + _PdmSessionInfoObj.GetCadClient() + "'", true);

            // The attribute must hold exactly two '|'-separated parts, e.g.
            // "MethodType-ContextAction|MyMethod" gives type "MethodType-ContextAction" and method
            // info "MyMethod". "A|B|C" fails the check below, and so does a missing attribute,
            // because GetAttribute returns an empty string, which splits into a single part.
            string[] requestInformationArray = _RequestFunctionElement.GetAttribute("information").Split(new char[] { '|' });

            if (requestInformationArray.Length != 2)
            {
                throw new PwbSrvExc("CallServerMethod.PerformAction-> (RequestInformationArray.Length == " + requestInformationArray.Length + ") != 2 !");
            }

            string methodTypeStr = requestInformationArray[0];

            if (_ArasUtilObj.IsNullOrEmpty(methodTypeStr))
            {
                throw new PwbException("CallServerMethod.PerformAction -> MethodType is empty!", "");
            }

            _Log.WriteLine("CallServerMethod.PerformAction -> MethodType:'" + methodTypeStr + "'", true);

            ServerMethodType serverMethodType = ServerMethodType.Invalid;

            // The comparisons are exact and case-sensitive, so "methodtype-contextaction" falls
            // through to Invalid.
            if (methodTypeStr.Equals("MethodType-ContextAction"))
            {
                serverMethodType = ServerMethodType.ContextAction;
            }
            else if (methodTypeStr.Equals("MethodType-DialogUpdate"))
            {
                serverMethodType = ServerMethodType.DialogUpdate;
            }
            else if (methodTypeStr.Equals("MethodType-NodelistInfo"))
            {
                serverMethodType = ServerMethodType.NodelistInfo;
            }
            else if (methodTypeStr.Equals("MethodType-SkriptApi"))
            {
                serverMethodType = ServerMethodType.SkriptApi;
            }

            string methodInfoStr = requestInformationArray[1];
            // Only the first ':'-separated entry becomes the method name, e.g. "MyMethod:extra"
            // calls MyMethod and the rest appears only in the log. Split always returns at least
            // one entry, so index 0 always exists; an empty name is rejected below.
            string[] methodInfoArray = methodInfoStr.Split(new char[] { ':' });

            _Log.WriteLine("CallServerMethod.PerformAction -> methodInfo:'" + methodInfoStr + "' (" + methodInfoArray.Length + ") entries.", true);

            string methodNameStr = methodInfoArray[0];

            if (_ArasUtilObj.IsNullOrEmpty(methodNameStr))
            {
                throw new PwbException("CallServerMethod.PerformAction -> MethodName is empty!", "");
            }

            _Log.WriteLine("CallServerMethod.PerformAction -> MethodName:'" + methodNameStr + "'", true);



            // get server API data from request and store it in PdmSessionInfoObj for the method call

            XmlNode apiInNode = _RequestFunctionElement.SelectSingleNode(ServerApiData.ServerApiInput.ToString());

            // All four slots are optional, and a missing child is simply not stored. Anything
            // stored here is later copied onto the method item by CallCustomMethodInternal, so
            // this step must run before any call below.
            if (apiInNode != null)
            {
                XmlNode modifiedCadModelsNode = apiInNode.SelectSingleNode(ApiCommSlot.ModifiedCadModels.ToString());
                if (modifiedCadModelsNode != null)
                {
                    SetCadModelServerApiData(ApiCommSlot.Default.ToString(), ApiCommSlot.ModifiedCadModels.ToString(), modifiedCadModelsNode);
                }

                XmlNode activeCadModelNode = apiInNode.SelectSingleNode(ApiCommSlot.ActiveCadModel.ToString());
                if (activeCadModelNode != null)
                {
                    SetCadModelServerApiData(ApiCommSlot.Default.ToString(), ApiCommSlot.ActiveCadModel.ToString(), activeCadModelNode);
                }

                XmlNode settingsNode = apiInNode.SelectSingleNode(ApiCommSlot.Settings.ToString());

                if (settingsNode != null)
                {
                    SetRequestSettingsServerApiData(settingsNode);
                }

                // The custom parameters child is looked up by the element name configured in the
                // session info. It is stored as one item string under that same name in the
                // default slot.
                XmlNode nxParametersNode = apiInNode.SelectSingleNode(_PdmSessionInfoObj.CustomServerMethodParameters);

                if (nxParametersNode != null)
                {
                    string innovItemStr = _ArasUtilObj.XmlElemToInnovItemString(nxParametersNode as XmlElement);
                    _PdmSessionInfoObj.SetServerApiData(ServerApiData.ServerApiInput.ToString(), ApiCommSlot.Default.ToString(), _PdmSessionInfoObj.CustomServerMethodParameters, innovItemStr);

                    _XmlUtilObj.GetAttributeNodeContent(nxParametersNode, null, null, false);
                }
            }



            // call server method

            string processMultipleNodesStr = "ProcessMultipleNodes";
            // Holds at most the ProcessMultipleNodes value, and only when the request carries a
            // non-empty one.
            IDictionary<string, string> resultDict = new Dictionary<string, string>();

            if (serverMethodType == ServerMethodType.ContextAction)
            {
                string processMultipleNodesInRequest = _RequestFunctionElement.GetAttribute(processMultipleNodesStr);

                if (!_ArasUtilObj.IsNullOrEmpty(processMultipleNodesInRequest))
                {
                    resultDict.Add(processMultipleNodesStr, processMultipleNodesInRequest);
                }

                _Log.WriteLine("CallServerMethod.PerformAction -> ProcessMultipleNodesStr:'" + processMultipleNodesStr + "'", true);

                string processMultipleNodesInServerMethod = "";

                if (resultDict.ContainsKey(processMultipleNodesStr))
                {
                    processMultipleNodesInServerMethod = resultDict[processMultipleNodesStr];
                }

                _Log.WriteLine("CallServerMethod.PerformAction -> ProcessMultipleNodesInServerMethod:'" + processMultipleNodesInServerMethod + "'", true);

                // Only the exact string "true" turns on batch mode; "True", "1" or a missing
                // attribute all give false.
                bool processMultipleNodesInServerMethodBool = processMultipleNodesInServerMethod.Equals("true");

                XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes("o");
                // Objects and relations are handled in separate calls, so in batch mode a request
                // with both 'o' and 'r' children still calls the method twice, once per kind.
                // Relations are collected only after the objects' call has run and the objects
                // have been reloaded into the response.
                ProcessNodesForContextAction(methodNameStr, objectNodes, true, processMultipleNodesInServerMethodBool);

                XmlNodeList relationNodes = _RequestFunctionElement.SelectNodes("r");
                ProcessNodesForContextAction(methodNameStr, relationNodes, false, processMultipleNodesInServerMethodBool);
            }
            else if (serverMethodType == ServerMethodType.DialogUpdate)
            {
                // BEGIN dialog attributes & key
                XmlNodeList dialogNodes = _RequestFunctionElement.SelectNodes("d");

                // Each 'd' node's value, type and general info strings are stored in the
                // DialogData area under the node's 'key' attribute; a node without a key is stored
                // under the empty key.
                foreach (XmlNode dialogNode in dialogNodes)
                {
                    string dialogAttr;
                    string dialogAttrTypes;
                    string generalDialogInfo;
                    string keyStr;

                    GetDialogInfoFromXmlNode(dialogNode, out dialogAttr, out dialogAttrTypes, out generalDialogInfo, out keyStr);

                    _PdmSessionInfoObj.SetServerApiData(ServerApiData.DialogData.ToString(), keyStr, "DialogAttributes", dialogAttr);
                    _PdmSessionInfoObj.SetServerApiData(ServerApiData.DialogData.ToString(), keyStr, "DialogAttributeTypes", dialogAttrTypes);
                    _PdmSessionInfoObj.SetServerApiData(ServerApiData.DialogData.ToString(), keyStr, "GeneralDialogInfo", generalDialogInfo);
                }
                // END dialog attributes

                string dialogAttrStr = "";

                // pass on information about the object on which the dialog button has been clicked

                XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes("o");

                // The first 'o' node's attribute content becomes the ObjectAttributes input.
                // Without an 'o' node it stays empty. The single call below passes no ID, type or
                // classification, so the method gets its context from the stored session data and
                // this string.
                if (objectNodes.Count > 0)
                {
                    if (objectNodes.Count > 1)
                    {
                        _Log.WriteLine("CallServerMethod.PerformAction -> " + objectNodes.Count + " objects found, only the first will be processed!", true);
                    }

                    XmlNode objNode0 = objectNodes[0];

                    GetDialogInfoFromXmlNode(objNode0, out dialogAttrStr);
                }

                // pass object info
                SetInputItemData(InputItem.CorrespondingPdmObj);
                // Each input item slot is optional; SetInputItemData stores only the first 'o'
                // under the slot.
                SetInputItemData(InputItem.DuplicateSourceFile);
                SetInputItemData(InputItem.DuplicateSourcePart);

                // pass information about the BOM parts active in the ApplicationBridge
                XmlNodeList bomPartNodes = _RequestFunctionElement.SelectNodes(InputItemList.BomPartsInSession.ToString() + "/o");
                _Log.WriteLine("bomPartNodes.Count:" + bomPartNodes.Count, true);

                // Each BOM part is turned into an Item and stored as its string, keyed by the
                // part's item ID within the BomPartsInSession slot.
                foreach (XmlNode bomPartNode in bomPartNodes)
                {
                    IDictionary<string, string> attributeDict = _XmlUtilObj.GetAttributeNodeContent(bomPartNode, null, _Log, true);
                    Item bomPartItem = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, attributeDict);

                    _PdmSessionInfoObj.SetServerApiData(ServerApiData.InputItemListData.ToString(), InputItemList.BomPartsInSession.ToString(), bomPartItem.getID(), bomPartItem.ToString());
                }

                // call server method
                CallCustomMethodInternal(methodNameStr, "", "", "", "", "", dialogAttrStr, "");
            }
            else if (serverMethodType == ServerMethodType.NodelistInfo)
            {
                XmlNodeList objectNodes = _RequestFunctionElement.SelectNodes("o");
                XmlNodeList dialogNodes = _RequestFunctionElement.SelectNodes("d"); 
                
                // NodelistInfo calls the method once per object, never in batch. It pairs each
                // object with the 'd' node at the same position and passes that node's data as the
                // Attributes input. With returnNodes false, no object is reloaded into the
                // response.
                ProcessNodesForContextAction(methodNameStr, objectNodes, true, false, false, dialogNodes);
            }
            else if (serverMethodType == ServerMethodType.SkriptApi)
            {
                // The request element's attribute content, as read by GetAttributeNodeContent, is
                // flattened into one string with '|' between entries and '=' between name and
                // value. That string is passed as the Attributes input, with no IDs or types.
                IDictionary<string, string> attributeDict = _XmlUtilObj.GetAttributeNodeContent(_RequestFunctionElement, null, null, false);
                string AttrStr = _ArasUtilObj.StringDictToString(attributeDict, "|", "=", "", "");

                _Log.WriteLine("CallServerMethod.PerformAction -> MethodName Skript API:'" + methodNameStr + "'", true);
                _Log.WriteLine("CallServerMethod.PerformAction -> AttrStr:'" + AttrStr + "'", true);

                CallCustomMethodInternal(methodNameStr, "", "", "", "", "", "", AttrStr);
            }
            return _XmlResponseStringInfoObj;
        }
        #endregion

        void SetCadModelServerApiData(string majorSlot, string minorSlot, XmlNode cadModelsXmlNode)
        {
            List<string> resultList = new List<string>();

            foreach (XmlElement modelsElem in _XmlUtilObj.GetChildXmlElements(cadModelsXmlNode as XmlElement, "o"))
            {
                Dictionary<string, string> resultDict = new Dictionary<string, string>();

                XmlElement cadModelElem = _XmlUtilObj.GetFirstChildXmlElement(modelsElem, "o", "name", ApiDef.CadModel.ToString());
                string cadModelInnovItemStr = _ArasUtilObj.XmlElemToInnovItemString(cadModelElem);
                resultDict.Add(ApiDef.CadModel.ToString(), cadModelInnovItemStr);

                XmlElement pdmObjectElem = _XmlUtilObj.GetFirstChildXmlElement(modelsElem, "o", "name", ApiDef.PdmObject.ToString());
                string pdmObjectInnovItemStr = _ArasUtilObj.XmlElemToInnovItemString(pdmObjectElem);
                resultDict.Add(ApiDef.PdmObject.ToString(), pdmObjectInnovItemStr);

                resultList.Add(_ArasUtilObj.StringDictToString(resultDict, "@@@@", "@@@", "", ""));
            }

            string serverApiAllModelsXmlString = _ArasUtilObj.ListToString(resultList, "@@@@@");

            _PdmSessionInfoObj.SetServerApiData(ServerApiData.ServerApiInput.ToString(), majorSlot, minorSlot, serverApiAllModelsXmlString);
        }

        /// <summary>
        /// Uses the same three-level format as the CAD model data, as a list holding a single
        /// dictionary, so both slots can be parsed the same way. Settings groups absent from the
        /// request are left out of the dictionary.
        /// </summary>
        void SetRequestSettingsServerApiData(XmlNode settingsInRequestXmlNode)
        {
            XmlElement settingsInRequestXmlElem = settingsInRequestXmlNode as XmlElement;

            Dictionary<string, string> settingsInRequestDict = new Dictionary<string, string>();

            AddSettingValuesToStringDict(settingsInRequestXmlElem, ApiDef.ClientSettings.ToString(), settingsInRequestDict);
            AddSettingValuesToStringDict(settingsInRequestXmlElem, ApiDef.CustomClientSettings.ToString(), settingsInRequestDict);
            AddSettingValuesToStringDict(settingsInRequestXmlElem, ApiDef.PdmUpdateSettings.ToString(), settingsInRequestDict);
            AddSettingValuesToStringDict(settingsInRequestXmlElem, ApiDef.CustomPdmUpdateSettings.ToString(), settingsInRequestDict);

            List<string> resultList = new List<string>();

            resultList.Add(_ArasUtilObj.StringDictToString(settingsInRequestDict, "@@@@", "@@@", "", ""));

            string serverApiAllSettingsXmlString = _ArasUtilObj.ListToString(resultList, "@@@@@");

            _PdmSessionInfoObj.SetServerApiData(ServerApiData.ServerApiInput.ToString(), ApiCommSlot.Default.ToString(), ApiCommSlot.Settings.ToString(), serverApiAllSettingsXmlString);
        }

        /// <summary>
        /// Adds nothing when no child 'o' named settingName exists. Dictionary.Add throws on a
        /// repeated name, which cannot happen here because the only caller passes each name once
        /// into a fresh dictionary.
        /// </summary>
        void AddSettingValuesToStringDict(XmlElement settingsInRequestXmlElem, string settingName, Dictionary<string, string> settingsInRequestDict)
        {
            XmlElement settingsXmlElem = _XmlUtilObj.GetFirstChildXmlElement(settingsInRequestXmlElem, "o", "name", settingName);

            if (settingsXmlElem != null)
            {
                string innovItemStr = _ArasUtilObj.XmlElemToInnovItemString(settingsXmlElem);
                settingsInRequestDict.Add(settingName, innovItemStr);
            }
        }

        /// <summary>
        /// Reads the '&lt;InputItem&gt;/o' children of the request, e.g. 'CorrespondingPdmObj/o',
        /// and stores only the first as an item string under InputItemData. The enum name serves as
        /// both slot keys. Extra 'o' nodes are ignored, and an absent slot stores nothing.
        /// </summary>
        void SetInputItemData(InputItem inputItem)
        {
            XmlNodeList correspondingPdmNodes = _RequestFunctionElement.SelectNodes(inputItem.ToString() + "/o");
            _Log.WriteLine("correspondingPdmNodes.Count:" + correspondingPdmNodes.Count, true);

            if (correspondingPdmNodes.Count > 0)
            {
                XmlNode corrPdmNode = correspondingPdmNodes[0];
                IDictionary<string, string> attributeDict = _XmlUtilObj.GetAttributeNodeContent(corrPdmNode, null, _Log, false);
                Item correspondingPdmNode = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, attributeDict);

                _PdmSessionInfoObj.SetServerApiData(ServerApiData.InputItemData.ToString(), inputItem.ToString(), inputItem.ToString(), correspondingPdmNode.ToString());
            }
        }
        
        /// <summary>
        /// Snapshot of one request node taken before the method call. Id and Type drive the reload
        /// afterwards, and the two relation IDs are compared with the relation's IDs after the
        /// call. Fields start as empty strings, and for objects the left and right IDs stay empty.
        /// </summary>
        sealed class CallServerMethodNodeInfo
        {
            public string Id = "";
            public string Type = "";
            public string Classification = "";
            public string DialogAttr = "";
            public string LeftIdBeforeCall = "";
            public string RightIdBeforeCall = "";
        };

        /// <summary>
        /// Overload for callers that need only the attribute values; the types, general info and
        /// key are computed and then dropped.
        /// </summary>
        void GetDialogInfoFromXmlNode(XmlNode DialogNode, out string DialogAttrValueStr)
        {
            string DialogAttrTypeStr = null;
            string GeneralDialogInfoStr = null;
            string KeyStr = null;

            GetDialogInfoFromXmlNode(DialogNode, out DialogAttrValueStr, out DialogAttrTypeStr, out GeneralDialogInfoStr, out KeyStr);
        }

        /// <summary>
        /// Turns a node into three item strings: attribute values, attribute types (filled by
        /// GetAttributeNodeContent through the second dictionary) and general info built from the
        /// node's own XML attributes. A null node yields items built from empty dictionaries. A
        /// node that is not an element gets empty general info and an empty key.
        /// </summary>
        void GetDialogInfoFromXmlNode(XmlNode DialogNode, out string DialogAttrValueStr, out string DialogAttrTypeStr, out string GeneralDialogInfoStr, out string KeyStr)
        {
            KeyStr = "";

            IDictionary<string, string> inputDialogDataDict = null;
            IDictionary<string, string> inputDialogDataTypesDict = new Dictionary<string, string>();

            if (DialogNode != null)
            {
                inputDialogDataDict = _XmlUtilObj.GetAttributeNodeContent(DialogNode, inputDialogDataTypesDict, null, false);
            }
            else
            {
                inputDialogDataDict = new Dictionary<string, string>();
            }

            DialogAttrValueStr = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, inputDialogDataDict).ToString();
            DialogAttrTypeStr = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, inputDialogDataTypesDict).ToString();


            IDictionary<string, string> generalDialogDict = new Dictionary<string, string>();
            XmlElement dialogElem = DialogNode as XmlElement;

            // XmlElement.GetAttribute returns an empty string for a missing attribute, so each
            // attribute below is added only when present and non-empty; e.g. key="k1" and
            // action="ok" give a dictionary holding just 'key' and 'action'.
            if (dialogElem != null)
            {
                string keyAttr = dialogElem.GetAttribute("key");

                if (!string.IsNullOrEmpty(keyAttr))
                {
                    generalDialogDict.Add("key", keyAttr);
                    KeyStr = keyAttr;
                }

                string classAttr = dialogElem.GetAttribute("class");

                if (!string.IsNullOrEmpty(classAttr))
                {
                    generalDialogDict.Add("class", classAttr);
                }

                string formAttr = dialogElem.GetAttribute("form");

                if (!string.IsNullOrEmpty(formAttr))
                {
                    generalDialogDict.Add("form", formAttr);
                }

                string changedAttrAttr = dialogElem.GetAttribute("changedAttr");

                if (!string.IsNullOrEmpty(changedAttrAttr))
                {
                    generalDialogDict.Add("changedAttr", changedAttrAttr);
                }

                string newAttrValAttr = dialogElem.GetAttribute("newAttrVal");

                if (!string.IsNullOrEmpty(newAttrValAttr))
                {
                    generalDialogDict.Add("newAttrVal", newAttrValAttr);
                }

                // action button information
                string action = dialogElem.GetAttribute("action");

                if (!string.IsNullOrEmpty(action))
                {
                    generalDialogDict.Add("action", action);
                }

                string actionData = dialogElem.GetAttribute("actionData");

                if (!string.IsNullOrEmpty(actionData))
                {
                    generalDialogDict.Add("actionData", actionData);
                }
            }

            GeneralDialogInfoStr = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, generalDialogDict).ToString();
        }

        /// <summary>
        /// Collects snapshots, calls the method once for all nodes or once per node, and optionally
        /// reloads each node into the response. Nodes that failed during collection are neither
        /// passed to the method nor returned.
        /// </summary>
        void ProcessNodesForContextAction(string methodName, XmlNodeList nodes, bool objectNodes, bool processMultipleNodesInServerMethod, bool returnNodes = true, XmlNodeList dialogNodes = null)
        {
            List<CallServerMethodNodeInfo> nodeInfoList = CollectNodeListInformation(nodes, objectNodes);

            if (nodeInfoList.Count > 0)
            {
                CallCustomMethodForContextAction(methodName, nodeInfoList, processMultipleNodesInServerMethod, nodes, dialogNodes);
            }

            if (!returnNodes)
            {
                return;
            }

            // return new nodes after the method call
            for (int nodeIndex = 0; nodeIndex < nodeInfoList.Count; nodeIndex++)
            {
                CallServerMethodNodeInfo nodeInfo = nodeInfoList[nodeIndex];

                // check if the object and relation still exists
                Item item = _Innovator.getItemById(nodeInfo.Type, nodeInfo.Id);

                // The method may have deleted the item. CheckItem then throws, the user gets an
                // error message and the loop moves to the next node instead of aborting the whole
                // response.
                try
                {
                    _ArasUtilObj.CheckItem(item, "ProcessNodes: Object of type " + nodeInfo.Type + " does not exist.");
                }
                catch (Exception e)
                {
                    _Log.WriteLine("CallServerMethod.ProcessNodes -> caught exception:'" + e.Message + "'", true);
                    AddMessageToUser("Item of type '" + nodeInfo.Type + "' does not exist !", MessageType.Error);
                    continue;
                }

                if (objectNodes)
                {
                    // Objects that still exist are always returned with their attributes as they
                    // are after the call.
                    PdmObject pdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref item, ref _Log);

                    _Log.WriteLine("CallServerMethod.ProcessNodes -> PDM attributes after method call:", true);
                    pdmObject.PrintItemAttributes();

                    _ResponseFactory.GetXmlElement(pdmObject, ref _ResponseFunctionXmlElement);
                }
                else
                {
                    // leave class name empty for contained class
                    PdmRelation pdmRelation = new PdmRelation(_Innovator, GetSessionInfo(), item, true, ref _Log, "*", "*");

                    _Log.WriteLine("CallServerMethod.ProcessNodes -> PDM attributes after method call:", true);
                    pdmRelation.PrintItemAttributes();

                    // check if relationship's related item id is still the same
                    // if yes, return directed relationship
                    // if no, return nothing
                    string relationLeftId = item.getProperty("source_id");
                    string relationRightId = item.getProperty("related_id");

                    _Log.WriteLine("CallServerMethod.ProcessNodes -> relation left and right IDs after method call:'" + relationLeftId + "'<->'" + relationRightId + "'", true);

                    // Worked cases, with 'L1'<->'R1' before the call: after 'L1'<->'R1', or 'L1'
                    // with no related_id, the relation is returned. After 'L1'<->'R2' or
                    // 'L2'<->'R1' it is left out of the response.
                    if ((relationRightId == null) && relationLeftId.Equals(nodeInfo.LeftIdBeforeCall))
                    {
                        _Log.WriteLine("CallServerMethod.ProcessNodes -> left IDs match, (NodeInfo.RightIdBeforeCall:'" + nodeInfo.RightIdBeforeCall + "'), returning relation item", true);

                        _ResponseFactory.GetXmlElement(pdmRelation, ref _ResponseFunctionXmlElement);
                    }
                    else if ((relationLeftId.Equals(nodeInfo.LeftIdBeforeCall)) && relationRightId.Equals(nodeInfo.RightIdBeforeCall))
                    {
                        _Log.WriteLine("CallServerMethod.ProcessNodes -> left and right IDs match, returning relation item", true);

                        _ResponseFactory.GetXmlElement(pdmRelation, ref _ResponseFunctionXmlElement);
                    }
                    else
                    {
                        _Log.WriteLine("CallServerMethod.ProcessNodes -> left and right IDs do NOT match, not returning relation item !", true);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the snapshot list from each node's 'a' children named OBID and Class, mapping the
        /// class to its main PDM class before the item lookup. A node whose item does not exist, or
        /// whose handling throws a PwbException, is reported to the user and skipped, so the list
        /// can be shorter than the node list. Other exception types propagate to the caller.
        /// </summary>
        List<CallServerMethodNodeInfo> CollectNodeListInformation(XmlNodeList Nodes, bool ObjectNodes)
        {
            List<CallServerMethodNodeInfo> NodeInfoList = new List<CallServerMethodNodeInfo>();

            foreach (XmlNode Node in Nodes)
            {
                string ID = _XmlUtilObj.GetNodeValueByXPath(Node, "a[@name=\"OBID\"]");
                _Log.WriteLine("CallServerMethod.CollectNodeListInformation: OBID=[" + ID + "]", true);

                string Class = _XmlUtilObj.GetNodeValueByXPath(Node, "a[@name=\"Class\"]");
                Class = _PdmNodeUtilObj.GetPdmMainClass(Class);
                _Log.WriteLine("CallServerMethod.CollectNodeListInformation: PdmClass=[" + Class + "]", true);

                try
                {
                    // check if the object and relation still exists
                    Item item = _Innovator.getItemById(Class, ID);

                    try
                    {
                        _ArasUtilObj.CheckItem(item, "Object of type " + Class + " does not exist.");
                    }
                    catch (Exception e)
                    {
                        _Log.WriteLine("CallServerMethod.CollectNodeListInformation -> caught exception:'" + e.Message + "'", true);
                        AddMessageToUser("Item of type '" + Class + "' does not exist !", MessageType.Error);
                        continue;
                    }

                    PdmNode pdmNode = null;

                    if (ObjectNodes)
                    {
                        pdmNode = new PdmObject(_Innovator, GetSessionInfo(), ref item, ref _Log);
                    }
                    else
                    {
                        pdmNode = new PdmRelation(_Innovator, GetSessionInfo(), item, true, ref _Log, "*", "*");
                    }

                    _Log.WriteLine("CallServerMethod.CollectNodeListInformation -> PDM attributes before method call:", true);
                    pdmNode.PrintItemAttributes();

                    string leftIdBeforeCall = "";
                    string rightIdBeforeCall = "";

                    if (!ObjectNodes)
                    {
                        leftIdBeforeCall = item.getProperty("source_id");
                        rightIdBeforeCall = item.getProperty("related_id");

                        _Log.WriteLine("CallServerMethod.ProcessNode -> relation left and right IDs before method call:'" + leftIdBeforeCall + "'<->'" + rightIdBeforeCall + "'", true);
                    }

                    CallServerMethodNodeInfo nodeInfo = new CallServerMethodNodeInfo();

                    nodeInfo.Id = ID;
                    nodeInfo.Type = Class;
                    nodeInfo.Classification = item.getProperty("classification");

                    // The node's optional 'd' child supplies the DialogAttr that the method
                    // receives as DialogAttributes; without one it is built from an empty
                    // dictionary.
                    XmlNode dialogNode = Node.SelectSingleNode("d");

                    GetDialogInfoFromXmlNode(dialogNode, out nodeInfo.DialogAttr);


                    _Log.WriteLine("CallServerMethod.CollectNodeListInformation -> NodeInfo.DialogAttr:'" + nodeInfo.DialogAttr + "'", true);

                    nodeInfo.LeftIdBeforeCall = leftIdBeforeCall;
                    nodeInfo.RightIdBeforeCall = rightIdBeforeCall;

                    NodeInfoList.Add(nodeInfo);
                }
                catch (PwbException pwbException)
                {
                    // A PwbException may carry an Aras error item; if so, that item is reported,
                    // otherwise only the message.
                    Item pwbExcItem = pwbException.ErrorItem;

                    if (pwbExcItem != null)
                    {
                        AddErrorMessageToUser(pwbExcItem);
                    }
                    else
                    {
                        AddMessageToUser(pwbException.Message, MessageType.Error);
                    }
                }
            }

            return NodeInfoList;
        }

        /// <summary>
        /// In batch mode the snapshot fields are joined with '|' in list order, e.g. two parts give
        /// Id "A|B" and Type "Part|Part", and passed in one call with empty object and attribute
        /// strings. Otherwise the method is called once per snapshot, and a failing call throws out
        /// of the loop, so later nodes are not called.
        /// </summary>
        void CallCustomMethodForContextAction(string methodName, List<CallServerMethodNodeInfo> nodeInfoList, bool processMultipleNodesInServerMethod, XmlNodeList nodes, XmlNodeList dialogNodes)
        {
            if (nodeInfoList.Count == 0)
            {
                return;
            }

            bool hasDialogInfoBool = false;

            // Positions in nodes match the snapshot list only when no node was dropped during
            // collection, so the per-node object and dialog data are read only then; otherwise
            // both stay empty for every node.
            if (nodes.Count == nodeInfoList.Count)
            {
                // dialog node exists
                hasDialogInfoBool = true;
            }

            if (processMultipleNodesInServerMethod)
            {
                StringBuilder ids = new StringBuilder();
                StringBuilder types = new StringBuilder();
                StringBuilder classifications = new StringBuilder();
                StringBuilder dialogAttrs = new StringBuilder();
                StringBuilder leftIds = new StringBuilder();
                StringBuilder rightIds = new StringBuilder();

                int nodeIndex = 0;

                foreach (CallServerMethodNodeInfo nodeInfo in nodeInfoList)
                {
                    if (nodeIndex > 0)
                    {
                        ids.Append("|");
                        types.Append("|");
                        classifications.Append("|");
                        dialogAttrs.Append("|");
                        leftIds.Append("|");
                        rightIds.Append("|");
                    }

                    ids.Append(nodeInfo.Id);
                    types.Append(nodeInfo.Type);
                    // A null classification appends nothing, so the '|' positions stay aligned
                    // across the joined strings.
                    classifications.Append(nodeInfo.Classification);
                    dialogAttrs.Append(nodeInfo.DialogAttr);
                    leftIds.Append(nodeInfo.LeftIdBeforeCall);
                    rightIds.Append(nodeInfo.RightIdBeforeCall);
                    nodeIndex += 1;
                }

                CallCustomMethodInternal(methodName, ids.ToString(), types.ToString(), classifications.ToString(), dialogAttrs.ToString(), "");
            }
            else
            {
                for (int index = 0; index < nodeInfoList.Count; index++)
                {
                    CallServerMethodNodeInfo info = nodeInfoList[index];

                    string dynamicDialogData = "";
                    string dynamicDialogData2 = "";

                    if (hasDialogInfoBool)
                    {
                        // nodes[index] is the request node itself, so ObjectAttributes carries
                        // that node's attribute content. The 'd' node at the same position, passed
                        // only for NodelistInfo, becomes the Attributes input.
                        XmlNode dialogNode = nodes[index];

                        if (dialogNodes != null)
                        {
                            XmlNode dialogNode2 = dialogNodes[index];
                            GetDialogInfoFromXmlNode(dialogNode2, out dynamicDialogData2);
                        }

                        GetDialogInfoFromXmlNode(dialogNode, out dynamicDialogData);
                    }

                    CallCustomMethodInternal(methodName, info.Id, info.Type, info.Classification, info.DialogAttr, "", dynamicDialogData, dynamicDialogData2);
                }
            }


        }

        /// <summary>
        /// Builds a method item named methodName that carries the inputs, the CAD client, every
        /// entry of the session's server API store and the request input attributes. It applies the
        /// item and hands the result to ProcessCustomMethodResult. Any exception in setup, apply or
        /// result handling is logged and rethrown as a PwbException naming the method. After a
        /// successful call, each dialog key's OutputDialogXml is read from the store and added to
        /// the response.
        /// </summary>
        void CallCustomMethodInternal(string methodName, string inputIdString, string inputTypeString, string inputClassificationString, string inputDialogAttrString, string inputDialogAttrTypesString, string inputObjString = "", string inputAttrsString = "")
        {
            _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> calling '" + methodName + "' with '" + inputTypeString + "'/'" + inputIdString + "' / '" + inputClassificationString + "'", true);

            if (!_ArasUtilObj.IsNullOrEmpty(inputDialogAttrString))
            {
                _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> InputDialogAttrString:'" + inputDialogAttrString + "'", true);
            }

            if (!_ArasUtilObj.IsNullOrEmpty(inputDialogAttrTypesString))
            {
                _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> InputDialogAttrTypesString:'" + inputDialogAttrTypesString + "'", true);
            }

            Item customMethodItem = _ArasUtilObj.CreateMethodItem(methodName);
            customMethodItem.setProperty("Type", inputTypeString);
            customMethodItem.setProperty("Id", inputIdString);
            customMethodItem.setProperty("Classification", inputClassificationString);
            customMethodItem.setProperty("DialogAttributes", inputDialogAttrString);
            customMethodItem.setProperty("DialogAttributeTypes", inputDialogAttrTypesString);
            customMethodItem.setProperty("ObjectAttributes", inputObjString);
            customMethodItem.setProperty("Attributes", inputAttrsString);
            
            customMethodItem.setProperty("CadClient", _PdmSessionInfoObj.GetCadClient());

            Dictionary<string, string> serverApiDataDict;
            
            // The store is flattened into name/value pairs, and each pair becomes a property of
            // the method item. This is how the CAD model, settings, input item, BOM and dialog
            // data stored in PerformAction reach the server method.
            _PdmSessionInfoObj.ServerApiDataToStringDict(out serverApiDataDict);

            foreach (KeyValuePair<string, string> serverApiData in serverApiDataDict)
            {
                customMethodItem.setProperty(serverApiData.Key, serverApiData.Value);
            }

            foreach (KeyValuePair<string, string> attrDictEntry in _PdmSessionInfoObj.RequestInputAttrs)
            {
                _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> adding attribute '" + attrDictEntry.Key + "' -> '" + attrDictEntry.Value + "'", true);
                customMethodItem.setProperty(attrDictEntry.Key, attrDictEntry.Value);
            }

            try
            {
                // Set inside the try, so a missing active configuration also surfaces as a failure
                // of this method call.
                customMethodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);
                
                // createPartMode is sent only for NX sessions.
                if (_PdmSessionInfoObj.UseNx())
                {
                    customMethodItem.setProperty("createPartMode", _PdmSessionInfoObj.GetNXCreatePartMode());
                }

                _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> outer XML:'" + customMethodItem.node.OuterXml + "'", true);

                Item resultItem = customMethodItem.apply();

                // CheckItem throws when the result is an error item. The catch below then reports
                // whatever message that exception carries, whatever the cause.
                _ArasUtilObj.CheckItem(resultItem, "Method '" + methodName + "' does not exist!");

                _Log.WriteLine("CustomMethodResultItem:'" + resultItem.ToString() + "'", true);

                ProcessCustomMethodResult(methodName, resultItem);
            }
            catch (Exception e)
            {
                _Log.WriteLine("CallServerMethod.CallCustomMethodInternal -> caught exception:'" + e.Message + "'", true);
                _Log.WriteLine(e.StackTrace, true);
                throw new PwbException("Problem with calling server method '" + methodName + "': " + e.Message, e.Message);
            }

            IEnumerable<string> dynamicDialogKeySet = _PdmSessionInfoObj.GetServerApiDialogKeySet();

            // This runs after every call, so in per-node mode the dialog keys are read and added
            // once per node.
            foreach (string keyStr in dynamicDialogKeySet)
            {
                _Log.WriteLine("processing dynDlgKey '" + keyStr + "' (output):", true);

                string dynamicDialogOutputValue;

                _PdmSessionInfoObj.GetServerApiData(ServerApiData.DialogData.ToString(), keyStr, "OutputDialogXml", out dynamicDialogOutputValue);

                AddDialogXmlInfoToResponse(dynamicDialogOutputValue);
            }


        }
    }
}

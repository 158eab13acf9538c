/*
 * Builds XML responses for CAD client requests against an Aras Innovator server, as the abstract
 * base of the concrete request actions. The constructor creates a fresh response document with a
 * function element, copies the request's attributes into the session's server API inputs and wires
 * the helper objects, which all share the same Innovator connection, session info and log writer.
 * Subclasses implement CreateResponse, and PerformAction adds an optional warning before calling
 * it. The protected helpers append messages, nodes, relations and custom tags to ResponseElement,
 * create, update and delete instances on multi-quantity relations, expand part and CAD structures,
 * and turn custom server method output into response content. Messages queued in PendingMessages
 * reach the response only when ProcessPendingMessages is called.
 */
namespace CadSync {
    using System;
    using System.Collections.Generic;
    using System.Security;
    using System.Text;
    using System.Xml;
    using Aras.IOM;
    using Mappings;
    using PdmActions;
    using PwbArasCommon;
    using PwbServerAddin;
    using PwbServerAddin.Base;
    using PwbServerAddin.PwbApi;
    /// <summary>
    /// Holds the per-request state that every helper below reads and writes: the Innovator
    /// connection, the request element, the response element and its document, the session and the
    /// log writer.
    /// </summary>
    internal abstract class PdmAction {
        /// <summary>
        /// Wraps the response function element together with the request's function name;
        /// AddNamedAttributes appends its "a" elements through it.
        /// </summary>
        protected ResponseStringInfo ResponseFunction;
        protected Aras.IOM.Innovator Innovator;
        protected XmlElement RequestElement;
        /// <summary>
        /// The "function" element under the "response" root of a new document; helpers take it by
        /// ref and append messages, nodes and tags to it.
        /// </summary>
        protected XmlElement ResponseElement;
        /// <summary>
        /// Owner document of ResponseElement, used to create every element appended below, because
        /// XmlNode.AppendChild only accepts nodes created by the same document.
        /// </summary>
        protected XmlDocument ResponseDocument;
        protected XmlResponseFactory ResponseBuilder;
        protected PdmSessionInfo SessionInfo;
        /// <summary>
        /// Messages collected while instances and relations are created, updated or removed; they
        /// are written into the response only by ProcessPendingMessages, in the order they were
        /// added.
        /// </summary>
        protected List<TypedMessage> PendingMessages;
        protected TempFileWriter LogWriter;
        protected readonly ArasUtil ArasHelper;
        protected readonly ExpandUtil ItemLoader;
        /// <summary>
        /// XmlQuery and ClassNameMapper need no session, so they are built inline; the other
        /// readonly helpers need the session or log and are built in the constructor.
        /// </summary>
        protected readonly XmlUtils XmlQuery = new XmlUtils();
        protected readonly PdmNodeUtil ClassNameMapper = new PdmNodeUtil();
        protected readonly ConfigFilterUtil ExpansionHelper;
        public abstract ResponseStringInfo CreateResponse();
        /// <summary>
        /// Builds the response skeleton, validates the arguments and copies request attributes into
        /// the session. ArasHelper is created first because every null check below goes through it.
        /// </summary>
        protected PdmAction(Aras.IOM.Innovator innovator, XmlElement requestFunctionElement, PdmSessionInfo sessionInfo, ref TempFileWriter log){
            ArasHelper = new ArasUtil(sessionInfo, log);
            ItemLoader = new ExpandUtil(sessionInfo);
            // The response element is built in its own new document from the request's name
            // attribute, so the request document is never changed by the response helpers.
            XmlElement responseFunctionElement = CreateResponseFunction(requestFunctionElement);
            ArasHelper.RequireNotNull((object)innovator, "Parameter InnovatorObj is null.");
            ArasHelper.RequireNotNull((object)requestFunctionElement, "Parameter RequestFunctionElement is null.");
            ArasHelper.RequireNotNull((object)sessionInfo, "Parameter PdmSessionInfoObj is null.");
            ArasHelper.RequireNotNull((object)responseFunctionElement, "Parameter ResponseFunctionXmlElement is null.");
            ArasHelper.RequireNotNull((object)log, "Parameter Log is null.");
            // Fields are assigned only after all checks pass, so a rejected argument leaves no
            // half-filled action.
            Innovator = innovator;
            RequestElement = requestFunctionElement;
            ResponseElement = responseFunctionElement;
            PendingMessages = new List<TypedMessage>();
            LogWriter = log;
            SessionInfo = sessionInfo;
            // Taken from the element rather than stored separately, so CreateElement calls
            // elsewhere always match the document ResponseElement belongs to.
            ResponseDocument = ResponseElement.OwnerDocument;
            // Both helpers are given the same Innovator, session and log as this action, so their
            // output and log lines land in the same places.
            ExpansionHelper = new ConfigFilterUtil(Innovator, SessionInfo, LogWriter);
            ResponseBuilder = new XmlResponseFactory(Innovator, SessionInfo, LogWriter, ResponseDocument);
            string functionName = RequestElement.GetAttribute("name");
            ResponseFunction = new ResponseStringInfo(functionName, responseFunctionElement);
            // Request attributes other than "name" and "information" become server API inputs; the
            // two skipped ones describe the call itself.
            HashSet<string> ignoredAttributes = new HashSet<string>();
            ignoredAttributes.Add("name");
            ignoredAttributes.Add("information");
            // Each attribute is logged, then stored under its own name. An existing key is
            // overwritten, so a value from an earlier request in the same session is replaced.
            // Example: a request with name="X" and mode="full" adds or updates only the input
            // mode="full".
            foreach (XmlAttribute attribute in RequestElement.Attributes){
                LogWriter.WriteLine("PdmAction.PdmAction -> request attribute:'" + attribute.Name + "' -> '" + attribute.Value + "'", true);
                if (!ignoredAttributes.Contains(attribute.Name)){
                    // ContainsKey followed by Add or indexer assignment has the same effect as a
                    // plain indexer assignment: the latest value wins.
                    if (!SessionInfo.GetServerApiInputs().ContainsKey(attribute.Name)){
                        SessionInfo.GetServerApiInputs().Add(attribute.Name, attribute.Value);
                    } else {
                        SessionInfo.GetServerApiInputs()[attribute.Name] = attribute.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Information that is not empty is shown as a warning before
        /// the response is created.
        /// </summary>
        public ResponseStringInfo PerformAction(string information){
            // The trace scope encloses the CreateResponse call, so the scope is disposed after the
            // response is built or when it throws.
            using (TraceScope trace = new TraceScope("PdmAction.PerformAction", SessionInfo, true)) {
                // Only a non-empty information string produces a message, and it is added before
                // CreateResponse runs, so it comes ahead of anything the subclass appends.
                if (!ArasHelper.IsNullOrEmpty(information)){
                    this.ShowMessage(information, MessageType.Warning);
                }
                trace.WriteMessage("before PerformAction");
                return this.CreateResponse();
            }
        }
        /// <summary>
        /// Routes one entry of a custom server method's output dictionary into the response
        /// according to mode. Eighth hands the whole value to AddPdmNodesToResponse and Sixth to
        /// AddDialogsToResponse; all other modes split the value on '|' and log each line, then
        /// Second shows it as information, Third, Fourth and Fifth as information, warning and
        /// error messages, and Seventh turns it into named attributes. First only logs. Example:
        /// mode Fourth with "a|b" adds two warnings, "a" then "b".
        /// </summary>
        protected void ProcessCustomMethodOutput(string methodName, IDictionary<string, string> outputInfoDict, string key, ModeI mode){
            // A null dictionary or a missing key only logs and returns, so callers can pass any
            // dictionary and any key without checking first.
            if (outputInfoDict == null){
                LogWriter.WriteLine("PdmAction.ProcessCustomMethodOutput ('" + methodName + "') -> OutputInfoDict is null", true);
                return;
            }
            if (!outputInfoDict.ContainsKey(key)){
                LogWriter.WriteLine("PdmAction.ProcessCustomMethodOutput ('" + methodName + "') -> OutputInfoDict does not contain '" + key + "'", true);
                return;
            }
            LogWriter.WriteLine("PdmAction.ProcessCustomMethodOutput: Log output from server method '" + methodName + "', key:'" + key + "': ===>", true);
            string infoValue = outputInfoDict[key];
            LogWriter.WriteLine("PdmAction.ProcessCustomMethodOutput: InfoDictValueStr:'" + infoValue + "' for key '" + key + "'", true);
            // An empty value skips all processing, but the closing log line below is still
            // written.
            if (!ArasHelper.IsNullOrEmpty(infoValue)){
                if (mode == ModeI.Eighth){
                    this.AddPdmNodesToResponse(infoValue);
                } else if (mode == ModeI.Sixth){
                    this.AddDialogsToResponse(infoValue);
                } else {
                    // StringSplitOptions.None keeps empty pieces: "a||b" yields three lines, and
                    // the empty middle one is also logged and shown or parsed.
                    foreach (string line in infoValue.Split(new[] { '|' }, StringSplitOptions.None)){
                        LogWriter.WriteLine(line, true);
                        if (mode == ModeI.Second){
                            this.ShowInformation(line);
                        } else if (mode == ModeI.Third){
                            this.ShowMessage(line, MessageType.Information);
                        } else if (mode == ModeI.Fourth){
                            this.ShowMessage(line, MessageType.Warning);
                        } else if (mode == ModeI.Fifth){
                            this.ShowMessage(line, MessageType.Error);
                        } else if (mode == ModeI.Seventh){
                            this.AddNamedAttributes(line);
                        }
                    }
                }
            }
            LogWriter.WriteLine("PdmAction.ProcessCustomMethodOutput: <=== End of log output from server method '" + methodName + "'", true);
        }
        /// <summary>
        /// Produces one error message either way: an exception that carries an Aras error item is
        /// reported through the item's user error text, otherwise the exception message itself is
        /// shown and returned.
        /// </summary>
        protected string GetExceptionMessage(PwbException exception){
            if ((object)exception.ErrorItem != null){
                return this.ReportItemError(exception.ErrorItem);
            }
            this.ShowMessage(exception.Message, MessageType.Error);
            return exception.Message;
        }
        /// <summary>
        /// Shows the item's user error text as an error message and returns that text.
        /// </summary>
        protected string ReportItemError(Item errorItem){
            ArasHelper.RequireNotNull((object)errorItem, "Parameter ErrorItemObj is null.");
            return this.ShowItemError(errorItem, MessageType.Error);
        }
        /// <summary>
        /// Builds a user-facing text from an Aras error item. The error string is the base, " / "
        /// plus the detail is appended when the detail is not empty, and the item-locked server
        /// exception is wrapped in a readable sentence. Example: string "E" and detail "D" give "E
        /// / D".
        /// </summary>
        protected string GetUserErrorString(Item errorItem){
            ArasHelper.RequireNotNull((object)errorItem, "Parameter ErrorItemObj is null");
            string errorCode = errorItem.getErrorCode();
            string errorString = errorItem.getErrorString();
            string errorDetail = errorItem.getErrorDetail();
            string errorSource = errorItem.getErrorSource();
            // All four error parts are logged, even though only the string and detail reach the
            // user.
            LogWriter.WriteLine("PdmAction.GetUserErrorString -> ErrorCode:'" + errorCode + "' / ErrorString:'" + errorString + "' / ErrorDetail:'" + errorDetail + "' / ErrorSource:'" + errorSource + "'", true);
            string userError = errorString;
            if (!ArasHelper.IsNullOrEmpty(errorDetail)){
                userError = userError + " / " + errorDetail;
            }
            // The comparison uses the raw error string, while the wrapped text includes the
            // detail. Example: that exception string with detail "D" becomes "The item is locked
            // by someone else (Aras.Server.Core.ItemIsLockedBySomeoneElseException / D)."
            if (errorString == "Aras.Server.Core.ItemIsLockedBySomeoneElseException"){
                userError = "The item is locked by someone else (" + userError + ").";
            }
            return userError;
        }
        /// <summary>
        /// Shows the item's user error text with the given message type and returns the same text,
        /// so callers can log or reuse it.
        /// </summary>
        protected string ShowItemError(Item errorItem, MessageType messageType){
            string message = this.GetUserErrorString(errorItem);
            this.ShowMessage(message, messageType);
            return message;
        }
        /// <summary>
        /// Unlike ShowMessage, rejects a null message before adding it.
        /// </summary>
        protected void ShowInformation(string message){
            ArasHelper.RequireNotNull((object)message, "Parameter Message is null.");
            this.ShowMessage(message, MessageType.Information);
        }
        protected void ShowMessage(string message, MessageType messageType){
            // ResponseElement is passed by ref, so the helper appends the message under the
            // current response element.
            ArasHelper.AddMessageToUser(message, messageType, ref ResponseElement);
        }
        /// <summary>
        /// Dialog XML is added as a child tree under a "dialogs" parent with an empty child tag
        /// name, unlike AddNodesInfoToResponse, which uses "node" under "nodes" and the plain
        /// variant.
        /// </summary>
        protected void AddDialogsToResponse(string xmlInfo){
            ArasHelper.RequireNotNull((object)xmlInfo, "Parameter XmlInfoStr is null.");
            string childTagName = "";
            string parentTagName = "dialogs";
            this.AddResponseInformationWithXmlChildTree(xmlInfo, childTagName, parentTagName);
        }
        /// <summary>
        /// Parses "key=value" pairs separated by '|' through ArasHelper.ParseDictionary and
        /// appends, for each pair, an element named "a" holding the value with the key as its name
        /// attribute. Example: "Color=red|Size=2" gives two such elements, named Color and Size.
        /// </summary>
        protected void AddNamedAttributes(string infoDict){
            foreach (KeyValuePair<string, string> entry in ArasHelper.ParseDictionary(infoDict, "|", "=")){
                ResponseFunction.AppendElement("a", entry.Value).SetAttribute("name", entry.Key);
            }
        }
        /// <summary>
        /// Queries the items described by the string, wraps each as an object node or relation
        /// node, and appends all nodes to the response in query order. Flexible item info is
        /// retrieved in one session call for all object nodes before anything is appended.
        /// </summary>
        protected void AddPdmNodesToResponse(string itemsToReturnInfo){
            LogWriter.WriteLine("PdmAction.AddPdmNodesToResponse -> ItemsToReturnInfoStr:'" + itemsToReturnInfo + "'", true);
            ItemQueryService queryService = new ItemQueryService(Innovator, SessionInfo, LogWriter);
            List<Item> items = queryService.QueryItemsFromString(itemsToReturnInfo);
            List<PdmNodeBase> nodes = new List<PdmNodeBase>();
            List<PdmObject2> objects = new List<PdmObject2>();
            foreach (Item foundItem in items){
                Item item = foundItem;
                // Items without source_id are handled as objects and items with one as relations.
                // Only objects are handed to the session's flexible item info call.
                if (string.IsNullOrEmpty(item.getProperty("source_id"))){
                    // item is copied into a local because the PdmObject2 constructor takes it by
                    // ref.
                    PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref item, ref LogWriter);
                    objects.Add(pdmObject);
                    nodes.Add((PdmNodeBase)pdmObject);
                } else {
                    // Relation nodes are built with "*" for both trailing arguments and are not
                    // passed to the flexible item info call.
                    nodes.Add((PdmNodeBase)new PdmRelation(Innovator, SessionInfo, item, true, ref LogWriter, "*", "*"));
                }
            }
            // The session call is skipped when the query returned only relations or nothing at
            // all.
            if (objects.Count > 0){
                SessionInfo.RetrieveAndSaveFlexibleItemInfo("ProcessCustomMethodOutput", objects);
            }
            ResponseBuilder.AppendItems((IList<PdmNodeBase>)nodes, false, ref ResponseElement);
        }
        protected void AddNodesInfoToResponse(string xmlInfo){
            ArasHelper.RequireNotNull((object)xmlInfo, "Parameter XmlInfoStr is null.");
            string childTagName = "node";
            string parentTagName = "nodes";
            this.AddResponseInformation(xmlInfo, childTagName, parentTagName);
        }
        /// <summary>
        /// Turns the result item of a custom server method into response content. The session
        /// processes the item first; then its dialog attributes and its custom method output are
        /// each logged and routed through ProcessOutputDictionary; finally any table data stored in
        /// the session's server API entries is written as XML under the response element.
        /// </summary>
        protected void ProcessMethodResultItem(string methodName, Item methodResultItem){
            SessionInfo.ProcessCustomMethodResultItem(methodResultItem);
            IDictionary<string, string> resultDict = ArasHelper.DialogAttrsItemToDictionary(methodResultItem);
            LogWriter.WriteLine("methodResultItemDict:", true);
            // tableInfo is filled by the out argument of GetServerApiEntry further down.
            IDictionary<string, string> outputDict, tableInfo;
            foreach (KeyValuePair<string, string> entry in resultDict){
                LogWriter.WriteLine("'" + entry.Key + "' -> '" + entry.Value + "'", true);
            }
            // Dialog attributes are processed before the method output, so their messages and
            // nodes come first in the response.
            this.ProcessOutputDictionary(methodName, resultDict);
            // The output dictionary may be null; ProcessCustomMethodOutput then only logs that it
            // is null, so the second pass adds nothing.
            outputDict = ArasHelper.CustomMethodOutputItemToDict(methodResultItem);
            LogWriter.WriteLine("methodOutputItemDict:", true);
            if (outputDict != null){
                foreach (KeyValuePair<string, string> entry in outputDict){
                    LogWriter.WriteLine("'" + entry.Key + "' -> '" + entry.Value + "'", true);
                }
            }
            this.ProcessOutputDictionary(methodName, outputDict);
            // The table data entry holds, under the TableAttrNamesKey key, the table names joined
            // by "@@@"; without that key no output element is added at all.
            SessionInfo.GetServerApiEntry(ServerApiData.MethodOutputData.ToString(), MethodOutputDataType.TableData.ToString(), out tableInfo);
            if (tableInfo != null && tableInfo.Count > 0 && tableInfo.ContainsKey(SessionInfo.TableAttrNamesKey())){
                string tableAttrNames = tableInfo[SessionInfo.TableAttrNamesKey()];
                LogWriter.WriteLine("tableAttrNames:'" + tableAttrNames + "'", true);
                // Example: "Parts@@@<@@dummy@@>" splits into "Parts" and the dummy marker, and the
                // marker is dropped, leaving the single table "Parts".
                List<string> tableNames = ArasHelper.SplitToList(tableAttrNames, "@@@", StringSplitOptions.None);
                // The condition holds only when exactly two names were found and the second one is
                // the "<@@dummy@@>" marker.
                if (tableNames.Count != 1 && tableNames.Count == 2 && tableNames[1] == "<@@dummy@@>"){
                    tableNames.RemoveAt(1);
                }
                // The output element and its TableData child are appended as soon as the names key
                // exists, even if no named table has entries.
                XmlElement outputElement = ResponseDocument.CreateElement(SessionInfo.ServerApiOutputKey());
                ResponseElement.AppendChild((XmlNode)outputElement);
                XmlElement tableElement = ResponseDocument.CreateElement(MethodOutputDataType.TableData.ToString());
                outputElement.AppendChild((XmlNode)tableElement);
                foreach (string tableName in tableNames){
                    // Each table's contents are stored in the session under "TableData@@@" plus
                    // the table name, within the same MethodOutputData group.
                    string tableKey = MethodOutputDataType.TableData.ToString() + "@@@" + tableName;
                    IDictionary<string, string> tableDict;
                    SessionInfo.GetServerApiEntry(ServerApiData.MethodOutputData.ToString(), tableKey, out tableDict);
                    // A missing or empty table adds no "o" element; each non-empty table gets one
                    // "o" element named after it.
                    if (tableDict != null && tableDict.Count > 0){
                        XmlElement tableObjectElement = ResponseDocument.CreateElement("o");
                        tableElement.AppendChild((XmlNode)tableObjectElement);
                        tableObjectElement.SetAttribute("name", tableName);
                        foreach (KeyValuePair<string, string> tableEntry in tableDict){
                            LogWriter.WriteLine("tableDictEntry:'" + tableEntry.Key + "' -> '" + tableEntry.Value + "'", true);
                            // A value that contains "@@@@" holds rows: each row is a set of
                            // "key=value" pairs joined by "@@@". Example: "a=1@@@b=2@@@@a=3@@@b=4"
                            // gives two row objects, {a=1, b=2} and {a=3, b=4}.
                            List<string> rows = ArasHelper.SplitToList(tableEntry.Value, "@@@@", StringSplitOptions.None);
                            if (rows.Count != 1){
                                if (rows.Count == 2 && rows[1] == "<@@dummy@@>"){
                                    rows.RemoveAt(1);
                                }
                                // Marking the table object with containsLists="row" happens once
                                // per row-valued entry; the rows are appended as "row" objects
                                // under it.
                                tableObjectElement.SetAttribute("containsLists", "row");
                                foreach (string row in rows){
                                    IDictionary<string, string> rowDict = ArasHelper.ParseDictionary(row, "@@@", "=");
                                    XmlQuery.AppendObject("", rowDict, ref tableObjectElement, "row");
                                }
                                continue;
                            }
                            // Without "@@@@" the value is a plain list or a single value. "x@@@y"
                            // becomes a list attribute with x and y; "x@@@<@@dummy@@>" loses the
                            // marker but is still written as a one-element list; "x" alone becomes
                            // a normal attribute.
                            List<string> values = ArasHelper.SplitToList(tableEntry.Value, "@@@", StringSplitOptions.None);
                            if (values.Count != 1){
                                if (values.Count == 2 && values[1] == "<@@dummy@@>"){
                                    values.RemoveAt(1);
                                }
                                XmlQuery.AppendListAttribute(tableEntry.Key, values, ref tableObjectElement);
                            } else {
                                XmlQuery.AppendAttribute(tableEntry.Key, tableEntry.Value, ref tableObjectElement);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Feeds the fixed output keys through ProcessCustomMethodOutput in this order, which is
        /// also the order of their content in the response: log lines, user lines, info, warning
        /// and error messages, items to return and the internal info dictionary.
        /// </summary>
        private void ProcessOutputDictionary(string methodName, IDictionary<string, string> outputInfoDict){
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "LogLines", ModeI.First);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "UserLines", ModeI.Second);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "InfoMessages", ModeI.Third);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "WarningMessages", ModeI.Fourth);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "ErrorMessages", ModeI.Fifth);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "ItemsToReturn", ModeI.Eighth);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "InternalInfoDict", ModeI.Seventh);
        }
        private void AddResponseInformation(string xmlInfo, string childTagName, string parentTagName){
            // Pass-through that supplies ResponseElement by ref to the ArasHelper call.
            ArasHelper.AddResponseInformation(xmlInfo, childTagName, parentTagName, ref ResponseElement);
        }
        private void AddResponseInformationWithXmlChildTree(string xmlInfo, string childTagName, string parentTagName){
            // Same as AddResponseInformation, but uses the ArasHelper variant that adds the XML as
            // a child tree.
            ArasHelper.AddResponseInformationWithXmlChildTree(xmlInfo, childTagName, parentTagName, ref ResponseElement);
        }
        /// <summary>
        /// Appends a child element named childTagName to the response. Creo clients get the value
        /// as a "key" attribute, all other clients as text content. Example: ("relationToDelete",
        /// "ABC") gives &lt;relationToDelete key="ABC"/&gt; for Creo and
        /// &lt;relationToDelete&gt;ABC&lt;/relationToDelete&gt; otherwise.
        /// </summary>
        protected void AddCustomTagToResponse(string childTagName, string childTextContent){
            ArasHelper.RequireNotNull((object)childTagName, "PdmAction.AddCustomTagToResponseXml -> 'ChildTagName' is null !");
            ArasHelper.RequireNotNull((object)childTextContent, "PdmAction.AddCustomTagToResponseXml -> 'ChildTextContent' is null !");
            // The element is created from ResponseElement's own document so it can be appended
            // there.
            XmlDocument document = ResponseElement.OwnerDocument;
            XmlElement childElement = document.CreateElement(childTagName);
            ResponseElement.AppendChild((XmlNode)childElement);
            if (!(SessionInfo.GetCadClient() == "Creo")){
                XmlText textNode = document.CreateTextNode(childTextContent);
                childElement.AppendChild((XmlNode)textNode);
                return;
            }
            childElement.SetAttribute("key", childTextContent);
        }
        /// <summary>
        /// Writes the queued messages into the response in queue order; the list is not cleared, so
        /// calling this twice adds the same messages twice.
        /// </summary>
        protected void ProcessPendingMessages(){
            foreach (TypedMessage message in PendingMessages){
                this.ShowMessage(message.GetText(), message.GetMessageType());
            }
        }
        /// <summary>
        /// Splits a string of brace-wrapped values separated by "} {" and passes each part through
        /// ArasHelper.TrimBraces. Example: "{a} {b}" splits into "{a" and "b}" before trimming; a
        /// string without the separator yields one part.
        /// </summary>
        protected string[] SplitMqString(string mqString){
            ArasHelper.RequireNotNull((object)mqString, "Parameter MQString is null.");
            var separators = new string[1];
            separators[0] = "} {";
            string[] parts = mqString.Split(separators, StringSplitOptions.None);
            var result = new string[parts.Length];
            for (int index = 0; index < parts.Length; index++) {
                result[index] = ArasHelper.TrimBraces(parts[index]);
            }
            return result;
        }
        /// <summary>
        /// Returns the session or throws a PwbException when it is null; the constructor already
        /// rejects a null session, so this throws only if the field is set to null later.
        /// </summary>
        protected PdmSessionInfo GetSessionInfo2(){
            if (SessionInfo == null){
                LogWriter.WriteLine("PdmAction.GetSessionInfo -> _GetSessionInfoObj == null !", true);
                throw new PwbException("PdmSessionInfo does not exist.", "");
            }
            return SessionInfo;
        }
        /// <summary>
        /// Appends the relations reported by ItemCollectionMerger.FindClassificationMismatches,
        /// except those whose Supersedes value equals their own current item ID.
        /// </summary>
        protected void AddInstancesToResponse(VersionedItemInfo versionInfo, PdmObject2 pdmObject){
            ItemCollectionMerger merger = new ItemCollectionMerger();
            foreach (PdmRelation relation in merger.FindClassificationMismatches(Innovator, SessionInfo, ref ResponseDocument, ref LogWriter, versionInfo, pdmObject)) {
                if (((PdmNodeBase)relation).Supersedes() != ((PdmNodeBase)relation).CurrentItem().getID()){
                    ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                }
            }
        }
        /// <summary>
        /// Updates supersede information on an object after a new generation was created. Null
        /// arguments only log, and a false result from ClearAttributes stops the method. A changed
        /// revision clears Supersedes and tells the user to reload; otherwise Supersedes is set to
        /// the new item's ID and, when the version info's object ID differs from the current item,
        /// mismatched relations are appended.
        /// </summary>
        protected void AddGenerationChangeInfo(VersionedItemInfo versionInfo, Item newItem, ref PdmObject2 pdmObject){
            if (versionInfo == null || (object)newItem == null || pdmObject == null){
                LogWriter.WriteLine("PdmAction.AddGenerationChangeInfo -> returning because of null references", true);
                return;
            }
            if (!pdmObject.ClearAttributes()){
                return;
            }
            string revisionAttr = SessionInfo.GetRevisionAttribute();
            // Example: the current item has revision "A" and the new item "B", so the reload
            // message is shown and no relations are appended.
            if (((PdmNodeBase)pdmObject).CurrentItem().getProperty(revisionAttr) != newItem.getProperty(revisionAttr)){
                ((PdmNodeBase)pdmObject).SetSupersedes((string)null);
                string displayName = ArasHelper.GetDisplayName(((PdmNodeBase)pdmObject).CurrentItem(), this.GetSessionInfo2().GetFileTypeAttrValue(), this.GetSessionInfo2().GetCadPartNumberAttr(), this.GetSessionInfo2().GetFilePartNumberAttr());
                this.ShowInformation("A new revision of the item '" + displayName + "' was created. Please re-expand/re-load the current structure.");
                return;
            }
            ((PdmNodeBase)pdmObject).SetSupersedes(newItem.getID());
            if (versionInfo.ObjectId() != ((PdmNodeBase)pdmObject).CurrentItem().getID()){
                this.AddInstancesToResponse(versionInfo, pdmObject);
            }
        }
        /// <summary>
        /// Convenience form of DeleteItemRelationByName with no instance name, so the whole
        /// relation path is taken.
        /// </summary>
        protected Item DeleteItemRelation(Item relationItem, bool addToResponse){
            string instanceName = "";
            return this.DeleteItemRelationByName(relationItem, addToResponse, instanceName);
        }
        /// <summary>
        /// Wraps the raw relation item as a relation node and deletes it with the success message
        /// enabled.
        /// </summary>
        protected Item DeleteItemRelationByName(Item relationItem, bool addToResponse, string instanceName){
            PdmRelation relation = new PdmRelation(Innovator, SessionInfo, relationItem, true, ref LogWriter, "*", "*");
            return this.DeleteRelationInstance(relation, addToResponse, true, instanceName);
        }
        /// <summary>
        /// Convenience form of DeleteRelationInstance with no instance name, leaving the message
        /// choice to the caller.
        /// </summary>
        protected Item DeleteRelation(PdmRelation relation, bool addToResponse, bool showMessage){
            string instanceName = "";
            return this.DeleteRelationInstance(relation, addToResponse, showMessage, instanceName);
        }
        /// <summary>
        /// With CAD instances in use and a non-empty instance name, only that instance is removed
        /// from the relation, which can still remove the relation when it was the last instance.
        /// Otherwise the GetItem result of the current relation is taken as the deletion result: an
        /// error item produces an error message, and a successful one adds a relationToDelete tag
        /// and an optional information message when addToResponse is set.
        /// </summary>
        protected Item DeleteRelationInstance(PdmRelation relation, bool addToResponse, bool showMessage, string instanceName){
            PdmRelation currentRelation = relation.CurrentItem();
            ArasHelper.RequireNotNull((object)currentRelation);
            PdmObject2 parentObject = currentRelation.ClearAttributes();
            // When a new version is forced, the parent is unlocked and locked again before
            // deleting.
            if (SessionInfo.IsCreateNewVersionForced() && parentObject.ClearAttributes()){
                parentObject.GetAttributes();
                parentObject.PrintAttributes();
            }
            Item resultItem = null;
            // The noInstances result of RemoveInstancesFromMultiQuantityRel is not used here.
            if (this.GetSessionInfo2().IsUseCadInstance() && !ArasHelper.IsNullOrEmpty(instanceName)){
                LogWriter.WriteLine("PdmAction.DeleteInstanceRelation -> removing instance name '" + instanceName + "'", true);
                string[] instanceNames = new string[]{instanceName};
                bool noInstances = false;
                this.RemoveInstancesFromMultiQuantityRel(instanceNames, relation, ref resultItem, out noInstances);
            } else {
                // resultItem is returned in every branch; in the instance path it holds the last
                // deletion result, or stays null when no instance matched.
                resultItem = currentRelation.GetItem();
                if (resultItem.isError()){
                    // The user error text of the failed item is embedded in the message together
                    // with the relation's display name.
                    string errorString = this.GetUserErrorString(resultItem);
                    string displayName = ArasHelper.GetDisplayName(((PdmNodeBase)currentRelation).CurrentItem(), SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());
                    this.ShowMessage("The object '" + displayName + "' could not be deleted. (" + errorString + ")", MessageType.Error);
                } else if (addToResponse){
                    // The tag carries the relation's current item ID, and in Creo sessions it goes
                    // into the key attribute.
                    this.AddCustomTagToResponse("relationToDelete", ((PdmNodeBase)currentRelation).CurrentItem().getID());
                    if (showMessage){
                        this.ShowInformation("Deleted relation of type '" + currentRelation.GetPdmClass() + "'.");
                    }
                }
            }
            return resultItem;
        }
        /// <summary>
        /// Processes the "r" children of a request element in two phases: "delete" elements remove
        /// the named instances from their relations, and, when the session allows deleting
        /// instances that are not loaded, "deleteSurplus" elements search the parent's structure
        /// for a relation that holds the named instance. hasDeletions is only ever set to true
        /// here, so the caller's initial value stays when neither kind of element exists.
        /// </summary>
        protected void DeleteChildRelations(PdmObject2 parentObject, XmlElement childrenElement, ref IDictionary<string, PdmRelationGroup> expandTargets, bool useGivenRelation, ref bool hasDeletions){
            ArasHelper.RequireNotNull((object)childrenElement, "Parameter ChildrenXmlElem is null");
            IList<XmlElement> deleteElements = XmlQuery.FindChildElements(childrenElement, "r", "action", "delete");
            if (deleteElements.Count > 0){
                hasDeletions = true;
            }
            foreach (XmlElement deleteElement in deleteElements) {
                // Each "r" element with action "delete" names the relation by OBID and Class. For
                // classes using separate relations per instance, PwbRelationKey and the singular
                // instance name attribute are used instead.
                string relationKey = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, "a[@name=\"OBID\"]");
                string relationClass = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, "a[@name=\"Class\"]");
                // The class is reduced to its main class before the separate-relations check, so
                // the check never sees a sub class.
                relationClass = ClassNameMapper.GetMainClass(relationClass);
                string instanceAttrName = SessionInfo.GetInstanceNamesPwbInfoAttr();
                if (SessionInfo.IsUseSeparateRelationsForInstances(relationClass)){
                    instanceAttrName = SessionInfo.GetInstanceNamePwbInfoAttr();
                    relationKey = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, "a[@name=\"PwbRelationKey\"]");
                }
                // The instance names are read from the properties child of the relation element,
                // in the brace-wrapped form SplitMqString expects.
                string instanceNamesStr = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"" + instanceAttrName + "\"]");
                string[] instanceNames = this.SplitMqString(instanceNamesStr);
                // Collects relations that still exist after the deletion, keyed by relation ID, so
                // each is appended only once for this element.
                IDictionary<string, PdmRelation> remainingRelations = new Dictionary<string, PdmRelation>();
                // No dictionary for empty relations is passed, so relations left without instances
                // are not collected here.
                this.DeleteInstances(parentObject, relationKey, relationClass, instanceNames, ref expandTargets, ref remainingRelations, useGivenRelation, (Dictionary<string, PdmRelation>)null);
                foreach (KeyValuePair<string, PdmRelation> entry in remainingRelations) {
                    PdmRelation remainingRelation = entry.Value;
                    // With the BOM part structure setting, a right-side object given in the request that differs
                    // from the relation's current right side replaces it before the relation is
                    // appended.
                    if (SessionInfo.IsUseBomPartStructure()){
                        string rightKey = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, "a[@name=\"Right\"]");
                        string rightClass = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, "a[@name=\"Class2\"]");
                        if (rightKey != null && rightClass != null && !rightKey.Equals(remainingRelation.Unlock())){
                            // A null lookup result leaves the relation's right side unchanged.
                            Item rightItem = Innovator.getItemById(ClassNameMapper.GetMainClass(rightClass), rightKey);
                            if ((object)rightItem != null){
                                PdmObject2 rightObject = new PdmObject2(Innovator, SessionInfo, ref rightItem, ref LogWriter);
                                remainingRelation.SetRightObject(rightObject);
                            }
                        }
                    }
                    // Every surviving relation is appended, whether or not its right side was
                    // replaced.
                    ResponseBuilder.AppendNode((PdmNodeBase)remainingRelation, ref ResponseElement);
                }
                // Only the exact text "true" triggers the multishape update, which gets the same
                // instance names that were deleted.
                string isMultishapeNode = XmlQuery.GetSingleNodeValue((XmlNode)deleteElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"Multishape_IsMultishapeNode\"]");
                if (!string.IsNullOrEmpty(isMultishapeNode) && isMultishapeNode == "true"){
                    this.UpdateMultishapeInfo(parentObject, deleteElement, instanceNames);
                }
            }
            // The surplus phase runs only with this session setting; otherwise the method ends
            // after the "delete" elements.
            if (!SessionInfo.IsDeleteNotLoadedInstances()){
                return;
            }
            IList<XmlElement> surplusElements = XmlQuery.FindChildElements(childrenElement, "r", "action", "deleteSurplus");
            if (surplusElements.Count > 0){
                hasDeletions = true;
                Item relationItems = null;
                // The relations to search depend on the parent: a true Supersedes result expands
                // the BOM part structure one level, otherwise a true RefreshLockedByOther result
                // expands the document structure. When neither holds, relationItems stays null and
                // only the fallback below can apply.
                if (parentObject.Supersedes()){
                    relationItems = ItemLoader.ExpandSingleLevel(Innovator, ((PdmNodeBase)parentObject).CurrentItem().getID(), SessionInfo.GetBomPartStructMainClass(), "", true, (TempFileWriter)null);
                } else if (parentObject.RefreshLockedByOther()){
                    relationItems = ItemLoader.ExpandSingleLevel(Innovator, ((PdmNodeBase)parentObject).CurrentItem().getID(), SessionInfo.GetDocStructMainClass(), "", true, (TempFileWriter)null);
                }
                // Surplus elements always use the plural instance names attribute, even for
                // classes with separate relations per instance.
                string surplusInstanceAttr = SessionInfo.GetInstanceNamesPwbInfoAttr();
                foreach (XmlElement surplusElement in surplusElements) {
                    bool deleted = false;
                    string surplusNamesStr = XmlQuery.GetSingleNodeValue((XmlNode)surplusElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"" + surplusInstanceAttr + "\"]");
                    string[] surplusNames = this.SplitMqString(surplusNamesStr);
                    if ((object)relationItems != null && !relationItems.isError()){
                        int relationCount = relationItems.getItemCount();
                        bool isCollection = relationItems.isCollection();
                        int relationIndex = 0;
                        // The post-increment runs the body relationCount times with relationIndex
                        // 1 to relationCount, hence the index minus one. Example: 3 relations read
                        // indices 0, 1 and 2; a single non-collection item is used directly.
                        while (relationIndex++ < relationCount) {
                            Item relationItem = null;
                            if (!isCollection){
                                relationItem = relationItems;
                            } else {
                                relationItem = relationItems.getItemByIndex(relationIndex - 1);
                            }
                            // Only the first surplus name is used to find the relation; once
                            // found, all surplus names are deleted from it and the search stops. A
                            // PwbException during the check skips that relation and the loop
                            // continues.
                            try {
                                if (this.IsInstanceNameInRelation(relationItem, surplusNames[0], ref expandTargets, useGivenRelation)){
                                    IDictionary<string, PdmRelation> unusedRelations = null;
                                    this.DeleteInstances(parentObject, relationItem.getID(), relationItem.getType(), surplusNames, ref expandTargets, ref unusedRelations, useGivenRelation, (Dictionary<string, PdmRelation>)null);
                                    deleted = true;
                                    break;
                                }
                            } catch (PwbException) {
                            }
                        }
                    }
                    // Fallback for surplus instances not found above: the CAD document linked to
                    // the part is searched, but only when non-BOM 3D CAD documents are used, the
                    // parent's Supersedes result is true, and exactly one part-to-CAD link exists.
                    if (!deleted && SessionInfo.IsUseNonBom3DCadDocs() && parentObject.Supersedes()){
                        ICollection<string> partIds = new List<string>();
                        partIds.Add(((PdmNodeBase)parentObject).CurrentItem().getID());
                        // Both true flags are passed along with the single part ID, without an
                        // extra ID set.
                        IList<ConfigurationLink> links = ItemLoader.GetExpandPartCadRelationsWithCad(Innovator, SessionInfo, partIds, true, true, (HashSet<string>)null);
                        if (links.Count == 1){
                            Item cadRelations = ItemLoader.ExpandSingleLevel(Innovator, links[0].ConfigItem.getID(), SessionInfo.GetDocStructMainClass(), "", true, (TempFileWriter)null);
                            int cadCount = cadRelations.getItemCount();
                            bool cadIsCollection = cadRelations.isCollection();
                            int cadIndex = 0;
                            while (cadIndex++ < cadCount) {
                                Item cadRelation = null;
                                if (!cadIsCollection){
                                    cadRelation = cadRelations;
                                } else {
                                    cadRelation = cadRelations.getItemByIndex(cadIndex - 1);
                                }
                                try {
                                    // In this fallback the found relation is always used as given,
                                    // without looking it up in expandTargets.
                                    if (this.IsInstanceNameInRelation(cadRelation, surplusNames[0], ref expandTargets, true)){
                                        IDictionary<string, PdmRelation> unusedCadRelations = null;
                                        this.DeleteInstances(parentObject, cadRelation.getID(), cadRelation.getType(), surplusNames, ref expandTargets, ref unusedCadRelations, true, (Dictionary<string, PdmRelation>)null);
                                        break;
                                    }
                                } catch (PwbException) {
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Reports whether the relation holds an instance with the given name. Unless
        /// useGivenRelation is set, the relation is replaced by the single relation stored in
        /// expandTargets under the ID of the object returned by Lock; a count other than one
        /// throws, and a missing key throws from the dictionary lookup. Example: instances "A" and
        /// "B" with name "B" return true, with name "C" false.
        /// </summary>
        private bool IsInstanceNameInRelation(Item relationItem, string instanceName, ref IDictionary<string, PdmRelationGroup> expandTargets, bool useGivenRelation){
            PdmRelation relation = new PdmRelation(Innovator, this.GetSessionInfo2(), relationItem, true, ref LogWriter, "*", "*");
            if (!useGivenRelation){
                PdmObject2 childObject = relation.Lock();
                List<PdmRelation> relations = expandTargets[((PdmNodeBase)childObject).CurrentItem().getID()].Relations;
                if (relations.Count != 1){
                    throw new PwbException("PdmAction.IsInstancenameInRelation -> PdmRelList.Count == " + relations.Count.ToString() + " != 1 !", "");
                }
                relation = relations[0];
            }
            // A relation of the BOM part structure class uses the BOM instance class and
            // CadDocInstanceRelation name attribute; any other class uses the CAD instance class
            // and CadInstNameAttr.
            bool isBomRelation = relation.GetClassName() == this.GetSessionInfo2().GetBomPartStructMainClass();
            string instanceRelationType = isBomRelation ? this.GetSessionInfo2().GetPdmBomInstanceClass() : this.GetSessionInfo2().GetPdmCadInstanceClass();
            // Instance rows are fetched fresh from the server, so the check sees the current state
            // rather than any cached instance lists.
            Item relationships = ((PdmNodeBase)relation).CurrentItem().fetchRelationships(instanceRelationType);
            if (relationships.isError()){
                throw new PwbException("PdmAction.IsInstancenameInRelation (" + instanceName + ") -> " + relationships.getErrorString(), "");
            }
            // The XPath selects the nested instance items under the relation's Relationships
            // element.
            Item instances = relationships.getItemsByXPath("//Item/Relationships/Item");
            int count = instances.getItemCount();
            LogWriter.WriteLine("Count: '" + count.ToString() + "'", true);
            for (int index = 0; index < count; index++){
                Item instanceItem = instances.getItemByIndex(index);
                string nameAttr = isBomRelation ? this.GetSessionInfo2().GetCadDocInstanceRelation() : this.GetSessionInfo2().GetCadInstNameAttr();
                string currentName = instanceItem.getProperty(nameAttr);
                LogWriter.WriteLine("CurrentInstanceRelName: '" + currentName + "'", true);
                // The comparison is exact and case-sensitive; the first matching instance ends the
                // search.
                if (instanceName == currentName){
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Removes the named instances from one relation. A relation item that cannot be loaded
        /// only logs. Unless useGivenRelation is set, the relation is swapped for the single one in
        /// expandTargets and its ID and type are taken from it. A relation that still exists
        /// afterwards is stored in remainingRelations, keyed by ID, or appended to the response
        /// directly when that dictionary is null. A relation whose last instance went is only
        /// logged, because RemoveInstancesFromMultiQuantityRel already reported it.
        /// </summary>
        protected void DeleteInstances(PdmObject2 parentObject, string relationId, string relationType, string[] instanceNames, ref IDictionary<string, PdmRelationGroup> expandTargets, ref IDictionary<string, PdmRelation> remainingRelations, bool useGivenRelation, Dictionary<string, PdmRelation> emptyRelations = null){
            Item relationItem = Innovator.getItemById(relationType, relationId);
            if ((object)relationItem == null){
                LogWriter.WriteLine("PdmAction.DeleteInstances -> did not find RelationItem(" + relationType + "/" + relationId + "), continuing.", true);
                return;
            }
            PdmRelation relation = new PdmRelation(Innovator, this.GetSessionInfo2(), relationItem, true, ref LogWriter, "*", "*");
            if (!useGivenRelation){
                PdmObject2 childObject = relation.Lock();
                List<PdmRelation> relations = expandTargets[((PdmNodeBase)childObject).CurrentItem().getID()].Relations;
                if (relations.Count != 1){
                    throw new PwbException("PdmAction.DeleteInstances -> PdmRelList.Count == " + relations.Count.ToString() + " != 1 !", "");
                }
                relation = relations[0];
                // The ID and type are refreshed so the log line and existence check below refer to
                // the relation actually changed.
                relationId = ((PdmNodeBase)relation).CurrentItem().getID();
                relationType = ((PdmNodeBase)relation).CurrentItem().getType();
            }
            LogWriter.WriteLine("'" + relationId + "' / '" + relationType + "' / InstanceNameToDelete:'" + (instanceNames == null ? null : string.Join(" ", instanceNames)) + "'", true);
            Item deletedItem = null;
            bool noInstances = false;
            bool relationDeleted = this.RemoveInstancesFromMultiQuantityRel(instanceNames, relation, ref deletedItem, out noInstances);
            // noInstances means the relation had no instances when fetched; it is recorded once
            // per relation ID and only when a dictionary is given.
            if (noInstances && emptyRelations != null && !emptyRelations.ContainsKey(((PdmNodeBase)relation).CurrentItem().getID())){
                emptyRelations.Add(((PdmNodeBase)relation).CurrentItem().getID(), relation);
            }
            if (!relationDeleted){
                LogWriter.WriteLine("PdmAction.DeleteInstances -> '" + relationId + "' / '" + relationType + "' still has instances", true);
                // A relation that no longer exists is neither collected nor appended.
                if (ArasHelper.ItemExists(Innovator, relationType, relationId)){
                    if (remainingRelations != null){
                        // A second deletion on the same relation replaces the stored entry, so the
                        // latest node state is appended later.
                        if (remainingRelations.ContainsKey(((PdmNodeBase)relation).CurrentItem().getID())){
                            remainingRelations[((PdmNodeBase)relation).CurrentItem().getID()] = relation;
                            return;
                        }
                        remainingRelations.Add(((PdmNodeBase)relation).CurrentItem().getID(), relation);
                        return;
                    }
                    // The surplus phase of DeleteChildRelations passes a null dictionary, so
                    // relations changed there are appended at once.
                    ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                    return;
                }
            } else {
                LogWriter.WriteLine("PdmAction.DeleteInstances -> deleted last instance of '" + relationId + "' / '" + relationType + "'", true);
            }
        }
        /// <summary>
        /// Expands the BOM part structure of the part left to right toward the part class, with
        /// empty results not reported and the error text discarded. Callers in this class look the
        /// result up by child item ID and expect one relation per child.
        /// </summary>
        protected IDictionary<string, PdmRelationGroup> ExpandPartRelations(PdmObject2 parentPart){
            ArasHelper.RequireNotNull((object)parentPart, "Parameter ParentPartPdmObj is null");
            PdmTreeExpander expander = new PdmTreeExpander(Innovator, this.GetSessionInfo2(), parentPart, ref LogWriter);
            expander.SetReportEmptyResults(false);
            string errorMessage = "";
            string relationType = this.GetSessionInfo2().GetBomPartStructMainClass();
            string relationSubClass = this.GetSessionInfo2().GetBomPartStructSubClass();
            bool leftToRight = true;
            string targetClass = this.GetSessionInfo2().GetPdmPartClass();
            bool expandFlag = false;
            // The final false flag differs from ExpandCadRelations, which passes true.
            expander.Expand(relationType, relationSubClass, leftToRight, targetClass, "", ref errorMessage, expandFlag);
            return expander.GetExpandedRelations();
        }
        /// <summary>
        /// Expands the part-to-CAD relation configured in the session, split into main and sub
        /// class, left to right toward the file type class.
        /// </summary>
        protected IDictionary<string, PdmRelationGroup> ExpandCadRelations(PdmObject2 parentCad){
            ArasHelper.RequireNotNull((object)parentCad, "Parameter ParentCadPdmObj is null");
            PdmTreeExpander expander = new PdmTreeExpander(Innovator, this.GetSessionInfo2(), parentCad, ref LogWriter);
            expander.SetReportEmptyResults(false);
            string errorMessage = "";
            string relationPath = this.GetSessionInfo2().GetCadRelatedRelation();
            string relationType = ClassNameMapper.GetMainClass(relationPath);
            string relationSubClass = ClassNameMapper.GetSubClass(relationPath);
            bool leftToRight = true;
            string targetClass = this.GetSessionInfo2().GetFileTypeAttrValue();
            expander.Expand(relationType, relationSubClass, leftToRight, targetClass, "", ref errorMessage, true);
            return expander.GetExpandedRelations();
        }
        /// <summary>
        /// Creates or extends the relation without overriding the session default for the relation
        /// type.
        /// </summary>
        protected void CreateInstance(PdmObject2 parentPart, ChildPartInstanceInfo instanceInfo, ref IDictionary<string, PdmRelationGroup> expandTargets){
            this.CreateInstanceRelation(parentPart, instanceInfo, ref expandTargets, false, false);
        }
        /// <summary>
        /// Adds one instance under the parent for the child named by ObjectId2, with the instance
        /// name from PartNumber, the matrix from Revision and the description from Configuration2.
        /// An existing relation in expandTargets gets the instance added, or its existing instance
        /// updated when duplicate names are checked or CAD instances are used. A missing relation
        /// is created, registered in expandTargets under the child ID and given the instance, so
        /// later calls for the same child take the existing path.
        /// </summary>
        protected void CreateInstanceRelation(PdmObject2 parentPart, ChildPartInstanceInfo instanceInfo, ref IDictionary<string, PdmRelationGroup> expandTargets, bool overrideRelationType, bool useBomRelation){
            ArasHelper.RequireNotNull((object)parentPart, "Parameter ParentPartPdmObj is null.");
            ArasHelper.RequireNotNull((object)instanceInfo, "Parameter InstInfoObj is null.");
            bool checkDuplicates = SessionInfo.IsCheckForDuplicateInstanceNames();
            string childId = instanceInfo.ObjectId2;
            string instanceName = instanceInfo.PartNumber;
            string matrix = instanceInfo.Revision;
            string description = instanceInfo.Configuration2;
            // Example: two instances for child "C1" in a row: the first call creates the relation
            // and registers it, the second finds it here and only adds its instance.
            if (expandTargets.ContainsKey(childId)){
                LogWriter.WriteLine("Relation already exists.", true);
                List<PdmRelation> relations = expandTargets[childId].Relations;
                // Exactly one relation per child is expected; any other count throws a
                // PwbException.
                if (relations.Count != 1){
                    string message = "PdmAction.PerformAction -> PdmRelList.Count == ";
                    int count = relations.Count;
                    throw new PwbException(message + count.ToString() + " != 1 !", "");
                }
                PdmRelation relation = relations[0];
                // Without the duplicate check and without CAD instances, the instance is added
                // even if its name already exists.
                if (!checkDuplicates && !SessionInfo.IsUseCadInstance()){
                    this.AddInstanceToRelation(instanceName, matrix, description, relation, (IDictionary<string, string>)null, (string)null, (string)null, (string)null);
                    ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                    return;
                }
                // The IsLockedByUser2 result is used as a map from instance name to instance item.
                if (!relation.IsLockedByUser2().ContainsKey(instanceName)){
                    LogWriter.WriteLine("PdmAction.CreateInstance -> instance name '" + instanceName + "' does not exist yet, creating it.", true);
                    this.AddInstanceToRelation(instanceName, matrix, description, relation, (IDictionary<string, string>)null, (string)null, (string)null, (string)null);
                    ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                    return;
                }
                LogWriter.WriteLine("PdmAction.CreateInstance -> instance name '" + instanceName + "' already exists !", true);
                Item instanceItem = relation.IsLockedByUser2()[instanceName];
                string instanceType = instanceItem.getType();
                string instanceId = instanceItem.getID();
                // The attribute names follow the session's BOM setting, not the class of the
                // relation found.
                string matrixAttr = this.GetSessionInfo2().IsUseBomPartStructure() ? this.GetSessionInfo2().GetBomInstTrafoAttr() : this.GetSessionInfo2().GetCadInstTrafoAttr();
                string descriptionAttr = this.GetSessionInfo2().IsUseBomPartStructure() ? this.GetSessionInfo2().GetBomInstDescriptionAttr() : this.GetSessionInfo2().GetCadInstDescriptionAttr();
                IDictionary<string, string> attributes = new Dictionary<string, string>();
                attributes.Add(matrixAttr, matrix);
                attributes.Add(descriptionAttr, description);
                Item updateResult = ArasHelper.UpdateItem(Innovator, instanceId, instanceType, attributes, false);
                // The information message is queued before the result is checked, so it is queued
                // even when the update fails and an error is added.
                PendingMessages.Add(new TypedMessage("Instance '" + instanceName + "' already exists, updated it.", MessageType.Information));
                if (updateResult.isError()){
                    this.ReportItemError(updateResult);
                    return;
                }
            } else {
                LogWriter.WriteLine("part-to-part relation does not exist yet.", true);
                string childClass = instanceInfo.ClassName2;
                string relationType = "";
                // The relation type defaults to the session's BOM part structure setting. The overrideRelationType
                // argument replaces it with useBomRelation.
                if (this.UseBomRelation(overrideRelationType, useBomRelation)){
                    relationType = this.GetSessionInfo2().GetBomPartStructMainClass();
                } else {
                    relationType = this.GetSessionInfo2().GetDocStructMainClass();
                }
                string childType = ClassNameMapper.GetMainClass(childClass);
                Item childItem = Innovator.getItemById(childType, childId);
                // ArasHelper.RequireItem runs on the child item first, then an error item is
                // turned into a PwbException.
                ArasHelper.RequireItem(childItem, "Object of type '" + childType + "' does not exist.", (string)null);
                if (childItem.isError()){
                    throw new PwbException("PdmAction.PerformAction -> CurrentChildItem.isError !", "");
                }
                // The relation is created on the parent with KeepVersion and no extra attribute
                // dictionaries.
                Item relationItem = parentPart.CreateRelation2(childItem, relationType, (IDictionary<string, string>)null, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion, (IDictionary<string, string>)null, (IDictionary<string, string>)null, (IDictionary<string, string>)null);
                PdmObject2 childObject = new PdmObject2(Innovator, this.GetSessionInfo2(), ref childItem, ref LogWriter);
                PdmRelation relation = new PdmRelation(Innovator, this.GetSessionInfo2(), parentPart, relationItem, childObject, true, ref LogWriter);
                // The message describes both ends of the new relation from the nodes returned by
                // its ClearAttributes and Lock calls.
                PendingMessages.Add(new TypedMessage("Created '" + relation.GetClassName() + "' relation between '" + ((PdmNodeBase)relation.ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)relation.Lock()).Describe() + "'.", MessageType.Information));
                PdmRelationGroup relationGroup = new PdmRelationGroup(childObject);
                relationGroup.AddRelation(relation);
                // Registered before the instance is added, so later children in the same request
                // find this relation.
                expandTargets.Add(childId, relationGroup);
                this.AddInstanceToRelation(instanceName, matrix, description, relation, (IDictionary<string, string>)null, (string)null, (string)null, (string)null);
                // For BOM relations with a pre-processing method configured, an instance renamed
                // from a different previous part number is recorded as new name to previous name
                // in the relation's attributes. Example: PartNumber "inst_2" and previous "inst_1"
                // add the entry inst_2 to inst_1.
                if (relation.GetClassName() == SessionInfo.GetBomPartStructMainClass() && !string.IsNullOrEmpty(SessionInfo.GetPreProcBomInstAttrsMethod()) && !string.IsNullOrEmpty(instanceInfo.PreviousPartNumber2) && !string.IsNullOrEmpty(instanceInfo.PartNumber) && instanceInfo.PartNumber != instanceInfo.PreviousPartNumber2){
                    // When no attribute dictionary exists yet, GetChangedAttributes is called with
                    // an empty one before the entry is added.
                    if (relation.GetAttributes() == null){
                        relation.GetChangedAttributes((IDictionary<string, string>)new Dictionary<string, string>());
                    }
                    relation.GetAttributes().Add(instanceInfo.PartNumber, instanceInfo.PreviousPartNumber2);
                }
                ((PdmNodeBase)relation).Lock();
                ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                ResponseBuilder.AppendNode((PdmNodeBase)parentPart, ref ResponseElement);
            }
        }
        protected void ExpandInstanceRelations(PdmRelation relation, out IDictionary<string, ChildPartInstanceInfo> instanceInfos, bool filtered = false, string context = "", bool extended = false){
            // Delegates to the config filter helper, which fills instanceInfos through the out
            // argument.
            ExpansionHelper.GetInstanceInfoInMultiQuantityRel(relation, out instanceInfos, filtered, context, extended);
        }
        /// <summary>
        /// Updates one instance of a multi-quantity relation. Outside a config context and with
        /// both caches given, the relation's instances are loaded once and cached by relation ID
        /// under name and under instance ID; the instance is then found by instanceId when given,
        /// else by name. Inside a config context the instance comes from the relation's
        /// IsLockedByUser2 map by name. An instance that is not found is skipped without a message.
        /// </summary>
        protected void UpdateMultiQuantityInstance(string instanceName, string matrix, string description, ref PdmRelation relation, string instanceId, string activateBom, Dictionary<string, Dictionary<string, Item>> instancesByNameCache, Dictionary<string, Dictionary<string, Item>> instancesByIdCache, string newInstanceName = "", string extraValue = ""){
            using (TraceScope trace = new TraceScope("PdmAction.UpdateMultiQuantityInstanceRel", SessionInfo, true)) {
                LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRel -> updating instance '" + instanceName + "' in multi-quantity relation with matrix '" + matrix + "' and description '" + description + "'", true);
                // Instance classes and attributes are BOM ones only when the session uses the BOM
                // part structure and the relation is of the BOM part structure class.
                bool isBomRelation = this.GetSessionInfo2().IsUseBomPartStructure() && relation.GetClassName() == this.GetSessionInfo2().GetBomPartStructMainClass();
                string instanceRelationType = isBomRelation ? this.GetSessionInfo2().GetPdmBomInstanceClass() : this.GetSessionInfo2().GetPdmCadInstanceClass();
                Dictionary<string, Item> instancesByName = null;
                Dictionary<string, Item> instancesById = null;
                string nameAttr = isBomRelation ? this.GetSessionInfo2().GetCadDocInstanceRelation() : this.GetSessionInfo2().GetCadInstNameAttr();
                // The caches are keyed by relation ID and are filled once per relation. Later
                // calls for other instances of the same relation reuse the fetched instances
                // instead of querying again. They are used only when ExpandedInConfigContext
                // is empty and both caches are given.
                if (ArasHelper.IsNullOrEmpty(relation.ExpandedInConfigContext()) && instancesByNameCache != null && instancesByIdCache != null){
                    // A relation missing from either cache is re-fetched and both caches are
                    // rebuilt for it.
                    if (!instancesByNameCache.TryGetValue(((PdmNodeBase)relation).CurrentItem().getID(), out instancesByName) || !instancesByIdCache.TryGetValue(((PdmNodeBase)relation).CurrentItem().getID(), out instancesById)){
                        Item relationships = ((PdmNodeBase)relation).CurrentItem().fetchRelationships(instanceRelationType);
                        if (relationships.isError()){
                            throw new PwbException("PdmAction.UpdateMultiQuantityInstanceRel (" + instanceName + ") -> " + relationships.getErrorString(), "");
                        }
                        Item instances = relationships.getItemsByXPath("//Item/Relationships/Item");
                        instancesByName = new Dictionary<string, Item>();
                        instancesById = new Dictionary<string, Item>();
                        for (int count = instances.getItemCount(), index = 0; index < count; index++) {
                            Item instanceItem = instances.getItemByIndex(index);
                            string currentName = instanceItem.getProperty(nameAttr);
                            LogWriter.WriteLine("CurrentInstanceRelName: '" + currentName + "'", true);
                            // Remove then Add keeps the last instance for a duplicated name, while
                            // the by-ID dictionary uses plain Add.
                            instancesByName.Remove(currentName);
                            instancesByName.Add(currentName, instanceItem);
                            instancesById.Add(instanceItem.getID(), instanceItem);
                        }
                        // Remove then Add replaces any stale entry, so both caches always hold the
                        // lists from the same fetch.
                        instancesByNameCache.Remove(((PdmNodeBase)relation).CurrentItem().getID());
                        instancesByNameCache.Add(((PdmNodeBase)relation).CurrentItem().getID(), instancesByName);
                        instancesByIdCache.Remove(((PdmNodeBase)relation).CurrentItem().getID());
                        instancesByIdCache.Add(((PdmNodeBase)relation).CurrentItem().getID(), instancesById);
                    }
                }
                trace.WriteMessage("1");
                // With an empty config context and a null cache, both lookups stay null and the
                // config branch does not run, so no instance is updated.
                if (instancesByName != null && instancesById != null){
                    if (!string.IsNullOrEmpty(instanceId)){
                        Item instanceById = null;
                        if (instancesById.TryGetValue(instanceId, out instanceById)){
                            this.UpdateMultiQuantityInstanceInternal(matrix, description, activateBom, isBomRelation, instanceById, instanceName, instanceById.getType(), instanceId, newInstanceName, extraValue);
                        }
                    } else {
                        Item instanceByName = null;
                        if (instancesByName.TryGetValue(instanceName, out instanceByName)){
                            this.UpdateMultiQuantityInstanceInternal(matrix, description, activateBom, isBomRelation, instanceByName, instanceName, instanceByName.getType(), instanceByName.getID(), newInstanceName, extraValue);
                        }
                    }
                } else if (!ArasHelper.IsNullOrEmpty(relation.ExpandedInConfigContext())){
                    Item loadedInstance = null;
                    if (relation.IsLockedByUser2().TryGetValue(instanceName, out loadedInstance)){
                        this.UpdateMultiQuantityInstanceInternal(matrix, description, activateBom, isBomRelation, loadedInstance, instanceName, loadedInstance.getType(), loadedInstance.getID(), newInstanceName, extraValue);
                    }
                }
                trace.WriteMessage("2");
            }
        }
        /// <summary>
        /// Compares each given value with the instance's current property and collects only the
        /// differences, then writes them in a single UpdateItem call. Empty inputs are ignored, and
        /// a failed update adds an error message instead of throwing.
        /// </summary>
        private void UpdateMultiQuantityInstanceInternal(string matrix, string description, string activateBom, bool isBomRelation, Item instanceItem, string instanceName, string instanceType, string instanceId, string newInstanceName, string extraValue){
            using (TraceScope trace = new TraceScope("PdmAction.UpdateMultiQuantityInstanceRel", SessionInfo, true)) {
                IDictionary<string, string> changedAttributes = new Dictionary<string, string>();
                bool matrixChanged = false;
                if (!ArasHelper.IsNullOrEmpty(matrix)){
                    string matrixAttr = isBomRelation ? this.GetSessionInfo2().GetBomInstTrafoAttr() : this.GetSessionInfo2().GetCadInstTrafoAttr();
                    string currentMatrix = instanceItem.getProperty(matrixAttr);
                    // String.Equals is ordinal and case-sensitive; a missing current value
                    // compares as different, so the value is written.
                    if (matrix.Equals(currentMatrix)){
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + matrixAttr + "'): \n'" + currentMatrix + "' -> \n'" + matrix + "' -> the same, not updating", true);
                    } else {
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + matrixAttr + "'): \n'" + currentMatrix + "' -> \n'" + matrix + "' -> different, updating", true);
                        matrixChanged = true;
                        changedAttributes.Add(matrixAttr, matrix);
                    }
                }
                bool descriptionChanged = false;
                if (!ArasHelper.IsNullOrEmpty(description)){
                    string descriptionAttr = isBomRelation ? this.GetSessionInfo2().GetBomInstDescriptionAttr() : this.GetSessionInfo2().GetCadInstDescriptionAttr();
                    string currentDescription = instanceItem.getProperty(descriptionAttr);
                    if (description.Equals(currentDescription)){
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + descriptionAttr + "'): \n'" + currentDescription + "' -> \n'" + description + "' -> the same, not updating", true);
                    } else {
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + descriptionAttr + "'): \n'" + currentDescription + "' -> \n'" + description + "' -> different, updating", true);
                        descriptionChanged = true;
                        changedAttributes.Add(descriptionAttr, description);
                    }
                }
                bool activateChanged = false;
                if (!string.IsNullOrEmpty(activateBom)){
                    string activateAttr = isBomRelation ? this.GetSessionInfo2().GetBomInstActivateBomAttr() : this.GetSessionInfo2().GetCadInstActivateBomAttr();
                    // A missing activate attribute name in the configuration only logs and leaves
                    // the flag unchanged.
                    if (string.IsNullOrEmpty(activateAttr)){
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> InstanceActivateAttrName is null or empty in PWB configuration", true);
                    } else {
                        // Example: activateBom "true" writes "1"; any other non-empty text, such
                        // as "false" or "True", writes "0".
                        string activateValue = "0";
                        if (activateBom.Equals("true")){
                            activateValue = "1";
                        }
                        string currentActivate = instanceItem.getProperty(activateAttr);
                        if (activateValue.Equals(currentActivate)){
                            LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + activateAttr + "'): \n'" + currentActivate + "' -> \n'" + activateValue + "' -> the same, not updating", true);
                        } else {
                            LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + activateAttr + "'): \n'" + currentActivate + "' -> \n'" + activateValue + "' -> different, updating", true);
                            activateChanged = true;
                            changedAttributes.Add(activateAttr, activateValue);
                        }
                    }
                }
                bool nameChanged = false;
                // Renaming is done only when the session's NX client check is on and a new name is given.
                // The new name is compared with the current one so an unchanged name causes no
                // write.
                if (this.GetSessionInfo2().IsNxClient() && !string.IsNullOrEmpty(newInstanceName)){
                    string nameAttr = isBomRelation ? this.GetSessionInfo2().GetCadDocInstanceRelation() : this.GetSessionInfo2().GetCadInstNameAttr();
                    string currentName = instanceItem.getProperty(nameAttr);
                    if (newInstanceName != currentName){
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> instance name:'" + currentName + "' -> '" + newInstanceName + "'", true);
                        nameChanged = true;
                        changedAttributes.Add(nameAttr, newInstanceName);
                    }
                }
                bool extraChanged = false;
                if (!string.IsNullOrEmpty(extraValue)){
                    // The extra value always goes to the part family instance name attribute, for
                    // BOM and CAD relations alike.
                    string extraAttr = this.GetSessionInfo2().GetPartFamilyInstanceNameAttr();
                    string currentExtra = instanceItem.getProperty(extraAttr);
                    if (extraValue.Equals(currentExtra)){
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + extraAttr + "'): \n'" + currentExtra + "' -> \n'" + extraValue + "' -> the same, not updating", true);
                    } else {
                        LogWriter.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + instanceName + "' ('" + extraAttr + "'): \n'" + currentExtra + "' -> \n'" + extraValue + "' -> different, updating", true);
                        extraChanged = true;
                        changedAttributes.Add(extraAttr, extraValue);
                    }
                }
                trace.WriteMessage("1.1 - after collecting attributes");
                // The flags are combined with the non-short-circuit OR; together they are true
                // exactly when changedAttributes has entries.
                if (matrixChanged | descriptionChanged | activateChanged | nameChanged | extraChanged){
                    Item updateResult = ArasHelper.UpdateItem(Innovator, instanceId, instanceType, changedAttributes, false);
                    if (updateResult.isError()){
                        this.ReportItemError(updateResult);
                    }
                }
                trace.WriteMessage("1.2 - after updating the relation");
            }
        }
        /// <summary>
        /// Deletes the named instances from a multi-quantity relation and reports whether the
        /// relation itself went with its last instance. A lone "*" removes all instances. Each
        /// match is deleted with KeepVersion, the relation reloaded, dropped from the name map and
        /// locked again. When the count reaches zero, the relation's GetItem result becomes
        /// resultItem and its ID is written as a relation to delete. Example: instances A, B, C
        /// with names [B] leave 2 and return false; ["*"] reaches 0 and returns true.
        /// </summary>
        protected bool RemoveInstancesFromMultiQuantityRel(string[] instanceNames, PdmRelation relation, ref Item resultItem, out bool noInstances){
            bool relationDeleted = false;
            bool isBomRelation = relation.GetClassName() == this.GetSessionInfo2().GetBomPartStructMainClass();
            string instanceRelationType = isBomRelation ? this.GetSessionInfo2().GetPdmBomInstanceClass() : this.GetSessionInfo2().GetPdmCadInstanceClass();
            string relationType = ((PdmNodeBase)relation).CurrentItem().getType();
            bool removeAll = false;
            // "*" is a wildcard only as the sole name; ["*", "A"] matches the literal names "*"
            // and "A".
            if (instanceNames.Length == 1 && instanceNames[0] == "*"){
                removeAll = true;
            }
            string namesText = "[";
            foreach (string name in instanceNames) {
                namesText = namesText + name + " ";
            }
            namesText += "]";
            string logMessage = "PdmAction.RemoveInstanceFromMultiQuantityRel -> removing instances '" + namesText + "' from '" + instanceRelationType + "' multi-quantity relation '" + relation.GetClassPath(false) + "'";
            LogWriter.WriteLine(logMessage, true);
            // This message is queued before the fetch, so it appears even when no instance
            // matches.
            PendingMessages.Add(new TypedMessage("Removing instance from " + relationType + " relation.", MessageType.Information));
            Item relationships = ((PdmNodeBase)relation).CurrentItem().fetchRelationships(instanceRelationType);
            if (relationships.isError()){
                throw new PwbException("PdmAction.RemoveInstanceFromMultiQuantityRel (" + string.Join(" ", instanceNames) + ") -> " + relationships.getErrorString(), "");
            }
            Item instances = relationships.getItemsByXPath("//Item/Relationships/Item");
            // lastRemoved keeps the value from the final matching deletion, so it is true only if
            // the instance count reached zero.
            bool lastRemoved = false;
            int count = instances.getItemCount();
            LogWriter.WriteLine("Count: '" + count.ToString() + "'", true);
            // noInstances reports a relation that had no instances at all at fetch time, not one
            // emptied by this call.
            if (count > 0){
                noInstances = false;
            } else {
                noInstances = true;
            }
            int remaining = count;
            IList<string> deletedIds = new List<string>();
            for (int index = 0; index < count; index++){
                // A new matcher per instance supplies the name to the Array.Exists predicate; the
                // match is exact and case-sensitive.
                var matcher = new RelationNameMatcher();
                Item instanceItem = instances.getItemByIndex(index);
                string nameAttr = isBomRelation ? this.GetSessionInfo2().GetCadDocInstanceRelation() : this.GetSessionInfo2().GetCadInstNameAttr();
                matcher.RelationName = instanceItem.getProperty(nameAttr);
                LogWriter.WriteLine("CurrentInstanceRelName: '" + matcher.RelationName + "'", true);
                if (removeAll || System.Array.Exists<string>(instanceNames, new Predicate<string>(matcher.Matches))){
                    string instanceType = instanceItem.getType();
                    string instanceId = instanceItem.getID();
                    deletedIds.Add(instanceId);
                    // Each deletion overwrites resultItem; if nothing matches it keeps the value
                    // passed in by the caller.
                    resultItem = relation.DeleteRelation2(instanceId, instanceType, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion);
                    relation.Reload();
                    remaining--;
                    lastRemoved = remaining == 0;
                    // The deleted name is dropped from the cached name map so later lookups in
                    // this request no longer find it.
                    if (relation.IsLockedByUser2().ContainsKey(matcher.RelationName)){
                        relation.IsLockedByUser2().Remove(matcher.RelationName);
                    }
                    ((PdmNodeBase)relation).Lock();
                    PendingMessages.Add(new TypedMessage("Deleted instance '" + matcher.RelationName + "' of " + relationType + " relation, updated quantity to '" + remaining.ToString() + "'.", MessageType.Information));
                }
            }
            // With the last instance gone, the relation's GetItem result is checked, reported when
            // it is an error, and returned as resultItem.
            if (lastRemoved){
                Item deleteResult = relation.GetItem();
                if (deleteResult.isError()){
                    this.ReportItemError(deleteResult);
                }
                var relationToDeleteWriter = new RelationToDeleteWriter();
                // The final flag is false only for Creo clients, matching how
                // AddCustomTagToResponse treats Creo.
                relationToDeleteWriter.AppendRelationToDelete(((PdmNodeBase)relation).CurrentItem().getID(), ref ResponseElement, !(SessionInfo.GetCadClient() == "Creo"));
                LogWriter.WriteLine("Deleted last instance of " + relationType + " relation.", true);
                PendingMessages.Add(new TypedMessage("Removed " + relationType + " relation.", MessageType.Information));
                resultItem = deleteResult;
                relationDeleted = true;
            }
            // For relation types that use separate relations per instance, each removed instance ID is also
            // reported as relationToDelete, not only the relation.
            if (this.GetSessionInfo2().IsUseSeparateRelationsForInstances(relationType)){
                foreach (string deletedId in deletedIds) {
                    this.AddCustomTagToResponse("relationToDelete", deletedId);
                }
            }
            return relationDeleted;
        }
        /// <summary>
        /// instanceName is passed by ref, so the helper may change it and the queued message shows
        /// the name it ended with.
        /// </summary>
        protected void AddInstanceToRelation(string instanceName, string matrix, string description, PdmRelation relation, IDictionary<string, string> attributes = null, string firstValue = null, string secondValue = null, string thirdValue = null){
            ExpansionHelper.AddInstanceToMultiQuantityRel(ref instanceName, matrix, description, relation, true, attributes, firstValue, secondValue, thirdValue);
            PendingMessages.Add(new TypedMessage("Added instance '" + instanceName + "' to " + relation.GetClassName() + " relation.", MessageType.Information));
        }
        /// <summary>
        /// Logs the header and then one "'key' / 'value'" line per entry.
        /// </summary>
        protected void LogDictionary(IDictionary<string, string> dictionary, string header){
            LogWriter.WriteLine(header, true);
            foreach (KeyValuePair<string, string> entry in dictionary) {
                LogWriter.WriteLine("'" + entry.Key + "' / '" + entry.Value + "'", true);
            }
        }
        /// <summary>
        /// Reads the expand source and relation from the given element, using "a" for the object
        /// and "r/a" for the relation.
        /// </summary>
        protected void GetExpandInformation(out string sourceKey, out string sourceClass, out string relationInfo, out bool leftToRight, out bool rightToLeft, out string targetClass, out string targetSubClass, XmlElement element){
            string[] objectPath = new string[]{"a"};
            string[] relationPath = new string[]{"r", "a"};
            this.GetExpandInformationCore(out sourceKey, out sourceClass, out relationInfo, out leftToRight, out rightToLeft, out targetClass, out targetSubClass, element, objectPath, relationPath);
        }
        /// <summary>
        /// Same as GetExpandInformation, but reads from the request element through its "o" child:
        /// "o/a" and "o/r/a".
        /// </summary>
        protected void GetExpandInformationFromRoot(out string sourceKey, out string sourceClass, out string relationInfo, out bool leftToRight, out bool rightToLeft, out string targetClass, out string targetSubClass){
            string[] objectPath = new string[]{"o", "a"};
            string[] relationPath = new string[]{"o", "r", "a"};
            this.GetExpandInformationCore(out sourceKey, out sourceClass, out relationInfo, out leftToRight, out rightToLeft, out targetClass, out targetSubClass, RequestElement, objectPath, relationPath);
        }
        /// <summary>
        /// Returns the session's BOM part structure setting unless overrideDefault is set. Example:
        /// session true with (true, false) gives false; with (false, false) it stays true.
        /// </summary>
        private bool UseBomRelation(bool overrideDefault, bool useBom){
            bool result = SessionInfo.IsUseBomPartStructure();
            if (overrideDefault){
                result = useBom;
            }
            return result;
        }
        /// <summary>
        /// Reads the source key and class from the object path and the target class and relation
        /// text from the relation path, each selected by the session's key, class or relationship
        /// attribute name. An empty key is resolved from the request's part number. leftToRight and
        /// rightToLeft come from the relation text's suffix; any other suffix leaves both false.
        /// Example: a relation text ending in "LeftToRight" sets only leftToRight.
        /// </summary>
        private void GetExpandInformationCore(out string sourceKey, out string sourceClass, out string relationInfo, out bool leftToRight, out bool rightToLeft, out string targetClass, out string targetSubClass, XmlElement element, string[] objectPath, string[] relationPath){
            sourceKey = XmlQuery.GetElementValue(element, objectPath, "name", this.GetSessionInfo2().GetKeyAttribute());
            sourceClass = XmlQuery.GetElementValue(element, objectPath, "name", this.GetSessionInfo2().GetClassAttribute());
            // The source class is reduced to its main class before it is logged or used to resolve
            // a key.
            sourceClass = ClassNameMapper.GetMainClass(sourceClass);
            LogWriter.WriteLine("PdmAction.GetExpandInformation -> SourceObjectClass:'" + sourceClass + "', SourceObjectKey:'" + sourceKey + "'", true);
            if (sourceKey == null || sourceKey.Equals("")){
                sourceKey = this.RetrieveSourceObjectKey(sourceClass);
            }
            string targetClassPath = XmlQuery.GetElementValue(element, relationPath, "name", this.GetSessionInfo2().GetClassAttribute());
            // The target path is split into main class and sub class by ClassNameMapper.
            targetClass = ClassNameMapper.GetMainClass(targetClassPath);
            targetSubClass = ClassNameMapper.GetSubClass(targetClassPath);
            relationInfo = XmlQuery.GetElementValue(element, relationPath, "name", this.GetSessionInfo2().GetRelationshipAttribute());
            leftToRight = relationInfo.EndsWith("LeftToRight");
            rightToLeft = relationInfo.EndsWith("RightToLeft");
            LogWriter.WriteLine("PdmAction.GetExpandInformation -> '" + sourceKey + "' / '" + sourceClass + "' / '" + targetClass + "' / '" + relationInfo + "' / '" + leftToRight.ToString() + "' / '" + rightToLeft.ToString() + "'", true);
        }
        /// <summary>
        /// Finds the source item's ID by the PartNumber value under "o/a" of the request.
        /// item_number is searched unless the config part number setting picks the file or CAD
        /// attribute. Exactly one item must match; an empty result, no part number or any other
        /// count throws a PwbException. Example: two items with that number throw "found 2 items".
        /// </summary>
        private string RetrieveSourceObjectKey(string sourceClass){
            string partNumber = XmlQuery.GetElementValue(RequestElement, new string[]{"o", "a"}, "name", "PartNumber");
            string sourceKey = "";
            if (partNumber != null && !partNumber.Equals("")){
                LogWriter.WriteLine("PdmAction.GetExpandInformation -> PartNumber:'" + partNumber + "'", true);
                string partNumberAttr = "item_number";
                // item_number is the default. With the config part number setting, the file or CAD part number
                // attribute is chosen by the CAD class check on the class.
                if (SessionInfo.IsUseConfigPartNumberAttrForGetConfigStruc()){
                    if (SessionInfo.IsCadClass(sourceClass)){
                        partNumberAttr = SessionInfo.GetFilePartNumberAttr();
                    } else {
                        partNumberAttr = SessionInfo.GetCadPartNumberAttr();
                    }
                }
                IDictionary<string, string> criteria = new Dictionary<string, string>();
                criteria.Add(partNumberAttr, partNumber);
                ItemQueryService queryService = new ItemQueryService(Innovator, SessionInfo, LogWriter);
                // The query looks in the source class, with the chosen part number attribute as
                // its only criterion.
                Item foundItems = queryService.QueryWithDefaults(sourceClass, 0, criteria, true, "");
                // An error item with error code "0" is not treated as fatal here and falls through
                // to the item count check.
                if (foundItems.isError() && foundItems.getErrorCode() != "0"){
                    throw new PwbException(foundItems.getErrorString(), "");
                }
                if (foundItems.getItemCount() != 1){
                    throw new PwbException("PdmAction.GetExpandInformation -> found " + foundItems.getItemCount().ToString() + " items !", "");
                }
                sourceKey = foundItems.getItemByIndex(0).getID();
            }
            LogWriter.WriteLine("PdmAction.RetrieveSourceObjecKey -> SourceObjectKey:'" + sourceKey + "'", true);
            if (sourceKey == null || sourceKey.Equals("")){
                throw new PwbException("PdmAction.RetrieveSourceObjecKey -> could not retrieve key of item with part number '" + partNumber + "'", "");
            }
            return sourceKey;
        }
        /// <summary>
        /// Maps a relation type to the class on its right side. BOM part structure gives the part
        /// class, part-to-CAD and document structure both give the file type value, and the design
        /// table relation gives the design table class. The first matching comparison wins.
        /// </summary>
        protected string GetRightType(string relationType){
            if (relationType == SessionInfo.GetBomPartStructMainClass()){
                return SessionInfo.GetPdmPartClass();
            }
            if (relationType == SessionInfo.GetPartToCadDocRelation()){
                return SessionInfo.GetFileTypeAttrValue();
            }
            if (relationType == SessionInfo.GetDocStructMainClass()){
                return SessionInfo.GetFileTypeAttrValue();
            }
            if (relationType == SessionInfo.GetDesignTableRelType()){
                return SessionInfo.GetDesignTableMainClass();
            }
            // For an unknown relation type, the message is passed to the session's Log call and an
            // empty type is returned.
            SessionInfo.Log("PdmAction.GetRightType -> unknown relation type: [" + relationType + "]", 1);
            return "";
        }
        /// <summary>
        /// Wraps the item as an object node and builds an expander for it with the given relation
        /// type; item is passed by ref to the node.
        /// </summary>
        protected PdmTreeExpander CreateExpansionCollector(ref Item item, string relationType){
            PdmObject2 pdmObject = new PdmObject2(Innovator, this.GetSessionInfo2(), ref item, ref LogWriter);
            return new PdmTreeExpander(Innovator, this.GetSessionInfo2(), pdmObject, relationType, ref LogWriter);
        }
        /// <summary>
        /// Builds an expander from the object's ID and class alone, without wrapping an item first.
        /// </summary>
        protected PdmTreeExpander CreateExpansionCollectorForPart(string objectId, string objectClass, string relationType){
            return new PdmTreeExpander(Innovator, this.GetSessionInfo2(), objectId, objectClass, relationType, ref LogWriter);
        }
        /// <summary>
        /// Collects filtered CAD documents for parts and expands their non-BOM CAD structure into
        /// the response. A CAD parts action chosen by the performance level finds the documents and
        /// calls AddPartCadRelation for each part and CAD pair. Each returned CAD object is then
        /// expanded through the document structure, filtered, and merged into object and relation
        /// maps keyed by ID, where the first entry per ID is kept. One final expander appends
        /// everything at once. The count reported by the action is returned.
        /// </summary>
        protected int GetFilteredCadDocsForParts(List<string> partIds, bool expandAll, IDictionary<string, string> partOptions = null, string expandContext = "", List<string> repTypes = null, string expandFilter1 = "", string expandFilter2 = "", string expandFilter3 = ""){
            int found = 0;
            using (TraceScope trace = new TraceScope("PdmAction.GetFilteredCadDocsForParts", SessionInfo, true)) {
                CadPartsActionBase cadPartsAction = null;
                if (SessionInfo.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.One){
                    cadPartsAction = new FilteredPartsCadAction(Innovator, ArasHelper, LogWriter);
                } else {
                    cadPartsAction = new FilteredModelsForPartsAction(Innovator, ArasHelper, LogWriter);
                }
                // Rep types are collected without duplicates only when the session checks BOM CAD
                // rep types; otherwise an empty set is passed even if a list was given.
                HashSet<string> repTypeSet = new HashSet<string>();
                if (repTypes != null){
                    if (SessionInfo.IsCheckBomCadRepType()){
                        LogWriter.WriteLine("PdmAction.GetFilteredCadDocsForParts -> CheckBomCadRepType 'true'", true);
                        foreach (string repTypeName in repTypes) {
                            if (!repTypeSet.Contains(repTypeName)){
                                repTypeSet.Add(repTypeName);
                            }
                        }
                    } else {
                        LogWriter.WriteLine("PdmAction.GetFilteredCadDocsForParts -> CheckBomCadRepType 'false'", true);
                    }
                }
                IDictionary<string, string> cadInstanceFilter = null;
                // cadInstanceFilter and found are filled by the action's out arguments.
                IDictionary<string, PdmObject2> nonBomCadObjects = cadPartsAction.GetFilteredCadDocsForParts(partIds, expandAll, repTypeSet, new CadPartsActionBase.PartItemHandler(this.AddPartCadRelation), partOptions, out cadInstanceFilter, out found);
                LogWriter.WriteLine("ListOfNonBomCadObjToExpand.Count: " + nonBomCadObjects.Count.ToString(), true);
                HashSet<string> relationsToExclude = new HashSet<string>();
                IDictionary<string, PdmObject2> objectsToExpand = new Dictionary<string, PdmObject2>();
                IDictionary<string, PdmRelation> relationsToExpand = new Dictionary<string, PdmRelation>();
                foreach (KeyValuePair<string, PdmObject2> entry in nonBomCadObjects) {
                    PdmTreeExpander expander = new PdmTreeExpander(Innovator, SessionInfo, entry.Value, ref LogWriter);
                    expander.LeftToRightExpand(entry.Key, ((PdmNodeBase)entry.Value).GetClassName(), this.GetSessionInfo2().GetDocStructMainClass(), this.GetSessionInfo2().GetDocStructSubClass(), ((PdmNodeBase)entry.Value).GetClassName(), expandContext, expandFilter1, expandFilter2, expandFilter3, (Dictionary<string, Dictionary<string, string>>)null);
                    ICollection<PdmObject2> expandedObjects = expander.GetObjects();
                    foreach (PdmObject2 expandedObject in expandedObjects) {
                        // Every object reached by this expansion is marked with
                        // SetIsFamilyTemplate(true) before filtering.
                        expandedObject.SetIsFamilyTemplate(true);
                    }
                    ICollection<PdmRelation> expandedRelations = expander.GetRelations();
                    string repTypeAttr = this.GetSessionInfo2().GetConfigValue("RepTypeAttribute");
                    // AND binds tighter than OR, so filtering runs when non-BOM CAD is not
                    // expanded in the BOM, when archives are not used, or when a rep type
                    // attribute is configured and rep types were passed.
                    if (!this.GetSessionInfo2().IsExpandNonBomCadInBom() || !this.GetSessionInfo2().IsUseArchives() || !string.IsNullOrEmpty(repTypeAttr) && repTypes != null){
                        IList<string> idsToRemove = new List<string>();
                        foreach (KeyValuePair<string, PdmRelationGroup> groupEntry in expander.GetExpandedRelations()) {
                            PdmObject2 targetObject = groupEntry.Value.Root;
                            List<PdmRelation> groupRelations = groupEntry.Value.Relations;
                            // The filter entry for this CAD object lists instance names separated
                            // by '|'; every relation with an identifying attribute value equal to
                            // one of them is excluded later. Example: "inst1|inst2" excludes
                            // relations identified by inst1 or inst2.
                            if (cadInstanceFilter != null && cadInstanceFilter.ContainsKey(entry.Key)){
                                string filterText = null;
                                cadInstanceFilter.TryGetValue(entry.Key, out filterText);
                                string[] filterNames = filterText.Split(new[] { '|' }, StringSplitOptions.None);
                                foreach (PdmRelation filteredRelation in groupEntry.Value.Relations) {
                                    foreach (string attributeValue in filteredRelation.GetIdentifyingAttributeValues()) {
                                        for (int filterIndex = filterNames.Length - 1; filterIndex >= 0; filterIndex--) {
                                            if (attributeValue == filterNames[filterIndex]){
                                                relationsToExclude.Add(((PdmNodeBase)filteredRelation).CurrentItem().getID());
                                            }
                                        }
                                    }
                                }
                            }
                            string mainClass = string.Empty;
                            string subClass = string.Empty;
                            targetObject.GetClassParts(ref mainClass, ref subClass);
                            // Objects passing the session's archive type check are dropped unless archives
                            // are used. Objects with a rep type outside the list are dropped
                            // together with their relations.
                            if (this.GetSessionInfo2().IsArchiveType(mainClass, subClass)){
                                if (!this.GetSessionInfo2().IsUseArchives()){
                                    idsToRemove.Add(((PdmNodeBase)targetObject).CurrentItem().getID());
                                }
                            } else if (!this.GetSessionInfo2().IsExpandNonBomCadInBom()){
                                idsToRemove.Add(((PdmNodeBase)targetObject).CurrentItem().getID());
                            } else if (!string.IsNullOrEmpty(repTypeAttr) && repTypes != null){
                                string repType = ((PdmNodeBase)targetObject).GetItemProperty(repTypeAttr);
                                if (!repTypes.Contains(repType)){
                                    idsToRemove.Add(((PdmNodeBase)targetObject).CurrentItem().getID());
                                    foreach (PdmRelation groupRelation in groupRelations) {
                                        idsToRemove.Add(((PdmNodeBase)groupRelation).CurrentItem().getID());
                                    }
                                }
                            }
                        }
                        // The removal list holds object IDs and, for rep type mismatches, relation
                        // IDs as well; both are passed to RemoveObject.
                        foreach (string idToRemove in idsToRemove) {
                            expander.RemoveObject(idToRemove);
                        }
                        foreach (PdmObject2 keptObject in expandedObjects) {
                            if (!objectsToExpand.ContainsKey(((PdmNodeBase)keptObject).CurrentItem().getID())){
                                objectsToExpand.Add(((PdmNodeBase)keptObject).CurrentItem().getID(), keptObject);
                            }
                        }
                        // In this filtered branch the expanded CAD object itself is taken out of
                        // the objects to append; the unfiltered branch below keeps it.
                        objectsToExpand.Remove(entry.Key);
                        foreach (PdmRelation keptRelation in expandedRelations) {
                            if (!relationsToExpand.ContainsKey(((PdmNodeBase)keptRelation).CurrentItem().getID())){
                                relationsToExpand.Add(((PdmNodeBase)keptRelation).CurrentItem().getID(), keptRelation);
                            }
                        }
                        continue;
                    }
                    foreach (PdmObject2 expandedItem in expandedObjects) {
                        if (!objectsToExpand.ContainsKey(((PdmNodeBase)expandedItem).CurrentItem().getID())){
                            objectsToExpand.Add(((PdmNodeBase)expandedItem).CurrentItem().getID(), expandedItem);
                        }
                    }
                    foreach (PdmRelation expandedRelation in expandedRelations) {
                        if (!relationsToExpand.ContainsKey(((PdmNodeBase)expandedRelation).CurrentItem().getID())){
                            relationsToExpand.Add(((PdmNodeBase)expandedRelation).CurrentItem().getID(), expandedRelation);
                        }
                    }
                }
                // Relations excluded by the instance filter are removed only after all CAD objects
                // have been merged, so an exclusion found for one CAD object also removes the same
                // relation reached from another.
                foreach (string excludedId in relationsToExclude) {
                    relationsToExpand.Remove(excludedId);
                }
                // Nothing is appended when no objects are left after filtering.
                if (objectsToExpand.Count > 0){
                    // The result expander has no root and only appends the collected maps, using
                    // the method that matches the performance level.
                    PdmTreeExpander resultExpander = new PdmTreeExpander(Innovator, SessionInfo, (PdmObject2)null, ref LogWriter);
                    resultExpander.SetExpanding(true);
                    resultExpander.SetObjects(objectsToExpand);
                    resultExpander.SetRelations(relationsToExpand);
                    if (this.GetSessionInfo2().GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.One){
                        resultExpander.AppendToXmlWithDefaults(ref ResponseElement, false, true);
                    } else {
                        resultExpander.AppendToXmlCore(false, SessionInfo.IsAlwaysShowNewestVersionInfo(), ref ResponseElement, false);
                    }
                }
                trace.WriteMessage("after expanding non-BOM CAD documents");
            }
            return found;
        }
        /// <summary>
        /// Builds a new document with a "response" root and returns its "function" child, named
        /// like the request. containsLists always starts with "o|r"; two function names add an
        /// entry. Example: "synchronizePart" gives "o|r|relationToDelete", and
        /// "GetPdmStructureForToCatia" gives "o|r|rootNode".
        /// </summary>
        public static XmlElement CreateResponseFunction(XmlElement requestFunctionElement){
            XmlDocument document = new XmlDocument();
            XmlElement responseElement = document.CreateElement("response");
            document.AppendChild((XmlNode)responseElement);
            XmlElement functionElement = document.CreateElement("function");
            string functionName = requestFunctionElement.GetAttribute("name");
            var containsLists = new StringBuilder("o|r");
            if (functionName == "GetPdmStructureForToCatia"){
                containsLists.Append("|rootNode");
            }
            if (functionName == "synchronizePart"){
                containsLists.Append("|relationToDelete");
            }
            functionElement.SetAttribute("containsLists", containsLists.ToString());
            responseElement.AppendChild((XmlNode)functionElement);
            functionElement.SetAttribute("name", functionName);
            return functionElement;
        }
        /// <summary>
        /// Callback given to the CAD parts action for each part and CAD pair found. It appends the
        /// relation, then the CAD object, retrieving the CAD object's flexible item info before it
        /// is appended, and queues the CAD object for non-BOM expansion when the settings and type
        /// allow.
        /// </summary>
        private void AddPartCadRelation(ref Item partItem, ref Item cadItem, ref Item relationItem, ref IDictionary<string, PdmObject2> objectsToExpand){
            PdmObject2 partObject = new PdmObject2(Innovator, SessionInfo, ref partItem, ref LogWriter);
            PdmObject2 cadObject = new PdmObject2(Innovator, SessionInfo, ref cadItem, ref LogWriter);
            PdmRelation relation = new PdmRelation(Innovator, SessionInfo, partObject, relationItem, cadObject, true, ref LogWriter);
            ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
            List<PdmObject2> cadObjects = new List<PdmObject2>();
            cadObjects.Add(cadObject);
            SessionInfo.RetrieveAndSaveFlexibleItemInfo("GetFilteredModelsForPart", cadObjects);
            ResponseBuilder.AppendNode((PdmNodeBase)cadObject, ref ResponseElement);
            // Only CAD items passing the session's CATProduct type check are queued for non-BOM expansion. Each
            // ID is queued once.
            if (SessionInfo.IsExpandNonBomCadInBom() || SessionInfo.IsUseArchives()){
                if (SessionInfo.IsCatProductType(((PdmNodeBase)cadObject).GetPdmClass())){
                    Item currentCadItem = ((PdmNodeBase)cadObject).CurrentItem();
                    if (!objectsToExpand.ContainsKey(currentCadItem.getID())){
                        objectsToExpand.Add(currentCadItem.getID(), cadObject);
                    }
                }
            }
        }
        /// <summary>
        /// Adds many instances in one batch. First, an optional pre-processing method may rename
        /// the instances or change their values per child. Second, when relation create attributes
        /// are configured, each child without a relation gets one through CreateInstance using its
        /// first instance. Third, all remaining instances are added in one AML update of the
        /// parent. Finally the parent is expanded again, expandTargets is replaced, and each
        /// child's relation is locked, possibly given a new right side, and appended together with
        /// queued messages.
        /// </summary>
        protected void CreateInstances(PdmObject2 parentPart, ref IDictionary<string, List<ChildPartInstanceInfo>> instancesByChild, ref IDictionary<string, PdmRelationGroup> expandTargets){
            using (TraceScope trace = new TraceScope("PdmAction.CreateInstances", SessionInfo, true)) {
                string preProcMethod = SessionInfo.GetPreProcBomInstAttrsMethod();
                if (!string.IsNullOrEmpty(preProcMethod)){
                    string nameAttr = SessionInfo.GetCadDocInstanceRelation();
                    string matrixAttr = SessionInfo.GetBomInstTrafoAttr();
                    string descriptionAttr = SessionInfo.GetBomInstDescriptionAttr();
                    foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> entry in instancesByChild) {
                        PdmRelationGroup relationGroup = null;
                        if (expandTargets.ContainsKey(entry.Key)){
                            relationGroup = expandTargets[entry.Key];
                        }
                        // One method item is built per child; it carries every instance of that
                        // child as a relationship.
                        Item methodItem = ArasHelper.CreateMethodItem(preProcMethod);
                        PwbServerApi serverApi = new PwbServerApi(methodItem, null, null);
                        bool isFirst = true;
                        Dictionary<string, ChildPartInstanceInfo> instancesByOrigName = new Dictionary<string, ChildPartInstanceInfo>();
                        foreach (ChildPartInstanceInfo instanceInfo in entry.Value) {
                            Item instanceItem = Innovator.newItem();
                            instanceItem.setProperty(nameAttr, instanceInfo.PartNumber);
                            // The "orig_" copy of the name lets the results be matched back to
                            // their inputs even when the method renames them. Example: "inst1"
                            // returned with name "inst1_a" and orig "inst1" changes that info's
                            // PartNumber to "inst1_a".
                            instanceItem.setProperty("orig_" + nameAttr, instanceInfo.PartNumber);
                            instanceItem.setProperty(matrixAttr, instanceInfo.Revision);
                            instanceItem.setProperty(descriptionAttr, instanceInfo.Configuration2);
                            // Instance names must be unique per child; a repeated PartNumber
                            // throws from Dictionary.Add.
                            instancesByOrigName.Add(instanceInfo.PartNumber, instanceInfo);
                            methodItem.addRelationship(instanceItem);
                            // Source, target, relation and existing name properties are set only
                            // once per method item, while handling the first instance.
                            if (isFirst){
                                isFirst = false;
                                methodItem.setPropertyItem("SourceItem", ((PdmNodeBase)parentPart).CurrentItem());
                                // The target item is typed "Part" or "CAD" from the session's part type
                                // check on the child's main class. Its ID is the child's ID.
                                Item targetItem = Innovator.newItem(SessionInfo.IsPartType(ClassNameMapper.GetMainClass(instanceInfo.ClassName2)) ? "Part" : "CAD");
                                targetItem.setID(instanceInfo.ObjectId2);
                                if (instanceInfo.ItemAttributes2 != null){
                                    foreach (KeyValuePair<string, string> attribute in instanceInfo.ItemAttributes2) {
                                        targetItem.setProperty(attribute.Key, attribute.Value);
                                    }
                                }
                                methodItem.setPropertyItem("TargetItem", targetItem);
                                List<string> existingNames = new List<string>();
                                if (relationGroup != null){
                                    methodItem.setPropertyItem("RelationItem", ((PdmNodeBase)relationGroup.Relations[0]).CurrentItem());
                                    foreach (KeyValuePair<string, Item> existingInstance in relationGroup.Relations[0].IsLockedByUser2()) {
                                        existingNames.Add(existingInstance.Key);
                                    }
                                }
                                // Existing instance names go into one string built by
                                // PwbServerApi.StringListToString, empty when the child has no
                                // relation yet.
                                methodItem.setProperty("InstanceNames", serverApi.StringListToString(existingNames));
                            }
                        }
                        // The session state name is passed under the configuration item name key
                        // so the method knows the active configuration.
                        methodItem.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);
                        Item methodResult = methodItem.apply();
                        ArasHelper.RequireItem(methodResult);
                        Item resultInstances = methodResult.getRelationships();
                        ArasHelper.RequireItem(resultInstances);
                        // The method result's relationships are a collection for several instances
                        // and a single item for one, so both shapes are read.
                        if (resultInstances.isCollection()){
                            for (int index = 0; index < resultInstances.getItemCount(); index++) {
                                Item resultInstance = resultInstances.getItemByIndex(index);
                                string origName = resultInstance.getProperty("orig_" + nameAttr);
                                string newName = resultInstance.getProperty(nameAttr);
                                string newMatrix = resultInstance.getProperty(matrixAttr, "");
                                string newDescription = resultInstance.getProperty(descriptionAttr, "");
                                // An "orig_" name that was not sent throws a KeyNotFoundException
                                // from the indexer.
                                ChildPartInstanceInfo changedInfo = instancesByOrigName[origName];
                                changedInfo.PartNumber = newName;
                                changedInfo.Revision = newMatrix;
                                changedInfo.Configuration2 = newDescription;
                            }
                        } else {
                            string singleOrigName = resultInstances.getProperty("orig_" + nameAttr);
                            string singleNewName = resultInstances.getProperty(nameAttr);
                            string singleMatrix = resultInstances.getProperty(matrixAttr, "");
                            string singleDescription = resultInstances.getProperty(descriptionAttr, "");
                            ChildPartInstanceInfo singleInfo = instancesByOrigName[singleOrigName];
                            singleInfo.PartNumber = singleNewName;
                            singleInfo.Revision = singleMatrix;
                            singleInfo.Configuration2 = singleDescription;
                        }
                    }
                }
                if (!string.IsNullOrEmpty(SessionInfo.GetPreProcRelationCreateAttrs())){
                    foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> entry in instancesByChild) {
                        if (!expandTargets.ContainsKey(entry.Key)){
                            // The first instance is used to create the relation and removed from
                            // the list, so the AML step does not add it a second time.
                            this.CreateInstance(parentPart, entry.Value[0], ref expandTargets);
                            entry.Value.RemoveAt(0);
                        }
                    }
                }
                string aml = this.CreateAddInstancesAml(parentPart, ref instancesByChild, ref expandTargets);
                trace.WriteMessage("after CreateAddInstancesAml");
                // A null or empty AML means nothing is applied; CreateAddInstancesAml returns null
                // as soon as any instance name already exists, so no child gets its instances in
                // that case.
                if (string.IsNullOrEmpty(aml)){
                    return;
                }
                Item result = null;
                // Exceptions from applyAML are logged with their stack trace and rethrown
                // unchanged.
                try {
                    result = Innovator.applyAML(aml);
                    trace.WriteMessage("after applyAML");
                } catch (Exception exception) {
                    LogWriter.WriteLine("PdmAction.CreateInstances -> caught exception:'" + exception.Message + "'", true);
                    LogWriter.WriteLine(exception.StackTrace, true);
                    throw;
                }
                // An error result is logged with its detail and raised as a PwbException carrying
                // the error string.
                if (result.isError()){
                    LogWriter.WriteLine("PdmAction.CreateInstances -> applyAML ened with error: '" + result.getErrorString() + "'", true);
                    LogWriter.WriteLine("Error detail: '" + result.getErrorDetail() + "'", true);
                    throw new PwbException(result.getErrorString(), "");
                }
                // The ref argument is replaced by a fresh expansion, so the caller sees the
                // relations as they are after the AML was applied.
                expandTargets = SessionInfo.IsUseBomPartStructure() ? this.ExpandPartRelations(parentPart) : this.ExpandCadRelations(parentPart);
                trace.WriteMessage("after GetBomExpandTargets");
                foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> entry in instancesByChild){
                    if (expandTargets.ContainsKey(entry.Key)){
                        PdmRelationGroup relationGroup = expandTargets[entry.Key];
                        PdmRelation relation;
                        // A lock failure is logged with both ends of the relation and its lock
                        // state, then rethrown.
                        try {
                            ((PdmNodeBase)relationGroup.Relations[0]).Lock();
                        } catch (Exception exception) {
                            PdmRelation failedRelation = relationGroup.Relations[0];
                            LogWriter.WriteLine("PdmAction.CreateInstances -> caught exception when trying to lock '" + ((PdmNodeBase)failedRelation.ClearAttributes()).DescribeDetailed(true) + "' <-> '" + ((PdmNodeBase)failedRelation).DescribeDetailed(true) + "' <-> " + ((PdmNodeBase)failedRelation.Lock()).DescribeDetailed(true) + "' -> locked by user:" + ((PdmNodeBase)relationGroup.Relations[0]).IsLockedByUser2().ToString() + ", locked by other user:" + ((PdmNodeBase)relationGroup.Relations[0]).RefreshLockedByOther().ToString(), true);
                            LogWriter.WriteLine(exception.StackTrace, true);
                            throw;
                        }
                        if (!string.IsNullOrEmpty(SessionInfo.GetPreProcRelInstCreAttrsMethod()) || !string.IsNullOrEmpty(preProcMethod)){
                            // Maps each current name to its previous part number, or to itself
                            // when none is given; a repeated PartNumber throws from
                            // Dictionary.Add.
                            IDictionary<string, string> previousNames = new Dictionary<string, string>();
                            foreach (ChildPartInstanceInfo instanceInfo in entry.Value) {
                                if (!string.IsNullOrEmpty(instanceInfo.PreviousPartNumber2)){
                                    previousNames.Add(instanceInfo.PartNumber, instanceInfo.PreviousPartNumber2);
                                } else {
                                    previousNames.Add(instanceInfo.PartNumber, instanceInfo.PartNumber);
                                }
                            }
                            relationGroup.Relations[0].GetChangedAttributes(previousNames);
                        }
                        relation = relationGroup.Relations[0];
                        // When the first instance's Information2 differs from its ObjectId2, the
                        // item with that Information2 ID is loaded and set as the relation's right
                        // side.
                        if (SessionInfo.IsUseBomPartStructure() && entry.Value.Count > 0 && !entry.Value[0].ObjectId2.Equals(entry.Value[0].Information2)){
                            Item rightItem = Innovator.getItemById(ClassNameMapper.GetMainClass(entry.Value[0].ClassName2), entry.Value[0].Information2);
                            if ((object)rightItem != null){
                                PdmObject2 rightObject = new PdmObject2(Innovator, SessionInfo, ref rightItem, ref LogWriter);
                                relation.SetRightObject(rightObject);
                            }
                        }
                        ResponseBuilder.AppendNode((PdmNodeBase)relation, ref ResponseElement);
                        foreach (ChildPartInstanceInfo addedInfo in entry.Value) {
                            PendingMessages.Add(new TypedMessage("Added instance '" + addedInfo.PartNumber + "' to " + relationGroup.Relations[0].GetClassName() + " relation.", MessageType.Information));
                        }
                        continue;
                    }
                    // A child that still has no relation after the AML step gets an error message
                    // instead of being appended.
                    if (entry.Value.Count > 0){
                        Item childItem = Innovator.getItemById(ClassNameMapper.GetMainClass(entry.Value[0].ClassName2), entry.Value[0].ObjectId2);
                        if ((object)childItem != null){
                            PdmObject2 childObject = new PdmObject2(Innovator, SessionInfo, ref childItem, ref LogWriter);
                            PendingMessages.Add(new TypedMessage("Create Relation '" + entry.Value[0].PartNumber + "' to '" + ((PdmNodeBase)childObject).Describe() + "' Failed", MessageType.Error));
                        }
                    }
                }
                trace.WriteMessage("after create result");
            }
        }
        /// <summary>
        /// Copies known keys of a result item into the response in a fixed order: resultSuccess and
        /// the part number, file name and internal info keys as custom tags, and the info, warning
        /// and error keys as '|'-separated messages with empty pieces skipped. Example:
        /// resultSuccess "true" with ErrorMessages "x|y" adds the tag and two warnings.
        /// </summary>
        protected void ProcessResultItem(Item resultItem){
            IDictionary<string, string> resultAttributes = ArasHelper.DialogAttrsItemToDictionary(resultItem);
            foreach (KeyValuePair<string, string> entry in resultAttributes) {
                LogWriter.WriteLine("PdmAction.ProcessResultItemForResponse -> ResultAttributes Entry: '" + entry.Key + "' -> '" + entry.Value + "'", true);
            }
            const string successKey = "resultSuccess";
            string resultSuccess = "";
            if (resultAttributes.ContainsKey(successKey)){
                resultSuccess = resultAttributes[successKey];
                this.AddCustomTagToResponse(successKey, resultSuccess);
            }
            const string infoKey = "InfoMessages";
            if (resultAttributes.ContainsKey(infoKey)){
                string infoMessages = resultAttributes[infoKey];
                foreach (string infoMessage in ArasHelper.SplitToList(infoMessages, "|", StringSplitOptions.None)) {
                    if (!string.IsNullOrEmpty(infoMessage)){
                        this.ShowMessage(infoMessage, MessageType.Information);
                    }
                }
            }
            const string warningKey = "WarningMessages";
            if (resultAttributes.ContainsKey(warningKey)){
                string warningMessages = resultAttributes[warningKey];
                foreach (string warningMessage in ArasHelper.SplitToList(warningMessages, "|", StringSplitOptions.None)) {
                    if (!string.IsNullOrEmpty(warningMessage)){
                        this.ShowMessage(warningMessage, MessageType.Warning);
                    }
                }
            }
            const string errorKey = "ErrorMessages";
            if (resultAttributes.ContainsKey(errorKey)){
                string errorMessages = resultAttributes[errorKey];
                List<string> errorList = ArasHelper.SplitToList(errorMessages, "|", StringSplitOptions.None);
                MessageType errorType = MessageType.Error;
                // Errors are shown as warnings only when resultSuccess is exactly "true"; it stays
                // empty when the key is missing.
                if (resultSuccess == "true"){
                    errorType = MessageType.Warning;
                }
                foreach (string errorMessage in errorList) {
                    if (!string.IsNullOrEmpty(errorMessage)){
                        this.ShowMessage(errorMessage, errorType);
                    }
                }
            }
            const string partNumberKey = "partNumberInfo";
            if (resultAttributes.ContainsKey(partNumberKey)){
                string partNumberInfo = resultAttributes[partNumberKey];
                this.AddCustomTagToResponse(partNumberKey, partNumberInfo);
            }
            const string fileNameKey = "fileNameInfo";
            if (resultAttributes.ContainsKey(fileNameKey)){
                string fileNameInfo = resultAttributes[fileNameKey];
                this.AddCustomTagToResponse(fileNameKey, fileNameInfo);
            }
            const string internalInfoKey = "InternalInfoDict";
            if (resultAttributes.ContainsKey(internalInfoKey)){
                string internalInfo = resultAttributes[internalInfoKey];
                this.AddCustomTagToResponse(internalInfoKey, internalInfo);
            }
        }
        /// <summary>
        /// Builds one AML string that updates the parent and, per child with instances, either
        /// updates the existing relation by ID or adds a new relation whose related_id is fetched
        /// with "get", carrying the external owner element and an optional classification. Instance
        /// elements are added inside each relation. Returns null as soon as an instance name
        /// already exists in an existing relation. Children with empty lists are skipped, but the
        /// parent update is built even when every list is empty.
        /// </summary>
        private string CreateAddInstancesAml(PdmObject2 parentPart, ref IDictionary<string, List<ChildPartInstanceInfo>> instancesByChild, ref IDictionary<string, PdmRelationGroup> expandTargets){
            using (new TraceScope("PdmAction.CreateAddInstancesAml", SessionInfo, true)) {
                LogWriter.WriteLine("PdmAction.CreateAddInstancesAml", true);
                var aml = new StringBuilder();
                aml.AppendFormat("<AML><Item type=\"{0}\" id=\"{1}\" action=\"update\"><Relationships>", ((PdmNodeBase)parentPart).CurrentItem().getType(), ((PdmNodeBase)parentPart).CurrentItem().getID());
                foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> entry in instancesByChild) {
                    if (entry.Value.Count != 0){
                        string relationType = null;
                        PdmRelationGroup relationGroup = null;
                        if (expandTargets.ContainsKey(entry.Key)){
                            relationGroup = expandTargets[entry.Key];
                            relationType = relationGroup.Relations[0].GetClassName();
                            const string action = "update";
                            // Existing relations are updated by ID with their own class as the
                            // item type.
                            aml.AppendFormat("<Item type=\"{0}\" id=\"{1}\" action=\"{2}\">", relationType, ((PdmNodeBase)relationGroup.Relations[0]).CurrentItem().getID(), action);
                        } else {
                            LogWriter.WriteLine("part-to-part relation does not exist yet.", true);
                            ChildPartInstanceInfo firstInstance = entry.Value[0];
                            string relationSubClass = null;
                            // New relations follow only the session default (BOM part structure). The override is
                            // not used here.
                            if (this.UseBomRelation(false, false)){
                                relationType = this.GetSessionInfo2().GetBomPartStructMainClass();
                                relationSubClass = this.GetSessionInfo2().GetBomPartStructSubClass();
                            } else {
                                relationType = this.GetSessionInfo2().GetDocStructMainClass();
                            }
                            string ownerAttr = SessionInfo.GetExternalOwnerAttrName();
                            string ownerValue = SessionInfo.GetExternalOwnerAttrValue();
                            // A sub class is only present for new BOM relations; without one, no
                            // classification element is written.
                            if (string.IsNullOrEmpty(relationSubClass)){
                                aml.AppendFormat("<Item type=\"{0}\" action=\"add\">", relationType);
                            } else {
                                aml.AppendFormat("<Item type=\"{0}\" action=\"add\"><classification>{1}</classification>", relationType, relationSubClass);
                            }
                            // The owner attribute name and value from the session become an
                            // element of the new relation item.
                            aml.AppendFormat("<related_id><Item type=\"{0}\" id=\"{1}\" action=\"get\" /></related_id><" + ownerAttr + ">" + ownerValue + "</" + ownerAttr + ">", ClassNameMapper.GetMainClass(firstInstance.ClassName2), firstInstance.ObjectId2);
                        }
                        // BOM instance class and attribute names apply only when the relation type
                        // equals the BOM part structure class; any other type switches all four to
                        // the CAD ones.
                        string instanceRelationType = SessionInfo.GetPdmBomInstanceClass();
                        string nameAttr = SessionInfo.GetCadDocInstanceRelation();
                        string matrixAttr = SessionInfo.GetBomInstTrafoAttr();
                        string descriptionAttr = SessionInfo.GetBomInstDescriptionAttr();
                        if (relationType != SessionInfo.GetBomPartStructMainClass()){
                            instanceRelationType = SessionInfo.GetPdmCadInstanceClass();
                            nameAttr = SessionInfo.GetCadInstNameAttr();
                            matrixAttr = SessionInfo.GetCadInstTrafoAttr();
                            descriptionAttr = SessionInfo.GetCadInstDescriptionAttr();
                        }
                        aml.Append("<Relationships>");
                        foreach (ChildPartInstanceInfo instanceInfo in entry.Value) {
                            if (relationGroup != null && relationGroup.Relations[0].IsLockedByUser2().ContainsKey(instanceInfo.PartNumber)){
                                PendingMessages.Add(new TypedMessage("Instance '" + instanceInfo.PartNumber + "' already exists.", MessageType.Error));
                                return null;
                            }
                            aml.AppendFormat("<Item type=\"{0}\" action=\"add\" >", instanceRelationType);
                            // Values are escaped with SecurityElement.Escape, so characters such
                            // as '&' or '<' in names, matrices or descriptions do not break the
                            // AML.
                            aml.AppendFormat("<{0}>{1}</{0}>", nameAttr, SecurityElement.Escape(instanceInfo.PartNumber));
                            aml.AppendFormat("<{0}>{1}</{0}>", matrixAttr, SecurityElement.Escape(instanceInfo.Revision));
                            aml.AppendFormat("<{0}>{1}</{0}>", descriptionAttr, SecurityElement.Escape(instanceInfo.Configuration2));
                            aml.Append("</Item>");
                        }
                        aml.Append("</Relationships></Item>");
                    }
                }
                aml.Append("</Relationships></Item></AML>");
                LogWriter.WriteLine(aml.ToString(), true);
                return aml.ToString();
            }
        }
        /// <summary>
        /// Updates the multishape information stored on a context item after instances were
        /// deleted. The context key, part number and class are read from the relation element's
        /// properties, the context item must exist, and its info text is parsed, changed through
        /// CollectInputNames with the parent's part number and the deleted names, serialized and
        /// written back. When that reports removed file names and a CAD key is given, the CAD file
        /// relation rows whose related file has one of those names are deleted one AML call at a
        /// time.
        /// </summary>
        private void UpdateMultishapeInfo(PdmObject2 parentObject, XmlElement relationElement, string[] instanceNames){
            string contextKey = XmlQuery.GetSingleNodeValue((XmlNode)relationElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmKey\"]");
            string contextPartNumber = XmlQuery.GetSingleNodeValue((XmlNode)relationElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPartNumber\"]");
            string contextClass = XmlQuery.GetSingleNodeValue((XmlNode)relationElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmClass\"]");
            string contextType = ClassNameMapper.GetMainClass(contextClass);
            Item contextItem = Innovator.getItemById(contextType, contextKey);
            ArasHelper.RequireItem(contextItem, "Object of type '" + contextType + "' does not exist.", (string)null);
            string infoAttr = SessionInfo.GetRequiredSessionValue("MultishapeInfoAttr");
            string multishapeInfo = contextItem.getProperty(infoAttr, "");
            // An empty info property leaves the context item unchanged and deletes no files.
            if (!string.IsNullOrEmpty(multishapeInfo)){
                string partNumber = ((PdmNodeBase)parentObject).GetItemProperty(SessionInfo.GetCadPartNumberAttr());
                // Whether the parent is the context part itself is decided by exact equality of
                // its CAD part number with the context part number.
                bool isContextPart = partNumber == contextPartNumber;
                ConfigNode configNode = ConfigNode.ParseShapes(SessionInfo, multishapeInfo, "IN", ref LogWriter);
                IList<string> removedFileNames = null;
                configNode.CollectInputNames(partNumber, instanceNames, isContextPart, out removedFileNames);
                string serializedInfo = configNode.Serialize("", true, "");
                contextItem.setProperty(infoAttr, serializedInfo);
                contextItem.setAction("update");
                // The context item is written before any file relation is deleted, and a failed
                // write stops the method through RequireItem.
                ArasHelper.RequireItem(contextItem.apply(), "Failed to update multishape info of " + contextPartNumber, (string)null);
                if (removedFileNames.Count > 0){
                    string cadKey = XmlQuery.GetSingleNodeValue((XmlNode)relationElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmKeyOnCad\"]");
                    if (!string.IsNullOrEmpty(cadKey)){
                        string fileProperty = SessionInfo.GetCadFilesRelatedItemAttr();
                        Item fileQuery = Innovator.newItem(SessionInfo.GetCadFilesRelation(), "get");
                        // The select with "(*)" loads the related file items inline, so file names
                        // are read without further queries.
                        fileQuery.setAttribute("select", fileProperty + "(*)");
                        fileQuery.setProperty("source_id", cadKey);
                        Item cadFiles = fileQuery.apply();
                        ArasHelper.RequireItem(cadFiles, "Failed to get CADFiles of " + contextPartNumber, (string)null);
                        List<string> fileNames = new List<string>();
                        var cadFileIds = new List<string>();
                        // The query result is a collection for several files and a single item for
                        // one, so both shapes are read.
                        if (cadFiles.isCollection()){
                            for (int index = 0; index < cadFiles.getItemCount(); index++) {
                                Item cadFile = cadFiles.getItemByIndex(index);
                                ArasHelper.RequireItem(cadFile);
                                Item fileItem = cadFile.getPropertyItem(fileProperty);
                                fileNames.Add(fileItem.getProperty("filename"));
                                cadFileIds.Add(cadFile.getID());
                            }
                        } else {
                            Item singleFileItem = cadFiles.getPropertyItem(fileProperty);
                            fileNames.Add(singleFileItem.getProperty("filename"));
                            cadFileIds.Add(cadFiles.getID());
                        }
                        var idsToDelete = new List<string>();
                        // fileNames and cadFileIds are filled in step, so the same index pairs a
                        // file name with the ID of its relation row.
                        for (int fileIndex = 0; fileIndex < fileNames.Count; fileIndex++) {
                            if (removedFileNames.Contains(fileNames[fileIndex])){
                                idsToDelete.Add(cadFileIds[fileIndex]);
                            }
                        }
                        string cadFileRelationType = SessionInfo.GetCadFilesRelation();
                        // One delete AML is applied per relation row; RequireItem checks each
                        // result after its response is logged.
                        var amlTemplate = "<AML><Item id='{0}' type='{1}' action='delete' /></AML>";
                        foreach (string idToDelete in idsToDelete) {
                            string aml = string.Format(amlTemplate, idToDelete, cadFileRelationType);
                            LogWriter.WriteLine("DeleteCadFilesRelation -> AmlString:", true);
                            LogWriter.WriteLine(aml, true);
                            Item deleteResult = Innovator.applyAML(aml);
                            if ((object)deleteResult != null && deleteResult.node != null){
                                LogWriter.WriteLine("DeleteCadFilesRelation->Response:'" + deleteResult.node.OuterXml + "'", true);
                            }
                            ArasHelper.RequireItem(deleteResult, "DeleteCadFilesRelation", (string)null);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Carries the instance name compared by the predicate passed to Array.Exists; Matches uses
        /// exact, case-sensitive string equality.
        /// </summary>
        private sealed class RelationNameMatcher {
            public string RelationName;
            internal bool Matches(string name){
                return name == RelationName;
            }
        }
    }
}

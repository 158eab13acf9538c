/*
 * Serves as the shared base for server-side actions that answer one XML client request by building
 * one XML response. The constructor builds a fresh response document whose "function" element all
 * helpers write into, and it merges the request's extra attributes into the shared session object.
 * A subclass implements the parameterless PerformAction. It then calls the helpers here to add
 * user messages, PDM objects and relations (through the response factory), custom tags and table
 * data returned by server methods. Instance helpers add, update and delete instance relationships
 * under multi-quantity structure relations, using Innovator queries and AML, and keep an
 * ExpandTargets dictionary keyed by child object id in step. Messages queued in _UserMessages
 * reach the response only when AddUserMessagesToResponseXml runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System.Xml;
using System.Text;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Holds the per-request state that every action shares: the Innovator connection, the request
    /// and response function elements, the session info and the log. The constructor must have run
    /// in full before any helper is used, because every helper writes into
    /// _ResponseFunctionXmlElement or its owner document.
    /// </summary>
    internal abstract class PdmAction
    {
        // In constructor initialized vars
        protected Base.XmlResponseStringInfo _XmlResponseStringInfoObj;
        /// <summary>
        /// Connection used for every query, item fetch and AML apply done by the helpers below.
        /// </summary>
        protected Innovator _Innovator;
        /// <summary>
        /// The incoming "function" element; its attributes are copied into the session in the
        /// constructor, and the parameterless GetExpandInformation and RetrieveSourceObjecKey read
        /// nested "o", "r" and "a" elements from it.
        /// </summary>
        protected XmlElement _RequestFunctionElement;
        /// <summary>
        /// Target of nearly all output; it is passed by ref to utility and factory calls so they
        /// can append children to it.
        /// </summary>
        protected XmlElement _ResponseFunctionXmlElement;
        /// <summary>
        /// Owner document of the response element; new elements must be created from it, because
        /// XmlNode.AppendChild throws ArgumentException for nodes that belong to a different
        /// document.
        /// </summary>
        protected XmlDocument _ResponseXmlDoc;
        /// <summary>
        /// Turns PdmObject and PdmRelation instances into XML elements appended to the response;
        /// built in the constructor around the response document.
        /// </summary>
        protected Base.PdmNodeResponseBuilder.XmlResponseFactory _ResponseFactory;
        /// <summary>
        /// Session shared beyond this action: configuration getters, request input attributes and
        /// server API data are all read from and written to it.
        /// </summary>
        protected Base.PdmSessionInfo _PdmSessionInfoObj;
        /// <summary>
        /// Queue of messages that are not yet in the response; many helpers append here, and only
        /// AddUserMessagesToResponseXml writes them out.
        /// </summary>
        protected List<Base.UserMessage> _UserMessages;
        /// <summary>
        /// Log writer; every diagnostic line here is written with the second argument set to true.
        /// </summary>
        protected TempFileWriter _Log;

        // readonly
        protected readonly ArasUtil _ArasUtilObj;
        protected readonly XmlUtil _XmlUtilObj = new XmlUtil();
        protected readonly PdmNodeUtil _PdmNodeUtilObj = new PdmNodeUtil();
        /// <summary>
        /// Expansion helper bound to the session; used for single-level expands when deleting
        /// surplus instances.
        /// </summary>
        protected readonly Base.ExpandUtil _ExpandUtilObj;
        /// <summary>
        /// Delegate for adding instances and reading instance info of multi-quantity relations.
        /// </summary>
        protected readonly BomConfig.ConfigFilterUtil _ConfigFilterUtil;

        /// <summary>
        /// Steps run in a set order: utilities first, then the response element, then argument
        /// checks, then field assignment, then the factory objects that need the response document,
        /// and finally the copy of request attributes into the session.
        /// </summary>
        protected PdmAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, Base.PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
        {
            // ArasUtil and ExpandUtil are built from the session argument before it has been
            // checked, so these two constructors receive whatever was passed in.
            this._ArasUtilObj = new Base.ArasUtil(PdmSessionInfoObj, Log);
            this._ExpandUtilObj = new Base.ExpandUtil(PdmSessionInfoObj);

            // The local shares the field's name; the new element stays in this local until the
            // checks below pass, and is then copied into the field.
            XmlElement _ResponseFunctionXmlElement = CreateResponseFunctionElement(RequestFunctionElement);

            this._ArasUtilObj.CheckForNull(InnovatorObj, "Parameter InnovatorObj is null.");
            this._ArasUtilObj.CheckForNull(RequestFunctionElement, "Parameter RequestFunctionElement is null.");
            this._ArasUtilObj.CheckForNull(PdmSessionInfoObj, "Parameter PdmSessionInfoObj is null.");
            this._ArasUtilObj.CheckForNull(_ResponseFunctionXmlElement, "Parameter ResponseFunctionXmlElement is null.");
            this._ArasUtilObj.CheckForNull(Log, "Parameter Log is null.");

            this._Innovator = InnovatorObj;
            this._RequestFunctionElement = RequestFunctionElement;
            this._ResponseFunctionXmlElement = _ResponseFunctionXmlElement;
            this._UserMessages = new List<Base.UserMessage>();
            this._Log = Log;
            this._PdmSessionInfoObj = PdmSessionInfoObj;
            // The response document is taken from the new function element, so the factory and
            // every element created later belong to the same document.
            this._ResponseXmlDoc = this._ResponseFunctionXmlElement.OwnerDocument;
            this._ConfigFilterUtil = new BomConfig.ConfigFilterUtil(this._Innovator, this._PdmSessionInfoObj, this._Log);
            // The factory needs the response document so that the nodes it creates can be appended
            // to _ResponseFunctionXmlElement.
            this._ResponseFactory = new Base.PdmNodeResponseBuilder.XmlResponseFactory(this._Innovator, this._PdmSessionInfoObj, this._Log, this._ResponseXmlDoc);

            string ResponseFunctionName = this._RequestFunctionElement.GetAttribute("name");
            // The response string info is keyed by the request's "name" attribute, which
            // CreateResponseFunctionElement also copied onto the response element.
            this._XmlResponseStringInfoObj = new Base.XmlResponseStringInfo(ResponseFunctionName, _ResponseFunctionXmlElement);

            // vars to ignore
            var ignoredAttrNames = new HashSet<string>();
            // "name" and "information" describe the request itself and are kept out of the
            // session's input attributes.
            ignoredAttrNames.Add("name");
            ignoredAttrNames.Add("information");
            // Every other request attribute is written into the session's RequestInputAttrs; an
            // existing entry with the same name is overwritten. For example, a request with
            // name="x" and mode="a" leaves RequestInputAttrs["mode"] equal to "a", whatever value
            // an earlier request had stored there.
            foreach (XmlAttribute attr in this._RequestFunctionElement.Attributes)
            {
                // Every attribute is logged, including the two ignored ones, before the filter is
                // applied.
                this._Log.WriteLine("PdmAction.PdmAction -> request attribute:'" + attr.Name + "' -> '" + attr.Value + "'", true);
                if (!ignoredAttrNames.Contains(attr.Name))
                {
                    // Both branches store attr.Value under attr.Name; the ContainsKey check only
                    // picks between Add and replacing the existing value.
                    if (!_PdmSessionInfoObj.RequestInputAttrs.ContainsKey(attr.Name))
                    {
                        this._PdmSessionInfoObj.RequestInputAttrs.Add(attr.Name, attr.Value);
                    }
                    else
                    {
                        _PdmSessionInfoObj.RequestInputAttrs[attr.Name] = attr.Value;
                    }
                }
            }
        }
        /// <summary>
        /// Entry point for callers that may pass an extra message: a non-empty message is written
        /// straight into the response as a Warning before the subclass action runs. The TimeTrace
        /// is disposed when the using block ends, after the abstract PerformAction has returned or
        /// thrown.
        /// </summary>
        public Base.XmlResponseStringInfo PerformAction(string UserMessage)
        {
            using (var tt = new Base.TimeTrace("PdmAction.PerformAction", this._PdmSessionInfoObj))
            {
                // Null and empty messages are skipped, so callers can pass an empty string when
                // there is nothing to report.
                if (!this._ArasUtilObj.IsNullOrEmpty(UserMessage))
                {
                    this.AddMessageToUser(UserMessage, Base.MessageType.Warning);
                }
                tt.Log("before PerformAction");
                return PerformAction();
            }
        }
        /// <summary>
        /// Implemented by each concrete action; it returns the response info that wraps
        /// _ResponseFunctionXmlElement after all helpers have written into it.
        /// </summary>
        public abstract Base.XmlResponseStringInfo PerformAction();
        /// <summary>
        /// Routes one entry of a server method's output dictionary into the response. ItemsToReturn
        /// and Xml take the whole value; every other target splits the value on '|' and handles
        /// each piece. A null dictionary or a missing key is logged and the method returns before
        /// the closing log marker.
        /// </summary>
        protected void ProcessCustomMethodOutput(string Method, IDictionary<string, string> OutputInfoDict, string InfoDictKey, OutputInfoTarget Target)
        {
            if (OutputInfoDict == null)
            {
                this._Log.WriteLine("PdmAction.ProcessCustomMethodOutput ('" + Method + "') -> OutputInfoDict is null", true);
                return;
            }
            else if (!OutputInfoDict.ContainsKey(InfoDictKey))
            {
                this._Log.WriteLine("PdmAction.ProcessCustomMethodOutput ('" + Method + "') -> OutputInfoDict does not contain '" + InfoDictKey + "'", true);
                return;
            }

            this._Log.WriteLine("PdmAction.ProcessCustomMethodOutput: Log output from server method '" + Method + "', key:'" + InfoDictKey + "': ===>", true);
            // The key is known to exist here, so the indexer lookup cannot fail.
            string InfoDictValueStr = OutputInfoDict[InfoDictKey];
            this._Log.WriteLine("PdmAction.ProcessCustomMethodOutput: InfoDictValueStr:'" + InfoDictValueStr + "' for key '" + InfoDictKey + "'", true);
            // Empty values add nothing to the response, but the closing log line is still written.
            if (!this._ArasUtilObj.IsNullOrEmpty(InfoDictValueStr))
            {
                // The item list string is turned into PDM objects and relations by a query (see
                // AddPdmNodesToResponse).
                if (Target == OutputInfoTarget.ItemsToReturn)
                {
                    this.AddPdmNodesToResponse(InfoDictValueStr);
                }
                else if (Target == OutputInfoTarget.Xml)
                {
                    // The whole value is treated as XML dialog information and attached under a
                    // "dialogs" element.
                    this.AddDialogXmlInfoToResponse(InfoDictValueStr);
                }
                else
                {
                    // String.Split keeps empty segments, so "a||b" yields three lines, the middle
                    // one empty. Each line is logged first; the Log target does nothing beyond
                    // that, since none of the branches below matches it.
                    foreach (string outputLine in InfoDictValueStr.Split('|'))
                    {
                        this._Log.WriteLine(outputLine, true);
                        if (Target == OutputInfoTarget.UserMessage)
                        {
                            // The UserMessage target uses the Information type through the
                            // one-argument overload, the same type as UserInfo; only the null
                            // check differs between the two paths.
                            this.AddMessageToUser(outputLine);
                        }
                        else if (Target == OutputInfoTarget.UserInfo)
                        {
                            this.AddMessageToUser(outputLine, Base.MessageType.Information);
                        }
                        else if (Target == OutputInfoTarget.UserWarning)
                        {
                            this.AddMessageToUser(outputLine, Base.MessageType.Warning);
                        }
                        else if (Target == OutputInfoTarget.UserError)
                        {
                            this.AddMessageToUser(outputLine, Base.MessageType.Error);
                        }
                        else if (Target == OutputInfoTarget.Attrs)
                        {
                            // Each line reaching AddAttributesToResponse has already been split on
                            // '|', so it is parsed as one name=value pair at most.
                            this.AddAttributesToResponse(outputLine);
                        }
                    }
                }
            }
            this._Log.WriteLine("PdmAction.ProcessCustomMethodOutput: <=== End of log output from server method '" + Method + "'", true);
        }
        /// <summary>
        /// Prefers the Aras error item attached to the exception, because GetUserErrorString can
        /// combine its error string and detail. Otherwise the exception's own Message is shown as
        /// an Error. In both cases the returned string is the exact text shown to the user.
        /// </summary>
        protected string AddErrorMessageToUser(PwbException PwbEx)
        {
            if (PwbEx.ErrorItem != null)
            {
                return this.AddErrorMessageToUser(PwbEx.ErrorItem);
            }
            else
            {
                this.AddMessageToUser(PwbEx.Message, Base.MessageType.Error);
                return PwbEx.Message;
            }
        }
        /// <summary>
        /// Throws through CheckForNull on a null item; otherwise the message is written as an Error
        /// and its text returned.
        /// </summary>
        protected string AddErrorMessageToUser(Item ErrorItemObj)
        {
            this._ArasUtilObj.CheckForNull(ErrorItemObj, "Parameter ErrorItemObj is null.");
            return this.AddMessageToUser(ErrorItemObj, Base.MessageType.Error);
        }
        /// <summary>
        /// Builds the text shown to users from an Aras error item: the error string, plus " / " and
        /// the detail when the detail is non-empty. For example, the string "X" with the detail "Y"
        /// gives "X / Y". The lock check compares only the error string, so the detail never
        /// affects whether the lock wording is applied.
        /// </summary>
        protected string GetUserErrorString(Item ErrorItemObj)
        {
            this._ArasUtilObj.CheckForNull(ErrorItemObj, "Parameter ErrorItemObj is null");
            string ErrorCode = ErrorItemObj.getErrorCode();
            string ErrorString = ErrorItemObj.getErrorString();
            string ErrorDetail = ErrorItemObj.getErrorDetail();
            string ErrorSource = ErrorItemObj.getErrorSource();

            // All four error fields are logged, although only the string and the detail reach the
            // user text.
            this._Log.WriteLine("PdmAction.GetUserErrorString -> ErrorCode:'" + ErrorCode + "' / ErrorString:'" + ErrorString + "' / ErrorDetail:'" + ErrorDetail + "' / ErrorSource:'" + ErrorSource + "'", true);

            string UserErrorStr = ErrorString;
            if (!this._ArasUtilObj.IsNullOrEmpty(ErrorDetail))
            {
                UserErrorStr += " / " + ErrorDetail;
            }
            // For a lock conflict the combined text is wrapped, for example "The item is locked by
            // someone else (Aras.Server.Core.ItemIsLockedBySomeoneElseException / Y)." when the
            // detail is "Y".
            if (ErrorString == "Aras.Server.Core.ItemIsLockedBySomeoneElseException")
            {
                UserErrorStr = "The item is locked by someone else (" + UserErrorStr + ").";
            }

            return UserErrorStr;
        }
        /// <summary>
        /// Builds the user text with GetUserErrorString and writes it with the given type, so the
        /// same error item can be shown as a warning or as an error; the text is returned for
        /// callers that also log it.
        /// </summary>
        protected string AddMessageToUser(Item ErrorItemObj, Base.MessageType MessageTypeObj)
        {
            string UserErrorStr = this.GetUserErrorString(ErrorItemObj);
            this.AddMessageToUser(UserErrorStr, MessageTypeObj);
            return UserErrorStr;

        }
        /// <summary>
        /// One-argument form: checks for null and then writes the text as Information.
        /// </summary>
        protected void AddMessageToUser(string Message)
        {
            this._ArasUtilObj.CheckForNull(Message, "Parameter Message is null.");
            this.AddMessageToUser(Message, Base.MessageType.Information);
        }
        /// <summary>
        /// Writes the message straight into the response element through ArasUtil; unlike entries
        /// in _UserMessages, it does not wait for AddUserMessagesToResponseXml.
        /// </summary>
        protected void AddMessageToUser(string Message, Base.MessageType Type)
        {
            this._ArasUtilObj.AddMessageToUser(Message, Type, ref this._ResponseFunctionXmlElement);
        }
        /// <summary>
        /// Attaches server-provided XML under a plural "dialogs" tag with an empty singular tag,
        /// keeping the value's XML child tree rather than treating it as plain text.
        /// </summary>
        protected void AddDialogXmlInfoToResponse(string XmlInfoStr)
        {
            this._ArasUtilObj.CheckForNull(XmlInfoStr, "Parameter XmlInfoStr is null.");

            string SingularTag = "";
            string PluralTag = "dialogs";
            this.AddResponseInformationWithXmlChildTree(XmlInfoStr, SingularTag, PluralTag);
        }
        /// <summary>
        /// Parses "k1=v1|k2=v2" into a dictionary and writes one &lt;a name="k1"&gt;v1&lt;/a&gt;
        /// element per pair through the response string info. The element order follows the
        /// dictionary's enumeration order.
        /// </summary>
        protected void AddAttributesToResponse(string AttribuesString)
        {
            IDictionary<string, string> AttribuesDict = this._ArasUtilObj.StringToStringDict(AttribuesString, "|", "=");
            foreach (KeyValuePair<string, string> KeyValue in AttribuesDict)
            {
                this._XmlResponseStringInfoObj.AddTextXmlElementToResponse("a", KeyValue.Value).SetAttribute("name", KeyValue.Key);
            }
        }
        /// <summary>
        /// Turns a query string into response nodes: QueryUtil resolves it to items, and each item
        /// becomes either an object or a relation. Objects have their flexible item info loaded
        /// into the session in one batch before the factory writes all nodes in a single call.
        /// </summary>
        protected void AddPdmNodesToResponse(string ItemsToReturnInfoStr)
        {
            this._Log.WriteLine("PdmAction.AddPdmNodesToResponse -> ItemsToReturnInfoStr:'" + ItemsToReturnInfoStr + "'", true);
            QueryUtil QueryUtilObj = new Base.QueryUtil(this._Innovator, _PdmSessionInfoObj, _Log);
            List<Item> ItemList = QueryUtilObj.QueryItemsFromString(ItemsToReturnInfoStr);
            List<Base.PdmNode> PdmNodes = new List<Base.PdmNode>();

            List<Base.PdmObject> mecadItems = new List<Base.PdmObject>();
            foreach (Item ItemToProcess in ItemList)
            {
                Item ResultItem = ItemToProcess;
                // An item with an empty source_id property is handled as a standalone object; any
                // item with a source_id is wrapped as a relation. For example, a query returning a
                // part and a structure relation yields one PdmObject and one PdmRelation.
                if (string.IsNullOrEmpty(ResultItem.getProperty("source_id")))
                {
                    Base.PdmObject PdmObj = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref ResultItem, ref this._Log);
                    mecadItems.Add(PdmObj);
                    PdmNodes.Add(PdmObj);
                }
                else
                    PdmNodes.Add(new Base.PdmRelation(this._Innovator, this._PdmSessionInfoObj, ResultItem, true, ref this._Log));
            }
            // The batch lookup is skipped when only relations were returned; the string passed
            // identifies the caller context to the session.
            if (mecadItems.Count > 0)
            {
                _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("ProcessCustomMethodOutput", mecadItems);
            }
            this._ResponseFactory.GetXmlElement(PdmNodes, false, ref this._ResponseFunctionXmlElement);
        }
        /// <summary>
        /// Like AddDialogXmlInfoToResponse, but uses the "node"/"nodes" tags and the plain
        /// AddResponseInformation path without the XML child tree.
        /// </summary>
        protected void AddPsnNodeInfoToResponse(string XmlInfoStr)
        {
            this._ArasUtilObj.CheckForNull(XmlInfoStr, "Parameter XmlInfoStr is null.");

            string SingularTag = "node";
            string PluralTag = "nodes";
            this.AddResponseInformation(XmlInfoStr, SingularTag, PluralTag);
        }
        /// <summary>
        /// Handles the result item of a custom server method in a fixed order. The session first
        /// processes the item. The dialog-attribute dictionary and then the custom-method output
        /// dictionary each pass through the seven-key router. Last, any table data that the server
        /// API stored in the session is written as a ServerApiOutput/TableData subtree. Messages
        /// therefore appear in the response in that order.
        /// </summary>
        protected void ProcessCustomMethodResult(string methodName, Item customMethodResultItem)
        {
            this._PdmSessionInfoObj.ProcessCustomMethodResultItem(customMethodResultItem);

            // Log output of custom method
            IDictionary<string, string> methodResultItemDict = this._ArasUtilObj.DialogAttrsItemToDictionary(customMethodResultItem);
            this._Log.WriteLine("methodResultItemDict:", true);
            foreach (KeyValuePair<string, string> methodOutputKeyValue in methodResultItemDict)
            {
                this._Log.WriteLine("'" + methodOutputKeyValue.Key + "' -> '" + methodOutputKeyValue.Value + "'", true);
            }

            // The router checks each of its seven keys separately, so a dictionary missing some
            // keys only skips those keys.
            this.ProcessCustomMethodOutput(methodName, methodResultItemDict);

            IDictionary<string, string> methodOutputItemDict = this._ArasUtilObj.CustomMethodOutputItemToDict(customMethodResultItem);
            this._Log.WriteLine("methodOutputItemDict:", true);
            // The null guard protects only the logging loop; the router call below handles a null
            // dictionary itself by logging and returning.
            if (methodOutputItemDict != null)
            {
                foreach (KeyValuePair<string, string> methodOutputKeyValue in methodOutputItemDict)
                {
                    this._Log.WriteLine("'" + methodOutputKeyValue.Key + "' -> '" + methodOutputKeyValue.Value + "'", true);
                }
            }

            this.ProcessCustomMethodOutput(methodName, methodOutputItemDict);


            // Record tables from server api
            IDictionary<string, string> tableInfo;
            // Reads the table metadata that the server API stored in the session; the out
            // parameter may stay null when nothing was recorded.
            this._PdmSessionInfoObj.GetServerApiData(PwbApi.ServerApiData.MethodOutputData.ToString(), PwbApi.MethodOutputDataType.TableData.ToString(), out tableInfo);

            // Table output is written only when the metadata contains the session's TableAttrNames
            // key; otherwise the method ends without touching the response.
            if (tableInfo != null && tableInfo.Count > 0 && tableInfo.ContainsKey(this._PdmSessionInfoObj.TableAttrNames))
            {
                string tableAttrNames = tableInfo[this._PdmSessionInfoObj.TableAttrNames];
                this._Log.WriteLine("tableAttrNames:'" + tableAttrNames + "'", true);

                // The entry holds the table names joined by "@@@", for example "T1@@@T2", which
                // gives [T1, T2].
                List<string> tableNames = this._ArasUtilObj.StringToList(tableAttrNames, "@@@");

                // A single name needs no change; a two-entry list whose second entry is the
                // "<@@dummy@@>" marker, for example "T1@@@<@@dummy@@>", is reduced to [T1].
                if (tableNames.Count == 1)
                {
                    // nothing to do
                }
                else if (tableNames.Count == 2 && tableNames[1] == "<@@dummy@@>")
                {
                    tableNames.RemoveAt(1);
                }


                // The ServerApiOutput and TableData elements are added as soon as the names are
                // known, even if every table later turns out to be empty.
                XmlElement serverApiOutputChild = this._ResponseXmlDoc.CreateElement(this._PdmSessionInfoObj.ServerApiOutput);
                this._ResponseFunctionXmlElement.AppendChild(serverApiOutputChild);

                XmlElement tableDataElement = this._ResponseXmlDoc.CreateElement(PwbApi.MethodOutputDataType.TableData.ToString());
                serverApiOutputChild.AppendChild(tableDataElement);

                foreach (string tableAttrName in tableNames)
                {
                    // The data of each table is stored under a composite key, for example
                    // "TableData@@@T1" for the table T1.
                    string dictAttrName = PwbApi.MethodOutputDataType.TableData.ToString() + "@@@" + tableAttrName;
                    IDictionary<string, string> tableDict;
                    this._PdmSessionInfoObj.GetServerApiData(PwbApi.ServerApiData.MethodOutputData.ToString(), dictAttrName, out tableDict);
                    // Empty or missing tables get no "o" element; non-empty ones get one "o" named
                    // after the table.
                    if (tableDict != null && tableDict.Count > 0)
                    {
                        XmlElement oElement = this._ResponseXmlDoc.CreateElement("o");
                        tableDataElement.AppendChild(oElement);
                        oElement.SetAttribute("name", tableAttrName);
                        foreach (KeyValuePair<string, string> tableDictEntry in tableDict)
                        {
                            this._Log.WriteLine("tableDictEntry:'" + tableDictEntry.Key + "' -> '" + tableDictEntry.Value + "'", true);
                            // The four-character separator is tested before the three-character
                            // one, because "@@@@" contains "@@@". For example, "x@@@y" has no
                            // "@@@@", so it stays one entry and is then handled as the attribute
                            // list [x, y].
                            List<string> rowValues = this._ArasUtilObj.StringToList(tableDictEntry.Value, "@@@@");
                            if (rowValues.Count == 1)
                            {
                                List<string> attrArrayValues = this._ArasUtilObj.StringToList(tableDictEntry.Value, "@@@");
                                // A plain value with neither separator becomes a single string
                                // attribute.
                                if (attrArrayValues.Count == 1)
                                {
                                    this._XmlUtilObj.AddStringAttr(tableDictEntry.Key, tableDictEntry.Value, ref oElement);
                                }
                                else
                                {
                                    // The same trailing "<@@dummy@@>" marker rule applies to
                                    // attribute lists, so "x@@@<@@dummy@@>" becomes the one-entry
                                    // list [x].
                                    if (attrArrayValues.Count == 2 && attrArrayValues[1] == "<@@dummy@@>")
                                    {
                                        attrArrayValues.RemoveAt(1);
                                    }

                                    this._XmlUtilObj.AddStringListAttr(tableDictEntry.Key, attrArrayValues, ref oElement);
                                }
                            }
                            else
                            {
                                //row of the table
                                if (rowValues.Count == 2 && rowValues[1] == "<@@dummy@@>")
                                {
                                    // A row list such as "r1@@@@<@@dummy@@>" keeps only "r1".
                                    rowValues.RemoveAt(1);
                                }
                                // Marks the "o" element as holding repeated "row" children; this
                                // attribute is set once for each row-valued entry.
                                oElement.SetAttribute("containsLists", "row");
                                foreach (string rowvalue in rowValues)
                                {
                                    // Each row is parsed from "a=1@@@b=2" into name/value pairs
                                    // and written as one "row" set on the table element.
                                    IDictionary<string, string> rowDict = this._ArasUtilObj.StringToStringDict(rowvalue, "@@@", "=");
                                    this._XmlUtilObj.AddNvSetAttr("", rowDict, ref oElement, "row");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends seven fixed keys through the router in a fixed order: log lines, user lines, info,
        /// warnings, errors, items to return and internal attributes. This order is the order in
        /// which their output lands in the response.
        /// </summary>
        private void ProcessCustomMethodOutput(string methodName, IDictionary<string, string> outputInfoDict)
        {
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "LogLines", OutputInfoTarget.Log);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "UserLines", OutputInfoTarget.UserMessage);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "InfoMessages", OutputInfoTarget.UserInfo);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "WarningMessages", OutputInfoTarget.UserWarning);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "ErrorMessages", OutputInfoTarget.UserError);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "ItemsToReturn", OutputInfoTarget.ItemsToReturn);
            this.ProcessCustomMethodOutput(methodName, outputInfoDict, "InternalInfoDict", OutputInfoTarget.Attrs);
        }


        //additional helper functions 
        private void AddResponseInformation(string ResponseInfoStr, string SingularTag, string PluralTag)
        {
            this._ArasUtilObj.AddResponseInformation(ResponseInfoStr, SingularTag, PluralTag, ref this._ResponseFunctionXmlElement);
        }
        private void AddResponseInformationWithXmlChildTree(string ResponseInfoStr, string SingularTag, string PluralTag)
        {
            this._ArasUtilObj.AddResponseInformationWithXmlChildTree(ResponseInfoStr, SingularTag, PluralTag, ref this._ResponseFunctionXmlElement);
        }
        /// <summary>
        /// Adds one child element named tagName to the response. When the session's CAD client
        /// equals the client name in the comparison below, the value goes into a "key" attribute;
        /// otherwise it becomes the element's text. For example, tag "relationToDelete" with an id
        /// gives either &lt;relationToDelete key="id"/&gt; or
        /// &lt;relationToDelete&gt;id&lt;/relationToDelete&gt;.
        /// </summary>
        protected void AddCustomTagToResponseXml(string tagName, string childTextContent)
        {
            this._ArasUtilObj.CheckForNull(tagName, "PdmAction.AddCustomTagToResponseXml -> 'ChildTagName' is null !");
            this._ArasUtilObj.CheckForNull(childTextContent, "PdmAction.AddCustomTagToResponseXml -> 'ChildTextContent' is null !");

            // The element is created from the response element's own document, so it can be
            // appended without an ownership error.
            XmlDocument responseFunctionXmlDoc = this._ResponseFunctionXmlElement.OwnerDocument;
            XmlElement childTagElement = responseFunctionXmlDoc.CreateElement(tagName);
            this._ResponseFunctionXmlElement.AppendChild(childTagElement);
            if (this._PdmSessionInfoObj.GetCadClient() == "Creo")
            {
                childTagElement.SetAttribute("key", childTextContent);
            }
            else
            {
                XmlText childTextElement = responseFunctionXmlDoc.CreateTextNode(childTextContent);
                childTagElement.AppendChild(childTextElement);
            }
        }
        /// <summary>
        /// Writes every queued message into the response in queue order. The list is not cleared,
        /// so a second call writes every message again.
        /// </summary>
        protected void AddUserMessagesToResponseXml()
        {
            foreach (Base.UserMessage UserMessage in this._UserMessages)
            {
                this.AddMessageToUser(UserMessage.Message, UserMessage.Type);
            }
        }
        /// <summary>
        /// Splits a multi-quantity string on the exact sequence "} {" and runs TrimString on each
        /// part. For example, "{A} {B}" splits into "{A" and "B}" before trimming; a string without
        /// the separator gives a one-element array.
        /// </summary>
        protected string[] ParseMultiQuantityString(string MQString)
        {
            this._ArasUtilObj.CheckForNull(MQString, "Parameter MQString is null.");
            string[] UTsplitArray = MQString.Split(new string[] { "} {" }, StringSplitOptions.None);
            string[] tempArray = new string[UTsplitArray.Length];
            for (int i = 0; i < UTsplitArray.Length; i++)
            {
                tempArray[i] = this._ArasUtilObj.TrimString(UTsplitArray[i]);
            }
            return tempArray;
        }
        /// <summary>
        /// Central accessor that fails loudly: a null session is logged and raised as a
        /// PwbException instead of leading to a null reference later.
        /// </summary>
        protected Base.PdmSessionInfo GetSessionInfo()
        {
            if (this._PdmSessionInfoObj == null)
            {
                this._Log.WriteLine("PdmAction.GetSessionInfo -> _GetSessionInfoObj == null !", true);
                throw new PwbException("PdmSessionInfo does not exist.");
            }
            return this._PdmSessionInfoObj;
        }
        /// <summary>
        /// Writes the superseded relations found by PdmTreeUtil for the existing input object into
        /// the response. A relation whose PwbSupersedes equals its own item id would mark itself as
        /// superseded, and is skipped.
        /// </summary>
        protected void AddSupersededRelations(Base.ObjectInputData ExistingObject, Base.PdmObject CurrentPdmObject)
        {
            Base.PdmTreeUtil pdmTreeUtilObj = new Base.PdmTreeUtil();
            // The response document and the log are passed by ref because PdmTreeUtil receives
            // them as ref parameters.
            List<Base.PdmRelation> supersededRelations = pdmTreeUtilObj.GetSupersededRelations(this._Innovator, this._PdmSessionInfoObj, ref this._ResponseXmlDoc, ref this._Log, ExistingObject, CurrentPdmObject);
            foreach (Base.PdmRelation Relation in supersededRelations)
            {
                if (Relation.PwbSupersedes == Relation.InternalItem.getID())
                {
                    continue;
                }
                this._ResponseFactory.GetXmlElement(Relation, ref this._ResponseFunctionXmlElement);
            }
        }
        /// <summary>
        /// Decides whether saving produced a new revision by comparing the revision property of the
        /// current item with that of the original item. If the revisions differ, the supersedes
        /// link is cleared and the user is asked to reload. If they match, the current object
        /// supersedes the original, and superseded relations are emitted when the input object id
        /// differs from the current id.
        /// </summary>
        protected void AddGenerationChangeInfo(Base.ObjectInputData ObjInputData, Item OriginalItem, ref Base.PdmObject CurrentPdmObj)
        {
            // return if item is a new item
            if (ObjInputData == null || OriginalItem == null || CurrentPdmObj == null)
            {
                // A null argument is treated as a new item, for which there is no generation
                // change to report.
                this._Log.WriteLine("PdmAction.AddGenerationChangeInfo -> returning because of null references", true);
                return;
            }

            // get current revision value
            if (!CurrentPdmObj.IsVersioningEnabled())
                return;
            // The revision property name comes from the session configuration. For example, "A"
            // against "B" takes the new-revision branch, while "A" against "A" takes the
            // supersedes branch.
            string revisionAttrName = this._PdmSessionInfoObj.RevisionAttribute();
            string CurrentPdmObjectRevisionValue = CurrentPdmObj.InternalItem.getProperty(revisionAttrName);
            string OriginalObjectRevisionAttr = OriginalItem.getProperty(revisionAttrName);
            if (CurrentPdmObjectRevisionValue != OriginalObjectRevisionAttr)
            {
                CurrentPdmObj.PwbSupersedes = null;
                // The display name is built from the configured CAD file type and the BOM and CAD
                // part number attributes, so the message names the item as the client shows it.
                string displayName = this._ArasUtilObj.GetDisplayName(CurrentPdmObj.InternalItem, this.GetSessionInfo().GetCadFileType(),
                                                                      this.GetSessionInfo().GetBomPartNumberAttr(), this.GetSessionInfo().GetCadFilePartNumberAttr());
                this.AddMessageToUser("A new revision of the item '" + displayName + "' was created. Please re-expand/re-load the current structure.");
            }
            else
            {
                // The original item id is stored so the response can tell the client which item
                // this one replaces.
                CurrentPdmObj.PwbSupersedes = OriginalItem.getID();
                // Superseded relations are needed only when the id sent by the client is no longer
                // the current item id.
                if (ObjInputData.Obid != CurrentPdmObj.InternalItem.getID())
                {
                    this.AddSupersededRelations(ObjInputData, CurrentPdmObj);
                }
            }
        }
        /// <summary>
        /// Shortest overload: an empty instance name means the whole relation is deleted rather
        /// than one named instance.
        /// </summary>
        protected Item DeleteInstanceRelation(Item RelationItem, bool RemoveFromClient)
        {
            string InstanceName = "";
            return this.DeleteInstanceRelation(RelationItem, RemoveFromClient, InstanceName);
        }
        /// <summary>
        /// Wraps the raw relation item and always asks for a user message on success.
        /// </summary>
        protected Item DeleteInstanceRelation(Item RelationItem, bool RemoveFromClient, string InstanceName)
        {
            Base.PdmRelation PdmRelationObj = new Base.PdmRelation(this._Innovator, this._PdmSessionInfoObj, RelationItem, true, ref this._Log);
            return this.DeleteInstanceRelation(PdmRelationObj, RemoveFromClient, true, InstanceName);
        }
        /// <summary>
        /// Same as the full overload but with no instance name, so the relation-level delete path
        /// is taken.
        /// </summary>
        protected Item DeleteInstanceRelation(Base.PdmRelation PdmRelationToBeDeleted, bool RemoveFromClient, bool MessageToClient)
        {
            string InstanceName = "";
            return this.DeleteInstanceRelation(PdmRelationToBeDeleted, RemoveFromClient, MessageToClient, InstanceName);
        }
        /// <summary>
        /// Works on the latest relation version. If a new version is forced and versioning is on,
        /// the source object is unlocked and then locked. When CAD instances are used and a name is
        /// given, only that instance is removed. Otherwise the whole relation is deleted, with an
        /// error message on failure, or a relationToDelete tag on success when RemoveFromClient is
        /// set. The returned item is the result of the last delete call.
        /// </summary>
        protected Item DeleteInstanceRelation(Base.PdmRelation PdmRelationToBeDeleted, bool RemoveFromClient, bool MessageToClient, string InstanceName)
        {
            Base.PdmRelation CurrentRelation = PdmRelationToBeDeleted.GetLatestRelation();
            // CheckForNull is called here with no message text, so a missing latest relation fails
            // before any lock or delete.
            this._ArasUtilObj.CheckForNull(CurrentRelation);

            Base.PdmObject CurrentChildObject = CurrentRelation.GetSourcePdmObject();

            // Lock current part for checkin/checkout behavior
            if (this._PdmSessionInfoObj.IsCreateNewVersionForced())
            {
                if (CurrentChildObject.IsVersioningEnabled())
                {
                    CurrentChildObject.Unlock();
                    CurrentChildObject.Lock();
                }
            }

            // Delete Item
            Item DeleteResult = null;
            // The single-instance path goes through RemoveInstanceFromMultiQuantityRel, which also
            // deletes the relation itself once its last instance is gone.
            if (GetSessionInfo().UseCadInstance() && !this._ArasUtilObj.IsNullOrEmpty(InstanceName))
            {
                this._Log.WriteLine("PdmAction.DeleteInstanceRelation -> removing instance name '" + InstanceName + "'", true);
                string[] InstanceNames = new string[] { InstanceName };
                bool noInstanceFound;
                // The noInstanceFound result is not used on this path.
                this.RemoveInstanceFromMultiQuantityRel(InstanceNames, PdmRelationToBeDeleted, ref DeleteResult, out noInstanceFound);
            }
            else
            {
                Base.PdmNodeUtil PdmNodeUtilObj = new Base.PdmNodeUtil();
                DeleteResult = CurrentRelation.Delete();
                // On failure the relation stays in the client's structure, because no
                // relationToDelete tag is written.
                if (DeleteResult.isError())
                {
                    string userErrorStr = this.GetUserErrorString(DeleteResult);
                    string displayName = this._ArasUtilObj.GetDisplayName(CurrentRelation.InternalItem, this._PdmSessionInfoObj.GetCadFileType(),
                                                                          this._PdmSessionInfoObj.GetBomPartNumberAttr(), this._PdmSessionInfoObj.GetCadFilePartNumberAttr());

                    this.AddMessageToUser("The object '" + displayName + "' could not be deleted. (" + userErrorStr + ")", Base.MessageType.Error);
                }
                else if (RemoveFromClient)
                {
                    // The tag carries the deleted relation's id, so the client can drop that
                    // relation from its loaded structure.
                    this.AddCustomTagToResponseXml("relationToDelete", CurrentRelation.InternalItem.getID());
                    if (MessageToClient)
                        this.AddMessageToUser("Deleted relation of type '" + CurrentRelation.GetPdmClass() + "'.");
                }
            }
            return DeleteResult;
        }
        /// <summary>
        /// Handles the delete requests that a client sends as child "r" elements. Elements with
        /// action="delete" name a relation and the instances to remove; the relations still
        /// remaining are written back, and their target is updated for BOM structures. Elements
        /// with action="deleteSurplus" name instances that are not loaded in the client, and these
        /// are searched by expanding the parent. InstancesDeleted is only ever set to true here, so
        /// the caller must initialize it.
        /// </summary>
        protected void DeleteInstances(Base.PdmObject ParentPartPdmObj, XmlElement ChildrenXmlElem, ref IDictionary<string, Base.ExpandTarget> ExpandTargets, bool UseRelationIds, ref bool InstancesDeleted)
        {
            this._ArasUtilObj.CheckForNull(ChildrenXmlElem, "Parameter ChildrenXmlElem is null");
            // Only direct "r" children whose action attribute is "delete" are selected.
            IList<XmlElement> deleteXmlElements = this._XmlUtilObj.GetChildXmlElements(ChildrenXmlElem, "r", "action", "delete");
            if (deleteXmlElements.Count > 0)
                InstancesDeleted = true;
            foreach (XmlElement DeleteXmlElem in deleteXmlElements)
            {
                // By default the relation is identified by its OBID attribute and its class
                // attribute.
                string relationId = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, "a[@name=\"OBID\"]");
                string relationClass = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, "a[@name=\"Class\"]");
                // The class string may carry a subclass; only the main class is used to fetch the
                // item.
                relationClass = this._PdmNodeUtilObj.GetPdmMainClass(relationClass);

                string indexNameAttr = this._PdmSessionInfoObj.GetInstanceNamesPwbInfoAttr();
                // When instances live in separate relations, both the key and the instance name
                // attribute change: the PwbRelationKey attribute identifies the relation, and the
                // singular instance name attribute is read instead of the plural one.
                if (this._PdmSessionInfoObj.UseSeparateRelationsForInstances(relationClass))
                {
                    indexNameAttr = this._PdmSessionInfoObj.GetInstanceNamePwbInfoAttr();
                    relationId = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, "a[@name=\"PwbRelationKey\"]");
                }

                // The instance names are read from the element's properties tag, for example
                // <props><a name="InstanceNames">{A} {B}</a></props>, and then split by
                // ParseMultiQuantityString.
                string multiInstanceNames = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"" + indexNameAttr + "\"]");
                string[] instanceNames = this.ParseMultiQuantityString(multiInstanceNames);

                IDictionary<string, Base.PdmRelation> modifiedPdmRelation = new Dictionary<string, Base.PdmRelation>();
                // Relations that still have instances are collected in modifiedPdmRelation rather
                // than written immediately, so their target can be corrected first.
                this.DeleteInstances(ParentPartPdmObj, relationId, relationClass,
                                     instanceNames, ref ExpandTargets, ref modifiedPdmRelation, UseRelationIds, null);
                foreach (KeyValuePair<string, Base.PdmRelation> kvp in modifiedPdmRelation)
                {
                    Base.PdmRelation pdmRelation = kvp.Value;
                    // update reference to target part
                    if (this._PdmSessionInfoObj.UseBomPartStructure())
                    {
                        // For BOM structures the relation's target is replaced when the client's
                        // Right id differs from the as-saved target id; both Right and Class2 must
                        // be present.
                        string targetPartId = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, "a[@name=\"Right\"]");
                        string targetPartType = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, "a[@name=\"Class2\"]");
                        if ((targetPartId != null) && (targetPartType != null) && !targetPartId.Equals(pdmRelation.GetAsSavedTargetId()))
                        {
                            Innovator innovator = this._Innovator;
                            Item item = innovator.getItemById(this._PdmNodeUtilObj.GetPdmMainClass(targetPartType), targetPartId);
                            if (item != null)
                            {
                                Base.PdmObject childPart = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref item, ref this._Log);
                                pdmRelation.SetTargetPdmObject(childPart);
                            }
                        }
                    }
                    // Each relation that still exists is written to the response once, after any
                    // change to its target.
                    this._ResponseFactory.GetXmlElement(pdmRelation, ref this._ResponseFunctionXmlElement);
                }

                string hasLinkedMsShape = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Multishape_IsMultishapeNode\"]");
                // Multishape cleanup runs only when the client marks the element with the exact
                // string "true".
                if (!string.IsNullOrEmpty(hasLinkedMsShape) && hasLinkedMsShape == "true")
                {
                    RemoveMultishapeFromContext(ParentPartPdmObj, DeleteXmlElem, instanceNames);
                }
            }
            // Surplus deletion is a session option; without it the method ends after the explicit
            // deletes.
            if (!_PdmSessionInfoObj.DeleteNotLoadedInstances())
                return;
            IList<XmlElement> deleteSurplusXmlElements = this._XmlUtilObj.GetChildXmlElements(ChildrenXmlElem, "r", "action", "deleteSurplus");
            // Surplus requests are resolved by a single-level expand of the parent, because the
            // instances they name are not loaded in the client.
            if (deleteSurplusXmlElements.Count > 0)
            {
                InstancesDeleted = true;

                Item NotLoadedChildren = null;
                // Parts are expanded through the BOM structure relation and CAD documents through
                // the CAD structure relation; for any other parent type NotLoadedChildren stays
                // null and only the non-BOM fallback below can match.
                if (ParentPartPdmObj.IsPart())
                {
                    NotLoadedChildren = this._ExpandUtilObj.GenericSingleLevelExpand(this._Innovator, ParentPartPdmObj.InternalItem.getID(), GetSessionInfo().GetArasBomPartStructMainClass());
                }
                else if (ParentPartPdmObj.IsCadDoc())
                {
                    NotLoadedChildren = this._ExpandUtilObj.GenericSingleLevelExpand(this._Innovator, ParentPartPdmObj.InternalItem.getID(), GetSessionInfo().GetCadDocStructMainClass());
                }

                // Surplus elements always use the plural instance name attribute, unlike the
                // separate-relation case above.
                string indexNameAttr = this._PdmSessionInfoObj.GetInstanceNamesPwbInfoAttr();
                foreach (XmlElement DeleteSurplusXmlElem in deleteSurplusXmlElements)
                {
                    bool childWasFound = false;
                    string multiInstanceNames = this._XmlUtilObj.GetNodeValueByXPath(DeleteSurplusXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"" + indexNameAttr + "\"]");
                    // Only the first parsed name is used to find the matching relation, but the
                    // full array is passed on for deletion.
                    string[] instanceNamesArray = this.ParseMultiQuantityString(multiInstanceNames);

                    // An error result from the expand is treated like no children, so the fallback
                    // below may still run.
                    if (NotLoadedChildren != null && !NotLoadedChildren.isError())
                    {
                        int childrenCount = NotLoadedChildren.getItemCount();
                        bool childrenIsCollection = NotLoadedChildren.isCollection();

                        int i = 0;
                        // The post-increment makes i run from 1 to childrenCount while the index
                        // used is i - 1; for a count of 3, indexes 0, 1 and 2 are visited.
                        while (i++ < childrenCount)
                        {
                            Item notLoadedChild = null;
                            // A single child comes back as a non-collection item and is used
                            // directly instead of being indexed.
                            if (!childrenIsCollection)
                                notLoadedChild = NotLoadedChildren;
                            else
                                notLoadedChild = NotLoadedChildren.getItemByIndex(i - 1);
                            // A PwbException from the check or the delete (for example a target
                            // with more than one relation in ExpandTargets, or a failed
                            // relationship fetch) only skips that child; other exception types
                            // propagate.
                            try
                            {
                                if (this.IsInstancenameInRelation(notLoadedChild, instanceNamesArray[0], ref ExpandTargets, UseRelationIds))
                                {
                                    IDictionary<string, Base.PdmRelation> modifiedRelations = null;
                                    this.DeleteInstances(ParentPartPdmObj, notLoadedChild.getID(), notLoadedChild.getType(),
                                                         instanceNamesArray, ref ExpandTargets, ref modifiedRelations, UseRelationIds, null);
                                    childWasFound = true;
                                    // Only the first relation containing the instance name is
                                    // processed.
                                    break;
                                }
                            }
                            catch (PwbException)
                            {
                                // error occured -> empty item
                            }
                        }
                    }

                    // When no BOM child matched, a parent part may still have the instance under
                    // its non-BOM 3D CAD document, which is searched next.
                    if (!childWasFound && this._PdmSessionInfoObj.UseNonBom3DCadDocs() && ParentPartPdmObj.IsPart())
                    {
                        ICollection<string> modelIds = new List<string>();
                        modelIds.Add(ParentPartPdmObj.InternalItem.getID());

                        // try to find cad doc in expand non-bom cad model
                        IList<Base.ExpandedModel> partToCadRelList = this._ExpandUtilObj.GetExpandPartCadRelationsWithCAD(this._Innovator, this._PdmSessionInfoObj, modelIds, true, true, null);
                        // The CAD fallback runs only when the part resolves to exactly one
                        // expanded model.
                        if (partToCadRelList.Count == 1)
                        {
                            Item NotLoadedCadChildren = this._ExpandUtilObj.GenericSingleLevelExpand(this._Innovator, partToCadRelList[0].Cad.getID(), GetSessionInfo().GetCadDocStructMainClass());
                            int childrenCount = NotLoadedCadChildren.getItemCount();
                            bool childrenIsCollection = NotLoadedCadChildren.isCollection();

                            int i = 0;
                            while (i++ < childrenCount)
                            {
                                Item notLoadedChild = null;
                                if (!childrenIsCollection)
                                    notLoadedChild = NotLoadedCadChildren;
                                else
                                    notLoadedChild = NotLoadedCadChildren.getItemByIndex(i - 1);
                                try
                                {
                                    // Relation ids from the CAD expand are used as they are
                                    // (true), so ExpandTargets is not consulted for these
                                    // relations.
                                    if (this.IsInstancenameInRelation(notLoadedChild, instanceNamesArray[0], ref ExpandTargets, true))
                                    {
                                        IDictionary<string, Base.PdmRelation> modifiedRelations = null;
                                        this.DeleteInstances(ParentPartPdmObj, notLoadedChild.getID(), notLoadedChild.getType(),
                                                             instanceNamesArray, ref ExpandTargets, ref modifiedRelations, true, null);
                                        break;
                                    }
                                }
                                catch (PwbException)
                                {
                                    // error occured -> empty item
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Checks whether a structure relation owns an instance relationship with the given name.
        /// When UseRelationIds is false, the relation is replaced by the one stored in
        /// ExpandTargets for its target object, and that entry must hold exactly one relation. The
        /// instance type and name attribute come from whether the relation's main class is the BOM
        /// structure class.
        /// </summary>
        private bool IsInstancenameInRelation(Item RelationItem, string InstanceNameToDelete, ref IDictionary<string, Base.ExpandTarget> ExpandTargets, bool UseRelationIds)
        {
            Base.PdmRelation PdmRelationObj = new Base.PdmRelation(this._Innovator, this.GetSessionInfo(), RelationItem, true, ref this._Log);
            if (!UseRelationIds)
            {
                Base.PdmObject relationTarget = PdmRelationObj.GetTargetPdmObject();
                // The indexer requires the target object's id to be a key in ExpandTargets.
                List<Base.PdmRelation> targetRels = ExpandTargets[relationTarget.InternalItem.getID()].PdmRels;
                if (targetRels.Count != 1)
                    throw new PwbException("PdmAction.IsInstancenameInRelation -> PdmRelList.Count == " + targetRels.Count + " != 1 !");
                PdmRelationObj = targetRels[0];
            }
            // BOM handling here depends on the relation's own class, not on the session's
            // UseBomPartStructure setting.
            bool UseBomPartStructure = PdmRelationObj.GetPdmMainClass() == GetSessionInfo().GetArasBomPartStructMainClass();
            string relationType = UseBomPartStructure ? GetSessionInfo().GetArasBomInstanceType() : GetSessionInfo().GetArasCadInstanceType();
            string childType = PdmRelationObj.InternalItem.getType();
            Item CurrentRelationsQry = PdmRelationObj.InternalItem.fetchRelationships(relationType);
            if (CurrentRelationsQry.isError())
            {
                string ErrorStr = CurrentRelationsQry.getErrorString();
                throw new PwbException("PdmAction.IsInstancenameInRelation (" + InstanceNameToDelete + ") -> " + ErrorStr);
            }
            else
            {
                // The fetched relationships are read from the item's Relationships node by XPath.
                Item CurrentRelations = CurrentRelationsQry.getItemsByXPath("//Item/Relationships/Item");
                int CurrentRelationsCount = CurrentRelations.getItemCount();
                this._Log.WriteLine("Count: '" + CurrentRelationsCount + "'", true);
                for (int i = 0; i < CurrentRelationsCount; i++)
                {
                    Item CurrentInstanceRelItem = CurrentRelations.getItemByIndex(i);
                    string CurrentInstanceRelNameAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();
                    string CurrentInstanceRelName = CurrentInstanceRelItem.getProperty(CurrentInstanceRelNameAttr);
                    this._Log.WriteLine("CurrentInstanceRelName: '" + CurrentInstanceRelName + "'", true);
                    // Names are compared with ordinal string equality; the first match ends the
                    // search.
                    if (InstanceNameToDelete == CurrentInstanceRelName)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Removes the named instances from one structure relation fetched by type and id. If the
        /// item is missing, the method logs and returns. A relation that keeps at least one
        /// instance and still exists is either stored in ModifiedPdmRel (keyed by relation id, last
        /// one wins) or, when that dictionary is null, written to the response at once. Relations
        /// without any instance relationships are recorded in NoInstanceFoundRelations when a
        /// dictionary is supplied.
        /// </summary>
        protected void DeleteInstances(Base.PdmObject ParentPartPdmObj, string RelationId, string RelationType,
                                       string[] InstanceNamesToDelete, ref IDictionary<string, Base.ExpandTarget> ExpandTargets,
                                       ref IDictionary<string, Base.PdmRelation> ModifiedPdmRel, bool UseRelationIds,
                                      Dictionary<string, Base.PdmRelation> NoInstanceFoundRelations = null)
        {
            // A null result is logged and skipped, so a relation already removed does not stop a
            // batch of deletes.
            Item CurrentRelation = this._Innovator.getItemById(RelationType, RelationId);
            if (CurrentRelation == null)
            {
                this._Log.WriteLine("PdmAction.DeleteInstances -> did not find RelationItem(" + RelationType + "/" + RelationId + "), continuing.", true);
                return;
            }
            Base.PdmRelation PdmRelationObj = new Base.PdmRelation(this._Innovator, GetSessionInfo(), CurrentRelation, true, ref this._Log);
            // With UseRelationIds false, the relation from ExpandTargets (for the fetched
            // relation's target) replaces the fetched one, and the id and type used below are
            // overwritten to match it.
            if (!UseRelationIds)
            {
                Base.PdmObject relationTarget = PdmRelationObj.GetTargetPdmObject();
                List<Base.PdmRelation> targetRels = ExpandTargets[relationTarget.InternalItem.getID()].PdmRels;
                if (targetRels.Count != 1)
                    throw new PwbException("PdmAction.DeleteInstances -> PdmRelList.Count == " + targetRels.Count + " != 1 !");
                PdmRelationObj = targetRels[0];
                CurrentRelation = PdmRelationObj.InternalItem;
                RelationId = PdmRelationObj.InternalItem.getID();
                RelationType = PdmRelationObj.InternalItem.getType();
            }
            this._Log.WriteLine("'" + RelationId + "' / '" + RelationType + "' / InstanceNameToDelete:'" + InstanceNamesToDelete + "'", true);

            Item DeleteResult = null;
            bool noInstanceFound;
            // True when the last instance was removed, in which case the relation itself was
            // deleted as well.
            bool LastMultiShapeDeleted = this.RemoveInstanceFromMultiQuantityRel(InstanceNamesToDelete, PdmRelationObj, ref DeleteResult, out noInstanceFound);
            if (noInstanceFound && NoInstanceFoundRelations != null)
            {
                // Each relation is recorded once, keyed by its item id.
                if (!NoInstanceFoundRelations.ContainsKey(PdmRelationObj.InternalItem.getID()))
                {
                    NoInstanceFoundRelations.Add(PdmRelationObj.InternalItem.getID(), PdmRelationObj);
                }
            }

            // Item not deleted in database
            if (!LastMultiShapeDeleted)
            {
                this._Log.WriteLine("PdmAction.DeleteInstances -> '" + RelationId + "' / '" + RelationType + "' still has instances", true);

                // Check if the item still exists
                if (this._ArasUtilObj.ItemExists(this._Innovator, RelationType, RelationId))
                {
                    // Callers that pass null, as the surplus path does, get the relation written
                    // to the response immediately.
                    if (ModifiedPdmRel != null)
                    {
                        if (ModifiedPdmRel.ContainsKey(PdmRelationObj.InternalItem.getID()))
                            ModifiedPdmRel[PdmRelationObj.InternalItem.getID()] = PdmRelationObj;
                        else
                            ModifiedPdmRel.Add(PdmRelationObj.InternalItem.getID(), PdmRelationObj);

                    }
                    else
                        this._ResponseFactory.GetXmlElement(PdmRelationObj, ref this._ResponseFunctionXmlElement);
                }
            }
            else
            {
                this._Log.WriteLine("PdmAction.DeleteInstances -> deleted last instance of '" + RelationId + "' / '" + RelationType + "'", true);
            }
        }
        /// <summary>
        /// Expands the BOM under the parent, including the root node and the current (not newest)
        /// versions, and returns the resulting targets. Callers look these targets up by child
        /// object id and expect each one to hold exactly one relation. Result messages from the
        /// tree are turned off.
        /// </summary>
        protected IDictionary<string, Base.ExpandTarget> GetBomExpandTargets(Base.PdmObject ParentPartPdmObj)
        {
            this._ArasUtilObj.CheckForNull(ParentPartPdmObj, "Parameter ParentPartPdmObj is null");
            Base.PdmTree CurrentNodes = new Base.PdmTree(this._Innovator, this.GetSessionInfo(), ParentPartPdmObj, ref this._Log);
            CurrentNodes.AddResultMessages = false;
            string resultMessagesStr = "";
            string mainClass = this.GetSessionInfo().GetArasBomPartStructMainClass(); ;
            string subClass = this.GetSessionInfo().GetArasBomPartStructSubClass();
            bool addRootNode = true;
            string objectType = this.GetSessionInfo().GetArasBomObjectType();
            bool expandNewestVersions = false;
            CurrentNodes.Expand(mainClass, subClass, addRootNode, objectType, "", ref resultMessagesStr, expandNewestVersions);
            return CurrentNodes.GetExpandTargets();
        }
        /// <summary>
        /// CAD-structure counterpart of GetBomExpandTargets: the main class and subclass come from
        /// the configured document structure relation type, and the final argument is true where
        /// the BOM variant passes expandNewestVersions as false.
        /// </summary>
        protected IDictionary<string, Base.ExpandTarget> GetCadStructureExpandTargets(Base.PdmObject ParentCadPdmObj)
        {
            this._ArasUtilObj.CheckForNull(ParentCadPdmObj, "Parameter ParentCadPdmObj is null");
            Base.PdmTree CurrentNodes = new Base.PdmTree(this._Innovator, this.GetSessionInfo(), ParentCadPdmObj, ref this._Log);
            CurrentNodes.AddResultMessages = false;
            string resultMessagesStr = "";

            string docStructRelType = this.GetSessionInfo().GetDocStructRelationType();
            string mainClass = this._PdmNodeUtilObj.GetPdmMainClass(docStructRelType);
            string subClass = this._PdmNodeUtilObj.GetPdmSubClass(docStructRelType);
            bool addRootNode = true;
            string objectType = this.GetSessionInfo().GetCadFileType();
            CurrentNodes.Expand(mainClass, subClass, addRootNode, objectType, "", ref resultMessagesStr, true);
            return CurrentNodes.GetExpandTargets();
        }
        /// <summary>
        /// Uses the session's structure choice without any override.
        /// </summary>
        protected void CreateInstance(Base.PdmObject ParentPartPdmObj, ChildPartInstanceInfo InstInfoObj, ref IDictionary<string, Base.ExpandTarget> ExpandTargets)
        {
            this.CreateInstance(ParentPartPdmObj, InstInfoObj, ref ExpandTargets, false, false);
        }
        /// <summary>
        /// Adds one instance of a child under the parent. If ExpandTargets already has the child,
        /// its single relation is reused: with duplicate checking or CAD instances, an existing
        /// name has its matrix and description updated, and a new name is added; without them, an
        /// instance is always added. Otherwise the child is fetched, a new structure relation is
        /// created and registered in ExpandTargets, the instance is added, and the relation and the
        /// parent are written to the response.
        /// </summary>
        protected void CreateInstance(Base.PdmObject ParentPartPdmObj, ChildPartInstanceInfo InstInfoObj, ref IDictionary<string, Base.ExpandTarget> ExpandTargets, bool OverrideUseBomPartStructure, bool UseBom)
        {
            this._ArasUtilObj.CheckForNull(ParentPartPdmObj, "Parameter ParentPartPdmObj is null.");
            this._ArasUtilObj.CheckForNull(InstInfoObj, "Parameter InstInfoObj is null.");
            bool DuplicateInstanceCheck = this._PdmSessionInfoObj.CheckForDuplicateInstanceNames();
            string ChildPartId = InstInfoObj.ChildPartId;
            string InstanceName = InstInfoObj.InstanceName;
            string TrafoMatrix = InstInfoObj.TrafoMatrix;
            string InstanceDescription = InstInfoObj.InstanceDescription;
            string ChildPartMainClass;
            if (!this._PdmSessionInfoObj.UseBomPartStructure())
            {
                ChildPartMainClass = this._PdmSessionInfoObj.GetCadDocStructMainClass();
            }
            else
            {
                ChildPartMainClass = this._PdmSessionInfoObj.GetArasBomPartStructMainClass();
            }
            if (ExpandTargets.ContainsKey(ChildPartId))
            {
                this._Log.WriteLine("Relation already exists.", true);
                List<Base.PdmRelation> rels = ExpandTargets[ChildPartId].PdmRels;
                // Exactly one relation per child is expected; several relations to the same child
                // are refused with a PwbException.
                if (rels.Count != 1)
                    throw new PwbArasCommon.PwbException("PdmAction.PerformAction -> PdmRelList.Count == " + rels.Count + " != 1 !");
                Base.PdmRelation CurrentRelation = rels[0];
                if (DuplicateInstanceCheck || this._PdmSessionInfoObj.UseCadInstance())
                {
                    // InstanceRelationDict is keyed by instance name, so a name already present
                    // triggers an update instead of a second instance.
                    if (!CurrentRelation.InstanceRelationDict.ContainsKey(InstanceName))
                    {
                        this._Log.WriteLine("PdmAction.CreateInstance -> instance name '" + InstanceName + "' does not exist yet, creating it.", true);
                        this.AddInstanceToMultiQuantityRel(InstanceName, TrafoMatrix, InstanceDescription, CurrentRelation);
                        this._ResponseFactory.GetXmlElement(CurrentRelation, ref this._ResponseFunctionXmlElement);
                    }
                    else
                    {
                        this._Log.WriteLine("PdmAction.CreateInstance -> instance name '" + InstanceName + "' already exists !", true);
                        Item relationToUpdate = CurrentRelation.InstanceRelationDict[InstanceName];
                        string relationClass = relationToUpdate.getType();
                        string relationId = relationToUpdate.getID();
                        // The attribute names follow the session's structure setting; for example,
                        // with BOM structures the BOM instance matrix and description attributes
                        // are updated.
                        string matrixAttr = this.GetSessionInfo().UseBomPartStructure() ? GetSessionInfo().GetBomInstTrafoAttr() : GetSessionInfo().GetCadInstTrafoAttr();
                        string descAttr = this.GetSessionInfo().UseBomPartStructure() ? GetSessionInfo().GetBomInstDescAttr() : GetSessionInfo().GetCadInstDescAttr();
                        IDictionary<string, string> dict = new Dictionary<string, string>();
                        dict.Add(matrixAttr, TrafoMatrix);
                        dict.Add(descAttr, InstanceDescription);

                        // Both values are sent even when unchanged, unlike
                        // UpdateMultiQuantityInstanceRelInternal, which sends only changed values.
                        Item RelationItemUpdate = this._ArasUtilObj.UpdateItem(this._Innovator, relationId, relationClass, dict, false);

                        // User Messages
                        this._UserMessages.Add(new Base.UserMessage("Instance '" + InstanceName + "' already exists, updated it.", Base.MessageType.Information));

                        // The informational message is already queued; a failed update also adds
                        // an error straight to the response.
                        if (RelationItemUpdate.isError())
                        {
                            this.AddErrorMessageToUser(RelationItemUpdate);
                        }
                    }
                }
                else
                {
                    // Without duplicate checking, an instance is added even when the same name
                    // already exists on the relation.
                    this.AddInstanceToMultiQuantityRel(InstanceName, TrafoMatrix, InstanceDescription, CurrentRelation);
                    this._ResponseFactory.GetXmlElement(CurrentRelation, ref this._ResponseFunctionXmlElement);
                }
            }
            else
            {
                this._Log.WriteLine("part-to-part relation does not exist yet.", true);

                string childPartType = InstInfoObj.ChildPartType;


                string childRelationTypeClass = "";
                // The override pair lets a caller force the BOM or the CAD structure regardless of
                // the session setting.
                if (this.UseBomPartStruc(OverrideUseBomPartStructure, UseBom))
                {
                    childRelationTypeClass = GetSessionInfo().GetArasBomPartStructMainClass();
                }
                else
                {
                    childRelationTypeClass = this._PdmSessionInfoObj.GetCadDocStructMainClass();
                }

                // Check if child part exists
                string childPartClass = this._PdmNodeUtilObj.GetPdmMainClass(childPartType);
                Innovator innovator = this._Innovator;
                Item CurrentChildItem = innovator.getItemById(childPartClass, ChildPartId);

                // CheckItem validates the fetched item with the given text, and any error item
                // that gets through still stops creation with a PwbException.
                this._ArasUtilObj.CheckItem(CurrentChildItem, "Object of type '" + childPartClass + "' does not exist.");
                if (CurrentChildItem.isError()) { throw new PwbException("PdmAction.PerformAction -> CurrentChildItem.isError !"); }

                // Create new part-to-part relation
                Item CurrentPartRelation = ParentPartPdmObj.CreateRelation(CurrentChildItem, childRelationTypeClass);

                // The child is wrapped so that the new relation holds PdmObject references for
                // both ends.
                Base.PdmObject ChildPartObject = new Base.PdmObject(this._Innovator, GetSessionInfo(), ref CurrentChildItem, ref this._Log);
                Base.PdmRelation NewCads3DRelation = new Base.PdmRelation(this._Innovator, GetSessionInfo(), ParentPartPdmObj, CurrentPartRelation, ChildPartObject, true, ref this._Log);

                // User Messages
                this._UserMessages.Add(new Base.UserMessage("Created '" + NewCads3DRelation.GetPdmMainClass() + "' relation between '"
                                                             + NewCads3DRelation.GetSourcePdmObject().GetIdentifyingName() + "' and '"
                                                             + NewCads3DRelation.GetTargetPdmObject().GetIdentifyingName() + "'.", Base.MessageType.Information));

                Base.ExpandTarget ExpandTarget;
                ExpandTarget = new Base.ExpandTarget(ChildPartObject);
                ExpandTarget.AddPdmRelation(NewCads3DRelation);
                // Registering the new relation under the child id makes later calls for the same
                // child take the existing-relation branch instead of creating another relation.
                ExpandTargets.Add(ChildPartId, ExpandTarget);

                this.AddInstanceToMultiQuantityRel(InstanceName, TrafoMatrix, InstanceDescription, NewCads3DRelation);

                // The renamed-instance map is kept only for BOM relations, when a pre-processing
                // method is configured and the instance name differs from a non-empty original
                // name.
                if (NewCads3DRelation.GetPdmMainClass() == this._PdmSessionInfoObj.GetArasBomPartStructMainClass()
                    && !String.IsNullOrEmpty(this._PdmSessionInfoObj.CustomMethod_PreProcBomInstAttrs())
                    && !String.IsNullOrEmpty(InstInfoObj.OrigInstanceName)
                    && !String.IsNullOrEmpty(InstInfoObj.InstanceName)
                    && InstInfoObj.InstanceName != InstInfoObj.OrigInstanceName
                   )
                {
                    if (NewCads3DRelation.OriginalInstanceNameDict == null)
                    {
                        NewCads3DRelation.OriginalInstanceNameDict = new Dictionary<string, string>();
                    }
                    // Maps the final instance name to the name the client sent, for example
                    // "Inst_2" to "Inst.1", so later steps can report the client's name.
                    NewCads3DRelation.OriginalInstanceNameDict.Add(InstInfoObj.InstanceName, InstInfoObj.OrigInstanceName);
                }

                // The new relation is locked before it and its parent are written to the response.
                NewCads3DRelation.BasicLock();


                this._ResponseFactory.GetXmlElement(NewCads3DRelation, ref this._ResponseFunctionXmlElement);
                this._ResponseFactory.GetXmlElement(ParentPartPdmObj, ref this._ResponseFunctionXmlElement);
            }
        }
        /// <summary>
        /// Delegates to the config filter util, which fills the out dictionary of instance info for
        /// the relation.
        /// </summary>
        protected void GetInstanceInfoInMultiQuantityRel(Base.PdmRelation MultiQuantityRel, out IDictionary<string, ChildPartInstanceInfo> InstanceInfoDict,
                                                         bool AdditionalLogInfo = false, string LogOutputInfo = "", bool IgnoreInstanceWithoutName = false)
        {
            this._ConfigFilterUtil.GetInstanceInfoInMultiQuantityRel(MultiQuantityRel, out InstanceInfoDict, AdditionalLogInfo, LogOutputInfo,
                                                                     IgnoreInstanceWithoutName);
        }
        /// <summary>
        /// Updates one instance relationship of a multi-quantity relation, found by InstanceId when
        /// given and by name otherwise. Outside a configuration context, the instances are read
        /// through two caches keyed by relation id, one by name and one by id, filled from a single
        /// fetch when missing. Inside a configuration context, the relation's own
        /// InstanceRelationDict is used. With no configuration context and no caches, nothing is
        /// updated. The actual comparison and write happen in
        /// UpdateMultiQuantityInstanceRelInternal.
        /// </summary>
        protected void UpdateMultiQuantityInstanceRel(string InstanceName, string TrafoMatrix, string InstanceDescription,
                                                      ref Base.PdmRelation MultiQuantityRel, string InstanceId, string InstanceActivate,
                                                      Dictionary<string, Dictionary<string, Item>> InstanceNameRelCache, Dictionary<string, Dictionary<string, Item>> InstanceIdRelCache,
                                                      string NewInstanceName = "", string PartFamilyInstanceName = "")
        {
            using (var tt = new Base.TimeTrace("PdmAction.UpdateMultiQuantityInstanceRel", this._PdmSessionInfoObj))
            {
                this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRel -> updating instance '" + InstanceName + "' in multi-quantity relation with matrix '" +
                                    TrafoMatrix + "' and description '" + InstanceDescription + "'", true);

                // BOM handling needs both the session setting and a relation whose main class is
                // the BOM structure class.
                bool UseBomPartStructure = this.GetSessionInfo().UseBomPartStructure() &&
                                           MultiQuantityRel.GetPdmMainClass() == this.GetSessionInfo().GetArasBomPartStructMainClass();
                string relationType = UseBomPartStructure ? this.GetSessionInfo().GetArasBomInstanceType() : this.GetSessionInfo().GetArasCadInstanceType();

                Dictionary<string, Item> ExistingInstanceNameRelDict = null;
                Dictionary<string, Item> ExistingInstanceIdRelDict = null;
                string CurrentInstanceRelNameAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();

                // The caches are used only outside a configuration context and only when both are
                // supplied.
                if (this._ArasUtilObj.IsNullOrEmpty(MultiQuantityRel.ExpandedInConfigurationContext) &&
                    InstanceNameRelCache != null && InstanceIdRelCache != null)
                {
                    // A miss in either cache refetches the instances and rebuilds both entries, so
                    // the two caches stay consistent.
                    if (!InstanceNameRelCache.TryGetValue(MultiQuantityRel.InternalItem.getID(), out ExistingInstanceNameRelDict) ||
                        !InstanceIdRelCache.TryGetValue(MultiQuantityRel.InternalItem.getID(), out ExistingInstanceIdRelDict)
                       )
                    {
                        Item CurrentRelationsQry = MultiQuantityRel.InternalItem.fetchRelationships(relationType);
                        if (CurrentRelationsQry.isError())
                        {
                            string ErrorStr = CurrentRelationsQry.getErrorString();
                            throw new PwbException("PdmAction.UpdateMultiQuantityInstanceRel (" + InstanceName + ") -> " + ErrorStr);
                        }
                        else
                        {
                            Item CurrentRelations = CurrentRelationsQry.getItemsByXPath("//Item/Relationships/Item");

                            ExistingInstanceNameRelDict = new Dictionary<string, Item>();
                            ExistingInstanceIdRelDict = new Dictionary<string, Item>();

                            int CurrentRelationsCount = CurrentRelations.getItemCount();
                            for (int i = 0; i < CurrentRelationsCount; i++)
                            {
                                Item CurrentInstanceRelItem = CurrentRelations.getItemByIndex(i);

                                string CurrentInstanceRelName = CurrentInstanceRelItem.getProperty(CurrentInstanceRelNameAttr);
                                this._Log.WriteLine("CurrentInstanceRelName: '" + CurrentInstanceRelName + "'", true);
                                // Remove followed by Add keeps the last relationship when two
                                // share a name; ids are unique, so the id map uses Add alone.
                                ExistingInstanceNameRelDict.Remove(CurrentInstanceRelName);
                                ExistingInstanceNameRelDict.Add(CurrentInstanceRelName, CurrentInstanceRelItem);
                                ExistingInstanceIdRelDict.Add(CurrentInstanceRelItem.getID(), CurrentInstanceRelItem);
                            }

                            // The cache entries are replaced rather than merged, so a stale entry
                            // for this relation cannot survive.
                            InstanceNameRelCache.Remove(MultiQuantityRel.InternalItem.getID());
                            InstanceNameRelCache.Add(MultiQuantityRel.InternalItem.getID(), ExistingInstanceNameRelDict);
                            InstanceIdRelCache.Remove(MultiQuantityRel.InternalItem.getID());
                            InstanceIdRelCache.Add(MultiQuantityRel.InternalItem.getID(), ExistingInstanceIdRelDict);
                        }
                    }
                }
                tt.Log("1");

                if (ExistingInstanceNameRelDict != null && ExistingInstanceIdRelDict != null)
                {
                    // An id lookup is precise even when names repeat; an id that is not cached
                    // leaves the instance unchanged.
                    if (!string.IsNullOrEmpty(InstanceId))
                    {
                        Item CurrentInstanceRelItem = null;
                        if (ExistingInstanceIdRelDict.TryGetValue(InstanceId, out CurrentInstanceRelItem))
                        {
                            this.UpdateMultiQuantityInstanceRelInternal(TrafoMatrix, InstanceDescription, InstanceActivate, UseBomPartStructure,
                                                                        CurrentInstanceRelItem, InstanceName, CurrentInstanceRelItem.getType(), InstanceId,
                                                                        NewInstanceName, PartFamilyInstanceName);
                        }
                    }
                    else
                    {
                        // By-name lookup; a name that is not present leaves the instance
                        // unchanged.
                        Item CurrentInstanceRelItem = null;
                        if (ExistingInstanceNameRelDict.TryGetValue(InstanceName, out CurrentInstanceRelItem))
                        {
                            this.UpdateMultiQuantityInstanceRelInternal(TrafoMatrix, InstanceDescription, InstanceActivate, UseBomPartStructure,
                                                                        CurrentInstanceRelItem, InstanceName, CurrentInstanceRelItem.getType(), CurrentInstanceRelItem.getID(),
                                                                        NewInstanceName, PartFamilyInstanceName);
                        }
                    }
                }
                else if (!this._ArasUtilObj.IsNullOrEmpty(MultiQuantityRel.ExpandedInConfigurationContext))
                {
                    Item CurrentInstanceRelItem = null;
                    // In a configuration context only the relation's in-memory instance map is
                    // searched; no fetch takes place.
                    if (MultiQuantityRel.InstanceRelationDict.TryGetValue(InstanceName, out CurrentInstanceRelItem))
                    {
                        this.UpdateMultiQuantityInstanceRelInternal(TrafoMatrix, InstanceDescription, InstanceActivate, UseBomPartStructure,
                                                                    CurrentInstanceRelItem, InstanceName, CurrentInstanceRelItem.getType(), CurrentInstanceRelItem.getID(),
                                                                    NewInstanceName, PartFamilyInstanceName);
                    }
                }
                tt.Log("2");
            }
        }
        /// <summary>
        /// Compares each supplied value with the instance relationship's current property and
        /// collects only real differences into one dictionary. Empty inputs mean "leave unchanged".
        /// At most one UpdateItem call is made, and only when something changed; an update error is
        /// added to the response.
        /// </summary>
        private void UpdateMultiQuantityInstanceRelInternal(string TrafoMatrix, string InstanceDescription, string InstanceActivate,
                                                      bool UseBomPartStructure, Item CurrentInstanceRelItem, string CurrentInstanceRelName,
                                                      string CurrentInstanceRelType, string CurrentInstanceRelId, string NewInstanceName, string PartFamilyInstanceName)
        {
            using (var tt = new Base.TimeTrace("PdmAction.UpdateMultiQuantityInstanceRel", this._PdmSessionInfoObj))
            {
                IDictionary<string, string> dict = new Dictionary<string, string>();

                bool hasChange = false;
                // Matrix strings are compared by exact equality, so any formatting difference
                // counts as a change.
                if (!this._ArasUtilObj.IsNullOrEmpty(TrafoMatrix))
                {
                    string CurrentInstanceRelTrafoAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstTrafoAttr() : GetSessionInfo().GetCadInstTrafoAttr();
                    string CurrentInstanceRelTrafo = CurrentInstanceRelItem.getProperty(CurrentInstanceRelTrafoAttr);
                    if (TrafoMatrix.Equals(CurrentInstanceRelTrafo))
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelTrafoAttr + "'): \n'" + CurrentInstanceRelTrafo + "' -> \n'" +
                                            TrafoMatrix + "' -> the same, not updating", true);
                    }
                    else
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelTrafoAttr + "'): \n'" + CurrentInstanceRelTrafo + "' -> \n'" +
                                            TrafoMatrix + "' -> different, updating", true);
                        hasChange = true;
                        dict.Add(CurrentInstanceRelTrafoAttr, TrafoMatrix);
                    }
                }
                bool hasInstDescChange = false;
                if (!this._ArasUtilObj.IsNullOrEmpty(InstanceDescription))
                {
                    string CurrentInstanceRelInstDescAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstDescAttr() : GetSessionInfo().GetCadInstDescAttr();
                    string CurrentInstanceRelInstDesc = CurrentInstanceRelItem.getProperty(CurrentInstanceRelInstDescAttr);
                    if (InstanceDescription.Equals(CurrentInstanceRelInstDesc))
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelInstDescAttr + "'): \n'" + CurrentInstanceRelInstDesc + "' -> \n'" +
                                            InstanceDescription + "' -> the same, not updating", true);
                    }
                    else
                    {
                        hasInstDescChange = true;
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelInstDescAttr + "'): \n'" + CurrentInstanceRelInstDesc + "' -> \n'" +
                                            InstanceDescription + "' -> different, updating", true);
                        dict.Add(CurrentInstanceRelInstDescAttr, InstanceDescription);
                    }
                }
                bool hasActivateChange = false;
                // The activation flag accepts any string: exactly "true" is stored as "1", and
                // every other value, such as "false" or "True", is stored as "0".
                if (!string.IsNullOrEmpty(InstanceActivate))
                {
                    string CurrentInstanceRelInstActivateAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstActivateAttr() : GetSessionInfo().GetCadInstActivateAttr();
                    // With no activation attribute configured, the flag is logged and ignored
                    // instead of failing the update.
                    if (string.IsNullOrEmpty(CurrentInstanceRelInstActivateAttr))
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> InstanceActivateAttrName is null or empty in PWB configuration", true);
                    }
                    else
                    {
                        string activateStrInDb = "0";

                        if (InstanceActivate.Equals("true"))
                            activateStrInDb = "1";

                        string CurrentInstanceRelInstActivate = CurrentInstanceRelItem.getProperty(CurrentInstanceRelInstActivateAttr);
                        if (activateStrInDb.Equals(CurrentInstanceRelInstActivate))
                        {
                            this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                                CurrentInstanceRelInstActivateAttr + "'): \n'" + CurrentInstanceRelInstActivate + "' -> \n'" +
                                                activateStrInDb + "' -> the same, not updating", true);
                        }
                        else
                        {
                            this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                                CurrentInstanceRelInstActivateAttr + "'): \n'" + CurrentInstanceRelInstActivate + "' -> \n'" +
                                                activateStrInDb + "' -> different, updating", true);
                            hasActivateChange = true;
                            dict.Add(CurrentInstanceRelInstActivateAttr, activateStrInDb);
                        }
                    }
                }

                bool hasInstNameChange = false;
                // Renaming is applied only when the session's UseNx setting is on and a new name
                // is supplied; the new name then replaces the stored name.
                if (this.GetSessionInfo().UseNx() && !string.IsNullOrEmpty(NewInstanceName))
                {
                    string CurrentInstanceRelInstNameAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();
                    string CurrentInstanceRelInstName = CurrentInstanceRelItem.getProperty(CurrentInstanceRelInstNameAttr);
                    if (NewInstanceName != CurrentInstanceRelInstName)
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> instance name:'" + CurrentInstanceRelInstName + "' -> '" + NewInstanceName + "'", true);

                        hasInstNameChange = true;
                        dict.Add(CurrentInstanceRelInstNameAttr, NewInstanceName);
                    }
                }

                bool hasPartFamilyNameChange = false;
                // The part family instance name uses one session attribute for both BOM and CAD
                // instances.
                if (!string.IsNullOrEmpty(PartFamilyInstanceName))
                {
                    string CurrentInstanceRelInstPartFamilyNameAttr = this.GetSessionInfo().GetPartFamilyInstanceNameAttr();
                    string CurrentInstanceRelInstPartFamilyName = CurrentInstanceRelItem.getProperty(CurrentInstanceRelInstPartFamilyNameAttr);
                    if (PartFamilyInstanceName.Equals(CurrentInstanceRelInstPartFamilyName))
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelInstPartFamilyNameAttr + "'): \n'" + CurrentInstanceRelInstPartFamilyName + "' -> \n'" +
                                            PartFamilyInstanceName + "' -> the same, not updating", true);
                    }
                    else
                    {
                        this._Log.WriteLine("PdmAction.UpdateMultiQuantityInstanceRelInternal -> '" + CurrentInstanceRelName + "' ('" +
                                            CurrentInstanceRelInstPartFamilyNameAttr + "'): \n'" + CurrentInstanceRelInstPartFamilyName + "' -> \n'" +
                                            PartFamilyInstanceName + "' -> different, updating", true);
                        hasPartFamilyNameChange = true;
                        dict.Add(CurrentInstanceRelInstPartFamilyNameAttr, PartFamilyInstanceName);
                    }
                }

                tt.Log("1.1 - after collecting attributes");

                // Update only if something changed
                if (hasChange || hasInstDescChange || hasActivateChange || hasInstNameChange || hasPartFamilyNameChange)
                {
                    // The relationship is addressed by its id and type; only the changed
                    // attributes in the dictionary are sent.
                    Item UpdatedInstanceRelItem = this._ArasUtilObj.UpdateItem(this._Innovator, CurrentInstanceRelId, CurrentInstanceRelType, dict, false);
                    if (UpdatedInstanceRelItem.isError())
                    {
                        this.AddErrorMessageToUser(UpdatedInstanceRelItem);
                    }
                }

                tt.Log("1.2 - after updating the relation");
            }
        }
        /// <summary>
        /// Deletes the named instance relationships from a multi-quantity relation; a single "*"
        /// selects all of them. Each deletion refreshes and re-locks the relation and queues a
        /// message with the new quantity. When the count reaches zero, the relation itself is
        /// deleted and marked for removal at the client. The method returns true only in that case.
        /// For example, three instances with ["B"] leave two and return false, while ["*"] removes
        /// the relation and returns true.
        /// </summary>
        protected bool RemoveInstanceFromMultiQuantityRel(string[] InstanceNames, Base.PdmRelation MultiQuantityRelObj, ref Item ResultItem, out bool noInstanceFound)
        {
            bool deletedLastInstance = false;
            bool UseBomPartStructure = MultiQuantityRelObj.GetPdmMainClass() == GetSessionInfo().GetArasBomPartStructMainClass();
            string instanceRelationType = UseBomPartStructure ? GetSessionInfo().GetArasBomInstanceType() : GetSessionInfo().GetArasCadInstanceType();

            string relationType = MultiQuantityRelObj.InternalItem.getType();
            bool isDeleteAll = false;
            // "*" has this meaning only when it is the sole entry; ["*", "A"] is matched name by
            // name.
            if (InstanceNames.Length == 1 && InstanceNames[0] == "*")
                isDeleteAll = true;


            // Builds a bracketed, space-separated list of the names for the log, for example "[A B
            // ]".
            string instName = "[";
            foreach (string name in InstanceNames)
            {
                instName += name + " ";
            }
            instName += "]";
            string log = "PdmAction.RemoveInstanceFromMultiQuantityRel -> removing instances '" + instName + "' from '"
                         + instanceRelationType + "' multi-quantity relation '"
                         + MultiQuantityRelObj.GetRelatedObjectsInfoString(false) + "'";
            this._Log.WriteLine(log, true);
            // This message is queued once per call, before it is known whether any name matches.
            this._UserMessages.Add(new Base.UserMessage("Removing instance from " + relationType + " relation.", Base.MessageType.Information));

            Item CurrentRelationsQry = MultiQuantityRelObj.InternalItem.fetchRelationships(instanceRelationType);
            if (CurrentRelationsQry.isError())
            {
                string ErrorStr = CurrentRelationsQry.getErrorString();
                throw new PwbException("PdmAction.RemoveInstanceFromMultiQuantityRel (" + InstanceNames + ") -> " + ErrorStr);
            }

            Item CurrentRelations = CurrentRelationsQry.getItemsByXPath("//Item/Relationships/Item");
            bool LastItemDeleted = false;
            int CurrentRelationsCount = CurrentRelations.getItemCount();
            this._Log.WriteLine("Count: '" + CurrentRelationsCount + "'", true);
            // noInstanceFound reports a relation with no instance relationships at all; names that
            // match nothing still leave it false.
            if (CurrentRelationsCount > 0)
            {
                noInstanceFound = false;
            }
            else
            {
                noInstanceFound = true;
            }
            // Counts down from the fetched total, so the quantity in each message reflects the
            // deletions done so far.
            int currentInstanceRelationsCount = CurrentRelationsCount;
            System.Collections.Generic.List<string> remainingInstanceNames = new List<string>();
            for (int i = 0; i < CurrentRelationsCount; i++)
            {
                Item CurrentInstanceRelItem = CurrentRelations.getItemByIndex(i);
                string CurrentInstanceRelNameAttr = UseBomPartStructure ? GetSessionInfo().GetBomInstNameAttr() : GetSessionInfo().GetCadInstNameAttr();
                string CurrentInstanceRelName = CurrentInstanceRelItem.getProperty(CurrentInstanceRelNameAttr);
                this._Log.WriteLine("CurrentInstanceRelName: '" + CurrentInstanceRelName + "'", true);
                // Ordinal match against every requested name; the instance name attribute follows
                // the BOM or CAD choice made from the relation class.
                if (isDeleteAll || Array.Exists(InstanceNames, s => s == CurrentInstanceRelName))
                {
                    string CurrentInstanceRelType = CurrentInstanceRelItem.getType();
                    string CurrentInstanceRelId = CurrentInstanceRelItem.getID();
                    // The list collects the ids of the deleted instance relationships, which are
                    // reported to the client when instances live in separate relations.
                    remainingInstanceNames.Add(CurrentInstanceRelId);


                    // ResultItem keeps the result of the latest delete call; the relation is
                    // refreshed afterwards so its state matches the server.
                    ResultItem = MultiQuantityRelObj.DeleteRelation(CurrentInstanceRelId, CurrentInstanceRelType);
                    MultiQuantityRelObj.Refresh();

                    currentInstanceRelationsCount--;
                    // Becomes true only when the countdown reaches zero.
                    LastItemDeleted = currentInstanceRelationsCount == 0;
                    // The in-memory name map is kept in step so later lookups on this relation do
                    // not find the deleted instance.
                    if (MultiQuantityRelObj.InstanceRelationDict.ContainsKey(CurrentInstanceRelName))
                    {
                        MultiQuantityRelObj.InstanceRelationDict.Remove(CurrentInstanceRelName);
                    }
                    MultiQuantityRelObj.BasicLock();
                    this._UserMessages.Add(new Base.UserMessage("Deleted instance '" + CurrentInstanceRelName + "' of " + relationType
                                                                 + " relation, updated quantity to '" + currentInstanceRelationsCount + "'.", Base.MessageType.Information));
                }
            }

            if (LastItemDeleted)
            {
                // Deleting the last instance leaves an empty relation, which is deleted too; a
                // failure is reported, but the client is still told to remove the relation.
                Item DeleteResult = MultiQuantityRelObj.Delete();
                if (DeleteResult.isError())
                {
                    this.AddErrorMessageToUser(DeleteResult);
                }
                SyncPdmUtil syncPdmUtilObj = new SyncPdmUtil();
                // The final flag is true unless the session's CAD client equals the client name in
                // the comparison.
                syncPdmUtilObj.AddRelationToRemoveAtClient(MultiQuantityRelObj.InternalItem.getID(), ref this._ResponseFunctionXmlElement, (_PdmSessionInfoObj.GetCadClient() != "Creo"));
                this._Log.WriteLine("Deleted last instance of " + relationType + " relation.", true);
                this._UserMessages.Add(new Base.UserMessage("Removed " + relationType + " relation.", Base.MessageType.Information));
                ResultItem = DeleteResult;
                deletedLastInstance = true;
            }
            // With separate instance relations, each deleted instance is also sent as its own
            // relationToDelete tag.
            if (this.GetSessionInfo().UseSeparateRelationsForInstances(relationType))
            {

                foreach (string remainingRelInstanceName in remainingInstanceNames)
                {
                    this.AddCustomTagToResponseXml("relationToDelete", remainingRelInstanceName);
                }
            }
            return deletedLastInstance;
        }
        /// <summary>
        /// Delegates to the config filter util, which may change InstanceName through the ref
        /// argument; the queued message therefore shows the final name.
        /// </summary>
        protected void AddInstanceToMultiQuantityRel(string InstanceName, string TrafoMatrix, string InstanceDescription,
                                                     Base.PdmRelation MultiQuantityRelObj, IDictionary<string, string> AdditionalInfoDict = null,
                                                     string Copied2DProductRelId = null, string ReplacesId = null, string PartFamilyInstanceName = null)
        {
            this._ConfigFilterUtil.AddInstanceToMultiQuantityRel(ref InstanceName, TrafoMatrix, InstanceDescription, MultiQuantityRelObj, true, AdditionalInfoDict, Copied2DProductRelId, ReplacesId, PartFamilyInstanceName);
            this._UserMessages.Add(new Base.UserMessage("Added instance '" + InstanceName + "' to " + MultiQuantityRelObj.GetPdmMainClass() + " relation.", Base.MessageType.Information));
        }
        /// <summary>
        /// Writes a heading line and then one "'key' / 'value'" line per entry.
        /// </summary>
        protected void LogDictionaryContent(IDictionary<string, string> Dict, string InfoStr)
        {
            this._Log.WriteLine(InfoStr, true);
            foreach (KeyValuePair<string, string> KeyValue in Dict)
            {
                this._Log.WriteLine("'" + KeyValue.Key + "' / '" + KeyValue.Value + "'", true);
            }
        }
        /// <summary>
        /// Reads expand parameters from a given child element, where object attributes sit directly
        /// as "a" and relation attributes as "r/a".
        /// </summary>
        protected void GetExpandInformation(out string SourceObjectKey, out string SourceObjectClass, out string RelationDirection, out bool IsLeftToRight, out bool IsRightToLeft, out string RelationClass, out string RelationClassification, XmlElement ChildElement)
        {
            string[] ObjAttrTags = new string[] { "a" };
            string[] RelAttrTags = new string[] { "r", "a" };

            this.RetrieveExpandInformation(out SourceObjectKey, out SourceObjectClass, out RelationDirection, out IsLeftToRight, out IsRightToLeft, out RelationClass, out RelationClassification, ChildElement, ObjAttrTags, RelAttrTags);
        }
        /// <summary>
        /// Same as the other overload, but reads from the request function element, where the paths
        /// are one level deeper: "o/a" and "o/r/a".
        /// </summary>
        protected void GetExpandInformation(out string SourceObjectKey, out string SourceObjectClass, out string RelationDirection, out bool IsLeftToRight, out bool IsRightToLeft, out string RelationClass, out string RelationClassification)
        {
            string[] ObjAttrTags = new string[] { "o", "a" };
            string[] RelAttrTags = new string[] { "o", "r", "a" };

            this.RetrieveExpandInformation(out SourceObjectKey, out SourceObjectClass, out RelationDirection, out IsLeftToRight, out IsRightToLeft, out RelationClass, out RelationClassification, this._RequestFunctionElement, ObjAttrTags, RelAttrTags);
        }
        /// <summary>
        /// The session's structure choice, unless OverrideUseBomPartStructure is set, in which case
        /// UseBom decides. For example, a session setting of true with the override set and UseBom
        /// false gives false.
        /// </summary>
        private bool UseBomPartStruc(bool OverrideUseBomPartStructure, bool UseBom)
        {
            bool UseBomPartStruc = this._PdmSessionInfoObj.UseBomPartStructure();

            if (OverrideUseBomPartStructure)
                UseBomPartStruc = UseBom;

            return UseBomPartStruc;
        }
        /// <summary>
        /// Reads the source object key and class, the relation class and subclass, and the relation
        /// direction, from the first matching attribute nodes. An empty key is resolved by a
        /// part-number query on the request. The direction flags depend only on the direction's
        /// suffix; for example, a value ending in "LeftToRight" sets IsLeftToRight only.
        /// </summary>
        private void RetrieveExpandInformation(out string SourceObjectKey, out string SourceObjectClass, out string RelationDirection, out bool IsLeftToRight, out bool IsRightToLeft, out string RelationClass, out string RelationClassification, XmlElement ChildElement, string[] ObjAttrTags, string[] RelAttrTags)
        {
            SourceObjectKey = this._XmlUtilObj.GetFirstXmlNodeValue(ChildElement, ObjAttrTags, "name", this.GetSessionInfo().GetKeyAttribute());
            SourceObjectClass = this._XmlUtilObj.GetFirstXmlNodeValue(ChildElement, ObjAttrTags, "name", this.GetSessionInfo().GetClassAttribute());
            SourceObjectClass = this._PdmNodeUtilObj.GetPdmMainClass(SourceObjectClass);
            this._Log.WriteLine("PdmAction.GetExpandInformation -> SourceObjectClass:'" + SourceObjectClass + "', SourceObjectKey:'" + SourceObjectKey + "'", true);

            // A missing key is resolved through RetrieveSourceObjecKey, which throws if no unique
            // item is found.
            if (SourceObjectKey == null || SourceObjectKey.Equals(""))
            {
                SourceObjectKey = this.RetrieveSourceObjecKey(SourceObjectClass);
            }

            string tmpRelationClass = this._XmlUtilObj.GetFirstXmlNodeValue(ChildElement, RelAttrTags, "name", this.GetSessionInfo().GetClassAttribute());
            // One class string gives both the main class and the classification, for example a
            // structure type with a subclass suffix.
            RelationClass = this._PdmNodeUtilObj.GetPdmMainClass(tmpRelationClass);
            RelationClassification = this._PdmNodeUtilObj.GetPdmSubClass(tmpRelationClass);
            RelationDirection = this._XmlUtilObj.GetFirstXmlNodeValue(ChildElement, RelAttrTags, "name", this.GetSessionInfo().GetRelationshipAttribute());
            // RelationDirection must be non-null here, because EndsWith is called on it.
            IsLeftToRight = RelationDirection.EndsWith("LeftToRight");
            IsRightToLeft = RelationDirection.EndsWith("RightToLeft");

            this._Log.WriteLine("PdmAction.GetExpandInformation -> '" + SourceObjectKey + "' / '" + SourceObjectClass + "' / '" + RelationClass
                                + "' / '" + RelationDirection + "' / '" + IsLeftToRight.ToString() + "' / '" + IsRightToLeft.ToString() + "'", true);
        }
        /// <summary>
        /// Resolves the source object's id from the PartNumber attribute of the request. It queries
        /// the given class by "item_number", or by the configured CAD or BOM part number attribute
        /// when the session enables that setting. Exactly one match is required. An empty part
        /// number or an empty resulting key raises a PwbException.
        /// </summary>
        private string RetrieveSourceObjecKey(string SourceObjectClass)
        {
            string[] ObjAttrTagsPartNumber = { "o", "a" };
            string SourcePartNumber = this._XmlUtilObj.GetFirstXmlNodeValue(this._RequestFunctionElement, ObjAttrTagsPartNumber, "name", "PartNumber");
            string SourceObjectKey = "";
            if (SourcePartNumber != null && !SourcePartNumber.Equals(""))
            {
                this._Log.WriteLine("PdmAction.GetExpandInformation -> PartNumber:'" + SourcePartNumber + "'", true);
                string queryPartNumber = "item_number";
                // The configured attribute is chosen by the object class: CAD file types use the
                // CAD part number attribute, and all other types use the BOM one.
                if (this._PdmSessionInfoObj.UseConfigPartNumberAttrForGetConfigStruc())
                {
                    if (this._PdmSessionInfoObj.IsCadFileType(SourceObjectClass))
                    {
                        queryPartNumber = this._PdmSessionInfoObj.GetCadFilePartNumberAttr();
                    }
                    else
                    {
                        queryPartNumber = this._PdmSessionInfoObj.GetBomPartNumberAttr();
                    }
                }
                IDictionary<string, string> QueryAttrDict = new Dictionary<string, string>();
                QueryAttrDict.Add(queryPartNumber, SourcePartNumber);

                QueryUtil QueryUtilObj = new QueryUtil(this._Innovator, this._PdmSessionInfoObj, this._Log);
                Item SourceObjectItem = QueryUtilObj.PerformQuery(SourceObjectClass, 0, QueryAttrDict, true);

                // An error item whose code is "0" is not thrown here but still has to pass the
                // single-item count check.
                if (SourceObjectItem.isError() && SourceObjectItem.getErrorCode() != "0") { throw new PwbException(SourceObjectItem.getErrorString()); }
                else if (SourceObjectItem.getItemCount() != 1) { throw new PwbException("PdmAction.GetExpandInformation -> found " + SourceObjectItem.getItemCount() + " items !"); }
                SourceObjectKey = SourceObjectItem.getItemByIndex(0).getID();
            }
            this._Log.WriteLine("PdmAction.RetrieveSourceObjecKey -> SourceObjectKey:'" + SourceObjectKey + "'", true);
            if (SourceObjectKey == null || SourceObjectKey.Equals(""))
            {
                throw new PwbException("PdmAction.RetrieveSourceObjecKey -> could not retrieve key of item with part number '" + SourcePartNumber + "'");
            }
            return SourceObjectKey;
        }
        /// <summary>
        /// Maps a relation type to the item type on its right side: the BOM structure to the BOM
        /// object type, the part-to-CAD and CAD structure relations to the CAD file type, and the
        /// design table relation to the document type. An unknown type is logged as a warning and
        /// gives an empty string.
        /// </summary>
        protected string GetRightType(string RelationType)
        {
            if (RelationType == this._PdmSessionInfoObj.GetArasBomPartStructMainClass())
                return this._PdmSessionInfoObj.GetArasBomObjectType();
            else if (RelationType == this._PdmSessionInfoObj.GetPartToCadDocRelation())
                return this._PdmSessionInfoObj.GetCadFileType();
            else if (RelationType == this._PdmSessionInfoObj.GetCadDocStructMainClass())
                return this._PdmSessionInfoObj.GetCadFileType();
            else if (RelationType == this._PdmSessionInfoObj.GetDesignTableRelationType())
                return this._PdmSessionInfoObj.GetDocumentObjectType();
            else
            {
                this._PdmSessionInfoObj.Log("PdmAction.GetRightType -> unknown relation type: [" + RelationType + "]", Base.LogLevel.Warning);
                return "";
            }
        }
        /// <summary>
        /// Wraps the item as a PdmObject and builds a tree rooted at it for the expected object
        /// class; the item is passed by ref because PdmObject takes it that way.
        /// </summary>
        protected Base.PdmTree GetExpandTree(ref Item sourceItem, string ExpectedObjectClass)
        {
            Base.PdmObject SourceObject = new Base.PdmObject(this._Innovator, this.GetSessionInfo(), ref sourceItem, ref this._Log);

            return new Base.PdmTree(this._Innovator, this.GetSessionInfo(), SourceObject, ExpectedObjectClass, ref this._Log);

        }
        /// <summary>
        /// Builds a tree from a list of source ids of one item type, instead of from a single root
        /// object.
        /// </summary>
        protected Base.PdmTree GetExpandTree(string SourceIdList, string SourceItemType, string ExpectedObjectClass)
        {
            return new Base.PdmTree(this._Innovator, this.GetSessionInfo(), SourceIdList, SourceItemType, ExpectedObjectClass, ref this._Log);
        }
        /// <summary>
        /// Writes filtered CAD documents for the given parts to the response and returns the number
        /// of parts without CAD reported by the adapter. The performance level picks the adapter,
        /// which calls ProcessResultItems for every part/CAD pair. That callback writes the pair
        /// and collects non-BOM CAD products. Each collected CAD product is then expanded, its
        /// objects and relations are filtered by the session's archive, non-BOM and rep-type
        /// settings, and all results are merged and appended as one tree.
        /// </summary>
        protected int GetFilteredCadDocsForParts(List<string> PartIds, bool IgnoreRepType,
                                                  IDictionary<string, string> InstanceNamesToRemoveDict = null,
                                                  string ExpandFilter = "",
                                                  List<string> FilterNonBomRepTypes = null,
                                                  string ObjSelectAttrs = "", string RelSelectAttrs = "", string InstRelSelectAttrs = "")
        {
            int partWithoutCad = 0;

            using (var tt = new Base.TimeTrace("PdmAction.GetFilteredCadDocsForParts", this._PdmSessionInfoObj))
            {
                AbstractFilteredModelExpand ModelExpand = null;
                // Level One uses the first adapter; every other level, whatever its value, uses
                // the second.
                if (this._PdmSessionInfoObj.UsePerformanceExpandMethod() == Base.PerformanceExpandMethodLevel.One)
                {
                    ModelExpand = new GetFilteredModelsExpandLvlOneAdapter(this._Innovator, this._ArasUtilObj, this._Log);
                }
                else
                {
                    ModelExpand = new GetFilteredModelsExpandLvlTwoAdapter(this._Innovator, this._ArasUtilObj, this._Log);
                }

                HashSet<string> nonBomRepTypes = new HashSet<string>();
                // Rep-type filtering for the adapter is active only when a list is passed and the
                // session's CheckBomCadRepType is on; otherwise an empty set is handed over.
                if (FilterNonBomRepTypes != null)
                {
                    if (this._PdmSessionInfoObj.CheckBomCadRepType())
                    {
                        this._Log.WriteLine("PdmAction.GetFilteredCadDocsForParts -> CheckBomCadRepType 'true'", true);
                        foreach (string repType in FilterNonBomRepTypes)
                        {
                            if (!nonBomRepTypes.Contains(repType))
                            {
                                nonBomRepTypes.Add(repType);
                            }
                        }
                    }
                    else
                    {
                        this._Log.WriteLine("PdmAction.GetFilteredCadDocsForParts -> CheckBomCadRepType 'false'", true);
                    }
                }

                IDictionary<string, string> cadDocsWithTmpRelFilter = null;
                // The callback is bound to this instance, so the adapter's results are written
                // into this action's response as it goes.
                IDictionary<string, Base.PdmObject> ListOfNonBomCadObjToExpand = ModelExpand.GetFilteredCadDocsForParts(PartIds, IgnoreRepType, nonBomRepTypes,
                                                                                                                         new AbstractFilteredModelExpand.ProcessResultItems(ProcessResultItems),
                                                                                                                         InstanceNamesToRemoveDict, out cadDocsWithTmpRelFilter, out partWithoutCad);
                this._Log.WriteLine("ListOfNonBomCadObjToExpand.Count: " + ListOfNonBomCadObjToExpand.Count.ToString(), true);

                HashSet<string> removedObjects = new HashSet<string>();
                IDictionary<string, Base.PdmObject> newPdmObjects = new Dictionary<string, Base.PdmObject>();
                IDictionary<string, Base.PdmRelation> newPdmRelations = new Dictionary<string, Base.PdmRelation>();
                // Each collected CAD document is the root of its own multi-level left-to-right
                // expand through the CAD document structure.
                foreach (KeyValuePair<string, Base.PdmObject> CadObj in ListOfNonBomCadObjToExpand)
                {
                    Base.PdmTree CurrentNodes = new Base.PdmTree(this._Innovator, this._PdmSessionInfoObj, CadObj.Value, ref this._Log);
                    CurrentNodes.LeftToRightMultiExpand(CadObj.Key,
                                                        CadObj.Value.GetPdmMainClass(),
                                                        this.GetSessionInfo().GetCadDocStructMainClass(),
                                                        this.GetSessionInfo().GetCadDocStructSubClass(),
                                                        CadObj.Value.GetPdmMainClass(),
                                                        ExpandFilter, ObjSelectAttrs, RelSelectAttrs, InstRelSelectAttrs);

                    ICollection<Base.PdmObject> NewObjects = CurrentNodes.GetObjects();
                    foreach (Base.PdmObject newObject in NewObjects)
                    {
                        // Every object found below a non-BOM CAD root is flagged as non-BOM within
                        // BOM CAD.
                        newObject.IsNonBomInBomCad = true;
                    }
                    ICollection<Base.PdmRelation> NewRelations = CurrentNodes.GetRelations();

                    string nonBomRepTypeAttr = this.GetSessionInfo().GetActiveConfigSetting("RepTypeAttribute");
                    // Filtering runs when non-BOM expansion is off, when archives are not used, or
                    // when rep-type filtering applies; only when all three are off are the results
                    // merged unfiltered.
                    if (!this.GetSessionInfo().ExpandNonBomCadInBom() || !this.GetSessionInfo().UseCMIArchives() || (!string.IsNullOrEmpty(nonBomRepTypeAttr) && FilterNonBomRepTypes != null))
                    {
                        IList<string> removeObjOrRelsWithIds = new List<string>();

                        foreach (KeyValuePair<string, Base.ExpandTarget> item in CurrentNodes.GetExpandTargets())
                        {
                            Base.PdmObject currentPdmObject = item.Value.PdmObj;
                            List<Base.PdmRelation> currentPdmRels = item.Value.PdmRels;
                            string objId = currentPdmObject.InternalItem.getID();

                            // decide if relations of a searched object needs to be removed
                            if (cadDocsWithTmpRelFilter != null && cadDocsWithTmpRelFilter.ContainsKey(CadObj.Key))
                            {
                                // The adapter may supply a '|'-joined list of instance names per
                                // CAD id, for example "I1|I2". Relations under that CAD whose
                                // local instance names match are removed from the merged relations
                                // at the end.
                                string rels = null;
                                cadDocsWithTmpRelFilter.TryGetValue(CadObj.Key, out rels);
                                string[] currentRels = rels.Split(new char[] { '|' });
                                foreach (Base.PdmRelation relation in item.Value.PdmRels)
                                {
                                    foreach (string localInstanceName in relation.GetLocalInstancenames())
                                    {
                                        for (int i = currentRels.Length - 1; i >= 0; i--)
                                        {
                                            if (localInstanceName == currentRels[i])
                                            {
                                                removedObjects.Add(relation.InternalItem.getID());
                                            }

                                        }
                                    }
                                }
                            }

                            // The main class and subclass are read together, so the archive-type
                            // check can use both.
                            string n4cc_main_class = string.Empty;
                            string n4cc_sub_class = string.Empty;
                            currentPdmObject.GetPdmClassInformation(ref n4cc_main_class, ref n4cc_sub_class);
                            // Get RepType value
                            if (this.GetSessionInfo().IsCMIArchiveType(n4cc_main_class, n4cc_sub_class))
                            {
                                // Archive documents are removed when archives are not in use;
                                // other objects are removed when non-BOM expansion is off. When
                                // rep-type filtering applies, objects whose rep type is not in the
                                // list are removed together with their relations.
                                if (!this.GetSessionInfo().UseCMIArchives())
                                {
                                    // remove arch file, no CMI usage
                                    removeObjOrRelsWithIds.Add(currentPdmObject.InternalItem.getID());
                                }
                            }
                            else if (!this.GetSessionInfo().ExpandNonBomCadInBom())
                            {
                                // Remove seen object
                                removeObjOrRelsWithIds.Add(currentPdmObject.InternalItem.getID());
                            }
                            else if (!string.IsNullOrEmpty(nonBomRepTypeAttr) && FilterNonBomRepTypes != null)
                            {
                                string repTypeValue = currentPdmObject.GetPdmAttrVal(nonBomRepTypeAttr);
                                if (!FilterNonBomRepTypes.Contains(repTypeValue))
                                {
                                    // remove nonBOM CAD, if Reptype filtering is enabled but do not match
                                    removeObjOrRelsWithIds.Add(currentPdmObject.InternalItem.getID());
                                    foreach (Base.PdmRelation relation in currentPdmRels)
                                    {
                                        removeObjOrRelsWithIds.Add(relation.InternalItem.getID());
                                    }
                                }
                            }
                        }


                        // The removals are made after the loop over the expand targets, so the
                        // targets are not changed while they are being enumerated.
                        foreach (string removeId in removeObjOrRelsWithIds)
                        {
                            CurrentNodes.RemoveObjectOrRelation(removeId);
                        }

                        // Objects are merged by id across all roots, and the first occurrence is
                        // kept; NewObjects is the collection obtained from the tree before the
                        // removals.
                        foreach (Base.PdmObject newObject in NewObjects)
                        {
                            if (!newPdmObjects.ContainsKey(newObject.InternalItem.getID()))
                            {
                                newPdmObjects.Add(newObject.InternalItem.getID(), newObject);
                            }
                        }
                        // In this branch the root CAD document is dropped from the merged objects;
                        // ProcessResultItems has already written it to the response.
                        newPdmObjects.Remove(CadObj.Key);


                        foreach (Base.PdmRelation NewRel in NewRelations)
                        {
                            if (!newPdmRelations.ContainsKey(NewRel.InternalItem.getID()))
                            {
                                newPdmRelations.Add(NewRel.InternalItem.getID(), NewRel);
                            }
                        }
                    }
                    else
                    {
                        foreach (Base.PdmObject newObject in NewObjects)
                        {
                            if (!newPdmObjects.ContainsKey(newObject.InternalItem.getID()))
                            {
                                newPdmObjects.Add(newObject.InternalItem.getID(), newObject);
                            }
                        }
                        foreach (Base.PdmRelation NewRel in NewRelations)
                        {
                            if (!newPdmRelations.ContainsKey(NewRel.InternalItem.getID()))
                            {
                                newPdmRelations.Add(NewRel.InternalItem.getID(), NewRel);
                            }
                        }
                    }
                }
                // removedObjects holds relation ids collected by instance name, which are removed
                // from the merged relations once all roots are done.
                foreach (string removeObj in removedObjects)
                {
                    newPdmRelations.Remove(removeObj);
                }

                // Nothing is appended when no new objects were found, even if relations remain.
                if (newPdmObjects.Count > 0)
                {
                    // The combined tree has no root object; it only carries the merged objects and
                    // relations into the response.
                    Base.PdmTree CurrentNodes = new Base.PdmTree(this._Innovator, this._PdmSessionInfoObj, null, ref this._Log);
                    CurrentNodes.IsLeftToRight = true;
                    CurrentNodes.SetObjects(newPdmObjects);
                    CurrentNodes.SetRelations(newPdmRelations);

                    // Level One and the other levels use different AppendToXML overloads; only the
                    // latter passes the session's newest-version display option.
                    if (this.GetSessionInfo().UsePerformanceExpandMethod() == Base.PerformanceExpandMethodLevel.One)
                    {
                        CurrentNodes.AppendToXML(ref this._ResponseFunctionXmlElement, false, true);
                    }
                    else
                    {
                        CurrentNodes.AppendToXML(false, this._PdmSessionInfoObj.UseShowNewestVersionInfo(),
                                                 ref this._ResponseFunctionXmlElement, false);
                    }
                }
                tt.Log("after expanding non-BOM CAD documents");
            }
            return partWithoutCad;
        }


        /// <summary>
        /// Builds a new response document shaped &lt;response&gt;&lt;function name="..."
        /// containsLists="..."/&gt;&lt;/response&gt; and returns the function element.
        /// containsLists starts as "o|r"; two specific request function names each add one tag. For
        /// example, "synchronizePart" gives "o|r|relationToDelete".
        /// </summary>
        public static XmlElement CreateResponseFunctionElement(XmlElement RequestFunctionElement)
        {
            XmlDocument responseXmlDoc = new XmlDocument();

            XmlElement responseXmlElem = responseXmlDoc.CreateElement("response");
            responseXmlDoc.AppendChild(responseXmlElem);

            XmlElement FunctionXmlElement = responseXmlDoc.CreateElement("function");
            string RequestFunctionName = RequestFunctionElement.GetAttribute("name");

            // The value lists, separated by '|', the tag names that the function element can hold
            // repeatedly.
            StringBuilder listTagNames = new StringBuilder("o|r");
            if (RequestFunctionName == "GetPdmStructureForToCatia")
            {
                listTagNames.Append("|rootNode");
            }
            if (RequestFunctionName == "synchronizePart")
            {
                listTagNames.Append("|relationToDelete");
            }

            FunctionXmlElement.SetAttribute("containsLists", listTagNames.ToString());
            responseXmlElem.AppendChild(FunctionXmlElement);
            FunctionXmlElement.SetAttribute("name", RequestFunctionName);
            return FunctionXmlElement;
        }
        /// <summary>
        /// Callback for the filtered-model adapter, run once per part/CAD/relation triple. It
        /// writes the part-to-CAD relation and the CAD object to the response, loads the CAD
        /// object's flexible item info first, and collects CAD product types for a later non-BOM
        /// expand when either non-BOM expansion or archive use is on.
        /// </summary>
        private void ProcessResultItems(ref Item Part, ref Item Cad, ref Item PartCad,
                                        ref IDictionary<string, Base.PdmObject> ListOfNonBomCadObjToExpand)
        {
            Base.PdmObject CurrentPartPdmObj = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref Part, ref this._Log);
            Base.PdmObject CurrentCadPdmObj = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref Cad, ref this._Log);

            Base.PdmRelation PartCadRelation = new Base.PdmRelation(this._Innovator, this._PdmSessionInfoObj, CurrentPartPdmObj, PartCad, CurrentCadPdmObj, true, ref this._Log);

            this._ResponseFactory.GetXmlElement(PartCadRelation, ref this._ResponseFunctionXmlElement);

            List<Base.PdmObject> cadObjectWithMecadData = new List<Base.PdmObject>();
            cadObjectWithMecadData.Add(CurrentCadPdmObj);
            // Flexible info is loaded before the factory writes the CAD object, so the XML can
            // include it.
            this._PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("GetFilteredModelsForPart", cadObjectWithMecadData);
            this._ResponseFactory.GetXmlElement(CurrentCadPdmObj, ref this._ResponseFunctionXmlElement);


            if (this._PdmSessionInfoObj.ExpandNonBomCadInBom() || this._PdmSessionInfoObj.UseCMIArchives())
            {
                if (this._PdmSessionInfoObj.IsCatProductType(CurrentCadPdmObj.GetPdmClass()))
                {
                    // Found non-BOM cad -> collect for new expand
                    Item newCadItem = CurrentCadPdmObj.InternalItem;
                    // Keyed by CAD id, so a CAD document shared by several parts is expanded only
                    // once.
                    if (!ListOfNonBomCadObjToExpand.ContainsKey(newCadItem.getID()))
                    {
                        ListOfNonBomCadObjToExpand.Add(newCadItem.getID(), CurrentCadPdmObj);
                    }
                }
            }
        }
        /// <summary>
        /// Creates the requested instances for many children at once. If a BOM pre-processing
        /// method is configured, it may rewrite each relation's instance names, matrices and
        /// descriptions first. If a relation-creation method is configured, missing relations are
        /// created one by one through CreateInstance. Everything else goes into one AML update of
        /// the parent. After the apply, the structure is re-expanded, and each relation is locked,
        /// retargeted if needed and written out.
        /// </summary>
        protected void CreateInstances(Base.PdmObject ParentPartPdmObj,
                                       ref IDictionary<string, List<ChildPartInstanceInfo>> Relations,
                                       ref IDictionary<string, Base.ExpandTarget> ExpandTargets)
        {
            using (var tt = new Base.TimeTrace("PdmAction.CreateInstances", this._PdmSessionInfoObj))
            {
                string CustomMethodBomInstAttrs = this._PdmSessionInfoObj.CustomMethod_PreProcBomInstAttrs();
                if (!string.IsNullOrEmpty(CustomMethodBomInstAttrs))
                {
                    string instanceNameAttr = this._PdmSessionInfoObj.GetBomInstNameAttr();
                    string trafoAttr = this._PdmSessionInfoObj.GetBomInstTrafoAttr(); ;
                    string descAttr = this._PdmSessionInfoObj.GetBomInstDescAttr();

                    // One pre-processing method item is built and applied for each child key in
                    // Relations.
                    foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> RelationInfo in Relations)
                    {
                        Base.ExpandTarget CurrentExpandTarget = null;
                        if (ExpandTargets.ContainsKey(RelationInfo.Key))
                        {
                            CurrentExpandTarget = ExpandTargets[RelationInfo.Key];
                        }
                        // The target's expand entry, if any, is looked up before the method item
                        // so it can be passed as RelationItem.
                        Item PreProcMethodItem = this._ArasUtilObj.CreateMethodItem(CustomMethodBomInstAttrs);
                        PwbServerApi PwbServerApiObj = new PwbServerApi(PreProcMethodItem, null, null);
                        bool first = true;
                        Dictionary<string, ChildPartInstanceInfo> addedInstances = new Dictionary<string, ChildPartInstanceInfo>();
                        foreach (ChildPartInstanceInfo CurrentInstanceInfoObj  in RelationInfo.Value)
                        {
                            Item instanceItem = this._Innovator.newItem();
                            instanceItem.setProperty(instanceNameAttr, CurrentInstanceInfoObj.InstanceName);
                            // The "orig_" copy of the name lets the result be mapped back to the
                            // right instance info even if the method renames it.
                            instanceItem.setProperty("orig_" + instanceNameAttr, CurrentInstanceInfoObj.InstanceName);
                            instanceItem.setProperty(trafoAttr, CurrentInstanceInfoObj.TrafoMatrix);
                            instanceItem.setProperty(descAttr, CurrentInstanceInfoObj.InstanceDescription);

                            // Dictionary.Add throws on a repeated instance name within one
                            // relation, so names must be unique per child.
                            addedInstances.Add(CurrentInstanceInfoObj.InstanceName, CurrentInstanceInfoObj);

                            PreProcMethodItem.addRelationship(instanceItem);

                            // SourceItem, TargetItem, RelationItem and the existing instance names
                            // are set only once, from the first instance of the relation.
                            if (first)
                            {
                                first = false;
                                PreProcMethodItem.setPropertyItem("SourceItem", ParentPartPdmObj.InternalItem);

                                // The target item type is "Part" when the child's main class is a
                                // part type, and "CAD" otherwise; only its id and the supplied
                                // child attributes are set.
                                string partOrCad = this._PdmSessionInfoObj.IsPart(this._PdmNodeUtilObj.GetPdmMainClass(CurrentInstanceInfoObj.ChildPartType)) ? "Part" : "CAD";
                                Item targetItem = this._Innovator.newItem(partOrCad);
                                targetItem.setID(CurrentInstanceInfoObj.ChildPartId);

                                if (CurrentInstanceInfoObj.ChildPartAttributes != null)
                                {
                                    foreach (KeyValuePair<string, string> childPartAttr in CurrentInstanceInfoObj.ChildPartAttributes)
                                    {
                                        targetItem.setProperty(childPartAttr.Key, childPartAttr.Value);
                                    }
                                }
                                PreProcMethodItem.setPropertyItem("TargetItem", targetItem);
                                
                                List<string> instances = new List<string>();
                                if (CurrentExpandTarget != null)
                                {
                                    PreProcMethodItem.setPropertyItem("RelationItem", CurrentExpandTarget.PdmRels[0].InternalItem);
                                    
                                    foreach (KeyValuePair<string, Item> KeyValue in CurrentExpandTarget.PdmRels[0].InstanceRelationDict)
                                    {
                                        instances.Add(KeyValue.Key);
                                    }
                                }
                                // The existing names are joined with the server API's own list
                                // format, so the method can read them back.
                                PreProcMethodItem.setProperty("InstanceNames", PwbServerApiObj.StringListToString(instances));
                            }
                        }
                        // The name of the active configuration is passed so the method can act on
                        // the current PWB configuration.
                        PreProcMethodItem.setProperty(this._PdmSessionInfoObj.PwbConfigurationItemNameStr,
                                                      this._PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

                        Item applyItem = PreProcMethodItem.apply();
                        this._ArasUtilObj.CheckItem(applyItem);

                        Item instanceItems = applyItem.getRelationships();
                        this._ArasUtilObj.CheckItem(instanceItems);

                        // A single returned instance is not a collection and is read directly;
                        // several are read by index.
                        if (instanceItems.isCollection())
                        {
                            for (int j = 0; j < instanceItems.getItemCount(); j++)
                            {
                                Item instanceItem2 = instanceItems.getItemByIndex(j);
                                string origName = instanceItem2.getProperty("orig_" + instanceNameAttr);
                                string newName = instanceItem2.getProperty(instanceNameAttr);
                                string trafo = instanceItem2.getProperty(trafoAttr, "");
                                string desc = instanceItem2.getProperty(descAttr, "");

                                // The lookup needs the method to return the "orig_" property
                                // unchanged; a missing or altered value fails with
                                // KeyNotFoundException.
                                ChildPartInstanceInfo InstanceInfo = addedInstances[origName];
                                InstanceInfo.InstanceName = newName;
                                InstanceInfo.TrafoMatrix = trafo;
                                InstanceInfo.InstanceDescription = desc;
                            }
                        }
                        else
                        {
                            string origName = instanceItems.getProperty("orig_" + instanceNameAttr);
                            string newName = instanceItems.getProperty(instanceNameAttr);
                            string trafo = instanceItems.getProperty(trafoAttr, "");
                            string desc = instanceItems.getProperty(descAttr, "");

                            ChildPartInstanceInfo InstanceInfo = addedInstances[origName];
                            InstanceInfo.InstanceName = newName;
                            InstanceInfo.TrafoMatrix = trafo;
                            InstanceInfo.InstanceDescription = desc;
                        }
                    }
                }

                // process the preprocmethodname field for every created relation
                if (!string.IsNullOrEmpty(this._PdmSessionInfoObj.GetPreProcRelCreAttrsMethodName()))
                {
                    // For children without a relation, the first instance is created through
                    // CreateInstance, which runs the relation-creation hooks, and is then taken
                    // off the list.
                    foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> RelationInfo in Relations)
                    {
                        if (!ExpandTargets.ContainsKey(RelationInfo.Key))
                        {
                            // CreateInstance registers the new relation in ExpandTargets, so the
                            // AML builder treats that child as existing and only adds its
                            // remaining instances.
                            this.CreateInstance(ParentPartPdmObj, RelationInfo.Value[0], ref ExpandTargets);
                            RelationInfo.Value.RemoveAt(0);
                        }
                    }

                }
                // A null result means a duplicate instance name was found; the error is queued and
                // nothing is applied.
                string XXXCreateXmlStr = this.CreateAddInstancesAml(ParentPartPdmObj, ref Relations, ref ExpandTargets);
                tt.Log("after CreateAddInstancesAml");
                if (!String.IsNullOrEmpty(XXXCreateXmlStr))
                {
                    Item applyItem = null;
                    try
                    {
                        applyItem = this._Innovator.applyAML(XXXCreateXmlStr);
                        tt.Log("after applyAML");
                    }
                    catch (Exception e)
                    {
                        this._Log.WriteLine("PdmAction.CreateInstances -> caught exception:'" + e.Message + "'", true);
                        this._Log.WriteLine(e.StackTrace, true);
                        // The bare throw rethrows the exception with its original stack trace
                        // after it has been logged.
                        throw;
                    }
                    // An error result stops the whole batch with the server's error string.
                    if (applyItem.isError())
                    {
                        this._Log.WriteLine("PdmAction.CreateInstances -> applyAML ened with error: '" + applyItem.getErrorString() + "'", true);
                        this._Log.WriteLine("Error detail: '" + applyItem.getErrorDetail() + "'", true);
                        throw new PwbException(applyItem.getErrorString());
                    }

                    // The caller's ExpandTargets is replaced through the ref parameter by a fresh
                    // expand that includes the relations just created.
                    ExpandTargets = this._PdmSessionInfoObj.UseBomPartStructure() ? this.GetBomExpandTargets(ParentPartPdmObj) : this.GetCadStructureExpandTargets(ParentPartPdmObj);
                    tt.Log("after GetBomExpandTargets");
                    foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> RelationInfo in Relations)
                    {
                        if (ExpandTargets.ContainsKey(RelationInfo.Key))
                        {
                            Base.ExpandTarget CurrentExpandTarget = ExpandTargets[RelationInfo.Key];

                            try
                            {
                                // A lock failure is logged with both ends and the relation's lock
                                // state, then rethrown.
                                CurrentExpandTarget.PdmRels[0].BasicLock();
                            }
                            catch (Exception ex)
                            {
                                Base.PdmRelation PdmRel = CurrentExpandTarget.PdmRels[0];
                                this._Log.WriteLine("PdmAction.CreateInstances -> caught exception when trying to lock '"
                                                            + PdmRel.GetSourcePdmObject().GetIdentifyingName(true) + "' <-> '" + PdmRel.GetIdentifyingName(true)
                                                            + "' <-> " + PdmRel.GetTargetPdmObject().GetIdentifyingName(true)
                                                            + "' -> locked by user:" + CurrentExpandTarget.PdmRels[0].IsLockedByUser() +
                                                            ", locked by other user:" + CurrentExpandTarget.PdmRels[0].IsLockedByAnotherUser
                                                        , true);

                                this._Log.WriteLine(ex.StackTrace, true);
                                throw;
                            }
                            // process the preprocmethodname field for every created relation
                            if (!string.IsNullOrEmpty(this._PdmSessionInfoObj.CustomMethod_PreProcRelInstCreAttrs()) ||
                                !string.IsNullOrEmpty(CustomMethodBomInstAttrs))
                            {
                                // Maps each final instance name to the name sent by the client, or
                                // to itself when no original exists; a repeated final name makes
                                // Dictionary.Add throw.
                                IDictionary<string, string> origInstNames = new Dictionary<string, string>();
                                foreach (ChildPartInstanceInfo insavedInstanceInfo in RelationInfo.Value)
                                {
                                    if (!string.IsNullOrEmpty(insavedInstanceInfo.OrigInstanceName))
                                    {
                                        origInstNames.Add(insavedInstanceInfo.InstanceName, insavedInstanceInfo.OrigInstanceName);
                                    }
                                    else
                                    {
                                        // missing orig names will be catched later
                                        origInstNames.Add(insavedInstanceInfo.InstanceName, insavedInstanceInfo.InstanceName);
                                    }

                                }
                                CurrentExpandTarget.PdmRels[0].OriginalInstanceNameDict = origInstNames;
                            }

                            Base.PdmRelation NewCads3DRelation = CurrentExpandTarget.PdmRels[0];
                            // A LatestChildPartId that differs from ChildPartId means the child
                            // now has a newer id, so the relation is retargeted before it is
                            // written.
                            if (this._PdmSessionInfoObj.UseBomPartStructure() && RelationInfo.Value.Count > 0 && !RelationInfo.Value[0].ChildPartId.Equals(RelationInfo.Value[0].LatestChildPartId))
                            {
                                // if childP art id after instance creation is a different id, there was versioning on the server, get the new id and update the relationship
                                Innovator innovator = this._Innovator;
                                Item item = innovator.getItemById(this._PdmNodeUtilObj.GetPdmMainClass(RelationInfo.Value[0].ChildPartType), RelationInfo.Value[0].LatestChildPartId);
                                if (item != null)
                                {
                                    Base.PdmObject childPart = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref item, ref this._Log);
                                    NewCads3DRelation.SetTargetPdmObject(childPart);
                                }
                            }

                            this._ResponseFactory.GetXmlElement(NewCads3DRelation, ref this._ResponseFunctionXmlElement);

                            // User Messages
                            foreach (ChildPartInstanceInfo InstInfoObj in RelationInfo.Value)
                            {
                                this._UserMessages.Add(new Base.UserMessage("Added instance '" + InstInfoObj.InstanceName + "' to " +
                                                                             CurrentExpandTarget.PdmRels[0].GetPdmMainClass() + " relation.", Base.MessageType.Information));
                            }
                        }
                        else
                        {
                            // A child with no relation after the apply gets an error message
                            // naming its first instance.
                            if (RelationInfo.Value.Count > 0)
                            {
                                Innovator innovator = this._Innovator;
                                Item item = innovator.getItemById(this._PdmNodeUtilObj.GetPdmMainClass(RelationInfo.Value[0].ChildPartType), RelationInfo.Value[0].ChildPartId);
                                if (item != null)
                                {
                                    Base.PdmObject childPart = new Base.PdmObject(this._Innovator, this._PdmSessionInfoObj, ref item, ref this._Log);
                                    if (childPart != null)
                                        this._UserMessages.Add(new Base.UserMessage("Create Relation '" + RelationInfo.Value[0].InstanceName + "' to '" + childPart.GetIdentifyingName() + "' Failed", Base.MessageType.Error));
                                }
                            }
                        }
                    }
                    tt.Log("after create result");
                }
            }
        }
        /// <summary>
        /// Copies a server result item's dialog attributes into the response. "resultSuccess",
        /// "partNumberInfo", "fileNameInfo" and "InternalInfoDict" become custom tags. The message
        /// keys are split on '|', and empty entries are skipped. Errors are downgraded to warnings
        /// when resultSuccess is exactly "true".
        /// </summary>
        protected void ProcessResultItemForResponse(Item ResultItem)
        {
            IDictionary<string, string> ResultDict = this._ArasUtilObj.DialogAttrsItemToDictionary(ResultItem);
            foreach (KeyValuePair<string, string> item in ResultDict)
            {
                this._Log.WriteLine("PdmAction.ProcessResultItemForResponse -> ResultAttributes Entry: '" + item.Key + "' -> '" + item.Value + "'", true);
            }

            string resultSuccessAttrName = "resultSuccess";
            string resultSuccessStr = "";
            // resultSuccess is read before the error messages because its value decides their
            // severity.
            if (ResultDict.ContainsKey(resultSuccessAttrName))
            {
                resultSuccessStr = ResultDict[resultSuccessAttrName];
                this.AddCustomTagToResponseXml(resultSuccessAttrName, resultSuccessStr);
            }
            string infoAttrName = "InfoMessages";
            if (ResultDict.ContainsKey(infoAttrName))
            {
                string InfosStr = ResultDict[infoAttrName];
                List<string> InfoList = this._ArasUtilObj.StringToList(InfosStr, "|");
                foreach (string Info in InfoList)
                {
                    if (!string.IsNullOrEmpty(Info))
                        this.AddMessageToUser(Info);
                }
            }
            string warningAttrName = "WarningMessages";
            if (ResultDict.ContainsKey(warningAttrName))
            {
                string warningsStr = ResultDict[warningAttrName];
                List<string> warningList = this._ArasUtilObj.StringToList(warningsStr, "|");
                foreach (string warning in warningList)
                {
                    if (!string.IsNullOrEmpty(warning))
                        this.AddMessageToUser(warning, Base.MessageType.Warning);
                }
            }
            string errorAttrName = "ErrorMessages";
            if (ResultDict.ContainsKey(errorAttrName))
            {
                string errorsStr = ResultDict[errorAttrName];
                List<string> errorList = this._ArasUtilObj.StringToList(errorsStr, "|");
                Base.MessageType msgType = Base.MessageType.Error;
                // For example, resultSuccess "true" with ErrorMessages "a|b" gives two warnings;
                // any other value gives two errors.
                if (resultSuccessStr == "true")
                {
                    msgType = Base.MessageType.Warning;
                }
                foreach (string error in errorList)
                {
                    if (!string.IsNullOrEmpty(error))
                    {
                        this.AddMessageToUser(error, msgType);
                    }
                }
            }
            string partNumberInfoAttrName = "partNumberInfo";
            if (ResultDict.ContainsKey(partNumberInfoAttrName))
            {
                string partNumberInfoStr = ResultDict[partNumberInfoAttrName];
                this.AddCustomTagToResponseXml(partNumberInfoAttrName, partNumberInfoStr);
            }
            string fileNameInfoAttrName = "fileNameInfo";
            if (ResultDict.ContainsKey(fileNameInfoAttrName))
            {
                string fileNameInfoStr = ResultDict[fileNameInfoAttrName];
                this.AddCustomTagToResponseXml(fileNameInfoAttrName, fileNameInfoStr);
            }
            string internalInfoAttrName = "InternalInfoDict";
            if (ResultDict.ContainsKey(internalInfoAttrName))
            {
                string internalInfoStr = ResultDict[internalInfoAttrName];
                this.AddCustomTagToResponseXml(internalInfoAttrName, internalInfoStr);
            }
        }
        /// <summary>
        /// Builds one AML document that updates the parent with a relationship element per child.
        /// An existing relation is updated by id; a missing one is added with its related item
        /// fetched by type and id, plus the external owner attribute. Each instance is added as a
        /// nested relationship whose name, matrix and description are XML-escaped. A name already
        /// present on an existing relation aborts the whole batch and returns null.
        /// </summary>
        private string CreateAddInstancesAml(Base.PdmObject ParentPartPdmObj, ref IDictionary<string, List<ChildPartInstanceInfo>> Relations, ref IDictionary<string, Base.ExpandTarget> ExpandTargets)
        {
            using (var tt = new Base.TimeTrace("PdmAction.CreateAddInstancesAml", this._PdmSessionInfoObj))
            {
                this._Log.WriteLine("PdmAction.CreateAddInstancesAml", true);
                StringBuilder sb = new StringBuilder();
                // The outer update addresses the parent by its own type and id, so all nested adds
                // are made in one server call.
                sb.AppendFormat("<AML><Item type=\"{0}\" id=\"{1}\" action=\"update\"><Relationships>",
                                ParentPartPdmObj.InternalItem.getType(),
                                ParentPartPdmObj.InternalItem.getID());


                foreach (KeyValuePair<string, List<ChildPartInstanceInfo>> RelationInfo in Relations)
                {
                    // Children with no instances left, for example those already created through
                    // CreateInstance with a single instance, produce no element.
                    if (RelationInfo.Value.Count == 0)
                    {
                        continue;
                    }
                    string RelationType = null;
                    Base.ExpandTarget CurrentExpandTarget = null;
                    // An existing relation is updated in place, and its main class decides the
                    // instance type used below.
                    if (ExpandTargets.ContainsKey(RelationInfo.Key))
                    {
                        CurrentExpandTarget = ExpandTargets[RelationInfo.Key];
                        RelationType = CurrentExpandTarget.PdmRels[0].GetPdmMainClass();
                        string CurrentLockStatus = CurrentExpandTarget.PdmRels[0].InternalItem.getLockStatus();
                        string action = "update";
                        sb.AppendFormat("<Item type=\"{0}\" id=\"{1}\" action=\"{2}\">",
                                        RelationType,
                                        CurrentExpandTarget.PdmRels[0].InternalItem.getID(),
                                        action);
                    }
                    else
                    {
                        if (RelationInfo.Value.Count < 1)
                        {
                            continue;
                        }
                        this._Log.WriteLine("part-to-part relation does not exist yet.", true);
                        ChildPartInstanceInfo InstInfoObj = RelationInfo.Value[0];
                        string relationAttributeName = null;

                        // New BOM relations also get a classification element set to the BOM
                        // structure subclass; CAD structure relations get none.
                        if (this.UseBomPartStruc(false, false))
                        {
                            RelationType = GetSessionInfo().GetArasBomPartStructMainClass();
                            relationAttributeName = GetSessionInfo().GetArasBomPartStructSubClass();
                        }

                        else
                        {
                            RelationType = this._PdmSessionInfoObj.GetCadDocStructMainClass();
                        }

                        string externalOwnerAttr = this._PdmSessionInfoObj.GetExternalOwnerAttrName();
                        string externalOwnerAttrValue = this._PdmSessionInfoObj.GetExternalOwnerAttrValue();
                        if (string.IsNullOrEmpty(relationAttributeName))
                        {
                            // No relAttrNam needed to verify which structure is used
                            sb.AppendFormat("<Item type=\"{0}\" action=\"add\">",
                                            RelationType);
                        }
                        else
                        {
                            sb.AppendFormat("<Item type=\"{0}\" action=\"add\"><classification>{1}</classification>",
                                            RelationType,
                                            relationAttributeName);
                        }
                        // The child id is escaped before it goes into the id attribute; the
                        // child's main class supplies the related item type.
                        sb.AppendFormat("<related_id><Item type=\"{0}\" id=\"{1}\" action=\"get\" /></related_id>" +
                                      "<" + externalOwnerAttr +">" + externalOwnerAttrValue + "</" + externalOwnerAttr  + ">",
                                        this._PdmNodeUtilObj.GetPdmMainClass(InstInfoObj.ChildPartType),
                                        System.Security.SecurityElement.Escape(InstInfoObj.ChildPartId));
                    }
                    string InstanceRelationType = this._PdmSessionInfoObj.GetArasBomInstanceType();
                    string InstanceRelationInstanceName = this._PdmSessionInfoObj.GetBomInstNameAttr();
                    string InstanceRelationMatrix = this._PdmSessionInfoObj.GetBomInstTrafoAttr();
                    string InstanceRelationInstanceDesc = this._PdmSessionInfoObj.GetBomInstDescAttr();
                    // Instance type and attribute names default to BOM and switch to CAD whenever
                    // the relation type is not the BOM structure class.
                    if (RelationType != this._PdmSessionInfoObj.GetArasBomPartStructMainClass())
                    {
                        InstanceRelationType = this._PdmSessionInfoObj.GetArasCadInstanceType();
                        InstanceRelationInstanceName = this._PdmSessionInfoObj.GetCadInstNameAttr();
                        InstanceRelationMatrix = this._PdmSessionInfoObj.GetCadInstTrafoAttr();
                        InstanceRelationInstanceDesc = this._PdmSessionInfoObj.GetCadInstDescAttr();
                    }
                    sb.Append("<Relationships>");
                    List<string> instanceList = new List<string>();
                    foreach (ChildPartInstanceInfo InstInfoObj in RelationInfo.Value)
                    {
                        // Only existing relations are checked for duplicate names; a duplicate
                        // clears the whole AML string, not just this instance.
                        if ((CurrentExpandTarget != null) && CurrentExpandTarget.PdmRels[0].InstanceRelationDict.ContainsKey(InstInfoObj.InstanceName))
                        {
                            this._UserMessages.Add(new Base.UserMessage("Instance '" + InstInfoObj.InstanceName + "' already exists.", Base.MessageType.Error));
                            return null;
                        }
                        sb.AppendFormat("<Item type=\"{0}\" action=\"add\" >", InstanceRelationType);
                        // SecurityElement.Escape replaces the five XML special characters, so
                        // names such as "A&B" stay valid inside the element.
                        sb.AppendFormat("<{0}>{1}</{0}>", InstanceRelationInstanceName, System.Security.SecurityElement.Escape(InstInfoObj.InstanceName));
                        sb.AppendFormat("<{0}>{1}</{0}>", InstanceRelationMatrix, System.Security.SecurityElement.Escape(InstInfoObj.TrafoMatrix));
                        sb.AppendFormat("<{0}>{1}</{0}>", InstanceRelationInstanceDesc, System.Security.SecurityElement.Escape(InstInfoObj.InstanceDescription));

                        sb.Append("</Item>");
                    }
                    sb.Append("</Relationships>");
                    sb.Append("</Item>");

                }
                // The AML is closed even when no child added an element, so an empty Relationships
                // block is returned rather than null.
                sb.Append("</Relationships></Item></AML>");
                this._Log.WriteLine(sb.ToString(), true);
                return sb.ToString();
            }
        }
        /// <summary>
        /// Updates the multishape info on the context part named in the deleted element's
        /// properties. The stored info string is parsed, the deleted instances are removed from it,
        /// and the result is written back. Multishape parts that end up unused lose their CAD file
        /// relationships on the context CAD document.
        /// </summary>
        private void RemoveMultishapeFromContext(Base.PdmObject ParentPartPdmObj, XmlElement DeleteXmlElem, string[] InstanceNamesToDelete)
        {
            string contextPartKey = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmKey\"]");
            string contextPartNumber = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPartNumber\"]");
            string contextPartClass = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmClass\"]");
            string contextPartMainClass = this._PdmNodeUtilObj.GetPdmMainClass(contextPartClass);
            Item contextPart = this._Innovator.getItemById(contextPartMainClass, contextPartKey);
            // The context part must exist; CheckItem stops the cleanup with the given text
            // otherwise.
            this._ArasUtilObj.CheckItem(contextPart, "Object of type '" + contextPartMainClass + "' does not exist.");

            string multishapeInfoAttr = this._PdmSessionInfoObj.GetSessionInfoAttribute("MultishapeInfoAttr");
            string currentMsInfo = contextPart.getProperty(multishapeInfoAttr, "");


            // With no multishape info stored, there is nothing to change and no CAD file is
            // touched.
            if (!string.IsNullOrEmpty(currentMsInfo))
            {
                string currentInstanceName = ParentPartPdmObj.GetPdmAttrVal(this._PdmSessionInfoObj.GetBomPartNumberAttr());
                // The change counts as interactive when the parent's BOM part number equals the
                // context part number given by the client.
                bool MultiShapeInteractivlyChange = (currentInstanceName == contextPartNumber);

                MultishapeInfo currentMsInfoDataStructure = MultishapeInfo.MultishapeStringToDataStructure(this._PdmSessionInfoObj, currentMsInfo, "IN", ref this._Log);

                IList<string> UnusedMultishapeParts;
                // DeleteInstances also reports, through the out list, which multishape parts no
                // instance uses any more.
                currentMsInfoDataStructure.DeleteInstances(currentInstanceName, InstanceNamesToDelete, MultiShapeInteractivlyChange, out UnusedMultishapeParts);

                string newPwbInfoString = currentMsInfoDataStructure.ToString("", true, "");
                contextPart.setProperty(multishapeInfoAttr, newPwbInfoString);
                // The rewritten info string is saved with an update action on the context part,
                // and a failed apply stops the method.
                contextPart.setAction("update");
                Item contextUpdateResult = contextPart.apply();
                this._ArasUtilObj.CheckItem(contextUpdateResult, "Failed to update multishape info of " + contextPartNumber);

                if (UnusedMultishapeParts.Count > 0)
                {
                    // delete CATFile association
                    string cadPdmKey = this._XmlUtilObj.GetNodeValueByXPath(DeleteXmlElem, this._PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\"Multishape_ContextPdmKeyOnCad\"]");

                    // CAD file cleanup needs the context's CAD key; without it the unused parts
                    // keep their CAD file relationships.
                    if (!string.IsNullOrEmpty(cadPdmKey))
                    {
                        string cadFilesRel = this._PdmSessionInfoObj.GetCadFilesRelatedItemAttr();
                        Item cadPdmItem = this._Innovator.newItem(this._PdmSessionInfoObj.GetCadFilesRelationAttribute(), "get");
                        // The select pulls the related CAD file item in full, so its filename can
                        // be read from the same result.
                        cadPdmItem.setAttribute("select", cadFilesRel + "(*)");
                        cadPdmItem.setProperty("source_id", cadPdmKey);
                        Item relatedCadFilesItem = cadPdmItem.apply();
                        this._ArasUtilObj.CheckItem(relatedCadFilesItem, "Failed to get CADFiles of " + contextPartNumber);

                        List<string> fileNames = new List<string>();
                        List<string> fileIds = new List<string>();
                        // Several relationships come back as a collection and are read by index; a
                        // single one is read directly.
                        if (relatedCadFilesItem.isCollection())
                        {
                            for (int i = 0; i < relatedCadFilesItem.getItemCount(); i++)
                            {
                                Item childRelationItem = relatedCadFilesItem.getItemByIndex(i);
                                this._ArasUtilObj.CheckItem(childRelationItem);
                                Item cadItem = childRelationItem.getPropertyItem(cadFilesRel);
                                fileNames.Add(cadItem.getProperty("filename"));
                                fileIds.Add(childRelationItem.getID());
                            }
                        }
                        else
                        {
                            Item cadItem = relatedCadFilesItem.getPropertyItem(cadFilesRel);
                            fileNames.Add(cadItem.getProperty("filename"));
                            fileIds.Add(relatedCadFilesItem.getID());
                        }

                        List<string> cadIdsToRemove = new List<string>();
                        // fileNames and fileIds were filled in step, so the same index pairs each
                        // filename with its relationship id.
                        for (int i = 0; i < fileNames.Count; i++)
                        {
                            if (UnusedMultishapeParts.Contains(fileNames[i]))
                            {
                                cadIdsToRemove.Add(fileIds[i]);
                            }
                        }

                        string cadFileRelType = this._PdmSessionInfoObj.GetCadFilesRelationAttribute();
                        string deleteCadFilesRelationAmlStr = "<AML><Item id='{0}' type='{1}' action='delete' /></AML>";
                        // Each matching relationship is deleted with its own AML call; the
                        // response is logged and checked, so the first failure stops the loop.
                        foreach (string removeCadId in cadIdsToRemove)
                        {
                            string amlString = string.Format(deleteCadFilesRelationAmlStr, removeCadId, cadFileRelType);
                            this._Log.WriteLine("DeleteCadFilesRelation -> AmlString:", true);
                            this._Log.WriteLine(amlString, true);
                            Item ApplyResult = this._Innovator.applyAML(amlString);
                            if (ApplyResult != null && ApplyResult.node != null)
                            {
                                this._Log.WriteLine("DeleteCadFilesRelation->Response:'" + ApplyResult.node.OuterXml + "'", true);
                            }
                            this._ArasUtilObj.CheckItem(ApplyResult, "DeleteCadFilesRelation");
                        }
                    }
                }
            }
        }
    }
}

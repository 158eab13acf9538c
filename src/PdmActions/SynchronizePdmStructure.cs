/*
 * Synchronizes the PDM structure held in Aras with a CAD structure that the client sends in the
 * request XML, and builds the response XML the client reads back. The constructor parses the
 * request attributes. CreateResponse then drives one pass: an optional server-side check, a cancel
 * check, the main node through MainPsnNodeSync, and then either the BOM path, which expands
 * auxiliary part and drawing documents, or the non-BOM path, which creates, moves or deletes child
 * structure relations. Design tables and a post-processing hook follow. The node objects receive
 * the affected-object list, the relation cache, the ref file node set, the pending messages and
 * the transaction state by ref, and CreateResponse writes all of them out at the end.
 * SetTransactionState keeps a recorded failure, and WriteResponseXml writes the final state as a
 * status string.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbArasCommon;
using MessageType = PwbServerAddin.Base.MessageType;

namespace PdmActions {
    /// <summary>
    /// This business logic synchronizes the PDM structure of a given Part-Item to the structure in CAD.
    /// </summary>
    internal class SynchronizePdmStructure : PdmAction {
        /// <summary>
        /// Shared with every node object by ref, so they can change it directly. Here it is mostly
        /// changed through SetTransactionState and read through GetTransactionState, and
        /// AddTransactionStatusToResponse turns its final value into the status text the client
        /// receives.
        /// </summary>
        private ModeF2 _TransactionState;
        /// <summary>
        /// The sync string passed to every Process call of the main, child and auxiliary nodes. It
        /// holds either the whole information attribute or its first '|' field.
        /// </summary>
        private readonly string _SyncPdmInfo;
        /// <summary>
        /// Set only from the four-field form of the information attribute and false otherwise. It
        /// is passed to the main and child Process calls, while auxiliary nodes always get false
        /// instead.
        /// </summary>
        private readonly bool _DeleteInstancesWhenDeletingRoot;
        /// <summary>
        /// Also set only from the four-field form. Every Process call in this class receives it,
        /// including the calls for auxiliary documents.
        /// </summary>
        private readonly bool _PartPdmProtectionOverridden;
        /// <summary>
        /// Raw value of the CheckPostProcUpdate request attribute. An empty value skips the
        /// server-side check in CreateResponse; a non-empty one is passed unchanged to the
        /// configured method as its input string.
        /// </summary>
        private readonly string _CheckPostProcUpdate;
        /// <summary>
        /// Node objects append the PDM objects they create or change through the ref parameter.
        /// CreateResponse uses the list for the post-processing hook, for saving flexible item info
        /// and for the response. ProcessAuxiliaryCadDocuments removes an object again when its
        /// relation could not be made.
        /// </summary>
        private List<PdmObject2> _ListOfAffectedPdmObjs = new List<PdmObject2>();
        /// <summary>
        /// Relation cache keyed by relation item ID. Code here and in the node objects adds or
        /// replaces entries, and every value becomes a node in the response, so a relation touched
        /// twice appears once, in its latest form.
        /// </summary>
        private IDictionary<string, PdmRelation> _CadInstanceAndCorrInfo = new Dictionary<string, PdmRelation>();
        /// <summary>
        /// Relation IDs reported by design table managers. They are written as relationToDelete
        /// tags only after WriteResponseXml, so they follow the transaction status element in the
        /// response.
        /// </summary>
        private readonly List<string> lRelationToDelete = new List<string>();
        /// <summary>
        /// Ref file nodes gathered by the node objects. Design table managers are attached to them
        /// by key, and AddRefCadFileNodesToResponse writes each one into the response container.
        /// </summary>
        private HashSet<RefCadFileNodeForSync> RelObjs = new HashSet<RefCadFileNodeForSync>();
        /// <summary>
        /// Attribute of business logic method call indicating whether included prt files should be "moved" to current
        /// generation or not. Only to be used for debugging purposes. Defaults to true.
        /// </summary>
        private readonly string MoveRelsToCurrentAttrName = "MoveRelsToCurrent";
        /// <summary>
        /// Indicating whether included prt files should be "moved" to current generation or not. Only to be used for
        /// debugging purposes. Defaults to true.
        /// </summary>
        private readonly bool _MoveRelsToCurrent = true;
        /// <summary>
        /// Name of the request attribute whose value becomes _CheckPostProcUpdate.
        /// </summary>
        private readonly string CheckPostProcUpdateAttrName = "CheckPostProcUpdate";

        /// <summary>
        /// Parses the request attributes into the read-only fields before any processing. It relies
        /// on RequestElement, SessionInfo and LogWriter being available once the base constructor
        /// has run, since all three are used here.
        /// </summary>
        public SynchronizePdmStructure(Innovator arasInnovator, XmlElement xmlElem,
            PdmSessionInfo actConf, ref TempFileWriter tempFileWriter)
            : base(arasInnovator, xmlElem, actConf, ref tempFileWriter) {
            // GetAttribute yields an empty string for a missing attribute. A missing value
            // therefore takes the plain branch, and _SyncPdmInfo becomes empty.
            string syncPdmInfoXmlString = RequestElement.GetAttribute("information");
            LogWriter.WriteLine("SynchronizePdmStructure.SynchronizePdmStructure -> SyncPdmInfo:'" + syncPdmInfoXmlString + "'", true);

            // The information attribute is either a plain sync string or four '|'-separated
            // fields: sync info, delete-instances-with-root flag, the session's
            // UseBomPartStructure value, and the part protection override flag. Any other field
            // count is rejected. For example, "X|true|false|false" sets the root-delete flag true,
            // UseBomPartStructure false and the override false.
            if (syncPdmInfoXmlString.Contains("|")) {
                string[] contSplit = syncPdmInfoXmlString.Split('|');
                int contSplitLength = contSplit.Length;
                // A value such as "X|true" splits into two fields and throws here, before the
                // session's UseBomPartStructure has been changed.
                if (contSplitLength != 4) { throw new PwbResponseBuildException("SynchronizePdmStructure.SynchronizePdmStructure -> ArrayLength == " + contSplitLength +
                    " != 4 !"); }
                _SyncPdmInfo = contSplit[0];
                // Only the exact lowercase text "true" sets the flag; "True" or "1" leave it
                // false.
                _DeleteInstancesWhenDeletingRoot = contSplit[1] == "true";
                string xmlString = contSplit[2];
                // The third field sets the session's UseBomPartStructure before any node is
                // processed, so later lookups can see it.
                SessionInfo.SetUseBomPartStructure(xmlString);
                _PartPdmProtectionOverridden = contSplit[3] == "true";
            }
            else {
                // In the plain form both flags keep their default false, and the session's
                // UseBomPartStructure is left as it was.
                _SyncPdmInfo = syncPdmInfoXmlString;
            }

            string MoveRelsToCurrentStr = RequestElement.GetAttribute(MoveRelsToCurrentAttrName);
            LogWriter.WriteLine("SynchronizePdmStructure.SynchronizePdmStructure -> MoveRelsToCurrentStr:'" + MoveRelsToCurrentStr + "'", true);
            // Only the exact text "false" turns the move off. An empty, missing or any other value
            // keeps the default true.
            if (!String.IsNullOrEmpty(MoveRelsToCurrentStr)) {
                if (MoveRelsToCurrentStr == "false") { _MoveRelsToCurrent = false; }
            }
            _CheckPostProcUpdate = RequestElement.GetAttribute(CheckPostProcUpdateAttrName);
            // When claiming as a new generation is enabled, the OBIDs of the file nodes in the
            // request are handed to the session while the action is still being built, before
            // CreateResponse runs.
            if (SessionInfo.IsClaimAsNewGenerationEnabled()) {
                SaveCadPdmNodesInSession();
            }
        }

        /// <summary>
        /// Runs the session-configured server method with the attribute string under the key
        /// InputAttrXmlString. A non-empty result text is shown to the user as information and the
        /// check passes; an empty result also passes. Any exception, including one raised by
        /// RequireItem on the result, is logged and shown as a warning, and the check fails.
        /// CreateResponse turns that failure into the CHECK_FAILED status.
        /// </summary>
        private bool CheckPostProcUpdate(string checkPostProcUpdateStr) {
            LogWriter.WriteLine("SynchronizePdmStructure.CheckPostProcUpdate -> CheckPostProcUpdateStr:'" + checkPostProcUpdateStr + "'", true);
            IDictionary<string, string> inputDict = new Dictionary<string, string>();
            inputDict.Add("InputAttrXmlString", checkPostProcUpdateStr);
            try {
                PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
                Item methodResult = pdmNodeUtil.CallCustomServerMethodWithInputDict(Innovator, SessionInfo, LogWriter, ArasHelper, SessionInfo.GetCheckPostProcUpdate(), inputDict);
                ArasHelper.RequireItem(methodResult);
                string resultStr = methodResult.getResult();
                if (!string.IsNullOrEmpty(resultStr)) {
                    ShowMessage(resultStr, MessageType.Information);
                }
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.CheckPostProcUpdate -> caught exception:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
                ShowMessage(e.Message, MessageType.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the OBID texts of the main file node and of every auxiliary file node in the
        /// request. The session then retrieves and saves flexible item info for them under the
        /// action name. The createNewVersion attribute of the main node is only logged.
        /// </summary>
        private void SaveCadPdmNodesInSession() {
            List<string> cadNodeIds = new List<string>();

            // main node
            string mainNodeXpath = "mainPsnNodeForSync/filePdmNodeForSync";
            XmlElement filePdmNodeForSyncXmlElem = RequestElement.SelectSingleNode(mainNodeXpath) as XmlElement;
            if (filePdmNodeForSyncXmlElem != null) {
                string createNewVersion = filePdmNodeForSyncXmlElem.GetAttribute("createNewVersion");
                LogWriter.WriteLine("SynchronizePdmStructure.SaveCadPdmNodesInSession -> CreateNewVersionValue:'" + createNewVersion + "'", true);
            }
            XmlNode pdmNode_Id0 = RequestElement.SelectSingleNode(mainNodeXpath + "/pdmNode/a[@name='OBID']");
            // A missing OBID element, or one with empty text, is skipped, so the list can be
            // empty; it is handed to the session either way.
            if (pdmNode_Id0 != null && !String.IsNullOrEmpty(pdmNode_Id0.InnerText)) { cadNodeIds.Add(pdmNode_Id0.InnerText); }

            // aux nodes
            string auxNodesXpath = "auxPsnNodesForSync/auxPsnNodeForSync/filePdmNodeForSync";
            // Aux nodes are added in document order after the main node, so the main OBID, when
            // present, is first in the list.
            foreach (XmlNode fileNode in RequestElement.SelectNodes(auxNodesXpath + "/pdmNode/a[@name='OBID']")) {
                if (fileNode != null && !String.IsNullOrEmpty(fileNode.InnerText)) { cadNodeIds.Add(fileNode.InnerText); }
            }

            SessionInfo.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure", SessionInfo.GetFileTypeAttrValue(), cadNodeIds);
        }

        /// <summary>
        /// Builds the whole response in one pass. Each of the three exits (a failed check, a cancel
        /// and the normal end) calls WriteResponseXml exactly once. The ref file node container,
        /// the messages and the status element therefore appear once per response.
        /// </summary>
        public override ResponseStringInfo CreateResponse() {
            LogWriter.WriteLine("SynchronizePdmStructure.PerformAction", true);

            // Because of short-circuit evaluation, the server method only runs when both the
            // request attribute and the session's method name are non-empty. If either is empty
            // the check counts as passed and processing goes on.
            if (!String.IsNullOrEmpty(_CheckPostProcUpdate) && !String.IsNullOrEmpty(SessionInfo.GetCheckPostProcUpdate()) &&
                !CheckPostProcUpdate(_CheckPostProcUpdate)) {
                // A failed check sets the state that AddTransactionStatusToResponse writes as
                // CHECK_FAILED. The method returns before the trace scope is opened, so no node is
                // processed.
                SetTransactionState(ModeF2.Sixth);
                WriteResponseXml();
                return ResponseFunction;
            }

            using (TraceScope opEntry = new TraceScope("SynchronizePdmStructure.PerformAction", SessionInfo, true)) {
                // Fourth is written as WORKING. Near the end it becomes First, written as
                // SUCCEEDED, only if nothing changed it in the meantime.
                SetTransactionState(ModeF2.Fourth);

                XmlElement dialogFromUserXml = XmlQuery.FindFirstChild(RequestElement, "dialogFromUser");
                // Only a dialogFromUser child whose pdmInfo is exactly TRANSACTION_CANCELLED marks
                // the request as cancelled.
                if (dialogFromUserXml != null && dialogFromUserXml.GetAttribute("pdmInfo") == "TRANSACTION_CANCELLED") {
                    SetTransactionState(ModeF2.Fifth);
                }
                // The state is read back instead of trusting the branch above, because
                // SetTransactionState ignores Fifth when a failure or timeout is already recorded.
                // In that case processing continues.
                if (GetTransactionState() == ModeF2.Fifth) {
                    // CancelTransaction adds a warning and writes the response; the request is not
                    // processed any further.
                    CancelTransaction();
                    return ResponseFunction;
                }

                string partNumber = XmlQuery.GetElementValue(RequestElement, "partNumber");
                string fromTemplate = XmlQuery.GetElementValue(RequestElement, "fromTemplate");
                // The external owner is stored in the session before any node object is built, so
                // node processing can read it.
                SessionInfo.SetExternalOwnerAttrValue(XmlQuery.GetElementValue(RequestElement, "external_owner"));
                LogWriter.WriteLine("-> PartNumber: '" + partNumber + "'", true);
                // This message heads the pending messages. WriteResponseXml later turns all
                // pending messages into response content.
                PendingMessages.Add(new TypedMessage("Part Number '" + partNumber + "': ", MessageType.Information));

                XmlElement mainPsnNodeForSyncXmlElem = XmlQuery.FindFirstChild(RequestElement, "mainPsnNodeForSync");

                opEntry.WriteMessage("after first request processing");
                // The main node receives the shared collections and the transaction state by ref.
                // Everything it creates therefore lands in the same lists that the child and
                // auxiliary nodes fill later.
                MainPsnNodeSync MainPsnNodeObj = new MainPsnNodeSync(Innovator, GetSessionInfo2(),
                    mainPsnNodeForSyncXmlElem, partNumber, fromTemplate,
                    ref ResponseElement, ref _ListOfAffectedPdmObjs,
                    ref _CadInstanceAndCorrInfo, ref RelObjs, ref PendingMessages,
                    ref _TransactionState, ref LogWriter);
                opEntry.WriteMessage("after MainStrucPsnNodeForSync constructor");
                // Process must run before the child and auxiliary steps, which read the main
                // node's file and part nodes and its IsBom and GetIsPartSynced results.
                MainPsnNodeObj.Process(_SyncPdmInfo, _DeleteInstancesWhenDeletingRoot, _PartPdmProtectionOverridden);
                opEntry.WriteMessage("after MainPsnNodeObj.Process");
                string auxNodesXpath = "auxPsnNodesForSync";
                string auxNodeName = "auxPsnNodeForSync";
                string surplusAuxNodeName = "surplusAuxPsnNodeForSync";
                List<ChildStructurePsnNodeForSync> lAuxPsnNode = new List<ChildStructurePsnNodeForSync>();
                List<ChildStructurePsnNodeForSync> lAuxPsnNode_II = new List<ChildStructurePsnNodeForSync>();
                List<ChildStructurePsnNodeForSync> ListOfSortedChildNodes = new List<ChildStructurePsnNodeForSync>();
                string auxDrwNodesXpath = "auxDrwNodesForSync";
                string auxDrwNodeName = "auxDrwNodeForSync";
                bool isBom = SessionInfo.IsUseBomPartStructure();
                // The main node's view of BOM mode wins over the session setting. For example,
                // with the session set to BOM but the main node reporting false, isBom becomes
                // false and the non-BOM child path runs.
                if (isBom != MainPsnNodeObj.IsBom()) {
                    isBom = MainPsnNodeObj.IsBom();
                    LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> GetSessionInfo().UseBomPartStructure() and MainPsnNodeObj.IsBOM() is not equal ('" + SessionInfo.IsUseBomPartStructure() + "' <-> '" + MainPsnNodeObj.IsBom() + "', set 'IsBom' to '" + isBom + "'", true);
                }
                opEntry.WriteMessage("before aux/child node processing");
                // In BOM mode, auxiliary part nodes are processed first without a template, and
                // drawing nodes second with the request's fromTemplate. The two result lists go
                // into separate response containers.
                if (isBom) {
                    // Expand PSN CATPart
                    lAuxPsnNode = ProcessAuxiliaryCadDocuments(_SyncPdmInfo, MainPsnNodeObj, auxNodesXpath, auxNodeName,
                        null);
                    opEntry.WriteMessage("after ProcessAuxiliaryCadDocuments (PSN nodes) (BOM)");
                    // Expand DRW CATDrawing
                    lAuxPsnNode_II = ProcessAuxiliaryCadDocuments(_SyncPdmInfo, MainPsnNodeObj,
                        auxDrwNodesXpath, auxDrwNodeName, fromTemplate);
                    opEntry.WriteMessage("after ProcessAuxiliaryCadDocuments (Drw nodes) (BOM)");
                }
                else {
                    // The PdmClass of the main file node decides whether the main document counts
                    // as a drawing.
                    string mainPdmClass = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().PdmClass();
                    // For a drawing main document, no child structure is synchronised and
                    // ListOfSortedChildNodes stays empty.
                    if (!SessionInfo.IsCatDrawingType(mainPdmClass)) {
                        // Only the returned list, which holds the children not deleted in CAD,
                        // feeds the design table, post-processing and response steps later on.
                        ListOfSortedChildNodes = ProcessChildCadDocuments(MainPsnNodeObj, auxNodesXpath, auxNodeName);
                        opEntry.WriteMessage("after ProcessChildCadDocuments (non-BOM)");
                        // Clean up surplus structure relations.
                        if (SessionInfo.IsDeleteNotLoadedInstances()) {
                            // Surplus children are processed after the regular ones and return
                            // nothing, so they never reach the response containers.
                            ProcessSurplusChildCadDocuments(MainPsnNodeObj, auxNodesXpath, surplusAuxNodeName);
                            opEntry.WriteMessage("after ProcessSurplusChildCadDocuments (non-BOM)");
                        }
                    }
                }
                opEntry.WriteMessage("after aux/child node processing");

                // The RefFileNodesAttr value names the request element that holds design table
                // documents, and RefFileNodeAttr names each document element. The same
                // RefFileNodesAttr also names the response container for ref file nodes.
                string designTablePartNumbers = SessionInfo.GetRefFileNodesAttr();
                string childDocumentCats = SessionInfo.GetRefFileNodeAttr();
                if (SessionInfo.IsUseDesignTables()) {
                    List<PdmRelation> listPdmRelations = new List<PdmRelation>();
                    IDictionary<string, List<DesignTableMgrForSync>> dictDesignTableChildren = null;
                    dictDesignTableChildren = ProcessedDesignTableDocuments(MainPsnNodeObj, ListOfSortedChildNodes,
                        designTablePartNumbers, childDocumentCats, ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos(), ref listPdmRelations);
                    // Each ref file node whose PdmKey2 matches a part number key gets every design
                    // table manager registered under that key. Nodes without a match keep whatever
                    // they had.
                    if (dictDesignTableChildren != null && dictDesignTableChildren.Count > 0) {
                        foreach (RefCadFileNodeForSync aChgObj in RelObjs) {
                            if (dictDesignTableChildren.ContainsKey(aChgObj.PdmKey2())) {
                                aChgObj.SetDesignTableMgrs(dictDesignTableChildren[aChgObj.PdmKey2()]);
                            }
                        }
                    }
                    // Relations the managers collected into listPdmRelations are appended directly
                    // to the response, separately from the relation cache.
                    foreach (PdmRelation pdmRelation in listPdmRelations) {
                        ResponseBuilder.AppendNode((PdmNodeBase)pdmRelation, ref ResponseElement);
                    }
                    opEntry.WriteMessage("after design table processing");
                }
                // The main node's state is taken over; a failure set earlier still wins because
                // SetTransactionState refuses to overwrite it.
                SetTransactionState(MainPsnNodeObj.GetSyncSession());

                // Example: if a node object set Second during processing, the main node's state
                // could not overwrite it and this check fails, so the response reports FAILED
                // instead of SUCCEEDED.
                if (GetTransactionState() == ModeF2.Fourth) { SetTransactionState(ModeF2.First); }

                string postProcNewItemMethod = SessionInfo.GetPostProcNewItem();
                // The post-processing hook runs only when IsNullOrEmpty is false for the
                // configured method name.
                if (!ArasHelper.IsNullOrEmpty(postProcNewItemMethod)) {
                    opEntry.WriteMessage("before PostProcNewItemMethod processing");
                    // Only in non-BOM mode does the main file object get the file objects of the
                    // processed children as its expanded objects. A failure here is only logged,
                    // so the hook still runs without them.
                    if (!isBom) {
                        try {
                            List<PdmObject2> listOfPartPdmObjs = new List<PdmObject2>();
                            foreach (ChildStructurePsnNodeForSync childNodeObj in ListOfSortedChildNodes) {
                                listOfPartPdmObjs.Add(((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().GetPdmObject());
                            }
                            ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject().SetExpandedObjects(listOfPartPdmObjs);
                        }
                        catch (Exception e) {
                            LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> caught exception '" + e.Message + "'", true);
                            LogWriter.WriteLine(e.StackTrace, true);
                        }
                    }

                    // Stays empty when the main file node, its PDM object or its current item is
                    // missing. In that case no affected object can match it below.
                    string MainNodeCadItemId = "";
                    PdmNodeForSync mainFileNode = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos();
                    if (mainFileNode != null) {
                        PdmObject2 filePdmObj = mainFileNode.GetPdmObject();
                        if (filePdmObj != null) {
                            Item aCadItem = ((PdmNodeBase)filePdmObj).CurrentItem();
                            if (aCadItem != null) { MainNodeCadItemId = aCadItem.getID(); }
                        }
                    }
                    LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> MainNodeCadItemId:'" + MainNodeCadItemId + "'", true);
                    PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
                    // Objects for which GetStoredDocInfo returns false are skipped. Each of the
                    // others is passed to the hook with its own child info string and part key.
                    foreach (PdmObject2 newlyCreatedPartPdmObj in _ListOfAffectedPdmObjs) {
                        string postProcNodeName;
                        string cadNodeName;
                        bool mapAdditionalAdded;
                        bool mapAdditionalDeleted;
                        if (newlyCreatedPartPdmObj.GetStoredDocInfo(out postProcNodeName, out cadNodeName, out mapAdditionalAdded, out mapAdditionalDeleted)) {
                            string concatenatedChildInfoStr = GetChildNodeInfoString(newlyCreatedPartPdmObj);
                            if (!ArasHelper.IsNullOrEmpty(concatenatedChildInfoStr)) {
                                LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> before post-processing new object:" + ((PdmNodeBase)newlyCreatedPartPdmObj).DescribeDetailed(true) + "': ConcatenatedChildInfoStr:'" + concatenatedChildInfoStr + "'", true);
                            }

                            // partNodePdmKey is filled only when the main part node has status
                            // Third and this object's current item is the main file's current
                            // item. Example: with main file item ID F1 and object item ID F1, the
                            // main part's item ID is passed. For any other object or status an
                            // empty key is passed.
                            string partNodePdmKey = "";
                            PdmNodeForSync mainPartNode = ((StructurePsnNodeForSync)MainPsnNodeObj).GetContext();
                            Item postProcNewItemMethodResult;
                            if (mainPartNode.PdmStatus() == ModeF.Third) {
                                PdmObject2 mainPartPdmObj = mainPartNode.GetPdmObject();
                                if (mainPartPdmObj != null) {
                                    Item mainPartItem = ((PdmNodeBase)mainPartPdmObj).CurrentItem();
                                    if (mainPartItem != null) {
                                        Item newlyCreatedCadItem = ((PdmNodeBase)newlyCreatedPartPdmObj).CurrentItem();
                                        if (newlyCreatedCadItem != null) {
                                            string newlyCreatedCadItemId = newlyCreatedCadItem.getID();
                                            LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> CurrentCadItemId:'" + newlyCreatedCadItemId + "'", true);
                                            // An empty item ID never matches, even when
                                            // MainNodeCadItemId is also empty.
                                            if (newlyCreatedCadItemId != "" && newlyCreatedCadItemId == MainNodeCadItemId) {
                                                partNodePdmKey = mainPartItem.getID();
                                                LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> node fits, setting corresponding part ID '" + partNodePdmKey + "'", true);
                                            }
                                        }
                                    }
                                }
                            }
                            LogWriter.WriteLine("SynchronizePdmStructure.PerformAction -> PartNodePdmKey:'" + partNodePdmKey + "'", true);

                            // The hook's result item is handed to ProcessMethodResultItem together
                            // with the method name, once for each qualifying object.
                            pdmNodeUtil.CallCustomPostProcNewItemMethod(SessionInfo, Innovator, LogWriter, newlyCreatedPartPdmObj, postProcNodeName, mapAdditionalAdded, mapAdditionalDeleted, cadNodeName, concatenatedChildInfoStr, partNodePdmKey, out postProcNewItemMethodResult);
                            ProcessMethodResultItem(postProcNewItemMethod, postProcNewItemMethodResult);
                        }
                    }

                    opEntry.WriteMessage("after PostProcNewItemMethod processing");
                }

                // Flexible item info is saved for the affected objects only when there is at least one.
                if (_ListOfAffectedPdmObjs.Count > 0) {
                    SessionInfo.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure",
                        _ListOfAffectedPdmObjs);
                }

                // Affected objects and every cached relation are appended before the main and
                // child node elements, so they come first in the response.
                AddNewlyCreatedPdmObjsAndRelsToResponseXml();

                opEntry.WriteMessage("after AddNewlyCreatedPdmObjsAndRelsToResponseXml");
                PdmNodeForSync mainPartPdmNode = ((StructurePsnNodeForSync)MainPsnNodeObj).GetContext();
                PdmNodeForSync mainFilePdmNode = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos();
                // When the main part has status Third and the main file is new in this
                // transaction, the part object's flexible item info is saved and the part is
                // returned to the client as well.
                if (mainPartPdmNode != null && mainFilePdmNode != null && mainPartPdmNode.PdmStatus() == ModeF.Third && mainFilePdmNode.PdmStatus() == ModeF.Second) {
                    PdmObject2 mainPartPdmObj = mainPartPdmNode.GetPdmObject();
                    List<PdmObject2> listOfPartPdm = new List<PdmObject2>();
                    listOfPartPdm.Add(mainPartPdmObj);
                    SessionInfo.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure",
                        listOfPartPdm);
                    ResponseBuilder.AppendNode((PdmNodeBase)mainPartPdmObj, ref ResponseElement);
                    opEntry.WriteMessage("after _ResponseFactory.GetXmlElement(PartPdmObj)");
                }
                // Add the (amended) nodes as children of the response XML tag:
                XmlElement mainNode = MainPsnNodeObj.GetResponseXmlElement();
                ResponseElement.AppendChild(mainNode); // These children will be read by the client.
                opEntry.WriteMessage("after MainPsnNodeObj.GetResponseXmlElement");
                // In BOM mode two containers follow: the part container marked with containsLists,
                // and the drawing container without it. Each holds the response elements of the
                // nodes that ProcessAuxiliaryCadDocuments returned.
                if (isBom) {
                    XmlElement psnNode = ResponseDocument.CreateElement(auxNodesXpath);
                    psnNode.SetAttribute("containsLists", "*");
                    ResponseElement.AppendChild(psnNode);
                    foreach (ChildStructurePsnNodeForSync childNode in lAuxPsnNode) {
                        XmlElement childNodeXmlEl = childNode.GetResponseXmlElement();
                        psnNode.AppendChild(childNodeXmlEl);
                    }
                    opEntry.WriteMessage("after appending auxiliary CATPart file nodes to response (BOM)");
                    {
                        XmlElement drwNode = ResponseDocument.CreateElement(auxDrwNodesXpath);
                        ResponseElement.AppendChild(drwNode);
                        foreach (ChildStructurePsnNodeForSync childNode in lAuxPsnNode_II) {
                            XmlElement childNodeXmlEl = childNode.GetResponseXmlElement();
                            drwNode.AppendChild(childNodeXmlEl);
                        }
                        opEntry.WriteMessage("after appending auxiliary CATDrawing file nodes to response (BOM)");
                    }
                }
                else {
                    // In non-BOM mode only the part container is written; for a drawing main
                    // document it stays empty.
                    XmlElement psnNode = ResponseDocument.CreateElement(auxNodesXpath);
                    psnNode.SetAttribute("containsLists", "*");
                    ResponseElement.AppendChild(psnNode);
                    foreach (ChildStructurePsnNodeForSync childNode in ListOfSortedChildNodes) {
                        XmlElement childNodeXmlEl = childNode.GetResponseXmlElement();
                        psnNode.AppendChild(childNodeXmlEl);
                    }
                    opEntry.WriteMessage("after appending auxiliary CATPart file nodes to response (non-BOM)");
                }
                opEntry.WriteMessage("before WriteResponseXml");
                // WriteResponseXml appends the ref file node container, the messages and the
                // status after all node elements.
                WriteResponseXml();
                opEntry.WriteMessage("after WriteResponseXml");

                // These tags come last, after the status, one for each relation ID collected from
                // design tables.
                foreach (string relationToDelete in lRelationToDelete) { AddCustomTagToResponse("relationToDelete", relationToDelete); }
                opEntry.WriteMessage("after adding relationToDelete");
                return ResponseFunction;
            }
        }

        /// <summary>
        /// Returns a concatenated information string from all the child relations of the given object.
        /// </summary>
        private string GetChildNodeInfoString(PdmObject2 newlyCreatedPartPdmObj) {
            // Builds one '@'-joined string with an entry "id|postProcNodeName|added|deleted" for
            // each distinct child that has stored doc info. Example: child A with node name N and
            // added true, and child B with no node name and deleted true, give
            // "A|N|true|false@B|-|false|true". Any exception is logged and the text built so far
            // is returned.
            StringBuilder retStrBuilder = new StringBuilder();
            try {
                // With no child CAD objects the method returns an empty string, and CreateResponse
                // then logs nothing for this object.
                if (newlyCreatedPartPdmObj.EnumerateStaticAttributes().Count > 0) {
                    int noOfChildCadObjs = newlyCreatedPartPdmObj.EnumerateStaticAttributes().Count;
                    // Create a list of relevant child CAD objs 
                    // (only the first occurrence of each item is relevant so any child assembly used twice 
                    //  will only be in the list once)
                    HashSet<string> childCadIds = new HashSet<string>();
                    List<PdmObject2> childItems = new List<PdmObject2>();
                    // Removes duplicates by current item ID while keeping first-seen order.
                    // Example: children with IDs A, B, A give the filtered list A, B.
                    for (int i = 0; i < noOfChildCadObjs; ++i) {
                        PdmObject2 aChildCadObj = newlyCreatedPartPdmObj.EnumerateStaticAttributes()[i];
                        string childCadId = ((PdmNodeBase)aChildCadObj).CurrentItem().getID();
                        if (!childCadIds.Contains(childCadId)) {
                            childCadIds.Add(childCadId);
                            childItems.Add(aChildCadObj);
                        }
                    }

                    LogWriter.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString -> '" + ((PdmNodeBase)newlyCreatedPartPdmObj).DescribeDetailed(true) + "': PdmObj.ListOfDirectChildCadObjs.Count == " + newlyCreatedPartPdmObj.EnumerateStaticAttributes().Count + ", FilteredListOfDirectChildCadObjs.Count == " + childItems.Count, true);

                    int noOfCadChildItems = childItems.Count;
                    for (int childIndex = 0; childIndex < noOfCadChildItems; ++childIndex) {
                        PdmObject2 aChildCadObj = childItems[childIndex];
                        string childItemNumber = ((PdmNodeBase)aChildCadObj).CurrentItem().getID();
                        string postProcNodeName;
                        string cadNodeName;
                        bool mapAdditionalAdded;
                        bool mapAdditionalDeleted;
                        if (aChildCadObj.GetStoredDocInfo(out postProcNodeName, out cadNodeName, out mapAdditionalAdded, out mapAdditionalDeleted)) {
                            // Values for which IsNullOrEmpty is true are written as "-", which
                            // keeps the '|' field count fixed.
                            childItemNumber = StringOrSubstitute(childItemNumber);
                            postProcNodeName = StringOrSubstitute(postProcNodeName);
                            // The two flags are always written as lowercase true or false.
                            string mapAdditionalAddedStr = mapAdditionalAdded ? "true" : "false";
                            string mapAdditionalDeletedStr = mapAdditionalDeleted ? "true" : "false";
                            string anInfoStr = childItemNumber + "|" + postProcNodeName + "|" + mapAdditionalAddedStr + "|" + mapAdditionalDeletedStr;
                            LogWriter.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString -> (" + (childIndex + 1) + "/" + noOfCadChildItems + ") -> " + ((PdmNodeBase)aChildCadObj).DescribeDetailed(true) + "': '" + anInfoStr + "'", true);
                            retStrBuilder.Append(anInfoStr);
                            if (childIndex < noOfCadChildItems - 1) { retStrBuilder.Append("@"); }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString -> caught exception '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }
            return retStrBuilder.ToString();
        }

        /// <summary>
        /// Replaces the value with "-" when IsNullOrEmpty is true; otherwise it is returned
        /// unchanged.
        /// </summary>
        private string StringOrSubstitute(string strOrSubstitute) {
            if (ArasHelper.IsNullOrEmpty(strOrSubstitute)) { strOrSubstitute = "-"; }
            return strOrSubstitute;
        }

        /// <summary>
        /// Handles each document element named childDocumentCats under the element named xpath. For
        /// each one it finds the structure node whose root element equals the document's part
        /// number, lets a new DesignTableMgrForSync process the tables against that node, and
        /// groups the managers by part number. Relation IDs the managers want deleted go into
        /// lRelationToDelete, and relations they build go into pdmList.
        /// </summary>
        private IDictionary<string, List<DesignTableMgrForSync>> ProcessedDesignTableDocuments(MainPsnNodeSync MainPsnNodeObj,
            List<ChildStructurePsnNodeForSync> ListOfSortedChildNodes, string xpath, string
                childDocumentCats, PdmNodeForSync filePdmNode, ref List<PdmRelation> pdmList) {
            IDictionary<string, List<DesignTableMgrForSync>> dictReturn = new Dictionary<string, List<DesignTableMgrForSync>>();
            XmlElement elem = XmlQuery.FindFirstChild(RequestElement, xpath);
            foreach (XmlElement designTableElem in XmlQuery.FindChildElements(elem, childDocumentCats)) {
                StructurePsnNodeForSync aDesignTableChild = null;
                // The part number comes from the psnNode property named by
                // GetPartNumberPwbAttribute, and the session's PdmAttrsToReturn map can replace
                // it. Example: if that map holds P1 to P1-A, the node is looked up and grouped
                // under P1-A.
                string partNo = XmlQuery.GetSingleNodeValue(designTableElem, "psnNode/" + SessionInfo.GetPropertiesTag() + "/a[@name='" + SessionInfo.GetPartNumberPwbAttribute() + "']");
                if (SessionInfo.GetPdmAttrsToReturn().ContainsKey(partNo)) {
                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessedDesignTableDocuments -> item number:'" + partNo + "' -> '" + SessionInfo.GetPdmAttrsToReturn()[partNo] + "'", true);
                    partNo = SessionInfo.GetPdmAttrsToReturn()[partNo];
                }
                // The main node is checked first. If no child matches either, Find yields null and
                // the manager still runs with a null node.
                if (MainPsnNodeObj.GetPsnNode().RootElement().Equals(partNo)) { aDesignTableChild = MainPsnNodeObj; }
                else { aDesignTableChild = ListOfSortedChildNodes.Find(child => child.GetPsnNode().RootElement().Equals(partNo)); }
                DesignTableMgrForSync designTableMgr = new DesignTableMgrForSync(designTableElem, Innovator, GetSessionInfo2(), ref ResponseElement, ref PendingMessages, ref LogWriter);
                List<string> relationsToDelete = new List<string>();
                designTableMgr.ProcessDesignTables(aDesignTableChild, ref _ListOfAffectedPdmObjs, ref _CadInstanceAndCorrInfo, ref relationsToDelete, filePdmNode, ref pdmList);
                // Several documents with the same part number share one list, in request order.
                if (dictReturn.ContainsKey(partNo)) {
                    dictReturn[partNo].Add(designTableMgr);
                }
                else {
                    List<DesignTableMgrForSync> designTableMgrs = new List<DesignTableMgrForSync>();
                    designTableMgrs.Add(designTableMgr);
                    dictReturn.Add(partNo, designTableMgrs);
                }
                lRelationToDelete.AddRange(relationsToDelete);
            }
            return dictReturn;
        }

        /// <summary>
        /// Synchronizes children in non-BOM mode. It orders the child elements and builds one
        /// ChildStructurePsnNodeForSync per element. It then works out which instances point at the
        /// same generation as stored and which at a different one, and processes each CAD file
        /// once. Children deleted in CAD have their instances or relations removed; the others get
        /// their relations created, moved or re-marked. Relations found for removal are queued for
        /// deletion at the end, and only children not deleted in CAD are returned.
        /// </summary>
        private List<ChildStructurePsnNodeForSync> ProcessChildCadDocuments(
            MainPsnNodeSync MainPsnNodeObj, string xpath, string name) {
            XmlElement elem = XmlQuery.FindFirstChild(RequestElement, xpath);
            IList<XmlElement> auxPsnNodes = XmlQuery.FindChildElements(elem, name);
            List<XmlElement> sortedAuxPsnNodes = new List<XmlElement>();
            List<XmlElement> auxPsnNodesWithRelationToBeRemoved = new List<XmlElement>();
            // Elements whose first structRelPdmNodeForSync descendant has pdmStatus TO_BE_DELETED
            // move to the front, keeping their order. The second list holds every other element,
            // despite its name. Example: elements X, Y (TO_BE_DELETED), Z become Y, X, Z.
            foreach (XmlElement auxPsnNode in auxPsnNodes) {
                bool toBeDeleted = false;
                XmlNodeList structRelPdmList = auxPsnNode.GetElementsByTagName("structRelPdmNodeForSync");
                if (structRelPdmList != null && structRelPdmList.Count > 0) {
                    XmlElement structRelPdmXmlEement = structRelPdmList.Item(0) as XmlElement;
                    if (structRelPdmXmlEement != null) {
                        string pdmStatusStr = structRelPdmXmlEement.GetAttribute("pdmStatus");
                        if (!String.IsNullOrEmpty(pdmStatusStr) && pdmStatusStr == "TO_BE_DELETED") { toBeDeleted = true; }
                    }
                }
                if (toBeDeleted) { sortedAuxPsnNodes.Add(auxPsnNode); }
                else { auxPsnNodesWithRelationToBeRemoved.Add(auxPsnNode); }
            }
            sortedAuxPsnNodes.AddRange(auxPsnNodesWithRelationToBeRemoved);

            bool useCadInstance = SessionInfo.IsUseCadInstance();
            IDictionary<string, PdmRelationGroup> dictChildInfo = null;
            // The expanded CAD relations are needed only by DeleteInstances, which receives them
            // by ref. Without CAD instances the dictionary stays null.
            if (useCadInstance) {
                dictChildInfo = ExpandCadRelations(((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject());
            }
            List<ChildStructurePsnNodeForSync> processedChildNodes = new List<ChildStructurePsnNodeForSync>();
            List<ChildStructurePsnNodeForSync> sortedChildNodes = new List<ChildStructurePsnNodeForSync>();
            List<ChildStructurePsnNodeForSync> childNodesToBeAdded = new List<ChildStructurePsnNodeForSync>();
            foreach (XmlElement auxPsnNode in sortedAuxPsnNodes) {
                ChildStructurePsnNodeForSync childNodeObj = new ChildStructurePsnNodeForSync(Innovator, GetSessionInfo2(),
                    auxPsnNode, name, MainPsnNodeObj,
                    ref ResponseElement, ref _ListOfAffectedPdmObjs, ref _CadInstanceAndCorrInfo, ref RelObjs, ref PendingMessages,
                    ref _TransactionState, ref LogWriter);
                // Children whose relation status is the default or Fifth are held back and
                // appended after all others. Relations that already exist are therefore handled
                // before new ones are created.
                if (childNodeObj.GetRelatedPdmObject().PdmStatus() == default(ModeF) || childNodeObj.GetRelatedPdmObject().PdmStatus() == ModeF.Fifth) {
                    childNodesToBeAdded.Add(childNodeObj);
                }
                else {
                    sortedChildNodes.Add(childNodeObj);
                }
                // A child without its own part node borrows the main node's part node, but only
                // when the session uses the BOM part structure.
                if (((StructurePsnNodeForSync)childNodeObj).GetContext() == null && SessionInfo.IsUseBomPartStructure()) {
                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> setting ChildNode.PartPdmNode", true);
                    childNodeObj.SetPartPdmObject(((StructurePsnNodeForSync)MainPsnNodeObj).GetContext());
                }
            }
            sortedChildNodes.AddRange(childNodesToBeAdded);

            HashSet<string> differentInstanceChildNodeIds = new HashSet<string>();
            HashSet<string> sameInstanceChildNodeIds = new HashSet<string>();
            bool relationExpandedAsCurrentOrReleased = false;
            // Only the first child in the reordered list decides whether the comparison below
            // runs. Example: if that child's relation was expanded as Current, the comparison runs
            // for all children, even if later ones were expanded differently.
            if (sortedChildNodes.Count > 0) {
                ChildStructurePsnNodeForSync firstChildNode = sortedChildNodes[0];
                if (firstChildNode.GetRelatedPdmObject() != null) {
                    relationExpandedAsCurrentOrReleased = firstChildNode.GetRelatedPdmObject().PdmInfo() == "Current" || firstChildNode.GetRelatedPdmObject().PdmInfo() == "Released";
                }
            }
            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> RelationExpandedAsCurrentOrReleased:'" + relationExpandedAsCurrentOrReleased + "'", true);
            // Skipped when the BOM part structure is used. Both sets then stay empty, and the move
            // decision below relies only on new versions and a new main file.
            if (!SessionInfo.IsUseBomPartStructure() && relationExpandedAsCurrentOrReleased) {
                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> checking whether 'CAD Structures' relations expanded as 'Current' should be \"moved\" to the latest generation of the child CAD document", true);
                Dictionary<string, string> cadInstancesAsSavedInDb = new Dictionary<string, string>();
                Dictionary<string, string> cadInstancesFromClient = new Dictionary<string, string>();
                GetCadInstanceDictionaries(MainPsnNodeObj, sortedChildNodes, cadInstancesAsSavedInDb, cadInstancesFromClient);
                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CadInstancesAsSavedInDb:", true);
                foreach (KeyValuePair<string, string> pair in cadInstancesAsSavedInDb) {
                    LogWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value + "'", true);
                }
                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CadInstancesFromClient:", true);
                foreach (KeyValuePair<string, string> pair in cadInstancesFromClient) {
                    LogWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value + "'", true);
                }
                // Afterwards, instance names that map to the same right item ID in the database
                // and from the client are in the same-instance set. Names that map to different
                // IDs are in the other set.
                InstancesAreIdentical(cadInstancesFromClient, cadInstancesAsSavedInDb, sameInstanceChildNodeIds, differentInstanceChildNodeIds);
                if (differentInstanceChildNodeIds.Count > 0) {
                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> SameInstanceChildNodeIds, DifferentInstanceChildNodeIds:", true);
                    foreach (string sameInstanceId in sameInstanceChildNodeIds) {
                        LogWriter.WriteLine(" -> same generation (current):'" + sameInstanceId + "'", true);
                    }
                    foreach (string differentInstanceId in differentInstanceChildNodeIds) {
                        LogWriter.WriteLine(" -> different generation (not current):'" + differentInstanceId + "'", true);
                    }
                }
            }

            // Each CAD file name is processed only once. Later children with the same file name
            // copy the status, info, PDM object, ID and new-version flag from the first one, so
            // one file object backs every instance of a file.
            Dictionary<string, ChildStructurePsnNodeForSync> processedByCadPartNumber = new Dictionary<string, ChildStructurePsnNodeForSync>();
            // Tracks the PDM object IDs of existing relations already re-created. Only the first
            // instance of a shared relation then asks CreateChildStrucRelation to remove the old
            // relation.
            HashSet<string> processedPdmObjectIds = new HashSet<string>();
            // Relations of deleted children that could not be matched by instance name, keyed by
            // relation item ID. After the loop they are checked for remaining instances.
            Dictionary<string, PdmRelation> dictFoundRelations = new Dictionary<string, PdmRelation>();
            foreach (ChildStructurePsnNodeForSync childNodeObj in sortedChildNodes) {
                string cadPartNumber = childNodeObj.GetPsnNode().CadFileName();
                if (!processedByCadPartNumber.ContainsKey(cadPartNumber)) {
                    // GetContext() returning true marks a child deleted in CAD. Such children are
                    // not processed, so they are not registered under their file name either.
                    if (!childNodeObj.GetContext()) {
                        // Process runs only for the first non-deleted child of each file name,
                        // with that child's own part dialog attributes.
                        childNodeObj.Process(childNodeObj.GetPartDialogAttributes(), _SyncPdmInfo, _DeleteInstancesWhenDeletingRoot, null, _PartPdmProtectionOverridden);
                        processedByCadPartNumber.Add(cadPartNumber, childNodeObj);
                    }
                }
                else {
                    ChildStructurePsnNodeForSync alreadyProcessedChildNode = processedByCadPartNumber[cadPartNumber];
                    // If either file node is missing, nothing is copied and the child is skipped
                    // entirely, including the relation handling below.
                    if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() == null) {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CAD part number '" + cadPartNumber + "' -> ChildNode.FilePdmNode == null -> continuing !", true);
                        continue;
                    }
                    if (((StructurePsnNodeForSync)alreadyProcessedChildNode).CustomSyncInfos() == null) {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> CAD part number '" + cadPartNumber + "' -> AlreadyProcessedChildNode.FilePdmNode == null -> continuing !", true);
                        continue;
                    }
                    PdmNodeForSync childFileNode = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos();
                    PdmNodeForSync processedFileNode = ((StructurePsnNodeForSync)alreadyProcessedChildNode).CustomSyncInfos();
                    childFileNode.PdmStatus(processedFileNode.PdmStatus());
                    childFileNode.PdmInfo(processedFileNode.PdmInfo());
                    PdmObject2 processedPdmObject = processedFileNode.GetPdmObject();
                    childFileNode.AssignPdmObject(ref processedPdmObject);
                    childFileNode.PdmObjectId(processedFileNode.PdmObjectId());
                    childNodeObj.SetIsPartSynced(alreadyProcessedChildNode.GetIsPartSynced());
                }

                // A child deleted in CAD takes one of these routes. If the main node reports
                // GetIsPartSynced, it gets instance removal with CAD instances or relation
                // deletion without. Otherwise it is deleted through DeleteInstanceRelation without
                // CAD instances, or through DeleteInstances with them.
                if (childNodeObj.GetContext()) {
                    if (MainPsnNodeObj.GetIsPartSynced()) {
                        if (SessionInfo.IsUseCadInstance()) {
                            string instanceName = childNodeObj.GetRelatedPdmObject().CadInstanceName();
                            string rightIdToBeDeleted = childNodeObj.GetRelatedPdmObject().RightNodeId();
                            string supersededRightId = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PrevStepSupersedesValue();
                            // An instance name for which IsNullOrEmpty is true makes this child a
                            // no-op.
                            if (!ArasHelper.IsNullOrEmpty(instanceName)) {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> processing instance name :'" + instanceName + "'", true);
                                IDictionary<string, PdmRelation> mapCurRelIdChildNodeInfoObj = new Dictionary<string, PdmRelation>();
                                PdmObject2 conStrPdmObj = null;
                                try {
                                    conStrPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                                    mapCurRelIdChildNodeInfoObj = conStrPdmObj.RelationsByKey();
                                }
                                catch (Exception e) {
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> '" + e.Message + "'", true);
                                    LogWriter.WriteLine(e.StackTrace, true);
                                }
                                // If RelationsByKey threw, the map is empty. The code then falls
                                // through to the search by right item below, as long as the main
                                // file object was obtained.
                                if (mapCurRelIdChildNodeInfoObj.ContainsKey(instanceName)) {
                                    PdmRelation childRelation = mapCurRelIdChildNodeInfoObj[instanceName];
                                    string childNodeObjCurPdmRelCadItemId = ((PdmNodeBase)childRelation.Lock()).CurrentItem().getID();
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> RightIdToBeDeleted:'" +
                                        rightIdToBeDeleted + "', RightIdRelIsPointingTo:'" + childNodeObjCurPdmRelCadItemId + "'", true);
                                    // The instance is removed only when the keyed relation still
                                    // points at the child's right node, or at the item its file
                                    // node supersedes. Example: with child right node R1, a
                                    // relation pointing at R1 is removed. A relation pointing at
                                    // R2 while the superseded ID is R3 is kept.
                                    if (rightIdToBeDeleted == childNodeObjCurPdmRelCadItemId ||
                                        (!String.IsNullOrEmpty(supersededRightId) && supersededRightId == childNodeObjCurPdmRelCadItemId)) {
                                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> deleting instance '" +
                                            instanceName + "' from '" + childRelation.GetClassPath(false) + "'", true);
                                        string[] instanceNames = new string[1];
                                        instanceNames[0] = instanceName;
                                        bool listLocked = false;
                                        Item overriddenRelation = null;
                                        RemoveInstancesFromMultiQuantityRel(instanceNames, childRelation, ref overriddenRelation, out listLocked);
                                    }
                                    else {
                                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> not deleting instance '" +
                                            instanceName + "' from '" + childRelation.GetClassPath(false) +
                                            "' (different related IDs)", true);
                                    }
                                }
                                else if (conStrPdmObj != null) {
                                    // Without a keyed match, the first relation of the main file
                                    // object whose right item equals the child's right node is
                                    // recorded, at most once per relation ID. After the loop it is
                                    // deleted only if no instances remain.
                                    foreach (PdmRelation relationForRemoval in conStrPdmObj.GetSessionInfo()) {
                                        if (rightIdToBeDeleted == ((PdmNodeBase)relationForRemoval.Lock()).CurrentItem().getID()) {
                                            if (dictFoundRelations.ContainsKey(((PdmNodeBase)relationForRemoval).CurrentItem().getID())) {
                                                break;
                                            }
                                            dictFoundRelations.Add(((PdmNodeBase)relationForRemoval).CurrentItem().getID(), relationForRemoval);
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else {
                            // Without CAD instances, the child's relation item is wrapped and
                            // deleted as a whole.
                            Item childRelationItem = ((PdmNodeBase)childNodeObj.GetRelatedPdmObject().GetPdmObject()).CurrentItem();
                            PdmRelation childRelation = new PdmRelation(Innovator, SessionInfo, childRelationItem, true, ref LogWriter, "*", "*");
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> ChildNode.HasBeenDeletedInCad(), 'UseCadInstance'='false' -> deleting child relation.", true);
                            DeleteRelation(childRelation, false, false);
                        }
                    }
                    else {
                        // Without CAD instances the child's relation item is deleted, and on
                        // success continue skips the instance-name path below.
                        if (!useCadInstance) {
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> DeleteInstanceRelation ", true);
                            try {
                                DeleteInstanceRelation(childNodeObj);
                                continue;
                            }
                            catch (Exception e) {
                                // The exception is rethrown either way. Only when the main file
                                // object is not locked by the current user does the user also see
                                // a warning first.
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Cannot delete relation ", true);
                                LogWriter.WriteLine(e.Message, true);
                                LogWriter.WriteLine(e.StackTrace, true);
                                PdmObject2 parentPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                                if (((PdmNodeBase)parentPdmObj).IsLockedByUser2()) {
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Parent is locked by current user", true);
                                    throw;
                                }
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> Cannot delete Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), true);
                                ShowMessage("Cannot delete Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), MessageType.Warning);
                                throw;
                            }
                        }
                        // With CAD instances, the instance name is read from the relation node's
                        // XML properties. It is then removed from the main file object's relation
                        // through DeleteInstances, which also receives dictFoundRelations.
                        XmlElement structRelElem = ((PdmFileNode)childNodeObj.GetRelatedPdmObject()).RootElement;
                        string instanceName = XmlQuery.GetSingleNodeValue(structRelElem, "pdmNode/" + SessionInfo.GetPropertiesTag() + "/a[@name=\"" + SessionInfo.GetInstanceNamePwbInfoAttr() + "\"]");
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> delete instance '" + instanceName + "'", true);
                        // An instance name for which IsNullOrEmpty is true cannot identify an
                        // instance, so this aborts the whole synchronisation.
                        if (ArasHelper.IsNullOrEmpty(instanceName)) {
                            throw new PwbResponseBuildException("SynchronizePdmStructure.ProcessChildCadDocuments -> Instance name not defined !");
                        }
                        string[] instanceNames = new string[] { instanceName };
                        // The relation class passed on is the main class mapped from the relation
                        // node's PDM class.
                        string relationItemType = ClassNameMapper.GetMainClass(childNodeObj.GetRelatedPdmObject().PdmClass());
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> DeleteInstances ", true);
                        try {
                            DeleteInstances(((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject(), childNodeObj.GetRelatedPdmObject().PdmObjectId(), relationItemType, instanceNames, ref dictChildInfo, ref _CadInstanceAndCorrInfo, true, dictFoundRelations);
                        }
                        catch (Exception e) {
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Cannot delete instances ", true);
                            LogWriter.WriteLine(e.Message, true);
                            LogWriter.WriteLine(e.StackTrace, true);
                            PdmObject2 parentPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                            if (((PdmNodeBase)parentPdmObj).IsLockedByUser2()) {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Parent is locked by current user", true);
                                throw;
                            }
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> Cannot delete Instance '" + instanceName + "' under  " + ((PdmNodeBase)parentPdmObj).Describe(), true);
                            ShowMessage("Cannot delete Instance '" + instanceName + "' under  " + ((PdmNodeBase)parentPdmObj).Describe(), MessageType.Warning);
                            throw;
                        }
                    }
                }
                else {
                    bool relationProcessed = false;
                    // Relations with default or Fifth status are created. relationProcessed then
                    // stops the Third branch below from running for the same child.
                    if (childNodeObj.GetRelatedPdmObject().PdmStatus() == default(ModeF) || childNodeObj.GetRelatedPdmObject().PdmStatus() == ModeF.Fifth) {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> ChildNode.StructRelNode.PdmStatus: " + (childNodeObj.GetRelatedPdmObject().PdmStatus() == ModeF.First) + "ChildNode.StructRelNode.PdmStatus: " + (childNodeObj.GetRelatedPdmObject().PdmStatus() == ModeF.Fifth), true);
                        try {
                            CreateChildStrucRelation(MainPsnNodeObj, childNodeObj);
                            relationProcessed = true;
                        }
                        catch (Exception e) {
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Cannot update relation ", true);
                            LogWriter.WriteLine(e.Message, true);
                            LogWriter.WriteLine(e.StackTrace, true);
                            PdmObject2 parentPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                            if (((PdmNodeBase)parentPdmObj).IsLockedByUser2()) {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> (8.0.6) Parent is locked by current user", true);
                                throw;
                            }
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> Cannot update/create Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), true);
                            ShowMessage("Cannot update/create Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), MessageType.Warning);
                            throw;
                        }
                    }
                    if (!relationProcessed && childNodeObj.GetRelatedPdmObject().PdmStatus() == ModeF.Third) {
                        // When the main node reports GetIsPartSynced, every existing relation is
                        // re-created. Example: for two instances sharing relation object R, the
                        // first passes removeOldRelation true and the second false, so R's old
                        // relation is removed only once.
                        if (MainPsnNodeObj.GetIsPartSynced()) {
                            bool removeOldRelation = true;
                            if (processedPdmObjectIds.Contains(childNodeObj.GetRelatedPdmObject().PdmObjectId())) {
                                removeOldRelation = false;
                            }
                            else {
                                processedPdmObjectIds.Add(childNodeObj.GetRelatedPdmObject().PdmObjectId());
                            }
                            CreateChildStrucRelation(MainPsnNodeObj, childNodeObj, removeOldRelation);
                        }
                        else {
                            bool newChildNodeVersionCreated = HasNewChildNodeVersionBeenCreated(childNodeObj);
                            bool mainFileIsNewInTransaction = false;
                            if (((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos() != null && ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().PdmStatus() == ModeF.Second) {
                                mainFileIsNewInTransaction = true;
                            }
                            bool childExpandedAsCurrentOrReleased = childNodeObj.GetRelatedPdmObject().PdmInfo() == "Current" || childNodeObj.GetRelatedPdmObject().PdmInfo() == "Released";
                            string instanceName = ((StructurePsnNodeForSync)childNodeObj).ParentNode().RootElement();
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> Instance:'" + instanceName + "' -> _MoveRelsToCurrent:" + _MoveRelsToCurrent + "' -> NewChildNodeVersionCreated:" + newChildNodeVersionCreated + ", RelationExpandedAsCurrentOrReleased:" + childExpandedAsCurrentOrReleased + ", same instance child:" + sameInstanceChildNodeIds.Contains(instanceName) + ", different instance child:" + differentInstanceChildNodeIds.Contains(instanceName), true);
                            // && binds tighter than ||, so expansion as Current or Released only
                            // counts together with a differing generation. Example: no new
                            // version, main file not new, expanded as Current, instance in the
                            // different set: the relation is moved. The same case with the
                            // instance in the same set: it is not moved.
                            bool moveRelation = newChildNodeVersionCreated || mainFileIsNewInTransaction || childExpandedAsCurrentOrReleased && differentInstanceChildNodeIds.Contains(instanceName);
                            // Even when moveRelation holds, a MoveRelsToCurrent attribute of false
                            // keeps the relation where it is.
                            if (_MoveRelsToCurrent && moveRelation) {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> calling 'CreateChildStrucRelation' for instance '" + instanceName + "'", true);
                                try {
                                    bool removeOldRelation = true;
                                    if (processedPdmObjectIds.Contains(childNodeObj.GetRelatedPdmObject().PdmObjectId())) {
                                        removeOldRelation = false;
                                    }
                                    else {
                                        processedPdmObjectIds.Add(childNodeObj.GetRelatedPdmObject().PdmObjectId());
                                    }
                                    CreateChildStrucRelation(MainPsnNodeObj, childNodeObj, removeOldRelation);
                                }
                                catch (Exception e) {
                                    // Only an inner ItemIsNotLockedException is tolerated: the
                                    // user is informed and the loop goes on. Any other error
                                    // aborts the synchronisation.
                                    if (e.InnerException != null && e.InnerException.GetType().Name == "ItemIsNotLockedException") {
                                        PdmObject2 parentPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> Cannot update/create Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), true);
                                        ShowMessage("Cannot update/create Relation under " + ((PdmNodeBase)parentPdmObj).Describe(), MessageType.Information);
                                    }
                                    else {
                                        throw;
                                    }
                                }
                            }
                            else if (sameInstanceChildNodeIds.Contains(instanceName)) {
                                // When the relation is not moved but both sides agree on the
                                // generation, the relation's expand mode is switched to the
                                // session's as-saved value.
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> changing instance '" + instanceName + "' to 'AsSaved'.", true);
                                string expandMode = SessionInfo.GetCadStructureExpandAsSavedValue();
                                SetExpandModeStringToStructRelation(expandMode, childNodeObj);
                            }
                        }
                    }
                    processedChildNodes.Add(childNodeObj);
                }
            }

            // Each relation recorded for a deleted child is checked after all instance removals.
            // If fetching its instance relationships returns no error and no items, it is listed
            // for deletion in the response and a message is queued.
            foreach (KeyValuePair<string, PdmRelation> pair in dictFoundRelations) {
                PdmRelation aRelation = pair.Value;
                // Relations of the BOM part structure main class use the BOM instance class; all
                // other relations use the CAD instance class.
                string otherInstancesRelationType = aRelation.GetClassName() == GetSessionInfo2().GetBomPartStructMainClass() ? GetSessionInfo2().GetPdmBomInstanceClass() : GetSessionInfo2().GetPdmCadInstanceClass();
                string ownerItemType = ((PdmNodeBase)aRelation).CurrentItem().getType();
                Item alreadyExistingRelationsAmlRslt = ((PdmNodeBase)aRelation).CurrentItem().fetchRelationships(otherInstancesRelationType);
                if (!alreadyExistingRelationsAmlRslt.isError() && alreadyExistingRelationsAmlRslt.getItemsByXPath("//Item/Relationships/Item").getItemCount() == 0) {
                    Item relationItem = aRelation.GetItem();
                    // An error from GetItem is reported, but the relation is still listed for
                    // deletion.
                    if (relationItem.isError()) {
                        ReportItemError(relationItem);
                    }
                    RelationToDeleteWriter relationToDeleteWriter = new RelationToDeleteWriter();
                    relationToDeleteWriter.AppendRelationToDelete(((PdmNodeBase)aRelation).CurrentItem().getID(), ref ResponseElement, true);
                    LogWriter.WriteLine("Deleted " + ownerItemType + " relation.", true);
                    PendingMessages.Add(new TypedMessage("Removed " + ownerItemType + " relation.", MessageType.Information));
                }
            }
            return processedChildNodes;
        }

        /// <summary>
        /// Handles the surplus child elements, which CreateResponse processes when the session
        /// deletes instances that are not loaded. It first maps instance names to the main file
        /// object's relations as saved. Each surplus child deleted in CAD then has its instance
        /// removed or its relation deleted. Other surplus children are left alone, and nothing is
        /// returned.
        /// </summary>
        private void ProcessSurplusChildCadDocuments(MainPsnNodeSync MainPsnNodeObj,
            string xpath, string name) {
            XmlElement elem = XmlQuery.FindFirstChild(RequestElement, xpath);
            IList<XmlElement> auxPsnNodes = XmlQuery.FindChildElements(elem, name);
            // With no surplus elements, nothing is expanded or loaded.
            if (auxPsnNodes == null || auxPsnNodes.Count == 0) { return; }
            bool useCadInstance = SessionInfo.IsUseCadInstance();
            IDictionary<string, PdmRelationGroup> dictChildInfo = null;
            if (useCadInstance) {
                dictChildInfo = ExpandCadRelations(((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject());
            }
            List<ChildStructurePsnNodeForSync> surplusChildNodes = new List<ChildStructurePsnNodeForSync>();
            foreach (XmlElement surplusAuxPsnNode in auxPsnNodes) {
                ChildStructurePsnNodeForSync childNodeObj = new ChildStructurePsnNodeForSync(Innovator, GetSessionInfo2(),
                    surplusAuxPsnNode, name, MainPsnNodeObj,
                    ref ResponseElement, ref _ListOfAffectedPdmObjs, ref _CadInstanceAndCorrInfo, ref RelObjs, ref PendingMessages,
                    ref _TransactionState, ref LogWriter);
                surplusChildNodes.Add(childNodeObj);
                if (((StructurePsnNodeForSync)childNodeObj).GetContext() == null && SessionInfo.IsUseBomPartStructure()) {
                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments -> setting ChildNode.PartPdmNode", true);
                    childNodeObj.SetPartPdmObject(((StructurePsnNodeForSync)MainPsnNodeObj).GetContext());
                }
            }

            Dictionary<string, PdmRelation> relationsAsSaved = new Dictionary<string, PdmRelation>();
            // Class of the first relation seen. It is passed to DeleteInstances for every child
            // and stays null when the main file object has no relations.
            string relationClass = null;
            try {
                foreach (PdmRelation relation in ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject().GetSessionInfo()) {
                    if (ArasHelper.IsNullOrEmpty(relationClass)) {
                        relationClass = relation.GetClassName();
                    }
                    // With CAD instances, each instance key of a relation maps to that relation;
                    // otherwise the relation's instance name attribute is the key. For duplicate
                    // keys the first relation wins.
                    if (SessionInfo.IsUseCadInstance()) {
                        foreach (KeyValuePair<string, Item> pair in relation.IsLockedByUser2()) {
                            LogWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value.getID() + "'", true);
                            if (!relationsAsSaved.ContainsKey(pair.Key)) {
                                relationsAsSaved.Add(pair.Key, relation);
                            }
                            else {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> key '" + pair.Key + "' already contained in 'as saved' relations (using 'CAD Instance')", true);
                            }
                        }
                        continue;
                    }
                    string relInstanceName = ((PdmNodeBase)relation).GetItemProperty(SessionInfo.GetInstNamePdmAttr());
                    LogWriter.WriteLine("'" + relInstanceName + "' -> '" + ((PdmNodeBase)relation).CurrentItem().getID() + "'", true);
                    if (!relationsAsSaved.ContainsKey(relInstanceName)) {
                        relationsAsSaved.Add(relInstanceName, relation);
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> key '" + relInstanceName + "' already contained in 'as saved' relations (not using 'CAD Instance')", true);
                    }
                }
            }
            catch (Exception e) {
                // An error while reading relations is only logged. The map then holds what was
                // read so far, and children missing from it are skipped.
                LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> caught exception: '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }

            foreach (ChildStructurePsnNodeForSync childNodeObj in surplusChildNodes) {
                if (childNodeObj.GetContext()) {
                    if (useCadInstance) {
                        // When the main node reports GetIsPartSynced, the instance is removed from
                        // the relation found by key, without the right-item check used for regular
                        // children.
                        if (MainPsnNodeObj.GetIsPartSynced()) {
                            string instanceName = childNodeObj.GetRelatedPdmObject().CadInstanceName();
                            if (!ArasHelper.IsNullOrEmpty(instanceName)) {
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> processing instance name :'" + instanceName + "'", true);
                                IDictionary<string, PdmRelation> mapCurRelIdChildNodeInfoObj = new Dictionary<string, PdmRelation>();
                                try {
                                    mapCurRelIdChildNodeInfoObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject().RelationsByKey();
                                }
                                catch (Exception e) {
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> '" + e.Message + "'", true);
                                    LogWriter.WriteLine(e.StackTrace, true);
                                }
                                if (mapCurRelIdChildNodeInfoObj.ContainsKey(instanceName)) {
                                    PdmRelation childRelation = mapCurRelIdChildNodeInfoObj[instanceName];
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> deleting instance '" + instanceName + "' from '" + childRelation.GetClassPath(false) + "'", true);
                                    string[] instanceNames = new string[1];
                                    instanceNames[0] = instanceName;
                                    Item overriddenRelation = null;
                                    bool listLocked = false;
                                    RemoveInstancesFromMultiQuantityRel(instanceNames, childRelation, ref overriddenRelation, out listLocked);
                                }
                            }
                        }
                        else {
                            XmlElement structRelElem = ((PdmFileNode)childNodeObj.GetRelatedPdmObject()).RootElement;
                            string instanceName = XmlQuery.GetSingleNodeValue(structRelElem, "pdmNode/" + SessionInfo.GetPropertiesTag() + "/a[@name=\"" + SessionInfo.GetInstanceNamePwbInfoAttr() + "\"]");
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> delete instance '" + instanceName + "'", true);
                            if (ArasHelper.IsNullOrEmpty(instanceName)) {
                                throw new PwbResponseBuildException("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> Instance name not defined !");
                            }
                            // Only instances found in the as-saved map are deleted; an unknown
                            // name is skipped without a message.
                            if (relationsAsSaved.ContainsKey(instanceName)) {
                                string relationId = ((PdmNodeBase)relationsAsSaved[instanceName]).CurrentItem().getID();
                                string[] instanceNames = new string[] { instanceName };
                                LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> DeleteInstances ", true);
                                try {
                                    DeleteInstances(((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject(), relationId, relationClass, instanceNames, ref dictChildInfo, ref _CadInstanceAndCorrInfo, true, null);
                                }
                                catch (Exception e) {
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> (8.0.6) Cannot delete instances ", true);
                                    LogWriter.WriteLine(e.Message, true);
                                    LogWriter.WriteLine(e.StackTrace, true);
                                    PdmObject2 parentPdmObj = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject();
                                    if (((PdmNodeBase)parentPdmObj).IsLockedByUser2()) {
                                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> (8.0.6) Parent is locked by current user", true);
                                        throw;
                                    }
                                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> Cannot delete Instance '" + instanceName + "' under  " + ((PdmNodeBase)parentPdmObj).Describe(), true);
                                    ShowMessage("Cannot delete Instance '" + instanceName + "' under  " + ((PdmNodeBase)parentPdmObj).Describe(), MessageType.Warning);
                                    throw;
                                }
                            }
                        }
                    }
                    else {
                        // Without CAD instances, the whole relation stored under the child's
                        // instance name is deleted, if one is known.
                        string instanceName = childNodeObj.GetRelatedPdmObject().CadInstanceName();
                        if (relationsAsSaved.ContainsKey(instanceName)) {
                            PdmRelation childRelation = relationsAsSaved[instanceName];
                            LogWriter.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments -> ChildNode.HasBeenDeletedInCad(), 'UseCadInstance'='false' -> deleting child relation.", true);
                            DeleteRelation(childRelation, false, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Wraps the child's relation item in a PdmRelation and applies the expand mode value
        /// through GetItemProperty. It then stores the object in the relation cache under its ID,
        /// replacing any earlier entry, so it is written into the response. Errors and a missing
        /// PDM object are only logged.
        /// </summary>
        private void SetExpandModeStringToStructRelation(string expandMode, ChildStructurePsnNodeForSync childNodeObj) {
            try {
                PdmObject2 pdmObj = childNodeObj.GetRelatedPdmObject().GetPdmObject();
                if (pdmObj != null) {
                    PdmRelation pdmRelation = new PdmRelation(Innovator, SessionInfo, ((PdmNodeBase)pdmObj).CurrentItem(), true, ref LogWriter, "*", "*");
                    pdmRelation.GetItemProperty(expandMode);
                    string relationId = ((PdmNodeBase)pdmRelation).CurrentItem().getID();
                    if (_CadInstanceAndCorrInfo.ContainsKey(relationId)) {
                        _CadInstanceAndCorrInfo[relationId] = pdmRelation;
                    }
                    else {
                        _CadInstanceAndCorrInfo.Add(relationId, pdmRelation);
                    }
                }
                else {
                    LogWriter.WriteLine("SynchronizePdmStructure.SetExpandModeStringToStructRelation -> PdmObj == null", true);
                }
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.SetExpandModeStringToStructRelation -> caught exception:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }
        }

        /// <summary>
        /// Sorts every client instance name that also exists in the database into the same set or
        /// the different set by comparing right item IDs. Example: client I1 to R2 and I2 to R3,
        /// against database I1 to R2 and I2 to R1, give same {I1} and different {I2}. Names known
        /// on only one side land in neither set.
        /// </summary>
        private void InstancesAreIdentical(Dictionary<string, string> cadInstancesFromClient, Dictionary<string, string> cadInstancesAsSavedInDb,
            HashSet<string> sameInstanceChildNodeIds, HashSet<string> differentInstanceChildNodeIds) {
            foreach (KeyValuePair<string, string> pair in cadInstancesFromClient) {
                if (cadInstancesAsSavedInDb.ContainsKey(pair.Key)) {
                    if (cadInstancesAsSavedInDb[pair.Key] == pair.Value) {
                        if (!sameInstanceChildNodeIds.Contains(pair.Key)) {
                            LogWriter.WriteLine("SynchronizePdmStructure.InstancesAreIdentical -> adding instance name '" + pair.Key + "' to set (same IDs)", true);
                            sameInstanceChildNodeIds.Add(pair.Key);
                        }
                        else {
                            LogWriter.WriteLine("SynchronizePdmStructure.InstancesAreIdentical -> instance name '" + pair.Key + "' already in set (same IDs) !", true);
                        }
                    }
                    else if (!differentInstanceChildNodeIds.Contains(pair.Key)) {
                        LogWriter.WriteLine("SynchronizePdmStructure.InstancesAreIdentical -> adding instance name '" + pair.Key + "' to set (different IDs)", true);
                        differentInstanceChildNodeIds.Add(pair.Key);
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.InstancesAreIdentical -> instance name '" + pair.Key + "' already in set (different IDs) !", true);
                    }
                }
            }
        }

        /// <summary>
        /// Fills two maps from instance name to right item ID. The database map comes from the main
        /// file object's stored relations, and the client map from each child's instance name and
        /// right node ID. Duplicate names keep the first entry, and an exception leaves whatever
        /// was filled so far.
        /// </summary>
        private void GetCadInstanceDictionaries(MainPsnNodeSync MainPsnNodeObj, List<ChildStructurePsnNodeForSync> childNodes,
            Dictionary<string, string> cadInstancesAsSavedInDb, Dictionary<string, string> cadInstancesFromClient) {
            try {
                foreach (PdmRelation relation in ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().GetPdmObject().GetSessionInfo()) {
                    string rightItemId = ((PdmNodeBase)relation.Lock()).CurrentItem().getID();
                    LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> adding as stored relation '" + ((PdmNodeBase)relation).CurrentItem().getID() + "', right object '" + rightItemId + "', with instances:", true);
                    // With CAD instances, one relation can contribute several instance names, all
                    // mapped to the same right item.
                    if (SessionInfo.IsUseCadInstance()) {
                        foreach (KeyValuePair<string, Item> pair in relation.IsLockedByUser2()) {
                            LogWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value.getID() + "'", true);
                            if (!cadInstancesAsSavedInDb.ContainsKey(pair.Key)) {
                                cadInstancesAsSavedInDb.Add(pair.Key, rightItemId);
                            }
                            else {
                                LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> key '" + pair.Key + "' already contained in 'as saved' relations (using 'CAD Instance')", true);
                            }
                        }
                        continue;
                    }
                    string relInstanceName = ((PdmNodeBase)relation).GetItemProperty(SessionInfo.GetInstNamePdmAttr());
                    LogWriter.WriteLine("'" + relInstanceName + "' -> '" + rightItemId + "'", true);
                    if (!cadInstancesAsSavedInDb.ContainsKey(relInstanceName)) {
                        cadInstancesAsSavedInDb.Add(relInstanceName, rightItemId);
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> key '" + relInstanceName + "' already contained in 'as saved' relations (not using 'CAD Instance')", true);
                    }
                }
                foreach (ChildStructurePsnNodeForSync childNode in childNodes) {
                    string instanceName = ((StructurePsnNodeForSync)childNode).ParentNode().RootElement();
                    string rightNodeId = childNode.GetRelatedPdmObject().RightNodeId();
                    LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> " + instanceName + ": '" + childNode.GetRelatedPdmObject().LeftNodeId() + "' / '" + childNode.GetRelatedPdmObject().PdmObjectId() + "' / '" + rightNodeId + "'", true);
                    if (!cadInstancesFromClient.ContainsKey(instanceName)) {
                        cadInstancesFromClient.Add(instanceName, rightNodeId);
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> key '" + instanceName + "' already contained in relations from client", true);
                    }
                }
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries -> caught exception: '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }
        }

        /// <summary>
        /// Overload for callers that do not need the superseded ID.
        /// </summary>
        private bool HasNewChildNodeVersionBeenCreated(ChildStructurePsnNodeForSync childNodeObj) {
            string supersededObjId;
            return HasNewChildNodeVersionBeenCreated(childNodeObj, out supersededObjId);
        }

        /// <summary>
        /// A child counts as newly versioned when it says so itself, or when its file node
        /// supersedes a previous or earlier step. In that case IsNullOrEmpty must be false for the
        /// superseded ID, which is then returned through supersededObjId; otherwise it stays "".
        /// </summary>
        private bool HasNewChildNodeVersionBeenCreated(ChildStructurePsnNodeForSync childNodeObj, out string supersededObjId) {
            bool newVersionCreated = false;
            supersededObjId = "";
            // A child reporting GetIsPartSynced counts as a new version without its file node
            // being examined, and supersededObjId stays empty.
            if (childNodeObj.GetIsPartSynced()) {
                newVersionCreated = true;
            }
            else if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() != null) {
                PdmNodeForSync childFileNode = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos();
                // The earlier-step value is consulted only when no previous step is superseded.
                // Example: SupersedesPrevStep true with an empty value returns false, even if an
                // earlier step is recorded.
                if (childFileNode.SupersedesPrevStep()) {
                    supersededObjId = childFileNode.PrevStepSupersedesValue();
                    if (!ArasHelper.IsNullOrEmpty(supersededObjId)) {
                        newVersionCreated = true;
                    }
                }
                else if (childFileNode.SupersedesEarlierStep()) {
                    supersededObjId = childFileNode.EarlierStepSupersedesValue();
                    if (!ArasHelper.IsNullOrEmpty(supersededObjId)) {
                        newVersionCreated = true;
                    }
                }
            }
            return newVersionCreated;
        }

        /// <summary>
        /// Overload that passes deleteRelation as true.
        /// </summary>
        private void DeleteInstanceRelation(ChildStructurePsnNodeForSync childNodeObj) {
            DeleteInstanceRelation(childNodeObj, true);
        }

        private void DeleteInstanceRelation(ChildStructurePsnNodeForSync childNodeObj, bool deleteRelation) {
            Item relationItem = ((PdmNodeBase)childNodeObj.GetRelatedPdmObject().GetPdmObject()).CurrentItem();
            if (relationItem == null) {
                ShowMessage(childNodeObj.GetRelatedPdmObject().PdmClass() + " object does not exist. Delete not possible.", MessageType.Warning);
            }
            // An error result from DeleteItemRelation records a failure, which SetTransactionState
            // then keeps until the response is written.
            if (DeleteItemRelation(relationItem, deleteRelation).isError()) {
                SetTransactionState(ModeF2.Second);
            }
        }

        /// <summary>
        /// Overload used for new relations; no old relation is removed.
        /// </summary>
        private void CreateChildStrucRelation(MainPsnNodeSync MainPsnNodeObj, ChildStructurePsnNodeForSync childNodeObj) {
            CreateChildStrucRelation(MainPsnNodeObj, childNodeObj, false);
        }

        /// <summary>
        /// Creates, reuses or moves the structure relation from the main file to a child's file.
        /// The steps run in order: collect relation attributes, choose the relation type, and
        /// optionally delete the old relation to a previous version. For the document structure
        /// class it then looks for an existing relation and reuses it or adds the instance to it.
        /// Without CAD instances it tries to move an existing relation to the child's generation.
        /// Only if none of these returned is a new relation created.
        /// </summary>
        private void CreateChildStrucRelation(MainPsnNodeSync MainPsnNodeObj, ChildStructurePsnNodeForSync childNodeObj, bool removeOldRelation) {
            IDictionary<string, string> attributesToBeSet = new Dictionary<string, string>();
            // Without instance info the relation cannot be named or placed, so this aborts the
            // synchronisation.
            if (((StructurePsnNodeForSync)childNodeObj).ParentNode() == null) {
                throw new PwbResponseBuildException("SynchronizePdmStructure.CreateChildStrucRelation -> ChildNode.InstanceInfoNode == null !");
            }
            PsnInstanceInfo instanceInfo = ((StructurePsnNodeForSync)childNodeObj).ParentNode();
            // Without CAD instances, the transformation, name and description are stored on the
            // relation itself. With CAD instances they go into the instance added later.
            if (!SessionInfo.IsUseCadInstance()) {
                attributesToBeSet.Add(SessionInfo.GetDocStructTrafoAttr(), instanceInfo.TransformMatrix().ToFlatString());
                attributesToBeSet.Add(SessionInfo.GetDocStructInstanceNameAttr(), instanceInfo.RootElement());
                attributesToBeSet.Add(SessionInfo.GetDocStructInstanceDescriptionAttr(), instanceInfo.ProductId());
            }
            // With legacy matrix transformations, the matrix attribute is copied from the psn node
            // properties when it has a value.
            if (SessionInfo.IsNxUseLegacyMatrixTrafos()) {
                string matrixValue = "";
                if (childNodeObj.GetPsnNode() != null && ((PdmFileNode)childNodeObj.GetPsnNode()).RootElement != null) {
                    matrixValue = XmlQuery.GetSingleNodeValue(((PdmFileNode)childNodeObj.GetPsnNode()).RootElement, SessionInfo.GetPropertiesTag() + "/a[@name=\"" + SessionInfo.GetMatrixAttrName() + "\"]");
                }
                if (!ArasHelper.IsNullOrEmpty(matrixValue)) {
                    attributesToBeSet.Add(SessionInfo.GetMatrixAttrName(), matrixValue);
                }
            }

            string childItemType = null;
            string supersedesId = "";
            if (childNodeObj.GetRelatedPdmObject() != null) {
                childItemType = ClassNameMapper.GetMainClass(childNodeObj.GetRelatedPdmObject().PdmClass());
                // The supersedes ID is the relation owner ID when the item type uses separate
                // relations per instance and an owner ID is known. Otherwise it is the relation
                // node's own PDM object ID, and it stays empty when there is no relation node.
                if (SessionInfo.IsUseSeparateRelationsForInstances(childItemType) && !ArasHelper.IsNullOrEmpty(childNodeObj.GetRelatedPdmObject().RelationOwnerId())) {
                    supersedesId = childNodeObj.GetRelatedPdmObject().RelationOwnerId();
                }
                else {
                    supersedesId = childNodeObj.GetRelatedPdmObject().PdmObjectId();
                }
            }
            string relationType = null;
            // Without a relation node, the session's document structure class is used.
            if (ArasHelper.IsNullOrEmpty(childItemType)) {
                relationType = SessionInfo.GetDocStructMainClass();
            }
            else {
                relationType = ClassNameMapper.GetMainClass(childItemType);
            }
            PdmNodeForSync mainFileNode = MainPsnNodeObj != null ? ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos() : null;
            if (MainPsnNodeObj != null && mainFileNode != null) {
                LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> MainPsnNodeObj.FilePdmNode.PdmStatus:'" + mainFileNode.PdmStatus() + "'", true);
                // A main file created in this transaction has no old relations, so removal is
                // switched off regardless of the caller's request.
                if (mainFileNode.PdmStatus() == ModeF.Second) {
                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> status is NEW_IN_TRANSACTION, no old relation to remove, even if it was expanded as 'Current'", true);
                    removeOldRelation = false;
                }
            }

            string oldVersionId = "";
            if (removeOldRelation) {
                string supersededObjId = "";
                bool relationExpandedAsCurrentOrReleased = childNodeObj.GetRelatedPdmObject().PdmInfo() == "Current" || childNodeObj.GetRelatedPdmObject().PdmInfo() == "Released";
                bool newChildNodeVersionCreated = HasNewChildNodeVersionBeenCreated(childNodeObj, out supersededObjId);
                // The old relation is looked up only when the child got a new version or its
                // relation was expanded as Current or Released.
                if (newChildNodeVersionCreated || relationExpandedAsCurrentOrReleased) {
                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> ChildNode.OldVersionId:'" + childNodeObj.GetRepTypeAttribute() + "', SupersededObjId:'" + supersededObjId + "', RelationExpandedAsCurrentOrReleased:'" + relationExpandedAsCurrentOrReleased + "', HasNewChildNodeVersionBeenCreated:'" + newChildNodeVersionCreated + "'", true);
                    oldVersionId = childNodeObj.GetRepTypeAttribute();
                    // When IsNullOrEmpty is true for the child's old version ID, the superseded
                    // ID found above is used instead.
                    if (ArasHelper.IsNullOrEmpty(oldVersionId)) {
                        oldVersionId = supersededObjId;
                    }
                    Item oldCadStrucRelItem = null;
                    // Without CAD instances the lookup also filters by instance name. NX clients
                    // add the classification filter in both cases.
                    if (!SessionInfo.IsUseCadInstance()) {
                        IDictionary<string, string> relationFilter = new Dictionary<string, string>() { { SessionInfo.GetDocStructInstanceNameAttr(), instanceInfo.RootElement() } };
                        if (SessionInfo.IsNxClient()) {
                            relationFilter.Add("classification", SessionInfo.GetDocStructSubClass());
                        }
                        oldCadStrucRelItem = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), oldVersionId, relationType, relationFilter);
                    }
                    else {
                        IDictionary<string, string> relationFilter = new Dictionary<string, string>();
                        if (SessionInfo.IsNxClient()) {
                            relationFilter.Add("classification", SessionInfo.GetDocStructSubClass());
                        }
                        oldCadStrucRelItem = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), oldVersionId, relationType, relationFilter);
                    }
                    // Operator precedence makes this: no result, an error, or a result with no
                    // single node and more than one item. In the not-found case the lookup is
                    // repeated without a right item. A collection is then narrowed to the relation
                    // that holds this instance.
                    if (oldCadStrucRelItem == null || oldCadStrucRelItem.isError() || oldCadStrucRelItem.node == null && oldCadStrucRelItem.getItemCount() > 1) {
                        if (oldCadStrucRelItem != null && !oldCadStrucRelItem.isError() && oldCadStrucRelItem.getItemCount() > 1) {
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> did find multiple relations with '" + SessionInfo.GetDocStructInstanceNameAttr() + "' == '" + instanceInfo.RootElement() + "' between '" + mainFileNode.PdmObjectId() + "' and '" + oldVersionId + "'", true);
                        }
                        else {
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> did not find a relation with '" + SessionInfo.GetDocStructInstanceNameAttr() + "' == '" + instanceInfo.RootElement() + "' between '" + mainFileNode.PdmObjectId() + "' and '" + oldVersionId + "'", true);
                            if (!SessionInfo.IsUseCadInstance()) {
                                IDictionary<string, string> relationFilter = new Dictionary<string, string>() { { SessionInfo.GetDocStructInstanceNameAttr(), instanceInfo.RootElement() } };
                                if (SessionInfo.IsNxClient()) {
                                    relationFilter.Add("classification", SessionInfo.GetDocStructSubClass());
                                }
                                oldCadStrucRelItem = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), null, relationType, relationFilter);
                            }
                            else {
                                IDictionary<string, string> relationFilter = new Dictionary<string, string>();
                                if (SessionInfo.IsNxClient()) {
                                    relationFilter.Add("classification", SessionInfo.GetDocStructSubClass());
                                }
                                oldCadStrucRelItem = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), null, relationType, relationFilter);
                            }
                        }
                        if (oldCadStrucRelItem != null) {
                            // For a collection, the first relation that carries the instance name
                            // wins, either as a CAD instance key or as its instance name
                            // attribute. If none does, the exception aborts the synchronisation.
                            if (oldCadStrucRelItem.isCollection() || oldCadStrucRelItem.getItemCount() > 1) {
                                bool instanceFound = false;
                                for (int i = 0; i < oldCadStrucRelItem.getItemCount(); i++) {
                                    Item relItem = oldCadStrucRelItem.getItemByIndex(i);
                                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> " + (i + 1) + "/" + oldCadStrucRelItem.getItemCount() + " -> '" + relItem.getID() + "'", true);
                                    PdmRelation pdmRel = new PdmRelation(Innovator, SessionInfo, relItem, true, ref LogWriter, "*", "*");
                                    bool containsInstance = false;
                                    if (SessionInfo.IsUseCadInstance()) {
                                        if (pdmRel.IsLockedByUser2().ContainsKey(instanceInfo.RootElement())) {
                                            containsInstance = true;
                                        }
                                    }
                                    else {
                                        string instanceNameAttr = SessionInfo.GetDocStructInstanceNameAttr();
                                        string relInstanceName = relItem.getProperty(instanceNameAttr);
                                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> '" + instanceNameAttr + "' -> '" + relInstanceName + "'", true);
                                        if (relInstanceName == instanceInfo.RootElement()) {
                                            containsInstance = true;
                                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> found instance name'" + instanceNameAttr + "'", true);
                                        }
                                    }
                                    if (containsInstance) {
                                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> contains '" + instanceInfo.RootElement() + "'", true);
                                        oldCadStrucRelItem = ((PdmNodeBase)pdmRel).CurrentItem();
                                        instanceFound = true;
                                        break;
                                    }
                                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> does not contain '" + instanceInfo.RootElement() + "'", true);
                                }
                                if (!instanceFound) {
                                    throw new PwbResponseException("Instance name '" + instanceInfo.RootElement() + "' not found in " + oldCadStrucRelItem.getItemCount() + " instances !");
                                }
                            }
                        }
                    }
                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> OldCadStrucRelItem: '" + oldCadStrucRelItem.getID() + "'", true);
                    // With CAD instances, the old relation is deleted when its related item is not
                    // the current generation or points at another item than the child's relation
                    // node; a failed delete records a failure. Without CAD instances nothing is
                    // deleted here, and the relation may be moved further down.
                    if (SessionInfo.IsUseCadInstance()) {
                        ArasHelper.RequireItem(oldCadStrucRelItem);
                        bool relatedItemIsCurrent = RelatedItemIsCurrent(oldCadStrucRelItem);
                        bool expandedAsOlderChild = ExpandedAsOlderChild(childNodeObj, oldCadStrucRelItem);
                        if (!relatedItemIsCurrent || expandedAsOlderChild) {
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> different generations, deleting instance relation", true);
                            Item deleteResult = DeleteItemRelationByName(oldCadStrucRelItem, false, "*");
                            if (deleteResult == null || deleteResult.isError()) {
                                SetTransactionState(ModeF2.Second);
                            }
                        }
                        else {
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> same generation, no need to delete the instance relation", true);
                        }
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> (MoveSingleQtyCadStructureRel) not deleting instance relation", true);
                    }
                }
            }

            // Duplicate detection applies only to the document structure class; other relation
            // types go straight to creation.
            if (relationType.Equals(SessionInfo.GetDocStructMainClass())) {
                PdmNodeForSync childFilePdmNode = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos();
                Item existingPdmRelation = null;
                // A child file without a PDM object ID skips the lookup.
                if (!String.IsNullOrEmpty(childFilePdmNode.PdmObjectId())) {
                    // Resolved-structure lookup is used only when both the duplicate check and CAD
                    // instances are enabled. Otherwise the relation is searched by classification
                    // and, without instances, by instance name.
                    if (!SessionInfo.IsCheckForDuplicateCadStructure() || !SessionInfo.IsUseCadInstance()) {
                        IDictionary<string, string> relationFilter = new Dictionary<string, string>() { { "classification", SessionInfo.GetDocStructSubClass() } };
                        if (!SessionInfo.IsUseCadInstance()) {
                            relationFilter.Add(SessionInfo.GetDocStructInstanceNameAttr(), instanceInfo.RootElement());
                        }
                        existingPdmRelation = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), childFilePdmNode.PdmObjectId(), relationType, relationFilter);
                    }
                    else {
                        // The part number is taken from the psn node, then from the file node, and
                        // as a last resort from Aras. If all three are empty, the synchronisation
                        // fails.
                        string partNumberAttr = SessionInfo.GetFilePartNumberAttr();
                        string childPartNumber = childNodeObj.GetPsnNode().RootElement();
                        if (String.IsNullOrEmpty(childPartNumber)) {
                            childPartNumber = childFilePdmNode.PdmPartNumber();
                        }
                        if (String.IsNullOrEmpty(childPartNumber)) {
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> Try to get Partnumber of child '" + childFilePdmNode.PdmObjectId() + "' from Aras", true);
                            // IDs and part numbers are escaped with SecurityElement.Escape before
                            // they are inserted into the AML text.
                            string getChildAmlStr = "<AML><Item type='" + ClassNameMapper.GetMainClass(mainFileNode.PdmClass()) + "' id='" + SecurityElement.Escape(childFilePdmNode.PdmObjectId()) + "' action='get' select='" + partNumberAttr + "' /></AML>";
                            LogWriter.WriteLine(getChildAmlStr, true);
                            Item getChildQuery = Innovator.newItem();
                            getChildQuery.loadAML(getChildAmlStr);
                            Item getChildResult = getChildQuery.apply();
                            ArasHelper.RequireItem(getChildResult);
                            childPartNumber = getChildResult.getProperty(partNumberAttr);
                        }
                        if (String.IsNullOrEmpty(childPartNumber)) {
                            throw new PwbException("Cannot get Catia Partnumber of child: class: '" + ClassNameMapper.GetMainClass(mainFileNode.PdmClass()) + "' id='" + childFilePdmNode.PdmObjectId() + "'", "");
                        }
                        // Sends the action PE_GetResolvedStructure for the main file's relations
                        // of the sub class whose related item has the child's part number.
                        string amlStr = "<AML><Item type='" + ClassNameMapper.GetMainClass(mainFileNode.PdmClass()) + "' id='" + SecurityElement.Escape(mainFileNode.PdmObjectId()) + "' action='get' select='id' ><Relationships><Item type ='" + relationType + "' action='PE_GetResolvedStructure' select='id,related_id,classification' ><classification condition = 'eq' >" + SessionInfo.GetDocStructSubClass() + "</classification ><related_id><Item type= '" + ClassNameMapper.GetMainClass(childFilePdmNode.PdmClass()) + "' action='get' select='config_id," + partNumberAttr + "' ><" + partNumberAttr + ">" + SecurityElement.Escape(childPartNumber) + "</" + partNumberAttr + "> </Item></related_id></Item></Relationships></Item></AML>";
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> AmlStr:\n" + amlStr, true);
                        Item resolvedStructureQuery = Innovator.newItem();
                        resolvedStructureQuery.loadAML(amlStr);
                        Item resolvedStructureResult = resolvedStructureQuery.apply();
                        ArasHelper.RequireItem(resolvedStructureResult);
                        Item existingRelatedItems = resolvedStructureResult.getItemsByXPath("Relationships/Item/related_id/Item[" + partNumberAttr + " =\"" + childPartNumber + "\"]");
                        // A single item, or a collection with at least one item, counts as found.
                        // Otherwise HasRelatedItemWithAttrVal searches the raw response XML as a
                        // second try.
                        bool hasExistingRelation = existingRelatedItems != null && !existingRelatedItems.isError() && (!existingRelatedItems.isCollection() || existingRelatedItems.getItemCount() != 0);
                        int nodeListLength = -1;
                        if (existingRelatedItems.nodeList != null) {
                            nodeListLength = existingRelatedItems.nodeList.Count;
                        }
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> existingRelatedItems: node:'" + existingRelatedItems.node?.ToString() + "', nodeList:" + existingRelatedItems.nodeList?.ToString() + "', dom:" + existingRelatedItems.dom?.ToString() + "', length:" + nodeListLength + " -> hasExistingRelation (1/2):" + hasExistingRelation, true);
                        if (!hasExistingRelation) {
                            hasExistingRelation = HasRelatedItemWithAttrVal(existingRelatedItems, partNumberAttr, childPartNumber);
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> hasExistingRelation (2/2):" + hasExistingRelation, true);
                        }
                        if (hasExistingRelation) {
                            string existingRelatedId = "";
                            // The ID of the first found related item is compared with the child's
                            // file object. If it differs, the relation is moved to the child's PDM
                            // object, and the moved item replaces existingPdmRelation.
                            if (existingRelatedItems.isCollection() && existingRelatedItems.getItemCount() > 0) {
                                existingRelatedId = existingRelatedItems.getItemByIndex(0).getID();
                            }
                            else if (!existingRelatedItems.isCollection()) {
                                existingRelatedId = existingRelatedItems.getID();
                            }
                            existingPdmRelation = resolvedStructureResult.getItemsByXPath("Relationships/Item");
                            if (!String.IsNullOrEmpty(existingRelatedId) && existingRelatedId != childFilePdmNode.PdmObjectId()) {
                                LogWriter.WriteLine("\"SynchronizePdmStructure.CreateChildStrucRelation -> Detected version confilict for " + childPartNumber, true);
                                LogWriter.WriteLine("\"SynchronizePdmStructure.CreateChildStrucRelation -> MoveTarget Generation from " + existingRelatedId + " to " + childFilePdmNode.PdmObjectId(), true);
                                PdmObject2 childPdmObject = childFilePdmNode.GetPdmObject();
                                PdmRelation existingRel = new PdmRelation(Innovator, SessionInfo, existingPdmRelation, true, ref LogWriter, "*", "*");
                                existingPdmRelation = existingRel.MoveToDifferentTargetObjGeneration(childPdmObject);
                            }
                        }
                    }
                    // With CAD instances, exactly one existing relation is accepted; more than one
                    // aborts with an exception.
                    if (SessionInfo.IsUseCadInstance() && existingPdmRelation != null) {
                        int existingRelationCount = existingPdmRelation.getItemCount();
                        if (existingRelationCount == 1) {
                            PdmRelation existingRel = new PdmRelation(Innovator, SessionInfo, existingPdmRelation, true, ref LogWriter, "*", "*");
                            // If the instance is not on the relation yet, cached changes of a
                            // relation with the same left and right items are merged in first. The
                            // instance is then added, and the relation is cached, keeping any
                            // supersedes value already recorded for it.
                            if (!existingRel.IsLockedByUser2().ContainsKey(instanceInfo.RootElement())) {
                                if (_CadInstanceAndCorrInfo != null) {
                                    foreach (KeyValuePair<string, PdmRelation> pair in _CadInstanceAndCorrInfo) {
                                        PdmRelation cachedRel = pair.Value;
                                        if (((PdmNodeBase)existingRel.ClearAttributes()).CurrentItem().getID() == ((PdmNodeBase)cachedRel.ClearAttributes()).CurrentItem().getID() && ((PdmNodeBase)existingRel.Lock()).CurrentItem().getID() == ((PdmNodeBase)cachedRel.Lock()).CurrentItem().getID()) {
                                            existingRel.GetChangedAttributes(cachedRel.GetAttributes());
                                        }
                                    }
                                }
                                IDictionary<string, string> instanceAttributes = new Dictionary<string, string>();
                                instanceAttributes.Add("InstanceIsActivatedInCad", childNodeObj.GetPsnNode().IsActivated().ToString());
                                AddInstanceToRelation(instanceInfo.RootElement(), instanceInfo.TransformMatrix().ToFlatString(), instanceInfo.ProductId(), existingRel, instanceAttributes, instanceInfo.CopiedProductRelId(), instanceInfo.Replaces(), instanceInfo.PartFamilyInstanceName());
                                string existingRelId = ((PdmNodeBase)existingRel).CurrentItem().getID();
                                if (_CadInstanceAndCorrInfo.ContainsKey(existingRelId)) {
                                    string supersedes = ((PdmNodeBase)_CadInstanceAndCorrInfo[existingRelId]).Supersedes();
                                    ((PdmNodeBase)existingRel).SetSupersedes(supersedes);
                                    _CadInstanceAndCorrInfo[existingRelId] = existingRel;
                                }
                                else {
                                    _CadInstanceAndCorrInfo.Add(existingRelId, existingRel);
                                }
                                childNodeObj.GetRelatedPdmObject().PdmStatus(ModeF.Second);
                                childNodeObj.GetRelatedPdmObject().PdmClass(relationType);
                                childNodeObj.GetRelatedPdmObject().PdmObjectId(existingPdmRelation.getID());
                                return;
                            }
                            // If the instance already exists and the relation is locked by the
                            // current user, the instance is updated in place; otherwise nothing
                            // changes. Both cases end the method without creating anything.
                            if (((PdmNodeBase)existingRel).IsLockedByUser2()) {
                                Dictionary<string, Dictionary<string, Item>> addedInstances = new Dictionary<string, Dictionary<string, Item>>();
                                Dictionary<string, Dictionary<string, Item>> removedInstances = new Dictionary<string, Dictionary<string, Item>>();
                                UpdateMultiQuantityInstance(instanceInfo.RootElement(), instanceInfo.TransformMatrix().ToFlatString(), instanceInfo.ProductId(), ref existingRel, null, null, addedInstances, removedInstances, "", instanceInfo.PartFamilyInstanceName());
                                return;
                            }
                        }
                        else {
                            throw new PwbResponseBuildException("CreateChildStrucRelation -> More than one structure relation exists. ExistingPdmRelation = " + existingRelationCount);
                        }
                        return;
                    }
                    // Without CAD instances, an existing relation is reused as it is: the child is
                    // marked as related and its file node info is reset to "-".
                    if (existingPdmRelation != null) {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> Did not add relation of type '" + relationType + "' with instance name '" + instanceInfo.RootElement() + "' because one already exists.", true);
                        if (childNodeObj.GetRelatedPdmObject() != null) {
                            childNodeObj.GetRelatedPdmObject().PdmStatus(ModeF.Second);
                            childNodeObj.GetRelatedPdmObject().PdmClass(relationType);
                            childNodeObj.GetRelatedPdmObject().PdmObjectId(existingPdmRelation.getID());
                        }
                        if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() != null) {
                            ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PdmInfo("-");
                        }
                        return;
                    }
                }
            }

            bool relationMoved = false;
            // Reached only when the lookup above found nothing or was skipped. The relation with
            // this instance name under the main file, whatever its right item, is moved to the
            // child's generation when CheckDeleteExistingRelation finds the same config_id with
            // another generation. An error in the check means no move.
            if (!SessionInfo.IsUseCadInstance() && relationType.Equals(SessionInfo.GetDocStructMainClass())) {
                PdmRelation existingPdmRel = null;
                bool deleteExistingRelation = false;
                try {
                    deleteExistingRelation = CheckExistingRelation(MainPsnNodeObj, childNodeObj, instanceInfo, relationType, ref existingPdmRel);
                }
                catch (Exception e) {
                    LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> caught exception:'" + e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);
                }
                if (deleteExistingRelation) {
                    if (existingPdmRel != null) {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> (MoveSingleQtyCadStructureRel) moving single qty CAD structure relation ->  existing:" + existingPdmRel.ClearAttributes().Describe() + " <-> " + existingPdmRel.Lock().Describe(), true);
                        Item movedRelationItem = existingPdmRel.MoveToDifferentTargetObjGeneration(((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().GetPdmObject());
                        if (movedRelationItem != null) {
                            relationMoved = true;
                            PdmRelation movedRelation = new PdmRelation(Innovator, SessionInfo, movedRelationItem, true, ref LogWriter, "*", "*");
                            LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> modified: " + movedRelation.ClearAttributes().Describe() + " <-> " + movedRelation.Lock().Describe(), true);
                            if (childNodeObj.GetRelatedPdmObject() != null) {
                                childNodeObj.GetRelatedPdmObject().PdmStatus(ModeF.Second);
                                childNodeObj.GetRelatedPdmObject().PdmClass(relationType);
                                childNodeObj.GetRelatedPdmObject().PdmObjectId(movedRelationItem.getID());
                                string movedRelationId = ((PdmNodeBase)movedRelation).CurrentItem().getID();
                                if (_CadInstanceAndCorrInfo.ContainsKey(movedRelationId)) {
                                    _CadInstanceAndCorrInfo[movedRelationId] = movedRelation;
                                }
                                else {
                                    _CadInstanceAndCorrInfo.Add(movedRelationId, movedRelation);
                                }
                            }
                            if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() != null) {
                                ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PdmInfo("-");
                            }
                        }
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> ExistingPdmRel == null !", true);
                    }
                }
            }
            if (relationMoved) {
                LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> (MoveSingleQtyCadStructureRel) moved relation, returning", true);
                return;
            }

            // Attributes copied from the relation node are added unless the key is already set, so
            // the instance attributes gathered above take precedence.
            if (childNodeObj.GetRelatedPdmObject() != null && childNodeObj.GetRelatedPdmObject().CopiedAttributes() != null) {
                foreach (KeyValuePair<string, string> pair in childNodeObj.GetRelatedPdmObject().CopiedAttributes()) {
                    if (attributesToBeSet.ContainsKey(pair.Key)) {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> '" + pair.Key + "' -> '" + pair.Value + "': attr name already in Attributes !", true);
                    }
                    else {
                        LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> adding '" + pair.Key + "' -> '" + pair.Value + "' to Attributes", true);
                        attributesToBeSet.Add(pair.Key, pair.Value);
                    }
                }
            }
            // A null result leaves the child's relation node unchanged and queues an error
            // message.
            PdmRelation newPdmRel = MainPsnNodeObj.CreateRelationToChild(relationType, ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos(), attributesToBeSet, childNodeObj);

            if (newPdmRel != null) {
                if (childNodeObj.GetRelatedPdmObject() != null) {
                    childNodeObj.GetRelatedPdmObject().PdmStatus(ModeF.Second);
                    childNodeObj.GetRelatedPdmObject().PdmClass(newPdmRel.GetPdmClass());
                    childNodeObj.GetRelatedPdmObject().PdmObjectId(((PdmNodeBase)newPdmRel).CurrentItem().getID());
                }
                if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() != null) {
                    ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PdmInfo("-");
                }
                // The new relation records the ID it supersedes only when IsNullOrEmpty is false
                // for that ID.
                if (!ArasHelper.IsNullOrEmpty(supersedesId)) {
                    ((PdmNodeBase)newPdmRel).SetSupersedes(supersedesId);
                }
                // With CAD instances, the instance is added to the new relation. No replaced
                // relation is passed here, unlike when the instance is added to an existing
                // relation.
                if (SessionInfo.IsUseCadInstance()) {
                    IDictionary<string, string> instanceAttributes = new Dictionary<string, string>();
                    instanceAttributes.Add("InstanceIsActivatedInCad", childNodeObj.GetPsnNode().IsActivated().ToString());
                    AddInstanceToRelation(instanceInfo.RootElement(), instanceInfo.TransformMatrix().ToFlatString(), instanceInfo.ProductId(), newPdmRel, instanceAttributes, instanceInfo.CopiedProductRelId(), null, instanceInfo.PartFamilyInstanceName());
                }
            }
            else { PendingMessages.Add(new TypedMessage("Could not create relation with instance name '" + instanceInfo.RootElement() + "'.", MessageType.Error)); }
        }

        /// <summary>
        /// Walks the raw SOAP response path Body, Result, Item, Relationships, Item, related_id,
        /// Item down to elements named attrName. It reports whether any of them has exactly
        /// attrValue as text. A null or error item, or no matching elements, gives false.
        /// </summary>
        private bool HasRelatedItemWithAttrVal(Item relatedItems, string attrName, string attrValue) {
            if (relatedItems == null) {
                return false;
            }
            if (relatedItems.isError()) {
                return false;
            }
            IList<XmlElement> attrElements = XmlQuery.FindChildElements(relatedItems.dom.DocumentElement, new List<string>() { "SOAP-ENV:Body", "Result", "Item", "Relationships", "Item", "related_id", "Item", attrName });
            if (attrElements == null) {
                return false;
            }
            foreach (XmlElement attrElement in attrElements) {
                if (attrElement.Name == attrName && attrElement.InnerText == attrValue) {
                    LogWriter.WriteLine("SynchronizePdmStructure.HasRelatedItemWithAttrVal -> found related item with attribute '" + attrName + "' -> '" + attrValue + "'", true);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when the old relation's right item differs from the right node ID the
        /// client sent for the child. Example: an old relation to R1 and client R2 give true. The
        /// Released and Current flags are only logged.
        /// </summary>
        private bool ExpandedAsOlderChild(ChildStructurePsnNodeForSync childNodeObj, Item oldRelationItem) {
            bool result = false;
            bool expandedAsReleased = childNodeObj.GetRelatedPdmObject().PdmInfo() == "Released";
            bool expandedAsCurrent = childNodeObj.GetRelatedPdmObject().PdmInfo() == "Current";
            PdmRelation oldRelation = new PdmRelation(Innovator, SessionInfo, oldRelationItem, true, ref LogWriter, "*", "*");
            PdmObject2 oldRelRightObj = oldRelation.Lock();
            string oldRelRightId = ((PdmNodeBase)oldRelRightObj).CurrentItem().getID();
            string structRelNodeRightItemId = childNodeObj.GetRelatedPdmObject().RightNodeId();
            LogWriter.WriteLine("SynchronizePdmStructure.ExpandedAsOlderChild -> ExpandedAsReleased:'" + expandedAsReleased + "', ExpandedAsCurrent:'" + expandedAsCurrent + "', OldRelRightId:'" + oldRelRightId + "'(version " + oldRelRightObj.Describe() + "), StructRelNodeRightItemId:'" + structRelNodeRightItemId + "'", true);
            if (oldRelRightId != structRelNodeRightItemId) {
                LogWriter.WriteLine("SynchronizePdmStructure.ExpandedAsOlderChild -> Result = true", true);
                result = true;
            }
            return result;
        }

        /// <summary>
        /// Compares the related item's generation with the current generation reported by
        /// GetItemGenerationInfo. Any exception returns false, which makes CreateChildStrucRelation
        /// treat the item as not current and delete the old relation.
        /// </summary>
        private bool RelatedItemIsCurrent(Item relationItem) {
            try {
                PdmRelation relation = new PdmRelation(Innovator, SessionInfo, relationItem, true, ref LogWriter, "*", "*");
                Item relatedItem = ((PdmNodeBase)relation.Lock()).CurrentItem();
                string currentGeneration = "";
                string itemGeneration = "";
                string generationInfo;
                ArasHelper.GetItemGenerationInfo(Innovator, relatedItem, ref currentGeneration, ref itemGeneration, out generationInfo, null);
                LogWriter.WriteLine("SynchronizePdmStructure.RelatedItemIsCurrent -> generation info: '" + currentGeneration + "' / '" + itemGeneration + "'", true);
                return itemGeneration.Equals(currentGeneration);
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.RelatedItemIsCurrent -> caught exception '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
                return false;
            }
        }

        /// <summary>
        /// Looks up the relation with this instance name under the main file, whatever its right
        /// item, and returns it through existingPdmRel when found. The return value says whether
        /// CheckDeleteExistingRelation wants it moved. A failed lookup gives null and false.
        /// </summary>
        private bool CheckExistingRelation(MainPsnNodeSync MainPsnNodeObj, ChildStructurePsnNodeForSync childNodeObj, PsnInstanceInfo instanceInfo,
            string relationType, ref PdmRelation existingPdmRel) {
            bool deleteExistingRelation = false;
            Item existingRelationItem = null;
            existingPdmRel = null;
            try {
                existingRelationItem = ArasHelper.GetRelations(Innovator, ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos().PdmObjectId(), null, relationType, SessionInfo.GetDocStructInstanceNameAttr(), instanceInfo.RootElement());
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation -> special check (1) -> caught error:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }
            if (existingRelationItem != null) {
                deleteExistingRelation = CheckDeleteExistingRelation(childNodeObj, existingRelationItem);
                PdmRelation existingRelation = new PdmRelation(Innovator, SessionInfo, existingRelationItem, true, ref LogWriter, "*", "*");
                existingPdmRel = existingRelation;
            }
            return deleteExistingRelation;
        }

        /// <summary>
        /// Returns true only when the child's file object and the relation's right object share a
        /// config_id but differ in generation. Example: config C generation 3 against C generation
        /// 2 gives true. Equal generations or different config IDs give false, as do a missing
        /// object or any error.
        /// </summary>
        private bool CheckDeleteExistingRelation(ChildStructurePsnNodeForSync childNodeObj, Item existingRelationItem) {
            bool deleteRelation = false;
            try {
                if (((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos() != null) {
                    PdmObject2 childPdmObj = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().GetPdmObject();
                    if (childPdmObj != null) {
                        string childDescription = ((PdmNodeBase)childPdmObj).Describe();
                        string childConfigId = ((PdmNodeBase)childPdmObj).GetItemProperty("config_id");
                        string childGeneration = ((PdmNodeBase)childPdmObj).GetItemProperty("generation");
                        LogWriter.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation -> child file PDM node: '" + childDescription + "'/'" + childConfigId + "'/'" + childGeneration + "'", true);
                        PdmRelation existingRelation = new PdmRelation(Innovator, SessionInfo, existingRelationItem, true, ref LogWriter, "*", "*");
                        PdmObject2 existingChildPdmObj = existingRelation.Lock();
                        if (existingChildPdmObj != null) {
                            string existingDescription = ((PdmNodeBase)existingChildPdmObj).Describe();
                            string existingConfigId = ((PdmNodeBase)existingChildPdmObj).GetItemProperty("config_id");
                            string existingGeneration = ((PdmNodeBase)existingChildPdmObj).GetItemProperty("generation");
                            LogWriter.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation -> existing child file PDM node: '" + existingDescription + "'/'" + existingConfigId + "'/'" + existingGeneration + "'", true);
                            if (childConfigId == existingConfigId && childGeneration != existingGeneration) {
                                LogWriter.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation -> different generation of same item, delete the relation", true);
                                deleteRelation = true;
                            }
                            else {
                                LogWriter.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation -> not different generation of same item, do not delete the relation", true);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                LogWriter.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation -> caught error:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }
            return deleteRelation;
        }

        /// <summary>
        /// Synchronizes auxiliary documents in BOM mode, under the element named xpath. Children
        /// deleted in CAD have their relations removed and listed for deletion in the response.
        /// Other children are processed and get a relation from the main file, reused from the
        /// cache, found in Aras or newly created. Children whose relation could not be made are
        /// left out of the returned list.
        /// </summary>
        private List<ChildStructurePsnNodeForSync> ProcessAuxiliaryCadDocuments(string syncPdmInfo, MainPsnNodeSync MainPsnNodeObj,
            string xpath, string name, string fromTemplate) {
            ItemCollectionMerger itemCollectionMerger = new ItemCollectionMerger();
            XmlElement elem = XmlQuery.FindFirstChild(RequestElement, xpath);
            // A BOM main node whose part node has the default status aborts the whole
            // synchronisation before any child is built.
            if (MainPsnNodeObj.IsBom() && ((StructurePsnNodeForSync)MainPsnNodeObj).GetContext().PdmStatus() == default(ModeF)) {
                throw new PwbResponseBuildException("SynchronizePdmStructure.PerformAction -> PartPdmNodeForSync.PdmStatus == PdmStatus.NOT_IN_PDM !");
            }
            // relationType lives across loop iterations: once it is switched to the document
            // structure class below, all later children keep using that class.
            string relationType = SessionInfo.GetPartToCadDocRelation();
            IList<XmlElement> auxPsnNodes = XmlQuery.FindChildElements(elem, name);
            List<ChildStructurePsnNodeForSync> processedChildNodes = new List<ChildStructurePsnNodeForSync>();
            IDictionary<string, ChildStructurePsnNodeForSync> processedByItemNumber = new Dictionary<string, ChildStructurePsnNodeForSync>();
            foreach (XmlElement auxPsnNode in auxPsnNodes) {
                ChildStructurePsnNodeForSync childNodeObj = new ChildStructurePsnNodeForSync(Innovator, GetSessionInfo2(),
                    auxPsnNode, name, MainPsnNodeObj,
                    ref ResponseElement, ref _ListOfAffectedPdmObjs, ref _CadInstanceAndCorrInfo, ref RelObjs, ref PendingMessages,
                    ref _TransactionState, ref LogWriter);
                // Unlike the non-BOM path, a child without a part node borrows the main part node
                // regardless of the session's BOM setting.
                if (((StructurePsnNodeForSync)childNodeObj).GetContext() == null) {
                    LogWriter.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments -> setting ChildNode.PartPdmNode", true);
                    childNodeObj.SetPartPdmObject(((StructurePsnNodeForSync)MainPsnNodeObj).GetContext());
                }

                // For a child deleted in CAD, its file item must exist, and its relations of the
                // current type are fetched. When there is not exactly one part-to-CAD relation,
                // the document structure relations of the sub class are fetched instead. Finding
                // none of those aborts.
                if (childNodeObj.GetContext()) {
                    PdmNodeForSync filePdmNode = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos();
                    string fileItemType = ClassNameMapper.GetMainClass(filePdmNode.PdmClass());
                    Item fileItem = Innovator.getItemById(fileItemType, filePdmNode.PdmObjectId());
                    ArasHelper.RequireItem(fileItem, "Object of type '" + fileItemType + "' does not exist.", null);
                    PdmObject2 filePdmObject = new PdmObject2(Innovator, GetSessionInfo2(), ref fileItem, ref LogWriter);
                    bool fetchFlag = false;
                    ICollection<PdmRelation> expandedRelations = itemCollectionMerger.FetchAndSyncItems(Innovator, GetSessionInfo2(), ResponseDocument, LogWriter, filePdmObject, relationType, null, fetchFlag, SessionInfo.GetPdmPartClass());
                    if (expandedRelations != null) {
                        int expandedRelationsCount = expandedRelations.Count;
                        if (expandedRelationsCount != 1 && relationType == SessionInfo.GetPartToCadDocRelation()) {
                            relationType = SessionInfo.GetDocStructMainClass();
                            expandedRelations = itemCollectionMerger.FetchAndSyncItems(Innovator, GetSessionInfo2(), ResponseDocument, LogWriter, filePdmObject, relationType, SessionInfo.GetDocStructSubClass(), fetchFlag, SessionInfo.GetPdmPartClass());
                            if (expandedRelations.Count == 0) {
                                throw new PwbResponseBuildException("SynchronizePdmStructure.PerformAction -> ExpandedRelationsCount == " + expandedRelationsCount + " != 1 !");
                            }
                        }
                        XmlElement structRelElem = ((PdmFileNode)childNodeObj.GetRelatedPdmObject()).RootElement;
                        string instanceName = XmlQuery.GetSingleNodeValue(structRelElem, "pdmNode/" + SessionInfo.GetPropertiesTag() + "/a[@name=\"" + SessionInfo.GetInstanceNamePwbInfoAttr() + "\"]");
                        // Part-to-CAD relations are handled without any filter. For structure
                        // relations, only those whose right item matches the child relation node's
                        // LeftNodeId are handled, and an error reading the right item skips the
                        // relation.
                        foreach (PdmRelation relation in expandedRelations) {
                            if (relationType == SessionInfo.GetPartToCadDocRelation()) {
                                relation.GetItem();
                            }
                            else if (childNodeObj.GetRelatedPdmObject() != null) {
                                try {
                                    if (((PdmNodeBase)relation.Lock()).CurrentItem().getID() != childNodeObj.GetRelatedPdmObject().LeftNodeId()) {
                                        continue;
                                    }
                                }
                                catch (Exception e) {
                                    LogWriter.WriteLine("ProcessAuxiliaryCadDocuments -> caught exception:'" + e.Message + "'", true);
                                    LogWriter.WriteLine(e.StackTrace, true);
                                    continue;
                                }
                                // With an instance name, CAD instances remove just that instance.
                                // Without CAD instances the relation must carry that instance
                                // name, or it is skipped.
                                if (!ArasHelper.IsNullOrEmpty(instanceName)) {
                                    if (SessionInfo.IsUseCadInstance()) {
                                        Item overriddenRelation = null;
                                        bool listLocked = false;
                                        RemoveInstancesFromMultiQuantityRel(new string[] { instanceName }, relation, ref overriddenRelation, out listLocked);
                                    }
                                    else {
                                        string relInstanceName = ((PdmNodeBase)relation).GetItemProperty(SessionInfo.GetInstNamePdmAttr());
                                        if (ArasHelper.IsNullOrEmpty(relInstanceName) || relInstanceName != instanceName) {
                                            continue;
                                        }
                                        relation.GetItem();
                                    }
                                }
                            }
                            string leftDisplayName = ArasHelper.GetDisplayName(((PdmNodeBase)relation.ClearAttributes()).CurrentItem(), SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());
                            string rightDisplayName = ArasHelper.GetDisplayName(((PdmNodeBase)relation.Lock()).CurrentItem(), SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());
                            ShowInformation("Removed relation type: '" + ((PdmNodeBase)relation).CurrentItem().getType() + "' between objects '" + leftDisplayName + "' and '" + rightDisplayName + "'");
                            // A relation is listed for deletion when it has no instances left, and
                            // part-to-CAD relations always are. The last argument is false for the
                            // Creo client.
                            if (relation.IsLockedByUser2().Count == 0 || relationType == SessionInfo.GetPartToCadDocRelation()) {
                                RelationToDeleteWriter relationToDeleteWriter = new RelationToDeleteWriter();
                                relationToDeleteWriter.AppendRelationToDelete(((PdmNodeBase)relation).CurrentItem().getID(), ref ResponseElement, !(SessionInfo.GetCadClient() == "Creo"));
                            }
                        }
                    }
                }
                else {
                    bool alreadyProcessed = false;
                    // A non-drawing document whose item number was already seen reuses the first
                    // node's file, CAD and relation nodes instead of being processed again.
                    if (!SessionInfo.IsCatDrawingType(((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PdmClass()) && processedByItemNumber.ContainsKey(childNodeObj.GetPsnNode().RootElement())) {
                        ChildStructurePsnNodeForSync alreadyProcessedChildNode = processedByItemNumber[childNodeObj.GetPsnNode().RootElement()];
                        childNodeObj.SetCadPdmObject(((StructurePsnNodeForSync)alreadyProcessedChildNode).CustomSyncInfos());
                        childNodeObj.SetPsnNode(alreadyProcessedChildNode.GetPsnNode());
                        childNodeObj.SetRelatedPdmObject(alreadyProcessedChildNode.GetRelatedPdmObject());
                        alreadyProcessed = true;
                    }
                    // A non-drawing child outside BOM mode switches relationType to the document
                    // structure class, for this child and all later ones.
                    if (!SessionInfo.IsCatDrawingType(((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos().PdmClass()) && !childNodeObj.IsBom()) {
                        relationType = SessionInfo.GetDocStructMainClass();
                    }
                    if (!alreadyProcessed) {
                        // A reused child is not processed again, and the root-delete flag is
                        // always false for auxiliary documents.
                        childNodeObj.Process(MainPsnNodeObj.GetPartDialogAttributes(), syncPdmInfo, false, fromTemplate, _PartPdmProtectionOverridden);
                    }
                    PdmNodeForSync filePdmNode = ((StructurePsnNodeForSync)childNodeObj).CustomSyncInfos();
                    PdmNodeForSync mainFileNode = ((StructurePsnNodeForSync)MainPsnNodeObj).CustomSyncInfos();
                    bool shouldDeleteOldPdmRelation = false;
                    if (mainFileNode != null) {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments -> MainPsnNodeObj.FilePdmNode.PdmStatus:'" + mainFileNode.PdmStatus() + "'", true);
                        // With REMOVE_PART_TO_FILE_RELATION and a main file in status First, no
                        // relation is created below and the state is set to Second. With any other
                        // main file status, the part-to-CAD relation between the main part and
                        // this file is deleted at once and listed in the response. If that
                        // deletion fails, a warning gives the reason.
                        shouldDeleteOldPdmRelation = filePdmNode.PdmInfo() == "REMOVE_PART_TO_FILE_RELATION" && mainFileNode.PdmStatus() == ModeF.First;
                        if (filePdmNode.PdmInfo() == "REMOVE_PART_TO_FILE_RELATION" && !shouldDeleteOldPdmRelation) {
                            Item oldCcPdmRelRslt = ArasHelper.GetRelations(Innovator, ((StructurePsnNodeForSync)MainPsnNodeObj).GetContext().PdmObjectId(), filePdmNode.PdmObjectId(), SessionInfo.GetPartToCadDocRelation(), new Dictionary<string, string>());
                            if (oldCcPdmRelRslt != null && !oldCcPdmRelRslt.isError()) {
                                Item delOldPdmRelRslt = ArasHelper.DeleteItem(Innovator, oldCcPdmRelRslt.getType(), oldCcPdmRelRslt.getID());
                                if (!delOldPdmRelRslt.isError()) {
                                    AddCustomTagToResponse("relationToDelete", oldCcPdmRelRslt.getID());
                                }
                                else {
                                    string strError = delOldPdmRelRslt.getErrorString();
                                    ShowMessage("Could not delete '" + oldCcPdmRelRslt.getType() + "' relation (" +
                                                strError + ")", MessageType.Warning);
                                }
                            }
                        }
                    }

                    // A new file (status Second), a file in status Third flagged
                    // NOT_RELATED_TO_PART or REMOVE_PART_TO_FILE_RELATION, and a reused child all
                    // go through the find-or-create step below.
                    bool addRelation = filePdmNode.PdmStatus() == ModeF.Second;
                    bool removeRelation = filePdmNode.PdmStatus() == ModeF.Third && (filePdmNode.PdmInfo() == "NOT_RELATED_TO_PART" || filePdmNode.PdmInfo() == "REMOVE_PART_TO_FILE_RELATION");
                    bool relationCreationFailed = false;
                    if (addRelation || removeRelation || alreadyProcessed) {
                        PdmRelation nPdmObjRelation = null;
                        // A reused child takes the cached relation from the main file to this
                        // file. Without CAD instances, its instance name must also match.
                        if (alreadyProcessed) {
                            foreach (KeyValuePair<string, PdmRelation> pair in _CadInstanceAndCorrInfo) {
                                PdmRelation anObj = pair.Value;
                                string lhsItemId = ((PdmNodeBase)anObj.ClearAttributes()).CurrentItem().getID();
                                string rhsItemId = ((PdmNodeBase)anObj.Lock()).CurrentItem().getID();
                                if (lhsItemId == mainFileNode.PdmObjectId() && rhsItemId == filePdmNode.PdmObjectId()) {
                                    if (!SessionInfo.IsUseCadInstance()) {
                                        if (((PdmNodeBase)anObj).CurrentItem().getProperty(SessionInfo.GetDocStructInstanceNameAttr()) != ((StructurePsnNodeForSync)childNodeObj).ParentNode().RootElement()) {
                                            continue;
                                        }
                                    }
                                    nPdmObjRelation = anObj;
                                    break;
                                }
                            }
                        }
                        else {
                            Dictionary<string, string> relationFilter = new Dictionary<string, string>();
                            if (!SessionInfo.IsUseCadInstance() && ((StructurePsnNodeForSync)childNodeObj).ParentNode() != null) {
                                relationFilter.Add(SessionInfo.GetDocStructInstanceNameAttr(), ((StructurePsnNodeForSync)childNodeObj).ParentNode().RootElement());
                            }
                            // Otherwise an existing relation is looked up in Aras, but only for a
                            // non-BOM child, and a relation found there is added to the cache.
                            if (!childNodeObj.IsBom() && mainFileNode != null) {
                                Item existingRelationItem = ArasHelper.GetRelations(Innovator, mainFileNode.PdmObjectId(), filePdmNode.PdmObjectId(), relationType, relationFilter);
                                if (existingRelationItem != null && !existingRelationItem.isError()) {
                                    nPdmObjRelation = new PdmRelation(Innovator, GetSessionInfo2(), existingRelationItem, true, ref LogWriter, "*", "*");
                                    _CadInstanceAndCorrInfo.Add(existingRelationItem.getID(), nPdmObjRelation);
                                }
                            }
                        }
                        if (nPdmObjRelation == null) {
                            Dictionary<string, string> dictAttrForRelation = new Dictionary<string, string>();
                            if (!SessionInfo.IsUseCadInstance() && ((StructurePsnNodeForSync)childNodeObj).ParentNode() != null) {
                                dictAttrForRelation.Add(SessionInfo.GetDocStructInstanceNameAttr(), ((StructurePsnNodeForSync)childNodeObj).ParentNode().RootElement());
                                dictAttrForRelation.Add(SessionInfo.GetDocStructTrafoAttr(), ((StructurePsnNodeForSync)childNodeObj).ParentNode().TransformMatrix().ToFlatString());
                                dictAttrForRelation.Add(SessionInfo.GetDocStructInstanceDescriptionAttr(), ((StructurePsnNodeForSync)childNodeObj).ParentNode().ProductId());
                            }
                            // In the other case _TransactionState is assigned directly rather than
                            // through SetTransactionState.
                            if (!shouldDeleteOldPdmRelation) {
                                nPdmObjRelation = MainPsnNodeObj.CreateRelationToChild(relationType, filePdmNode, dictAttrForRelation, null);
                            }
                            else {
                                _TransactionState = ModeF2.Second;
                            }
                            // A new relation is cached once under its item ID, so it reaches the
                            // response.
                            if (nPdmObjRelation != null && ((PdmNodeBase)nPdmObjRelation).CurrentItem() != null && !_CadInstanceAndCorrInfo.ContainsKey(((PdmNodeBase)nPdmObjRelation).CurrentItem().getID())) {
                                _CadInstanceAndCorrInfo.Add(((PdmNodeBase)nPdmObjRelation).CurrentItem().getID(), nPdmObjRelation);
                            }
                        }
                        if (nPdmObjRelation != null) {
                            // With CAD instances, the child's instance is added to the found or
                            // new relation.
                            if (SessionInfo.IsUseCadInstance() && ((StructurePsnNodeForSync)childNodeObj).ParentNode() != null) {
                                PsnInstanceInfo instanceInfo = ((StructurePsnNodeForSync)childNodeObj).ParentNode();
                                AddInstanceToRelation(instanceInfo.RootElement(), instanceInfo.TransformMatrix().ToFlatString(), instanceInfo.ProductId(), nPdmObjRelation, null, null, null, instanceInfo.PartFamilyInstanceName());
                            }
                            if (childNodeObj.GetRelatedPdmObject() != null) {
                                childNodeObj.GetRelatedPdmObject().PdmStatus(ModeF.Second);
                                childNodeObj.GetRelatedPdmObject().PdmClass(nPdmObjRelation.GetPdmClass());
                                childNodeObj.GetRelatedPdmObject().PdmObjectId(((PdmNodeBase)nPdmObjRelation).CurrentItem().getID());
                            }
                        }
                        else {
                            relationCreationFailed = true;
                        }
                    }
                    // A child without a relation is dropped from the result. Unless the relation
                    // was left out deliberately by the first branch above, its new file object is
                    // removed from the affected list, GetItem is called on it and a Deleted
                    // message is queued.
                    if (!relationCreationFailed) {
                        processedChildNodes.Add(childNodeObj);
                    }
                    else if (!shouldDeleteOldPdmRelation) {
                        LogWriter.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments -> deleting newly created aux obj", true);
                        PdmObject2 newlyCreatedPdmObj = filePdmNode.GetPdmObject();
                        string deletedMessage = "Deleted '" + ((PdmNodeBase)newlyCreatedPdmObj).GetPdmClass() + "' with name '" + ((PdmNodeBase)newlyCreatedPdmObj).Describe() + "'";
                        _ListOfAffectedPdmObjs.Remove(newlyCreatedPdmObj);
                        newlyCreatedPdmObj.GetItem();
                        PendingMessages.Add(new TypedMessage(deletedMessage, MessageType.Information));
                    }
                }
                // The first node for each item number is registered after its processing, so later
                // nodes with that number reuse it.
                if (childNodeObj.GetPsnNode() != null && !processedByItemNumber.ContainsKey(childNodeObj.GetPsnNode().RootElement())) {
                    processedByItemNumber.Add(childNodeObj.GetPsnNode().RootElement(), childNodeObj);
                }
            }
            return processedChildNodes;
        }

        /// <summary>
        /// Queues the cancel warning and writes the response. CreateResponse has already set the
        /// state to Fifth, which the status shows as CANCELLED_BY_USER.
        /// </summary>
        private void CancelTransaction() {
            ShowMessage("The user has cancelled the transaction!", MessageType.Warning);
            WriteResponseXml();
        }

        /// <summary>
        /// The call order fixes the response layout: ref file nodes first, then the messages, then
        /// the transaction status.
        /// </summary>
        private void WriteResponseXml() {
            AddRefCadFileNodesToResponse();
            ProcessPendingMessages();
            AddTransactionStatusToResponse();
        }

        /// <summary>
        /// Released objects only produce a message asking the user to reload, and are not written.
        /// Other objects are written with PwbNewlyCreated set to true outside the BOM part
        /// structure, and without it inside. Every cached relation follows.
        /// </summary>
        private void AddNewlyCreatedPdmObjsAndRelsToResponseXml() {
            foreach (PdmObject2 pdmObj in _ListOfAffectedPdmObjs) {
                if (pdmObj.IsReleased()) {
                    string displayName = ArasHelper.GetDisplayName(((PdmNodeBase)pdmObj).CurrentItem(), SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());
                    ShowInformation("A new revision of the item '" + displayName + "' was created. Please re-expand/re-load the current structure.");
                }
                else if (!SessionInfo.IsUseBomPartStructure()) {
                    Dictionary<string, string> additionalAttributes = new Dictionary<string, string>();
                    additionalAttributes.Add("PwbNewlyCreated", "true");
                    ResponseBuilder.AppendNodeWithOptions((PdmNodeBase)pdmObj, additionalAttributes, ref ResponseElement);
                }
                else {
                    ResponseBuilder.AppendNode((PdmNodeBase)pdmObj, ref ResponseElement);
                }
            }
            foreach (KeyValuePair<string, PdmRelation> pair in _CadInstanceAndCorrInfo) {
                ResponseBuilder.AppendNode((PdmNodeBase)pair.Value, ref ResponseElement);
            }
        }

        /// <summary>
        /// The container is always written and marked with containsLists, even when RelObjs is
        /// empty.
        /// </summary>
        private void AddRefCadFileNodesToResponse() {
            XmlElement refCadFileNodesElem = ResponseDocument.CreateElement(SessionInfo.GetRefFileNodesAttr());
            refCadFileNodesElem.SetAttribute("containsLists", "*");
            ResponseElement.AppendChild(refCadFileNodesElem);
            foreach (RefCadFileNodeForSync refCadFileNode in RelObjs) {
                refCadFileNodesElem.AppendChild(refCadFileNode.BuildXmlNode());
            }
        }

        private void AddTransactionStatusToResponse() {
            // Any state not listed below is written as INVALID.
            string transactionStatus = "INVALID";
            switch (GetTransactionState()) {
                case ModeF2.First:
                    transactionStatus = "SUCCEEDED";
                    break;
                case ModeF2.Second:
                    transactionStatus = "FAILED";
                    break;
                case ModeF2.Third:
                    transactionStatus = "FAILED_SESSIONTIMEOUT";
                    break;
                case ModeF2.Fourth:
                    transactionStatus = "WORKING";
                    break;
                case ModeF2.Fifth:
                    transactionStatus = "CANCELLED_BY_USER";
                    break;
                case ModeF2.Sixth:
                    transactionStatus = "CHECK_FAILED";
                    break;
            }
            XmlElement transactionStatusElem = ResponseDocument.CreateElement("transactionStatus");
            XmlText transactionStatusText = ResponseDocument.CreateTextNode(transactionStatus);
            transactionStatusElem.AppendChild(transactionStatusText);
            ResponseElement.AppendChild(transactionStatusElem);
        }

        private ModeF2 GetTransactionState() {
            return _TransactionState;
        }

        /// <summary>
        /// A failed state is never overwritten; a session timeout can only be turned into a failure.
        /// </summary>
        private void SetTransactionState(ModeF2 transactionState) {
            // Example: after Second, a later First or Fourth is ignored. After Third, First is
            // ignored but Second is accepted.
            if (_TransactionState == ModeF2.Second) {
                return;
            }
            if (_TransactionState == ModeF2.Third && transactionState != ModeF2.Second) {
                return;
            }
            _TransactionState = transactionState;
        }
    }
}

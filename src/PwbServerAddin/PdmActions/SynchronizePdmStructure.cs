/*
 * Synchronizes a CAD structure sent by the client with the PDM database through the Aras IOM API.
 * The constructor parses the request flags. PerformAction then runs an optional custom pre-check
 * and processes the main node. Next it handles either auxiliary documents (BOM mode) or child and
 * surplus child documents (non-BOM mode), followed by design tables and post-processing of newly
 * created objects, and finally writes the response XML. The node and manager objects receive the
 * shared lists of new objects, new relations, reference file nodes, user messages and the
 * transaction status by ref, so every step adds to the same collections that the response is built
 * from at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;

using Aras.IOM;

using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;

using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Handles one synchronize request. Its state is filled in the constructor, extended while
    /// PerformAction runs, and turned into response XML at the end, so an instance serves a single
    /// call of PerformAction.
    /// </summary>
    class SynchronizePdmStructure : PdmAction
    {
        /// <summary>
        /// Backing field of Status. It is also handed by ref to every node object created here, so
        /// any write those objects make to it goes past the rules enforced by the Status setter.
        /// </summary>
        private TransactionStatus _TransactionStatus;

        /// <summary>
        /// Holds the first '|'-separated part of the "information" attribute, or the whole
        /// attribute when it has no '|'. It is passed unchanged to every Process call of the main
        /// and child nodes.
        /// </summary>
        private readonly string _CreateNewVersionsStr;
        /// <summary>
        /// True only when the second part of "information" is exactly "true". It stays false when
        /// the attribute holds no '|'. Child processing in BOM mode passes false instead of this
        /// value.
        /// </summary>
        private readonly bool _CreateParts;

          /// <summary>
          /// True only when the fourth part of "information" is exactly "true". It is passed to
          /// every node Process call in both modes.
          /// </summary>
          private readonly bool _ReconnectAtUpdate;
        /// <summary>
        /// Raw value of the CheckPostProcUpdate request attribute. An empty value means the
        /// pre-check in PerformAction is skipped.
        /// </summary>
        private readonly string _CheckPostProcUpdateStr;

        /// <summary>
        /// Every node object, design table manager and the constructor path append the objects they
        /// create to this list. Post-processing, flexible-item caching and the response all read
        /// it. Auxiliary processing removes an entry again when it deletes an object it just
        /// created.
        /// </summary>
        private List<PdmObject> _NewlyCreatedPdmObjs = new List<PdmObject>();

        /// <summary>
        /// Keyed by the relation item id, so touching the same relation again replaces the entry
        /// instead of duplicating it. Every value is written to the response by
        /// AddNewlyCreatedPdmObjsAndRelsToResponseXml.
        /// </summary>
        private IDictionary<string, PdmRelation> _NewlyCreatedPdmRels = new Dictionary<string, PdmRelation>();

        /// <summary>
        /// Ids of design table relations removed during processing. They are emitted as
        /// relationToDelete tags only after WriteResponseXml has run.
        /// </summary>
        private readonly List<string> _DeletedDesignTableRelations = new List<string>();

        // undelivered objects, to be appended to the response of this operation
        private HashSet<RefCadFileNodeForSync> _RefCadFileNodes = new HashSet<RefCadFileNodeForSync>();

        /// <summary>
        /// Name of the request attribute that can switch off moving relations to the current child
        /// generation.
        /// </summary>
        private readonly string _MoveRelsToCurrentAttrName = "MoveRelsToCurrent";
        /// <summary>
        /// Defaults to true. The constructor turns it off only when the attribute holds the exact
        /// text "false"; any other value, including an absent one, keeps it on.
        /// </summary>
        private readonly bool _MoveRelsToCurrent = true;
          /// <summary>
          /// Name of the request attribute whose text is forwarded to the custom pre-check method.
          /// </summary>
          readonly string _CheckPostProcUpdate = "CheckPostProcUpdate";

        /// <summary>
        /// Reads all request flags up front so that PerformAction works only from fields. When
        /// flexible item info is on, it also caches data for the file nodes named in the request
        /// before any processing starts.
        /// </summary>
        public SynchronizePdmStructure(Aras.IOM.Innovator InnovatorObj, System.Xml.XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
            // Expected format: four '|'-separated parts. For example, "X|true|false|true" gives
            // create-new-versions "X", create parts true, BOM setting "false" passed to the
            // session, and reconnect true.
            string syncPdmInfo = _RequestFunctionElement.GetAttribute("information");
            _Log.WriteLine("SynchronizePdmStructure.SynchronizePdmStructure"
                + " -> SyncPdmInfo:'" + syncPdmInfo + "'", true);

            // Without a '|' the whole text becomes the create-new-versions value. _CreateParts and
            // _ReconnectAtUpdate then keep their default false, and the session's BOM setting is
            // not touched.
            if (syncPdmInfo.Contains("|"))
            {
                string[] syncPdmInfoParts = syncPdmInfo.Split('|');
                int syncPdmInfoPartsLength = syncPdmInfoParts.Length;
                // Any part count other than four is rejected. For example, "a|b|c" splits into 3
                // parts and throws. Empty parts still count, so "|||" passes this check.
                if (syncPdmInfoPartsLength != 4)
                {
                    throw new PwbInternalSrvExc("SynchronizePdmStructure.SynchronizePdmStructure"
                        + " -> ArrayLength == " + syncPdmInfoPartsLength.ToString() + " != 4 !");
                }
                _CreateNewVersionsStr = syncPdmInfoParts[0];
                // The comparison is case-sensitive, so "True" or "TRUE" yields false.
                _CreateParts = (syncPdmInfoParts[1] == "true" ? true : false);
                string usePartBomStr = syncPdmInfoParts[2];
                // The raw third part goes straight to the session. PerformAction and
                // ProcessChildCadDocuments later read it back through UseBomPartStructure.
                _PdmSessionInfoObj.SetUseBomPartStructure(usePartBomStr);


                _ReconnectAtUpdate = (syncPdmInfoParts[3] == "true" ? true : false);
            }
            else
            {
                _CreateNewVersionsStr = syncPdmInfo;
            }

            // XmlElement.GetAttribute returns an empty string for a missing attribute, so an
            // absent attribute leaves the default true in place.
            string moveRelsToCurrentStr = _RequestFunctionElement.GetAttribute(_MoveRelsToCurrentAttrName);
            _Log.WriteLine("SynchronizePdmStructure.SynchronizePdmStructure"
                + " -> MoveRelsToCurrentStr:'" + moveRelsToCurrentStr + "'", true);
            if (!string.IsNullOrEmpty(moveRelsToCurrentStr))
            {
                // Only the exact lower-case text "false" disables moving relations to current.
                // Values such as "False" or "0" leave it enabled.
                if (moveRelsToCurrentStr == "false")
                {
                    _MoveRelsToCurrent = false;
                }
            }

            // A missing attribute yields an empty string, which PerformAction treats as "no
            // pre-check".
            _CheckPostProcUpdateStr = _RequestFunctionElement.GetAttribute(_CheckPostProcUpdate);

            // The cache is filled here, before PerformAction runs, so it reflects the objects as
            // they were before this synchronization changes them.
            if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
            {
                SaveCadPdmNodesInSession();
            }
        }

           /// <summary>
           /// Calls the custom server method named by the session, passing the request text under
           /// the key InputAttrXmlString. Returns false only when something in the call chain
           /// throws. In that case the exception message becomes a warning for the user and
           /// PerformAction stops with CHECK_FAILED. A non-empty method result is shown to the user
           /// as information and still counts as success.
           /// </summary>
           bool CheckPostProcUpdate(string CheckPostProcUpdateStr)
        {
            _Log.WriteLine("SynchronizePdmStructure.CheckPostProcUpdate"
                + " -> CheckPostProcUpdateStr:'" + CheckPostProcUpdateStr + "'", true);

            IDictionary<string, string> InputAttrDict = new Dictionary<string, string>();
            InputAttrDict.Add("InputAttrXmlString", CheckPostProcUpdateStr);

            try
            {
                PdmNodeUtil CallCaddMethodsUtilObj = new PdmNodeUtil();

                // The method name comes from session configuration. PerformAction calls this only
                // when that name and the request text are both non-empty.
                Item MethodResultItem = CallCaddMethodsUtilObj.CallCustomServerMethodWithInputDict(_Innovator, _PdmSessionInfoObj, _Log, _ArasUtilObj, _PdmSessionInfoObj.GetCheckPostProcUpdateMethodName(), InputAttrDict);

                // If this check throws on an error item, the catch below turns it into a warning
                // and a false return.
                _ArasUtilObj.CheckItem(MethodResultItem);

                string userMessage = MethodResultItem.getResult();
                if (!string.IsNullOrEmpty(userMessage))
                {
                    AddMessageToUser(userMessage, MessageType.Information);
                }
            }
            catch (Exception exception)
            {

                _Log.WriteLine("SynchronizePdmStructure.CheckPostProcUpdate"
                       + " -> caught exception:'" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);

                AddMessageToUser(exception.Message, MessageType.Warning);
                return false;
            }

            return true;
        }


        /// <summary>
        /// Gathers the OBID values of the main file node and of every auxiliary file node in the
        /// request, then has the session retrieve and store flexible item info for them under the
        /// session's CAD file type.
        /// </summary>
        private void SaveCadPdmNodesInSession()
        {
            List<string> PdmObjectIds = new List<string>();

            // Relative XPath under the request element. The main file node sits directly below
            // mainPsnNodeForSync.
            string filePdmNodeForSyncXmlTag = "mainPsnNodeForSync/filePdmNodeForSync";
            XmlElement filePdmNodeForSyncElement = _RequestFunctionElement.SelectSingleNode(filePdmNodeForSyncXmlTag) as XmlElement;
            if (filePdmNodeForSyncElement != null)
            {
                // The createNewVersion value is read here only for the log. It has no effect on
                // which ids are collected.
                string createNewVersionValue = filePdmNodeForSyncElement.GetAttribute("createNewVersion");
                _Log.WriteLine("SynchronizePdmStructure.SaveCadPdmNodesInSession -> CreateNewVersionValue:'" + createNewVersionValue + "'", true);
            }

            // Selects the OBID property element of the main file node. A missing node or empty
            // text adds nothing, so the id list may end up empty.
            XmlNode mainFilePdmNodeObidNode = _RequestFunctionElement.SelectSingleNode(filePdmNodeForSyncXmlTag + "/pdmNode/a[@name='OBID']");
            if (mainFilePdmNodeObidNode != null && !string.IsNullOrEmpty(mainFilePdmNodeObidNode.InnerText))
            {
                PdmObjectIds.Add(mainFilePdmNodeObidNode.InnerText);
            }

            string auxFilePdmNodeForSyncXmlTag = "auxPsnNodesForSync/auxPsnNodeForSync/filePdmNodeForSync";
            // SelectNodes returns an empty list when no auxiliary node matches, so the loop then
            // adds nothing.
            XmlNodeList auxFilePdmNodeObidNodes = _RequestFunctionElement.SelectNodes(auxFilePdmNodeForSyncXmlTag + "/pdmNode/a[@name='OBID']");
            foreach (XmlNode auxFilePdmNodeObidNode in auxFilePdmNodeObidNodes)
            {
                if (auxFilePdmNodeObidNode != null && !string.IsNullOrEmpty(auxFilePdmNodeObidNode.InnerText))
                {
                    PdmObjectIds.Add(auxFilePdmNodeObidNode.InnerText);
                }
            }


            // The ids are passed together with the CAD file type; the PerformAction call later
            // passes new PdmObjects instead of ids.
            _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure", _PdmSessionInfoObj.GetCadFileType(), PdmObjectIds);
        }

        /// <summary>
        /// Runs the whole synchronization and returns the response info that WriteResponseXml
        /// fills. Steps run in a fixed order: pre-check, cancellation check, main node, children
        /// (by mode), design tables, status, post-processing, response assembly, and finally the
        /// relationToDelete tags. Later steps read state left by earlier ones, for example the
        /// processed child lists and _NewlyCreatedPdmObjs.
        /// </summary>
        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("SynchronizePdmStructure.PerformAction", true);


            // Both the request attribute and the configured method name must be non-empty. If
            // either is empty, no check runs and processing continues normally.
            if (!string.IsNullOrEmpty(_CheckPostProcUpdateStr) && !string.IsNullOrEmpty(_PdmSessionInfoObj.GetCheckPostProcUpdateMethodName()))
            {
                if (!CheckPostProcUpdate(_CheckPostProcUpdateStr))
                {
                    // The failed check ends the action before any node is processed. Only
                    // reference nodes, messages and the CHECK_FAILED status are written to the
                    // response.
                    Status = TransactionStatus.CHECK_FAILED;
                    WriteResponseXml(); 
                    return _XmlResponseStringInfoObj;
                }
            }





            // TimeTrace records timing marks through tt.Log and is disposed when the block ends,
            // including on the early cancel return.
            using (TimeTrace tt = new TimeTrace("SynchronizePdmStructure.PerformAction", _PdmSessionInfoObj, true))
            {

            // Set before the cancel check so that a normal run reaches the main node with WORKING,
            // which is later turned into SUCCEEDED.
            Status = TransactionStatus.WORKING;

            XmlElement dialogFromUserXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "dialogFromUser");
            // The client signals cancellation with a dialogFromUser element whose pdmInfo
            // attribute is exactly TRANSACTION_CANCELLED.
            if (dialogFromUserXmlElement != null)
            {
                string transactionCancelledStr = dialogFromUserXmlElement.GetAttribute("pdmInfo");
                if (transactionCancelledStr == "TRANSACTION_CANCELLED")
                {
                    Status = TransactionStatus.CANCELLED_BY_USER;
                }
            }

            // The value is read back through the property, so this branch is taken only if the
            // setter accepted CANCELLED_BY_USER.
            if (Status == TransactionStatus.CANCELLED_BY_USER)
            {
                // Cleanup adds a warning and writes reference nodes, messages and status. No PDM
                // objects are touched on this path.
                Cleanup();
                return _XmlResponseStringInfoObj;
            }

            // fromTemplate is handed to the main node and, in BOM mode, to drawing auxiliary nodes
            // only. Non-drawing auxiliary nodes get null.
            string partNumber = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "partNumber");
            string fromTemplate = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "fromTemplate");

            // Stored in the session before any node object is built, so everything created
            // afterwards can read it.
            _PdmSessionInfoObj.SetExternalOwnerAttrValue(_XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "external_owner"));

            _Log.WriteLine("-> PartNumber: '" + partNumber + "'", true);
            // The first user message is a prefix naming the part number. Messages added later
            // follow it in the response.
            _UserMessages.Add(new UserMessage("Part Number '" + partNumber + "': ", MessageType.Information));

            XmlElement mainPartStructNodeForSyncXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, "mainPsnNodeForSync");
            tt.Log("after first request processing");

            // The main node receives the shared collections and the status field by ref, so
            // whatever it creates or reports lands in this action's state.
            MainStrucPsnNodeForSync MainPsnNodeObj = new MainStrucPsnNodeForSync(_Innovator, GetSessionInfo(),
                mainPartStructNodeForSyncXmlElement, partNumber, fromTemplate,
                ref _ResponseFunctionXmlElement, ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels, ref _RefCadFileNodes,
                ref _UserMessages,
                ref _TransactionStatus,
                ref _Log);
            tt.Log("after MainStrucPsnNodeForSync constructor");

            // Processes the main node with the parsed flags. Children are handled only afterwards,
            // because they rely on the main node's file and part nodes and on its
            // NewVersionHasBeenCreated flag.
            MainPsnNodeObj.Process(_CreateNewVersionsStr, _CreateParts, _ReconnectAtUpdate);
            tt.Log("after MainPsnNodeObj.Process");

            string auxPsnNodesForSyncXmlTag = "auxPsnNodesForSync";
            string auxPsnNodeForSyncXmlTag = "auxPsnNodeForSync";
            string surplusAuxPsnNodeForSyncXmlTag = "surplusAuxPsnNodeForSync";

            // Only one group of these lists is filled, depending on the mode. The others stay
            // empty, so the later response loops and the design table step can iterate them
            // safely.
            List<ChildStrucPsnNodeForSync> ProcessedChildStrucPsnFileNodes = new List<ChildStrucPsnNodeForSync>();

            List<ChildStrucPsnNodeForSync> ProcessedChildDrwNodes = new List<ChildStrucPsnNodeForSync>();
            List<ChildStrucPsnNodeForSync> ProcessedChildNonDrwNodes = new List<ChildStrucPsnNodeForSync>();

                string auxDrwNodesForSyncXmlTag = "auxDrwNodesForSync";
                string auxDrwNodeForSyncXmlTag = "auxDrwNodeForSync";


                // When the session setting and the main node disagree, the main node's IsBOM wins.
                // Only this local variable changes; the session value stays as it was. Code that
                // asks the session directly, such as ProcessChildCadDocuments and
                // AddNewlyCreatedPdmObjsAndRelsToResponseXml, still sees the original setting.
                bool UseBomPartStructure = _PdmSessionInfoObj.UseBomPartStructure();
                if (UseBomPartStructure != MainPsnNodeObj.IsBOM())
                {
                    UseBomPartStructure = MainPsnNodeObj.IsBOM();
                    _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                        + " -> GetSessionInfo().UseBomPartStructure() and MainPsnNodeObj.IsBOM() is not equal ('"
                    + _PdmSessionInfoObj.UseBomPartStructure().ToString() + "' <-> '"
                    + MainPsnNodeObj.IsBOM().ToString() + "', set 'IsBom' to '"
                        + UseBomPartStructure.ToString() + "'", true);
                }

                tt.Log("before aux/child node processing");


                // BOM mode processes the auxiliary PSN nodes without a template first, then the
                // drawing nodes with the template. Both calls share the _NewlyCreatedPdmRels
                // entries made by the first.
                if (UseBomPartStructure)
                {
                    ProcessedChildStrucPsnFileNodes = ProcessAuxiliaryCadDocuments(_CreateNewVersionsStr, MainPsnNodeObj,
                        auxPsnNodesForSyncXmlTag, auxPsnNodeForSyncXmlTag, null);
                    tt.Log("after ProcessAuxiliaryCadDocuments (PSN nodes) (BOM)");

                    ProcessedChildDrwNodes = ProcessAuxiliaryCadDocuments(_CreateNewVersionsStr, MainPsnNodeObj,
                        auxDrwNodesForSyncXmlTag, auxDrwNodeForSyncXmlTag, fromTemplate);
                    tt.Log("after ProcessAuxiliaryCadDocuments (Drw nodes) (BOM)");

                }
                else
                {
                    // In non-BOM mode a main document of drawing type gets no child processing at
                    // all, so both child lists remain empty.
                    string mainClass = MainPsnNodeObj.FilePdmNode.PdmClass;
                    if (!_PdmSessionInfoObj.IsCatDrawingType(mainClass))
                    {
                        ProcessedChildNonDrwNodes = ProcessChildCadDocuments(MainPsnNodeObj,
                            auxPsnNodesForSyncXmlTag, auxPsnNodeForSyncXmlTag);
                        tt.Log("after ProcessChildCadDocuments (non-BOM)");

                        // Surplus children are examined only when the session is configured to
                        // delete instances that are not loaded in CAD.
                        if (_PdmSessionInfoObj.DeleteNotLoadedInstances())
                        {
                            ProcessSurplusChildCadDocuments(MainPsnNodeObj,
                                auxPsnNodesForSyncXmlTag, surplusAuxPsnNodeForSyncXmlTag);
                            tt.Log("after ProcessSurplusChildCadDocuments (non-BOM)");
                        }
                    }
                }

                tt.Log("after aux/child node processing");

            #region design tables for 'current' document

            // Tag names for the reference file node list and its entries come from session
            // configuration.
            string refCatFileNodeListXmlTagName = _PdmSessionInfoObj.GetRefFileNodesAttr();
            string refCatFileNodeXmlTagName = _PdmSessionInfoObj.GetRefFileNodeAttr();


            // Only the non-drawing child list from non-BOM mode is passed in. In BOM mode that
            // list is empty, so a design table can only attach to the main node there.
            if (_PdmSessionInfoObj.UseDesignTables())
            {
                List<PdmRelation> designTableRelsToUpdate = new List<PdmRelation>();
                IDictionary<string, List<DesignTableMgrForSync>> ProcessedDesignTableMgrDict = null;

                ProcessedDesignTableMgrDict = ProcessedDesignTableDocuments(MainPsnNodeObj,
                        ProcessedChildNonDrwNodes,
                        refCatFileNodeListXmlTagName, refCatFileNodeXmlTagName,
                        MainPsnNodeObj.FilePdmNode, ref designTableRelsToUpdate);
                // Pass the information about DesignTableMgrForSync to DesignTableMgrForSync objects of corresponding _RefCatFileNodes (the objects will reference the same "PSN" objects
                //  -> otherwise there would be no 'link' between the MainPsnNodeObj (and its DesignTableMgrForSync child objects) and the corresponding _RefCatFileNodes).
                if (ProcessedDesignTableMgrDict != null && ProcessedDesignTableMgrDict.Count > 0)
                {
                    // Managers are handed to reference file nodes whose part number matches a
                    // dictionary key. Reference nodes without a design table keep none.
                    foreach (RefCadFileNodeForSync refCatFileNode in _RefCadFileNodes)
                    {
                        if (ProcessedDesignTableMgrDict.ContainsKey(refCatFileNode.PdmNodePartNumber))
                        {
                            refCatFileNode.AddDesignTableMgrs(ProcessedDesignTableMgrDict[refCatFileNode.PdmNodePartNumber]);
                        }
                    }
                }



                // Relations changed by design table processing go into the response right away,
                // ahead of the objects and relations written later.
                foreach (PdmRelation updatedRel in designTableRelsToUpdate)
                {
                    _ResponseFactory.GetXmlElement(updatedRel, ref _ResponseFunctionXmlElement);
                }

                tt.Log("after design table processing");
            }

            #endregion design tables for 'current' document


            // The main node's status is copied through the setter, so an earlier FAILED (or
            // FAILED_SESSIONTIMEOUT) is kept.
            Status = MainPsnNodeObj.Status;
            // Only WORKING is promoted. For example, if the main node reported FAILED, the
            // response still says FAILED.
            if (Status == TransactionStatus.WORKING)
            {
                Status = TransactionStatus.SUCCEEDED;
            }



            #region after processing of newly created main CAD object

            // Post-processing runs only when a method name is configured, and only for objects
            // whose GetDataForPostProcNewItem returns true.
            string postProcNewItemMethodName = _PdmSessionInfoObj.GetPostProcNewItemMethodName();
            if (!_ArasUtilObj.IsNullOrEmpty(postProcNewItemMethodName))
            {
                tt.Log("before PostProcNewItemMethod processing");


                // In non-BOM mode the direct child list is built from the processed non-drawing
                // children and stored on the main CAD object. GetChildNodeInfoString later reads
                // that list when the object is among the new ones. An exception here is only
                // logged, so post-processing still runs, possibly without child info.
                bool getChildInfoDirectFromCad = !UseBomPartStructure;
                if (getChildInfoDirectFromCad)
                {
                    try
                    {
                        List<PdmObject> directChildCadObjs = new List<PdmObject>();
                        foreach (ChildStrucPsnNodeForSync NonDrwChildNode in ProcessedChildNonDrwNodes)
                        {
                            directChildCadObjs.Add(NonDrwChildNode.FilePdmNode.GetPdmObject());
                        }
                        MainPsnNodeObj.FilePdmNode.GetPdmObject().ListOfDirectChildCadObjs = directChildCadObjs;
                    }
                    catch (Exception exception)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.PerformAction -> caught exception '" + exception.Message + "'", true);
                        _Log.WriteLine(exception.StackTrace, true);
                    }
                }


                // Stays empty when the main file node, its object or its item is missing. Then no
                // new object can match it below, so no part key is passed.
                string mainNodeCadItemId = "";
                PdmNodeForSync mainFilePdmNode = MainPsnNodeObj.FilePdmNode;
                if (mainFilePdmNode != null)
                {
                    PdmObject mainCadPdmObj = mainFilePdmNode.GetPdmObject();
                    if (mainCadPdmObj != null)
                    {
                        Item mainCadItem = mainCadPdmObj.InternalItem;
                        if (mainCadItem != null)
                        {
                            mainNodeCadItemId = mainCadItem.getID();
                        }
                    }
                }
                _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                    + " -> MainNodeCadItemId:'" + mainNodeCadItemId + "'", true);
                PdmNodeUtil callCaddMethodsUtilObj = new PdmNodeUtil();
                // The method can declare a new revision, which is why this runs before the new
                // objects are written to the response.
                foreach (PdmObject newlyCreatedPdmObj in _NewlyCreatedPdmObjs)
                {
                    // Important: the method can declare a new revision, which must be taken into account when applying the DM status / lifecycle maturity at the client (in other words, the information
                    // passed on to the client must already account for state changes initiated by the method).
                    string currentConfigId;
                    string customDocMasterAttr;
                    bool setAspectPartAsDependent;
                    bool doLateBinding;
                    // Objects for which this returns false are skipped entirely: no child info and
                    // no method call.
                    if (newlyCreatedPdmObj.GetDataForPostProcNewItem(out currentConfigId, out customDocMasterAttr, out setAspectPartAsDependent, out doLateBinding))
                    {
                        string concatenatedChildInfoStr = GetChildNodeInfoString(newlyCreatedPdmObj);
                        if (!_ArasUtilObj.IsNullOrEmpty(concatenatedChildInfoStr))
                        {
                            _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                                + " -> before post-processing new object:"
                                + newlyCreatedPdmObj.GetIdentifyingName(true)
                                + "': ConcatenatedChildInfoStr:'" + concatenatedChildInfoStr + "'", true);
                        }

                        // The part id is passed only when the main part node already existed and
                        // the object being post-processed is the main CAD item. For example, a
                        // newly created child CAD item gets an empty key even though the part
                        // exists.
                        string partNodePdmKey = "";
                        PdmNodeForSync partNode = MainPsnNodeObj.PartPdmNode;
                        if (partNode.PdmStatus == PdmStatus.EXISTING)
                        {
                            PdmObject partPdmObj = partNode.GetPdmObject();
                            if (partPdmObj != null)
                            {
                                Item partItem = partPdmObj.InternalItem;
                                if (partItem != null)
                                {
                                    Item cadItem = newlyCreatedPdmObj.InternalItem;
                                    if (cadItem != null)
                                    {
                                        string cadItemId = cadItem.getID();
                                        _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                                            + " -> CurrentCadItemId:'" + cadItemId + "'", true);

                                        if (cadItemId != "")
                                        {
                                            if (cadItemId == mainNodeCadItemId)
                                            {
                                                partNodePdmKey = partItem.getID();
                                                _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                                                    + " -> node fits, setting corresponding part ID '" + partNodePdmKey + "'", true);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        _Log.WriteLine("SynchronizePdmStructure.PerformAction"
                            + " -> PartNodePdmKey:'" + partNodePdmKey + "'", true);

                        // The response item is handed to ProcessCustomMethodResult right after
                        // each call, so the outcome is handled per object.
                        Item logoutItemResponse;
                        callCaddMethodsUtilObj.CallCustomPostProcNewItemMethod(_PdmSessionInfoObj, _Innovator, _Log, newlyCreatedPdmObj,
                            currentConfigId, setAspectPartAsDependent, doLateBinding, customDocMasterAttr, concatenatedChildInfoStr, partNodePdmKey, out logoutItemResponse);

                        ProcessCustomMethodResult(postProcNewItemMethodName, logoutItemResponse);
                    }
                }


                tt.Log("after PostProcNewItemMethod processing");
            }

            #endregion after processing of newly created main CAD object


            // Flexible info is refreshed for the new objects after post-processing, which may have
            // changed them.
            if (_NewlyCreatedPdmObjs.Count > 0)
            {
                _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure", _NewlyCreatedPdmObjs);
            }

            // Objects and relations are appended before the main node element. The post-processing
            // above has already run, so objects that got a new revision are reported only as a
            // message.
            AddNewlyCreatedPdmObjsAndRelsToResponseXml();
            tt.Log("after AddNewlyCreatedPdmObjsAndRelsToResponseXml");

            // When the part already existed but its CAD file was created in this transaction, the
            // part node's object is also cached and written to the response. The variable named
            // cadPdmobj holds the part node's object here.
            PdmNodeForSync partPdmNode = MainPsnNodeObj.PartPdmNode;
            PdmNodeForSync cadPdmNode = MainPsnNodeObj.FilePdmNode;
            if (partPdmNode != null && cadPdmNode != null)
            {
                if (partPdmNode.PdmStatus == PdmStatus.EXISTING
                && cadPdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
                {
                    PdmObject cadPdmobj = partPdmNode.GetPdmObject();
                    List<PdmObject> listWithPartObj = new List<PdmObject>();
                    listWithPartObj.Add(cadPdmobj);
                    _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("SynchronizePdmStructure", listWithPartObj);
                    _ResponseFactory.GetXmlElement(cadPdmobj, ref _ResponseFunctionXmlElement);
                    tt.Log("after _ResponseFactory.GetXmlElement(PartPdmObj)");
                }

            }

            // The main node's response element is built only now, after all children and relations
            // have updated the node state it reports.
            XmlElement mainPsnNodeForSyncXmlElement = MainPsnNodeObj.GetResponseXmlElement();
            _ResponseFunctionXmlElement.AppendChild(mainPsnNodeForSyncXmlElement);
            tt.Log("after MainPsnNodeObj.GetResponseXmlElement");

            // The BOM check uses the local value, which may differ from the session setting after
            // the override above.
            if (UseBomPartStructure)
            {
                // The auxiliary list element carries containsLists="*". The drawing list element
                // added next does not.
                XmlElement psnNodesForSyncXmlElement = _ResponseXmlDoc.CreateElement(auxPsnNodesForSyncXmlTag);
                psnNodesForSyncXmlElement.SetAttribute("containsLists", "*");
                _ResponseFunctionXmlElement.AppendChild(psnNodesForSyncXmlElement);
                foreach (ChildStrucPsnNodeForSync ChildStrucPsnFileNode in ProcessedChildStrucPsnFileNodes)
                {
                    XmlElement psnNodeForSyncXmlElement = ChildStrucPsnFileNode.GetResponseXmlElement();
                    psnNodesForSyncXmlElement.AppendChild(psnNodeForSyncXmlElement);
                }

                tt.Log("after appending auxiliary CATPart file nodes to response (BOM)");

                /* add forward reference for sync to aux cad node */
                {
                    XmlElement drwNodesForSyncXmlElement = _ResponseXmlDoc.CreateElement(auxDrwNodesForSyncXmlTag);
                    _ResponseFunctionXmlElement.AppendChild(drwNodesForSyncXmlElement);
                    foreach (ChildStrucPsnNodeForSync ChildStrucDrwNode in ProcessedChildDrwNodes)
                    {
                        XmlElement drwNodeForSyncXmlElement = ChildStrucDrwNode.GetResponseXmlElement();
                        drwNodesForSyncXmlElement.AppendChild(drwNodeForSyncXmlElement);
                    }

                    tt.Log("after appending auxiliary CATDrawing file nodes to response (BOM)");
                }
            }
            else
            {
                // In non-BOM mode only the processed non-drawing children are listed. Children
                // deleted in CAD were never added to that list.
                XmlElement psnNodesForSyncXmlElement = _ResponseXmlDoc.CreateElement(auxPsnNodesForSyncXmlTag);
                psnNodesForSyncXmlElement.SetAttribute("containsLists", "*");
                _ResponseFunctionXmlElement.AppendChild(psnNodesForSyncXmlElement);

                foreach (ChildStrucPsnNodeForSync ChildStrucPsnFileNode in ProcessedChildNonDrwNodes)
                {
                    XmlElement psnNodeForSyncXmlElement = ChildStrucPsnFileNode.GetResponseXmlElement();
                    psnNodesForSyncXmlElement.AppendChild(psnNodeForSyncXmlElement);
                }

                tt.Log("after appending auxiliary CATPart file nodes to response (non-BOM)");
            }


            tt.Log("before WriteResponseXml");
            // Appends reference file nodes, user messages and the transaction status, in that
            // order.
            WriteResponseXml();
            tt.Log("after WriteResponseXml");


            // These tags follow the transaction status element, because WriteResponseXml has
            // already run.
            foreach (string deletedRelationId in _DeletedDesignTableRelations)
            {
                AddCustomTagToResponseXml("relationToDelete", deletedRelationId);
            }

            tt.Log("after adding relationToDelete");

            return _XmlResponseStringInfoObj; 
            }
        }

        /*Client can not create the childInfo for multi level SSP, because some children might be from other generation in Aras */
        private string GetChildNodeInfoString(PdmObject PdmObj)
        {
            StringBuilder childInfo = new StringBuilder();

            try
            {

                if (PdmObj.ListOfDirectChildCadObjs.Count > 0)
                {
                    int ListOfDirectChildCadObjsLength = PdmObj.ListOfDirectChildCadObjs.Count;


                    // Tracks item ids already taken, so repeated instances of the same child
                    // produce one entry.
                    HashSet<string> CounterSet = new HashSet<string>();
                    List<PdmObject> FilteredListOfDirectChildCadObjs = new List<PdmObject>();

                    for (int ChildCadObjsCounter = 0; ChildCadObjsCounter < ListOfDirectChildCadObjsLength; ChildCadObjsCounter++)
                    {
                        PdmObject CurrentDirectChildCadObj = PdmObj.ListOfDirectChildCadObjs[ChildCadObjsCounter];

                        string CurrentChildId = CurrentDirectChildCadObj.InternalItem.getID();

                        if (!CounterSet.Contains(CurrentChildId))
                        {
                            CounterSet.Add(CurrentChildId);
                            FilteredListOfDirectChildCadObjs.Add(CurrentDirectChildCadObj);
                        }
                    }

                    _Log.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString"
                        + " -> '" + PdmObj.GetIdentifyingName(true) + "':"
                        + " PdmObj.ListOfDirectChildCadObjs.Count"
                        + " == " + PdmObj.ListOfDirectChildCadObjs.Count.ToString()
                        + ", FilteredListOfDirectChildCadObjs.Count"
                        + " == " + FilteredListOfDirectChildCadObjs.Count.ToString(), true);

                    int FilteredListOfDirectChildCadObjsLength = FilteredListOfDirectChildCadObjs.Count;
                    for (int ChildCounter = 0; ChildCounter < FilteredListOfDirectChildCadObjsLength; ChildCounter++)
                    {
                        PdmObject CurrentDirectChildCadObj = FilteredListOfDirectChildCadObjs[ChildCounter];

                        string CurrentChildId = CurrentDirectChildCadObj.InternalItem.getID();

                        string currentConfigId;
                        string customDocMasterValue;
                        bool setAspectPartAsDependent;
                        bool doLateBinding;
                        if (CurrentDirectChildCadObj.GetDataForPostProcNewItem(out currentConfigId, out customDocMasterValue, out setAspectPartAsDependent, out doLateBinding))
                        {
                            // Empty values become "-", so a field is never blank. For example, an
                            // empty config id gives "A|-|false|false".
                            CurrentChildId = CheckEmptyString(CurrentChildId);
                            currentConfigId = CheckEmptyString(currentConfigId);

                            string setAspectPartAsDependentStr = (setAspectPartAsDependent ? "true" : "false");
                            string doLateBindingStr = (doLateBinding ? "true" : "false");
                            
                            string childNodeInfo = CurrentChildId + "|" + currentConfigId + "|" + setAspectPartAsDependentStr + "|" + doLateBindingStr;

                            _Log.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString"
                                + " -> "
                                + "(" + (ChildCounter + 1).ToString()
                                + "/" + FilteredListOfDirectChildCadObjsLength.ToString()
                                + ") -> "
                                + CurrentDirectChildCadObj.GetIdentifyingName(true) + "':"
                                + " '" + childNodeInfo + "'", true);

                            childInfo.Append(childNodeInfo);

                            // The separator is chosen by position in the filtered list.
                            if (ChildCounter < FilteredListOfDirectChildCadObjsLength - 1)
                            {
                                childInfo.Append("@");
                            }
                        }
                    }
                }

                return childInfo.ToString();
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.GetChildNodeInfoString"
                    + " -> caught exception '" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
                return childInfo.ToString();
            }
        }

        /// <summary>
        /// Replaces a null or empty value with "-"; any other value is returned unchanged.
        /// </summary>
        private string CheckEmptyString(string CurrentChildId)
        {
            if (_ArasUtilObj.IsNullOrEmpty(CurrentChildId))
            {
                CurrentChildId = "-";
            }
            return CurrentChildId;
        }

        /// <summary>
        /// Runs one DesignTableMgrForSync for every reference file node in the request and groups
        /// the managers by resolved part number. Each manager is given the main node or the
        /// processed child whose CAD part number matches, or null if none does. Relations it
        /// reports for deletion are added to _DeletedDesignTableRelations; relations it changes are
        /// added to DesignTableRelsToUpdate.
        /// </summary>
        private IDictionary<string, List<DesignTableMgrForSync>> ProcessedDesignTableDocuments(
            MainStrucPsnNodeForSync MainPsnNodeObj,
            List<ChildStrucPsnNodeForSync> ProcessedChildStrucPsnFileNodes,
            string RefCadFileNodeListXmlTagName,
            string SingleCadFileNodeXmlTagName,
            PdmNodeForSync MainFilePdmNodeForDesignTables,
            ref List<PdmRelation> DesignTableRelsToUpdate)
        {
            IDictionary<string, List<DesignTableMgrForSync>> processedDesignTableMgrDict
                = new Dictionary<string, List<DesignTableMgrForSync>>();

            XmlElement refCatFileNodesXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement,
                RefCadFileNodeListXmlTagName);

            foreach (XmlElement refCatFileNodeXmlElement in _XmlUtilObj.GetChildXmlElements(refCatFileNodesXmlElement,
                SingleCadFileNodeXmlTagName))
            {

                StructurePsnNodeForSync matchingPsnChildOrMainNode = null;


                // The part number is read from the reference node's PSN properties, using the
                // attribute name configured for the environment.
                string PartNumber = _XmlUtilObj.GetNodeValueByXPath(refCatFileNodeXmlElement,
                    "psnNode/" + _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name='"
                    + _PdmSessionInfoObj.GetEnvPartNumberAttribute() + "']");
                // Renames made earlier in the session are applied first. For example, if "P1" was
                // renamed to "P1-new", the manager is matched and keyed under "P1-new".
                if (_PdmSessionInfoObj.RenamedItemNumbers.ContainsKey(PartNumber))
                {
                    _Log.WriteLine("SynchronizePdmStructure.ProcessedDesignTableDocuments"
                        + " -> item number:'" + PartNumber + "' -> '" + _PdmSessionInfoObj.RenamedItemNumbers[PartNumber] + "'", true);
                    PartNumber = _PdmSessionInfoObj.RenamedItemNumbers[PartNumber];
                }

                // The main node is checked first. List.Find returns null when no child matches,
                // and the manager is then processed with a null node.
                if (MainPsnNodeObj.PsnNode.CadPartNumber.Equals(PartNumber))
                {
                    matchingPsnChildOrMainNode = MainPsnNodeObj;
                }
                else
                {
                    matchingPsnChildOrMainNode = ProcessedChildStrucPsnFileNodes.Find(child => child.PsnNode.CadPartNumber.Equals(PartNumber));
                }

                DesignTableMgrForSync PsnDesignTableMgr = new DesignTableMgrForSync(refCatFileNodeXmlElement,
                        _Innovator, GetSessionInfo(),
                        ref _ResponseFunctionXmlElement, ref _UserMessages, ref _Log);

                List<string> designTableRelIdsToDelete = new List<string>();
                PsnDesignTableMgr.Process(matchingPsnChildOrMainNode,
                    ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels,
                    ref designTableRelIdsToDelete,
                    MainFilePdmNodeForDesignTables, ref DesignTableRelsToUpdate);

                // Several reference nodes with the same part number accumulate under one key.
                if (processedDesignTableMgrDict.ContainsKey(PartNumber))
                {
                    processedDesignTableMgrDict[PartNumber].Add(PsnDesignTableMgr);
                }
                else
                {
                    List<DesignTableMgrForSync> designTableMgrs = new List<DesignTableMgrForSync>();
                    designTableMgrs.Add(PsnDesignTableMgr);
                    processedDesignTableMgrDict.Add(PartNumber, designTableMgrs);
                }

                _DeletedDesignTableRelations.AddRange(designTableRelIdsToDelete);
            }

            return processedDesignTableMgrDict;
        }





        /// <summary>
        /// Processes the non-BOM child documents of the main node and returns the children that
        /// were not deleted in CAD. Each child either gets a new relation, has its relation rebuilt
        /// or moved to the current generation, has its expand mode set to "as saved", or is deleted
        /// when removed in CAD. Relations left without any instance are deleted at the end.
        /// </summary>
        private List<ChildStrucPsnNodeForSync> ProcessChildCadDocuments(MainStrucPsnNodeForSync MainPsnNodeObj,
            string AuxNodeListXmlTagName, string SingleAuxNodeXmlTagName)
        {
            XmlElement psnNodesForSyncXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, AuxNodeListXmlTagName);
            IList<XmlElement> PsnSyncNodeElementList = _XmlUtilObj.GetChildXmlElements(psnNodesForSyncXmlElement, SingleAuxNodeXmlTagName);

            List<XmlElement> sortedPsnSyncNodeElementList = new List<XmlElement>();
            List<XmlElement> sortedPsnSyncNodeElementList_ToDelete = new List<XmlElement>();
            List<XmlElement> sortedPsnSyncNodeElementList_NonToDelete = new List<XmlElement>();
            // Only the first structRelPdmNodeForSync descendant of each node is examined.
            // GetElementsByTagName searches all descendants, not only direct children.
            foreach (XmlElement psnSyncNodeElement in PsnSyncNodeElementList)
            {
                bool psnInfoIsToDelete = false;
                XmlNodeList structRelPdmNodeElementList = psnSyncNodeElement.GetElementsByTagName("structRelPdmNodeForSync");
                if (structRelPdmNodeElementList != null && structRelPdmNodeElementList.Count > 0)
                {
                    XmlElement structRelPdmNodeElement = structRelPdmNodeElementList.Item(0) as XmlElement;
                    if (structRelPdmNodeElement != null)
                    {
                        string pdmStatus = structRelPdmNodeElement.GetAttribute("pdmStatus");
                        if (!string.IsNullOrEmpty(pdmStatus) && pdmStatus == "TO_BE_DELETED")
                        {
                            psnInfoIsToDelete = true;
                        }
                    }
                }

                if (psnInfoIsToDelete)
                {
                    sortedPsnSyncNodeElementList_ToDelete.Add(psnSyncNodeElement);
                }
                else
                {
                    sortedPsnSyncNodeElementList_NonToDelete.Add(psnSyncNodeElement);
                }
            }

            // Nodes whose relation is marked TO_BE_DELETED come first, the rest after. Each group
            // keeps its request order, so deletions happen before creations.
            sortedPsnSyncNodeElementList.AddRange(sortedPsnSyncNodeElementList_ToDelete);
            sortedPsnSyncNodeElementList.AddRange(sortedPsnSyncNodeElementList_NonToDelete);



            // Expand targets are loaded only when CAD instances are used, and are then handed to
            // DeleteInstances.
            bool UseCadInstance = _PdmSessionInfoObj.UseCadInstance();
            IDictionary<string, ExpandTarget> ExpandTargetDict = null;
            if (UseCadInstance)
            {
                ExpandTargetDict = GetCadStructureExpandTargets(MainPsnNodeObj.FilePdmNode.GetPdmObject());
            }

            List<ChildStrucPsnNodeForSync> ProcessedChildStrucPsnFileNodes = new List<ChildStrucPsnNodeForSync>();
            List<ChildStrucPsnNodeForSync> UnprocessedChildStrucPsnFileNodesVisible = new List<ChildStrucPsnNodeForSync>();
            List<ChildStrucPsnNodeForSync> UnprocessedChildStrucPsnFileNodesNonVisible = new List<ChildStrucPsnNodeForSync>();

            foreach (XmlElement PsnSyncNodeElement in sortedPsnSyncNodeElementList)
            {
                ChildStrucPsnNodeForSync ChildStrucPsnFileNode = new ChildStrucPsnNodeForSync(_Innovator, GetSessionInfo(),
                    PsnSyncNodeElement, SingleAuxNodeXmlTagName, MainPsnNodeObj,
                    ref _ResponseFunctionXmlElement, ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels, ref _RefCadFileNodes,
                    ref _UserMessages,
                    ref _TransactionStatus,
                    ref _Log);

                // Nodes whose relation is NOT_IN_PDM or TO_BE_MOVED are queued behind all others.
                // Combined with the sort above, existing relations are handled before new or moved
                // ones.
                if (ChildStrucPsnFileNode.StructRelNode.PdmStatus
                        == PdmStatus.NOT_IN_PDM
                    || ChildStrucPsnFileNode.StructRelNode.PdmStatus
                        == PdmStatus.TO_BE_MOVED)
                {
                    UnprocessedChildStrucPsnFileNodesNonVisible.Add(ChildStrucPsnFileNode);
                }
                else
                {
                    UnprocessedChildStrucPsnFileNodesVisible.Add(ChildStrucPsnFileNode);
                }

                // The fallback reads the session's BOM setting, which may differ from the local
                // override in PerformAction.
                if (ChildStrucPsnFileNode.PartPdmNode == null)
                {
                    if (_PdmSessionInfoObj.UseBomPartStructure())
                    {

                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> setting ChildNode.PartPdmNode", true);
                        ChildStrucPsnFileNode.PartPdmNode = MainPsnNodeObj.PartPdmNode;
                    }
                }
            }

            UnprocessedChildStrucPsnFileNodesVisible.AddRange(UnprocessedChildStrucPsnFileNodesNonVisible);


            // Only the first queued node's relation expand info decides whether instances are
            // compared at all. For example, if the first node's PdmInfo is "AsSaved", the
            // comparison is skipped for every child.
            bool RelationExpandedAsCurrentOrReleased = false;
            if (UnprocessedChildStrucPsnFileNodesVisible.Count > 0)
            {
                ChildStrucPsnNodeForSync FirstChildNode = UnprocessedChildStrucPsnFileNodesVisible[0];
                if (FirstChildNode.StructRelNode != null)
                {
                    RelationExpandedAsCurrentOrReleased = (FirstChildNode.StructRelNode.PdmInfo == "Current") 
                    || (FirstChildNode.StructRelNode.PdmInfo == "Released");
                }
            }
            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                + " -> RelationExpandedAsCurrentOrReleased:'"
                + RelationExpandedAsCurrentOrReleased.ToString() + "'", true);

            HashSet<string> SameInstanceChildNodeIds = new HashSet<string>();
            HashSet<string> DifferentInstanceChildNodeIds = new HashSet<string>();
     
            // Both operands are bools, so the single '&' gives the same result as '&&', only
            // without short-circuiting. When this block is skipped, both instance sets stay empty.
            if (!_PdmSessionInfoObj.UseBomPartStructure()
                & RelationExpandedAsCurrentOrReleased)
            {
                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                    + " -> checking whether "
                    + "'CAD Structures' relations expanded as 'Current'"
                    + " should be \"moved\" to the latest generation of the child CAD document", true);

                Dictionary<string, string> CadInstancesAsSavedInDb =
                    new Dictionary<string, string>();
                Dictionary<string, string> CadInstancesFromClient =
                    new Dictionary<string, string>();

                GetCadInstanceDictionaries(MainPsnNodeObj, UnprocessedChildStrucPsnFileNodesVisible,
                    CadInstancesAsSavedInDb, CadInstancesFromClient
                    );

                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                    + " -> CadInstancesAsSavedInDb:", true);
                foreach (KeyValuePair<string, string> CadInstanceAndRightIdPair in CadInstancesAsSavedInDb)
                {
                    _Log.WriteLine("'" + CadInstanceAndRightIdPair.Key + "' -> '" + CadInstanceAndRightIdPair.Value + "'", true);
                }

                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                    + " -> CadInstancesFromClient:", true);
                foreach (KeyValuePair<string, string> CadInstanceAndRightIdPair in CadInstancesFromClient)
                {
                    _Log.WriteLine("'" + CadInstanceAndRightIdPair.Key + "' -> '" + CadInstanceAndRightIdPair.Value + "'", true);
                }

                // Fills the same-generation and different-generation sets by instance name; see
                // InstancesAreIdentical for the rules.
                InstancesAreIdentical(CadInstancesFromClient, CadInstancesAsSavedInDb,
                    SameInstanceChildNodeIds, DifferentInstanceChildNodeIds);

                if (DifferentInstanceChildNodeIds.Count > 0)
                {
                    _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                        + " -> SameInstanceChildNodeIds, DifferentInstanceChildNodeIds:", true);
                    foreach (string sameInstanceChildNodeId in SameInstanceChildNodeIds)
                    {

                        _Log.WriteLine(" -> same generation (current):'" + sameInstanceChildNodeId + "'", true);
                    }
                    foreach (string differentInstanceChildNodeId in DifferentInstanceChildNodeIds)
                    {

                        _Log.WriteLine(" -> different generation (not current):'" + differentInstanceChildNodeId + "'", true);
                    }
                }
            }

            // Keyed by CAD file name, so several instances of the same file are processed only
            // once. Later ones copy the first one's status, info, object, key and new-version
            // flag.
            Dictionary<string, ChildStrucPsnNodeForSync> ProcessedPsnChildNodes = new Dictionary<string, ChildStrucPsnNodeForSync>();
            // The first child seen with a relation key may remove the old relation. Later children
            // with the same key must not, because that relation has already been replaced.
            HashSet<string> PdmKeysOfAlreadyUpdatedRelations = new HashSet<string>();

            // Stored relations whose instance was not in the new generation's as-saved map. They
            // are checked at the end and deleted if no instance remains on them.
            Dictionary<string, PdmRelation> newlyCreatedPdmRelsFromAlreadyProcessedChild = new Dictionary<string, PdmRelation>();


            foreach (ChildStrucPsnNodeForSync childNode in UnprocessedChildStrucPsnFileNodesVisible)
            {
                string psnNodeKey = childNode.PsnNode.CadFileName;



                // A node deleted in CAD is neither processed nor recorded, so a later node with
                // the same file name is still processed as the first one.
                if (!ProcessedPsnChildNodes.ContainsKey(psnNodeKey))
                {
                    if (!childNode.HasBeenDeletedInCad())
                    {
                        childNode.Process(childNode.PartDialogAttributes,
                            _CreateNewVersionsStr, _CreateParts, null, _ReconnectAtUpdate);
                        ProcessedPsnChildNodes.Add(psnNodeKey, childNode);
                    }
                }
                else
                {
                    ChildStrucPsnNodeForSync AlreadyProcessedChildNode = ProcessedPsnChildNodes[psnNodeKey];

                    // Copying needs both file nodes. If either is missing the child is skipped
                    // completely, including the relation handling below.
                    if (childNode.FilePdmNode == null)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                               + " -> CAD part number '" + psnNodeKey + "'"
                               + " -> ChildNode.FilePdmNode == null"
                               + " -> continuing !", true);
                        continue;
                    }

                    if (AlreadyProcessedChildNode.FilePdmNode == null)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                               + " -> CAD part number '" + psnNodeKey + "'"
                               + " -> AlreadyProcessedChildNode.FilePdmNode == null"
                               + " -> continuing !", true);
                        continue;
                    }

                    // The copy makes every instance of the same file share one PDM object, key and
                    // status.
                    childNode.FilePdmNode.PdmStatus = AlreadyProcessedChildNode.FilePdmNode.PdmStatus;
                    childNode.FilePdmNode.PdmInfo = AlreadyProcessedChildNode.FilePdmNode.PdmInfo;

                    PdmObject processedPdmObject = AlreadyProcessedChildNode.FilePdmNode.GetPdmObject();
                    childNode.FilePdmNode.ReplacePdmObject(ref processedPdmObject);

                    childNode.FilePdmNode.PdmKey = AlreadyProcessedChildNode.FilePdmNode.PdmKey;

                    // (Relationship part of already processed child nodes contains relation to same Part Number node. The 'File' part's repetition was set in 
                    // ChildStrucPsnNodeForSync.Process (in PdmNodeForSync ctor).
                    childNode.NewVersionHasBeenCreated = AlreadyProcessedChildNode.NewVersionHasBeenCreated;
                }


                // Nodes deleted in CAD never reach the processed list added at the end of this
                // loop.
                if (childNode.HasBeenDeletedInCad())
                {

                    // A new main version already contains the stored instances, so the instance is
                    // removed from the new generation's relations instead of deleting the client's
                    // relation.
                    if (MainPsnNodeObj.NewVersionHasBeenCreated)
                    {
                        if (UseCadInstance)
                        {

                        string childNodeInstanceName = childNode.StructRelNode.InstanceName;
                        string childPdmRightId = childNode.StructRelNode.PdmRight;
                        string supersededInPreviousTransaction = childNode.FilePdmNode.SupersededInInPreviousTransaction;


                        if (!_ArasUtilObj.IsNullOrEmpty(childNodeInstanceName))
                        {

                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                + " -> processing instance name :'"
                                + childNodeInstanceName + "'", true);

                            IDictionary<string, PdmRelation> asSavedInstancesOfNewGeneration =
                                new Dictionary<string, PdmRelation>();
                            PdmObject mainPdmObject = null;
                            try
                            {
                                // If this throws, the empty dictionary created above remains, so
                                // the name lookup below fails and nothing is removed.
                                mainPdmObject = MainPsnNodeObj.FilePdmNode.GetPdmObject();
                                asSavedInstancesOfNewGeneration = mainPdmObject.AsSavedInstancesOfNewGeneration;

                            }
                            catch (Exception exception)
                            {
                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> '" + exception.Message + "'", true);
                                _Log.WriteLine(exception.StackTrace, true);
                            }

                            if (asSavedInstancesOfNewGeneration.ContainsKey(childNodeInstanceName))
                            {

                                PdmRelation structRel = asSavedInstancesOfNewGeneration[childNodeInstanceName];
                                string structRelRightId = structRel.GetTargetPdmObject().InternalItem.getID();

                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                    + " -> RightIdToBeDeleted:'" + childPdmRightId
                                    + "', RightIdRelIsPointingTo:'" + structRelRightId
                                    + "'", true);


                                // The instance is removed only when the stored relation still
                                // points at the child the client reported. That is either the same
                                // right id or the id recorded as superseded in the previous
                                // transaction. For example, if the relation points at id R2 while
                                // the client reports R1 and nothing was superseded, the instance
                                // is kept.
                                if ( childPdmRightId == structRelRightId
                                    || (!string.IsNullOrEmpty(supersededInPreviousTransaction) 
                                    && supersededInPreviousTransaction == structRelRightId ))
                                {


                                    _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                        + " -> deleting instance '" + childNodeInstanceName
                                        + "' from '" + structRel.GetRelatedObjectsInfoString(false)
                                        + "'", true);


                                    string[] instancesToDelete = new string[1]
                                        {
                                            childNodeInstanceName
                                        };
                                    bool InstanceThatAlreadyExistedWasDeleted;
                                    Item updatedRelItemObj = null;
                                    RemoveInstanceFromMultiQuantityRel(instancesToDelete, structRel, ref updatedRelItemObj, out InstanceThatAlreadyExistedWasDeleted);
                                }
                                else
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                        + " -> not deleting instance '" + childNodeInstanceName
                                        + "' from '" + structRel.GetRelatedObjectsInfoString(false)
                                        + "' (different related IDs)", true);
                                }
                            }
                            else
                            {
                                // instance name not in "AsSaved" dict: if a relation with the same 'right target' identifier exists,
                                // it is collected and deleted later when no instances remain on it.
                                if (mainPdmObject != null)
                                {
                                    // Only the first stored relation whose target matches the
                                    // client's right id is recorded, and only once per relation
                                    // id. The loop stops at that match either way.
                                    foreach (PdmRelation structRel in mainPdmObject.ExpandStoredDocStrucRels())
                                    {
                                        if (childPdmRightId == structRel.GetTargetPdmObject().InternalItem.getID())
                                        {
                                            // Enter in list as "rel with 'single' instance that may be out of date"
                                            if (newlyCreatedPdmRelsFromAlreadyProcessedChild.ContainsKey(structRel.InternalItem.getID()))
                                            {
                                                break;
                                            }
                                            PdmRelation relContainingInstanceNameInDifferentProperties = structRel;
                                            newlyCreatedPdmRelsFromAlreadyProcessedChild.Add(structRel.InternalItem.getID(), relContainingInstanceNameInDifferentProperties);
                                            break;

                                        }
                                    }
                                }
                            }

                        }
                        }
                        else
                        {
                            // Without CAD instances each instance is its own relation, so the
                            // whole relation is deleted rather than one instance.
                            Item relItem = childNode.StructRelNode.GetPdmObject().InternalItem;
                            PdmRelation pdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, relItem, true, ref _Log, "*", "*");

                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                + " -> ChildNode.HasBeenDeletedInCad(), 'UseCadInstance'='false'"
                                + " -> deleting child relation.", true);
                            DeleteInstanceRelation(pdmRel, false, false);
                        }
                    }
                    else
                    {

                    // If file node has been deleted in the designer
                    // and an object with the same name already exists then
                    // - update file node for object reference
                    // - delete relation

                    if (!UseCadInstance)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> DeleteInstanceRelation ", true);
                        try
                        {
                            DeleteInstanceRelation(childNode);
                        }
                        catch (Exception exception)
                        {
                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> (8.0.6) Cannot delete relation ", true);

                            _Log.WriteLine(exception.Message, true);
                            _Log.WriteLine(exception.StackTrace, true);

                                PdmObject pdmParent = MainPsnNodeObj.FilePdmNode.GetPdmObject();
                                if (pdmParent.IsLockedByUser())
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                   + " -> (8.0.6) Parent is locked by current user", true);
                                    throw;
                                }

                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                              + " -> Cannot delete Relation under " + pdmParent.GetIdentifyingName(), true);

                                AddMessageToUser("Cannot delete Relation under " + pdmParent.GetIdentifyingName(), MessageType.Warning);
                                throw;
                        }
                        // Skips the instance-name handling below, which applies only when CAD
                        // instances are used.
                        continue;
                    }

                    XmlElement structRelXmlElement = childNode.StructRelNode.NodeXmlElement;
                    // The instance name comes from the request's relation properties, not from the
                    // database.
                    string instanceNameOfNodeToBeDeleted = _XmlUtilObj.GetNodeValueByXPath(structRelXmlElement,
                        "pdmNode/" + _PdmSessionInfoObj.GetPropertiesTag()
                        + "/a[@name=\""
                        + _PdmSessionInfoObj.GetInstanceNamePwbInfoAttr()
                        + "\"]");

                    _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                        + " -> delete instance '" + instanceNameOfNodeToBeDeleted + "'", true);

                    // An empty instance name cannot identify the instance to delete, so processing
                    // stops with an internal error.
                    if (_ArasUtilObj.IsNullOrEmpty(instanceNameOfNodeToBeDeleted))
                    {
                        throw new PwbInternalSrvExc("SynchronizePdmStructure.ProcessChildCadDocuments"
                        + " -> Instance name not defined !");
                    }


                    string[] instancesToDelete = new string[]
                    {
                            instanceNameOfNodeToBeDeleted
                    };

                        string childClass = _PdmNodeUtilObj.GetPdmMainClass(childNode.StructRelNode.PdmClass);

                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                        + " -> DeleteInstances ", true);
                        try
                        {
                            // Relations collected above are passed in, so DeleteInstances can take
                            // the out-of-date single-instance relations into account.
                            DeleteInstances(MainPsnNodeObj.FilePdmNode.GetPdmObject(), 
                                childNode.StructRelNode.PdmKey,
                                childClass, instancesToDelete, ref ExpandTargetDict, ref _NewlyCreatedPdmRels, true,
                                newlyCreatedPdmRelsFromAlreadyProcessedChild);
                        }
                        catch (Exception exception)
                        {
                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                           + " -> (8.0.6) Cannot delete instances ", true);

                            _Log.WriteLine(exception.Message, true);
                            _Log.WriteLine(exception.StackTrace, true);

                            PdmObject pdmParent = MainPsnNodeObj.FilePdmNode.GetPdmObject();
                            if (pdmParent.IsLockedByUser())
                            {
                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                               + " -> (8.0.6) Parent is locked by current user", true);
                                throw;
                            }

                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                              + " -> Cannot delete Instance '" + instanceNameOfNodeToBeDeleted + "' under  " + pdmParent.GetIdentifyingName(), true);

                            AddMessageToUser("Cannot delete Instance '" + instanceNameOfNodeToBeDeleted + "' under  " + pdmParent.GetIdentifyingName(), MessageType.Warning);
                            throw;
                        }
                    }
                }
                else
                {
                    // New or moved relations are created without removing any old relation. A
                    // failure is rethrown after the warning handling.
                    if (childNode.StructRelNode.PdmStatus
                        == PdmStatus.NOT_IN_PDM
                        || childNode.StructRelNode.PdmStatus
                        == PdmStatus.TO_BE_MOVED)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> ChildNode.StructRelNode.PdmStatus: "
                            + (childNode.StructRelNode.PdmStatus == PdmStatus.NOT_IN_PDM).ToString()
                            + "ChildNode.StructRelNode.PdmStatus: "
                            + (childNode.StructRelNode.PdmStatus == PdmStatus.TO_BE_MOVED).ToString(), true);
                        try
                        {
                            CreateChildStrucRelation(MainPsnNodeObj, childNode);
                        }
                        catch (Exception exception)
                        {
                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                            + " -> (8.0.6) Cannot update relation ", true);

                            _Log.WriteLine(exception.Message, true);
                            _Log.WriteLine(exception.StackTrace, true);

                            PdmObject pdmParent = MainPsnNodeObj.FilePdmNode.GetPdmObject();
                            if (pdmParent.IsLockedByUser())
                            {
                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                               + " -> (8.0.6) Parent is locked by current user", true);
                                throw;
                            }


                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                           + " -> Cannot update/create Relation under " + pdmParent.GetIdentifyingName(), true);

                            AddMessageToUser("Cannot update/create Relation under " + pdmParent.GetIdentifyingName(), MessageType.Warning);
                            throw;
                        }
                    }
                    else if (childNode.StructRelNode.PdmStatus
                        == PdmStatus.EXISTING)
                    {


                        // The new main version needs its own relation to this child. The old
                        // relation is removed only for the first child that uses that relation
                        // key.
                        if (MainPsnNodeObj.NewVersionHasBeenCreated)
                        {
                            bool removeOldRelation = true;
                            if (PdmKeysOfAlreadyUpdatedRelations.Contains(childNode.StructRelNode.PdmKey))
                            {
                                removeOldRelation = false;
                            }
                            else
                            {
                                PdmKeysOfAlreadyUpdatedRelations.Add(childNode.StructRelNode.PdmKey);
                            }
                            CreateChildStrucRelation(MainPsnNodeObj, childNode, removeOldRelation);
                        }
                        else
                        {

                            // The main document kept its version, so the relation is moved only if
                            // the child changed generation or the relation should follow the
                            // current child.
                            bool NewChildNodeVersionCreated = NewChildNodeVersionHasBeenCreated(childNode);

                            // True when the main file node's status is NEW_IN_TRANSACTION.
                            bool newlyCreatedInPreviousTransaction = false;
                            if (MainPsnNodeObj.FilePdmNode != null)
                            {
                                if (MainPsnNodeObj.FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
                                {
                                    newlyCreatedInPreviousTransaction = true;
                                }
                            }


                            bool childRelationExpandedAsCurrentOrReleased = (childNode.StructRelNode.PdmInfo == "Current")
                            || (childNode.StructRelNode.PdmInfo == "Released");
                            string childNodeInstanceName = childNode.InstanceInfoNode.CadInstanceName;

                            _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                + " -> Instance:'" + childNodeInstanceName + "'"
                                + " -> _MoveRelsToCurrent:" + _MoveRelsToCurrent.ToString()
                                + "' -> NewChildNodeVersionCreated:" + NewChildNodeVersionCreated.ToString()
                                + ", RelationExpandedAsCurrentOrReleased:" + childRelationExpandedAsCurrentOrReleased.ToString()
                                + ", same instance child:" + SameInstanceChildNodeIds.Contains(childNodeInstanceName).ToString()
                                + ", different instance child:" + DifferentInstanceChildNodeIds.Contains(childNodeInstanceName).ToString()
                                , true);
                            // Example: the child has no new version and the main file is not new,
                            // the relation was expanded as "Current", and the instance points at a
                            // different right id in the database than on the client. Then
                            // changeToCurrent is true. If the instance is in neither set, nothing
                            // changes.
                            bool changeToCurrent =
                                NewChildNodeVersionCreated
                                || newlyCreatedInPreviousTransaction
                                ||
                                (
                                childRelationExpandedAsCurrentOrReleased
                                & DifferentInstanceChildNodeIds.Contains(childNodeInstanceName)
                                );

                            // Moving is suppressed entirely when the request set MoveRelsToCurrent
                            // to "false". In that case the as-saved branch below can still run.
                            if (_MoveRelsToCurrent
                                & changeToCurrent)
                            {

                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                + " -> calling 'CreateChildStrucRelation' for instance '" + childNodeInstanceName + "'", true);
                                try
                                {

                                    bool removeOldRelation = true;
                                    if (PdmKeysOfAlreadyUpdatedRelations.Contains(childNode.StructRelNode.PdmKey))
                                    {
                                        removeOldRelation = false;
                                    }
                                    else
                                    {
                                        PdmKeysOfAlreadyUpdatedRelations.Add(childNode.StructRelNode.PdmKey);
                                    }
                                    CreateChildStrucRelation(MainPsnNodeObj, childNode, removeOldRelation);
                                }
                                catch (Exception exc)
                                {
                                    // Only a failure whose inner exception type is named
                                    // ItemIsNotLockedException is downgraded to an information
                                    // message. Every other failure aborts the action.
                                    if (exc.InnerException != null
                                        && exc.InnerException.GetType() != null
                                        && exc.InnerException.GetType().Name == "ItemIsNotLockedException")
                                    {
                                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                                + " -> Cannot update/create" + " Relation under " + MainPsnNodeObj.FilePdmNode.GetPdmObject().GetIdentifyingName(), true);
                                        AddMessageToUser("Cannot update/create Relation under " + MainPsnNodeObj.FilePdmNode.GetPdmObject().GetIdentifyingName(), MessageType.Information);
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }
                            else if (SameInstanceChildNodeIds.Contains(childNodeInstanceName))
                            {

                                _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                                    + " -> changing instance '" + childNodeInstanceName + "' to 'AsSaved'.", true);

                                string moveToSpecifiedGenerationStr = _PdmSessionInfoObj.GetCadStructureExpandAsSavedValue();
                                SetExpandModeStringToStructRelation(moveToSpecifiedGenerationStr, childNode);
                            }
                        }
                    }

                    ProcessedChildStrucPsnFileNodes.Add(childNode);
                }
            }

            // Deletes every collected relation that has no instance relationships left, and tells
            // the client to remove it. The instance relationship type depends on whether the
            // relation's main class is the BOM part structure class.
            foreach (KeyValuePair<string, PdmRelation> dictPair in newlyCreatedPdmRelsFromAlreadyProcessedChild)
            {
                PdmRelation structRel = dictPair.Value;
                string classForInstantiatedChildRels = (structRel.GetPdmMainClass() == GetSessionInfo().GetArasBomPartStructMainClass() ? GetSessionInfo().GetArasBomInstanceType() : GetSessionInfo().GetArasCadInstanceType());
                string relType = structRel.InternalItem.getType();

                Item remainingInstanceChildRels = structRel.InternalItem.fetchRelationships(classForInstantiatedChildRels);
                // If fetching the relationships returns an error, the relation is kept.
                if (!remainingInstanceChildRels.isError()
                    && remainingInstanceChildRels.getItemsByXPath("//Item/Relationships/Item").getItemCount() == 0)
                {
                    {
                        Item updatedStructRel = structRel.Delete();
                        if (updatedStructRel.isError())
                        {
                            AddErrorMessageToUser(updatedStructRel);
                        }

                        SyncPdmUtil syncUtilObj = new SyncPdmUtil();
                        syncUtilObj.AddRelationToRemoveAtClient(structRel.InternalItem.getID(), ref _ResponseFunctionXmlElement, true);

                        _Log.WriteLine("Deleted " + relType + " relation.", true);
                        _UserMessages.Add(new UserMessage("Removed " + relType + " relation.", MessageType.Information));
                    }
                }
            }

            return ProcessedChildStrucPsnFileNodes;
        }

        /// <summary>
        /// Handles surplus child nodes sent in the request (non-BOM mode). Only those deleted in
        /// CAD cause database changes: the instance is removed, or the relation is deleted. The
        /// names are resolved through the main document's stored relations.
        /// </summary>
        private void ProcessSurplusChildCadDocuments(MainStrucPsnNodeForSync MainPsnNodeObj,
            string AuxNodeListXmlTagName, string SingleSurplusAuxPsnNodeXmlTagName)
        {
            XmlElement psnNodesForSyncXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, AuxNodeListXmlTagName);
            IList<XmlElement> surplusAuxPsnSyncNodeElementList = _XmlUtilObj.GetChildXmlElements(psnNodesForSyncXmlElement, SingleSurplusAuxPsnNodeXmlTagName);

            // With no surplus nodes in the request, nothing is loaded or changed.
            if (surplusAuxPsnSyncNodeElementList == null || surplusAuxPsnSyncNodeElementList.Count == 0)
            {
                return;
            }

            bool UseCadInstance = _PdmSessionInfoObj.UseCadInstance();
            IDictionary<string, ExpandTarget> ExpandTargetDict = null;
            if (UseCadInstance)
            {
                ExpandTargetDict = GetCadStructureExpandTargets(MainPsnNodeObj.FilePdmNode.GetPdmObject());
            }

            List<ChildStrucPsnNodeForSync> SurplusChildPsnNodes = new List<ChildStrucPsnNodeForSync>();
            List<ChildStrucPsnNodeForSync> UnprocessedChildStrucPsnFileNodes = new List<ChildStrucPsnNodeForSync>();

            foreach (XmlElement PsnSyncNodeElement in surplusAuxPsnSyncNodeElementList)
            {
                ChildStrucPsnNodeForSync ChildStrucPsnFileNode = new ChildStrucPsnNodeForSync(_Innovator, GetSessionInfo(),
                    PsnSyncNodeElement, SingleSurplusAuxPsnNodeXmlTagName, MainPsnNodeObj,
                    ref _ResponseFunctionXmlElement, ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels, ref _RefCadFileNodes,
                    ref _UserMessages,
                    ref _TransactionStatus,
                    ref _Log);

                UnprocessedChildStrucPsnFileNodes.Add(ChildStrucPsnFileNode);

                // The same part-node fallback as in ProcessChildCadDocuments, decided by the
                // session's BOM setting.
                if (ChildStrucPsnFileNode.PartPdmNode == null)
                {
                    if (_PdmSessionInfoObj.UseBomPartStructure())
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessChildCadDocuments"
                           + " -> setting ChildNode.PartPdmNode", true);
                        ChildStrucPsnFileNode.PartPdmNode = MainPsnNodeObj.PartPdmNode;
                    }
                }
            }

            // Maps each stored instance name to its relation; the first relation wins on
            // duplicates. relationType becomes the main class of the first stored relation and
            // stays null when none exists. An exception leaves the map partly filled.
            IDictionary<string, PdmRelation> AlreadyAssignedInstanceNames = new Dictionary<string, PdmRelation>();
            string relationType = null;
            try
            {
                foreach (PdmRelation structRel in MainPsnNodeObj.FilePdmNode.GetPdmObject().ExpandStoredDocStrucRels())
                {
                    if (_ArasUtilObj.IsNullOrEmpty(relationType))
                    {
                        relationType = structRel.GetPdmMainClass();
                    }
                    if (_PdmSessionInfoObj.UseCadInstance())
                    {
                        foreach (KeyValuePair<string, Item> InstanceInformation in structRel.InstanceRelationDict)
                        {

                            _Log.WriteLine("'" + InstanceInformation.Key + "' -> '" + InstanceInformation.Value.getID() + "'", true);

                            if (!AlreadyAssignedInstanceNames.ContainsKey(InstanceInformation.Key))
                            {
                                AlreadyAssignedInstanceNames.Add(InstanceInformation.Key, structRel);
                            }
                            else
                            {

                                _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                               + " -> key '" + InstanceInformation.Key + "' already contained"
                                   + " in 'as saved' relations (using 'CAD Instance')", true);
                            }
                        }
                    }
                    else
                    {
                        string instanceName = structRel.GetPdmAttrVal(_PdmSessionInfoObj.GetInstanceNamePdmAttr());
                        _Log.WriteLine("'" + instanceName + "' -> '" + structRel.InternalItem.getID() + "'", true);

                        if (!AlreadyAssignedInstanceNames.ContainsKey(instanceName))
                        {
                            AlreadyAssignedInstanceNames.Add(instanceName, structRel);
                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                               + " -> key '" + instanceName + "' already contained"
                                   + " in 'as saved' relations (not using 'CAD Instance')", true);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                            + " -> caught exception: '" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
            }

            // Only nodes deleted in CAD change anything here.
            foreach (ChildStrucPsnNodeForSync childNode in UnprocessedChildStrucPsnFileNodes)
            {
                if (childNode.HasBeenDeletedInCad())
                {
                    if (UseCadInstance)
                    {
                        // With a new main version, the instance is removed from the new
                        // generation's as-saved relation whenever the name is found there. Unlike
                        // ProcessChildCadDocuments, the right id is not compared.
                        if (MainPsnNodeObj.NewVersionHasBeenCreated)
                        {

                            string instanceNameToBeDeleted = childNode.StructRelNode.InstanceName;
                            if (!_ArasUtilObj.IsNullOrEmpty(instanceNameToBeDeleted))
                            {
                                _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                    + " -> processing instance name :'"
                                    + instanceNameToBeDeleted + "'", true);

                                IDictionary<string, PdmRelation> asSavedInstancesOfNewGeneration =
                                    new Dictionary<string, PdmRelation>();
                                try
                                {
                                    asSavedInstancesOfNewGeneration = MainPsnNodeObj.FilePdmNode.GetPdmObject().AsSavedInstancesOfNewGeneration;
                                }
                                catch (Exception exception)
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                + " -> '" + exception.Message + "'", true);
                                    _Log.WriteLine(exception.StackTrace, true);
                                }

                                if (asSavedInstancesOfNewGeneration.ContainsKey(instanceNameToBeDeleted))
                                {

                                    PdmRelation structRel = asSavedInstancesOfNewGeneration[instanceNameToBeDeleted];

                                    _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                        + " -> deleting instance '" + instanceNameToBeDeleted
                                        + "' from '" + structRel.GetRelatedObjectsInfoString(false)
                                        + "'", true);


                                    string[] instancesToDelete = new string[1]
                                        {
                                            instanceNameToBeDeleted
                                        };
                                    Item updatedRelItemObj = null;
                                    bool InstanceThatAlreadyExistedWasDeleted;

                                    RemoveInstanceFromMultiQuantityRel(instancesToDelete, structRel, ref updatedRelItemObj, out InstanceThatAlreadyExistedWasDeleted);
                                }
                            }
                        }
                        else
                        {
                            XmlElement structRelXmlElement = childNode.StructRelNode.NodeXmlElement;
                            string instanceNameOfNodeToBeDeleted = _XmlUtilObj.GetNodeValueByXPath(structRelXmlElement,
                                "pdmNode/" + _PdmSessionInfoObj.GetPropertiesTag()
                                + "/a[@name=\""
                                + _PdmSessionInfoObj.GetInstanceNamePwbInfoAttr()
                                + "\"]");

                            _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                + " -> delete instance '" + instanceNameOfNodeToBeDeleted + "'", true);

                            if (_ArasUtilObj.IsNullOrEmpty(instanceNameOfNodeToBeDeleted))
                            {
                                throw new PwbInternalSrvExc("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                + " -> Instance name not defined !");
                            }


                            // A name that is not among the stored relations is skipped. Otherwise
                            // DeleteInstances receives the item id of the stored relation mapped
                            // to that name, together with relationType.
                            if (AlreadyAssignedInstanceNames.ContainsKey(instanceNameOfNodeToBeDeleted))
                            {

                                string rightIdRelationIsPointingTo
                                    = AlreadyAssignedInstanceNames[instanceNameOfNodeToBeDeleted].InternalItem.getID();

                                string[] instancesToDelete = new string[]
                                {
                            instanceNameOfNodeToBeDeleted
                                };
                                _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                    + " -> DeleteInstances ", true);
                                try
                                {
                                    DeleteInstances(MainPsnNodeObj.FilePdmNode.GetPdmObject(), 
                                        rightIdRelationIsPointingTo,
                                        relationType, instancesToDelete, ref ExpandTargetDict, ref _NewlyCreatedPdmRels, true, null);
                                }
                                catch (Exception exception)
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                + " -> (8.0.6) Cannot delete instances ", true);

                                    _Log.WriteLine(exception.Message, true);
                                    _Log.WriteLine(exception.StackTrace, true);

                                    PdmObject pdmParent = MainPsnNodeObj.FilePdmNode.GetPdmObject();
                                    if (pdmParent.IsLockedByUser())
                                    {
                                        _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                       + " -> (8.0.6) Parent is locked by current user", true);
                                        throw;
                                    }


                                    _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                           + " -> Cannot delete Instance '" + instanceNameOfNodeToBeDeleted + "' under  " + pdmParent.GetIdentifyingName(), true);

                                    AddMessageToUser("Cannot delete Instance '" + instanceNameOfNodeToBeDeleted + "' under  " + pdmParent.GetIdentifyingName(), MessageType.Warning);
                                    throw;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without CAD instances the whole stored relation carrying that instance
                        // name is deleted. A name that is not found changes nothing.
                        string instanceNameToRemove = childNode.StructRelNode.InstanceName;
                        if (AlreadyAssignedInstanceNames.ContainsKey(instanceNameToRemove))
                        {
                            {
                                PdmRelation structRel = AlreadyAssignedInstanceNames[instanceNameToRemove];


                                _Log.WriteLine("SynchronizePdmStructure.ProcessSurplusChildCadDocuments"
                                    + " -> ChildNode.HasBeenDeletedInCad(), 'UseCadInstance'='false'"
                                    + " -> deleting child relation.", true);
                                DeleteInstanceRelation(structRel, false, false);
                            }
                        }
                    }
                }
                else
                {
                    SurplusChildPsnNodes.Add(childNode);
                }
            }
        }




        /// <summary>
        /// Sets the given expand mode on a wrapper of the child's relation and stores it in
        /// _NewlyCreatedPdmRels, replacing any earlier entry with the same id, so the change is
        /// reported in the response. A missing object is only logged, and exceptions are logged and
        /// swallowed.
        /// </summary>
        private void SetExpandModeStringToStructRelation(string ExpandMode, ChildStrucPsnNodeForSync ChildNode)
        {
            try
            {
                PdmObject pdmRelObject = ChildNode.StructRelNode.GetPdmObject();
                if (pdmRelObject != null)
                {
                    PdmRelation cadCaddRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, pdmRelObject.InternalItem, true, ref _Log, "*", "*");

                    cadCaddRel.ExpandMode = ExpandMode;

                    if (_NewlyCreatedPdmRels.ContainsKey(cadCaddRel.InternalItem.getID()))
                    {
                        _NewlyCreatedPdmRels[cadCaddRel.InternalItem.getID()] = cadCaddRel;
                    }
                    else
                    {
                        _NewlyCreatedPdmRels.Add(cadCaddRel.InternalItem.getID(), cadCaddRel);
                    }
                }
                else
                {
                    _Log.WriteLine("SynchronizePdmStructure.SetExpandModeStringToStructRelation"
                                   + " -> PdmObj == null", true);
                }
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.SetExpandModeStringToStructRelation"
                            + " -> caught exception:'" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
            }
        }

        /// <summary>
        /// Sorts client instance names by whether the database maps them to the same right id.
        /// Example: client {I1:A, I2:B, I3:C} against database {I1:A, I2:X} gives same {I1} and
        /// different {I2}. I3 lands in neither set because it is absent from the database.
        /// </summary>
        private void InstancesAreIdentical(Dictionary<string, string> CadInstancesFromClient,
                Dictionary<string, string> CadInstancesAsSavedInDb,
            HashSet<string> SameInstanceChildNodeIds,
            HashSet<string> DifferentInstanceChildNodeIds)
        {
            foreach (KeyValuePair<string, string> CadInstanceFromClient in CadInstancesFromClient)
            {

                if (CadInstancesAsSavedInDb.ContainsKey(CadInstanceFromClient.Key))
                {

                    if (CadInstancesAsSavedInDb[CadInstanceFromClient.Key] == CadInstanceFromClient.Value)
                    {

                        if (!SameInstanceChildNodeIds.Contains(CadInstanceFromClient.Key))
                        {
                            _Log.WriteLine("SynchronizePdmStructure.InstancesAreIdentical"
                                + " -> adding instance name '" + CadInstanceFromClient.Key + "'"
                                + " to set (same IDs)", true);
                            SameInstanceChildNodeIds.Add(CadInstanceFromClient.Key);

                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.InstancesAreIdentical"
                                + " -> instance name '" + CadInstanceFromClient.Key + "'"
                                + " already in set (same IDs) !", true);
                        }
                    }
                    else
                    {

                        if (!DifferentInstanceChildNodeIds.Contains(CadInstanceFromClient.Key))
                        {
                            _Log.WriteLine("SynchronizePdmStructure.InstancesAreIdentical"
                                + " -> adding instance name '" + CadInstanceFromClient.Key + "'"
                                + " to set (different IDs)", true);
                            DifferentInstanceChildNodeIds.Add(CadInstanceFromClient.Key);
                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.InstancesAreIdentical"
                                + " -> instance name '" + CadInstanceFromClient.Key + "'"
                                + " already in set (different IDs) !", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills two maps from instance name to right item id. One comes from the main document's
        /// stored relations: the keys of InstanceRelationDict when CAD instances are used, else the
        /// instance name attribute. The other comes from the client's child nodes. The first entry
        /// wins on duplicate names. An exception stops filling and leaves both maps partial.
        /// </summary>
        private void GetCadInstanceDictionaries(MainStrucPsnNodeForSync MainPsnNodeObj,
            List<ChildStrucPsnNodeForSync> ChildStrucNodes,
            Dictionary<string, string> CadInstancesAsSavedInDb,
            Dictionary<string, string> CadInstancesFromClient)
        {
            try
            {
                foreach (PdmRelation structRel in MainPsnNodeObj.FilePdmNode.GetPdmObject().ExpandStoredDocStrucRels())
                {
                    string rightId = structRel.GetTargetPdmObject().InternalItem.getID();

                    _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                            + " -> adding as stored relation '" + structRel.InternalItem.getID()
                            + "', right object '" + rightId + "', with instances:", true);

                    if (_PdmSessionInfoObj.UseCadInstance())
                    {
                        foreach (KeyValuePair<string, Item> InstanceInformation in structRel.InstanceRelationDict)
                        {

                            _Log.WriteLine("'" + InstanceInformation.Key + "' -> '" + InstanceInformation.Value.getID() + "'", true);

                            if (!CadInstancesAsSavedInDb.ContainsKey(InstanceInformation.Key))
                            {
                                CadInstancesAsSavedInDb.Add(InstanceInformation.Key, rightId);
                            }
                            else
                            {

                                _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                               + " -> key '" + InstanceInformation.Key + "' already contained"
                                   + " in 'as saved' relations (using 'CAD Instance')", true);
                            }
                        }
                    }
                    else
                    {
                        string instanceName = structRel.GetPdmAttrVal(_PdmSessionInfoObj.GetInstanceNamePdmAttr());

                            _Log.WriteLine("'" + instanceName + "' -> '" + rightId + "'", true);

                        if (!CadInstancesAsSavedInDb.ContainsKey(instanceName))
                        {
                            CadInstancesAsSavedInDb.Add(instanceName, rightId);
                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                               + " -> key '" + instanceName + "' already contained"
                                   + " in 'as saved' relations (not using 'CAD Instance')", true);
                        }
                    }
                }
                foreach (ChildStrucPsnNodeForSync ChildNode in ChildStrucNodes)
                {
                    string childNodeInstanceName = ChildNode.InstanceInfoNode.CadInstanceName;
                    string childRightId = ChildNode.StructRelNode.PdmRight;

                    _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                     + " -> " + childNodeInstanceName + ": '" + ChildNode.StructRelNode.PdmLeft + "' / '"
                     + ChildNode.StructRelNode.PdmKey + "' / '" + childRightId + "'", true);

                    if (!CadInstancesFromClient.ContainsKey(childNodeInstanceName))
                    {
                        CadInstancesFromClient.Add(childNodeInstanceName, childRightId);
                    }
                    else
                    {

                        _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                       + " -> key '" + childNodeInstanceName + "' already contained"
                           + " in relations from client", true);
                    }
                }
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.GetCadInstanceDictionaries"
                            + " -> caught exception: '" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
            }
        }

        /// <summary>
        /// Convenience overload that discards the superseded id.
        /// </summary>
        private bool NewChildNodeVersionHasBeenCreated(ChildStrucPsnNodeForSync ChildNode)
        {
            string supersededRelationId;
            return NewChildNodeVersionHasBeenCreated(ChildNode, out supersededRelationId);
        }
        /// <summary>
        /// True when the child got a new version in this transaction, or was created in the
        /// previous or an earlier transaction with a recorded superseded id. The previous
        /// transaction is checked first; if that flag is set, the earlier one is not considered
        /// even when its superseded id is empty. The out value is "" unless one of those ids was
        /// read.
        /// </summary>
        private bool NewChildNodeVersionHasBeenCreated(ChildStrucPsnNodeForSync ChildNode, out string SupersededRelationId)
        {
            bool NewChildNodeVersionCreated = false;
            SupersededRelationId = "";

            if (ChildNode.NewVersionHasBeenCreated)
            {
                NewChildNodeVersionCreated = true;
            }
            else
            {


                if (ChildNode.FilePdmNode != null)
                {
                    if (ChildNode.FilePdmNode.NewlyCreatedInPreviousTransaction)
                    {

                        SupersededRelationId = ChildNode.FilePdmNode.SupersededInInPreviousTransaction;

                        if (!_ArasUtilObj.IsNullOrEmpty(SupersededRelationId))
                        {
                            NewChildNodeVersionCreated = true;
                        }
                    }
                    else if (ChildNode.FilePdmNode.NewlyCreatedInEarlierTransaction)
                    {
                        SupersededRelationId = ChildNode.FilePdmNode.SupersededInInEarlierTransaction;

                        if (!_ArasUtilObj.IsNullOrEmpty(SupersededRelationId))
                        {
                            NewChildNodeVersionCreated = true;
                        }


                    }
                }
            }
            return NewChildNodeVersionCreated;
        }

        /// <summary>
        /// Removes the child's relation and also tells the client to remove it.
        /// </summary>
        private void DeleteInstanceRelation(ChildStrucPsnNodeForSync ChildNode)
        {
            DeleteInstanceRelation(ChildNode, true);
        }

        /// <summary>
        /// A missing relation item yields a warning message. An error response from the delete
        /// marks the transaction FAILED, which the Status setter then keeps.
        /// </summary>
        private void DeleteInstanceRelation(ChildStrucPsnNodeForSync ChildNode, bool RemoveFromClient)
        {
            Item structRelItem = ChildNode.StructRelNode.GetPdmObject().InternalItem;
            if (structRelItem == null)
            {
                AddMessageToUser(ChildNode.StructRelNode.PdmClass + " object does not exist. Delete not possible.", MessageType.Warning);
            }

            Item response = base.DeleteInstanceRelation(structRelItem, RemoveFromClient);
            if (response.isError())
            {
                Status = TransactionStatus.FAILED;
            }
        }




        /// <summary>
        /// Overload that never removes an old relation, used for new or moved relations.
        /// </summary>
        private void CreateChildStrucRelation(MainStrucPsnNodeForSync MainPsnNodeObj, ChildStrucPsnNodeForSync ChildNode)
        {
            CreateChildStrucRelation(MainPsnNodeObj, ChildNode, false);
        }

        /// <summary>
        /// Creates or reuses the structure relation from the main document to a child. When
        /// RemoveOldRelation holds, it first locates and possibly deletes the relation to the
        /// child's old version. For the CAD structure class it reuses an existing relation, adding
        /// or updating the instance. Without CAD instances it may move a relation from another
        /// generation of the same child. Otherwise it creates a new relation and, with CAD
        /// instances, adds the instance. Each success marks the child's relation node
        /// NEW_IN_TRANSACTION with the relation's class and id.
        /// </summary>
        private void CreateChildStrucRelation(MainStrucPsnNodeForSync MainPsnNodeObj, ChildStrucPsnNodeForSync ChildNode, bool RemoveOldRelation)
        {
            IDictionary<string, string> attributes = new Dictionary<string, string>();

            // Every path below needs the instance name, matrix and description, so a missing
            // instance node aborts.
            if (ChildNode.InstanceInfoNode == null)
            {
                throw new PwbInternalSrvExc("SynchronizePdmStructure.CreateChildStrucRelation"
                           + " -> ChildNode.InstanceInfoNode == null !");
            }
            InstanceInfoNodeForSync ChildInstanceInfoNode = ChildNode.InstanceInfoNode;

            // Without CAD instances, placement data is stored as attributes of the relation
            // itself. With CAD instances it is added to the instance later by
            // AddInstanceToMultiQuantityRel.
            if (!_PdmSessionInfoObj.UseCadInstance())
            {
                attributes.Add(_PdmSessionInfoObj.GetDocStructTrafoAttr(), ChildInstanceInfoNode.CadMatrix.WriteToString());
                attributes.Add(_PdmSessionInfoObj.GetDocStructInstanceNameAttr(), ChildInstanceInfoNode.CadInstanceName);
                attributes.Add(_PdmSessionInfoObj.GetDocStructInstanceDescAttr(), ChildInstanceInfoNode.CadInstanceDescription);
            }


            // In legacy matrix mode the child's data version is copied from its PSN properties,
            // but only when present.
            if (_PdmSessionInfoObj.PwbNxUseLegacyMatrixTrafos())
            {
                string childPwbDataVersion = "";
                if (ChildNode.PsnNode != null && ChildNode.PsnNode.NodeXmlElement != null)
                {
                    childPwbDataVersion = _XmlUtilObj.GetNodeValueByXPath(ChildNode.PsnNode.NodeXmlElement,
                        _PdmSessionInfoObj.GetPropertiesTag() + "/a[@name=\""
                        + _PdmSessionInfoObj.GetPwbDataVersionAttr() + "\"]");
                }

                if (!_ArasUtilObj.IsNullOrEmpty(childPwbDataVersion))
                {
                    attributes.Add(_PdmSessionInfoObj.GetPwbDataVersionAttr(), childPwbDataVersion);
                }
            }

            // The expand value uses the instance key when the class keeps separate relations per
            // instance and that key is set, else the relation key. It becomes PwbSupersedes on a
            // newly created relation.
            string structRelSpecificMainClass = null;
            string structRelSpecificExpandMode = "";
            if (ChildNode.StructRelNode != null)
            {
                structRelSpecificMainClass = _PdmNodeUtilObj.GetPdmMainClass(ChildNode.StructRelNode.PdmClass);
                if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(structRelSpecificMainClass)
                    && !_ArasUtilObj.IsNullOrEmpty(ChildNode.StructRelNode.PdmInstanceKey))
                {
                    structRelSpecificExpandMode = ChildNode.StructRelNode.PdmInstanceKey;
                }
                else
                {
                    structRelSpecificExpandMode = ChildNode.StructRelNode.PdmKey;
                }
            }

            // Without a class on the child's relation node, the session's CAD structure main class
            // is used.
            string relationType = null;
            if (_ArasUtilObj.IsNullOrEmpty(structRelSpecificMainClass))
            {
                relationType = _PdmSessionInfoObj.GetCadDocStructMainClass();
            }
            else
            {
                relationType = _PdmNodeUtilObj.GetPdmMainClass(structRelSpecificMainClass);
            }


            if (MainPsnNodeObj != null && MainPsnNodeObj.FilePdmNode != null)
            {
                _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> MainPsnNodeObj.FilePdmNode.PdmStatus:'" + MainPsnNodeObj.FilePdmNode.PdmStatus.ToString() + "'", true);
                // A main document created in this transaction has no old relation, so removal is
                // turned off regardless of the argument.
                if (MainPsnNodeObj.FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
                {
                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> status is NEW_IN_TRANSACTION, no old relation to remove, even if it was expanded as 'Current'", true);
                    RemoveOldRelation = false;
                }
            }

            string oldChildNodeVersionId = "";
            if (RemoveOldRelation)
            {


                string supersededRelationId = "";

                // The old relation is looked for only when the child changed generation or the
                // relation follows "Current" or "Released". The single '|' evaluates both
                // operands.
                bool relationExpandedAsCurrentOrReleased = (ChildNode.StructRelNode.PdmInfo == "Current") 
                    || (ChildNode.StructRelNode.PdmInfo == "Released");
                bool hasNewChildNodeVersionBeenCreated = NewChildNodeVersionHasBeenCreated(ChildNode,
                    out supersededRelationId);


                if (hasNewChildNodeVersionBeenCreated
                    | relationExpandedAsCurrentOrReleased)
                {

                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                        + " -> ChildNode.OldVersionId:'" + ChildNode.OldVersionId
                        + "', SupersededObjId:'"
                        + supersededRelationId + "', RelationExpandedAsCurrentOrReleased:'"
                        + relationExpandedAsCurrentOrReleased.ToString() + "'"
                        + ", HasNewChildNodeVersionBeenCreated:'" + hasNewChildNodeVersionBeenCreated.ToString() + "'", true);
                    // OldVersionId takes precedence; the superseded id from
                    // NewChildNodeVersionHasBeenCreated is used only when it is empty.
                    oldChildNodeVersionId = ChildNode.OldVersionId;
                    if (_ArasUtilObj.IsNullOrEmpty(oldChildNodeVersionId))
                        oldChildNodeVersionId = supersededRelationId;

                    Item OldCadStrucRelItem = null;
                    // Both branches query relations from the main key to the old child id. Only
                    // the branch without CAD instances filters by instance name. The
                    // classification filter is added only when the session's UseNx setting holds.
                    if (!_PdmSessionInfoObj.UseCadInstance())
                    {

                        IDictionary<string, string> filterAttributes = new Dictionary<string, string>
                            {
                                {_PdmSessionInfoObj.GetDocStructInstanceNameAttr(),
                                ChildInstanceInfoNode.CadInstanceName}
                            };
                        if (_PdmSessionInfoObj.UseNx())
                        {
                            filterAttributes.Add("classification", _PdmSessionInfoObj.GetCadDocStructSubClass());
                        }

                        OldCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                            oldChildNodeVersionId, relationType, filterAttributes);
                    }
                    else
                    {
                        IDictionary<string, string> filterAttributes = new Dictionary<string, string>();
                        if (_PdmSessionInfoObj.UseNx())
                        {
                            filterAttributes.Add("classification", _PdmSessionInfoObj.GetCadDocStructSubClass());
                        }

                        OldCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                            oldChildNodeVersionId, relationType, filterAttributes);
                    }

                    // When the targeted lookup fails or returns several items, the query is
                    // repeated without a target id. The later loop then picks the relation
                    // carrying the instance name.
                    if (OldCadStrucRelItem == null || OldCadStrucRelItem.isError()
                        || OldCadStrucRelItem.node == null && OldCadStrucRelItem.getItemCount() > 1)
                    {
                        if (OldCadStrucRelItem != null && !OldCadStrucRelItem.isError()
                            && OldCadStrucRelItem.getItemCount() > 1)
                        {

                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> did find multiple relations with '" + _PdmSessionInfoObj.GetDocStructInstanceNameAttr() + "' == '" + ChildInstanceInfoNode.CadInstanceName + "' between '"
                                + MainPsnNodeObj.FilePdmNode.PdmKey + "' and '" + oldChildNodeVersionId + "'", true);
                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> did not find a relation with '" + _PdmSessionInfoObj.GetDocStructInstanceNameAttr() + "' == '" + ChildInstanceInfoNode.CadInstanceName + "' between '"
                                + MainPsnNodeObj.FilePdmNode.PdmKey + "' and '" + oldChildNodeVersionId + "'", true);

                            if (!_PdmSessionInfoObj.UseCadInstance())
                            {
                                IDictionary<string, string> filterAttributes = new Dictionary<string, string>
                                    {
                                        {_PdmSessionInfoObj.GetDocStructInstanceNameAttr(),
                                        ChildInstanceInfoNode.CadInstanceName}
                                   };
                          
                            if (_PdmSessionInfoObj.UseNx())
                            {
                                filterAttributes.Add("classification", _PdmSessionInfoObj.GetCadDocStructSubClass());
                            }

                                OldCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                                    null, relationType, filterAttributes);
                            }
                            else
                            {
                                IDictionary<string, string> filterAttributes = new Dictionary<string, string>();

                            if (_PdmSessionInfoObj.UseNx())
                            {
                                filterAttributes.Add("classification", _PdmSessionInfoObj.GetCadDocStructSubClass());
                            }

                                OldCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                                    null, relationType, filterAttributes);
                            }
                        }

                        // Among several relations, the first whose instances or instance-name
                        // attribute match is kept. If none matches, a PwbSrvExc reports the number
                        // searched.
                        if (OldCadStrucRelItem != null
                            && (OldCadStrucRelItem.isCollection()
                            || OldCadStrucRelItem.getItemCount() > 1))
                        {
                            bool FoundRelWithInstanceName = false;

                            for (int TempCounter = 0; TempCounter < OldCadStrucRelItem.getItemCount(); TempCounter++)
                            {
                                Item OldCadStrucRelIt = OldCadStrucRelItem.getItemByIndex(TempCounter);

                                _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                    + " -> " + (TempCounter + 1).ToString()
                                       + "/" + OldCadStrucRelItem.getItemCount().ToString()
                                   + " -> '" + OldCadStrucRelIt.getID() + "'", true);

                                PdmRelation oldCadStrucRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                    OldCadStrucRelIt, true, ref _Log, "*", "*");

                                bool ContainsInstanceName = false;
                                if (_PdmSessionInfoObj.UseCadInstance())
                                {
                                    if (oldCadStrucRel.InstanceRelationDict.ContainsKey(ChildInstanceInfoNode.CadInstanceName))
                                    {
                                        ContainsInstanceName = true;
                                    }
                                }
                                else
                                {
                                    string InstanceNameAttr = _PdmSessionInfoObj.GetDocStructInstanceNameAttr();
                                    string instanceNameInDb = OldCadStrucRelIt.getProperty(InstanceNameAttr);

                                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                        + " -> '" + InstanceNameAttr + "' -> '" + instanceNameInDb + "'", true);

                                    if (instanceNameInDb == ChildInstanceInfoNode.CadInstanceName)
                                    {
                                        ContainsInstanceName = true;
                                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                            + " -> found instance name'" + InstanceNameAttr + "'", true);
                                    }
                                }

                                if (ContainsInstanceName)
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                        + " -> contains '" + ChildInstanceInfoNode.CadInstanceName + "'", true);
                                    OldCadStrucRelItem = oldCadStrucRel.InternalItem;
                                    FoundRelWithInstanceName = true;
                                    break;
                                }
                                else
                                {
                                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                        + " -> does not contain '" + ChildInstanceInfoNode.CadInstanceName + "'", true);
                                }
                            }

                            if (!FoundRelWithInstanceName)
                            {
                                throw new PwbSrvExc("Instance name '" + ChildInstanceInfoNode.CadInstanceName
                                    + "' not found in " + OldCadStrucRelItem.getItemCount().ToString()
                                    + " instances !");
                            }
                        }
                    }

                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                        + " -> OldCadStrucRelItem: '" + OldCadStrucRelItem.getID() + "'", true);

                    // With CAD instances, the old relation is deleted when its target is not the
                    // current generation, or when it points at another item than the client
                    // reported. Without CAD instances nothing is deleted here; the move below
                    // handles it.
                    if (_PdmSessionInfoObj.UseCadInstance())
                    {
                        _ArasUtilObj.CheckItem(OldCadStrucRelItem);
                        bool RelatedItemIsCurrent = this.RelatedItemIsCurrent(OldCadStrucRelItem);
                        bool ExpandedAsOlderChild = this.ExpandedAsOlderChild(ChildNode, OldCadStrucRelItem);

                        if (!RelatedItemIsCurrent
                            | ExpandedAsOlderChild)
                        {
                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> different generations, deleting instance relation", true);
                            Item updatedStructRel = base.DeleteInstanceRelation(OldCadStrucRelItem, false, "*");
                            if (updatedStructRel == null || updatedStructRel.isError())
                            {
                                Status = TransactionStatus.FAILED;
                            }
                        }
                        else
                        {
                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> same generation,"
                                + " no need to delete the instance relation", true);
                        }
                    }
                    else
                    {
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> (MoveSingleQtyCadStructureRel) not deleting instance relation", true);
                    }
                }
            }

            // Reuse of an existing relation is tried only for the CAD structure main class and
            // only when the child already has a key.
            if (relationType.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
            {

                PdmNodeForSync existingCadFileNode = ChildNode.FilePdmNode;
                Item existingCadStrucRelItem = null;


                if (!string.IsNullOrEmpty(existingCadFileNode.PdmKey))
                {

                    // The direct lookup between main and child is used unless the duplicate check
                    // is enabled together with CAD instances.
                    if (!_PdmSessionInfoObj.GetCheckForDuplicateCadStructure()
                        || !_PdmSessionInfoObj.UseCadInstance())
                    {

                        IDictionary<string, string> filterAttributes = new Dictionary<string, string>
                            {
                                {"classification", _PdmSessionInfoObj.GetCadDocStructSubClass()}
                            };
                        if (!_PdmSessionInfoObj.UseCadInstance())
                        {
                            filterAttributes.Add(_PdmSessionInfoObj.GetDocStructInstanceNameAttr(),
                                    ChildInstanceInfoNode.CadInstanceName);
                        }

                        existingCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                            existingCadFileNode.PdmKey, relationType, filterAttributes);


                    }
                    else
                    {
                        
                        // The duplicate check identifies the child by part number, taken from the
                        // PSN node, then from the PDM node, and as a last resort from the
                        // database.
                        string cadFilePartNumberAttr = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
                        string desiredPartNumber = ChildNode.PsnNode.CadPartNumber;
                        if (string.IsNullOrEmpty(desiredPartNumber))
                        {
                            desiredPartNumber = existingCadFileNode.PdmPartNumber;
                        }
                        if (string.IsNullOrEmpty(desiredPartNumber))
                        {
                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> Try to get Partnumber of child '" + existingCadFileNode.PdmKey + "' from Aras", true);

                            // The child id is escaped with SecurityElement.Escape because it is
                            // placed inside an XML attribute.
                            string amlString = "<AML>"
                                + "<Item type='" +
                                _PdmNodeUtilObj.GetPdmMainClass(MainPsnNodeObj.FilePdmNode.PdmClass) +
                                "' id='" + System.Security.SecurityElement.Escape(existingCadFileNode.PdmKey) + "' action='get' select='" +
                                cadFilePartNumberAttr + "' />"
                                + "</AML>";
                            _Log.WriteLine(amlString, true);
                            Item amlQuery = _Innovator.newItem();
                            amlQuery.loadAML(amlString);
                            Item partItem = amlQuery.apply();
                            _ArasUtilObj.CheckItem(partItem);
                            desiredPartNumber = partItem.getProperty(cadFilePartNumberAttr);
                        }
                        if (string.IsNullOrEmpty(desiredPartNumber))
                        {
                            throw new PwbException("Cannot get Catia Partnumber of child: class: '" +
                                _PdmNodeUtilObj.GetPdmMainClass(MainPsnNodeObj.FilePdmNode.PdmClass) +
                                "' id='" + existingCadFileNode.PdmKey + "'", "");
                        }


                        // Asks for the main item's structure relations of the configured sub-class
                        // whose related item carries the desired part number, in any generation.
                        string queryStr = "<AML>"
                            + "<Item type='" +
                            _PdmNodeUtilObj.GetPdmMainClass(MainPsnNodeObj.FilePdmNode.PdmClass) +
                            "' id='" + System.Security.SecurityElement.Escape(MainPsnNodeObj.FilePdmNode.PdmKey) + "' action='get' select='id' >"
                            + "<Relationships>"
                            + "<Item type ='" + relationType + "' action='PE_GetResolvedStructure' " +
                            "select='id,related_id,classification' >"
                            + "<classification condition = 'eq' >" +
                             _PdmSessionInfoObj.GetCadDocStructSubClass() +
                            "</classification >"
                            + "<related_id>"
                            + "<Item type= '" +
                            _PdmNodeUtilObj.GetPdmMainClass(existingCadFileNode.PdmClass) +
                            "' action='get' select='config_id," + cadFilePartNumberAttr + "' >"
                            + "<" + cadFilePartNumberAttr + ">" +
                            System.Security.SecurityElement.Escape(desiredPartNumber)
                            + "</" + cadFilePartNumberAttr + "> "
                            + "</Item></related_id></Item>"
                            + "</Relationships></Item></AML>";

                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> AmlStr:\n"
                            + queryStr, true);


                        Item queryItem = _Innovator.newItem();
                        queryItem.loadAML(queryStr);
                        Item queryResultItem = queryItem.apply();
                        _ArasUtilObj.CheckItem(queryResultItem);

                        Item existingRelatedItems = queryResultItem.getItemsByXPath("Relationships/Item/related_id/Item[" + 
                            cadFilePartNumberAttr + " " +
                            "=\""
                            + desiredPartNumber + "\"]");

                        // An existing relation counts as found when the result is not an error and
                        // is either a single item or a non-empty collection. Otherwise the DOM
                        // walk below gets a second chance.
                        bool hasExistingRelation = existingRelatedItems != null
                            && !existingRelatedItems.isError()
                            && (!existingRelatedItems.isCollection()
                            || existingRelatedItems.getItemCount() != 0);

                        int nodeListlength = -1;

                        if (existingRelatedItems.nodeList != null)
                        {
                            nodeListlength = existingRelatedItems.nodeList.Count;
                        }
                        

                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                           + " -> existingRelatedItems: node:'"
                           + (existingRelatedItems.node == null ? null : existingRelatedItems.node.ToString())
                           + "', nodeList:"
                           + (existingRelatedItems.nodeList == null ? null : existingRelatedItems.nodeList.ToString())
                           + "', dom:"
                           + (existingRelatedItems.dom == null ? null : existingRelatedItems.dom.ToString())
                           + "', length:" + nodeListlength.ToString() + ""
                           + " -> hasExistingRelation (1/2):" + hasExistingRelation.ToString(), true);


                        if (!hasExistingRelation)
                        {
                            hasExistingRelation = HasRelatedItemWithAttrVal(existingRelatedItems, cadFilePartNumberAttr, desiredPartNumber);

                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> hasExistingRelation (2/2):" + hasExistingRelation.ToString(), true);
                        }

                        if (hasExistingRelation)
                        {
                            // The related id is taken from the first collection item, or the
                            // single item, or else from a scan of all returned relationships for
                            // the part number.
                            string IdOfExistingRelatedItems = "";
                            if (existingRelatedItems.isCollection() && existingRelatedItems.getItemCount() > 0)
                            {
                                IdOfExistingRelatedItems = existingRelatedItems.getItemByIndex(0).getID();
                            }
                            else if (!existingRelatedItems.isCollection())
                            {
                                IdOfExistingRelatedItems = existingRelatedItems.getID();
                            }
                            else
                            {
                                Item relItems = queryResultItem.getItemsByXPath("Relationships/Item");
                                for (int relCounter = 0; relCounter < relItems.getItemCount(); relCounter++)
                                {
                                    Item relatedItem = relItems.getItemByIndex(relCounter).getRelatedItem();
                                    if (relatedItem != null && relatedItem.getProperty(cadFilePartNumberAttr) == desiredPartNumber)
                                    {
                                        IdOfExistingRelatedItems = relatedItem.getID();
                                        break;
                                    }
                                }
                            }

                            // The result holds every returned relationship. The CAD-instance
                            // branch below accepts only exactly one.
                            existingCadStrucRelItem = queryResultItem.getItemsByXPath("Relationships/Item");
                            // A match on a different id than the child's means the relation points
                            // at another generation. It is moved to the child's generation, and
                            // the moved item replaces the lookup result.
                            if (!string.IsNullOrEmpty(IdOfExistingRelatedItems)
                                && IdOfExistingRelatedItems != existingCadFileNode.PdmKey)
                            {

                                _Log.WriteLine("\"SynchronizePdmStructure.CreateChildStrucRelation"
                             + " -> Detected version confilict for " + desiredPartNumber, true);
                                _Log.WriteLine("\"SynchronizePdmStructure.CreateChildStrucRelation"
                                             + " -> MoveTarget Generation from " + IdOfExistingRelatedItems +
                                             " to " + existingCadFileNode.PdmKey, true);
                                PdmObject cadPdmObj = existingCadFileNode.GetPdmObject();
                                PdmRelation existingCadCadRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                    existingCadStrucRelItem, true, ref _Log, "*", "*");
                                existingCadStrucRelItem = existingCadCadRel.MoveToDifferentTargetObjGeneration(cadPdmObj);

                            }

                        }
                    }

                    // With CAD instances an existing relation is always reused and the method
                    // returns. Any count other than one is treated as an internal error.
                    if (_PdmSessionInfoObj.UseCadInstance()
                        && existingCadStrucRelItem != null)
                    {

                        int existingPdmRelationLength = existingCadStrucRelItem.getItemCount();
                        if (existingPdmRelationLength == 1)
                        {
                            PdmRelation ExistingPdmCadCadRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                existingCadStrucRelItem, true, ref _Log, "*", "*");
                            // An instance not yet on the relation is added. The original instance
                            // names are copied from a new relation with the same source and target
                            // first, and a PwbSupersedes value from an earlier entry is kept when
                            // the entry is replaced.
                            if (!ExistingPdmCadCadRel.InstanceRelationDict.ContainsKey(ChildInstanceInfoNode.CadInstanceName))
                            {
                                if (_NewlyCreatedPdmRels != null)
                                {
                                    foreach (KeyValuePair<string, PdmRelation> dictPair in _NewlyCreatedPdmRels)
                                    {
                                        PdmRelation valRel = dictPair.Value;
                                        if (ExistingPdmCadCadRel.GetSourcePdmObject().InternalItem.getID() == valRel.GetSourcePdmObject().InternalItem.getID()
                                            && ExistingPdmCadCadRel.GetTargetPdmObject().InternalItem.getID() == valRel.GetTargetPdmObject().InternalItem.getID())
                                        {
                                            ExistingPdmCadCadRel.OriginalInstanceNameDict = valRel.OriginalInstanceNameDict;
                                        }
                                    }
                                }

                                IDictionary<string, string> instanceProperties = new Dictionary<string, string>();
                                instanceProperties.Add("InstanceIsActivatedInCad", ChildNode.PsnNode.IsActivated.ToString());

                                AddInstanceToMultiQuantityRel(ChildInstanceInfoNode.CadInstanceName, ChildInstanceInfoNode.CadMatrix.WriteToString(), ChildInstanceInfoNode.CadInstanceDescription, ExistingPdmCadCadRel,
                                    instanceProperties, ChildInstanceInfoNode.Copied2DProductRelId,
                                    ChildInstanceInfoNode.ReplacesId,
                                    ChildInstanceInfoNode.PartFamilyInstanceName);
                                if (_NewlyCreatedPdmRels.ContainsKey(ExistingPdmCadCadRel.InternalItem.getID()))
                                {
                                    string pwbSupersedes = _NewlyCreatedPdmRels[ExistingPdmCadCadRel.InternalItem.getID()].PwbSupersedes;
                                    ExistingPdmCadCadRel.PwbSupersedes = pwbSupersedes;
                                    _NewlyCreatedPdmRels[ExistingPdmCadCadRel.InternalItem.getID()] = ExistingPdmCadCadRel;
                                }
                                else
                                {
                                    _NewlyCreatedPdmRels.Add(ExistingPdmCadCadRel.InternalItem.getID(), ExistingPdmCadCadRel);
                                }
                                ChildNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                                ChildNode.StructRelNode.PdmClass = relationType;
                                ChildNode.StructRelNode.PdmKey = existingCadStrucRelItem.getID();

                                return;
                            }
                            else
                            {
                                // The instance already exists. Its values are updated only when
                                // the relation is locked by the current user; otherwise it is left
                                // as is.
                                if (ExistingPdmCadCadRel.IsLockedByUser())
                                {
                                    Dictionary<string, Dictionary<string, Item>> PdmMasterAttributes
                                        = new Dictionary<string, Dictionary<string, Item>>();
                                    Dictionary<string, Dictionary<string, Item>> PdmFileAttributes
                                        = new Dictionary<string, Dictionary<string, Item>>();
                                    UpdateMultiQuantityInstanceRel(ChildInstanceInfoNode.CadInstanceName, ChildInstanceInfoNode.CadMatrix.WriteToString(), ChildInstanceInfoNode.CadInstanceDescription,
                                            ref ExistingPdmCadCadRel,
                                            null,
                                            null,
                                            PdmMasterAttributes,
                                            PdmFileAttributes,
                                            "",
                                            ChildInstanceInfoNode.PartFamilyInstanceName);
                                }
                            }

                        }
                        else
                        {
                               
                                throw new PwbInternalSrvExc("CreateChildStrucRelation -> More than one structure relation exists. ExistingPdmRelation = " + existingPdmRelationLength);
                        }

                        return;
                    }
                    else if (existingCadStrucRelItem != null)
                    {

                        // Without CAD instances, a relation already carrying this instance name is
                        // reused instead of adding a second one.
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> Did not add relation of type '" + relationType + "' " +
                            "with instance name '" + ChildInstanceInfoNode.CadInstanceName + "' " +
                            "because one already exists.", true);

                        if (ChildNode.StructRelNode != null)
                        {

                            ChildNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                            ChildNode.StructRelNode.PdmClass = relationType;

                            ChildNode.StructRelNode.PdmKey = existingCadStrucRelItem.getID();
                        }

                        if (ChildNode.FilePdmNode != null)
                        {
                            // The file node's PdmInfo is set to "-" wherever a relation is reused,
                            // moved or created for the child.
                            ChildNode.FilePdmNode.PdmInfo = "-";
                        }

                        return;
                    }
                }
            }

            // True once an existing single-quantity relation has been moved to the child's
            // generation. A move makes the rest of this method unnecessary.
            bool RelationMovedByMoveOtherVersion = false;
            // Special check: a relation (of type 'CAD Structure') with the same instance name may already exist,
            // pointing to a different generation of the child. In that case the existing relation is moved.
            if (!_PdmSessionInfoObj.UseCadInstance()
                && relationType.Equals(_PdmSessionInfoObj.GetCadDocStructMainClass()))
            {

                PdmRelation existingCadCadRel = null;
                bool hasDifferentGenOfSameChildNode = false;

                // Lookup errors are logged and treated as "no other generation", so a new relation
                // is created instead.
                try
                {
                    hasDifferentGenOfSameChildNode = HasDifferentGenOfSameChildNode(MainPsnNodeObj,
                        ChildNode, ChildInstanceInfoNode, relationType, ref existingCadCadRel);
                }
                catch (Exception exception)
                {
                    _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                        + " -> caught exception:'" + exception.Message + "'", true);
                    _Log.WriteLine(exception.StackTrace, true);
                }

                if (hasDifferentGenOfSameChildNode)
                {

                    if (existingCadCadRel != null)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> (MoveSingleQtyCadStructureRel)"
                            + " moving single qty CAD structure relation"
                            + " ->  existing:" + existingCadCadRel.GetSourcePdmObject().GetVersion()
                            + " <-> " + existingCadCadRel.GetTargetPdmObject().GetVersion(), true);

                        // A null result from the move leaves the flag false, so a new relation is
                        // created below.
                        Item backToMasterItem = existingCadCadRel.MoveToDifferentTargetObjGeneration(ChildNode.FilePdmNode.GetPdmObject());
                        if (backToMasterItem != null)
                        {
                            RelationMovedByMoveOtherVersion = true;
                            PdmRelation movedCadCadRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                backToMasterItem, true, ref _Log, "*", "*");
                            _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                                + " -> modified: " + movedCadCadRel.GetSourcePdmObject().GetVersion() +
                                " <-> " + movedCadCadRel.GetTargetPdmObject().GetVersion(), true);



                            if (ChildNode.StructRelNode != null)
                            {
                                ChildNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                                ChildNode.StructRelNode.PdmClass = relationType;
                                ChildNode.StructRelNode.PdmKey = backToMasterItem.getID();
                                if (_NewlyCreatedPdmRels.ContainsKey(movedCadCadRel.InternalItem.getID()))
                                {
                                    _NewlyCreatedPdmRels[movedCadCadRel.InternalItem.getID()] = movedCadCadRel;
                                }
                                else
                                {
                                    _NewlyCreatedPdmRels.Add(movedCadCadRel.InternalItem.getID(), movedCadCadRel);
                                }
                            }

                            if (ChildNode.FilePdmNode != null)
                            {
                                ChildNode.FilePdmNode.PdmInfo = "-";
                            }
                        }
                    }
                    else
                    {
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                            + " -> ExistingPdmRel == null !", true);
                    }
                }
            }

            if (RelationMovedByMoveOtherVersion)
            {
                _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                    + " -> (MoveSingleQtyCadStructureRel) moved relation, returning", true);
                return;
            }

            // Attributes from the request's relation node are added, but keys already set
            // (instance name, matrix, description, data version) keep their earlier values.
            if (ChildNode.StructRelNode != null
                && ChildNode.StructRelNode.PdmAttrDict != null)
            {
                foreach (KeyValuePair<string, string> pair in ChildNode.StructRelNode.PdmAttrDict)
                {
                    if (attributes.ContainsKey(pair.Key))
                    {
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                           + " -> '" + pair.Key + "' -> '" + pair.Value + "'"
                           + ": attr name already in Attributes !", true);
                    }
                    else
                    {
                        _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                           + " -> adding '" + pair.Key + "' -> '" + pair.Value + "'"
                           + " to Attributes", true);
                        attributes.Add(pair.Key, pair.Value);
                    }
                }
            }


            // The main node creates the relation. The returned relation's class and id are then
            // copied onto the child's relation node.
            PdmRelation cadCaddRel = MainPsnNodeObj.CreateRelationToChildNode(relationType,
                ChildNode.FilePdmNode, attributes, ChildNode);


            if (cadCaddRel != null)
            {
                if (ChildNode.StructRelNode != null)
                {
                    ChildNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                    ChildNode.StructRelNode.PdmClass = cadCaddRel.GetPdmClass();
                    ChildNode.StructRelNode.PdmKey = cadCaddRel.InternalItem.getID();
                }

                if (ChildNode.FilePdmNode != null)
                {
                    ChildNode.FilePdmNode.PdmInfo = "-";
                }

                if (!_ArasUtilObj.IsNullOrEmpty(structRelSpecificExpandMode))
                {
                    cadCaddRel.PwbSupersedes = structRelSpecificExpandMode;
                }


                if (_PdmSessionInfoObj.UseCadInstance())
                {
                    IDictionary<string, string> instanceProperties = new Dictionary<string, string>();
                    instanceProperties.Add("InstanceIsActivatedInCad", ChildNode.PsnNode.IsActivated.ToString());

                    AddInstanceToMultiQuantityRel(ChildInstanceInfoNode.CadInstanceName, ChildInstanceInfoNode.CadMatrix.WriteToString(), ChildInstanceInfoNode.CadInstanceDescription, cadCaddRel,
                        instanceProperties, ChildInstanceInfoNode.Copied2DProductRelId,
                        null,
                        ChildInstanceInfoNode.PartFamilyInstanceName);
                }
            }
            else
            {
                // A failed creation is only reported to the user. The child's relation node keeps
                // its old status and key.
                _UserMessages.Add(new UserMessage("Could not create relation with instance name '" +
                    ChildInstanceInfoNode.CadInstanceName + "'.", MessageType.Error));
            }
        }

        /// <summary>
        /// Walks the DOM path
        /// SOAP-ENV:Body/Result/Item/Relationships/Item/related_id/Item/attribute and returns true
        /// when an element with that name has exactly the given text. A null or error item, or a
        /// missing path, gives false. The string comparison is ordinal and case-sensitive.
        /// </summary>
        private bool HasRelatedItemWithAttrVal(Item relatedItems, string attrName, string attrValue)
        {
            if (relatedItems == null)
            {
                return false;
            }

            if (relatedItems.isError())
            {
                return false;
            }

            IList<string> pathElementSearchList = new List<string>
                            {
                                "SOAP-ENV:Body",
                                "Result",
                                "Item",
                                "Relationships",
                                "Item",
                                "related_id",
                                "Item",
                                attrName
                            };

            var PathElements = _XmlUtilObj.GetChildXmlElements(relatedItems.dom.DocumentElement, pathElementSearchList);
            if (PathElements == null)
            {
                return false;
            }

            foreach (XmlElement Element in PathElements)
            {
                if (Element.Name == attrName && Element.InnerText == attrValue)
                {

                    _Log.WriteLine("SynchronizePdmStructure.HasRelatedItemWithAttrVal"
                        + " -> found related item with attribute '" + attrName + "' -> '" + attrValue + "'", true);
                    return true;
                }
               
            }

            return false;
        }

        /// <summary>
        /// True when the old relation targets another item than the client's PdmRight. The Released
        /// and Current flags are only logged and do not affect the result.
        /// </summary>
        private bool ExpandedAsOlderChild(ChildStrucPsnNodeForSync ChildNode, Item OldCadStrucRelItem)
        {
            bool ExpandedAsOlderChild = false;

            bool ExpandedAsReleased = ChildNode.StructRelNode.PdmInfo == "Released";
            bool ExpandedAsCurrent = ChildNode.StructRelNode.PdmInfo == "Current";


            PdmRelation cadCadRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, OldCadStrucRelItem, true, ref _Log, "*", "*");


            PdmObject oldChildRightChildObject = cadCadRel.GetTargetPdmObject();
            string oldChildRightChildId = oldChildRightChildObject.InternalItem.getID();
            string structRelNodeRightItemId = ChildNode.StructRelNode.PdmRight;



            _Log.WriteLine("SynchronizePdmStructure.ExpandedAsOlderChild"
               + " -> ExpandedAsReleased:'" + ExpandedAsReleased.ToString() + "'"
               + ", ExpandedAsCurrent:'" + ExpandedAsCurrent.ToString() + "'"
               + ", OldRelRightId:'" + oldChildRightChildId + "'"
                   + "(version " + oldChildRightChildObject.GetVersion() + ")"
               + ", StructRelNodeRightItemId:'" + structRelNodeRightItemId + "'", true);

            if (oldChildRightChildId != structRelNodeRightItemId)
            {
                _Log.WriteLine("SynchronizePdmStructure.ExpandedAsOlderChild -> Result = true", true);
                ExpandedAsOlderChild = true;
            }

            return ExpandedAsOlderChild;
        }


        /// <summary>
        /// Reads two generation strings for the old relation's target and returns whether they are
        /// equal. Any exception gives false, which makes the caller treat the target as not current
        /// and delete the old relation.
        /// </summary>
        private bool RelatedItemIsCurrent(Item OldCadStrucRelItem)
        {
            try
            {
                PdmRelation cadCaddRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                    OldCadStrucRelItem, true, ref _Log, "*", "*");
                Item RelatedItem = cadCaddRel.GetTargetPdmObject().InternalItem;
                string relatedItemGen = "";
                string relatedItemGenLog = "";
                string relatedItemGenInfo;
                _ArasUtilObj.GetItemGenerationInfo(_Innovator, RelatedItem, ref relatedItemGen, ref relatedItemGenLog, out relatedItemGenInfo, null);
                _Log.WriteLine("SynchronizePdmStructure.RelatedItemIsCurrent"
                    + " -> generation info: '" + relatedItemGen + "' / '" + relatedItemGenLog + "'", true);





                return relatedItemGenLog.Equals(relatedItemGen);
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.RelatedItemIsCurrent"
                    + " -> caught exception '" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
                return false;
            }
        }

        /// <summary>
        /// Looks up relations from the main document that carry the child's instance name, with any
        /// target, and reports whether one of them points at another generation of the same child.
        /// ExistingPdmRel is set whenever the lookup returns an item, even when the result is
        /// false. A failing lookup is logged and yields false with a null relation.
        /// </summary>
        private bool HasDifferentGenOfSameChildNode(MainStrucPsnNodeForSync MainPsnNodeObj,
            ChildStrucPsnNodeForSync ChildNode,
            InstanceInfoNodeForSync InstanceInfoNode,
            string RelationClass,
            ref PdmRelation ExistingPdmRel)
        {
            bool Result = false;
            Item ExistingCadStrucRelItem = null;
            ExistingPdmRel = null;

            try
            {
                ExistingCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                null, RelationClass,
                _PdmSessionInfoObj.GetDocStructInstanceNameAttr(), InstanceInfoNode.CadInstanceName);
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.CreateChildStrucRelation"
                    + " -> special check (1) -> caught error:'" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
            }

            if (ExistingCadStrucRelItem != null)
            {
                Result = DifferentGenOfSameTargetObj(ChildNode, ExistingCadStrucRelItem);

                PdmRelation existingRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, ExistingCadStrucRelItem,
                    true, ref _Log, "*", "*");
                ExistingPdmRel = existingRel;
            }

            return Result;
        }


        /// <summary>
        /// True when both items share a config_id but differ in generation. For example, the child
        /// at config C, generation 3, against an existing target of C, generation 2 gives true; a
        /// different config_id gives false. Missing objects or exceptions give false.
        /// </summary>
        private bool DifferentGenOfSameTargetObj(ChildStrucPsnNodeForSync ChildNode, Item ExistingCadStrucRelItem)
        {
            bool Result = false;
            try
            {
                if (ChildNode.FilePdmNode != null)
                {
                    PdmObject cadPdmObj = ChildNode.FilePdmNode.GetPdmObject();
                    if (cadPdmObj != null)
                    {
                        string cadPdmNodeInfo = cadPdmObj.GetIdentifyingName();

                        string cadOrigPdmNodeId = cadPdmObj.GetPdmAttrVal("config_id");
                        string cadOrigPdmNodeGeneration = cadPdmObj.GetPdmAttrVal("generation");
                        _Log.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation"
                           + " -> child file PDM node: '" + cadPdmNodeInfo + "'"
                           + "/'" + cadOrigPdmNodeId + "'"
                           + "/'" + cadOrigPdmNodeGeneration + "'"
                           + "'", true);

                        PdmRelation ExistingCadCadRel = new PdmRelation(_Innovator, _PdmSessionInfoObj,
                                ExistingCadStrucRelItem, true, ref _Log, "*", "*");
                        PdmObject existingRightPdmObj = ExistingCadCadRel.GetTargetPdmObject();
                        if (existingRightPdmObj != null)
                        {
                            string existingRightPdmNodeInfo = existingRightPdmObj.GetIdentifyingName();

                            string existingRightPdmNodeId = existingRightPdmObj.GetPdmAttrVal("config_id");
                            string existingRightPdmNodeGeneration = existingRightPdmObj.GetPdmAttrVal("generation");
                            _Log.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation"
                               + " -> existing child file PDM node: '" + existingRightPdmNodeInfo + "'"
                               + "/'" + existingRightPdmNodeId + "'"
                               + "/'" + existingRightPdmNodeGeneration + "'"
                               + "'", true);

                            if (cadOrigPdmNodeId == existingRightPdmNodeId
                                && cadOrigPdmNodeGeneration != existingRightPdmNodeGeneration)
                            {
                                _Log.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation"
                               + " -> different generation of same item, delete the relation", true);
                                Result = true;
                            }
                            else
                            {
                                _Log.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation"
                               + " -> not different generation of same item, do not delete the relation", true);
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                _Log.WriteLine("SynchronizePdmStructure.CheckDeleteExistingRelation"
                            + " -> caught error:'" + exception.Message + "'", true);
                _Log.WriteLine(exception.StackTrace, true);
            }
            return Result;
        }


        /// <summary>
        /// Processes the auxiliary documents of a BOM main node and returns those that end up with
        /// the relation they need. Nodes deleted in CAD have their relations deleted or their
        /// instance removed. Other nodes are processed, or share the first processed node with the
        /// same part number, and are then linked to the main document. A newly created node that
        /// still has no relation is deleted again.
        /// </summary>
        private List<ChildStrucPsnNodeForSync> ProcessAuxiliaryCadDocuments(string CreateNewVersion,
            MainStrucPsnNodeForSync MainPsnNodeObj, string AuxNodeListXmlTagName, string SingleAuxNodeXmlTagName,
            string CreateFromTemplate)
        {
            PdmTreeUtil pdmTreeUtilObj = new PdmTreeUtil();
            XmlElement auxPsnSyncNodesXmlElement = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement, AuxNodeListXmlTagName);

            // In BOM mode the main part must already exist in PDM, because children are linked
            // relative to it.
            if (MainPsnNodeObj.IsBOM() && MainPsnNodeObj.PartPdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
            {
                throw new PwbInternalSrvExc("SynchronizePdmStructure.PerformAction -> PartPdmNodeForSync.PdmStatus == PdmStatus.NOT_IN_PDM !");
            }


            // The relation class starts as the part-to-CAD relation. Once it is switched to the
            // CAD structure class further below, it stays switched for every later node of this
            // call.
            string auxRelationClass = _PdmSessionInfoObj.GetPartToCadDocRelation();

            IList<XmlElement> AuxPsnNodeElementVector = _XmlUtilObj.GetChildXmlElements(auxPsnSyncNodesXmlElement, SingleAuxNodeXmlTagName);

            // unprocessed to STRUC_PSN_NODE
            List<ChildStrucPsnNodeForSync> UnprocessedChildStrucPsnFileNodes = new List<ChildStrucPsnNodeForSync>();

            // Keyed by CAD part number. A later non-drawing node with the same part number reuses
            // the first node's file, PSN and relation nodes and skips Process.
            IDictionary<string, ChildStrucPsnNodeForSync> newlyCreatedPsnNodesFromAlreadyProcessedChild = new Dictionary<string, ChildStrucPsnNodeForSync>();
            
            foreach (XmlElement PsnSyncNodeElement in AuxPsnNodeElementVector)
            {


                ChildStrucPsnNodeForSync ChildStrucPsnFileNode = new ChildStrucPsnNodeForSync(_Innovator, GetSessionInfo(),
                    PsnSyncNodeElement, SingleAuxNodeXmlTagName, MainPsnNodeObj,
                    ref _ResponseFunctionXmlElement, ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels, ref _RefCadFileNodes,
                    ref _UserMessages,
                    ref _TransactionStatus,
                    ref _Log);

                // Unlike the non-BOM methods, the main part node is used as a fallback here
                // regardless of the session setting.
                if (ChildStrucPsnFileNode.PartPdmNode == null)
                {
                    _Log.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments"
                        + " -> setting ChildNode.PartPdmNode", true);
                    ChildStrucPsnFileNode.PartPdmNode = MainPsnNodeObj.PartPdmNode;
                }

                if (ChildStrucPsnFileNode.HasBeenDeletedInCad())
                {

                    PdmNodeForSync pdmNode = ChildStrucPsnFileNode.FilePdmNode;

                    string pwbMainClass = _PdmNodeUtilObj.GetPdmMainClass(pdmNode.PdmClass);
                    // The item must exist; CheckItem receives a message naming the class for the
                    // case where it does not.
                    Item itemToDelete = _Innovator.getItemById(pwbMainClass, pdmNode.PdmKey);
                    _ArasUtilObj.CheckItem(itemToDelete, "Object of type '" + pwbMainClass + "' does not exist.", null);

                    PdmObject pdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref itemToDelete, ref _Log);
                    bool delPartToFileRelExists = false;
                    ICollection<PdmRelation> expandedStructRelItems = pdmTreeUtilObj.ExpandSingleLevel(_Innovator, GetSessionInfo(), _ResponseXmlDoc, _Log,
                        pdmObject, auxRelationClass, null,
                        delPartToFileRelExists, _PdmSessionInfoObj.GetArasBomObjectType());

                    if (expandedStructRelItems != null)
                    {
                        int expendedStructRelLength = expandedStructRelItems.Count;
                        // If the part-to-CAD expansion does not give exactly one relation, the CAD
                        // structure relations of the configured sub-class are expanded instead.
                        // Zero results then abort; the error message reports the first count.
                        if (expendedStructRelLength != 1
                            && auxRelationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
                        {
                            auxRelationClass = _PdmSessionInfoObj.GetCadDocStructMainClass();
                            expandedStructRelItems = pdmTreeUtilObj.ExpandSingleLevel(_Innovator, GetSessionInfo(), _ResponseXmlDoc, _Log,
                                pdmObject, auxRelationClass, _PdmSessionInfoObj.GetCadDocStructSubClass(),
                                delPartToFileRelExists, _PdmSessionInfoObj.GetArasBomObjectType());
                            if (expandedStructRelItems.Count == 0)
                            {
                                throw new PwbInternalSrvExc("SynchronizePdmStructure.PerformAction"
                                    + " -> ExpandedRelationsCount == " + expendedStructRelLength.ToString() + " != 1 !");
                            }
                        }

                        XmlElement structRelXmlElement = ChildStrucPsnFileNode.StructRelNode.NodeXmlElement;
                        string relInstanceName = "";
                        relInstanceName = _XmlUtilObj.GetNodeValueByXPath(structRelXmlElement,
                            "pdmNode/" + _PdmSessionInfoObj.GetPropertiesTag()
                            + "/a[@name=\""
                            + _PdmSessionInfoObj.GetInstanceNamePwbInfoAttr()
                            + "\"]");

                        // Part-to-CAD relations are deleted outright. Structure relations are
                        // handled only when their target equals the child relation node's PdmLeft
                        // and an instance name is known. With CAD instances that instance is
                        // removed; otherwise only the relation carrying that name is deleted.
                        foreach (PdmRelation cadCaddStructRel in expandedStructRelItems)
                        {
                            if (auxRelationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
                            {
                                cadCaddStructRel.Delete();
                            }

                            else if (ChildStrucPsnFileNode.StructRelNode != null)
                            {
                                try
                                {
                                    if (cadCaddStructRel.GetTargetPdmObject().InternalItem.getID()
                                        != ChildStrucPsnFileNode.StructRelNode.PdmLeft)
                                    {
                                        continue;
                                    }
                                }
                                catch (Exception exception)
                                {
                                    _Log.WriteLine("ProcessAuxiliaryCadDocuments"
                                            + " -> caught exception:'" + exception.Message + "'", true);
                                    _Log.WriteLine(exception.StackTrace, true);
                                    continue;
                                }
                                if (!_ArasUtilObj.IsNullOrEmpty(relInstanceName))
                                {
                                    if (_PdmSessionInfoObj.UseCadInstance())
                                    {
                                        Item updatedRelItemObj = null;

                                        bool InstanceThatAlreadyExistedWasDeleted;
                                        RemoveInstanceFromMultiQuantityRel(new string[1]
                                        { relInstanceName },
                                            cadCaddStructRel, ref updatedRelItemObj, out InstanceThatAlreadyExistedWasDeleted);
                                    }
                                    else
                                    {

                                        string instanceName = cadCaddStructRel.GetPdmAttrVal(_PdmSessionInfoObj.GetInstanceNamePdmAttr());
                                        if (_ArasUtilObj.IsNullOrEmpty(instanceName)
                                            || instanceName != relInstanceName)
                                        {
                                            continue;
                                        }
                                        cadCaddStructRel.Delete();
                                    }
                                }
                            }

                            string relSourceInfo = _ArasUtilObj.GetDisplayName(cadCaddStructRel.GetSourcePdmObject().InternalItem,
                                _PdmSessionInfoObj.GetCadFileType(),
                                _PdmSessionInfoObj.GetBomPartNumberAttr(),
                                _PdmSessionInfoObj.GetCadFilePartNumberAttr());

                            string relTargetInfo = _ArasUtilObj.GetDisplayName(cadCaddStructRel.GetTargetPdmObject().InternalItem,
                                _PdmSessionInfoObj.GetCadFileType(),
                                _PdmSessionInfoObj.GetBomPartNumberAttr(),
                                _PdmSessionInfoObj.GetCadFilePartNumberAttr());

                            AddMessageToUser("Removed relation type: '" + cadCaddStructRel.InternalItem.getType() +
                                     "' between objects '" + relSourceInfo + "' and '" + relTargetInfo + "'");

                            // The client is told to remove a relation only when no instances
                            // remain on it or it is a part-to-CAD relation. The last argument
                            // depends on which CAD client the session reports.
                            if (cadCaddStructRel.InstanceRelationDict.Count == 0
                                || auxRelationClass == _PdmSessionInfoObj.GetPartToCadDocRelation())
                            {
                                SyncPdmUtil syncUtilObj = new SyncPdmUtil();
                                syncUtilObj.AddRelationToRemoveAtClient(cadCaddStructRel.InternalItem.getID(), 
                                    ref _ResponseFunctionXmlElement, _PdmSessionInfoObj.GetCadClient() != "Creo");
                            }
                        }
                    }

                }
                else
                {
                    bool drawingIsNotInExtendedTransaction = false;

                    PdmNodeForSync pdmNode;
                    pdmNode = ChildStrucPsnFileNode.FilePdmNode;

                    // For a repeated non-drawing part number the first node's data is taken over.
                    // The flag set here then makes the node look up its relation among the new
                    // relations instead of calling Process.
                    if (!_PdmSessionInfoObj.IsCatDrawingType(ChildStrucPsnFileNode.FilePdmNode.PdmClass)
                        && newlyCreatedPsnNodesFromAlreadyProcessedChild.ContainsKey(ChildStrucPsnFileNode.PsnNode.CadPartNumber))
                    {


                        ChildStrucPsnNodeForSync existingChild = newlyCreatedPsnNodesFromAlreadyProcessedChild[ChildStrucPsnFileNode.PsnNode.CadPartNumber];
                        ChildStrucPsnFileNode.FilePdmNode = existingChild.FilePdmNode;
                        ChildStrucPsnFileNode.PsnNode = existingChild.PsnNode;
                        ChildStrucPsnFileNode.StructRelNode = existingChild.StructRelNode;

                        drawingIsNotInExtendedTransaction = true;
                        
                    }

                    // A non-drawing child that is not a BOM node is linked with the CAD structure
                    // class, and this choice carries over to later nodes.
                    if (!_PdmSessionInfoObj.IsCatDrawingType(ChildStrucPsnFileNode.FilePdmNode.PdmClass)
                        && !ChildStrucPsnFileNode.IsBOM())
                    {
                        auxRelationClass = _PdmSessionInfoObj.GetCadDocStructMainClass();
                    }

                    if(!drawingIsNotInExtendedTransaction)
                    {
                    // The create-parts flag is always false for auxiliary documents. The template
                    // is passed only when the caller supplied one (drawing nodes).
                    ChildStrucPsnFileNode.Process(MainPsnNodeObj.PartDialogAttributes,
                        CreateNewVersion, false, CreateFromTemplate, _ReconnectAtUpdate);
                    }

                    pdmNode = ChildStrucPsnFileNode.FilePdmNode;
                    bool fileWasRemovedFromMain = false;

                    if (MainPsnNodeObj.FilePdmNode != null)
                    {
                        _Log.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments"
                                + " -> MainPsnNodeObj.FilePdmNode.PdmStatus:'" + MainPsnNodeObj.FilePdmNode.PdmStatus.ToString() + "'", true);
                        // REMOVE_PART_TO_FILE_RELATION while the main file is not in PDM means no
                        // relation may be created. Such a node later sets the transaction to
                        // FAILED.
                        fileWasRemovedFromMain = pdmNode.PdmInfo == "REMOVE_PART_TO_FILE_RELATION"
                            && MainPsnNodeObj.FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM;
                        // Otherwise the part-to-CAD relation between the main part and this file
                        // is deleted and reported to the client as relationToDelete. A failed
                        // delete only adds a warning.
                        if (pdmNode.PdmInfo == "REMOVE_PART_TO_FILE_RELATION"
                            && !fileWasRemovedFromMain)
                        {
                            Item structRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.PartPdmNode.PdmKey,
                                pdmNode.PdmKey, _PdmSessionInfoObj.GetPartToCadDocRelation(), new Dictionary<string, string>());
                            if (structRelItem != null
                                && !structRelItem.isError())
                            {
                                Item updatedStructRel = _ArasUtilObj.DeleteItem(_Innovator, structRelItem.getType(), structRelItem.getID());
                                if (!updatedStructRel.isError())
                                {
                                    AddCustomTagToResponseXml("relationToDelete", structRelItem.getID());
                                }
                                else
                                {
                                    string statusMessage = updatedStructRel.getErrorString();
                                    AddMessageToUser("Could not delete '" + structRelItem.getType() + "' relation ("
                                        + statusMessage + ")", MessageType.Warning);
                                }
                            }
                        }
                    }

                    /*Event 2 create a relation between cad and main part*/
                    bool fileIsNew = pdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION;
                    // A relation is needed when the file is new, when an existing file is not
                    // related to the part or must lose its part relation, or when the node reuses
                    // an earlier node.
                    bool childRelationShouldBeDeleted =
                        (pdmNode.PdmStatus == PdmStatus.EXISTING &&
                        (pdmNode.PdmInfo == "NOT_RELATED_TO_PART"
                        || pdmNode.PdmInfo == "REMOVE_PART_TO_FILE_RELATION"));
                    bool childRelationIsMissing = false;

                    if (fileIsNew
                        || childRelationShouldBeDeleted
                    || drawingIsNotInExtendedTransaction)
                    {

                        PdmRelation cadCaddStructRel = null;

                        // A reused node looks for the relation created for the first node with the
                        // same source and target. Without CAD instances the instance name must
                        // match as well.
                        if ( drawingIsNotInExtendedTransaction) {

                            foreach(KeyValuePair<string, PdmRelation> dictPair in  _NewlyCreatedPdmRels)
                            {
                                PdmRelation valRel = dictPair.Value;
                                string relSrcKey = valRel.GetSourcePdmObject().InternalItem.getID();
                                string relTarKey = valRel.GetTargetPdmObject().InternalItem.getID();
                                if( relSrcKey == MainPsnNodeObj.FilePdmNode.PdmKey && relTarKey == pdmNode.PdmKey)
                                {
                                    if (!_PdmSessionInfoObj.UseCadInstance())
                                    {
                                        if (valRel.InternalItem.getProperty(_PdmSessionInfoObj.GetDocStructInstanceNameAttr()) == ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceName)
                                        {
                                            cadCaddStructRel = valRel;
                                            break;
                                        }
                                    }
                                    else
                                    {
                                        cadCaddStructRel = valRel;
                                        break;
                                    }  
                                }
                            }
                        }
                        else
                        {
                        /*Check if cad already has Relationship*/
                        IDictionary<string, string> filterAttributes = new Dictionary<string, string>();
                        // The instance name filter is used only without CAD instances, where each
                        // instance has its own relation.
                        if (!_PdmSessionInfoObj.UseCadInstance()
                            && ChildStrucPsnFileNode.InstanceInfoNode != null)
                        {
                            filterAttributes.Add(_PdmSessionInfoObj.GetDocStructInstanceNameAttr(),
                                ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceName);
                        }
                        if (!ChildStrucPsnFileNode.IsBOM()
                            && MainPsnNodeObj.FilePdmNode != null)
                        {
                            Item existingCadStrucRelItem = _ArasUtilObj.GetRelations(_Innovator, MainPsnNodeObj.FilePdmNode.PdmKey,
                                pdmNode.PdmKey, auxRelationClass, filterAttributes);
                            if (existingCadStrucRelItem != null
                                && !existingCadStrucRelItem.isError())
                            {
                                cadCaddStructRel = new PdmRelation(_Innovator, GetSessionInfo(), existingCadStrucRelItem,
                                    true, ref _Log, "*", "*");
                                _NewlyCreatedPdmRels.Add(existingCadStrucRelItem.getID(), cadCaddStructRel);
                            }
                        }
                        }

                        // A relation is created only when none was found and the file is still
                        // meant to stay under the main document.
                        if (cadCaddStructRel == null)
                        {
                            IDictionary<string, string> attributes = new Dictionary<string, string>();

                            if (!_PdmSessionInfoObj.UseCadInstance()
                                && ChildStrucPsnFileNode.InstanceInfoNode != null)
                            {

                                attributes.Add(_PdmSessionInfoObj.GetDocStructInstanceNameAttr(),
                                    ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceName);
                                attributes.Add(_PdmSessionInfoObj.GetDocStructTrafoAttr(),
                                    ChildStrucPsnFileNode.InstanceInfoNode.CadMatrix.WriteToString());
                                attributes.Add(_PdmSessionInfoObj.GetDocStructInstanceDescAttr(),
                                    ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceDescription);
                            }
                            if (!fileWasRemovedFromMain)
                            {
                                cadCaddStructRel = MainPsnNodeObj.CreateRelationToChildNode(auxRelationClass,
                                    pdmNode, attributes, null);
                            }
                            else
                            {
                                // The field is written directly, so this FAILED is recorded even
                                // though the Status setter is bypassed.
                                _TransactionStatus = TransactionStatus.FAILED;
                            }
                            if (cadCaddStructRel != null
                                && cadCaddStructRel.InternalItem != null
                                && !_NewlyCreatedPdmRels.ContainsKey(cadCaddStructRel.InternalItem.getID()))
                            {
                                _NewlyCreatedPdmRels.Add(cadCaddStructRel.InternalItem.getID(), cadCaddStructRel);
                            }
                        }

                        if (cadCaddStructRel != null)
                        {
                            // With CAD instances, the instance is added to the found or created
                            // relation, including a reused one.
                            if (_PdmSessionInfoObj.UseCadInstance()
                                && ChildStrucPsnFileNode.InstanceInfoNode != null)
                            {
                                AddInstanceToMultiQuantityRel(ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceName, ChildStrucPsnFileNode.InstanceInfoNode.CadMatrix.WriteToString(), ChildStrucPsnFileNode.InstanceInfoNode.CadInstanceDescription, cadCaddStructRel,
                                    null,
                                    null,
                                    null,
                                    ChildStrucPsnFileNode.InstanceInfoNode.PartFamilyInstanceName);
                            }
                            if (ChildStrucPsnFileNode.StructRelNode != null)
                            {
                                ChildStrucPsnFileNode.StructRelNode.PdmStatus = PdmStatus.NEW_IN_TRANSACTION;
                                ChildStrucPsnFileNode.StructRelNode.PdmClass = cadCaddStructRel.GetPdmClass();
                                ChildStrucPsnFileNode.StructRelNode.PdmKey = cadCaddStructRel.InternalItem.getID();
                            }
                        }
                        else
                        {
                            childRelationIsMissing = true;
                        }
                    }

                    // Only nodes that have the relation they need, or needed none, are returned
                    // and later written to the response.
                    if (!childRelationIsMissing)
                    {

                        UnprocessedChildStrucPsnFileNodes.Add(ChildStrucPsnFileNode);
                    }
                    else
                    {
                        // A node newly created here and left without a relation has its object
                        // deleted and dropped from the new-object list, so it is not reported
                        // back as created.
                        if (!fileWasRemovedFromMain
                            && fileIsNew
                            && !drawingIsNotInExtendedTransaction)
                        {
                            _Log.WriteLine("SynchronizePdmStructure.ProcessAuxiliaryCadDocuments"
                                    + " -> deleting newly created aux obj", true);
                            PdmObject cadObject = pdmNode.GetPdmObject();
                            string deletedNodeInfoStr = "Deleted '" + cadObject.GetPdmClass() + "' with name '"
                                + cadObject.GetIdentifyingName() + "'";

                            _NewlyCreatedPdmObjs.Remove(cadObject);
                            cadObject.Delete();
                            _UserMessages.Add(new UserMessage(deletedNodeInfoStr, MessageType.Information));
                        }
                    }
                }

                // The first node seen for each part number is remembered, including nodes deleted
                // in CAD.
                if (ChildStrucPsnFileNode.PsnNode != null
                    && !newlyCreatedPsnNodesFromAlreadyProcessedChild.ContainsKey(ChildStrucPsnFileNode.PsnNode.CadPartNumber))
                {
                    newlyCreatedPsnNodesFromAlreadyProcessedChild.Add(ChildStrucPsnFileNode.PsnNode.CadPartNumber, ChildStrucPsnFileNode);
                }
            }

             return UnprocessedChildStrucPsnFileNodes;
        }

        /// <summary>
        /// Used only for user cancellation. It writes the warning, reference nodes and status
        /// without touching PDM data.
        /// </summary>
        private void Cleanup()
        {
            AddMessageToUser("The user has cancelled the transaction!", MessageType.Warning);
            WriteResponseXml();
        }

        /// <summary>
        /// The order fixes the response layout: reference file nodes, then user messages, then the
        /// transaction status. Everything must be final before this runs.
        /// </summary>
        private void WriteResponseXml()
        {
            AddNewlyCreatedRefCatFileNodesToResponseXml();
            AddUserMessagesToResponseXml();
            AddTransactionStatusToResponseXml();
        }


        /// <summary>
        /// An object that received a new revision is only announced with a message asking for a
        /// reload; it is not written as an element. Other objects carry PwbNewlyCreated="true" when
        /// the session is not in BOM mode. All new relations are written.
        /// </summary>
        private void AddNewlyCreatedPdmObjsAndRelsToResponseXml()
        {
            foreach (PdmObject newlyCreatedPdmObj in _NewlyCreatedPdmObjs)
            {
                if (newlyCreatedPdmObj.IsNewRevisionCreated())
                {
                    string pdmObjectDisplayName = _ArasUtilObj.GetDisplayName(newlyCreatedPdmObj.InternalItem,
                        _PdmSessionInfoObj.GetCadFileType(),
                        _PdmSessionInfoObj.GetBomPartNumberAttr(),
                        _PdmSessionInfoObj.GetCadFilePartNumberAttr());
                    AddMessageToUser("A new revision of the item '" + pdmObjectDisplayName + "' was created. Please re-expand/re-load the current structure.");

                }
                else if (!_PdmSessionInfoObj.UseBomPartStructure())
                {
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("PwbNewlyCreated", "true");
                    _ResponseFactory.GetXmlElement(newlyCreatedPdmObj, dict, ref _ResponseFunctionXmlElement);
                }
                else
                {
                    _ResponseFactory.GetXmlElement(newlyCreatedPdmObj, ref _ResponseFunctionXmlElement);
                }
            }
            foreach (KeyValuePair<string, PdmRelation> dictPair in _NewlyCreatedPdmRels)
            {
                _ResponseFactory.GetXmlElement(dictPair.Value, ref _ResponseFunctionXmlElement);
            }
            
        }

        private void AddNewlyCreatedRefCatFileNodesToResponseXml()
        {
            // Now that all StructurePsnNodes are added, not only the newly created RefCadFileNodes should be added,
            //  but also those that are already in the client

            XmlElement refCatFileNodes = _ResponseXmlDoc.CreateElement(_PdmSessionInfoObj.GetRefFileNodesAttr());
            // The reference file node list is always written, even when it is empty.
            refCatFileNodes.SetAttribute("containsLists", "*");
            _ResponseFunctionXmlElement.AppendChild(refCatFileNodes);
            foreach (RefCadFileNodeForSync catFileNode in _RefCadFileNodes)
            {
                refCatFileNodes.AppendChild(catFileNode.GetResponseXmlElement());
            }
        }

        /// <summary>
        /// Maps Status to the text sent to the client. Any value not listed, including the default
        /// status, is sent as "INVALID".
        /// </summary>
        private void AddTransactionStatusToResponseXml()
        {
            string transactionStatus = "INVALID";

            switch (Status)
            {
                case TransactionStatus.SUCCEEDED:
                    transactionStatus = "SUCCEEDED";
                    break;
                case TransactionStatus.FAILED:
                    transactionStatus = "FAILED";
                    break;
                case TransactionStatus.FAILED_SESSIONTIMEOUT:
                    transactionStatus = "FAILED_SESSIONTIMEOUT";
                    break;
                case TransactionStatus.WORKING:
                    transactionStatus = "WORKING";
                    break;
                case TransactionStatus.CANCELLED_BY_USER:
                    transactionStatus = "CANCELLED_BY_USER";
                    break;
                  case TransactionStatus.CHECK_FAILED:
                    transactionStatus = "CHECK_FAILED";
                    break;
                default:
                    break;
            }

            XmlElement transactionStatusElement = _ResponseXmlDoc.CreateElement("transactionStatus");
            XmlText transactionStatusTextNode = _ResponseXmlDoc.CreateTextNode(transactionStatus);
            transactionStatusElement.AppendChild(transactionStatusTextNode);
            _ResponseFunctionXmlElement.AppendChild(transactionStatusElement);
        }

        /// <summary>
        /// FAILED is final: every later assignment is ignored. FAILED_SESSIONTIMEOUT can only be
        /// replaced by FAILED. For example, FAILED_SESSIONTIMEOUT followed by SUCCEEDED stays
        /// FAILED_SESSIONTIMEOUT, and a following FAILED is then accepted and kept.
        /// </summary>
        private TransactionStatus Status
        {
            get
            {
                return _TransactionStatus;
            }
            set
            {
                if (_TransactionStatus == TransactionStatus.FAILED)
                {
                    return;
                }

                if (_TransactionStatus == TransactionStatus.FAILED_SESSIONTIMEOUT
                    && value != TransactionStatus.FAILED)
                {
                    return;
                }

                _TransactionStatus = value;
            }
        }
    }
}

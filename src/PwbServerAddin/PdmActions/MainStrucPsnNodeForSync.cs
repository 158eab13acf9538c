/*
 * Synchronises the main CAD node of a request with Aras PDM data. The constructor retags the node
 * and its file node for the response and reads the custom sync entries and their message type from
 * the request element. Process first runs that custom sync, then branches on IsBOM. For non-BOM
 * nodes it may reconnect the file item, create or relate a part, and create a file item or a new
 * version of it. For BOM nodes it may reconnect the part, create or look up the part, then create
 * the main file item and its part-to-CAD relation. Newly created objects and relations, reference
 * CAD file nodes and user messages are held in the base class and changed in place.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;
using PwbServerAddin.PdmActions.UpdatePdmFileData;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Main node of a synchronised structure: adds the requested part number, the template name and
    /// the custom sync info that is read once at construction.
    /// </summary>
    class MainStrucPsnNodeForSync : StructurePsnNodeForSync
    {
        /// <summary>
        /// Part number put into the part dialog attributes when the BOM part is not yet in PDM; it
        /// is also the key for looking up a standard part.
        /// </summary>
        private readonly string _PartNumber;
        /// <summary>
        /// Template name passed to CreatePdmObject each time this class creates the file item.
        /// </summary>
        private readonly string _CreateFromTemplate;
        /// <summary>
        /// Custom sync entries read from the request; Process runs custom sync only when this list
        /// is not empty.
        /// </summary>
        public List<CustomSyncInfoData> CustomSyncInfoDataList { get; set; }
        /// <summary>
        /// Severity applied when custom sync fails: "ignore", "information" or "warning"; any other
        /// value counts as an error, and Process turns null into "error".
        /// </summary>
        private string _CustomSyncInfoMessageTypeStr;

        // Public constructor
        public MainStrucPsnNodeForSync(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj,
            XmlElement RequestMainPsnNodeXmlElement, string PartNumber, string CreateFromTemplate,
            ref XmlElement ResponseFunctionXmlElement, ref List<PdmObject> NewlyCreatedPdmObjs,
            ref IDictionary<string, PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCadFileNodeForSync> RefCadFileNodes, ref List<UserMessage> UserMessages, ref TransactionStatus Status, ref TempFileWriter Log)
            : base(InnovatorObj, PdmSessionInfoObj, RequestMainPsnNodeXmlElement, ref ResponseFunctionXmlElement,
            ref NewlyCreatedPdmObjs, ref NewlyCreatedPdmRels, ref RefCadFileNodes, ref UserMessages, ref Status, ref Log)
        {
            // Set after the base constructor so the response uses the main-node tags; the file
            // node can be null, which is why it is checked.
            this._XmlTag = "mainPsnNodeForSync";
            if (this._FilePdmNode != null)
            {
                this._FilePdmNode.XmlTag = "mainFilePdmNodeForSync";
            }
            _PartNumber = PartNumber;
            _CreateFromTemplate = CreateFromTemplate;
            // Reads the custom sync list and its message type from the same request element the
            // base class was built from.
            var objUpdateUtil = new ObjectUpdateUtil();
            string messageTypeStr;
            CustomSyncInfoDataList = objUpdateUtil.GetCustomSyncInfoList(PdmSessionInfoObj, _Log,
                RequestMainPsnNodeXmlElement, out messageTypeStr);
            _Log.WriteLine("MainStrucPsnNodeForSync.MainStrucPsnNodeForSync -> CustomSyncInfoDataList.Count:'" +
                            CustomSyncInfoDataList.Count.ToString() + "', MessageTypeStr:'" + messageTypeStr + "'", true);
            // Stored so that Process can later apply the severity, or default it when it is null.
            _CustomSyncInfoMessageTypeStr = messageTypeStr;

        }

        /// <summary>
        /// According to the state of the CAD nodes and the PDM data,
        /// creates PDM objects for these nodes
        /// </summary>
        public void Process(string CreateNewVersionStr, bool CreatePartsInCadStructureMode, bool ReconnectAtUpdate)
        {
            // Each measure.Log call below marks a numbered checkpoint inside this timed block.
            using (var measure = new TimeTrace("MainStrucPsnNodeForSync.Process", _PdmSessionInfoObj, true))
            {
                _Log.WriteLine("MainStrucPsnNodeForSync.Process -> CreateNewVersionStr:'" +
                    CreateNewVersionStr + "'", true);
                
                PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();

                // Stays false when there is no file node; otherwise the file node interprets the
                // request string.
                bool CreateNewVersion = _FilePdmNode != null && _FilePdmNode.GetCreateNewVersionValue(CreateNewVersionStr);
                _Log.WriteLine("MainStrucPsnNodeForSync.Process -> CreateNewVersion:'" +
                    CreateNewVersion.ToString() + "'", true);

                // Custom sync runs before either branch, so a rethrown error stops all creation
                // work.
                if (CustomSyncInfoDataList.Count > 0)
                {
                    if (_CustomSyncInfoMessageTypeStr == null)
                    {
                        _CustomSyncInfoMessageTypeStr = "error";
                    }
                    try
                    {
                        PdmNodeUtilObj.ProcessCustomSyncInfoList(_Innovator, _PdmSessionInfoObj,
                            _Log, CustomSyncInfoDataList);
                    }
                    catch (Exception ex)
                    {
                        _Log.WriteLine("MainStrucPsnNodeForSync.Process -> caught error:'" +
                            ex.Message + "'", true);
                        _Log.WriteLine(ex.StackTrace, true);
                        // "ignore" drops the failure. "information" and "warning" add a message
                        // and let Process go on. Any other value adds an error message and
                        // rethrows.
                        if (!_CustomSyncInfoMessageTypeStr.Equals("ignore"))
                        {
                            if (_CustomSyncInfoMessageTypeStr.Equals("information"))
                            {
                                _UserMessages.Add(new UserMessage(ex.Message, MessageType.Information));
                            }
                            else if (_CustomSyncInfoMessageTypeStr.Equals("warning"))
                            {
                                _UserMessages.Add(new UserMessage(ex.Message, MessageType.Warning));
                            }
                            else
                            {
                                _UserMessages.Add(new UserMessage(ex.Message, MessageType.Error));
                                // A bare throw keeps the original stack trace for the caller.
                                throw;
                            }
                        }
                    }
                }

                measure.Log("1");


                // The non-BOM path ends with its own return, so checkpoint "5" is logged only on
                // the BOM path.
                if (!IsBOM())
                {
                    #region is not BOM
                    // is not BOM

                    // Re-connect to the reconnected item at Reconnect. This may mean that a new version is created (Forced trigger, AND configured to do so)
                    if (ReconnectAtUpdate && _FilePdmNode != null && _FilePdmNode.PdmStatus != PdmStatus.EXISTING)
                    {
                        // Reconnect happens only when a reconnect method is configured in the
                        // session.
                        ArasUtil myArasUtil = new ArasUtil(_PdmSessionInfoObj);
                        string reconnectAtUpdateMethod = _PdmSessionInfoObj.GetReconnectAtUpdateMethod();
                        if (!myArasUtil.IsNullOrEmpty(reconnectAtUpdateMethod))
                        {
                            IDictionary<string, string> cadStdAttrDict = GetCadStdAttrsDict();

                            // Looks up an existing item of the file class from the CAD standard
                            // attributes and the document and part dialog attributes.
                            Item itmReconnected = PdmNodeUtilObj.GetReconnectedObject(_Innovator, _PdmSessionInfoObj, _Log, _FilePdmNode.PdmClass,
                           cadStdAttrDict, _CadDocDialogAttributes, this._PartDialogAttributes, myArasUtil);
                            if ((itmReconnected != null) && (!itmReconnected.isEmpty()))
                            {
                                // Several matches cannot be told apart, so they are replaced by an
                                // error item before CheckItem is called.
                                if (itmReconnected.isCollection())
                                {
                                    itmReconnected = _Innovator.newError(reconnectAtUpdateMethod + " returned an ambiguous result for " + _FilePdmNode.GetPdmObject().GetIdentifyingName());
                                }
                                myArasUtil.CheckItem(itmReconnected);
                                if (itmReconnected.node != null)
                                {
                                    // The Reconnect flag is set only for the call to
                                    // GetPdmNodeForExistingItem and is cleared right after it.
                                    _PdmSessionInfoObj.Reconnect = true;
                                    bool tmpBool = _FilePdmNode.GetPdmNodeForExistingItem(itmReconnected);
                                    _Log.WriteLine("ReconnectAtUpdate " + (tmpBool ? "true" : "false"), true);
                                    _PdmSessionInfoObj.Reconnect = false;
                                    if (tmpBool)
                                    {
                                        // Update any existing relationships in order to get the correct information if they shall be updated
                                        var expandUtilObj = new ExpandUtil(myArasUtil);
                                        // Loads the reconnected file's existing relations of the
                                        // CAD document structure class. They are keyed by item id,
                                        // and an entry with the same id is overwritten, so Add
                                        // never gets a duplicate key.
                                        var relatedItems = expandUtilObj.GetRelatedItems(_Innovator, _FilePdmNode.PdmKey,
                                            _PdmSessionInfoObj.GetCadDocStructMainClass());
                                        foreach (var relatedItem in relatedItems)
                                        {
                                            var existingPdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, relatedItem, true, ref _Log);
                                            if (_NewlyCreatedPdmRels.ContainsKey(existingPdmRel.InternalItem.getID()))
                                            {
                                                _NewlyCreatedPdmRels[existingPdmRel.InternalItem.getID()] = existingPdmRel;
                                            }
                                            else
                                            {
                                                _NewlyCreatedPdmRels.Add(existingPdmRel.InternalItem.getID(), existingPdmRel);
                                            }
                                        }

                                        string fileNumberAttrName = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
                                        // The user message names the item by the file part number
                                        // attribute.
                                        _UserMessages.Add(new UserMessage("Reconnected " + _FilePdmNode.GetPdmObject().GetPdmAttrVal(fileNumberAttrName) + " to existing item", MessageType.Information));
                                    }
                                }
                            }
                        }
                    }

                    // GetRelatedPartObjects fills these. If the collection is still empty later,
                    // no part is linked yet, and that gates part creation and RelatePartToFile.
                    ICollection<PdmObject> relatedPartObjects = new List<PdmObject>();
                    ICollection<PdmRelation> relatedPartObjectRelationships = new List<PdmRelation>();

                    // With NX, related parts are gathered for any file status in this mode;
                    // without NX, only when the file is not in PDM.
                    bool UseNx = _PdmSessionInfoObj.UseNx();

                    // This block applies only when no custom create-part method is configured,
                    // because that method is called further down instead.
                    if (CreatePartsInCadStructureMode && _PartPdmNode != null && string.IsNullOrEmpty(_CustomMethod_CreatePartForCAD))
                    {
                       if (UseNx)
                        {
                            GetRelatedPartObjects(ref relatedPartObjectRelationships, ref relatedPartObjects);
                        }

                        if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                        {
                            if (!UseNx)
                            {
                                GetRelatedPartObjects(ref relatedPartObjectRelationships, ref relatedPartObjects);
                            }

                            // The part can already exist even though the cad document does not exist
                            if (relatedPartObjects.Count == 0 && _PartPdmNode.PdmStatus == PdmStatus.NOT_IN_PDM && CheckWhetherToCreatePart())
                            {
                                // A new part is created only if no related part was found, the
                                // part node is not in PDM, and CheckWhetherToCreatePart allows it.
                                CreatePdmObject(ref _PartPdmNode);
                            }
                        }
                    }

                    // Datasets are created here, as well as drawings and other types
                    if (this._FilePdmNode != null)
                    {
                        if (_PsnNode != null) // BOM parent exists, i.e. not a structure
                        {
                            // A missing file item is created from the template. A new version
                            // needs an existing item, a new version request,
                            // CreateNewVersionAtSync, a native file property and a modified PSN
                            // node.
                            if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                            {
                                _UserMessages.Add(new UserMessage("No file PDM item exists yet, creating it.", MessageType.Information));
                                this.CreatePdmObject(ref _FilePdmNode, _CreateFromTemplate);
                            }
                            else if ((_FilePdmNode.PdmStatus == PdmStatus.EXISTING) & CreateNewVersion
                                && _FilePdmNode.CreateNewVersionAtSync && _FilePdmNode.GetPdmObject().InternalItem.getProperty(_PdmSessionInfoObj.GetNativeFileAttribute()) != null
                                && _PsnNode.IsModified)
                            {
                                this.CreateNewGenerationOfPdmObject();
                            }
                            else
                            {
                                // In every other case the file node only adds its reference CAD
                                // file node to the shared set.
                                _FilePdmNode.GetRefFileNode(_PsnNode, ref _RefCadFileNodes);
                            }
                        }
                        else if (_PdmSessionInfoObj.IsCatDrawingType(_FilePdmNode.PdmClass)
                            || _PdmSessionInfoObj.IsCatalogType(_FilePdmNode.PdmClass)
                            || _PdmSessionInfoObj.IsCATProcessType(_FilePdmNode.PdmClass))
                        {
                            // Drawings, catalogs and process types without a PSN node come here.
                            // Unlike the case above, versioning here does not require the node to
                            // be modified.
                            _Log.WriteLine("MainStrucPsnNodeForSync.Process -> processing non-BOM (main) " + _FilePdmNode.PdmClass, true);
                            if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                            {
                                _UserMessages.Add(new UserMessage("No file PDM item exists yet, creating it.", MessageType.Information));
                                this.CreatePdmObject(ref _FilePdmNode, _CreateFromTemplate);
                            }
                            else if ((_FilePdmNode.PdmStatus == PdmStatus.EXISTING) & CreateNewVersion) // Create a new version if mode active
                            {
                                if (_FilePdmNode.CreateNewVersionAtSync && _FilePdmNode.GetPdmObject().InternalItem.getProperty(_PdmSessionInfoObj.GetNativeFileAttribute()) != null)
                                {
                                    _Log.WriteLine("MainStrucPsnNodeForSync.Process -> processing non-PSN node (drawing):'" + _FilePdmNode.PdmClass + "'", true);
                                    this.CreateNewGenerationOfPdmObject();
                                }
                            }
                            _Log.WriteLine("MainStrucPsnNodeForSync.Process -> done processing non-BOM (main) " + _FilePdmNode.PdmClass, true);
                        }
                    }

                    // Records the file node as the main file node after any creation or versioning
                    // above.
                    _MainFilePdmNode = _FilePdmNode;

                    if (CreatePartsInCadStructureMode && _PartPdmNode != null)
                    {
                        // The custom create-part method runs only for a file item created in this
                        // transaction.
                        if (!string.IsNullOrEmpty(_CustomMethod_CreatePartForCAD) && _FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION)
                        {
                            CallCustomMethod_CreatePartForCAD();
                        }
                        else if (_FilePdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION || (_FilePdmNode.PdmStatus == PdmStatus.EXISTING && UseNx))
                        {
                            // The part is related to the file only if the part is new or existing
                            // and no related part was found earlier; otherwise a link already
                            // exists.
                            if (_PartPdmNode.PdmStatus == PdmStatus.NEW_IN_TRANSACTION || _PartPdmNode.PdmStatus == PdmStatus.EXISTING)
                            {
                                if (relatedPartObjects.Count == 0)
                                {
                                    RelatePartToFile();
                                }
                            }
                        }
                    }
                    // Ends the non-BOM path early, so checkpoint "5" is not logged for it.
                    return;
                    #endregion
                }
                else
                {
                    #region is BOM
                    // Reference file nodes are collected only if none were gathered yet, so an
                    // existing set is left as it is.
                    if (this._FilePdmNode != null && _PsnNode != null)
                    {
                        if (_RefCadFileNodes == null || _RefCadFileNodes.Count == 0)
                        {
                            _FilePdmNode.GetRefFileNode(_PsnNode, ref _RefCadFileNodes);
                        }
                    }

                    measure.Log("2");
                    // *************************************
                    // Re-connect to the reconnected item at Reconnect. This may mean that a new version is created (Forced trigger, AND configured to do so)
                    if (ReconnectAtUpdate && _FilePdmNode != null && _PartPdmNode != null &&
                        _FilePdmNode.PdmStatus != PdmStatus.EXISTING && _PartPdmNode.PdmStatus != PdmStatus.EXISTING)
                    {
                        // Here reconnect needs both the file node and the part node to be
                        // non-existing, and the lookup uses the part class.
                        ArasUtil myArasUtil = new ArasUtil(_PdmSessionInfoObj);
                        string partUpdateMethod = _PdmSessionInfoObj.GetReconnectAtUpdateMethod();
                        if (!myArasUtil.IsNullOrEmpty(partUpdateMethod))
                        {
                            IDictionary<string, string> cadStdAttrDict = GetCadStdAttrsDict();
                            Item itmReconnected = PdmNodeUtilObj.GetReconnectedObject(_Innovator, _PdmSessionInfoObj, _Log, _PartPdmNode.PdmClass,
                            cadStdAttrDict, _CadDocDialogAttributes, this._PartDialogAttributes, myArasUtil);
                            if ((itmReconnected != null) && (!itmReconnected.isEmpty()))
                            {
                                if (itmReconnected.isCollection())
                                {
                                    // Several matches are turned into an error item, as in the
                                    // non-BOM path.
                                    itmReconnected = _Innovator.newError(partUpdateMethod + " returned an ambiguous result for " + _PartPdmNode.GetPdmObject().GetIdentifyingName());
                                }
                                myArasUtil.CheckItem(itmReconnected);
                                if (itmReconnected.node != null)
                                {
                                    // The flag stays set through the relationship update and
                                    // ExpandExistingDocument, and is cleared only afterwards.
                                    _PdmSessionInfoObj.Reconnect = true;
                                    if (_PartPdmNode.GetPdmNodeForExistingItem(itmReconnected))
                                    {
                                        // Update any existing relationships in order to get the correct information if they shall be updated
                                        var expandUtilObj = new ExpandUtil(myArasUtil);
                                        // Collects the reconnected part's existing BOM part
                                        // structure relations into the shared dictionary, keyed by
                                        // id and overwriting duplicates.
                                        var relatedItems = expandUtilObj.GetRelatedItems(_Innovator, _PartPdmNode.PdmKey,
                                            _PdmSessionInfoObj.GetArasBomPartStructMainClass());
                                        foreach (var relatedItem in relatedItems)
                                        {
                                            var existingPdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, relatedItem, true, ref _Log);
                                            if (_NewlyCreatedPdmRels.ContainsKey(existingPdmRel.InternalItem.getID()))
                                            {
                                                _NewlyCreatedPdmRels[existingPdmRel.InternalItem.getID()] = existingPdmRel;
                                            }
                                            else
                                            {
                                                _NewlyCreatedPdmRels.Add(existingPdmRel.InternalItem.getID(), existingPdmRel);
                                            }
                                        }

                                        string partNumberAttrName = _PdmSessionInfoObj.GetBomPartNumberAttr();
                                        _UserMessages.Add(new UserMessage("Reconnected " + _PartPdmNode.GetPdmObject().GetPdmAttrVal(partNumberAttrName) + " to existing item", MessageType.Information));
                                        // Loads the file node from the document that belongs to
                                        // the reconnected part.
                                        _FilePdmNode.ExpandExistingDocument(_PartPdmNode);
                                    }
                                    _PdmSessionInfoObj.Reconnect = false;
                                }
                            }
                        }
                    }

                    measure.Log("3");
                    if (_PartPdmNode != null && _PartPdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                    {
                        // The dialog attributes may be null, so an empty dictionary is created
                        // before the part number is written.
                        if (this._PartDialogAttributes == null)
                        {
                            this._PartDialogAttributes = new Dictionary<string, string>();
                        }
                        string bomPartNumberAttr = _PdmSessionInfoObj.GetBomPartNumberAttr();
                        if (!this._PartDialogAttributes.ContainsKey(bomPartNumberAttr))
                        {
                            // A missing attribute is added, and an empty value is replaced. Any
                            // other value is only logged and kept: with "A-100" stored and
                            // _PartNumber "A-200", "A-100" stays.
                            this._PartDialogAttributes.Add(bomPartNumberAttr, _PartNumber);
                        }
                        else
                        {
                            if (!this._PartDialogAttributes[bomPartNumberAttr].Equals(_PartNumber))
                            {
                                _Log.WriteLine("MainStrucPsnNodeForSync.Process -> old part number:'" + this._PartDialogAttributes[bomPartNumberAttr] +
                                    "', new part number:'" + _PartNumber + "'", true);
                            }
                            if (this._PartDialogAttributes[bomPartNumberAttr].Equals(""))
                            {
                                _Log.WriteLine("MainStrucPsnNodeForSync.Process -> replacing part number attribute value '' with '" + _PartNumber + "'", true);
                                this._PartDialogAttributes[bomPartNumberAttr] = _PartNumber;
                            }
                        }

                        measure.Log("3.1");

                        // A regular part is created. A standard part must already exist and is
                        // looked up instead.
                        if (!IsStandardPart())
                        {
                            CreatePdmObject(ref _PartPdmNode);
                            measure.Log("3.1.1 - regular part - after CreatePdmObject(Part)");
                        }
                        else
                        {
                            _UserMessages.Add(new UserMessage("Standard part PDM item exists, querying for it.", MessageType.Information));
                            // Note the use of flag ReconnectStd here
                            _PdmSessionInfoObj.ReconnectStd = true;
                            var bln = _PartPdmNode.QueryExistingItem(_PsnNode, _PartNumber);
                            _PdmSessionInfoObj.ReconnectStd = false;
                            if (bln)
                            {
                                _UserMessages.Add(new UserMessage("Standard part file PDM item exists, expanding for it.", MessageType.Information));
                                // Loads the file node from the document that belongs to the
                                // standard part that was found.
                                _FilePdmNode.ExpandExistingDocument(_PartPdmNode);
                            }
                            else
                            {
                                // If no standard part is found, a PwbSrvExc is thrown and the rest
                                // of Process is abandoned.
                                string ex = "Did not find standard part '" + _PartNumber + "'";
                                Exception swe = new PwbSrvExc(ex);
                                throw swe;
                            }
                            measure.Log("3.1.1 - standard part");
                        }

                        measure.Log("3.2");
                    }

                    measure.Log("4");

                    if (this._FilePdmNode != null)
                    {
                        // Drawings return here, which skips the part-to-file relation and
                        // checkpoint "5".
                        if (_PdmSessionInfoObj.IsCatDrawingType(_FilePdmNode.PdmClass))
                        {
                            _Log.WriteLine("MainStructurePsnNodeForSync.Process -> drawing, not processing as main node",
                                true);
                            return;
                        }
                        else if (_FilePdmNode.PdmStatus == PdmStatus.NOT_IN_PDM)
                        {
                            _UserMessages.Add(new UserMessage("No main file PDM item exists yet, creating it.", MessageType.Information));
                            PdmObject partPdmObject = null;
                            // A standard part also marks its new file node as standard before the
                            // file is created.
                            if (_PartPdmNode != null)
                            {
                                partPdmObject = _PartPdmNode.GetPdmObject();
                                if (partPdmObject != null && partPdmObject.IsStandardPart())
                                {
                                    _FilePdmNode.IsStandardPart = true;
                                }
                            }
                            measure.Log("4.1 - CAD node not in PDM - after retrieving the Part item");
                            // The part object is passed along so that file creation can use the
                            // part; it is null when there is no part node.
                            this.CreatePdmObject(ref _FilePdmNode, this._CreateFromTemplate, partPdmObject);
                            measure.Log("4.2 - CAD node not in PDM - after CreatePdmObject(CAD)");
                            string partToCadDocRelation = GetSessionInfo().GetPartToCadDocRelation();
                            _UserMessages.Add(new UserMessage("No relation exists between part and main file yet, creating it.", MessageType.Information));
                            // Relates the part to the new file. If this returns null, the new file
                            // object is removed from the created list, deleted, and its node set
                            // back to NOT_IN_PDM.
                            PdmRelation partToCadDocRel = CreateRelationToChildNode(partToCadDocRelation, _FilePdmNode, null, null);
                            measure.Log("4.3 - CAD node not in PDM - after CreateRelationToChildNode");
                            if (partToCadDocRel == null)
                            {
                                PdmObject filePdmObject = _FilePdmNode.GetPdmObject();
                                string deletedMessage = "Deleted '" + filePdmObject.GetPdmClass() + "' with name '" + filePdmObject.GetIdentifyingName() + "'";
                                _NewlyCreatedPdmObjs.Remove(filePdmObject);
                                filePdmObject.Delete();
                                _Log.WriteLine("MainStrucPsnNodeForSync.Process() -> '" + _FilePdmNode.PdmStatus.ToString() + "' (1/2)", true);
                                _FilePdmNode.PdmStatus = PdmStatus.NOT_IN_PDM;
                                _Log.WriteLine("MainStrucPsnNodeForSync.Process() -> '" + _FilePdmNode.PdmStatus.ToString() + "' (2/2)", true);
                                _UserMessages.Add(new UserMessage(deletedMessage, MessageType.Information));
                                measure.Log("4.3.1 - CAD node not in PDM - after deleting node again");
                            }
                        }
                        else if (_FilePdmNode.PdmStatus == PdmStatus.EXISTING && _FilePdmNode.PdmInfo == "NOT_RELATED_TO_PART")
                        {
                            // An existing file that is marked NOT_RELATED_TO_PART only gets the
                            // missing relation; no file item is created.
                            string partToCadDocRelation = GetSessionInfo().GetPartToCadDocRelation();
                            _UserMessages.Add(new UserMessage("No relation exists between part and main file, creating it.", MessageType.Information));
                            CreateRelationToChildNode(partToCadDocRelation, _FilePdmNode, null, null);
                            measure.Log("4.1 - CAD node in PDM - after CreateRelationToChildNode");
                        }
                    }
                    #endregion
                }
                measure.Log("5");
            }
        }

        /// <summary>
        /// Creates a new version of an existing (released?) PDM object
        /// </summary>
        private void CreateNewGenerationOfPdmObject()
        {
            // Keeps the current item id before versioning; PdmKey is read again from the item
            // after CreateNewVersion.
            this.OldVersionId = this._FilePdmNode.GetPdmObject().InternalItem.getID();
            _FilePdmNode.CreateNewVersion(this._PsnNode, ref _NewlyCreatedPdmObjs, ref _NewlyCreatedPdmRels, ref _RefCadFileNodes, ref _Log, _CadDocDialogAttributes);
            if (_StructRelNode != null)
            {
                // Marks the structure relation node as not in PDM for the new version.
                _StructRelNode.PdmStatus = PdmStatus.NOT_IN_PDM;
            }
            // Required for COPY attribute to work properly for structure relationship
            _FilePdmNode.PdmStatusString = "EXISTING";
            // The status string and the enum are both set to EXISTING so that they agree.
            _FilePdmNode.PdmStatus = PdmStatus.EXISTING;
            _FilePdmNode.PdmKey = _FilePdmNode.GetPdmObject().InternalItem.getID();

            // Records that a new version was made in this sync.
            this.NewVersionHasBeenCreated = true;
        }
    }
}

/*
 * Synchronizes one part-number node of a main CAD structure with Aras items: the constructor reads
 * the node's custom sync list and failure severity from the part XML, and Process then drives the
 * file (main/CAD) node and the part node held in inherited fields. Process first runs the custom
 * sync list, then splits on IsBom(). Non-BOM nodes get reconnect, part lookup, file
 * create-or-revise and part-to-CAD linking, then return early. BOM nodes go on through part
 * reconnect, part creation or standard-part lookup, and main CAD item plus part relation creation.
 * Both paths share the inherited Entries message list, relatedNodes, relatedFileNodes and
 * TempWriter, and ReviseExistingFileNode is the helper both revise branches call.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;

using CadSync;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace Mappings
{
    /// <summary>
    /// A class used to handle data specific to a part number node
    /// which holds the main structure and the drawings.
    /// </summary>
    class MainPsnNodeSync : StructurePsnNodeForSync
    {
        /// <summary>
        /// Part number given by the caller; Process writes it into partDialogAttributes before
        /// creating a part item and uses it to look up a standard part.
        /// </summary>
        private readonly string partNumber;
        /// <summary>
        /// Aras type name passed to CreatePdmObjectFromTemplate and CreatePdmObjectForNode whenever
        /// a file or main item is created.
        /// </summary>
        private readonly string pdmType;
        /// <summary>
        /// Custom sync entries read from the part node in the constructor; Process hands them to
        /// ProcessCustomSyncInfoList only when there is at least one.
        /// </summary>
        private List<BomInstance> customSyncInfos;
        /// <summary>
        /// Severity word that controls how a failure of the custom sync step is reported: "ignore",
        /// "information" and "warning" let Process continue, and anything else, including null
        /// (defaulted to "error"), records an error and rethrows.
        /// </summary>
        private string messageTypeStr;
        /// <summary>
        /// Constructor setting class fields to the input parameters.
        /// Contents of some of the fields are gathered in the constructor.
        /// </summary>
        /// <param name="conn">the Aras Innovator information object</param>
        /// <param name="argsAA">the general method information object</param>
        /// <param name="partNode">the node of the part number data set</param>
        /// <param name="partNBr">the part number</param>
        /// <param name="pdmTypeName">the name of the Aras type of the PDM item of
        /// the main/CAD structure node</param>
        /// <param name="rootPsnElement">the set of all the data of the part number set</param>
        public MainPsnNodeSync(Innovator conn,
            PdmSessionInfo argsAA,
            XmlElement partNode,
            string partNBr,
            string pdmTypeName,
            ref XmlElement rootPsnElement,
            ref List<PdmObject2> partsToSync,
            ref IDictionary<string, PdmRelation> cidbb,
            ref HashSet<RefCadFileNodeForSync> partsHandledSet,
            ref List<TypedMessage> msgs,
            ref ModeF2 pccPsnMain,
            ref TempFileWriter tr) :
          base(conn, argsAA, partNode, ref rootPsnElement, ref partsToSync,
            ref cidbb, ref partsHandledSet, ref msgs, ref pccPsnMain, ref tr)
        {
            // Set right after the base constructor so the base class works with this node element
            // name before any logging or reading below.
            base.nodeElementName = "mainPsnNodeForSync";
            // FilePdmNodeForSync is filled by the base constructor and may be null, so the log
            // call is guarded; Process guards against null the same way.
            if (FilePdmNodeForSync != null)
            {
                FilePdmNodeForSync.WriteLog("mainFilePdmNodeForSync");
            }

            partNumber = partNBr;
            pdmType = pdmTypeName;
            // The helper reads the custom sync list from partNode and returns the severity word
            // through the out parameter, so both values come from one read of the XML.
            AttributeUpdater xmlNodeHelper = new AttributeUpdater();
            string bMMethodTypeStr;
            CustomSyncInfos = xmlNodeHelper.GetCustomSyncInfoList(argsAA, TempWriter, partNode, out bMMethodTypeStr);
            TempWriter.WriteLine("MainStrucPsnNodeForSync.MainStrucPsnNodeForSync -> " +
                "CustomSyncInfoDataList.Count:'" + CustomSyncInfos.Count.ToString() +
                "', MessageTypeStr:'" + bMMethodTypeStr + "'", true);
            // Stored as read, which may be null; Process replaces null with "error" before it is
            // compared.
            messageTypeStr = bMMethodTypeStr;
        }
        /// <summary>
        /// Gathers all the data for a main structure node and
        /// creates Aras Items according to the input parameters.
        /// </summary>
        /// <param name="createNewVersionStr">a string used to decide whether or not to version
        /// the Aras item with this call</param>
        /// <param name="doCreatePart">informs whether or not the associated
        /// part PDM Item is to be created</param>
        /// <param name="doCreateMain">informs wheter or not the associated
        /// main/CAD PDM Item is to be created</param>
        public void Process(
            string createNewVersionStr,
            bool doCreatePart,
            bool doCreateMain)
        {
            // The trace scope spans the whole method, and the WriteMessage checkpoints "1" to "5"
            // mark how far processing got if a later step throws.
            using (TraceScope WoFSMethodProgress = new TraceScope("MainStrucPsnNodeForSync.Process",
                Context, true))
            {
                TempWriter.WriteLine("MainStrucPsnNodeForSync.Process -> CreateNewVersionStr:'" +
                    createNewVersionStr + "'", true);
                // One helper instance serves the custom sync step and both reconnect lookups
                // below.
                PdmNodeUtil fileWriter = new PdmNodeUtil();
                // Versioning is decided once, up front, from the string argument, and then reused
                // by both the BOM and the non-BOM revise branches; without a main file node it is
                // false.
                bool cNewVersion = FilePdmNodeForSync != null && FilePdmNodeForSync.GetCreateNewVersionValue(createNewVersionStr);
                TempWriter.WriteLine("MainStrucPsnNodeForSync.Process -> CreateNewVersion:'" +
                    cNewVersion.ToString() + "'", true);
                // With an empty custom list the severity word is never examined and processing
                // goes straight to checkpoint "1".
                if (CustomSyncInfos.Count > 0)
                {
                    // Defaulting to "error" means a failure is rethrown unless the part data chose
                    // a milder severity.
                    if (messageTypeStr == null)
                    {
                        messageTypeStr = "error";
                    }
                    try
                    {
                        fileWriter.ProcessCustomSyncInfoList(Innovator, Context, TempWriter, CustomSyncInfos);
                    }
                    catch (Exception excA)
                    {
                        TempWriter.WriteLine("MainStrucPsnNodeForSync.Process -> " +
                            "caught error:'" + excA.Message + "'", true);
                        TempWriter.WriteLine(excA.StackTrace, true);
                        // Maps the severity to a message and decides whether to continue. For
                        // example, "warning" adds a Warning entry and Process continues. "fatal"
                        // or "error" adds an Error entry and rethrows, so the rest of Process is
                        // skipped. "ignore" only leaves the log lines written above.
                        if (!messageTypeStr.Equals("ignore"))
                        {
                            if (messageTypeStr.Equals("information"))
                            {
                                Entries.Add(new TypedMessage(excA.Message,
                                              MessageType.Information));
                            }
                            else if (messageTypeStr.Equals("warning"))
                            {
                                Entries.Add(new TypedMessage(excA.Message,
                                              MessageType.Warning));
                            }
                            else
                            {
                                Entries.Add(new TypedMessage(excA.Message,
                                              MessageType.Error));
                                // Bare throw keeps the original stack trace for callers higher up.
                                throw;
                            }
                        }
                    }
                }
                WoFSMethodProgress.WriteMessage("1");
                // Non-BOM nodes take this branch and return at its end, so checkpoints "2" to "5"
                // run only for BOM nodes.
                if (!IsBom())
                {
                    // Reconnecting is tried only when main creation was requested, a file node
                    // exists and its status is not ModeF.Third.
                    if (doCreateMain && FilePdmNodeForSync != null &&
                      FilePdmNodeForSync.PdmStatus() != ModeF.Third)
                    {
                        ArasUtil reconQ = new ArasUtil(Context);
                        string reconnectName = Context.GetReconnectAtUpdateMethod();
                        // The reconnect lookup runs only when a reconnect method is configured.
                        if (!reconQ.IsNullOrEmpty(reconnectName))
                        {
                            // The node's PDM attributes are sent to the reconnect lookup together
                            // with both dialog attribute sets, so the lookup can match on any of
                            // them.
                            IDictionary<string, string> anyPsnItemProperties = GetPdmAttributes();
                            Aras.IOM.Item reconnectableItem =
                              fileWriter.GetReconnectedObject(Innovator, Context, TempWriter, FilePdmNodeForSync.PdmClass(), anyPsnItemProperties,
                              cadDocDialogAttributes, partDialogAttributes, reconQ);
                            if ((reconnectableItem != null) &&
                              !reconnectableItem.isEmpty())
                            {
                                // More than one matching item cannot be reconnected to a single
                                // node, so the collection is replaced by an error Item naming the
                                // configured method and the node, which RequireItem then receives.
                                if (reconnectableItem.isCollection())
                                {
                                    reconnectableItem = Innovator.newError(reconnectName +
                                      " returned an ambiguous result for " +
                                      ((PdmNodeBase)FilePdmNodeForSync.GetPdmObject()).Describe());
                                }
                                reconQ.RequireItem(reconnectableItem);
                                if (reconnectableItem.node != null)
                                {
                                    // Non-BOM-in-BOM mode is switched on only for the
                                    // GetPdmNodeForExistingItem call and switched off again right
                                    // after it.
                                    Context.SetNonBomInBomMode(true);
                                    bool reconnected =
                                      FilePdmNodeForSync.GetPdmNodeForExistingItem(reconnectableItem);
                                    TempWriter.WriteLine("ReconnectAtUpdate " +
                                        (reconnected ? "true" : "false"), true);
                                    Context.SetNonBomInBomMode(false);

                                    if (reconnected)
                                    {
                                        ExpandUtil iiQuery =
                                          new ExpandUtil(reconQ);
                                        // Loads the existing relations of the reconnected file
                                        // item for the document-structure main class into
                                        // relatedNodes, keyed by related item id. An id that is
                                        // already present is overwritten rather than added again,
                                        // so each id keeps one entry.
                                        foreach (Aras.IOM.Item fileRelItem in
                                          iiQuery.GetRelatedItems(Innovator, FilePdmNodeForSync.PdmObjectId(),
                                          Context.GetDocStructMainClass()))
                                        {
                                            PdmRelation reconParentPsnAndRel =
                                              new PdmRelation(Innovator,
                                              Context, 
                                              fileRelItem,
                                              true, ref TempWriter, "*", "*");
                                            if (relatedNodes.ContainsKey(((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID()))
                                            {
                                                relatedNodes[((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID()] =
                                                  reconParentPsnAndRel;
                                            }
                                            else
                                            {
                                                relatedNodes.Add(((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID(),
                                                  reconParentPsnAndRel);
                                            }
                                        }
                                        // The information message names the file item by its file
                                        // part-number property.
                                        string LI_ID =
                                          Context.GetFilePartNumberAttr();
                                        Entries.Add(new TypedMessage
                                        (
                                          "Reconnected " +
                                          FilePdmNodeForSync.GetPdmObject().GetItemProperty(LI_ID) +
                                          " to existing item",
                                          MessageType.Information));
                                    }
                                }
                            }
                        }
                    }

                    ICollection<PdmObject2> drawFilePdmItems =
                      new List<PdmObject2>();
                    ICollection<PdmRelation> drawParentContainerPsnItems =
                      new List<PdmRelation>();
                    // For the NX client the related part lookup runs whatever the file status is.
                    // For other clients it runs only when the file status is ModeF.First.
                    bool cadMainModel3D = Context.IsNxClient();
                    // This branch applies only when no custom part-creation method is set; when
                    // one is set, CallCustomMethodCreatePartForCad is used later instead.
                    if (doCreatePart &&
                      PartPdmNodeForSync != null && string.IsNullOrEmpty(customMethodCreatePartForCad))
                    {
                        if (cadMainModel3D)
                        {
                            GetRelatedPartObject(
                              ref drawParentContainerPsnItems, ref drawFilePdmItems);
                        }
                        if (FilePdmNodeForSync.PdmStatus() == ModeF.First)
                        {
                            if (!cadMainModel3D)
                            {
                                GetRelatedPartObject(
                                  ref drawParentContainerPsnItems, ref drawFilePdmItems);
                            }
                            // A part is created only if the lookup found nothing, the part node's
                            // own status is ModeF.First and ShouldCreatePart allows it.
                            if (drawFilePdmItems.Count == 0 &&
                              PartPdmNodeForSync.PdmStatus() == ModeF.First && ShouldCreatePart())
                            {
                                CreatePdmObject2(ref PartPdmNodeForSync);
                            }
                        }
                    }
                    // There are three cases: with a PsnNode the file is created, revised or
                    // registered for sync; without a PsnNode only drawing, catalog or process
                    // types are created or revised; any other type is left untouched.
                    if (FilePdmNodeForSync != null)
                    {
                        if (PsnNode != null)
                        {
                            // ModeF.First leads to creation from the pdmType template, and the
                            // next branch leads to a revise. Every other status only adds a sync
                            // entry to relatedFileNodes.
                            if (FilePdmNodeForSync.PdmStatus() == ModeF.First)
                            {
                                Entries.Add(new TypedMessage(
                                  "No file PDM item exists yet, creating it.",
                                  MessageType.Information));
                                CreatePdmObjectFromTemplate(ref FilePdmNodeForSync, pdmType);
                            }
                            else if (FilePdmNodeForSync.PdmStatus() == ModeF.Third && cNewVersion &&
                              FilePdmNodeForSync.NewVersionRequested() &&
                              ((PdmNodeBase)FilePdmNodeForSync.GetPdmObject()).CurrentItem().getProperty(Context.GetNativeFileAttribute()) != null &&
                              PsnNode.IsModified())
                            {
                                ReviseExistingFileNode();
                            }
                            else
                            {
                                FilePdmNodeForSync.AddSyncEntry(PsnNode, ref relatedFileNodes);
                            }
                        }
                        else if (
                          Context.IsCatDrawingType(FilePdmNodeForSync.PdmClass()) ||
                          Context.IsCatalogType(FilePdmNodeForSync.PdmClass()) ||
                          Context.IsCatProcessType(FilePdmNodeForSync.PdmClass())
                          )
                        {
                            TempWriter.WriteLine(
                              "MainStrucPsnNodeForSync.Process -> processing non-BOM (main) " +
                                FilePdmNodeForSync.PdmClass(), true);
                            if (FilePdmNodeForSync.PdmStatus() == ModeF.First)
                            {
                                Entries.Add(new TypedMessage(
                                  "No file PDM item exists yet, creating it.",
                                  MessageType.Information));
                                CreatePdmObjectFromTemplate(ref FilePdmNodeForSync, pdmType);
                            }
                            else if (FilePdmNodeForSync.PdmStatus() == ModeF.Third && cNewVersion &&
                              FilePdmNodeForSync.NewVersionRequested() &&
                              ((PdmNodeBase)FilePdmNodeForSync.GetPdmObject()).CurrentItem().getProperty(Context.GetNativeFileAttribute()) != null)
                            {
                                TempWriter.WriteLine(
                                  "MainStrucPsnNodeForSync.Process -> processing non-PSN node (drawing):'" +
                                  FilePdmNodeForSync.PdmClass() + "'", true);
                                ReviseExistingFileNode();
                            }
                            TempWriter.WriteLine(
                              "MainStrucPsnNodeForSync.Process -> done processing non-BOM (main) " +
                                FilePdmNodeForSync.PdmClass(), true);
                        }
                    }

                    // The file node is also published as ExtraPdmNode once its create, revise or
                    // sync handling is done.
                    ExtraPdmNode = FilePdmNodeForSync;

                    // Part linking runs after the file node was handled because it depends on the
                    // file node's resulting status.
                    if (doCreatePart && PartPdmNodeForSync != null)
                    {
                        // The custom part-creation method is called only when the file status is
                        // ModeF.Second; with other statuses neither it nor the standard linking
                        // below runs.
                        if (!string.IsNullOrEmpty(customMethodCreatePartForCad) &&
                          FilePdmNodeForSync.PdmStatus() == ModeF.Second)
                        {
                            CallCustomMethodCreatePartForCad();
                        }
                        else if (FilePdmNodeForSync.PdmStatus() == ModeF.Second ||
                          (FilePdmNodeForSync.PdmStatus() == ModeF.Third && cadMainModel3D))
                        {
                            if (PartPdmNodeForSync.PdmStatus() == ModeF.Second ||
                              PartPdmNodeForSync.PdmStatus() == ModeF.Third)
                            {
                                // The part-to-CAD relation is made only when the earlier lookup
                                // found no related part items, so a second link is not added.
                                if (drawFilePdmItems.Count == 0)
                                {
                                    CreateRelationToCad();
                                }
                            }
                        }
                    }
                    // The non-BOM path ends here.
                    return;
                }
                else
                {
                    // For BOM nodes a sync entry is added only when relatedFileNodes is still null
                    // or empty, so an entry collected earlier is not doubled.
                    if (null != FilePdmNodeForSync && null != PsnNode)
                    {
                        if (null == relatedFileNodes || 0 == relatedFileNodes.Count)
                        {
                            FilePdmNodeForSync.AddSyncEntry(PsnNode, ref relatedFileNodes);
                        }
                    }
                }
                WoFSMethodProgress.WriteMessage("2");
                // The part reconnect needs both the file and part nodes, and neither of them may
                // have status ModeF.Third.
                if (doCreateMain &&
                  FilePdmNodeForSync != null && PartPdmNodeForSync != null &&
                  (FilePdmNodeForSync.PdmStatus() != ModeF.Third) && (PartPdmNodeForSync.PdmStatus() != ModeF.Third))
                {
                    ArasUtil reconQ = new ArasUtil(Context);
                    string reconnectName = Context.GetReconnectAtUpdateMethod();

                    if (!reconQ.IsNullOrEmpty(reconnectName))
                    {
                        IDictionary<string, string> anyPsnItemProperties = GetPdmAttributes();
                        // Same lookup as for the non-BOM file node, but matched against the part
                        // node's class.
                        Aras.IOM.Item reconnectableItem = fileWriter.GetReconnectedObject(Innovator, Context, TempWriter,
                          PartPdmNodeForSync.PdmClass(),
                          anyPsnItemProperties, cadDocDialogAttributes, partDialogAttributes, reconQ);

                        if ((reconnectableItem != null) &&
                          !reconnectableItem.isEmpty())
                        {
                            if (reconnectableItem.isCollection())
                            {
                                reconnectableItem = Innovator.newError(reconnectName +
                                  " returned an ambiguous result for " +
                                  ((PdmNodeBase)PartPdmNodeForSync.GetPdmObject()).Describe());
                            }
                            reconQ.RequireItem(reconnectableItem);
                            if (reconnectableItem.node != null)
                            {
                                Context.SetNonBomInBomMode(true);
                                if (PartPdmNodeForSync.GetPdmNodeForExistingItem(reconnectableItem))
                                {
                                    ExpandUtil iiQuery =
                                      new ExpandUtil(reconQ);
                                    // Relations are loaded for the BOM part-structure main class
                                    // and stored by item id, overwriting duplicates, as in the
                                    // non-BOM case.
                                    foreach (Aras.IOM.Item fileRelItem in
                                      iiQuery.GetRelatedItems(Innovator, PartPdmNodeForSync.PdmObjectId(),
                                      Context.GetBomPartStructMainClass()))
                                    {
                                        PdmRelation reconParentPsnAndRel =
                                          new PdmRelation(Innovator,
                                          Context, fileRelItem, true, ref TempWriter, "*", "*");
                                        if (relatedNodes.ContainsKey(((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID()))
                                        {
                                            relatedNodes[((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID()] =
                                              reconParentPsnAndRel;
                                        }
                                        else
                                        {
                                            relatedNodes.Add(((PdmNodeBase)reconParentPsnAndRel).CurrentItem().getID(),
                                              reconParentPsnAndRel);
                                        }
                                    }
                                    string LI_ID =
                                      Context.GetCadPartNumberAttr();
                                    Entries.Add(new TypedMessage
                                    (
                                      "Reconnected " +
                                      PartPdmNodeForSync.GetPdmObject().GetItemProperty(LI_ID) +
                                      " to existing item",
                                      MessageType.Information));
                                    // After a successful reconnect the file node is attached to
                                    // the reconnected part.
                                    FilePdmNodeForSync.AttachToCadDocument(PartPdmNodeForSync);
                                }
                                Context.SetNonBomInBomMode(false);
                            }
                        }
                    }
                }
                WoFSMethodProgress.WriteMessage("3");
                if (PartPdmNodeForSync != null)
                {
                    // Stage 3 creates or finds a part only when the part node's status is
                    // ModeF.First.
                    if (PartPdmNodeForSync.PdmStatus() == ModeF.First)
                    {
                        // Dialog attributes may be unset here, so an empty dictionary is created
                        // before the part number is written into it.
                        if (partDialogAttributes == null)
                        {
                            partDialogAttributes =
                              new Dictionary<string, string>();
                        }
                        string LIID = Context.GetCadPartNumberAttr();
                        // The part-number attribute is added if it is missing and replaced only if
                        // it is empty. For example, an existing "A-100" with partNumber "A-200" is
                        // only logged and stays "A-100", while an existing "" becomes "A-200".
                        if (!partDialogAttributes.ContainsKey(LIID))
                        {
                            partDialogAttributes.Add(LIID, partNumber);
                        }
                        else
                        {
                            if (!partDialogAttributes[LIID].Equals(partNumber))
                            {
                                TempWriter.WriteLine(
                                  "MainStrucPsnNodeForSync.Process -> old part number:'" +
                                  partDialogAttributes[LIID] +
                                  "', new part number:'" + partNumber + "'", true);
                            }
                            if (partDialogAttributes[LIID].Equals(""))
                            {
                                TempWriter.WriteLine(
                                  "MainStrucPsnNodeForSync.Process -> replacing part number attribute value '' with '" +
                                  partNumber + "'", true);
                                partDialogAttributes[LIID] = partNumber;
                            }
                        }
                        WoFSMethodProgress.WriteMessage(
                          "3.1");
                        // Regular parts are created. Standard parts are never created here and
                        // must already exist in PDM.
                        if (!IsStandardPart())
                        {
                            CreatePdmObject2(ref PartPdmNodeForSync);
                            WoFSMethodProgress.WriteMessage(
                              "3.1.1 - regular part - after CreatePdmObject(Part)");
                        }
                        else
                        {
                            Entries.Add(new TypedMessage(
                              "Standard part PDM item exists, querying for it.",
                              MessageType.Information));
                            // Permission flag two is set only around the standard-part query and
                            // cleared right after it.
                            Context.SetPermissionFlagTwo(true);
                            bool foundStdPart =
                              PartPdmNodeForSync.QueryExistingStandardPart(PsnNode, partNumber, (string)null);
                            Context.SetPermissionFlagTwo(false);
                            if (foundStdPart)
                            {
                                Entries.Add(new TypedMessage(
                                  "Standard part file PDM item exists, expanding for it.",
                                  MessageType.Information));
                                FilePdmNodeForSync.AttachToCadDocument(PartPdmNodeForSync);
                            }
                            else
                            {
                                // A missing standard part stops Process with an exception after
                                // the information message above has been added.
                                throw new PwbResponseException(
                                  "Did not find standard part '" + partNumber + "'");
                            }
                            WoFSMethodProgress.WriteMessage(
                              "3.1.1 - standard part");
                        }
                        WoFSMethodProgress.WriteMessage("3.2");
                    }
                }
                WoFSMethodProgress.WriteMessage("4");
                if (FilePdmNodeForSync != null)
                {
                    // only create main/CAD node when the part number node is
                    // not a pure drawing node

                    if (Context.IsCatDrawingType(FilePdmNodeForSync.PdmClass()))
                    {
                        TempWriter.WriteLine("MainStructurePsnNodeForSync.Process -> drawing, not processing as main node", true);
                        return;
                    }
                    // When no main item exists, it is created together with the relation from the
                    // part to it. When it exists but is marked "NOT_RELATED_TO_PART", only the
                    // relation is created.
                    if (FilePdmNodeForSync.PdmStatus() == ModeF.First)
                    {
                        Entries.Add(new TypedMessage(
                          "No main file PDM item exists yet, creating it.",
                          MessageType.Information));
                        PdmObject2 fileToConAfterCreatelowAssg = null;
                        // The part item is passed in as the object to connect after creation, and
                        // the CAD attribute mapping is switched on only when that part item is
                        // editable.
                        if (PartPdmNodeForSync != null)
                        {
                            fileToConAfterCreatelowAssg = PartPdmNodeForSync.GetPdmObject();
                            if (null != fileToConAfterCreatelowAssg &&
                              fileToConAfterCreatelowAssg.IsEditable())
                            {
                                FilePdmNodeForSync.UseCadAttributeMapping(true);
                            }
                        }
                        WoFSMethodProgress.WriteMessage(
                          "4.1 - CAD node not in PDM - after retrieving the Part item");
                        CreatePdmObjectForNode(ref FilePdmNodeForSync, pdmType,
                          fileToConAfterCreatelowAssg);
                        WoFSMethodProgress.WriteMessage(
                          "4.2 - CAD node not in PDM - after CreatePdmObject(CAD)");
                        string bomRelType = Context.GetPartToCadDocRelation();
                        Entries.Add(new TypedMessage(
                          "No relation exists between part and main file yet, creating it.",
                          MessageType.Information));
                        // The relation type comes from the part-to-CAD-document setting, and a
                        // null result means the relation could not be made.
                        PdmRelation relBetwFileAndPsn =
                          CreateRelationToChild(bomRelType, FilePdmNodeForSync, null, null);
                        WoFSMethodProgress.WriteMessage(
                          "4.3 - CAD node not in PDM - after CreateRelationToChildNode");
                        if (null == relBetwFileAndPsn)
                        {
                            // When the relation fails, the new node is removed from psnNodes, its
                            // status is set back to ModeF.First and an information message records
                            // it. The two log lines show the status before and after this reset.
                            PdmObject2 removeableNode = FilePdmNodeForSync.GetPdmObject();
                            string msg = "Deleted '" + ((PdmNodeBase)removeableNode).GetPdmClass() +
                              "' with name '" + ((PdmNodeBase)removeableNode).Describe() + "'";
                            psnNodes.Remove(removeableNode);
                            removeableNode.GetItem();
                            TempWriter.WriteLine(
                              "MainStrucPsnNodeForSync.Process() -> '" +
                              FilePdmNodeForSync.PdmStatus().ToString() + "' (1/2)", true);
                            // Resetting to ModeF.First makes the node count as not existing in PDM
                            // again after its removal.
                            FilePdmNodeForSync.PdmStatus(ModeF.First);
                            TempWriter.WriteLine(
                              "MainStrucPsnNodeForSync.Process() -> '" +
                              FilePdmNodeForSync.PdmStatus().ToString() + "' (2/2)", true);
                            Entries.Add(new TypedMessage(msg,
                              MessageType.Information));
                            WoFSMethodProgress.WriteMessage(
                              "4.3.1 - CAD node not in PDM - after deleting node again");
                        }
                    }
                    else if (FilePdmNodeForSync.PdmStatus() == ModeF.Third && FilePdmNodeForSync.PdmInfo() ==
                      "NOT_RELATED_TO_PART")
                    {
                        // The item already exists with status ModeF.Third, so only the missing
                        // part-to-main relation is created.
                        string bomRelType = Context.GetPartToCadDocRelation();
                        Entries.Add(new TypedMessage(
                          "No relation exists between part and main file, creating it.",
                          MessageType.Information));
                        CreateRelationToChild(bomRelType, FilePdmNodeForSync, null, null);
                        WoFSMethodProgress.WriteMessage(
                          "4.1 - CAD node in PDM - after CreateRelationToChildNode");
                    }
                }
                WoFSMethodProgress.WriteMessage(
                  "5");
            }
        }
        /// <summary>
        /// Versions the existing file item from the current PsnNode, then marks the file node as
        /// existing with status ModeF.Third and refreshes its stored object id from the current
        /// item. It also resets the structure relation node to ModeF.First and flags the part as
        /// synced.
        /// </summary>
        private void ReviseExistingFileNode()
        {
            WriteLog(((PdmNodeBase)FilePdmNodeForSync.GetPdmObject()).CurrentItem().getID());
            // CreateNewVersion receives the shared node and relation collections by reference, so
            // it can change the same psnNodes, relatedNodes and relatedFileNodes that the rest of
            // Process uses.
            FilePdmNodeForSync.CreateNewVersion(
              PsnNode, ref psnNodes, ref relatedNodes, ref relatedFileNodes, ref TempWriter, cadDocDialogAttributes);
            if (StructRelPdmNodeForSync != null)
            {
                StructRelPdmNodeForSync.PdmStatus(ModeF.First);
            }
            FilePdmNodeForSync.StatusText("EXISTING");
            FilePdmNodeForSync.PdmStatus(ModeF.Third);

            // The id is read again after versioning because the stored id is taken from whatever
            // item is current on the PDM object at this point.
            FilePdmNodeForSync.PdmObjectId(((PdmNodeBase)FilePdmNodeForSync.GetPdmObject()).CurrentItem().getID());
            SetIsPartSynced(true);
        }
        /// <summary>
        /// Holds the list assigned in the constructor; Process reads its Count before using the
        /// entries.
        /// </summary>
        public List<BomInstance> CustomSyncInfos
        {
            get
            {
                return customSyncInfos;
            }
            set
            {
                customSyncInfos = value;
            }
        }
    }
}

/*
 * Holds one request node of a CAD structure sync together with its Part and CAD-document PDM
 * nodes, and supplies the steps that subclasses combine to create missing items and relations. The
 * constructor sorts the request's child "d" elements into a part dialog map and a CAD-document
 * dialog map according to their main class. CreatePdmObject adds configured values to those maps,
 * creates the item, and then writes any autoname result back onto the PSN or drawing node.
 * CreateRelationToChildNode links the part or CAD document to a child's CAD document, creating a
 * new generation of the parent first when that parent is flagged for it. Every created object and
 * relation is recorded in collections handed in by the caller, so the caller sees all additions.
 */
using Aras.IOM;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Base for sync nodes; subclasses decide which of the helpers below run and in what order,
    /// sharing the dialog maps and the caller's collections.
    /// </summary>
    internal abstract class StructurePsnNodeForSync : BaseStructurePsnNode
    {
        /// <summary>
        /// The caller's list of PDM objects created in this transaction. It is passed by ref to
        /// CreatePdmNode, and CreateRelationToChildNode appends any parent that received a new
        /// generation.
        /// </summary>
        protected List<PdmObject> _NewlyCreatedPdmObjs;
        /// <summary>
        /// Relations created or carried over in this transaction, keyed by relation item id.
        /// CreateRelationToChildNode overwrites the entry for a known id, while superseded
        /// relations are added only when their id is not yet present.
        /// </summary>
        protected IDictionary<string, PdmRelation> _NewlyCreatedPdmRels;
        protected HashSet<RefCadFileNodeForSync> _RefCadFileNodes;
        protected TransactionStatus _Status;
        protected string _XmlTag;
        /// <summary>
        /// Name of a server method read from the active configuration.
        /// CallCustomMethod_CreatePartForCAD calls it through applyMethod.
        /// </summary>
        protected string _CustomMethod_CreatePartForCAD;
        /// <summary>
        /// Attributes from the request's Part dialog element. This stays null when the request has
        /// no such element; CreatePdmObject then replaces it with an empty map before use.
        /// </summary>
        protected IDictionary<string, string> _PartDialogAttributes;
        /// <summary>
        /// Attributes from the request's CAD-document dialog element. CreatePdmObject fills this
        /// with rep type, generation, standard-part, 2D product and template values before the item
        /// is created.
        /// </summary>
        protected IDictionary<string, string> _CadDocDialogAttributes;
        private bool _NewVersionHasBeenCreated;
        private string _OldVersionId;
        
        public StructurePsnNodeForSync( Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlElement RequestMainPsnNodeXmlElement, ref XmlElement ResponseFunctionXmlElement,
                                        ref List<PdmObject> NewlyCreatedPdmObjs, ref IDictionary<string, PdmRelation> NewlyCreatedPdmRels, ref HashSet<RefCadFileNodeForSync> RefCadFileNodes, 
                                        ref List<UserMessage> UserMessages, ref TransactionStatus Status, ref TempFileWriter Log)
            : base(InnovatorObj, PdmSessionInfoObj, RequestMainPsnNodeXmlElement, ref UserMessages, ref ResponseFunctionXmlElement, ref Log)
        {
            XmlUtil XmlUtilObj = new XmlUtil();
            this._NewlyCreatedPdmObjs = NewlyCreatedPdmObjs;
            this._NewlyCreatedPdmRels = NewlyCreatedPdmRels;
            this._RefCadFileNodes = RefCadFileNodes;
            this._Status = Status;
            this._CustomMethod_CreatePartForCAD = PdmSessionInfoObj.GetActiveConfigSetting("CustomMethod_CreatePartForCAD");
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
            string CadFileType = PdmSessionInfoObj.GetCadFileType();
            // Only "d" children whose main class is "Part" or the session's CAD file type are
            // kept, and any other class is ignored. If several elements share a main class, the
            // last one wins because each assignment replaces the map.
            foreach (XmlElement DialogElt in XmlUtilObj.GetChildXmlElements(RequestMainPsnNodeXmlElement, "d"))
            {
                string DialogClass = DialogElt.GetAttribute("class");
                string DlgMainClass = PdmNodeUtilObj.GetPdmMainClass(DialogClass);
                if (DlgMainClass == "Part")
                {
                    this._PartDialogAttributes = XmlUtilObj.GetAttributeNodeContent(DialogElt, null, this._Log, false);
                    this._PdmSessionInfoObj.LogDictionaryContent(this._Log, this._PartDialogAttributes, "StructurePsnNodeForSync.StructurePsnNodeForSync -> " +
                        "_PartDialogAttributes after 'XmlUtilObj.GetDialogNodeValues'");
                }
                else if (DlgMainClass == CadFileType)
                {
                    this._CadDocDialogAttributes = XmlUtilObj.GetAttributeNodeContent(DialogElt, null, this._Log, false);
                    this._PdmSessionInfoObj.LogDictionaryContent(this._Log, this._CadDocDialogAttributes, "StructurePsnNodeForSync.StructurePsnNodeForSync -> " +
                        "_CadDocDialogAttributes after 'XmlUtilObj.GetDialogNodeValues'");
                }
            }
            // Default state: no new version made yet and no old id. Callers update both through
            // the public properties.
            this._NewVersionHasBeenCreated = false;
            this._OldVersionId = "";

            // Each dialog map is logged only when its element was present, because the maps stay
            // null otherwise.
            if (this._PartDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> Entry in this._PartDialogAttributes)
                {
                    this._Log.WriteLine("_PartDialogAttributes: '" + Entry.Key + "' / '" + Entry.Value + "'", true);
                }
            }
            if (this._CadDocDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> Entry in this._CadDocDialogAttributes)
                {
                    this._Log.WriteLine("_CadDocDialogAttributes: '" + Entry.Key + "' / '" + Entry.Value + "'", true);
                }
            }

            // Logs the request's origin attributes once per node. Absent attributes appear as
            // empty strings.
            this._Log.WriteLine("StructurePsnNodeForSync.StructurePsnNodeForSync -> CreatedFromId():'" +
                                this.CreatedFromId() + "', IncludePart():'" + this.IncludePart().ToString() + "', CreatedFromPart():" + this.CreatedFromPart(), true);

        }

        /// <summary>
        /// Checks whether this node stores the same file as aNode
        /// </summary>
        /// <param name="aNode"> Some node for which we want to decide whether it stores the same file as this node</param>
        /// <returns>True if both nodes refer to the same file</returns>
        public bool ContainsCadFile(StructurePsnNodeForSync aNode)
        {
            // The file name of aNode is taken from its PSN node, and a drawing node overrides it
            // when both are set. If aNode has neither, no name is found and the method returns
            // false.
            string fileName = null;

            if (aNode.PsnNode != null) { fileName = aNode.PsnNode.CadFileName; }
            if (aNode._DrwNode != null) { fileName = aNode._DrwNode.CadFileName; }
            if (fileName == null) { return false; }

            // On this side the PSN node takes precedence over the drawing node. For example, PSN
            // "A.CATPart" against aNode's drawing "A.CATPart" gives true, using case-sensitive
            // string equality.
            if (this.PsnNode != null)
                return (this.PsnNode.CadFileName == fileName);
            else if (this._DrwNode != null)
                return (this._DrwNode.CadFileName == fileName);
            else
                return false;
        }

        /// <summary>
        /// The node accessors below expose base-class fields so that other sync steps can read and
        /// replace the PDM and structure nodes.
        /// </summary>
        public PdmNodeForSync PartPdmNode
        {
            get { return this._PartPdmNode; }
            set { this._PartPdmNode = value; }
        }
        public PdmNodeForSync FilePdmNode
        {
            get { return this._FilePdmNode; }
            set { this._FilePdmNode = value; }
        }
        public InstanceInfoNodeForSync InstanceInfoNode
        {
            get { return this._InstanceInfoNode; }
            set { this._InstanceInfoNode = value; }
        }
        public PdmNodeForSync StructRelNode
        {
            get { return this._StructRelNode; }
            set { this._StructRelNode = value; }
        }
        public PsnNodeForSync PsnNode
        {
            get { return this._PsnNode; }
            set { this._PsnNode = value; }
        }
        /// <summary>
        /// Set by callers once a new version has been made for this node; the constructor starts it
        /// as false.
        /// </summary>
        public bool NewVersionHasBeenCreated
        {
            get { return this._NewVersionHasBeenCreated; }
            set { this._NewVersionHasBeenCreated = value; }
        }
        /// <summary>
        /// Id of the version that existed before a new one was created. It starts as an empty
        /// string.
        /// </summary>
        public string OldVersionId
        {
            get { return this._OldVersionId; }
            set { this._OldVersionId = value; }
        }

        public IDictionary<string, string> PartDialogAttributes
        {
            get { return this._PartDialogAttributes; }
            set { this._PartDialogAttributes = value; }
        }

        /// <summary>
        /// Read-only view of the status object handed to the constructor.
        /// </summary>
        public TransactionStatus Status
        {
            get { return this._Status; }
        }

        #region Common methods
        /// <summary>
        /// Only the exact text "true" counts. A missing attribute, "True" or "1" all give false,
        /// and the same rule applies to the other flag readers below.
        /// </summary>
        public bool IsStandardPart()
        {
            if (this._RequestMainPsnNodeXmlElement.GetAttribute("isStandardPart") == "true")
                return true;
            else
                return false;
        }
        public bool Is2DCatPrd()
        {
            if (this._RequestMainPsnNodeXmlElement.GetAttribute("is2DCatPrd") == "true")
                return true;
            else
                return false;
        }
        /// <summary>
        /// Children are appended in the order part, PSN node, drawing node, then CAD file node,
        /// each only when its node is set.
        /// </summary>
        public virtual XmlElement GetResponseXmlElement()
        {
            // Created in the response document so it can later be appended to the response
            // function element. The element name comes from _XmlTag.
            XmlElement ComponentXmlElt = this._ResponseFunctionXmlElement.OwnerDocument.CreateElement(this._XmlTag);

            ArasUtilBase AU = new ArasUtilBase();
            // The part is written only when it already has a PDM key and its node returns an
            // element. The other three nodes are appended without checking the returned element.
            if (this._PartPdmNode != null && !AU.IsNullOrEmpty(this._PartPdmNode.PdmKey))
            {
                XmlElement PartElt = this._PartPdmNode.GetResponseXmlElement("", new Dictionary<string, PdmRelation>());
                if (PartElt != null)
                {
                    ComponentXmlElt.AppendChild(PartElt);
                }
            }

            if (this._PsnNode != null)
            {
                XmlElement PsnElt = this._PsnNode.GetResponseXmlElement();
                ComponentXmlElt.AppendChild(PsnElt);
            }
            if (this._DrwNode != null)
            {
                XmlElement DrwElt= this._DrwNode.GetResponseXmlElement();
                ComponentXmlElt.AppendChild(DrwElt);
            }

            if (this._FilePdmNode != null)
            {
                XmlElement FileElt = this._FilePdmNode.GetResponseXmlElement("", new Dictionary<string, PdmRelation>());
                ComponentXmlElt.AppendChild(FileElt);
            }


            return ComponentXmlElt;
        }

        public bool IsBOM()
        {
            if (this._RequestMainPsnNodeXmlElement.GetAttribute("isBom") == "true")
                return true;
            else
                return false;
        }
        /// <summary>
        /// XmlElement.GetAttribute returns an empty string when the attribute is absent, so this
        /// and CreatedFromPart never return null.
        /// </summary>
        public string CreatedFromId()
        {
            string createdFromIdStr;
            createdFromIdStr = this._RequestMainPsnNodeXmlElement.GetAttribute("createdFromId");
            return createdFromIdStr;
        }
        public string CreatedFromPart()
        {
            string createdFromPartStr;
            createdFromPartStr = this._RequestMainPsnNodeXmlElement.GetAttribute("createdFromPart");
            return createdFromPartStr;
        }
        public bool IncludePart()
        {
            if (this._RequestMainPsnNodeXmlElement.GetAttribute("includePart") == "true")
                return true;
            else
                return false;
        }
        public bool IncludeDrawing()
        {
            if (this._RequestMainPsnNodeXmlElement.GetAttribute("includeDrawing") == "true")
                return true;
            else
                return false;
        }
        
        /// <summary>
        /// Creates a relation from this node's part or CAD document to FilePdmNode's object.
        /// Attributes go on the relation itself, and the dialog maps are passed along with them.
        /// When given, ChildNodeForContextInfo supplies the activation state instead of this node's
        /// PSN node.
        /// </summary>
        public PdmRelation CreateRelationToChildNode(string RelationClass, PdmNodeForSync FilePdmNode, IDictionary<string, string> Attributes, ChildStrucPsnNodeForSync ChildNodeForContextInfo=null)
        {
            using (TimeTrace LocalTimeTrace = new TimeTrace("StructurePsnNodeForSync.CreateRelationToChildNode", this._PdmSessionInfoObj, true))
            {
                PdmObject ParentPdmObject;
                // The relation class decides the left side: the part-to-CAD-document relation
                // starts at the part, and the CAD document structure class starts at this node's
                // CAD document. Any other class is rejected with an internal exception.
                if (RelationClass.Equals(this.GetSessionInfo().GetPartToCadDocRelation()))
                {
                    ParentPdmObject = this._PartPdmNode.GetPdmObject();
                } else if (RelationClass.Equals(this.GetSessionInfo().GetCadDocStructMainClass())) {
                    ParentPdmObject = this._FilePdmNode.GetPdmObject();
                } else {
                    throw new Exceptions.PwbInternalSrvExc("StructurePsnNodeForSync.CreateRelationToChildNode -> invalid relation '" + RelationClass + "'");
                }

                this._Log.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> RelationClass:'" + RelationClass + "' / LeftPdmObject:('" +
                    ParentPdmObject.GetIdentifyingName(true) + "'/'" + ParentPdmObject.InternalItem.getType() + "')", true);
                LocalTimeTrace.Log("1");
                // Create new generation of LeftPdmObject, if required
                if (ParentPdmObject.CreateNewVersion && ParentPdmObject.IsVersioningEnabled())
                {
                    PdmObject NewGeneration = ParentPdmObject.CreateNewGeneration(null);
                    // A new generation within the same revision replaces the object held by the
                    // parent's node. A new revision is not swapped in here; only its carried-over
                    // relations are recorded.
                    if (!ParentPdmObject.IsNewRevisionCreated())
                    {
                        // The new generation is put into the node the parent came from.
                        if (RelationClass.Equals(this.GetSessionInfo().GetCadDocStructMainClass()))
                            this._FilePdmNode.ReplacePdmObject(ref NewGeneration);
                        else
                            this._PartPdmNode.ReplacePdmObject(ref NewGeneration);
                    }
                    else
                    {
                        //We need to expand the newly created revision
                        //In order to take over the file to file relations that do not exist here anymore
                        PdmTreeUtil PdmTreeUtilObj = new PdmTreeUtil();
                        // With a new revision, relations from the superseded object are collected
                        // so they appear among the transaction's relations. Ids already recorded
                        // are skipped rather than added twice.
                        foreach (PdmRelation PdmRelObj in PdmTreeUtilObj.GetSupersededRelations(this._Innovator, this._PdmSessionInfoObj, ref this._ResponseXmlDocument, ref this._Log, ParentPdmObject, NewGeneration))
                        {
                            if (!this._NewlyCreatedPdmRels.ContainsKey(PdmRelObj.InternalItem.getID()))
                            {
                                this._NewlyCreatedPdmRels.Add(PdmRelObj.InternalItem.getID(), PdmRelObj);
                            }
                        }
                    }
                    // Adds what the parent's node holds after the swap; with a new revision this
                    // is the unchanged object, which reports the new revision.
                    this._NewlyCreatedPdmObjs.Add((RelationClass.Equals(this.GetSessionInfo().GetCadDocStructMainClass()) ? this._FilePdmNode : this._PartPdmNode).GetPdmObject());

                    // From here on the relation is created on the new generation, not on the
                    // object that was superseded.
                    ParentPdmObject = NewGeneration;
                }

                // The right side is always the object of the FilePdmNode argument, whatever the
                // relation class.
                Item RightItem = FilePdmNode.GetPdmObject().InternalItem;

                PdmRelation newPdmRel = null;
                IDictionary<string, string> RelAttributes = new Dictionary<string, string>();
                // "-" marks an unknown activation state. The PSN node's IsActivated value replaces
                // it, and the child's context info replaces that in turn, so the child wins when
                // both are available.
                string activationVal = "-";
                if (this.PsnNode != null) {
                    activationVal = this.PsnNode.IsActivated.ToString();
                    this._Log.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> InstanceIsActivatedInCad(1):'" + activationVal + "'", true);
                }
                if (ChildNodeForContextInfo != null) {
                    activationVal = ChildNodeForContextInfo.GetCadInstanceActivationInfo();
                    this._Log.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> InstanceIsActivatedInCad(2):'" + activationVal + "'", true);
                }
                RelAttributes.Add("InstanceIsActivatedInCad", activationVal);

                LocalTimeTrace.Log("2");

                // Versioning is passed as False, so creating the relation does not version the
                // parent again after the explicit generation step above.
                Item RelationItem = ParentPdmObject.CreateRelation(RightItem, RelationClass, Attributes, ArasUtil.Versioning.False, RelAttributes, this._CadDocDialogAttributes, this._PartDialogAttributes);

                LocalTimeTrace.Log("3 - after LeftPdmObject.CreateRelation");

                // A server error stops the sync with an exception carrying the server's message.
                // Nothing is added to the relation map in that case.
                if (RelationItem.isError())
                {
                    this._Log.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> PartToFileBusObjRelation.isError ('" + RelationItem.getErrorString() + "') !", true);
                    throw new Exceptions.PwbSrvExc(RelationItem.getErrorString());
                }
                else
                {
                    // The wrapper is locked before it is stored. It is stored under its item id,
                    // replacing any relation already recorded under that id.
                    newPdmRel = new PdmRelation(this._Innovator, this.GetSessionInfo(), ParentPdmObject, RelationItem, FilePdmNode.GetPdmObject(), true, ref this._Log);
                    // Lock it first
                    newPdmRel.BasicLock();
                    if (this._NewlyCreatedPdmRels.ContainsKey(newPdmRel.InternalItem.getID()))
                        this._NewlyCreatedPdmRels[newPdmRel.InternalItem.getID()] = newPdmRel;
                    else
                        this._NewlyCreatedPdmRels.Add(newPdmRel.InternalItem.getID(), newPdmRel);

                    this._UserMessages.Add(new UserMessage("Created relation of type '" + RelationClass + "'.", MessageType.Information));
                }
                // Reached only after the relation was stored and the user was informed; failures
                // leave through exceptions instead.
                return newPdmRel;
            }
        }

        /// <summary>
        /// Chooses the source in the order PSN node, drawing node, then info node. With a PSN or
        /// info node, the dictionary comes directly from its CadStdAttrs rather than being built
        /// here. When none of the three is set, an empty dictionary is returned.
        /// </summary>
        protected IDictionary<string, string> GetCadStdAttrsDict()
        {
            IDictionary<string, string> dict = new Dictionary<string, string>();

            if (this._PsnNode != null)
            {
                dict = this._PsnNode.CadStdAttrs;
            }
            else if (this._DrwNode != null)
            {
                // For a drawing, the file name is stored under the configured file name attribute.
                // The three origin and context entries are added only when they are non-empty.
                dict.Add(this._PdmSessionInfoObj.GetFileNamePwbAttr(), this._DrwNode.CadFileName);
                ArasUtilBase AU = new ArasUtilBase();
                if (!AU.IsNullOrEmpty(this._DrwNode.OriginatedFromCad))
                    dict.Add("OriginatedFromCad", this._DrwNode.OriginatedFromCad);
                if (!AU.IsNullOrEmpty(this._DrwNode.ContextProduct))
                    dict.Add("ContextProduct", this._DrwNode.ContextProduct);
                if (!AU.IsNullOrEmpty(this._DrwNode.ContextProductId))
                    dict.Add("ContextProductId", this._DrwNode.ContextProductId);
            }
            else if (this._InfoPsnNode != null)
            {
                dict = this._InfoPsnNode.CadStdAttrs;
            }
            return dict;
        }


        /// <summary>
        /// Both outputs are first replaced by new empty lists, so the caller gets empty collections
        /// when the file item does not exist yet or the expansion fails.
        /// </summary>
        protected void GetRelatedPartObjects(ref ICollection<PdmRelation> PdmRels, ref ICollection<PdmObject> PdmObjs)
        {
            PdmObjs = new List<PdmObject>();
            PdmRels = new List<PdmRelation>();

            // Only an existing CAD document has parts related to it in PDM. A new or other status
            // skips the lookup entirely.
            if (this._FilePdmNode.PdmStatus == PdmStatus.EXISTING)
            {
                try
                {
                    PdmObject PdmObjForCadFile = this.FilePdmNode.GetPdmObject();
                    PdmTree PartTree = new PdmTree(this._Innovator, this.GetSessionInfo(), PdmObjForCadFile, ref this._Log);
                    string Msg = "";
                    // Expands from the CAD document across the part-to-CAD-document relation
                    // toward the BOM item type. A failed expansion leaves the lists empty and logs
                    // Msg.
                    if (PartTree.Expand(this.GetSessionInfo().GetPartToCadDocRelation(), false, this.GetSessionInfo().GetArasBomObjectType(), ref Msg))
                    {
                        // Event though GetRelatedPartObjects may indicate indirectly called Items we ignore them
                        PdmObjs = PartTree.GetObjects();
                        PdmRels = PartTree.GetRelations();
                    }
                    else
                    {
                        this._Log.WriteLine("StructurePsnNodeForSync.GetRelatedPartObject -> expand no successful: '" + Msg + "'", true);
                    }
                }
                catch (Exception EX)
                {
                    // Exceptions are logged rather than rethrown, so a lookup failure does not
                    // abort the sync.
                    this._Log.WriteLine("StructurePsnNodeForSync.GetRelatedPartObject -> exception:'" + EX.Message + "'", true);
                    this._Log.WriteLine(EX.StackTrace, true);
                }
            }
        }
        /// <summary>
        /// Creates the item with no template and no context object; see the three-argument
        /// overload.
        /// </summary>
        protected void CreatePdmObject(ref PdmNodeForSync PdmNodeForSyncObj)
        {
            this.CreatePdmObject(ref PdmNodeForSyncObj, null);
        }
        protected void CreatePdmObject(ref PdmNodeForSync PdmNodeForSyncObj, string CreateFromTemplate)
        {
            CreatePdmObject(ref PdmNodeForSyncObj, CreateFromTemplate, null);
        }
        /// <summary>
        /// Precondition: the node must not exist in PDM yet, or an internal exception is thrown.
        /// The method extends the dialog maps, creates the item through the node, and then applies
        /// autoname results to the PSN or drawing node.
        /// </summary>
        protected void CreatePdmObject(ref PdmNodeForSync PdmNodeForSyncObj, string CreateFromTemplate, PdmObject ContextPdmObj)
        {
            using (TimeTrace LocalTimeTrace = new TimeTrace("StructurePsnNodeForSync.CreatePdmObject", this._PdmSessionInfoObj, true))
            {
                if (PdmNodeForSyncObj.PdmStatus != PdmStatus.NOT_EXISTING)
                {
                    throw new Exceptions.PwbInternalSrvExc("StructurePsnNodeForSync.CreatePdmObject -> PdmNodeForSyncObj already exists !");
                }

                // CreatePdmNode receives this map, so a request without a part dialog still passes
                // an empty map rather than null.
                if (this._PartDialogAttributes == null)
                {
                    this._PartDialogAttributes = new Dictionary<string, string>();
                }

                LocalTimeTrace.Log("1");

                // Rep type and generation defaults apply only to CAD file classes. For a Part
                // class the CAD-document map may therefore stay null.
                if (this._PdmSessionInfoObj.IsCadFileType(PdmNodeForSyncObj.PdmClass))
                {
                    if (this._CadDocDialogAttributes == null)
                    {
                        this._CadDocDialogAttributes = new Dictionary<string, string>();
                    }
                    string RepTypeAttr;
                    if (this.GetSessionInfo().RepTypeAttribute(out RepTypeAttr))
                    {
                        // A CAD file type attribute to store determined rep type exists
                        string DefaultRepTypeValue;
                        // Drawing classes take the configured 2D default, and every other CAD file
                        // class takes the 3D default. A null default leaves the map unchanged.
                        if (this.GetSessionInfo().IsCatDrawingType(PdmNodeForSyncObj.PdmClass))
                        {
                            this.GetSessionInfo().Default2DRepType(out DefaultRepTypeValue);
                        } else {
                            this.GetSessionInfo().Default3DRepType(out DefaultRepTypeValue);
                        }
                        if (DefaultRepTypeValue != null)
                        {
                            // The name attribute 'RepTypeAttr' shall not be included in the dialog info => set it programmatically by configured value, if not yet set by dialog attributes
                            if (!this._CadDocDialogAttributes.ContainsKey(RepTypeAttr))
                            {
                                this._CadDocDialogAttributes.Add(RepTypeAttr, DefaultRepTypeValue);
                            } else {
                                string curValue = this._CadDocDialogAttributes[RepTypeAttr];
                                if (curValue == null) { curValue = ""; }
                                this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> rep type from dialog:'" + curValue +
                                    "', default rep type value:'" + DefaultRepTypeValue + "'", true);
                                if (String.IsNullOrEmpty(curValue))
                                {
                                    //Change to default value
                                    this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> changing value of '" + RepTypeAttr +
                                        "' to '" + DefaultRepTypeValue + "'", true);
                                    this._CadDocDialogAttributes[RepTypeAttr] = DefaultRepTypeValue;
                                }
                            }
                        }
                    }
                    // When flexible item info is on and a generation attribute name is configured,
                    // that attribute is set to "1" whether or not the dialog supplied a value.
                    if (this._PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
                    {
                        string IsNewGenAttrName = this._PdmSessionInfoObj.GetClaimedIsNewGenAttr();
                        if (!String.IsNullOrEmpty(IsNewGenAttrName))
                        {
                            // name attribute of flexible generation identifier is configured => transfer the claimed '1' as default (may be overwritten by dialog options)
                            
                            if (!this._CadDocDialogAttributes.ContainsKey(IsNewGenAttrName))
                            {
                                this._CadDocDialogAttributes.Add(IsNewGenAttrName, "1");
                            }
                            else
                            {
                                this._CadDocDialogAttributes[IsNewGenAttrName] = "1";
                            }
                        }
                    }
                }
                LocalTimeTrace.Log("2");

                // A label used only in the user message. A class that is neither a BOM type nor a
                // CAD file type shows as "-".
                string ItemType = "-";
                if (this._PdmSessionInfoObj.IsArasBomObjectType(PdmNodeForSyncObj.PdmClass))
                {
                    ItemType = "Part";
                }
                else if (this._PdmSessionInfoObj.IsCadFileType(PdmNodeForSyncObj.PdmClass))
                {
                    ItemType = "CAD document";
                }
                this._UserMessages.Add(new UserMessage("No " + ItemType + " PDM item exists yet, creating it.", MessageType.Information));

                IDictionary<string, string> CadStdAttrsDict = this.GetCadStdAttrsDict();
                bool IsCatPartCls = this._PdmSessionInfoObj.IsCatPartType(PdmNodeForSyncObj.PdmClass);
                bool IsStdPart = this.IsStandardPart();
                // For a CATPart flagged as a standard part in the request, the configured
                // standard-part attribute is forced to its configured value, replacing any dialog
                // value.
                if (IsCatPartCls && IsStdPart) // Algorithmic Att. setting
                {
                    string pnFlag = this._PdmSessionInfoObj.GetCadStdAttr();
                    string pnFlagValue = this._PdmSessionInfoObj.GetCadStandardPartAttributeValue();
                    this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> IsStdPart:'" + IsStdPart.ToString() + "', IsCatPartCls:'" + IsCatPartCls.ToString() +
                        "' -> setting '" + pnFlag + "' to '" + pnFlagValue + "'", true);

                    if (!this._CadDocDialogAttributes.ContainsKey(pnFlag))
                    {
                        this._CadDocDialogAttributes.Add(pnFlag, pnFlagValue);
                    }
                    else
                    {
                        this._CadDocDialogAttributes[pnFlag] = pnFlagValue;
                    }
                }

                LocalTimeTrace.Log("3");

                // The 2D product flag is set only when the feature is enabled, the class is a
                // CATProduct and the request marks it as 2D. An empty attribute name is logged and
                // skipped.
                if (this._PdmSessionInfoObj.Use2DCatProduct())
                {
                    bool IsCatPrdCls = this._PdmSessionInfoObj.IsCatProductType(PdmNodeForSyncObj.PdmClass);
                    bool Is2DCatPrd = this.Is2DCatPrd();
                    if (IsCatPrdCls && Is2DCatPrd) // Algorithmic Att. setting 
                    {
                        string PrdFlag = this._PdmSessionInfoObj.Get2DCatPrdAttribute();
                        string PrdFlagValue = this._PdmSessionInfoObj.Get2DCatPrdAttributeTrueValue();
                        this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> Is2DCatPrdAttrName:'" + PrdFlag + "', Is2DCatPrdAttrValue:'" +
                            PrdFlagValue + "' -> ", true);

                        if (!String.IsNullOrEmpty(PrdFlag))
                        {
                            if (!this._CadDocDialogAttributes.ContainsKey(PrdFlag))
                            {
                                this._CadDocDialogAttributes.Add(PrdFlag, PrdFlagValue);
                            } else {
                                this._CadDocDialogAttributes[PrdFlag] = PrdFlagValue;
                            }
                        } else {
                            this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> not setting 2DCatProduct attribute", true);
                        }
                    }
                }

                // A template name is passed to item creation as the "from_template" dialog
                // attribute.
                if (CreateFromTemplate != null)
                {
                    this._CadDocDialogAttributes.Add("from_template", CreateFromTemplate);
                }

                // Filled by CreatePdmNode. Its nomenclature, description, revision and definition
                // entries are copied onto the PSN node after autonaming.
                IDictionary<string, string> OtherRelAttrs = new Dictionary<string, string>();

                this._PdmSessionInfoObj.LogDictionaryContent(this._Log, this._PartDialogAttributes, "_PartDialogAttributes");
                this._PdmSessionInfoObj.LogDictionaryContent(this._Log, this._CadDocDialogAttributes, "_CadDocDialogAttributes");



                LocalTimeTrace.Log("4");
                // Origin values from the request are added only when the CAD standard attributes
                // do not already contain them. An absent request attribute adds an empty string.
                if (!CadStdAttrsDict.ContainsKey("OriginatedFromCad"))
                    CadStdAttrsDict.Add("OriginatedFromCad",this.CreatedFromId());

                if (!CadStdAttrsDict.ContainsKey("OriginatedFromPart"))
                    CadStdAttrsDict.Add("OriginatedFromPart", this.CreatedFromPart());
                // User-defined CAD attributes exist only for PSN nodes. Drawing and info nodes
                // pass null.
                IDictionary<string, string> UserDefCadAttrs = null;
                if (this.PsnNode != null)
                    UserDefCadAttrs = this.PsnNode.UserDefCadAttrs;
                // Creates the PDM item and reports any autoname result. The node also receives
                // this object and the shared collections by ref.
                AutonameResult AutonameResultObj = PdmNodeForSyncObj.CreatePdmNode(this._PsnNode, ref this._NewlyCreatedPdmObjs, ref this._RefCadFileNodes, ref this._Log,
                                                            this._PartDialogAttributes, this._CadDocDialogAttributes, null, CadStdAttrsDict, UserDefCadAttrs, ref OtherRelAttrs, ContextPdmObj, this);
                LocalTimeTrace.Log("5 - after PdmNodeForSyncObj.CreatePdmNode");

                // Autoname results are applied only for CAD file classes and only when an item
                // number was generated. An empty item number leaves the CAD names as the request
                // gave them.
                if (AutonameResultObj.Itemnumber != "" && this._PdmSessionInfoObj.IsCadFileType(PdmNodeForSyncObj.PdmClass))
                {
                    // Adapt pwb_filename to autoname result
                    string pn="", fn="";
                    // pn and fn are the names to replace. For a PSN node they come from its part
                    // number and its file name without extension; otherwise pn comes from the
                    // dialog's part number attribute, and both stay empty if that attribute is
                    // absent.
                    if (this._PsnNode != null)
                    {
                        pn = this._PsnNode.CadPartNumber;
                        fn = System.IO.Path.GetFileNameWithoutExtension(this._PsnNode.CadFileName);
                    } else if (this._CadDocDialogAttributes.ContainsKey(this._PdmSessionInfoObj.GetCadFilePartNumberAttr())) {
                        pn = this._CadDocDialogAttributes[this._PdmSessionInfoObj.GetCadFilePartNumberAttr()];
                        fn = pn;
                    }
                    this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject ->  replacing '" + pn + "'/'" + fn + " with '"
                                            + AutonameResultObj.Itemnumber + "' / '" + AutonameResultObj.Filename + "'", true);
                    if (this.PsnNode != null)
                    {
                        this._PsnNode.CadPartNumber = AutonameResultObj.Itemnumber;
                        this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> _PsnNode.CadFileName (before autoname replacement:'" + this._PsnNode.CadFileName + "'", true);
                        // Only the base name is substituted, so the extension survives. For
                        // example, "ABC.CATPart" with fn "ABC" and autoname file name "X1" becomes
                        // "X1.CATPart".
                        this._PsnNode.CadFileName = this._PsnNode.CadFileName.Replace(fn, AutonameResultObj.Filename);
                        this._Log.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> _PsnNode.CadPartNumber:'" + this._PsnNode.CadPartNumber +
                            "', _PsnNode.CadFileName:'" + this._PsnNode.CadFileName + "'", true);
                        if (OtherRelAttrs.ContainsKey("CadNomenclature")) { this._PsnNode.CadNomenclature = OtherRelAttrs["CadNomenclature"]; }
                        if (OtherRelAttrs.ContainsKey("CadDescriptionReference")) { this._PsnNode.CadDescriptionReference = OtherRelAttrs["CadDescriptionReference"]; }
                        if (OtherRelAttrs.ContainsKey("CadRevision")) { this._PsnNode.CadRevision = OtherRelAttrs["CadRevision"]; }
                        if (OtherRelAttrs.ContainsKey("CadDefinition")) { this._PsnNode.CadDefinition = OtherRelAttrs["CadDefinition"]; }

                    } else if (this._DrwNode != null) {
                        // A drawing name has the dialog part number replaced inside it; without
                        // one, the name is rebuilt from the autoname file name. For example,
                        // "P100.CATDrawing" with pn "P100" and autoname "A-7" becomes
                        // "A-7.CATDrawing", and with no pn it also becomes "A-7.CATDrawing".
                        if (!String.IsNullOrEmpty(pn)) {
                            this._DrwNode.CadFileName = this._DrwNode.CadFileName.Replace(pn, AutonameResultObj.Filename);
                        } else {
                            this._DrwNode.CadFileName = AutonameResultObj.Filename + ".CATDrawing";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Links the part to the CAD document using the configured relation class, with no relation
        /// attributes and no child context. Both PDM nodes must already hold objects, because
        /// CreateRelationToChildNode reads from both.
        /// </summary>
        protected void RelatePartToFile()
        {
            string RelationClass = this.GetSessionInfo().GetPartToCadDocRelation();
            this._UserMessages.Add(new UserMessage("No relation exists between part and CAD document yet, creating it.", MessageType.Information));

            PdmRelation PartToFileBusObjRelation = null;
            PartToFileBusObjRelation = this.CreateRelationToChildNode(RelationClass, this._FilePdmNode, null);
            if (PartToFileBusObjRelation == null)
            {
                this._UserMessages.Add(new UserMessage("Could not create relation between part and CAD document", MessageType.Warning));
            }
        }
        #endregion
        
        /// <summary>
        /// Returns false only when create dialogs are configured to show during update and the
        /// request carried no part dialog attributes. In every other combination it returns true.
        /// </summary>
        protected bool CheckWhetherToCreatePart()
        {
            bool CreatePart = true;

            bool PartDialogAttrsExist = false;
            if (this._PartDialogAttributes != null && this._PartDialogAttributes.Count > 0)
            {
                this._Log.WriteLine("StructurePsnNodeForSync.Process -> PartDialogAttrsExist = true", true);
                PartDialogAttrsExist = true;
            }
            if (this._PdmSessionInfoObj.ShowCreateDialogsDuringUpdate() && !PartDialogAttrsExist)
            {
                this._Log.WriteLine("StructurePsnNodeForSync.Process -> ShowCreateDialogsDuringUpdate==true, but PartDialogAttrsExist==false -> not creating part", true);
                CreatePart = false;
            }

            return CreatePart;
        }
        /// <summary>
        /// Sends the part, CAD document and main CAD document keys to the configured server method,
        /// using an empty id for any node that is not set. For example, with no part the body
        /// starts "&lt;Part_id&gt;&lt;/Part_id&gt;&lt;CAD_id&gt;". An error result becomes a
        /// warning message and is not thrown.
        /// </summary>
        protected void CallCustomMethod_CreatePartForCAD()
        {
            string PartKey = (this._PartPdmNode == null ? "" : this._PartPdmNode.PdmKey);
            string FileKey = (this._FilePdmNode == null ? "" : this._FilePdmNode.PdmKey);
            string MainNodeKey = (this._MainFilePdmNode == null ? "" : this._MainFilePdmNode.PdmKey);
            string CustomMethodBodyStr = "<Part_id>" + PartKey + "</Part_id>" + "<CAD_id>" + FileKey + "</CAD_id>" + "<MainNode_CAD_id>" + MainNodeKey + "</MainNode_CAD_id>";
            Item CustomMethodResult = this._Innovator.applyMethod(this._CustomMethod_CreatePartForCAD, CustomMethodBodyStr);
            if (CustomMethodResult != null && CustomMethodResult.isError())
            {
                this._Log.WriteLine("StructurePsnNodeForSync.CallCustomMethod_CreatePartForCAD -> Result.isError ! : " + CustomMethodResult.getErrorString(), true);
                this._UserMessages.Add(new UserMessage("CustomMethod_CreatePartForCAD returns : " + CustomMethodResult.getErrorString(), MessageType.Warning));
            }
        }

    }
}

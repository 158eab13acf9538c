/*
 * Base for the sync handling of one structure node, which can carry a part node, a CAD file node,
 * a PSN node, a drawing node and relations between them. The constructor stores collections owned
 * by the caller: the PDM object list, the relation map keyed by item id, the reference-file set
 * and the comparer. Every node built with the same instances therefore adds to the same shared
 * state. The constructor also reads the part and CAD-document dialog attributes from the request's
 * 'd' children. CreatePdmObjectForNode fills the dialog dictionaries with configured values,
 * creates the PDM item and then writes the returned number and file name back into the PSN or
 * drawing node. CreateRelationToChild builds a part-to-CAD or document-structure relation from the
 * matching left object, and GetResponseXmlElement serializes the node's pieces in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using CadSync;
using PdmActions;

namespace Mappings
{
    /// <summary>
    /// Does all the work for a PSN node during sync.
    /// Sub-classes of this must implement the remaining functionality.
    /// </summary>
    internal abstract class StructurePsnNodeForSync : PdmNodeSet
    {
        #region Fields

        /// <summary>
        /// Shared with the caller; CreateRelationToChild adds the part's PDM object to it, and
        /// CreatePdmObjectForNode passes it by ref to CreatePdmNode.
        /// </summary>
        protected List<PdmObject2> psnNodes;
        /// <summary>
        /// Relations keyed by the id of their Aras item. CreateRelationToChild keeps the existing
        /// entry for ids that come from merged released items but overwrites the entry for the
        /// relation it creates.
        /// </summary>
        protected IDictionary<string, PdmRelation> relatedNodes;
        /// <summary>
        /// Passed by ref to CreatePdmNode when a PDM object is created.
        /// </summary>
        protected HashSet<RefCadFileNodeForSync> relatedFileNodes;
        /// <summary>
        /// Stored by the constructor and returned by GetSyncSession.
        /// </summary>
        protected ModeF2 pdmFileNodes;

        /// <summary>
        /// Name of the element that GetResponseXmlElement creates.
        /// </summary>
        protected string nodeElementName;

        /// <summary>
        /// The name of the custom Aras method that is called to create a part for a given CAD document.
        /// </summary>
        protected string customMethodCreatePartForCad;

        /// <summary>
        /// Two dictionaries of user input attributes, read from the dialog elements of the request.
        /// </summary>
        protected IDictionary<string, string> partDialogAttributes;

        /// <summary>
        /// Stays null when no matching 'd' element exists; CreatePdmObjectForNode creates it on
        /// demand for CAD classes or when a template string is given.
        /// </summary>
        protected IDictionary<string, string> cadDocDialogAttributes;

        /// <summary>
        /// False at construction and changed only through SetIsPartSynced.
        /// </summary>
        private bool isPartSynced;

        /// <summary>
        /// Empty at construction and changed only through WriteLog.
        /// </summary>
        private string repTypeAttribute;

        #endregion

        #region Constructors
        /// <summary>
        /// Reads the dialog attributes of the PSN node from the request.
        /// </summary>
        public StructurePsnNodeForSync(Innovator aras, PdmSessionInfo itsCfg, XmlElement reqPsnNodeElem,
            ref XmlElement reqArchiveElem,
            ref List<PdmObject2> psnNodesForSync,
            ref IDictionary<string, PdmRelation> relatedItemNodesOptional,
            ref HashSet<RefCadFileNodeForSync> refNodesForSync,
            ref List<TypedMessage> messages, ref ModeF2 refStructureComparer,
            ref TempFileWriter pwbCmdTaskLogFileWriter)
            : base(aras, itsCfg, reqPsnNodeElem, ref messages, ref reqArchiveElem, ref pwbCmdTaskLogFileWriter)
        {
            XmlUtils xmlUtil = new XmlUtils();

            // XML request elements:
            this.psnNodes = psnNodesForSync;
            // Only the references are kept, so additions made through these fields change the
            // caller's instances.
            this.relatedNodes = relatedItemNodesOptional;
            this.relatedFileNodes = refNodesForSync;
            this.pdmFileNodes = refStructureComparer;

            // Read once here and used as the method name by CallCustomMethodCreatePartForCad.
            customMethodCreatePartForCad = itsCfg.GetConfigValue("CustomMethod_CreatePartForCAD");

            PdmNodeUtil myMapper = new PdmNodeUtil();
            string cadDocSubClass = itsCfg.GetFileTypeAttrValue();
            // Each 'd' child's class attribute is mapped to a main class. Part selects the part
            // dictionary, the configured file type selects the CAD-document dictionary, and any
            // other class is ignored. When several children map to the same kind, the last one
            // wins, because each match reassigns the field.
            foreach (XmlElement dlgElem in xmlUtil.FindChildElements(reqPsnNodeElem, "d"))
            {
                string cls = dlgElem.GetAttribute("class");
                string mySwType = myMapper.GetMainClass(cls);
                if (mySwType == "Part")
                {
                    partDialogAttributes = xmlUtil.ReadAttributes(dlgElem, null, TempWriter, false);
                    Context.WriteDictionary(this.TempWriter, partDialogAttributes, "StructurePsnNodeForSync.StructurePsnNodeForSync -> _PartDialogAttributes after 'XmlUtilObj.GetDialogNodeValues'");
                }
                else if (mySwType == cadDocSubClass)
                {
                    cadDocDialogAttributes = xmlUtil.ReadAttributes(dlgElem, null, TempWriter, false);
                    Context.WriteDictionary(this.TempWriter, cadDocDialogAttributes, "StructurePsnNodeForSync.StructurePsnNodeForSync -> _CadDocDialogAttributes after 'XmlUtilObj.GetDialogNodeValues'");
                }
            }

            isPartSynced = false;
            repTypeAttribute = "";

            if (partDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> myKeyValue in partDialogAttributes)
                {
                    TempWriter.WriteLine("_PartDialogAttributes: '" + myKeyValue.Key + "' / '" + myKeyValue.Value + "'", true);
                }
            }

            if (cadDocDialogAttributes != null)
            {
                foreach (KeyValuePair<string, string> myKeyValue in cadDocDialogAttributes)
                {
                    TempWriter.WriteLine("_CadDocDialogAttributes: '" + myKeyValue.Key + "' / '" + myKeyValue.Value + "'", true);
                }
            }
            TempWriter.WriteLine("StructurePsnNodeForSync.StructurePsnNodeForSync -> CreatedFromId():'" + CreatedFromId2() + "', IncludePart():'" + IncludePart2().ToString() + "', CreatedFromPart():" + CreatedFromPart2(), true);
        }

        #endregion

        /// <summary>
        /// The compare key is the other node's PSN file name, replaced by its drawing's RootElement
        /// when it has a drawing node. This node then compares its own PSN file name if it has a
        /// PSN node, and otherwise its drawing's RootElement. For example, two nodes whose PSN
        /// nodes both have the file name A.CATPart are the same, and a null key on the other node
        /// always gives false.
        /// </summary>
        public bool IsSameAs(StructurePsnNodeForSync ChildToCompare)
        {
            string parentPdmKeyAsString = null;
            if (ChildToCompare.GetPsnNode() != null)
            {
                parentPdmKeyAsString = ChildToCompare.GetPsnNode().CadFileName();
            }

            if (ChildToCompare.DrwNode != null)
            {
                parentPdmKeyAsString = ChildToCompare.DrwNode.RootElement();
            }

            if (parentPdmKeyAsString == null)
            {
                // => we can't say at all if it's the same or not
                return false;
            }

            if (GetPsnNode() != null)
            {
                return GetPsnNode().CadFileName() == parentPdmKeyAsString;
            }

            if (DrwNode != null)
            {
                return DrwNode.RootElement() == parentPdmKeyAsString;
            }

            return false;

        }

        #region Public Properties

        /// <summary>
        /// These accessors read and write inherited node fields: GetContext returns the part node,
        /// CustomSyncInfos the CAD file node, ParentNode the instance information, and
        /// GetRelatedPdmObject the structure relation node.
        /// </summary>
        public PdmNodeForSync GetContext()
        {
            return PartPdmNodeForSync;
        }
        public void SetPartPdmObject(PdmNodeForSync newNodeObj)
        {
            this.PartPdmNodeForSync = newNodeObj;
        }
        public PdmNodeForSync CustomSyncInfos()
        {
            return FilePdmNodeForSync;
        }
        public void SetCadPdmObject(PdmNodeForSync newPartNode)
        {
            FilePdmNodeForSync = newPartNode;
        }
        public PsnInstanceInfo ParentNode()
        {
            return PsnInstanceInformation;
        }
        public void SetFileRelation(PsnInstanceInfo newNode)
        {
            PsnInstanceInformation = newNode;
        }
        public PdmNodeForSync GetRelatedPdmObject()
        {
            return StructRelPdmNodeForSync;
        }
        public void SetRelatedPdmObject(PdmNodeForSync newNodeObj)
        {
            StructRelPdmNodeForSync = newNodeObj;
        }
        /// <summary>
        /// There may be no PSN node in the current request.
        /// </summary>
        /// <returns></returns>
        public PsnNodeForSync GetPsnNode()
        {
            return PsnNode;
        }
        public void SetPsnNode(PsnNodeForSync newPsnNodeObj)
        {
            PsnNode = newPsnNodeObj;
        }
        public bool GetIsPartSynced()
        {
            return isPartSynced;
        }
        public void SetIsPartSynced(bool newIsPartSynced)
        {
            isPartSynced = newIsPartSynced;
        }

        public string GetRepTypeAttribute()
        {
            return repTypeAttribute;
        }
        /// <summary>
        /// Setter for the value that GetRepTypeAttribute returns.
        /// </summary>
        public void WriteLog(string newRepTypeAttribute)
        {
            repTypeAttribute = newRepTypeAttribute;
        }

        public IDictionary<string, string> GetPartDialogAttributes()
        {
            return this.partDialogAttributes;
        }
        public void SetPartDialogAttributes(IDictionary<string, string> newPartDialogAttributes)
        {
            this.partDialogAttributes = newPartDialogAttributes;
        }

        /// <summary>
        /// Returns the comparer passed to the constructor.
        /// </summary>
        public ModeF2 GetSyncSession()
        {
            return pdmFileNodes;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Determined by the xml attribute "isStandardPart".
        /// </summary>
        /// <returns></returns>
        public bool IsStandardPart()
        {
            // The comparison is exact and case-sensitive, so an absent attribute (empty string) or
            // the text True gives false. The same holds for the other request flags below.
            return this.NodeElement.GetAttribute("isStandardPart") == "true";
        }

        /// <summary>
        /// Determined by the xml attribute "is2DCatPrd".
        /// </summary>
        /// <returns></returns>
        public bool Is2DCatPrd()
        {
            return this.NodeElement.GetAttribute("is2DCatPrd") == "true";
        }

        /// <summary>
        /// Builds the response element of this node with the XML of its related nodes.
        /// </summary>
        /// <returns></returns>
        public virtual XmlElement GetResponseXmlElement()
        {
            // Children are appended in the order part, PSN node, drawing, CAD file, and each is
            // skipped when its node is null.
            XmlElement xe = this.Element.OwnerDocument.CreateElement(this.nodeElementName);

            ArasUtilities myNotNull = new ArasUtilities();
            // The part XML is left out when IsNullOrEmpty is true for the part's object id.
            if (this.PartPdmNodeForSync != null && !myNotNull.IsNullOrEmpty(this.PartPdmNodeForSync.PdmObjectId()))
            {
                XmlElement newPartXml = this.PartPdmNodeForSync.CreatePdmXmlNode("", new Dictionary<string, PdmRelation>());
                if (newPartXml != null)
                {
                    xe.AppendChild(newPartXml);
                }
            }

            if (this.PsnNode != null)
            {
                XmlElement newPsnNodeXml = this.PsnNode.BuildXmlNode();
                xe.AppendChild(newPsnNodeXml);
            }

            if (DrwNode != null)
            {
                XmlElement myXmlTailElement = DrwNode.BuildDrawingNode();
                xe.AppendChild(myXmlTailElement);
            }

            if (this.FilePdmNodeForSync != null)
            {
                XmlElement newRefCADDocXml = this.FilePdmNodeForSync.CreatePdmXmlNode("", new Dictionary<string, PdmRelation>());
                xe.AppendChild(newRefCADDocXml);
            }

            return xe;
        }

        /// <summary>
        /// Determined by the xml attribute "isBom".
        /// </summary>
        /// <returns></returns>
        public bool IsBom()
        {
            return NodeElement.GetAttribute("isBom") == "true";
        }

        /// <summary>
        /// An attribute of the PsnNode element in the xml request.
        /// </summary>
        /// <returns></returns>
        public string CreatedFromId2()
        {
            return NodeElement.GetAttribute("createdFromId");
        }

        public string CreatedFromPart2()
        {
            return NodeElement.GetAttribute("createdFromPart");
        }

        public bool IncludePart2()
        {
            return NodeElement.GetAttribute("includePart") == "true";
        }

        public bool IncludeDrawing()
        {
            return NodeElement.GetAttribute("includeDrawing") == "true";
        }

        /// <summary>
        /// Creates a relation object between the left node, and the passed in, to-be-rightNode.
        /// </summary>
        /// <param name="relationClass"></param>
        /// <param name="rightPdmItemNode"></param>
        /// <param name="attributesDict"></param>
        /// <param name="flags"></param>
        /// <returns></returns>
        public PdmRelation CreateRelationToChild(string relationClass, PdmNodeForSync rightPdmItemNode,
            IDictionary<string, string> attributesDict,
            ChildStructurePsnNodeForSync flags = null)
        {
            using (TraceScope traceBlock = new TraceScope("StructurePsnNodeForSync.CreateRelationToChildNode", Context, true))
            {
                PdmObject2 myLeftPdmObject = null;

                // The relation class selects the left side: the part object for the
                // part-to-CAD-document relation and the CAD file object for the document-structure
                // class. Any other class throws before anything is changed.
                if (relationClass.Equals(base.GetContext().GetPartToCadDocRelation()))
                {
                    myLeftPdmObject = PartPdmNodeForSync.GetPdmObject();
                }
                else if (relationClass.Equals(base.GetContext().GetDocStructMainClass()))
                {
                    myLeftPdmObject = FilePdmNodeForSync.GetPdmObject();
                }
                else
                {
                    throw new PwbResponseBuildException("StructurePsnNodeForSync.CreateRelationToChildNode -> invalid relation '" + relationClass + "'");
                }

                TempWriter.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> RelationClass:'" + relationClass + "' / LeftPdmObject:('" + ((PdmNodeBase)myLeftPdmObject).DescribeDetailed(true) + "'/'" + ((PdmNodeBase)myLeftPdmObject).CurrentItem().getType() + "')", true);

                traceBlock.WriteMessage("1");

                // ClearAttributes runs only when Lock succeeds, because && short-circuits. When
                // either call returns false, the existing left object is used unchanged for the
                // relation.
                if (myLeftPdmObject.Lock() && myLeftPdmObject.ClearAttributes())
                {
                    // The object from GetChangedAttributes(null) becomes the relation's left side.
                    // For an unreleased left object it is also assigned to the part node; for a
                    // released one, the relations that ItemCollectionMerger finds are recorded
                    // instead.
                    PdmObject2 myCreatedPart = myLeftPdmObject.GetChangedAttributes(null);
                    if (!myLeftPdmObject.IsReleased())
                    {
                        PartPdmNodeForSync.AssignPdmObject(ref myCreatedPart);
                    }
                    else
                    {
                        ItemCollectionMerger multipleInstMgrObj = new ItemCollectionMerger();

                        IEnumerable<PdmRelation> instView2Rels = multipleInstMgrObj.FindChangedItems(Innovator, Context, ref this.Document,
                            ref this.TempWriter, myLeftPdmObject, myCreatedPart);

                        foreach (PdmRelation curInstView2Rel in instView2Rels)
                        {
                            // Ids that are already present keep their existing relation.
                            if (!relatedNodes.ContainsKey(((PdmNodeBase)curInstView2Rel).CurrentItem().getID()))
                            {
                                relatedNodes.Add(((PdmNodeBase)curInstView2Rel).CurrentItem().getID(), curInstView2Rel);
                            }
                        }
                    }

                    // The part node's object is added to the shared list after the assignment
                    // above, and the left side then switches to the new object, so the relation
                    // below starts from it.
                    psnNodes.Add(PartPdmNodeForSync.GetPdmObject());
                    myLeftPdmObject = myCreatedPart;
                }

                Item myRelNode = ((PdmNodeBase)rightPdmItemNode.GetPdmObject()).CurrentItem();

                PdmRelation myRel = null;

                // 1. Relation attributes:
                IDictionary<String, String> newDictionary = new Dictionary<String, String>();

                // The value is '-' when neither a PSN node nor flags is given. A PSN node yields
                // bool.ToString(), that is True or False, and flags, when passed, overrides both;
                // for example, a deactivated PSN node with null flags gives False.
                string instIsActiveInCadNewVal = "-";
                if (GetPsnNode() != null)
                {
                    instIsActiveInCadNewVal = this.GetPsnNode().IsActivated().ToString();
                    this.TempWriter.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> InstanceIsActivatedInCad(1):'" + instIsActiveInCadNewVal + "'", true);
                }
                if (flags != null)
                {
                    instIsActiveInCadNewVal = flags.CustomSyncInfos();
                    this.TempWriter.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> InstanceIsActivatedInCad(2):'" + instIsActiveInCadNewVal + "'", true);

                }
                newDictionary.Add("InstanceIsActivatedInCad", instIsActiveInCadNewVal);

                traceBlock.WriteMessage("2");

                // KeepVersion is passed as the version mode, and both dialog dictionaries are
                // handed over as they stand, possibly null.
                Item myCreatedRelItemNode = myLeftPdmObject.CreateRelation2(myRelNode, relationClass, attributesDict, ArasUtil.VersionMode.KeepVersion,
                    newDictionary, cadDocDialogAttributes, partDialogAttributes);

                traceBlock.WriteMessage("3 - after LeftPdmObject.CreateRelation");

                // An error item is logged and turned into PwbResponseException, so callers get
                // either a new relation or an exception, never null.
                if (myCreatedRelItemNode.isError())
                {
                    this.TempWriter.WriteLine("StructurePsnNodeForSync.CreateRelationToChildNode -> PartToFileBusObjRelation.isError ('" + myCreatedRelItemNode.getErrorString() + "') !", true);
                    throw new PwbResponseException(myCreatedRelItemNode.getErrorString());
                }

                // record the rel node we work with in this relation object
                myRel = new PdmRelation(Innovator, base.GetContext(), myLeftPdmObject, myCreatedRelItemNode, rightPdmItemNode.GetPdmObject(), true, ref this.TempWriter);
                ((PdmNodeBase)myRel).Lock();

                // Unlike the merged relations above, the new relation replaces any entry with the
                // same id.
                if (relatedNodes.ContainsKey(((PdmNodeBase)myRel).CurrentItem().getID()))
                {
                    relatedNodes[((PdmNodeBase)myRel).CurrentItem().getID()] = myRel;
                }
                else
                {
                    relatedNodes.Add(((PdmNodeBase)myRel).CurrentItem().getID(), myRel);
                }

                Entries.Add(new TypedMessage("Created relation of type '" + relationClass + "'.", MessageType.Information));
                return myRel;
            }

        }

        #endregion

        /// <summary>
        /// Collects the attributes of the PSN node or of the drawing node.
        /// </summary>
        /// <returns></returns>
        protected IDictionary<string, string> GetPdmAttributes()
        {
            // Priority is PSN node, then drawing node, then InfoPsnNode; with none of them an
            // empty new dictionary is returned.
            IDictionary<string, string> retAttrDict = new Dictionary<string, string>();

            if (PsnNode != null)
            {
                // This is the PSN node's own dictionary, not a copy, so keys that callers such as
                // CreatePdmObjectForNode add go into that node's map.
                retAttrDict = PsnNode.PdmAttributes();
            }
            else if (DrwNode != null)
            {
                // The file name is always added; each of the three drawing values below goes in
                // only when IsNullOrEmpty is false for it.
                retAttrDict.Add(Context.GetFileNamePwbAttr(), DrwNode.RootElement());
                ArasUtilities arasUtilities = new ArasUtilities();
                if (!arasUtilities.IsNullOrEmpty(DrwNode.GetContext()))
                {
                    retAttrDict.Add("OriginatedFromCad", DrwNode.GetContext());
                }

                if (!arasUtilities.IsNullOrEmpty(DrwNode.ContextProduct()))
                {
                    retAttrDict.Add("ContextProduct", DrwNode.ContextProduct());
                }

                if (!arasUtilities.IsNullOrEmpty(DrwNode.ContextProductId()))
                {
                    retAttrDict.Add("ContextProductId", DrwNode.ContextProductId());
                }
            }
            else if (InfoPsnNode != null)
            {
                retAttrDict = InfoPsnNode.PdmAttributes();
            }

            return retAttrDict;
        }

        /// <summary>
        /// Expands the CAD document to its related part objects and relations.
        /// </summary>
        protected void GetRelatedPartObject(ref ICollection<PdmRelation> relations, ref ICollection<PdmObject2> objects)
        {
            // Both outputs are reset to new empty lists first. The caller therefore receives empty
            // collections when the status is not ModeF.Third, when expansion fails, or when an
            // exception is thrown before the results are taken.
            objects = new List<PdmObject2>();
            relations = new List<PdmRelation>();
            if (FilePdmNodeForSync.PdmStatus() == ModeF.Third)
            {
                try
                {
                    PdmObject2 cadPdmObject = this.CustomSyncInfos().GetPdmObject();
                    PdmTreeExpander expander = new PdmTreeExpander(Innovator, base.GetContext(), cadPdmObject, ref this.TempWriter);
                    string errorMessage = "";
                    // Expands with the part-to-CAD-document relation and the configured part class
                    // as arguments. On failure, errorMessage is only logged.
                    if (expander.ExpandWithDefaults(base.GetContext().GetPartToCadDocRelation(), false, base.GetContext().GetPdmPartClass(), ref errorMessage))
                    {
                        objects = expander.GetObjects();
                        relations = expander.GetRelations();
                    }
                    else
                    {
                        this.TempWriter.WriteLine("StructurePsnNodeForSync.GetRelatedPartObject -> expand no successful: '" + errorMessage + "'", true);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are logged together with their stack trace and are not rethrown.
                    this.TempWriter.WriteLine("StructurePsnNodeForSync.GetRelatedPartObject -> exception:'" + ex.Message + "'", true);
                    this.TempWriter.WriteLine(ex.StackTrace, true);
                }
            }
        }

        /// <summary>
        /// Creates the PDM object of the given node.
        /// </summary>
        protected void CreatePdmObject2(ref PdmNodeForSync pdmNode)
        {
            // Same as CreatePdmObjectForNode with no template string and no reference object.
            CreatePdmObjectFromTemplate(ref pdmNode, null);
        }

        /// <param name="pdmNode"></param>
        /// <param name="appendStr"></param>
        protected void CreatePdmObjectFromTemplate(ref PdmNodeForSync pdmNode, string appendStr)
        {
            // A non-null appendStr ends up as the from_template CAD dialog attribute.
            CreatePdmObjectForNode(ref pdmNode, appendStr, null);
        }

        /// <param name="pdmNode"></param>
        /// <param name="appendStr"></param>
        /// <param name="scrcRefObj"></param>
        protected void CreatePdmObjectForNode(ref PdmNodeForSync pdmNode, string appendStr, PdmObject2 scrcRefObj)
        {
            using (TraceScope traceBlock = new TraceScope("StructurePsnNodeForSync.CreatePdmObject", Context, true))
            {
                // Only a node whose status is ModeF.First may be created; any other status throws
                // before any dictionary is touched.
                if (pdmNode.PdmStatus() != ModeF.First)
                {
                    throw new PwbResponseBuildException("StructurePsnNodeForSync.CreatePdmObject -> PdmNodeForSyncObj already exists !");
                }

                // From here on the part dictionary is never null when it reaches CreatePdmNode.
                if (this.partDialogAttributes == null)
                {
                    this.partDialogAttributes = new Dictionary<string, string>();
                }

                traceBlock.WriteMessage("1");

                // The CAD dialog settings below apply only to CAD classes; part classes keep only
                // the part dictionary.
                if (Context.IsCadClass(pdmNode.PdmClass()))
                {
                    if (cadDocDialogAttributes == null)
                    {
                        cadDocDialogAttributes = new Dictionary<string, string>();
                    }

                    string cadDocRepTypeAttrName;
                    // The rep type attribute is set only when configuration names one. Drawing
                    // classes take the default 2D value, and all other CAD classes take the
                    // default 3D value. A dialog value is kept unless it is null or empty: an
                    // empty entry is replaced by the default, while any text from the dialog
                    // stays.
                    if (base.GetContext().GetRepTypeAttribute(out cadDocRepTypeAttrName))
                    {
                        string cadDocRepTypeAttrValue;

                        if (base.GetContext().IsCatDrawingType(pdmNode.PdmClass()))
                        {
                            base.GetContext().GetDefault2DRepType(out cadDocRepTypeAttrValue);
                        }
                        else
                        {
                            base.GetContext().GetDefault3DRepType(out cadDocRepTypeAttrValue);
                        }

                        if (cadDocRepTypeAttrValue != null)
                        {
                            if (!cadDocDialogAttributes.ContainsKey(cadDocRepTypeAttrName))
                            {
                                cadDocDialogAttributes.Add(cadDocRepTypeAttrName, cadDocRepTypeAttrValue);
                            }
                            else
                            {
                                string repTypeValFromDialog = cadDocDialogAttributes[cadDocRepTypeAttrName];

                                if (repTypeValFromDialog == null)
                                {
                                    repTypeValFromDialog = "";
                                }

                                TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> rep type from dialog:'" + repTypeValFromDialog + "', default rep type value:'" + cadDocRepTypeAttrValue + "'", true);
                                if (string.IsNullOrEmpty(repTypeValFromDialog))
                                {
                                    // we only do this if it is not already set
                                    TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> changing value of '" + cadDocRepTypeAttrName + "' to '" + cadDocRepTypeAttrValue + "'", true);
                                    cadDocDialogAttributes[cadDocRepTypeAttrName] = cadDocRepTypeAttrValue;
                                }
                            }
                        }
                    }

                    // When the attribute name is configured, claim-as-new-generation always forces
                    // that attribute to '1', overriding any dialog value.
                    if (Context.IsClaimAsNewGenerationEnabled())
                    {
                        string cadComponentNameAttrName = Context.GetClaimedIsNewGenAttr();
                        if (!string.IsNullOrEmpty(cadComponentNameAttrName))
                        {
                            if (!cadDocDialogAttributes.ContainsKey(cadComponentNameAttrName))
                            {
                                cadDocDialogAttributes.Add(cadComponentNameAttrName, "1");
                            }
                            else
                            {
                                cadDocDialogAttributes[cadComponentNameAttrName] = "1";
                            }
                        }
                    }
                }

                traceBlock.WriteMessage("2");

                // Used only for the information message; a class that is neither part nor CAD
                // shows '-'.
                string pdmItemClassNameForLog = "-";
                if (Context.IsPartClass(pdmNode.PdmClass()))
                {
                    pdmItemClassNameForLog = ("Part");
                }
                else if (Context.IsCadClass(pdmNode.PdmClass()))
                {
                    pdmItemClassNameForLog = ("CAD document");
                }
                Entries.Add(new TypedMessage("No " + pdmItemClassNameForLog + " PDM item exists yet, creating it.", MessageType.Information));
                // This is the same dictionary that later gets the originated-from keys, and for a
                // PSN node it is that node's own map.
                IDictionary<string, string> additionalPsnNodeAttributes = GetPdmAttributes();
                bool isPdmExportAvail = Context.IsCatPartType(pdmNode.PdmClass());

                bool isPartModel = this.IsStandardPart();
                // For standard parts of the CATPart class, the standard-part attribute is forced
                // to its configured value, overriding the dialog.
                if (isPdmExportAvail && isPartModel)
                {
                    string hasStdCadAttrNameStr = Context.GetCadStandardPartAttribute();
                    string hasStdCadAttrValueStr = Context.GetCadStandardPartAttributeValue();
                    TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> IsStdPart:'" + isPartModel.ToString() + "', IsCatPartCls:'" + isPdmExportAvail.ToString() + "' -> setting '" + hasStdCadAttrNameStr + "' to '" + hasStdCadAttrValueStr + "'", true);
                    if (!cadDocDialogAttributes.ContainsKey(hasStdCadAttrNameStr))
                    {
                        cadDocDialogAttributes.Add(hasStdCadAttrNameStr, hasStdCadAttrValueStr);
                    }
                    else
                    {
                        cadDocDialogAttributes[hasStdCadAttrNameStr] = hasStdCadAttrValueStr;
                    }
                }

                traceBlock.WriteMessage("3");

                // With non-BOM CAD documents enabled, a CATProduct class node flagged is2DCatPrd
                // gets the supersede attribute set to its configured value, unless no attribute
                // name is configured.
                if (Context.IsUseNonBomCadDocs())
                {
                    bool isCadProd = Context.IsCatProductType(pdmNode.PdmClass());
                    bool is2DCadProd = this.Is2DCatPrd();
                    if (isCadProd && is2DCadProd)
                    {
                        string isCatProdAttrNameStr = Context.GetDocumentSupersedeAttr();
                        string isCatProdAttrValueStr = Context.GetDocumentSupersedeValue();
                        TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> Is2DCatPrdAttrName:'" + isCatProdAttrNameStr + "', Is2DCatPrdAttrValue:'" + isCatProdAttrValueStr + "' -> ", true);

                        if (!string.IsNullOrEmpty(isCatProdAttrNameStr))
                        {
                            if (!cadDocDialogAttributes.ContainsKey(isCatProdAttrNameStr))
                            {
                                cadDocDialogAttributes.Add(isCatProdAttrNameStr, isCatProdAttrValueStr);
                            }
                            else
                            {
                                cadDocDialogAttributes[isCatProdAttrNameStr] = isCatProdAttrValueStr;
                            }
                        }
                        else
                        {
                            TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> not setting 2DCatProduct attribute", true);
                        }
                    }
                }

                // A template string always overrides an earlier from_template value. Within this
                // method, a non-CAD node gets a CAD dictionary only here.
                if (appendStr != null)
                {
                    if (cadDocDialogAttributes == null)
                    {
                        cadDocDialogAttributes = new Dictionary<string, string>();
                    }
                    cadDocDialogAttributes["from_template"] = appendStr;
                }

                // CreatePdmNode fills this through ref, and its Cad entries are copied into the
                // PSN node below.
                IDictionary<string, string> cadAndPartDialogAttributes = new Dictionary<string, string>();

                //This method call dumps the attempted input:
                Context.WriteDictionary(this.TempWriter, partDialogAttributes, "_PartDialogAttributes");
                Context.WriteDictionary(this.TempWriter, cadDocDialogAttributes, "_CadDocDialogAttributes");

                traceBlock.WriteMessage("4");

                // Request values fill these keys only when they are missing. A PSN node's map
                // always holds both keys from its constructor, so for a PSN node the createdFromId
                // and createdFromPart attributes are not used. A drawing without an
                // OriginatedFromCad value gets createdFromId instead.
                if (!additionalPsnNodeAttributes.ContainsKey("OriginatedFromCad"))
                {
                    additionalPsnNodeAttributes.Add("OriginatedFromCad", this.CreatedFromId2());
                }
                if (!additionalPsnNodeAttributes.ContainsKey("OriginatedFromPart"))
                {
                    additionalPsnNodeAttributes.Add("OriginatedFromPart", this.CreatedFromPart2());
                }

                IDictionary<string, string> psnNodeAttributesDict = null;
                if (this.GetPsnNode() != null)
                {
                    psnNodeAttributesDict = this.GetPsnNode().UserDefinedAttributes();
                }

                // CreatePdmNode gets the shared list and set by ref, both dialog dictionaries, the
                // PSN and user-defined attributes, and this node. Below, the returned pair serves
                // as the new part number (PrimaryText) and file name base (SecondaryText).
                TextPair createdPdmNodeNames = pdmNode.CreatePdmNode(this.PsnNode, ref this.psnNodes, ref this.relatedFileNodes, ref this.TempWriter,
                    this.partDialogAttributes, this.cadDocDialogAttributes, null, additionalPsnNodeAttributes, psnNodeAttributesDict,
                    ref cadAndPartDialogAttributes, scrcRefObj, this);

                traceBlock.WriteMessage("5 - after PdmNodeForSyncObj.CreatePdmNode");

                // Renaming runs only for CAD classes and only when a non-empty primary name came
                // back.
                if (createdPdmNodeNames.PrimaryText != "" && Context.IsCadClass(pdmNode.PdmClass()))
                {
                    string oldPartNumber = "";
                    string oldPartFileName = "";

                    // The old values come from the PSN node when there is one. Otherwise both take
                    // the file part number from the CAD dialog, or stay empty when it is absent.
                    if (this.PsnNode != null)
                    {
                        oldPartNumber = this.PsnNode.RootElement();
                        oldPartFileName = System.IO.Path.GetFileNameWithoutExtension(this.PsnNode.CadFileName());
                    }
                    else if (cadDocDialogAttributes.ContainsKey(Context.GetFilePartNumberAttr()))
                    {
                        oldPartNumber = cadDocDialogAttributes[Context.GetFilePartNumberAttr()];
                        oldPartFileName = oldPartNumber;
                    }

                    TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject ->  replacing '" + oldPartNumber + "'/'" + oldPartFileName + " with '" + createdPdmNodeNames.PrimaryText + "' / '" + createdPdmNodeNames.SecondaryText + "'", true);

                    if (this.PsnNode != null)
                    {
                        // After this call, RootElement returns PrimaryText.
                        this.PsnNode.WriteLog(createdPdmNodeNames.PrimaryText);
                        TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> _PsnNode.CadFileName (before autoname replacement:'" + this.PsnNode.CadFileName() + "'", true);
                        // The old file name without its extension is replaced. For example,
                        // "ABC.CATPart" with SecondaryText "DOC-1" becomes "DOC-1.CATPart".
                        this.PsnNode.CadFileName(this.PsnNode.CadFileName().Replace(oldPartFileName, createdPdmNodeNames.SecondaryText));
                        TempWriter.WriteLine("StructurePsnNodeForSync.CreatePdmObject -> _PsnNode.CadPartNumber:'" + this.PsnNode.RootElement() + "', _PsnNode.CadFileName:'" + this.PsnNode.CadFileName() + "'", true);

                        // Values that CreatePdmNode returned under these four keys overwrite the
                        // PSN node's values; a missing key leaves the old value in place.
                        if (cadAndPartDialogAttributes.ContainsKey("CadNomenclature"))
                        {
                            this.PsnNode.CadComponentName(cadAndPartDialogAttributes["CadNomenclature"]);
                        }

                        if (cadAndPartDialogAttributes.ContainsKey("CadDescriptionReference"))
                        {
                            this.PsnNode.CadDescriptionReference(cadAndPartDialogAttributes["CadDescriptionReference"]);
                        }

                        if (cadAndPartDialogAttributes.ContainsKey("CadRevision"))
                        {
                            this.PsnNode.CadRevision(cadAndPartDialogAttributes["CadRevision"]);
                        }

                        if (cadAndPartDialogAttributes.ContainsKey("CadDefinition"))
                        {
                            this.PsnNode.CadDefinition(cadAndPartDialogAttributes["CadDefinition"]);
                        }
                    }
                    else if (this.DrwNode != null)
                    {
                        if (!string.IsNullOrEmpty(oldPartNumber))
                        {
                            // replace the number used when exporting the drawing by the actual number:
                            this.DrwNode.WriteLog(this.DrwNode.RootElement().Replace(oldPartNumber, createdPdmNodeNames.SecondaryText));
                        }
                        else
                        {
                            // With no old number, the drawing name is built from SecondaryText;
                            // for example, D-7 gives D-7.CATDrawing.
                            this.DrwNode.WriteLog(createdPdmNodeNames.SecondaryText + ".CATDrawing");
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Creates the missing relation between part and CAD document.
        /// </summary>
        protected void CreateRelationToCad()
        {
            // The right side is the CAD file node, with no extra attributes or flags, so the left
            // side is the part object and InstanceIsActivatedInCad comes from the PSN node or is
            // '-'.
            string psnItemClass = base.GetContext().GetPartToCadDocRelation();

            Entries.Add(new TypedMessage("No relation exists between part and CAD document yet, creating it.", MessageType.Information));
            PdmRelation myRel = this.CreateRelationToChild(psnItemClass, FilePdmNodeForSync, null, null);
            if (myRel == null)
            {
                Entries.Add(new TypedMessage("Could not create relation between part and CAD document", MessageType.Warning));
            }
        }

        /// <summary>
        /// Returns false if create dialogs are to be shown during update, but there are no part dialog attributes.
        /// </summary>
        protected bool ShouldCreatePart()
        {
            bool returnBool = true;

            bool partDialogAttrsExist = false;
            // An empty dictionary counts the same as a missing one. With create dialogs shown
            // during update and no part dialog attributes, the result is false; with that option
            // off, the result is true whatever the dictionary holds.
            if (this.partDialogAttributes != null && this.partDialogAttributes.Count > 0)
            {
                this.TempWriter.WriteLine("StructurePsnNodeForSync.Process -> PartDialogAttrsExist = true", true);
                partDialogAttrsExist = true;
            }

            if (Context.IsShowCreateDialogsDuringUpdate() && !partDialogAttrsExist)
            {
                this.TempWriter.WriteLine("StructurePsnNodeForSync.Process -> ShowCreateDialogsDuringUpdate==true, but PartDialogAttrsExist==false -> not creating part", true);
                returnBool = false;
            }

            return returnBool;
        }

        /// <summary>
        /// Calls the configured custom Aras method with the ids of the part and CAD documents.
        /// </summary>
        protected void CallCustomMethodCreatePartForCad()
        {
            // A missing node contributes an empty id, so the body always contains all three tags.
            string part_id = (this.PartPdmNodeForSync != null ? this.PartPdmNodeForSync.PdmObjectId() : "");
            string cad_id1 = (this.FilePdmNodeForSync != null ? this.FilePdmNodeForSync.PdmObjectId() : "");
            string cad_id2 = (this.ExtraPdmNode != null ? this.ExtraPdmNode.PdmObjectId() : "");

            // The body is built by string concatenation; for example, part id P1 and no CAD nodes
            // give <Part_id>P1</Part_id><CAD_id></CAD_id><MainNode_CAD_id></MainNode_CAD_id>.
            string partCadIds = "<Part_id>" + part_id + "</Part_id><CAD_id>" + cad_id1 + "</CAD_id><MainNode_CAD_id>" + cad_id2 + "</MainNode_CAD_id>";
            Item returnValueObj = Innovator.applyMethod(customMethodCreatePartForCad, partCadIds);

            // An error result is logged and added as a warning but not thrown, and a null result
            // is ignored.
            if (returnValueObj != null && returnValueObj.isError())
            {
                this.TempWriter.WriteLine("StructurePsnNodeForSync.CallCustomMethod_CreatePartForCAD -> Result.isError ! : " + returnValueObj.getErrorString(), true);
                Entries.Add(new TypedMessage("CustomMethod_CreatePartForCAD returns : " + returnValueObj.getErrorString(), MessageType.Warning));
            }
        }
    }
}

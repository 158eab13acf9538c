/*
 * Creates or reloads a design-table document and its relation to the CAD object of a sync node,
 * then reports on that relation and writes the state back to XML. The constructor reads three
 * child elements of the action node. The element named by the design-table tag supplies a name and
 * a file name. The "designTablePdmObj" and "designTablePdmRel" elements become sync nodes. Their
 * ModeF status decides whether the document and relation are created or loaded. CreateSyncInfo
 * writes the same attributes and both nodes back out. DeleteRelation appends its outcome to the
 * shared message list and records the relation ID that LastDeletedId exposes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using Mappings;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace CadSync
{
    class DesignTableSync
    {
        /// <summary>
        /// Message list owned by the caller; entries added here end up in the caller's list.
        /// </summary>
        List<TypedMessage> actionList;
        XmlDocument actionNodeDoc;
        XmlElement aras;
        string PdmObjIdStr;
        string thePdmFileName;

        /// <summary>
        /// Sync node for the design-table document, built from the "designTablePdmObj" child
        /// element.
        /// </summary>
        PdmNodeForSync designTablePdmObj;
        /// <summary>
        /// Sync node for the relation between the CAD object and the document, built from the
        /// "designTablePdmRel" child element.
        /// </summary>
        PdmNodeForSync designTablePdmRel;
        /// <summary>
        /// Wrapper around the relation item, exposed as RelationRecord. It is set only when all
        /// three child elements were found, and DeleteRelation reads it.
        /// </summary>
        PdmRelation filName;
        /// <summary>
        /// Set only by a DeleteRelation call that gets a non-error result; otherwise it stays null.
        /// </summary>
        string newPdmRelItemId;

        protected readonly XmlUtils pathHelper = new XmlUtils();
        protected readonly PdmNodeUtil textHelper = new PdmNodeUtil();
        protected readonly ArasUtil arasUtil;
        private PdmSessionInfo actionObj;
        private Innovator m_Innovator;
        private TempFileWriter m_debug;

        public DesignTableSync(XmlElement pActionNode, StructurePsnNodeForSync pSyncNode, Innovator pInnovator, PdmSessionInfo pActionInfoObj, List<TypedMessage> pActionList, TempFileWriter pDebug, XmlDocument pActionDoc, XmlElement pAras)
        {
            actionNodeDoc = pActionDoc;
            aras = pAras;
            actionList = pActionList;
            actionObj = pActionInfoObj;
            m_Innovator = pInnovator;
            m_debug = pDebug;
            arasUtil = new ArasUtil(pActionInfoObj);
            // This element carries the "pdmObjName" and "fileName" attributes that CreateSyncInfo
            // writes back unchanged.
            XmlElement vDefaultPdmObjNode = pathHelper.FindFirstChild(pActionNode, actionObj.GetDesignTableTag());
            XmlElement vNewPdmObjRel = pathHelper.FindFirstChild(pActionNode, "designTablePdmObj");
            // The response element, message list and debug writer are passed by reference, so the
            // node adds to the same objects this class holds.
            designTablePdmObj = new PdmNodeForSync(vNewPdmObjRel, pInnovator, pActionInfoObj, ref pAras, ref pActionList, ref pDebug);
            XmlElement vNewPdmObjRel1 = pathHelper.FindFirstChild(pActionNode, "designTablePdmRel");
            designTablePdmRel = new PdmNodeForSync(vNewPdmObjRel1, pInnovator, pActionInfoObj, ref pAras, ref pActionList, ref pDebug);

            // Without all three elements, the names and filName stay null and nothing is created
            // or loaded.
            if ((vDefaultPdmObjNode != null) && (vNewPdmObjRel != null) && (vNewPdmObjRel1 != null))
            {
                PdmObjIdStr = vDefaultPdmObjNode.GetAttribute("pdmObjName");
                thePdmFileName = vDefaultPdmObjNode.GetAttribute("fileName");
                string vDocNumberAttr = pActionInfoObj.GetDesignTableFileDocNumberAttr();

                // ModeF.First on the document node means the document is created here.
                if (designTablePdmObj.PdmStatus().Equals(ModeF.First))
                {
                    PdmObject2 vCadPdmObj = pSyncNode.CustomSyncInfos().GetPdmObject();
                    // The request's name is used as-is when an autoname rule or pre-processing
                    // dialog attributes are configured.
                    string vDocNumber = PdmObjIdStr;

                    // Only when neither naming source is configured is the number taken from the
                    // CAD object's file part number and made unique below.
                    if (string.IsNullOrEmpty(actionObj.GetAutonameRule()) && string.IsNullOrEmpty(pActionInfoObj.GetConfigValue(pActionInfoObj.GetPreProcCreateDialogAttrsKey())))
                    {
                        vDocNumber = ((PdmActions.PdmNodeBase)vCadPdmObj).GetItemProperty(pActionInfoObj.GetFilePartNumberAttr());
                        ItemQueryService vQueryService = new ItemQueryService(m_Innovator, pActionInfoObj, m_debug);
                        PdmNodeUtil vNodeUtil = new PdmNodeUtil();
                        string vMainClass = vNodeUtil.GetMainClass(pActionInfoObj.GetDesignTableType());
                        // The trailing "*" makes the query return every document of the
                        // design-table class whose number starts with the base, so earlier
                        // suffixed numbers are found too.
                        List<Item> vExistingItems = vQueryService.QueryByClassification(vMainClass, pActionInfoObj.GetDesignTableSubClass(), vDocNumberAttr, vDocNumber + "*", true, "");

                        HashSet<string> vExistingNumbers = new HashSet<string>();
                        foreach (Item vExistingItem in vExistingItems)
                        {
                            vExistingNumbers.Add(vExistingItem.getProperty(vDocNumberAttr));
                        }

                        // Example: base "P100" with existing numbers {"P100", "P100_1"} tries
                        // "P100_1" and then "P100_2", which is free, so "P100_2" is used. A base
                        // not in the set is kept unchanged.
                        string vUniqueNumber = vDocNumber;
                        int vSuffix = 1;
                        while (vExistingNumbers.Contains(vUniqueNumber))
                        {
                            vUniqueNumber = vDocNumber + "_" + vSuffix;
                            vSuffix++;
                        }
                        vDocNumber = vUniqueNumber;
                    }

                    // Only the document number and the design-table subclass are set explicitly,
                    // and the same dictionary is passed for both attribute parameters of
                    // CreatePdmNode.
                    IDictionary<string, string> vAttributes = new Dictionary<string, string>();
                    vAttributes.Add(vDocNumberAttr, vDocNumber);
                    vAttributes.Add("classification", pActionInfoObj.GetDesignTableSubClass());
                    List<PdmObject2> vNewPdmObjects = new List<PdmObject2>();
                    HashSet<RefCadFileNodeForSync> vRefCadFileNodes = new HashSet<RefCadFileNodeForSync>();
                    IDictionary<string, string> vCreatedIds = new Dictionary<string, string>();

                    designTablePdmObj.CreatePdmNode(pSyncNode.GetPsnNode(), ref vNewPdmObjects, ref vRefCadFileNodes, ref pDebug, pSyncNode.GetPartDialogAttributes(), vAttributes, vAttributes,
                        pSyncNode.GetPsnNode().PdmAttributes(), pSyncNode.GetPsnNode().UserDefinedAttributes(), ref vCreatedIds, pSyncNode.CustomSyncInfos().GetPdmObject(), null);
                }

                // The relation goes from the sync node's PDM object to the document's current
                // item, so the document must exist by now, either created above or loaded.
                if (designTablePdmRel.PdmStatus().Equals(ModeF.First))
                {
                    Item vRelItem = pSyncNode.CustomSyncInfos().GetPdmObject().CreateRelation2(((PdmActions.PdmNodeBase)designTablePdmObj.GetPdmObject()).CurrentItem(), designTablePdmRel.PdmClass(),
                        null, ArasUtil.VersionMode.KeepVersion, null, null, null);
                    ((PdmActions.PdmNodeBase)new PdmRelation(m_Innovator, actionObj, vRelItem, true, ref m_debug, "*", "*")).Lock();
                    arasUtil.RequireItem(vRelItem, "DesignTableInfo-> Error creating relation of type: " + designTablePdmRel.PdmClass(), null);
                    filName = new PdmRelation(pInnovator, pActionInfoObj, vRelItem, true, ref pDebug, "*", "*");
                    // Marks the relation node as ModeF.Second and stores the new item's ID on it,
                    // so the node now describes an existing relation.
                    designTablePdmRel.PdmStatus(ModeF.Second);
                    designTablePdmRel.PdmObjectId(vRelItem.getID());
                }
                else
                {
                    // The relation already exists, so its current item is only wrapped and nothing
                    // is created.
                    Item vDesignTablePdmRelItem = ((PdmActions.PdmNodeBase)designTablePdmRel.GetPdmObject()).CurrentItem();
                    filName = new PdmRelation(pInnovator, pActionInfoObj, vDesignTablePdmRelItem, true, ref pDebug, "*", "*");
                }
            }
        }

        /// <summary>
        /// Needs a constructor run in which all three elements were found, because it starts from
        /// filName. On an error item it adds an error message with the object's display name and
        /// returns early. On success it adds an information message, remembers the ID of the
        /// relation node's item and adds a status message if one is present.
        /// </summary>
        public void DeleteRelation()
        {
            PdmRelation pdmRel = filName.CurrentItem();
            arasUtil.RequireNotNull(pdmRel);

            PdmObject2 vRelatedObj = pdmRel.ClearAttributes();
            // The related object's attributes are read and printed again only when a new version
            // is forced and clearing them on that object returns true.
            if (actionObj.IsCreateNewVersionForced() && vRelatedObj.ClearAttributes())
            {
                vRelatedObj.GetAttributes();
                vRelatedObj.PrintAttributes();
            }

            Item vRelItem = pdmRel.GetItem();
            // The error path leaves newPdmRelItemId unchanged, so LastDeletedId keeps its earlier
            // value.
            if (vRelItem.isError())
            {
                string vMessage = vRelItem.getErrorString();
                string vDisplayName = arasUtil.GetDisplayName(((PdmActions.PdmNodeBase)pdmRel).CurrentItem(), actionObj.GetFileTypeAttrValue(),
                    actionObj.GetCadPartNumberAttr(), actionObj.GetFilePartNumberAttr());
                actionList.Add(new TypedMessage("The object '" + vDisplayName + "' could not be deleted. (" + vMessage + ")", MessageType.Error));
                return;
            }

            actionList.Add(new TypedMessage("Deleted relation '" + pdmRel.GetPdmClass() + "'.", MessageType.Information));

            // Each link in the chain is checked, so newPdmRelItemId is set only when the relation
            // node has a current item.
            if (designTablePdmRel != null)
            {
                PdmObject2 vRelPdmObj = designTablePdmRel.GetPdmObject();
                if (vRelPdmObj != null)
                {
                    Item vRelPdmItem = ((PdmActions.PdmNodeBase)vRelPdmObj).CurrentItem();
                    if (vRelPdmItem != null)
                    {
                        newPdmRelItemId = vRelPdmItem.getID();
                    }
                }
            }

            string vStatusMessage = designTablePdmObj.GetPdmObject().CurrentItem();
            // An empty status is not reported.
            if (!arasUtil.IsNullOrEmpty(vStatusMessage))
            {
                actionList.Add(new TypedMessage(vStatusMessage, MessageType.Information));
            }
        }


        /// <summary>
        /// Builds the element in the owner document of the aras element but does not append it, so
        /// the caller must attach it. The child order is the tag element with "fileName" and
        /// "pdmObjName", then the relation node, then the document node. It returns null when
        /// either sync node is null.
        /// </summary>
        public XmlElement CreateSyncInfo()
        {
            XmlDocument pDoc = aras.OwnerDocument;
            if ((designTablePdmObj != null) && (designTablePdmRel != null))
            {
                XmlElement vElement = pDoc.CreateElement("designTableInfoForSync");
                XmlElement vObjectElement = pDoc.CreateElement(actionObj.GetDesignTableTag());
                XmlAttribute vFileName = pDoc.CreateAttribute("fileName");
                vFileName.Value = thePdmFileName;
                vObjectElement.Attributes.Append(vFileName);
                XmlAttribute vObjName = pDoc.CreateAttribute("pdmObjName");
                vObjName.Value = PdmObjIdStr;
                vObjectElement.Attributes.Append(vObjName);
                vElement.AppendChild(vObjectElement);
                // Each node gets an empty prefix and its own new relation dictionary.
                vElement.AppendChild(designTablePdmRel.CreatePdmXmlNode("", new Dictionary<string, PdmRelation>()));
                vElement.AppendChild(designTablePdmObj.CreatePdmXmlNode("", new Dictionary<string, PdmRelation>()));
                return vElement;
            }
            else
            {
                return null;
            }
        }

        public PdmNodeForSync PdmObjInfo
        {
            get { return designTablePdmObj; }
        }

        public PdmRelation RelationRecord
        {
            get { return filName; }
        }

        /// <summary>
        /// Null until a DeleteRelation call reaches the success path with a relation item present.
        /// </summary>
        public String LastDeletedId
        {
            get { return newPdmRelItemId; }
        }
    }
}

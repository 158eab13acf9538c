/*
 * Processes an update request whose child is either an object element "o" or a relationship
 * element "r". For a relationship, the attributes are loaded onto the referenced item through
 * PdmRelation and the resulting node is appended to ResponseElement. For an object, UpdateObject
 * compares the incoming properties with the stored item: when tracked attributes differ it renames
 * a CAD document, or a part together with its related CAD documents; otherwise it performs an
 * ordinary update and, after a standard part renumber, lets the new CAD document supersede the old
 * one. Every UpdateAttributes overload ends in the first one, which writes the item and reports
 * Aras errors, so callers mostly just test isError and return.
 */
namespace PdmActions
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.IO;

    using Aras.IOM;

    using PwbArasCommon;
    using PwbServerAddin.Base;

    using CadSync;
    using Mappings;

    class UpdateItemAction : PdmAction
    {
        public UpdateItemAction(global::Aras.IOM.Innovator Innovator, global::System.Xml.XmlElement Method, global::CadSync.PdmSessionInfo Config, ref TempFileWriter TempFileWriter)
            : base(Innovator, Method, Config, ref TempFileWriter)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("UpdateItem.PerformAction", true);

            // Objects take precedence: the "r" child is looked up only when no "o" child exists.
            bool IsObject = true;

            XmlNode ObjectOrRelationshipNode = RequestElement.SelectSingleNode("o");
            if (ObjectOrRelationshipNode == null)
            {
                IsObject = false;
                ObjectOrRelationshipNode = RequestElement.SelectSingleNode("r");
            }

            if (!(ObjectOrRelationshipNode is XmlElement))
            {
                throw new ArgumentException("The XmlNode '" + ObjectOrRelationshipNode.OuterXml + "' is not an XmlElement.");
            }

            if (IsObject)
            {
                UpdateObject((XmlElement) ObjectOrRelationshipNode);
            }
            else
            {
                CreateResponseFunction((XmlElement) ObjectOrRelationshipNode);
            }

            return ResponseFunction;
        }

        /// <summary>
        /// Fetches the item named by the relationship's object id, with its class mapped to the
        /// main item type, then loads the relationship attributes through a PdmRelation built with
        /// "*" filters; a failed load is reported, a successful one is appended to the response.
        /// </summary>
        protected void CreateResponseFunction(XmlElement XmlEleRelationship)
        {
            RelationshipData Relationship = new RelationshipData(XmlEleRelationship);
            string ItemType = ClassNameMapper.GetMainClass(Relationship.ClassName);

            Item RelatedItem = Innovator.getItemById(ItemType, Relationship.ObjectId);
            ((ArasUtilities) ArasHelper).RequireItem(RelatedItem, "Object of type '" + ItemType + "' does not exist.", null);

            Item ResultRelatedItem;
            List<string> RelationShipIDList;

            PdmRelation UpdateItemFunc = new PdmRelation(Innovator, SessionInfo, RelatedItem, true, ref LogWriter, "*", "*");

            PdmNodeBase UpdatedItemsList = UpdateItemFunc.LoadNode(
                Relationship.Attributes,
                out ResultRelatedItem,
                out RelationShipIDList,
                true,
                false);
            if (ResultRelatedItem.isError())
            {
                ReportItemError(ResultRelatedItem);
            }
            else
            {
                ResponseBuilder.AppendNode(UpdatedItemsList, ref ResponseElement);
            }
        }

        /// <summary>
        /// Chooses among a CAD document rename, a part rename with its CAD documents, or an
        /// ordinary update when no tracked attribute changed; each successful path appends its
        /// updated nodes to ResponseElement.
        /// </summary>
        protected void UpdateObject(XmlElement XmlEleObject)
        {
            VersionedItemInfo Object = new VersionedItemInfo(XmlEleObject);
            string strObjId = Object.ObjectId();
            string ItemType = ClassNameMapper.GetMainClass(Object.ClassName());
            Item Item = Innovator.getItemById(ItemType, strObjId);
            ((ArasUtilities) ArasHelper).RequireItem(Item, "Object of type '" + ItemType + "' does not exist.", null);

            PdmObject2 NewObjectIdAttr;

            // The information attribute is only logged; it does not influence the update.
            if (RequestElement.HasAttribute("information"))
            {
                string Information = RequestElement.GetAttribute("information");
                LogWriter.WriteLine("UpdateItem.UpdateObject -> Information:'" + Information + "'", true);
            }

            NewObjectIdAttr = new PdmObject2(Innovator, SessionInfo, ref Item, ref LogWriter);

            IDictionary<string, string> ChangedIdentifyingAttributes = null;

            // The returned dictionary holds changed names listed by GetIdentifyingAttributes, the
            // out dictionary those listed by GetIdentifyingAttributes2D; a change of either kind
            // sends the request down the rename paths.
            IDictionary<string, string> ChangedIncidentalAttributes =
                Update_GetChangedAttributes(
                    Object.Properties(),
                    NewObjectIdAttr,
                    out ChangedIdentifyingAttributes);

            if (ChangedIncidentalAttributes.Count > 0 || ChangedIdentifyingAttributes.Count > 0)
            {
                LogDictionary(ChangedIncidentalAttributes, "UpdateItem.UpdateObject -> Modified identifying attributes exist:");
                bool IsChangedPart = ((PdmNodeBase) NewObjectIdAttr).GetClassName() == GetSessionInfo2().GetPdmPartClass();

                // The file-type test comes first; when the class matches neither the file type nor
                // the part class, this branch updates and appends nothing.
                if (((PdmNodeBase) NewObjectIdAttr).GetClassName() == GetSessionInfo2().GetFileTypeAttrValue())
                {
                    // The document's file part number is read before the update and again from the
                    // returned node, and both values go into the user message.
                    string ForwardLinkNameAttr_OldDoc = SessionInfo.GetFilePartNumberAttr();
                    string newName = ((PdmNodeBase) NewObjectIdAttr).GetItemProperty(ForwardLinkNameAttr_OldDoc);

                    PdmObject2 NewObjectIdAttr_NewDoc = null;
                    if (UpdateAttributes(NewObjectIdAttr, Object.Properties(), out NewObjectIdAttr_NewDoc).isError())
                    {
                        // Rename identifying attributes failed and error already handled
                        return;
                    }

                    string oldName = ((PdmNodeBase) NewObjectIdAttr_NewDoc).GetItemProperty(ForwardLinkNameAttr_OldDoc);
                    ShowInformation("Renamed CAD document '" + newName + "' to '" + oldName + "'.");
		
                    // The new document node passes through AddGenerationChangeInfo before it is
                    // appended.
                    AddGenerationChangeInfo(Object, Item, ref NewObjectIdAttr_NewDoc);
                    ResponseBuilder.AppendNode((PdmNodeBase) NewObjectIdAttr_NewDoc, ref ResponseElement);
                }
                else if (IsChangedPart)
                {
                    string ForwardLinkNameAttr_Part = SessionInfo.GetCadPartNumberAttr();
                    string newName = ((PdmNodeBase) NewObjectIdAttr).GetItemProperty(ForwardLinkNameAttr_Part);

                    PdmObject2 NewObjectIdAttr_NewPart = null;
                    PdmObject2 NewObjectIdAttr_NewDoc = null;
                    List<PdmObject2> NewObjectIdAttr_NewDocAux = null;
                    // The five-output overload updates the part and, depending on session
                    // configuration, renames its main and auxiliary CAD documents too.
                    if (UpdateAttributes(NewObjectIdAttr, Object.Properties(), out NewObjectIdAttr_NewPart, out NewObjectIdAttr_NewDoc, out NewObjectIdAttr_NewDocAux).isError())
                    {
                        // Rename identifying attributes failed and error already handled
                        return;
                    }

                    string oldName = ((PdmNodeBase) NewObjectIdAttr_NewPart).GetItemProperty(ForwardLinkNameAttr_Part);
                    ShowInformation("Renamed Part '" + newName + "' to '" + oldName + "'.");

                    // Update CAD doc node for part
                    ResponseBuilder.AppendNode((PdmNodeBase) NewObjectIdAttr_NewPart, ref ResponseElement);

                    // Update CAD doc node for CAD doc
                    if (NewObjectIdAttr_NewDoc != null)
                    {
                        ResponseBuilder.AppendNode((PdmNodeBase) NewObjectIdAttr_NewDoc, ref ResponseElement);
                    }

                    // Update CAD doc node for Aux CAD doc if any
                    foreach (PdmObject2 aux in NewObjectIdAttr_NewDocAux)
                    {
                        if (aux != null)
                        {
                            ResponseBuilder.AppendNode((PdmNodeBase) aux, ref ResponseElement);
                        }
                    }
                }
            }
            else
            {
                LogWriter.WriteLine("UpdateItem.UpdateObject -> Modified identifying attributes do not exist.", true);
                // Remember the related CAD doc here
                PdmObject2 OldStdPartCadDocPdmObj = null;

                // Only item types with a configured standard part attribute whose name appears in
                // the incoming properties get the CAD document lookup.
                string PartNumberAttr = SessionInfo.GetStandardPartAttributeForType(ItemType);
                if ((PartNumberAttr != null) && (Object.Properties().ContainsKey(PartNumberAttr)))
                {
                    // We have to do this before the update of the Item via UpdateItem
                    PdmTreeExpander CurrentPdmObj = new PdmTreeExpander(Innovator, SessionInfo, NewObjectIdAttr, ref LogWriter);
                    ItemCollectionMerger IteratorPartToCadDoc = new ItemCollectionMerger();
                    ICollection<PdmRelation> PartToCadDocRelations = IteratorPartToCadDoc.FetchAllItems(CurrentPdmObj, SessionInfo);
                    bool FoundPartToStdPartCadDoc = false;
                    // Only the first relation is locked and kept; a second one is logged and ends
                    // the loop.
                    foreach (PdmRelation PartToCadDocRelation in PartToCadDocRelations)
                    {
                        if (FoundPartToStdPartCadDoc)
                        {
                            LogWriter.WriteLine("UpdateItem.UpdateObject -> original std part CAD doc: found more than one PartToCadDoc relation !", true);
                            break;
                        }
                        FoundPartToStdPartCadDoc = true;
                        OldStdPartCadDocPdmObj = PartToCadDocRelation.Lock();
                    }
                }

                ClassNameMapper.GetSubClass(Object.ClassName());
                PdmNodeUtil inst_atts = new PdmNodeUtil();
                // The incoming properties are pre-processed as an Update dialog for this item
                // type, producing the attribute set that is actually written.
                IDictionary<string, string> PartInputAttrDict = inst_atts.PreProcessConfiguredDialog(
                    GetSessionInfo2(),
                    Innovator,
                    LogWriter,
                    ItemType,
                    Object.Properties(),
                    PdmNodeUtil.DialogType.Update,
                    null);

                List<string> _RelationShipIDList;
                PdmObject2 PartNewPdmObj;
                // The list returned here is tested below for the standard part attribute name;
                // errors were already reported inside, hence the bare return.
                Item HandleItemResultRenaming = UpdateAttributes(PartInputAttrDict, NewObjectIdAttr, out _RelationShipIDList, out PartNewPdmObj);
                if (HandleItemResultRenaming.isError())
                {
                    // Check/Update IdentifyingAttributes failed and error already handled
                    return;
                }

                // OldStdPartCadDocPdmObj is non-null only when the lookup above ran, so a null
                // PartNumberAttr never reaches the supersede step.
                if (_RelationShipIDList.Contains(PartNumberAttr) && (OldStdPartCadDocPdmObj != null))
                {
                    // A part rename has been triggered. If there is a CAD doc related to
                    // the old part, we must supersed the old CAD doc object of the new CAD doc located object !

                    string OldCadDocObjId = ((PdmNodeBase) OldStdPartCadDocPdmObj).CurrentItem().getID();

                    PdmObject2 NewStdPartCadDocPdmObj = null;
                    // Relations are expanded again from the same node after the update, with the
                    // same first-relation-only rule.
                    PdmTreeExpander NewCurrentPdmObj = new PdmTreeExpander(Innovator, SessionInfo, NewObjectIdAttr, ref LogWriter);
                    ItemCollectionMerger IteratorPartToCadDoc = new ItemCollectionMerger();
                    ICollection<PdmRelation> NewPartToCadDocRelations = IteratorPartToCadDoc.FetchAllItems(NewCurrentPdmObj, SessionInfo);
                    bool FoundNewStdPartCadDocRelation = false;
                    foreach (PdmRelation NewPartToCadDocRelation in NewPartToCadDocRelations)
                    {
                        if (FoundNewStdPartCadDocRelation)
                        {
                            LogWriter.WriteLine("UpdateItem.UpdateObject -> new std part CAD doc: found more than one PartToCadDoc relation!", true);
                            break;
                        }
                        FoundNewStdPartCadDocRelation = true;
                        NewStdPartCadDocPdmObj = NewPartToCadDocRelation.Lock();
                    }

                    if (NewStdPartCadDocPdmObj != null)
                    {
                        string NewCadDocObjId = ((PdmNodeBase) NewStdPartCadDocPdmObj).CurrentItem().getID();
                        LogWriter.WriteLine(
                            "UpdateItem.UpdateObject -> OldCadDocObjId:'" + OldCadDocObjId
                            + "', NewCadDocObjId:'" + NewCadDocObjId + "'",
                            true);

                        // Supersede only when a different document is now related; equal ids mean
                        // the old document is still related, and it is just appended.
                        if (NewCadDocObjId != OldCadDocObjId)
                        {
                            LogWriter.WriteLine("UpdateItem.UpdateObject -> superseding standard part CAD document object.", true);
                            ((PdmNodeBase) NewStdPartCadDocPdmObj).SetSupersedes(OldCadDocObjId);
                        }

                        ResponseBuilder.AppendNode((PdmNodeBase) NewStdPartCadDocPdmObj, ref ResponseElement);
                    }
                    else
                    {
                        LogWriter.WriteLine("UpdateItem.UpdateObject -> NewStdPartCadDocPdmObj == null !", true);
                    }
                }

                // The updated part node is appended after any CAD document node.
                AddGenerationChangeInfo(Object, Item, ref PartNewPdmObj);
                ResponseBuilder.AppendNode((PdmNodeBase) PartNewPdmObj, ref ResponseElement);
            }
        }

        /// <summary>
        /// When the session forces new versions and ClearAttributes() is true, the current
        /// attributes are fetched and printed first; the version mode is NewVersion when
        /// ClearAttributes() is true and KeepVersion otherwise. Errors are reported here, so
        /// callers only test isError.
        /// </summary>
        private Item UpdateAttributes(IDictionary<string, string> PartInputAttrDict, PdmObject2 PdmObjToBeUpdated, out List<string> RelationShipIDList, out PdmObject2 NewPdmObj,
            bool DoRelTests = true, bool logVerbose = false)

        {
            if (SessionInfo.IsCreateNewVersionForced() && PdmObjToBeUpdated.ClearAttributes())
            {
                PdmObjToBeUpdated.GetAttributes();
                PdmObjToBeUpdated.PrintAttributes();
            }
            Item UpdatedItem;
            NewPdmObj = PdmObjToBeUpdated.UpdateAttributes(
                PartInputAttrDict,
                out UpdatedItem,
                out RelationShipIDList,
                (PdmObjToBeUpdated.ClearAttributes() ? ArasUtil.VersionMode.NewVersion : ArasUtil.VersionMode.KeepVersion),
                DoRelTests,
                logVerbose);
            if (UpdatedItem.isError())
            {
                ReportItemError(UpdatedItem);
            }
            return UpdatedItem;
        }

        /// <summary>
        /// Passes the dictionary as CAD document input with no part input, so it suits a node the
        /// four-input overload treats as a CAD document; for a node whose Supersedes() is true it
        /// throws PwbException.
        /// </summary>
        private Item UpdateAttributes(PdmObject2 PdmObjToBeUpdated, IDictionary<string, string> ObjInputAttrDict, out PdmObject2 NewPdmObj)
        {
            return UpdateAttributes(PdmObjToBeUpdated, (IDictionary<string, string>) null, ObjInputAttrDict, out NewPdmObj);
        }

        /// <summary>
        /// RenameCadDocsRelatedToPart -> flag that indicates if a related CAD doc also should be renamed
        /// </summary>
        private Item UpdateAttributes(
            PdmObject2 PdmObjToBeUpdated,
            IDictionary<string, string> ObjInputAttrDict,
            out PdmObject2 NewPdmObj,
            out PdmObject2 NewPdmObjAux,
            out List<PdmObject2> lstOfNewPdmObjects)
        {
            // Outputs start as null and an empty list so the caller can iterate the list even
            // after an early error return.
            NewPdmObj = null;
            NewPdmObjAux = null;
            lstOfNewPdmObjects = new List<PdmObject2>();

            PdmObject2 CurrentObj;
            List<PdmObject2> additionalObjects;
            // Related CAD documents are collected from the part before it is updated; the same
            // document also arrives through the out parameter.
            CurrentObj = CheckIdentifyingAttributesForPart(PdmObjToBeUpdated, out CurrentObj, out additionalObjects);

            LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating the part item", true);

            // The part is written first with the incoming properties as part input; if that fails,
            // no CAD document is touched.
            Item PartItem = UpdateAttributes(PdmObjToBeUpdated, ObjInputAttrDict, (IDictionary<string, string>) null, out NewPdmObj);
            if (PartItem.isError())
            {
                return PartItem;
            }

            if (SessionInfo.IsRenameCadDocsRelatedToPart())
            {
                LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> RenameCadDocsRelatedToPart is true", true);
                try
                {
                    LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating the main CAD Doc item", true);
                    // A missing main document throws into the catch below, which logs it and shows
                    // a warning; the method then still returns success with NewPdmObjAux null and
                    // no auxiliary documents.
                    if (CurrentObj == null)
                    {
                        throw new PwbException("Could not rename CAD documents related to the part item", "");
                    }
                    // Each document receives the same incoming properties as part input; the first
                    // failing document ends the method with its error item, and documents already
                    // renamed stay in the list.
                    Item CurrentDocItem = UpdateAttributes(CurrentObj, ObjInputAttrDict, (IDictionary<string, string>) null, out NewPdmObjAux);
                    if (CurrentDocItem.isError())
                    {
                        return CurrentDocItem;
                    }

                    foreach (var item in additionalObjects)
                    {
                        PdmObject2 additionalObject = null;
                        LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> updating aux CAD Doc item", true);
                        Item auxDocItem = UpdateAttributes(item, ObjInputAttrDict, (IDictionary<string, string>) null, out additionalObject);
                        if (auxDocItem.isError())
                        {
                            return auxDocItem;
                        }

                        lstOfNewPdmObjects.Add(additionalObject);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the document renames, including a missing main document,
                    // becomes a log entry and a warning instead of failing the part update.
                    LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> caught error:'" + e.Message + "'", true);
                    LogWriter.WriteLine(e.StackTrace, true);
                    ShowMessage(e.Message, MessageType.Warning);
                }
            }
            else
            {
                LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> RenameCadDocsRelatedToPart is false", true);
                // Without renaming, the related documents are collected again and handed back
                // unchanged so the caller still appends them to the response.
                CurrentObj = CheckIdentifyingAttributesForPart(PdmObjToBeUpdated, out CurrentObj, out additionalObjects);
                

                NewPdmObjAux = CurrentObj;
                lstOfNewPdmObjects = additionalObjects;
            }

            // Success is returned whenever the part update worked, even if renaming documents
            // raised an exception.
            return Innovator.newResult("Success");
        }

        /// <summary>
        /// Each relation's target is obtained through Lock(); CATPart or CATProduct classes become
        /// the main document, with a later match replacing an earlier one, drawing classes go to
        /// the auxiliary list, and anything else is only logged. The return value equals the cadObj
        /// output.
        /// </summary>
        private PdmObject2 CheckIdentifyingAttributesForPart(PdmObject2 PdmObjToBeUpdated, out PdmObject2 cadObj, out List<PdmObject2> additionalObjects)
        {
            cadObj = null;
            additionalObjects = new List<PdmObject2>();

            ItemCollectionMerger iterator = new ItemCollectionMerger();
            PdmTreeExpander CurrentPdmObj = new PdmTreeExpander(Innovator, SessionInfo, PdmObjToBeUpdated, ref LogWriter);
            ICollection<PdmRelation> PartToCadDocRelations = iterator.FetchAllItems(CurrentPdmObj, SessionInfo);
            foreach (PdmRelation PartToCadDocRelation in PartToCadDocRelations)
            {
                PdmObject2 PartToCadDocRelationItem = PartToCadDocRelation.Lock();
                LogWriter.WriteLine("UpdateItem.UpdateIdentifyingAttributesForPart -> current CAD doc object:'" + ((PdmNodeBase) PartToCadDocRelationItem).DescribeDetailed(true) + "'", true);

                if (SessionInfo.IsCatPartType(((PdmNodeBase) PartToCadDocRelationItem).GetPdmClass())
                    || SessionInfo.IsCatProductType(((PdmNodeBase) PartToCadDocRelationItem).GetPdmClass()))
                {
                    // Main or imported CAD
                    cadObj = PartToCadDocRelationItem;
                }
                else if (SessionInfo.IsCatDrawingType(((PdmNodeBase) PartToCadDocRelationItem).GetPdmClass()))
                {
                    // Auxiliary CAD
                    additionalObjects.Add(PartToCadDocRelationItem);
                }
                else
                {
                    LogWriter.WriteLine("UpdateItem.CheckIdentifyingAttributesForPart -> Unknown CAD doc object:'" + ((PdmNodeBase) PartToCadDocRelationItem).DescribeDetailed(true) + "'", true);
                }
            }

            return cadObj;
        }

        /// <summary>
        /// Decides how the node is compared: Supersedes() true handles a part and requires part
        /// input; otherwise RefreshLockedByOther() true handles a CAD document; a null node or one
        /// matching neither throws PwbException.
        /// </summary>
        private Item UpdateAttributes(PdmObject2 PdmObjToBeUpdated, IDictionary<string, string> PartInputAttrDict, IDictionary<string, string> CadInputAttrDict, out PdmObject2 NewPdmObj)
        {
            IDictionary<string, string> ChangedAndOrigObjIdAttrsPart = null;
            IDictionary<string, string> ChangedAndOrigObjIdAttrsCadDoc = null;
            string PartNumberAttrName = null;

            if (PdmObjToBeUpdated == null)
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PdmObjToBeUpdated is 'null' !", "");
            }
            if (PdmObjToBeUpdated.Supersedes())
            {
                // Handle a Part
                PartNumberAttrName = SessionInfo.GetCadPartNumberAttr();
                if (PartInputAttrDict == null)
                {
                    throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PartInputAttrDict == null !", "");
                }
                else
                {
                    ChangedAndOrigObjIdAttrsPart = PdmObjToBeUpdated.CompareAttributes(PartInputAttrDict, true, false);
                    LogDictionary(ChangedAndOrigObjIdAttrsPart, "ChangedAndOrigObjIdAttrsPart");
                }
            }
            else if (PdmObjToBeUpdated.RefreshLockedByOther())
            {
                // Handle a CAD document
                PartNumberAttrName = SessionInfo.GetFilePartNumberAttr();
                if (PartInputAttrDict != null)
                {
                    ChangedAndOrigObjIdAttrsPart = PdmObjToBeUpdated.CompareAttributes(PartInputAttrDict, true, false);
                    LogDictionary(ChangedAndOrigObjIdAttrsPart, "ChangedAndOrigObjIdAttrsPart");
                    // When part input is given for a CAD document, any CAD input is replaced by an
                    // empty dictionary, so the document side is compared against nothing.
                    CadInputAttrDict = new Dictionary<string, string>();
                    ChangedAndOrigObjIdAttrsCadDoc = PdmObjToBeUpdated.CompareAttributes(CadInputAttrDict, true, false);
                    LogDictionary(ChangedAndOrigObjIdAttrsCadDoc, "ChangedAndOrigObjIdAttrsCadDoc");
                }
                else
                {
                    if (CadInputAttrDict != null)
                    {
                        ChangedAndOrigObjIdAttrsCadDoc = PdmObjToBeUpdated.CompareAttributes(CadInputAttrDict, true, false);
                        LogDictionary(ChangedAndOrigObjIdAttrsCadDoc, "ChangedAndOrigObjIdAttrsCadDoc");
                    }
                }
            }
            else
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> PdmObjToBeUpdated is neither part nor CAD document !", "");
            }

            bool CalledCustomMethod;

            PdmNodeUtil _PartToInstOfPartAtts = new PdmNodeUtil();
            IDictionary<string, string> _InputAttrsForUpdate = null;
            // The comparison results are pre-processed as a Create dialog for the node's class;
            // only the output dictionary is used, and the boolean is merely logged.
            CalledCustomMethod = _PartToInstOfPartAtts.PreProcessDialogAttributes(
                GetSessionInfo2(),
                Innovator,
                LogWriter,
                ((PdmNodeBase) PdmObjToBeUpdated).GetPdmClass(),
                null,
                null,
                ChangedAndOrigObjIdAttrsPart,
                ChangedAndOrigObjIdAttrsCadDoc,
                out _InputAttrsForUpdate,
                null,
                PdmNodeUtil.DialogType.Create);

            LogDictionary(_InputAttrsForUpdate, "InputAttrsForUpdate");

            string CalledCustomMethodStr = ((CalledCustomMethod) ? "true" : "false");
            LogWriter.WriteLine("UpdateItem.UpdateIdAttrsOnPdmNode -> CalledCustomMethod:" + CalledCustomMethodStr, true);

            // The pre-processed set must contain the part number attribute chosen above (part or
            // file variant), else PwbException is thrown before any write.
            if (!_InputAttrsForUpdate.ContainsKey(PartNumberAttrName))
            {
                throw new PwbException("UpdateItem.UpdateIdAttrsOnPdmNode -> !InputAttrsForUpdate.ContainsKey " + PartNumberAttrName, "");
            }

            string CadPartNumberForObj = _InputAttrsForUpdate[PartNumberAttrName];
            LogWriter.WriteLine("CadPartNumberForObj:'" + CadPartNumberForObj + "'", true);

            List<string> RelationShipIDList;
            // The write goes through the first overload, which picks the version mode.
            Item UpdateItemResult = UpdateAttributes(_InputAttrsForUpdate, PdmObjToBeUpdated, out RelationShipIDList, out NewPdmObj);
            if (UpdateItemResult.isError())
            {
                ReportItemError(UpdateItemResult);
            }

            return UpdateItemResult;
        }

        /// <summary>
        /// Collects the changes GetChangedAttributes reports for the incoming properties. A name
        /// listed in GetIdentifyingAttributes goes to the returned dictionary, one listed in
        /// GetIdentifyingAttributes2D to the out dictionary, and a name in both lists to both; a
        /// node where neither Supersedes() nor RefreshLockedByOther() holds yields two empty
        /// dictionaries.
        /// </summary>
        private IDictionary<string, string> Update_GetChangedAttributes(
            IDictionary<string, string> CurrentXmlIdentifyingAttributes,
            PdmObject2 PdmObjToBeUpdated,
            out IDictionary<string, string> OldPdmObjIdentifyingAttributes)
        {
            IDictionary<string, string> ChangedIdentifyingAttributes = new Dictionary<string, string>();
            OldPdmObjIdentifyingAttributes = new Dictionary<string, string>();

            if (!(PdmObjToBeUpdated.Supersedes() || PdmObjToBeUpdated.RefreshLockedByOther()))
            {
                // Unknown PDM object
                return ChangedIdentifyingAttributes;
            }

            List<string> IdentifyingAttributeNames = SessionInfo.GetIdentifyingAttributes();
            List<string> DBIdentifyingAttributeNames = SessionInfo.GetIdentifyingAttributes2D();

            foreach (var AttributeName in ((PdmNodeBase) PdmObjToBeUpdated).GetChangedAttributes(CurrentXmlIdentifyingAttributes))
            {
                if (IdentifyingAttributeNames.Contains(AttributeName.Key))
                {
                    ChangedIdentifyingAttributes.Add(AttributeName);
                }

                if (DBIdentifyingAttributeNames.Contains(AttributeName.Key))
                {
                    OldPdmObjIdentifyingAttributes.Add(AttributeName);
                }
            }

            return ChangedIdentifyingAttributes;
        }
    }
}

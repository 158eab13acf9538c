/*
 * Rebinds the selected document's child relations to another generation of each child. The
 * request's information attribute names the child and, optionally, the target generation. Each o
 * element identifies a parent document, whose document-structure relations are expanded, along
 * with its design table relations when those are enabled. For every matching child whose
 * generation changes, CopyRelation deletes the old relation and creates one to the new child,
 * carrying the instance data over. The new relation and child, or the unchanged ones, are appended
 * to the response.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PdmActions
{
    /// <summary>
    /// Checks, if child documents of the selected document were changed in between.
    /// Then, the relation to the child is updated: it now refer to the newest child generation.
    /// </summary>
    class UpdateSubComponentRelsAction : CadSync.PdmAction
    {
        public UpdateSubComponentRelsAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("UpdateSubCmpRels.PerformAction", true);
            string Information = "";
            if (RequestElement.HasAttribute("information"))
            {
                Information = RequestElement.GetAttribute("information");
            }

            string ChildDocNumberToUpdate = "";
            string ChildDocGenerationToUpdateTo = "";
            // Information is split on '|' with empty parts dropped. "ABC-100|B" gives number
            // "ABC-100" and generation "B". "ABC-100" or "A|B|C" is used whole as the number with
            // no generation, so the newest generation is looked up later.
            string[] Splits = Information.Split(new char[] { '|' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (Splits.Length == 2)
            {
                ChildDocNumberToUpdate = Splits[0];
                ChildDocGenerationToUpdateTo = Splits[1];
            }
            else
            {
                ChildDocNumberToUpdate = Information;
            }

            LogWriter.WriteLine("Information:'" + Information +
                                 "', ChildDocNumberToUpdate:'" + ChildDocNumberToUpdate +
                                 "', ChildDocGenerationToUpdateTo:'" + ChildDocGenerationToUpdateTo + "'", true);

            // Get document node for which we want to update the relations to child documents
            foreach (XmlNode ObjNode in RequestElement.SelectNodes("o"))
            {
                // OBID and Class identify the parent document; Class is reduced to its main class
                // name before the item is fetched by id, and RequireItem checks the fetched item.
                string Id = XmlQuery.GetSingleNodeValue(ObjNode, "a[@name=\"OBID\"]");
                LogWriter.WriteLine("UpdateSubCmpRels.PerformAction: OBID=[" + Id + "]", true);
                string Class = XmlQuery.GetSingleNodeValue(ObjNode, "a[@name=\"Class\"]");
                Class = ClassNameMapper.GetMainClass(Class);
                LogWriter.WriteLine("UpdateSubCmpRels.PerformAction: PdmClass=[" + Class + "]", true);

                // new AML query directly to innovator instead of query action (needed to fetch CAD Doc for Part Doc mode)
                Item PdmFileItem = Innovator.getItemById(Class, Id);
                ArasHelper.RequireItem(PdmFileItem, "Object of type '" + Class + "' does not exist.");

                var ClickCadDocItemObj = new PdmObject2(Innovator, SessionInfo, ref PdmFileItem, ref LogWriter);
                string RelClassMaster = SessionInfo.GetDocStructMainClass();
                string RelClassClassification = SessionInfo.GetDocStructSubClass();
                // The class path is built from the parent object and is used only for the drawing
                // check below and for the log.
                string CadDocPdmClass = ((PdmNodeBase)ClickCadDocItemObj).GetClassPath(true);
                LogWriter.WriteLine("UpdateSubCmpRels.PerformAction -> CompletePdmClass:'" + CadDocPdmClass + "'", true);
                // Attention: If FileType is a drawing, the related child (the related model file) is only
                // stored within the DrawingLink relation type (classification).
                if (SessionInfo.IsCatDrawingType(CadDocPdmClass))
                {
                    RelClassClassification = SessionInfo.GetDrawingLinkSubClass();
                }
                LogWriter.WriteLine("UpdateSubCmpRels.PerformAction -> RelationClass:'" + RelClassMaster +
                                         "', RelationClassification:'" + RelClassClassification + "'", true);

                // Relations of the given main class and classification are expanded. When design
                // tables are used, the relations of the design table relation type are added, and
                // both lists are processed in one pass.
                var RelatedCadDocs = ClickCadDocItemObj.ExpandDocStructure(RelClassMaster, RelClassClassification);

                // Part Doc mode:
                ICollection<PdmRelation> RelatedPartDocs = new List<PdmRelation>();
                if (SessionInfo.IsUseDesignTables())
                {
                    RelatedPartDocs = ClickCadDocItemObj.GetStaticAttribute(SessionInfo.GetDesignTableRelType());
                }

                foreach (PdmRelation RelatedCadOrPartDoc in RelatedCadDocs.Concat(RelatedPartDocs))
                {
                    // Lock on the relation yields the child object; the child's Describe text is
                    // what the requested number is compared against.
                    var RelatedChildPdmObj = RelatedCadOrPartDoc.Lock();
                    var ChildIdentifyingName = ((PdmNodeBase)RelatedChildPdmObj).Describe();
                    LogWriter.WriteLine("CurrentIdentifyingName: '" + ChildIdentifyingName + "'", true);

                    // Select the new child object (with the selected numbers (and generation) in the update dialog),
                    //          and ignore the rest
                    if ((ChildDocNumberToUpdate == "-") || (ChildDocNumberToUpdate == ChildIdentifyingName))
                    {
                        // A requested number of "-" matches every relation; otherwise only the
                        // child whose Describe text equals the number is handled. Children without
                        // a current item are skipped and add nothing to the response.
                        if (((PdmNodeBase)RelatedChildPdmObj).CurrentItem() != null)
                        {
                            string OldGen = "";
                            string NewGen = "";
                            string AmlResultStr = "";
                            Item NewestChildItem = null;
                            // With no requested generation, the newest one is looked up and
                            // GetItemGenerationInfo fills OldGen and NewGen. With a requested
                            // generation, the item of that generation is fetched and NewGen is set
                            // to the requested text, so the comparison below is against that text.
                            if (ChildDocGenerationToUpdateTo == "")
                            {
                                NewestChildItem = ArasHelper.GetItemGenerationInfo(Innovator, ((PdmNodeBase)RelatedChildPdmObj).CurrentItem(), ref OldGen, ref NewGen, out AmlResultStr);
                                LogWriter.WriteLine("Updated to newest generation (" + NewGen + ")", true);
                            }
                            else
                            {
                                NewestChildItem = ArasHelper.GetItemWithGeneration(Innovator, ((PdmNodeBase)RelatedChildPdmObj).CurrentItem(), ChildDocGenerationToUpdateTo, ref OldGen, out AmlResultStr);
                                NewGen = ChildDocGenerationToUpdateTo;
                                LogWriter.WriteLine("Updated to generation '" + NewGen + "'", true);
                            }
                            LogWriter.WriteLine("UpdateSubCmpRels.PerformAction -> AmlString:", true);
                            LogWriter.WriteLine(AmlResultStr, true);
                            // Only a changed generation moves the relation. When OldGen equals
                            // NewGen, for example both "B", the existing relation and child are
                            // appended unchanged so the client still receives them.
                            if (OldGen != NewGen)
                            {
                                var NewestChildPdmObj = new PdmObject2(Innovator, GetSessionInfo2(), ref NewestChildItem, ref LogWriter);

                                // Move the relation from the old child object to the new one
                                PdmRelation NewPdmRel;
                                // The only call in this class passes true, so the old relation is
                                // removed and NewPdmRel receives the freshly created one.
                                CopyRelation(ClickCadDocItemObj, RelatedChildPdmObj, NewestChildPdmObj, RelatedCadOrPartDoc, true, out NewPdmRel);

                                ResponseBuilder.AppendNode(NewPdmRel, ref ResponseElement);
                                ResponseBuilder.AppendNode(NewestChildPdmObj, ref ResponseElement);
                            }
                            else
                            {
                                ResponseBuilder.AppendNode(RelatedCadOrPartDoc, ref ResponseElement);
                                ResponseBuilder.AppendNode(RelatedChildPdmObj, ref ResponseElement);
                            }
                        }
                    }
                }
            }

            return ResponseFunction;
        }

        /// <summary>
        /// Builds a relation from ParentObject to NewestChildPdmObj that carries the old relation's
        /// instance name, transformation matrix, instance description and any non-empty
        /// classification. It optionally deletes the old relation first, then recreates the
        /// multi-quantity instances on the new one.
        /// </summary>
        private void CopyRelation(PdmObject2 ParentObject, PdmObject2 RelatedChildPdmObj, PdmObject2 NewestChildPdmObj,
            PdmRelation ExistingPdmRel, bool DeleteOldRelation, out PdmRelation NewPdmRel)
        {
            var InstanceNameAttr = GetSessionInfo2().GetDocStructInstanceNameAttr();
            var TransfoMatrixAttr = GetSessionInfo2().GetDocStructTrafoAttr();
            var InstanceDescAttr = GetSessionInfo2().GetDocStructInstanceDescriptionAttr();

            // The attribute names come from the session and the values from the existing relation;
            // all three are read before anything is deleted.
            string InstanceName = ((PdmNodeBase)ExistingPdmRel).GetItemProperty(InstanceNameAttr);
            string TransfoMatrix = ((PdmNodeBase)ExistingPdmRel).GetItemProperty(TransfoMatrixAttr);
            string InstanceDesc = ((PdmNodeBase)ExistingPdmRel).GetItemProperty(InstanceDescAttr);
            string OldChildId = "";
            if (DeleteOldRelation)
            {
                OldChildId = ((PdmNodeBase)RelatedChildPdmObj).CurrentItem().getID();
            }
            LogWriter.WriteLine("UpdateSubCmpRels.CopyRelation -> copying '" + InstanceName + "' / '" + TransfoMatrix + "' / '" + InstanceDesc + "' / '" +
                OldChildId + "'", true);

            // we need to create a new relation and not switch in the existing one
            // Issue: Created/Create/CreatedBy/... are not copied
            IDictionary<string, string> RelationProperties = new Dictionary<string, string>();
            // Dictionary.Add throws on a duplicate key, so the three configured attribute names
            // must differ from each other and, when a classification is copied, from
            // "classification".
            RelationProperties.Add(InstanceNameAttr, InstanceName);
            RelationProperties.Add(TransfoMatrixAttr, TransfoMatrix);
            RelationProperties.Add(InstanceDescAttr, InstanceDesc);
            // Copy additional Classification property (used to identify if related 3D model is linked in drawing)
            string RelClassificationValue = ((PdmNodeBase)ExistingPdmRel).CurrentItem().getProperty("classification");
            if (!ArasHelper.IsNullOrEmpty(RelClassificationValue))
            {
                RelationProperties.Add("classification", RelClassificationValue);
            }

            // Query all DM Multi Quantity Relations additionally to existing DM relation
            IDictionary<string, ChildPartInstanceInfo> DmMultiQuantityRelInstanceInfos = new Dictionary<string, ChildPartInstanceInfo>();
            // This has to run before DeleteItemRelation below, because it reads from
            // ExistingPdmRel. Without UseCadInstance the dictionary stays empty and no instances
            // are recreated.
            if (SessionInfo.IsUseCadInstance())
            {
                ExpandInstanceRelations(ExistingPdmRel, out DmMultiQuantityRelInstanceInfos);
            }

            if (DeleteOldRelation)
            {
                // delete the old relation explicitely
                // Attention: We have to delete the DM relation AND all corresponding DM Multi-Quantity relations!
                bool isSourceParent = true;
                DeleteItemRelation(((PdmNodeBase)ExistingPdmRel).CurrentItem(), isSourceParent);
            }
            string RelationClass = GetSessionInfo2().GetDocStructMainClass();
            // The new relation keeps the old one's kind: the document structure main class when
            // the old item has that type, otherwise the design table relation type.
            if (!((PdmNodeBase)ExistingPdmRel).CurrentItem().getType().Equals(RelationClass))
            {
                RelationClass = GetSessionInfo2().GetDesignTableRelType();
            }
            // now create the subcomponent structure
            Item NewRelationItem = ParentObject.CreateRelation2(((PdmNodeBase)NewestChildPdmObj).CurrentItem(),
                                    RelationClass,
                                    RelationProperties,
                                    ArasUtil.VersionMode.KeepVersion);

            // The message wording follows DeleteOldRelation: "Moved" when the old relation was
            // deleted, "Copied" otherwise. Each object appears with both its PdmNodeBase and its
            // PdmObject2 description.
            if (DeleteOldRelation)
            {
                ShowMessage("Moved relation from " + ((PdmNodeBase)RelatedChildPdmObj).Describe() +
                    " (" + RelatedChildPdmObj.Describe() + ") to " + ((PdmNodeBase)NewestChildPdmObj).Describe() +
                    " (" + NewestChildPdmObj.Describe() + ")", MessageType.Information);
            }
            else
            {
                ShowMessage("Copied relation from " + ((PdmNodeBase)RelatedChildPdmObj).Describe() +
                    " (" + RelatedChildPdmObj.Describe() + ") to " + ((PdmNodeBase)NewestChildPdmObj).Describe() +
                    " (" + NewestChildPdmObj.Describe() + ")", MessageType.Information);
            }

            // Save new created PDMRel in NewPdmRel
            NewPdmRel = new PdmRelation(Innovator, GetSessionInfo2(), NewRelationItem, true, ref LogWriter, "*", "*");
            ((PdmNodeBase)NewPdmRel).Lock();

            // ReCreate additional Multi-Quantity DM relations
            foreach (var DmChildPartInstance in DmMultiQuantityRelInstanceInfos)
            {
                // Each collected instance is added again to the new relation by part number,
                // revision and configuration.
                var ChildPartInstanceInfo = DmChildPartInstance.Value;
                AddInstanceToRelation(ChildPartInstanceInfo.PartNumber,
                                              ChildPartInstanceInfo.Revision,
                                              ChildPartInstanceInfo.Configuration2,
                                              NewPdmRel);
            }
        }
    }
}

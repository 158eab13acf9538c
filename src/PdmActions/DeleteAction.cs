/*
 * Handles a delete request: each "r" element removes a relation, or one instance of a
 * multi-quantity relation, and each "o" element removes an object, sometimes together with the CAD
 * document structure of its part. All "r" elements are processed before any "o" element. Both
 * passes share one NodeIndex. In it, relation deletions record left objects whose revision or id
 * changed, and object deletions drop the entry for their own id. ReportUpdatedObjects then walks
 * the remaining groups and either returns the new left object or warns the user to re-expand.
 * Deleted ids go back as objectToDelete and relationToDelete tags, with a user message for each
 * step.
 */
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class DeleteAction : PdmAction
    {
        public DeleteAction(Innovator CurrentInnovator, System.Xml.XmlElement CurrentRequestFunctionElement, PdmSessionInfo registeredPreWindchillSettings, ref PwbArasCommon.TempFileWriter Logger) :
            base(CurrentInnovator, CurrentRequestFunctionElement, registeredPreWindchillSettings, ref Logger)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            // The NodeIndex lives only for this request and collects, per left object id, the
            // changes caused by relation deletions.
            LogWriter.WriteLine("Delete.PerformAction", true);
            NodeIndex preWindchillModel = new NodeIndex();

            // Relations go first, so an object deleted in the same request can afterwards remove
            // the update entry a relation deletion recorded for it.
            this.DeleteItems("r", ref preWindchillModel);
            this.DeleteItems("o", ref preWindchillModel);

            // Reporting runs only after both passes, so entries removed during object deletion are
            // no longer reported.
            this.ReportUpdatedObjects(ref preWindchillModel);

            return ResponseFunction;
        }

        /// <summary>
        /// Any tag other than "r" or "o" is rejected before any element is touched. Exceptions from
        /// a handler propagate unchanged, so the first failing element aborts the rest of the
        /// request.
        /// </summary>
        private void DeleteItems(string tagName, ref NodeIndex preWindchillModel)
        {
            if (tagName != "r" && tagName != "o")
            {
                throw new PwbArasCommon.PwbException("Delete.DeleteItems -> invalid XML tag '" + tagName + "' !", "");
            }

            foreach (System.Xml.XmlNode xmlnode in RequestElement.SelectNodes(tagName))
            {
                try
                {
                    // Non-element nodes are refused with an ArgumentException instead of being
                    // cast.
                    if (xmlnode as System.Xml.XmlElement == null)
                        throw new System.ArgumentException("The node '" + xmlnode.OuterXml + "'. is not an XmlElement");

                    if (tagName == "r")
                    {
                        this.DeleteRelationElement((System.Xml.XmlElement)xmlnode, ref preWindchillModel);
                    }
                    else
                    {
                        this.DeleteObject((System.Xml.XmlElement)xmlnode, ref preWindchillModel);
                    }
                }
                catch (PwbArasCommon.PwbException)
                {
                    throw;
                }
                catch (System.Exception)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Only the first entry of each group is looked at. A node with a child object (same
        /// revision, new id) is appended to the response with its instances. A node without one
        /// (changed revision) produces a re-expand warning naming the item.
        /// </summary>
        private void ReportUpdatedObjects(ref NodeIndex preWindchillModel)
        {
            foreach (NodeGroup group in preWindchillModel.Groups().Values)
            {
                ExpansionNode node = group.FirstEntry();
                if (node != null)
                {
                    PdmObject2 PwcResult = node.ChildNode();
                    if (PwcResult != null)
                    {
                        LogWriter.WriteLine("Delete.DeleteItems -> returning information about updated object to user.", true);

                        PdmRelation DeletedPdmRelation = node.Relation();
                        if (DeletedPdmRelation == null)
                        {
                            LogWriter.WriteLine("Delete.DeleteItems -> DeletedPdmRelation == null -> can not return new generation of left object!", true);
                        }
                        else
                        {
                            // For relation classes that use separate instance relations, the updated left
                            // object is not written to the response.
                            if (!SessionInfo.IsUseSeparateRelationsForInstances(DeletedPdmRelation.GetClassName()))
                            {
                                // The child object is written as a node, so the client receives
                                // the superseding left object in place of the old one.
                                ResponseBuilder.AppendNode((PdmNodeBase)PwcResult, ref ResponseElement);

                                // Instances are added only when the node carries a context.
                                if (node.Context() != null)
                                {
                                    this.AddInstancesToResponse(node.Context(), PwcResult);
                                }
                            }
                        }
                    }
                    else
                    {
                        LogWriter.WriteLine("Delete.DeleteItems -> returning warning about updated object to user.", true);

                        // The item is the result returned by the relation deletion, and it
                        // supplies the display name for the warning.
                        Item itemResult = node.Item();
                        if (itemResult == null)
                        {
                            LogWriter.WriteLine("Delete.DeleteItems -> ResultItem == null -> can not return re-expand/re-load warning to user!", true);
                        }
                        else
                        {
                            string displayName = ArasHelper.GetDisplayName(itemResult, SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());

                            this.ShowInformation("A new revision of the item '" + displayName + "' was created. Please re-expand/re-load the current structure.");
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Delete: handle "<r>" element
        /// </summary>
        private void DeleteRelationElement(System.Xml.XmlElement xmlnode, ref NodeIndex preWindchillModel)
        {
            // The relation class from the XML is mapped to its main class before any lookup, so
            // both the lookup and the log use the mapped name.
            RelationshipData relationObj = new RelationshipData(xmlnode);
            string relationshipClass = ClassNameMapper.GetMainClass(relationObj.ClassName);
            string leftObjectId = relationObj.ObjectId;

            string rightObj_Id = null;

            LogWriter.WriteLine("Delete.DeleteRelation: Id=[" + leftObjectId + "], PdmClass=[" + relationshipClass + "]", true);

            // For classes with separate instance relations, a non-empty RelationKey becomes the id
            // of the relation to load, and ObjectId becomes the id of the instance to remove.
            // Without a RelationKey, ObjectId stays the relation id and no instance is removed.
            if (this.GetSessionInfo2().IsUseSeparateRelationsForInstances(relationshipClass))
            {
                if (!ArasHelper.IsNullOrEmpty(relationObj.RelationKey))
                {
                    leftObjectId = relationObj.RelationKey;
                    rightObj_Id = relationObj.ObjectId;
                }
            }

            Aras.IOM.Item item = Innovator.getItemById(relationshipClass, leftObjectId);

            this.DeleteRelationItem(item, relationshipClass, leftObjectId, rightObj_Id, relationObj.LeftObject, ref preWindchillModel);
        }

        /// <summary>
        /// Shared by both paths: the "r" handler passes an instance id and left-object info, and
        /// DeleteObject passes null for both when it removes a part's CAD structure. Outcomes are
        /// reported through messages, response tags and entries in preWindchillModel.
        /// </summary>
        private void DeleteRelationItem(Item item, string relationshipClass, string leftObjectId, string rightObj_Id, VersionedItemInfo leftObjectIterationSetting, ref NodeIndex preWindchillModel)
        {
            // A missing item is a hard error here, unlike DeleteObject, which only warns.
            if (item == null)
            {
                throw new PwbArasCommon.PwbException(relationshipClass + " object does not exist.", "");
            }

            ArasHelper.RequireItem(item, "Object of type '" + relationshipClass + "' does not exist.", null);
            PdmRelation actionOnLeftObj = new PdmRelation(Innovator, SessionInfo, item, true, ref LogWriter, "*", "*");

            PdmRelation actionObj = actionOnLeftObj.CurrentItem();

            ArasHelper.RequireNotNull(actionObj);

            // PwcErrorResult is the left-side object of the relation. Its current item later
            // supplies the left object's id and revision for comparison.
            PdmObject2 PwcErrorResult = actionObj.ClearAttributes();
            // The extra attribute calls run only when new versions are forced and the returned
            // flag is true.
            if (SessionInfo.IsCreateNewVersionForced() && PwcErrorResult.ClearAttributes())
            {
                PwcErrorResult.GetAttributes();
                PwcErrorResult.PrintAttributes();
            }

            Item DeleteAction_itemResult = null;
            // Without an instance id, the relation item itself is the result. With one, only that
            // instance is removed from the multi-quantity relation, and the call fills
            // DeleteAction_itemResult by ref.
            if (ArasHelper.IsNullOrEmpty(rightObj_Id))
            {
                DeleteAction_itemResult = actionObj.GetItem();
            }
            else
            {
                // Relations of the BOM part-structure main class use the BOM instance class and
                // the CAD document instance relation property. All other relations use the CAD
                // instance class and the CAD instance name attribute.
                string rightObj_type = actionObj.GetClassName() == this.GetSessionInfo2().GetBomPartStructMainClass() ? this.GetSessionInfo2().GetPdmBomInstanceClass() : this.GetSessionInfo2().GetPdmCadInstanceClass();
                string rightObj_IdPropName = actionObj.GetClassName() == this.GetSessionInfo2().GetBomPartStructMainClass() ? this.GetSessionInfo2().GetCadDocInstanceRelation() : this.GetSessionInfo2().GetCadInstNameAttr();
                Item rightObj = Innovator.getItemById(rightObj_type, rightObj_Id);
                ArasHelper.RequireItem(rightObj);
                // The instance is addressed by the value of that property, not by its item id.
                string rightObj_IdAddress = rightObj.getProperty(rightObj_IdPropName);

                bool containsErrors = false;
                this.RemoveInstancesFromMultiQuantityRel(new string[] { rightObj_IdAddress }, actionObj, ref DeleteAction_itemResult, out containsErrors);
            }

            // On failure, only an error message is shown. Nothing is added to the response or to
            // preWindchillModel, and the next element is still processed.
            if (DeleteAction_itemResult.isError())
            {
                string msg = this.GetUserErrorString(DeleteAction_itemResult);

                string relationshipDispString = ArasHelper.GetDisplayName(((PdmNodeBase)actionObj).CurrentItem(), SessionInfo.GetFileTypeAttrValue(), SessionInfo.GetCadPartNumberAttr(), SessionInfo.GetFilePartNumberAttr());

                this.ShowMessage("The object '" + relationshipDispString + "' could not be deleted. (" + msg + ")", MessageType.Error);
            }
            else
            {
                Item affectedObj = ((PdmNodeBase)PwcErrorResult).CurrentItem();
                string revAttrName = SessionInfo.GetRevisionAttribute();
                LogWriter.WriteLine("Delete.DeleteItems -> RevAttrName:'" + revAttrName + "'", true);
                string LeftObjId = affectedObj.getID();
                string LeftObjGen = affectedObj.getProperty(revAttrName);

                // Example: the left object has revision A and the result has B, so a node without
                // a child is stored and later triggers the re-expand warning. If both have A but
                // the result id differs from the old id, a superseding child object is stored and
                // later returned. If the ids match too, nothing is recorded.
                if (DeleteAction_itemResult.getProperty(revAttrName) != LeftObjGen)
                {
                    ExpansionNode node = new ExpansionNode(actionObj, leftObjectIterationSetting, DeleteAction_itemResult, null);
                    // Grouped by the left object's id, with the relation id passed as the entry's
                    // key.
                    preWindchillModel.AddToGroup(LeftObjId, leftObjectId, node);

                    LogWriter.WriteLine("Delete.DeleteItems -> deleted relation '" + leftObjectId + "', left object '" + LeftObjId +
                        "' has a new revision.", true);
                }
                else
                {
                    string LeftObjId_2 = ((PdmNodeBase)actionObj.ClearAttributes()).CurrentItem().getID();
                    string LeftObjId_3 = DeleteAction_itemResult.getID();
                    if (LeftObjId_3 != LeftObjId_2)
                    {
                        PdmObject2 PwcResult = new PdmObject2(Innovator, SessionInfo, ref DeleteAction_itemResult, ref LogWriter);
                        ((PdmNodeBase)PwcResult).SetSupersedes(LeftObjId_2);

                        ExpansionNode node = new ExpansionNode(actionObj, leftObjectIterationSetting, DeleteAction_itemResult, PwcResult);
                        preWindchillModel.AddToGroup(LeftObjId, leftObjectId, node);

                        LogWriter.WriteLine("Delete.DeleteItems -> deleted relation '" + leftObjectId + "', left object '" +
                            LeftObjId + "' has the same revision, can be superseded.", true);
                    }
                    else
                    {
                        LogWriter.WriteLine("Delete.DeleteItems -> deleted relation '" + leftObjectId + "', left object '" +
                            LeftObjId + "'/'" + LeftObjId_3 + "' has the same generation, skipping it.", true);
                    }
                }

                // For classes with separate instance relations and an instance id, only the removed instance is
                // reported as deleted, not the whole relation.
                if (SessionInfo.IsUseSeparateRelationsForInstances(relationshipClass) && !ArasHelper.IsNullOrEmpty(rightObj_Id))
                {
                    this.AddCustomTagToResponse("relationToDelete", rightObj_Id);
                }
                else
                {
                    // add "<xmltag>" element to response and add as it's text the "Id" attribute of the processed node
                    this.AddCustomTagToResponse("relationToDelete", leftObjectId);
                }

                // Shown for both outcomes of the revision check.
                this.ShowInformation("Deleted relation '" + actionObj.GetPdmClass() + "'.");

            }

        }

        /// <summary>
        /// Delete: handle "<o>" element
        /// </summary>
        private void DeleteObject(System.Xml.XmlElement xmlnode, ref NodeIndex preWindchillModel)
        {
            // Reads the object id and class from the "o" element.
            VersionedItemInfo objToDelete = new VersionedItemInfo(xmlnode);

            string obj_id = objToDelete.ObjectId();
            string obj_pdmclass = ClassNameMapper.GetMainClass(objToDelete.ClassName());
            LogWriter.WriteLine("Delete.DeleteObject: Id=[" + obj_id + "], PdmClass=[" + obj_pdmclass + "]", true);

            Item item = null;
            try
            {
                item = Innovator.getItemById(obj_pdmclass, obj_id);
            }
            catch (System.Exception e)
            {
                // A failed lookup leaves item null, which ends in the warning below instead of an
                // exception.
                LogWriter.WriteLine("Delete.DeleteObject -> _Innovator.getItemById failed: " + e.Message, true);
                LogWriter.WriteLine(e.StackTrace, true);
                // REMARK: Purposefully swallowing this exception.
            }

            PdmObject2 ObjActionToDelete = null;

            // A missing object only produces a warning and ends this element. The request
            // continues with the next one.
            if (item == null)
            {
                string msg = obj_pdmclass + " object does not exist.";
                this.ShowMessage("The object could not be deleted. (" + msg + ")", MessageType.Warning);
                return;
            }

            ArasHelper.RequireItem(item, "Object of type '" + obj_pdmclass + "' does not exist.", null);

            ObjActionToDelete = new PdmObject2(Innovator, SessionInfo, ref item, ref LogWriter);

            // The work list starts with the object itself. CAD structure roots found below are
            // appended after it and deleted in that order.
            System.Collections.Generic.List<PdmObject2> locActionsWorkList = new System.Collections.Generic.List<PdmObject2>();
            locActionsWorkList.Add(ObjActionToDelete);

            // With the BOM part structure and non-BOM CAD documents in use, the part's CAD document
            // structure is collected first so it can be deleted together with the part.
            if (this.GetSessionInfo2().IsUseBomPartStructure())
            {
                if (this.GetSessionInfo2().IsUseNonBom3DCadDocs() || this.GetSessionInfo2().IsUseNonBomCadDocs())
                {
                    // Without a file item for the part, only the part itself is deleted.
                    Item ExpandPartResultItem = ObjActionToDelete.GetFileItemOfPart();
                    if (ExpandPartResultItem != null)
                    {
                        PdmObject2 ExpandAction = new PdmObject2(Innovator, SessionInfo, ref ExpandPartResultItem, ref LogWriter);

                        // complete basic call to expand the single part
                        PdmTreeExpander CustExp = new PdmTreeExpander(Innovator, SessionInfo, ExpandAction, ref LogWriter);
                        // Expands the file item left to right along the document-structure main
                        // and sub classes, and fills the expander's relations and expanded
                        // relation groups.
                        CustExp.LeftToRightExpand(((PdmNodeBase)ExpandAction).CurrentItem().getID(), ((PdmNodeBase)ExpandAction).GetClassName(), this.GetSessionInfo2().GetDocStructMainClass(), this.GetSessionInfo2().GetDocStructSubClass(), ((PdmNodeBase)ExpandAction).GetClassName(), string.Empty, string.Empty, string.Empty, string.Empty, null);

                        string SourceObjectId = "";
                        // The session value stored under the doc-to-drawing relation key names the
                        // relation class whose locked item marks the source object.
                        string ExpandedPartObjId = this.GetSessionInfo2().GetSessionValues()[this.GetSessionInfo2().GetDocToDrwRelTypeKey()];

                        foreach (PdmRelation relEl in CustExp.GetRelations())
                        {
                            if (relEl.GetPdmClass() == ExpandedPartObjId)
                            {
                                SourceObjectId = ((PdmNodeBase)relEl.Lock()).CurrentItem().getID();
                            }
                            // Every expanded relation is deleted, with no instance id and no
                            // left-object info, before any object in the work list.
                            this.DeleteRelationItem(((PdmNodeBase)relEl).CurrentItem(), relEl.GetPdmClass(), ((PdmNodeBase)relEl).CurrentItem().getID(), null, null, ref preWindchillModel);
                        }

                        // If no marking relation was found, every expanded group root is deleted.
                        // Otherwise only the root of the group keyed by the source id is deleted,
                        // and none if that key is absent.
                        if (ArasHelper.IsNullOrEmpty(SourceObjectId))
                        {
                            foreach (System.Collections.Generic.KeyValuePair<string, PdmRelationGroup> treeRelNode in CustExp.GetExpandedRelations())
                            {
                                locActionsWorkList.Add(treeRelNode.Value.Root);
                            }
                        }
                        else if (CustExp.GetExpandedRelations().ContainsKey(SourceObjectId))
                        {
                            PdmRelationGroup treeRelNode = CustExp.GetExpandedRelations()[SourceObjectId];
                            locActionsWorkList.Add(treeRelNode.Root);
                        }

                    }
                }
            }

            System.Collections.Generic.List<string> obj_ids = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> rel_ids = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<string> obj_displayNames = new System.Collections.Generic.List<string>();

            // The first error throws a PwbException. No tags or messages from the loop below are
            // written, and the exception ends the whole request.
            foreach (PdmObject2 currAction in locActionsWorkList)
            {
                Item itemResultCurrent = this.DeleteItem(currAction, ref obj_ids, ref rel_ids, ref obj_displayNames);

                if (itemResultCurrent.isError())
                {
                    string msg = this.GetUserErrorString(itemResultCurrent);

                    msg = "The object '" + ((PdmNodeBase)currAction).DescribeDetailed(true) + "' could not be deleted. (" + msg + ")";

                    throw new PwbArasCommon.PwbException(msg, "");
                }
            }


            // build the <delete> XML-response
            foreach (string obj in obj_ids)
            {
                this.AddCustomTagToResponse("objectToDelete", obj);
            }
            foreach (string rel in rel_ids)
            {
                this.AddCustomTagToResponse("relationToDelete", rel);
            }
            foreach (string obj in obj_displayNames)
            {
                this.ShowInformation("Deleted PDM object " + obj + ".");
            }

            // remove the update entry, IF any
            System.Collections.Generic.IDictionary<string, NodeGroup> localPreWindchillModel = preWindchillModel.Groups();
            // Removing the entry keeps ReportUpdatedObjects from returning or warning about an
            // object that no longer exists.
            if (localPreWindchillModel.ContainsKey(obj_id))
            {
                localPreWindchillModel.Remove(obj_id);

                LogWriter.WriteLine("Delete.DeleteObject -> deleted object '" + obj_id + "', which HAS been updated in the previous step.", true);
            }
            else
            {
                LogWriter.WriteLine("Delete.DeleteObject -> deleted object '" + obj_id + "', which has NOT been updated in the previous step.", true);
            }
        }

        /// <summary>
        /// Runs the deletion calls of one PdmObject2 and appends the returned ids and display names
        /// to the caller's lists. Exceptions are turned into error Items, so the caller decides by
        /// isError() whether to abort.
        /// </summary>
        private Item DeleteItem(PdmObject2 currAction, ref System.Collections.Generic.List<string> obj_ids, ref System.Collections.Generic.List<string> rel_ids, ref System.Collections.Generic.List<string> obj_displayNames)
        {
            try
            {
                Item affectedItem = currAction.GetItem();
                obj_ids.AddRange(currAction.Reload());
                rel_ids.AddRange(currAction.HasPendingChanges());
                obj_displayNames.AddRange(currAction.RefreshAttributes());

                // A non-empty string from CurrentItem is passed to the user as information.
                string classifiNodeId = currAction.CurrentItem();
                if (!ArasHelper.IsNullOrEmpty(classifiNodeId))
                {
                    this.ShowInformation(classifiNodeId);
                }

                foreach (TypedMessage message in ((PdmNodeBase)currAction).GetChildren())
                {
                    this.ShowMessage(message.GetText(), message.GetMessageType());
                }

                return affectedItem;
            }
            catch (PwbArasCommon.PwbException pwcEx)
            {
                LogWriter.WriteLine("Delete.DeleteItem -> caught exception PwbExceptionObj:'" + pwcEx.Message + "'", true);
                LogWriter.WriteLine("Stack trace:'" + pwcEx.StackTrace + "'", true);

                // The error item carried by the exception is preferred; otherwise a new error item
                // is built from its message.
                Item errItem = pwcEx.ErrorItem;
                if (errItem != null)
                {
                    return errItem;
                }
                else
                {
                    return Innovator.newError(pwcEx.Message);
                }

            }
            catch (System.Exception e)
            {
                LogWriter.WriteLine("Delete.DeleteItem -> caught exception e:'" + e.Message + "'", true);
                LogWriter.WriteLine("Stack trace:'" + e.StackTrace + "'", true);

                return Innovator.newError(e.Message);
            }
        }
    }
}

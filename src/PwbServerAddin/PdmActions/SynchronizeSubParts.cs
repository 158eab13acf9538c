/*
 * Synchronizes the child BOM structure of one item from a request. The code loads the item named
 * in the request's "o" element, or the newly created revision if one is given, and may move to a
 * new generation. It then creates instances for children marked "create", calls DeleteInstances,
 * recalculates relation quantities when no child is marked for reconnection, and writes the object
 * and user messages into the response XML. relationStructure, the map of BOM relations, is built
 * before CreateInstances and passed by ref to both creation and deletion. It is reloaded before
 * quantities are set if DeleteInstances reports that it touched a new relation.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    internal class SynchronizeSubParts : PdmAction
    {
        public SynchronizeSubParts(Aras.IOM.Innovator InnovatorObj, XmlElement RequestFunctionElement
            , PdmSessionInfo PdmSessionInfoObj, ref PwbArasCommon.TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        } // constructor

        /// <summary>
        /// Checkpoints are recorded with trace.Log inside the TimeTrace scope.
        /// </summary>
        public override XmlResponseStringInfo PerformAction()
        {
            using (TimeTrace trace = new TimeTrace("SynchronizeSubParts.PerformAction", _PdmSessionInfoObj, true))
            {
                _Log.WriteLine("SynchronizeSubParts.PerformAction", true);
                PdmObject aPdmObj = null; // the updated object
                IDictionary<String, ExpandTarget> relationStructure = null;

                ObjectInputData objectInputData = new ObjectInputData(_XmlUtilObj
                    .GetFirstChildXmlElement(_RequestFunctionElement, "o"));

                String pdmClass = _PdmNodeUtilObj.GetPdmMainClass(objectInputData.Class);
                Item itemToUpdate = null;
                // When the client already created a new revision, that revision's id is loaded
                // instead of the request's Obid. Both lookups go through CheckItem with the same
                // message.
                if (objectInputData.IsNewRevisionCreated())
                {
                    itemToUpdate = _Innovator.getItemById(pdmClass, objectInputData.CreatedNewRevision);
                    _ArasUtilObj.CheckItem(itemToUpdate
                        , "Object of type '" + pdmClass + "' does not exist.");
                }
                else
                {
                    itemToUpdate = _Innovator.getItemById(pdmClass, objectInputData.Obid);
                    _ArasUtilObj.CheckItem(itemToUpdate
                        , "Object of type '" + pdmClass + "' does not exist.");
                }

                aPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref itemToUpdate, ref _Log);
                aPdmObj.CreateNewVersion = objectInputData.CreateNewVersion;
                aPdmObj.CreatedNewRevision = objectInputData.CreatedNewRevision;
                // aPdmObjUpdated keeps the originally loaded object even if aPdmObj is replaced by
                // a new generation below. Their ids are compared later to see whether edits happen
                // on the loaded item itself.
                PdmObject aPdmObjUpdated = aPdmObj;  // updated aPdmObj (or aPdmObj, if not changing)
                // A new generation is made and locked only if the request asks for a new version
                // and versioning is enabled. relationStructure is then read from that generation.
                // aPdmObj switches to it only when no new revision was created, so with a new
                // revision aPdmObj stays the revision item.
                if (aPdmObj.CreateNewVersion && _PdmSessionInfoObj.IsVersioningEnabled())
                {
                    PdmObject aNewGenerationObj = aPdmObj.CreateNewGeneration(null);
                    aNewGenerationObj.Lock();
                    relationStructure = GetBomExpandTargets(aNewGenerationObj);
                    if (!aPdmObj.IsNewRevisionCreated())
                    {
                        aPdmObj = aNewGenerationObj;
                    }
                }
                else
                {
                    relationStructure = GetBomExpandTargets(aPdmObj);
                }

                XmlElement childrenNode = _XmlUtilObj.GetFirstChildXmlElement(_RequestFunctionElement
                     , "children");
                trace.Log("parsed XML");

                // Only children whose action is "create" or "noAction_Reconnect" are selected
                // here. DeleteInstances receives the whole children node.
                IList<XmlElement> childPartsToCreate = _XmlUtilObj.GetChildXmlElements(childrenNode, "o"
                        , "action", "create");
                IList<XmlElement> childPartsToReconnect = _XmlUtilObj.GetChildXmlElements(childrenNode, "o"
                        , "action", "noAction_Reconnect");
                // child part ID -> child part instance info
                IDictionary<String, List<ChildPartInstanceInfo>> childPartInstancesToCreate
                    = new Dictionary<String, List<ChildPartInstanceInfo>>();
                foreach (XmlElement childPartToCreate in childPartsToCreate)
                {
                    ChildPartInstanceInfo childPart = new ChildPartInstanceInfo(childPartToCreate
                        , _PdmSessionInfoObj);
                    String childPartId = childPart.ChildPartId;
                    // With the BOM part structure in use, the child id is replaced by the id of
                    // the child's newest generation. The child is looked up as "Part" or "CAD"
                    // depending on its main class. If the lookup does not return exactly one item,
                    // or no newest generation is found, the id from the request is kept.
                    if (_PdmSessionInfoObj.UseBomPartStructure())
                    {
                        IDictionary<String, IList<String>> childPartToCreateInfo
                            = new Dictionary<String, IList<String>>();
                        IList<String> childPartIds = new List<String>();
                        childPartIds.Add(childPart.ChildPartId);
                        childPartToCreateInfo.Add(_PdmSessionInfoObj.IsPart(_PdmNodeUtilObj.GetPdmMainClass(childPart.ChildPartType))
                            ? "Part" : "CAD", childPartIds);
                        Item childPartItemsById = _ArasUtilObj.GetMultipleItemTypesSetBasedById(_Innovator
                            , childPartToCreateInfo);
                        if (childPartItemsById.getItemCount() == 1)
                        {
                            Item childPartItem = childPartItemsById.getItemByIndex(0);
                            Item childPartItemLatestRevision;
                            childPartItemLatestRevision = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator
                                , childPartItem, out _
                                , true, null);
                            if (!(childPartItemLatestRevision is null))
                            {
                                childPart.LatestChildPartId = childPartItemLatestRevision.getID();
                                childPartId = childPart.LatestChildPartId;
                            }
                        }
                    }

                    // Instances are grouped by the possibly replaced child id. For example, two
                    // create entries for child X end up as one key X holding a two-element list.
                    List<ChildPartInstanceInfo> childPartInstancesList = null;
                    if (childPartInstancesToCreate.ContainsKey(childPartId))
                    {
                        childPartInstancesList = childPartInstancesToCreate[childPartId];
                    }
                    else
                    {
                        childPartInstancesList = new List<ChildPartInstanceInfo>();
                    }
                    childPartInstancesList.Add(childPart);
                    childPartInstancesToCreate[childPartId] = childPartInstancesList;
                }

                // CreateInstances runs only when at least one instance is waiting to be created.
                if (childPartInstancesToCreate.Count > 0)
                {
                    CreateInstances(aPdmObj, ref childPartInstancesToCreate, ref relationStructure);
                }
                // This is true only when no new revision was created and aPdmObj is still the
                // loaded item, so no new generation replaced it. This value, or versioning being
                // disabled, is passed to DeleteInstances.
                bool isChangesOnSelfOrNewRevisionCreatedOfSelf = (!aPdmObj.IsNewRevisionCreated()
                                                            && aPdmObj.InternalItem.getID() == aPdmObjUpdated.InternalItem.getID());
                trace.Log("created instances");
                // DeleteInstances sets this through ref to signal that relationStructure must be
                // reloaded before quantities are read.
                bool affectedNewRelationOfRelationStructure = false;
                DeleteInstances(aPdmObj, childrenNode, ref relationStructure
                    , isChangesOnSelfOrNewRevisionCreatedOfSelf || !_PdmSessionInfoObj.IsVersioningEnabled()
                    , ref affectedNewRelationOfRelationStructure);

                trace.Log("deleted instances");
                // Quantities are recalculated only when the request has no children marked
                // "noAction_Reconnect".
                if (childPartsToReconnect.Count == 0)
                {
                    String updateQuantityMethod = _PdmSessionInfoObj.GetUpdateQuantityMethod();
                    String arasBomInstanceType = _PdmSessionInfoObj.GetArasBomInstanceType();
                    if (affectedNewRelationOfRelationStructure)
                    {
                        // reload
                        relationStructure = GetBomExpandTargets(aPdmObj);
                    }
                    foreach (KeyValuePair<String, ExpandTarget> expandEntry in relationStructure)
                    {
                        // Without a configured update method, each entry's first relation gets its
                        // quantity attribute set to the count of its instance relationships of the
                        // configured type. It is saved with apply("update"), so three instance
                        // relationships give quantity "3". A failing apply adds a warning instead
                        // of stopping the loop.
                        if (String.IsNullOrEmpty(updateQuantityMethod))
                        {
                            int instanceCount = _ArasUtilObj.GetRelationshipCount(expandEntry.Value
                                .PdmRels[0].InternalItem
                                , arasBomInstanceType, _Innovator);
                            expandEntry.Value.PdmRels[0].InternalItem.setProperty(_PdmSessionInfoObj.GetArasBomQuantityAttr()
                                , instanceCount.ToString());
                            if (expandEntry.Value.PdmRels[0].InternalItem.apply("update").isError())
                            {
                                _UserMessages.Add(new UserMessage("Failed to Update quantity for '"
                                    + expandEntry.Value.PdmRels[0].GetPdmMainClass()
                                    + "' relation between '"
                                    + expandEntry.Value.PdmRels[0].GetSourcePdmObject().GetIdentifyingName()
                                    + "' and '"
                                    + expandEntry.Value.PdmRels[0].GetTargetPdmObject().GetIdentifyingName()
                                    + "'.", MessageType.Warning));
                            }
                        }
                        else
                        {
                            // let's try whether Aras method is customized
                            try
                            {
                                // With a configured method, that method is applied as an action on
                                // the relation's main class, targeted by the relation's id. Any
                                // exception, including one thrown by CheckItem, becomes a warning
                                // carrying the exception message, so the remaining relations are
                                // still processed.
                                Item updateQuantityItem = _Innovator.newItem(
                                         expandEntry.Value.PdmRels[0].GetPdmMainClass()
                                        , updateQuantityMethod);
                                updateQuantityItem.setID(expandEntry.Value
                                    .PdmRels[0].InternalItem.getID());
                                Item updateQuantityItemResult = updateQuantityItem.apply();
                                _ArasUtilObj.CheckItem(updateQuantityItemResult);
                            }
                            catch (Exception ex)
                            {
                                _UserMessages.Add(new UserMessage("Failed to Update quantity for '"
                                    + expandEntry.Value.PdmRels[0].GetPdmMainClass()
                                    + "' relation between '"
                                    + expandEntry.Value.PdmRels[0].GetSourcePdmObject().GetIdentifyingName()
                                    + "' and '"
                                    + expandEntry.Value.PdmRels[0].GetTargetPdmObject().GetIdentifyingName()
                                    + "'. Message from custom method: " + ex.Message, MessageType.Warning));
                            }
                        }
                    }
                    trace.Log("Setting Quantities");
                }

                // Generation change info is added from the request and the originally loaded item,
                // and may replace aPdmObj through ref. This happens before aPdmObj is used for
                // flexible item info and the response.
                AddGenerationChangeInfo(objectInputData, aPdmObjUpdated.InternalItem, ref aPdmObj);
                List<PdmObject> pdmObjectList = new List<PdmObject>();
                pdmObjectList.Add(aPdmObj);
                _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo(nameof(SynchronizeSubParts)
                    , pdmObjectList);

                // The response is built from aPdmObj first, then the collected user messages,
                // including quantity warnings, are added to it.
                _ResponseFactory.GetXmlElement(aPdmObj, ref _ResponseFunctionXmlElement);

                AddUserMessagesToResponseXml();
                trace.Log("after creating response XML");

                return _XmlResponseStringInfoObj;

            } // using

        } // PerformAction

    } // class SynchronizeSubParts
}

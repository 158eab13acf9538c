/*
 * Expands Aras items along the CAD Structure, Part BOM and Part CAD relationships into
 * dictionaries of object and relationship records keyed by item id. For CAD Structure and Part
 * BOM, ExpandSingleLevelInternal builds and applies one AML query per level, GetDataFromResultItem
 * turns the response into Obj and Rel records with their instance sub-relationships, and
 * RetrieveMissingObjItems fetches by id any related or expanded item the response lacked and links
 * it to its Rel. Part CAD goes through ExpandUtil instead and then uses the same retrieval step
 * with Part on the left and CAD on the right. Both result dictionaries are passed down and filled
 * in place, so a later level sees what earlier levels added.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Xml.XPath;
using Aras.IOM;
using PdmActions;
using PwbArasCommon;

namespace CadSync
{
    internal class RelationshipExpander
    {
        /// <summary>
        /// Session whose environment runs the AML and supplies logging and the temp file writer.
        /// </summary>
        protected readonly PdmSessionInfo Context;
        /// <summary>
        /// Used only to load XML fragments of a response back into Item objects.
        /// </summary>
        protected readonly PwbServerAddin.Base.ArasUtil ArasHelper;

        public RelationshipExpander(PdmSessionInfo context)
        {
            Context = context;
            ArasHelper = new PwbServerAddin.Base.ArasUtil(Context);
        }

        /// <summary>
        /// Takes the item type from the wrapped Item and the classification and id from the
        /// object's Attr entries, then delegates to GetRelatedItems.
        /// </summary>
        public void ExpandFromItem(PwbServerAddin.Base.ExpandResult.Obj obj, string relationType, string relationClassification, bool isLeftToRight, out List<PwbServerAddin.Base.ExpandResult.Rel> relations, string subRelationType = "")
        {
            GetRelatedItems(obj.GetItem().getType(), obj.Attr["classification"], obj.Attr["id"], relationType, relationClassification, isLeftToRight, out relations, subRelationType);
        }

        /// <summary>
        /// Any relation type outside the three supported ones throws PwbException before anything
        /// is queried. Only the relationship records are returned; the object dictionary filled
        /// along the way is dropped.
        /// </summary>
        public void GetRelatedItems(string itemType, string objectClassification, string idList, string relationType, string relationClassification, bool isLeftToRight, out List<PwbServerAddin.Base.ExpandResult.Rel> relations, string subRelationType = "", bool reserved = false)
        {
            HashSet<string> supportedTypes = new HashSet<string> { "CAD Structure", "Part BOM", "Part CAD" };
            if (!supportedTypes.Contains(relationType))
            {
                throw new PwbException("ExpandRel.GetRelatedItems -> relation type '" + relationType + "' is not supported.", "");
            }
            relations = new List<PwbServerAddin.Base.ExpandResult.Rel>();
            Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects;
            Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relationDict;
            // Part CAD has its own expansion path; the other two types go through the one-level
            // AML expansion.
            if (relationType != "Part CAD")
            {
                ExpandSingleLevel(itemType, objectClassification, idList, relationType, relationClassification, isLeftToRight, out objects, out relationDict, subRelationType);
            }
            else
            {
                GetPartCadItems(itemType, objectClassification, idList, isLeftToRight, out objects, out relationDict);
            }
            foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in relationDict)
            {
                relations.Add(entry.Value);
            }
        }

        /// <summary>
        /// A null result from ExpandPartCadRelation leaves both dictionaries empty. Relationship
        /// items without an id are skipped and the rest are keyed by id; RetrieveMissingObjItems
        /// then re-reads them by id as Part CAD items and fills in CAD items on the right and Part
        /// items on the left.
        /// </summary>
        public void GetPartCadItems(string itemType, string objectClassification, string idList, bool isLeftToRight, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations)
        {
            objects = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj>();
            relations = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel>();
            ExpandUtil expandUtil = new ExpandUtil(Context);
            Item result = expandUtil.ExpandPartCadRelation(idList, itemType, "Part CAD", isLeftToRight);
            if (result == null)
            {
                return;
            }
            for (int index = 0; index < result.getItemCount(); index++)
            {
                Item relItem = result.getItemByIndex(index);
                if (!string.IsNullOrEmpty(relItem.getID()))
                {
                    relations.Add(relItem.getID(), new PwbServerAddin.Base.ExpandResult.Rel(relItem));
                }
            }
            RetrieveMissingObjItems(objects, relations, "Part", "Part CAD", "CAD");
        }

        /// <summary>
        /// Runs the recursive expansion from level 1. Right items are completed only by the
        /// retrieval inside each level's GetDataFromResultItem; unlike ExpandSingleLevel, no
        /// further pass over the combined dictionaries runs here.
        /// </summary>
        public void ExpandMultiLevel(string itemType, string objectClassification, string idList, string relationType, string relationClassification, bool isLeftToRight, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations, string subRelationType = "")
        {
            using (TraceScope trace = new TraceScope("ExpandRel.ExpandMultiLevel", Context, true))
            {
                Context.Log("ExpandRel.ExpandSingleLevel -> '" + itemType + "', '" + idList + "', " + relationType + "', " + relationClassification + "', " + isLeftToRight.ToString(), 1);
                Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objectDict = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj>();
                Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relationDict = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel>();
                ExpandSingleLevelInternal(itemType, objectClassification, idList, relationType, relationClassification, isLeftToRight, objectDict, relationDict, subRelationType, true, 1);
                trace.WriteMessage("after ExpandSingleLevelInternal");
                trace.WriteMessage("after RetrieveMissingObjItems");
                objects = objectDict;
                relations = relationDict;
            }
        }

        /// <summary>
        /// Expands one level, then runs RetrieveMissingObjItems over the full dictionaries with no
        /// left or relation type, so only right items of itemType are fetched.
        /// </summary>
        public void ExpandSingleLevel(string itemType, string objectClassification, string idList, string relationType, string relationClassification, bool isLeftToRight, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations, string subRelationType = "")
        {
            Context.Log("ExpandRel.ExpandSingleLevel -> '" + itemType + "', '" + idList + "', " + relationType + "', " + relationClassification + "', " + isLeftToRight.ToString(), 1);
            Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objectDict = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj>();
            Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relationDict = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel>();
            ExpandSingleLevelInternal(itemType, objectClassification, idList, relationType, relationClassification, isLeftToRight, objectDict, relationDict, subRelationType);
            RetrieveMissingObjItems(objectDict, relationDict, "", "", itemType);
            objects = objectDict;
            relations = relationDict;
        }

        /// <summary>
        /// Only left-to-right expansion is supported; the other direction throws PwbException. An
        /// empty idList returns at once, which also ends the recursion. In recursive mode each
        /// level queries only the right ids of relationships that were new at that level, so the
        /// walk stops when a level finds no unseen relationship.
        /// </summary>
        private void ExpandSingleLevelInternal(string itemType, string objectClassification, string idList, string relationType, string relationClassification, bool isLeftToRight, Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations, string subRelationType = "", bool recursive = false, int level = 1)
        {
            Context.Log("ExpandRel.ExpandSingleLevelInternal -> '" + itemType + "', '" + objectClassification + "', " + idList + "', " + relationType + "', " + relationClassification + "', IsLeftToRight:" + isLeftToRight.ToString() + ", Recursive:" + recursive.ToString() + ", Level:" + level.ToString(), 1);
            if (!isLeftToRight)
            {
                throw new PwbException("ExpandRel.ExpandSingleLevelInternal -> '" + relationType + "': IsLeftToRight == false !", "");
            }
            if (string.IsNullOrEmpty(idList))
            {
                return;
            }
            // When the session setting is present it is added as a repeatProp attribute of the
            // relationship query item.
            string repeatPropAttr = "";
            string repeatProp = Context.GetExpandCadStrucRepeatProp();
            if (!string.IsNullOrEmpty(repeatProp))
            {
                repeatPropAttr = " repeatProp='" + repeatProp + "'";
            }
            string classificationCondition;
            if (string.IsNullOrEmpty(relationClassification))
            {
                classificationCondition = "";
            }
            else
            {
                classificationCondition = "<classification condition='eq'>" + SecurityElement.Escape(relationClassification) + "</classification>";
            }
            string itemAction = "get";
            string resolutionName = "";
            string resolutionValue = "";
            string relationAction = "get";
            // CAD Structure is queried with the PE_GetResolvedStructure action on both the item
            // and its relationships, plus resolution='AsSaved' on the item; Part BOM uses plain
            // get.
            if (relationType == "CAD Structure")
            {
                itemAction = "PE_GetResolvedStructure";
                resolutionName = "resolution";
                resolutionValue = "AsSaved";
                relationAction = "PE_GetResolvedStructure";
            }
            string resolutionAttr = "";
            if (resolutionName != "" && resolutionValue != "")
            {
                resolutionAttr = resolutionName + "='" + resolutionValue + "'";
            }
            // repeatTimes is fixed at 1 here; further levels come from the recursion below.
            string repeatTimes = "1";
            string relatedSelect = "";
            string extraRelationships = "";
            string subRelationships = "";
            // When subRelationType is given, its items are requested inside each relationship
            // item.
            if (subRelationType != "")
            {
                subRelationships = "<Relationships> <Item type='" + subRelationType + "' action='get' /> </Relationships>";
            }
            // This produces a query of the form Item(idlist) -> Relationships(relationType,
            // repeatTimes=1) -> related_id itemType, with the optional sub-relationship nested inside
            // the relationship item.
            string amlString = string.Concat(new string[]
            {
                "<AML><Item type='",
                itemType,
                "' action='",
                itemAction,
                "' idlist='",
                SecurityElement.Escape(idList),
                "' ",
                resolutionAttr,
                "><Relationships><Item type='",
                relationType,
                "' action='",
                relationAction,
                "' repeatTimes='",
                repeatTimes,
                "'",
                repeatPropAttr,
                " >",
                classificationCondition,
                "<related_id><Item type='" + itemType + "' action='get' >",
                relatedSelect,
                "</Item></related_id>",
                subRelationships,
                "</Item>",
                extraRelationships,
                "</Relationships></Item></AML>"
            });
            try
            {
                Context.WriteLog("ExpandRel.ExpandSingleLevelInternal -> AmlStr:", 1);
                Context.WriteLog(amlString, 1);
                // Errors in the response are not raised here; GetDataFromResultItem logs them and
                // returns no new relationships.
                Item item = Context.GetEnvironmentAttributeValues().applyAML(amlString);
                Context.WriteLog("ExpandRel.ExpandSingleLevelInternal -> result:", 1);
                string instanceRelType = "";
                string instanceNameProp = "";
                // Chooses the instance relationship read from under each relationship item and the
                // property that names an instance; for any other relation type both stay empty and
                // no instances are collected.
                if (relationType == "CAD Structure")
                {
                    instanceRelType = "CAD Instance";
                    instanceNameProp = "name";
                }
                else if (relationType == "Part BOM")
                {
                    instanceRelType = "BOM Instance";
                    instanceNameProp = "pwb_cad_instance_name";
                }
                Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> newRelations;
                GetDataFromResultItem(item, itemType, relationType, instanceRelType, instanceNameProp, objects, relations, out newRelations);
                Context.WriteLog("ExpandRel.ExpandSingleLevelInternal -> counts after GetDataFromResultItem:" + objects.Count.ToString() + "/" + relations.Count.ToString() + "/" + newRelations.Count.ToString(), 1);
                if (recursive)
                {
                    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
                    foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in newRelations)
                    {
                        string rightObjClassification = entry.Value.GetRightObjClassification();
                        // A right object qualifies when no object classification was given or when
                        // its classification equals it; with objectClassification X, a child
                        // classified Y is kept in the results but not expanded further.
                        if (string.IsNullOrEmpty(objectClassification) || !(rightObjClassification != objectClassification))
                        {
                            if (stringBuilder.Length > 0)
                            {
                                stringBuilder.Append(",");
                            }
                            // Ids are joined with commas into the idlist of the next level's
                            // query.
                            stringBuilder.Append(entry.Value.GetRightObjId());
                        }
                    }
                    string nextIdList = stringBuilder.ToString();
                    if (!string.IsNullOrEmpty(nextIdList))
                    {
                        ExpandSingleLevelInternal(itemType, objectClassification, nextIdList, relationType, relationClassification, isLeftToRight, objects, relations, subRelationType, recursive, level + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs the message and stack trace, then rethrows the original exception
                // unchanged.
                Context.WriteLog("ExpandRel.ExpandSingleLevelInternal -> Exception: '" + ex.Message + "'", 1);
                Context.WriteLog("ExpandRel.ExpandSingleLevelInternal -> Stack Trace:\n" + ex.StackTrace, 1);
                throw;
            }
        }

        /// <summary>
        /// Completes relationship records in steps: collect right ids and expanded_id values
        /// missing from objects; if relationType is given, re-read every relationship by id and
        /// replace its Rel; fetch the missing items of rightItemType; attach right items and,
        /// through expanded_id, RelevantCadForPart; and if leftItemType or relationType is set,
        /// fetch and attach missing left items of leftItemType. The attach steps index objects
        /// directly, so every such id is expected to be present after the fetches.
        /// </summary>
        private void RetrieveMissingObjItems(Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations, string leftItemType, string relationType, string rightItemType)
        {
            HashSet<string> missingObjIds = new HashSet<string>();
            HashSet<string> relationIds = new HashSet<string>();
            Dictionary<string, string> expandedIds = new Dictionary<string, string>();
            ItemQueryService queryService;
            foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in relations)
            {
                string rightObjId = entry.Value.GetRightObjId();
                if (!objects.ContainsKey(rightObjId))
                {
                    missingObjIds.Add(rightObjId);
                }
                string expandedId = entry.Value.RelItem.getProperty("expanded_id");
                if (!string.IsNullOrEmpty(expandedId))
                {
                    // Kept per relationship id so RelevantCadForPart can be set from it after the
                    // fetch.
                    expandedIds.Add(entry.Key, expandedId);
                    if (!objects.ContainsKey(expandedId))
                    {
                        missingObjIds.Add(expandedId);
                    }
                }
                if (!string.IsNullOrEmpty(relationType))
                {
                    relationIds.Add(entry.Key);
                }
            }
            queryService = new ItemQueryService(Context.GetEnvironmentAttributeValues(), Context, Context.GetTempFileWriter());
            if (!string.IsNullOrEmpty(relationType))
            {
                foreach (Item relItem in queryService.GetItemsFromIdSet(relationType, relationIds, null))
                {
                    // Replaces the record with a new Rel built from the freshly read item, keyed
                    // by the id that item reports.
                    relations[relItem.getID()] = new PwbServerAddin.Base.ExpandResult.Rel(relItem);
                }
            }
            foreach (Item objItem in queryService.GetItemsFromIdSet(rightItemType, missingObjIds, null))
            {
                objects.Add(objItem.getID(), new PwbServerAddin.Base.ExpandResult.Obj(objItem));
            }
            foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in relations)
            {
                // Only records without a right item get one, so items attached earlier are kept.
                if (entry.Value.RightObjItem == null)
                {
                    entry.Value.RightObjItem = objects[entry.Value.GetRightObjId()].GetItem();
                }
                if (expandedIds.ContainsKey(entry.Key))
                {
                    string key = expandedIds[entry.Key];
                    if (!string.IsNullOrEmpty(key))
                    {
                        entry.Value.RelevantCadForPart = objects[key].GetItem();
                    }
                }
            }
            // ExpandSingleLevel and GetDataFromResultItem pass both types empty, so left items are
            // left alone there; the Part CAD path sets both.
            if (leftItemType != "" || relationType != "")
            {
                HashSet<string> missingLeftIds = new HashSet<string>();
                foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in relations)
                {
                    string leftObjId = entry.Value.GetLeftObjId();
                    if (!objects.ContainsKey(leftObjId))
                    {
                        missingLeftIds.Add(leftObjId);
                    }
                }
                foreach (Item leftItem in queryService.GetItemsFromIdSet(leftItemType, missingLeftIds, null))
                {
                    objects.Add(leftItem.getID(), new PwbServerAddin.Base.ExpandResult.Obj(leftItem));
                }
                foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in relations)
                {
                    if (entry.Value.LeftObjItem == null)
                    {
                        entry.Value.LeftObjItem = objects[entry.Value.GetLeftObjId()].GetItem();
                    }
                }
            }
        }

        /// <summary>
        /// Adds the response's top items to objects, builds a Rel for each relationship of
        /// relationType found in the response whose id is not yet in relations, and attaches its
        /// instance records. Missing right items are resolved against newObjects only; afterwards
        /// every entry of newObjects is written into objects, replacing one with the same id, and
        /// likewise newRelations into relations. newRelations is returned so the caller expands the
        /// next level from unseen relationships only.
        /// </summary>
        private void GetDataFromResultItem(Item result, string itemType, string relationType, string instanceRelType, string instanceNameProp, Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> objects, Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> relations, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> newRelations)
        {
            Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> newObjects = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj>();
            newRelations = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel>();
            // An error response is only logged; newRelations stays empty, so a recursive expansion
            // stops at this level.
            if (result.isError())
            {
                Context.WriteLog("ExpandRel.GetDataFromResultItem -> result: '" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", 1);
                return;
            }
            // A single item and a collection are both handled; an id already in objects is not
            // added again.
            if (!result.isCollection())
            {
                if (!objects.ContainsKey(result.getID()))
                {
                    objects.Add(result.getID(), new PwbServerAddin.Base.ExpandResult.Obj(result));
                    newObjects.Add(result.getID(), new PwbServerAddin.Base.ExpandResult.Obj(result));
                }
            }
            else
            {
                for (int i = 0; i < result.getItemCount(); i++)
                {
                    Item itemByIndex = result.getItemByIndex(i);
                    if (!objects.ContainsKey(itemByIndex.getID()))
                    {
                        objects.Add(itemByIndex.getID(), new PwbServerAddin.Base.ExpandResult.Obj(itemByIndex));
                        newObjects.Add(itemByIndex.getID(), new PwbServerAddin.Base.ExpandResult.Obj(itemByIndex));
                    }
                }
            }
            foreach (Item item in GetRelationshipItems(result, relationType))
            {
                string sourceId = item.getProperty("source_id");
                if (!relations.ContainsKey(item.getID()))
                {
                    // The left object is looked up in objects by source_id; an id not present
                    // there makes the indexer throw.
                    PwbServerAddin.Base.ExpandResult.Rel rel = new PwbServerAddin.Base.ExpandResult.Rel(objects[sourceId].GetItem(), item);
                    if (instanceRelType != "")
                    {
                        List<Item> instanceItems = new List<Item>();
                        CollectRelationshipItems(item.node.CreateNavigator(), instanceRelType, instanceItems);
                        Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> instanceRelDict = new Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel>();
                        foreach (Item instanceItem in instanceItems)
                        {
                            PwbServerAddin.Base.ExpandResult.Rel instanceRel = new PwbServerAddin.Base.ExpandResult.Rel(instanceItem);
                            string instanceName = instanceItem.getProperty(instanceNameProp);
                            if (string.IsNullOrEmpty(instanceName))
                            {
                                Context.WriteLog("ExpandRel.GetDataFromResultItem -> '" + instanceNameProp + "' is null or empty, changing it to the ID '" + instanceItem.getID() + "'", 1);
                                instanceName = instanceItem.getID();
                            }
                            // Instances are keyed by name, or by id when the name is empty; two
                            // instances with the same name under one relationship make Add throw.
                            instanceRelDict.Add(instanceName, instanceRel);
                        }
                        rel.InstanceRelDict = instanceRelDict;
                    }
                    newRelations.Add(item.getID(), rel);
                }
            }
            RetrieveMissingObjItems(newObjects, newRelations, "", "", itemType);
            foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Obj> entry in newObjects)
            {
                if (!objects.ContainsKey(entry.Key))
                {
                    objects.Add(entry.Key, entry.Value);
                }
                else
                {
                    objects[entry.Key] = entry.Value;
                }
            }
            foreach (KeyValuePair<string, PwbServerAddin.Base.ExpandResult.Rel> entry in newRelations)
            {
                if (!relations.ContainsKey(entry.Key))
                {
                    relations.Add(entry.Key, entry.Value);
                }
                else
                {
                    relations[entry.Key] = entry.Value;
                }
            }
            Context.WriteLog("ExpandRel.GetDataFromResultItem -> " + newObjects.Count.ToString() + "/" + objects.Count.ToString() + ", " + newRelations.Count.ToString() + "/" + relations.Count.ToString(), 1);
        }

        private List<Item> GetRelationshipItems(Item item, string relationType)
        {
            // Navigates the whole document behind item, so relationships nested at any depth of
            // the response are returned, not only those directly under item.
            var navigator = item.dom.CreateNavigator();
            var result = new List<Item>();
            CollectRelationshipItems(navigator, relationType, result);
            return result;
        }

        private void CollectRelationshipItems(XPathNavigator navigator, string relationType, List<Item> items)
        {
            // The path matches relationship items at any depth from the navigator's node on, so nested
            // results are collected as well as top-level ones. relationType goes into the XPath unescaped.
            var xpath = "descendant-or-self::Item/Relationships/Item[@type='" + relationType + "']";

            var nodes = navigator.Select(xpath);
            foreach (var node in nodes)
            {
                // Each match is turned into its own Item by reloading its outer XML.
                var nodeNavigator = node as XPathNavigator;
                Item itm = null;
                LoadItem(nodeNavigator, out itm);
                items.Add(itm);
            }
        }

        /// <summary>
        /// Copies the node's outer XML into a new Item through ArasUtil, using the same environment
        /// object that applies the AML queries.
        /// </summary>
        private void LoadItem(XPathNavigator navigator, out Item item)
        {
            Item loaded = null;
            ArasHelper.LoadXmlToItem(navigator.OuterXml, Context.GetEnvironmentAttributeValues(), ref loaded);
            item = loaded;
        }
    }
}

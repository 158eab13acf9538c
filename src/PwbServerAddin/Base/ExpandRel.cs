/*
 * Expands relationships of CAD and Part items through Innovator AML queries. It returns them as
 * Rel objects keyed by relationship id, alongside Obj items keyed by item id. Part CAD goes
 * through ExpandUtil; the other paths build one AML request per level in
 * ExpandSingleLevelInternal, whose result GetDataFromResultItem parses with XPath into the two
 * dictionaries, optionally recursing on the child ids of newly found rows. RetrieveMissingItems
 * then queries any left, right or expanded items the result lacked and links them into each Rel.
 * The dictionaries are passed down and filled in place, so every level adds to the same pair.
 */
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base.ExpandResult;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml.XPath;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Holds no expansion state between calls; each public method creates its own dictionaries and
    /// hands them back through out parameters.
    /// </summary>
    internal class ExpandRel
    {
        /// <summary>
        /// Session used for logging, for the configured repeat property and for the Innovator
        /// connection behind every query.
        /// </summary>
        protected readonly PdmSessionInfo _PdmSessionInfoObj;
        /// <summary>
        /// Built from the same session in the constructor; used here only to load XML fragments
        /// into Items.
        /// </summary>
        protected readonly ArasUtil _ArasUtilObj;

        //**************************************************************

        public ExpandRel(PdmSessionInfo PdmSessionInfoObj)
        {
            _PdmSessionInfoObj = PdmSessionInfoObj;
            _ArasUtilObj = new ArasUtil(_PdmSessionInfoObj);
        }

        //**************************************************************

        public void GetRelatedItems(Obj StartObj, string RelationType, string RelationClassification, bool IsLeftToRight,
                                    out List<Rel> RelatedItems, string InstanceRelationType = "")
        {
            // Takes the type from the wrapped Item and the classification and id from the Obj
            // attributes; expansion through this path is never recursive.
            GetRelatedItems(StartObj.GetItem().getType(), StartObj.Attr["classification"], StartObj.Attr["id"],
                            RelationType, RelationClassification, IsLeftToRight, out RelatedItems, InstanceRelationType);
        }

        public void GetRelatedItems(string StartItemType, string StartItemClassification, string StartItemId, 
                                    string RelationType, string RelationClassification, bool IsLeftToRight, 
                                    out List<Rel> RelatedItems, string InstanceRelationType = "", 
                                    bool specialPartCadHandling = false)
        {
            // Only these three relationship names are accepted; any other value throws
            // PwbException before a query is sent.
            List<string> relTypes = new List<string> { "CAD Structure", "Part BOM", "Part CAD" };

            if (!relTypes.Contains(RelationType))
            {
                throw new PwbException($"ExpandRel.GetRelatedItems -> relation type '{RelationType}' is not supported.", "");
            }

            Dictionary<string, Obj> ObjItemDict;
            Dictionary<string, Rel> RelItemDict;

            // The two non-Part CAD types use a single-level AML expansion with the instance
            // relationship passed on.
            if(RelationType != "Part CAD")
            {
                ExpandSingleLevel(StartItemType, StartItemClassification, StartItemId, RelationType,
                                  RelationClassification, IsLeftToRight, out ObjItemDict, out RelItemDict, InstanceRelationType);
            }
            else
            {
                ExpandPartCadRelation(StartItemType, StartItemClassification, StartItemId, IsLeftToRight, out ObjItemDict, out RelItemDict);
            }

            // Only the relationships are returned and the Obj dictionary is discarded; each Rel
            // already has its right item set by RetrieveMissingItems.
            RelatedItems = new List<Rel>();

            foreach (KeyValuePair<string, Rel> RelKeyValPair in RelItemDict)
            {
                RelatedItems.Add(RelKeyValPair.Value);
            }
        }

        public void ExpandPartCadRelation(string StartItemType, string StartItemClassification, string StartItemId,
                                          bool IsLeftToRight, out Dictionary<string, Obj> ObjItemDict,
                                          out Dictionary<string, Rel> RelItemDict)
        {
            ObjItemDict = new Dictionary<string, Obj>();
            RelItemDict = new Dictionary<string, Rel>();

            ExpandUtil expandUtil = new ExpandUtil(_PdmSessionInfoObj);
            // ExpandUtil performs the Part CAD query; a null result leaves both dictionaries
            // empty.
            Item partCadItem = expandUtil.ExpandPartCadRelation(StartItemId, StartItemType, "Part CAD", IsLeftToRight);

            if (partCadItem == null)
            {
                return;
            }

            for (int idx = 0; idx < partCadItem.getItemCount(); idx++)
            {
                Item item = partCadItem.getItemByIndex(idx);

                // Rows without an id are skipped; the rest are keyed by id, so a repeated id would
                // make Dictionary.Add throw ArgumentException.
                if (string.IsNullOrEmpty(item.getID()))
                {
                    continue;
                }

                RelItemDict.Add(item.getID(), new Rel(item));
            }

            // Reloads every row as a complete Part CAD item, fetches right and expanded ids as CAD
            // items and left ids as Part items.
            RetrieveMissingItems(ObjItemDict, RelItemDict, "Part", "Part CAD", "CAD");
        }

        /// <summary>
        /// Walks the structure recursively from the comma-separated ids until a level brings no new
        /// relationship rows, collecting everything into one pair of dictionaries. Unlike
        /// ExpandSingleLevel it runs no final RetrieveMissingItems pass, so only the per-level
        /// lookups in GetDataFromResultItem fill in right items.
        /// </summary>
        public void ExpandMultiLevel(string StartItemType, string StartItemClassification, string StartItemIdList,
                                     string RelationType, string RelationClassification, bool IsLeftToRight,
                                     out Dictionary<string, Obj> ObjItemDict, out Dictionary<string, Rel> RelItemDict,
                                     string InstanceRelationType = "")
        {
            // The TimeTrace scope wraps the whole recursive run, and tt.Log marks checkpoints
            // within it.
            using (TimeTrace tt = new TimeTrace("ExpandRel.ExpandMultiLevel", _PdmSessionInfoObj, true))
            {
                _PdmSessionInfoObj.Log($"ExpandRel.ExpandSingleLevel -> '{StartItemType}', '{StartItemIdList}', {RelationType}', {RelationClassification}', {IsLeftToRight.ToString()}", 1);

                Dictionary<string, Obj> tempObjItemDict = new Dictionary<string, Obj>();
                Dictionary<string, Rel> tempRelItemDict = new Dictionary<string, Rel>();

                // Recursive is true and Level starts at 1; every deeper call increments Level.
                ExpandSingleLevelInternal(StartItemType, StartItemClassification, StartItemIdList, RelationType,
                                          RelationClassification, IsLeftToRight, tempObjItemDict, tempRelItemDict,
                                          InstanceRelationType, true, 1);
                tt.Log("after ExpandSingleLevelInternal");

                tt.Log("after RetrieveMissingObjItems");
                ObjItemDict = tempObjItemDict;
                RelItemDict = tempRelItemDict;
            }
        }

        /// <summary>
        /// Expands exactly one level for the comma-separated ids; ObjItemDict ends up with the
        /// start items and their direct children, RelItemDict with the rows between them.
        /// </summary>
        public void ExpandSingleLevel(string StartItemType, string StartItemClassification, string StartItemIdList,
                                      string RelationType, string RelationClassification, bool IsLeftToRight,
                                      out Dictionary<string, Obj> ObjItemDict, out Dictionary<string, Rel> RelItemDict,
                                      string InstanceRelationType = "")
        {
            _PdmSessionInfoObj.Log($"ExpandRel.ExpandSingleLevel -> '{StartItemType}', '{StartItemIdList}', {RelationType}', {RelationClassification}', {IsLeftToRight.ToString()}", 1);

            Dictionary<string, Obj> tempObjItemDict = new Dictionary<string, Obj>();
            Dictionary<string, Rel> tempRelItemDict = new Dictionary<string, Rel>();           

            ExpandSingleLevelInternal(StartItemType, StartItemClassification, StartItemIdList, RelationType, 
                                      RelationClassification, IsLeftToRight, tempObjItemDict, tempRelItemDict, 
                                      InstanceRelationType);
           
            // Fetches, as StartItemType, each right object still absent from the collected Obj
            // items.
            RetrieveMissingItems(tempObjItemDict, tempRelItemDict, "", "", StartItemType);

            ObjItemDict = tempObjItemDict;
            RelItemDict = tempRelItemDict;
        }

        //**************************************************************

        private void ExpandSingleLevelInternal(string StartItemType, string StartItemClassification, string StartItemIdList, string RelationType,
                                               string RelationClassification, bool IsLeftToRight, Dictionary<string, Obj> ObjItemDict, 
                                               Dictionary<string, Rel> RelItemDict, string InstanceRelationType = "", bool Recursive = false,
                                               int Level = 1)
        {
            _PdmSessionInfoObj.Log($"ExpandRel.ExpandSingleLevelInternal -> '{StartItemType}', '{StartItemClassification}', {StartItemIdList}', {RelationType}', {RelationClassification}', IsLeftToRight:{IsLeftToRight.ToString()}, Recursive:{Recursive.ToString()}, Level:{Level.ToString()}", 1);

            // Only left-to-right expansion is built here, so a false flag throws PwbException
            // instead of returning an empty result.
            if(!IsLeftToRight)
            {
                throw new PwbException($"ExpandRel.ExpandSingleLevelInternal -> '{RelationType}': IsLeftToRight == false !", "");
            }

            // An empty id list adds nothing and sends no query.
            if (string.IsNullOrEmpty(StartItemIdList))
            {
                return;
            }

            // The repeatProp attribute, with its leading space, is added to the relationship Item
            // only when the session supplies a value.
            string RepeatProp = "";
            string RepeatPropString = _PdmSessionInfoObj.ExpandCadStrucRepeatProp();
            if (!string.IsNullOrEmpty(RepeatPropString))
            {
                RepeatProp = $" repeatProp='{RepeatPropString}'";
            }

            // A non-empty classification becomes an equality condition on the relationship row,
            // XML-escaped so characters such as & or < keep the AML well formed.
            string RelationClassificationVal;
            if (string.IsNullOrEmpty(RelationClassification))
            {
                RelationClassificationVal = "";
            }
            else
            {
                RelationClassificationVal = $"<classification condition='eq'>{SecurityElement.Escape(RelationClassification)}</classification>";
            }

            string ExpandMethodName = "get";
            string IncludeResolvedParam = "";
            string ResolvedParamVal = "";
            string RelActionName = "get";

            // CAD Structure uses PE_GetResolvedStructure on both the start item and its rows and
            // adds resolution='AsSaved' to the start item; Part BOM keeps plain get.
            if (RelationType == "CAD Structure")
            {
                ExpandMethodName = "PE_GetResolvedStructure";
                IncludeResolvedParam = "resolution";
                ResolvedParamVal = "AsSaved";
                RelActionName = "PE_GetResolvedStructure";
            }

            string IncludeResolvedStr = "";

            if (IncludeResolvedParam != "" && ResolvedParamVal != "")
            {
                IncludeResolvedStr = $"{IncludeResolvedParam}='{ResolvedParamVal}'";
            }

            string RepeatPropStr = "1";
            string RelIdStr = "";
            string AddOutlookLinkStr = "";
            string InstanceRelationTypeStr = "";
            // When an instance relationship is named, each relationship row also requests its
            // instance rows, which GetDataFromResultItem later reads per row.
            if (InstanceRelationType != "")
            {
                InstanceRelationTypeStr = $"<Relationships> <Item type='{InstanceRelationType}' action='get' /> </Relationships>";
            }

            // For "Part BOM" with ids 'A,B' this yields an Item of type Part, action 'get', idlist
            // 'A,B', whose relationships hold 'Part BOM' rows with related_id items of type Part.
            string AmlStr = $"<AML>" +
                            $"<Item type='{StartItemType}' action='{ExpandMethodName}' idlist='{SecurityElement.Escape(StartItemIdList)}' {IncludeResolvedStr}>" +
                            $"<Relationships>" +
                            $"<Item type='{RelationType}' action='{RelActionName}' repeatTimes='{RepeatPropStr}'{RepeatProp} >" +
                            $"{RelationClassificationVal}<related_id><Item type='{StartItemType}' action='get' >{RelIdStr}</Item></related_id>" +
                            $"{InstanceRelationTypeStr}" +
                            $"</Item>" +
                            $"{AddOutlookLinkStr}" +
                            $"</Relationships>" +
                            $"</Item>" +
                            $"</AML>";

            try
            {
                _PdmSessionInfoObj.WriteLine("ExpandRel.ExpandSingleLevelInternal -> AmlStr:", 1);
                _PdmSessionInfoObj.WriteLine(AmlStr, 1);

                // Any exception from the server call or the parsing below is logged with its stack
                // trace and rethrown unchanged by the catch.
                Item resultItem = _PdmSessionInfoObj.GetInnovatorObj().applyAML(AmlStr);

                _PdmSessionInfoObj.WriteLine("ExpandRel.ExpandSingleLevelInternal -> result:", 1);

                string ResultInstanceRelationType = "";
                string InstanceNameAttribute = "";

                // The instance type read from the result follows the relation type, not
                // InstanceRelationType, so CAD Structure and Part BOM rows always get an instance
                // dictionary, empty when no instances were requested; other types leave it unset.
                if (RelationType == "CAD Structure")
                {
                    ResultInstanceRelationType = "CAD Instance";
                    InstanceNameAttribute = "name";
                }
                else if (RelationType == "Part BOM")
                {
                    ResultInstanceRelationType = "BOM Instance";
                    InstanceNameAttribute = "pwb_cad_instance_name";
                }

                // newRelItemDict holds only rows not seen in earlier levels; they are also merged
                // into RelItemDict before this returns.
                GetDataFromResultItem(resultItem, StartItemType, RelationType, ResultInstanceRelationType, InstanceNameAttribute, ObjItemDict, RelItemDict, out Dictionary<string, Rel> newRelItemDict);

                _PdmSessionInfoObj.WriteLine("ExpandRel.ExpandSingleLevelInternal -> counts after GetDataFromResultItem:" + ObjItemDict.Count.ToString() + "/" + RelItemDict.Count.ToString() + "/" + newRelItemDict.Count.ToString(), 1);

                // Recursion stops once a level yields no new rows, because rows already in
                // RelItemDict are never returned as new again; this also ends cycles whose rows
                // were already collected.
                if(Recursive)
                {
                    StringBuilder builder = new StringBuilder();

                    foreach (KeyValuePair<string, Rel> entry in newRelItemDict)
                    {
                        string RightObjClassification = entry.Value.GetRightObjClassification();

                        // if a start classification is given, only children of the same classification are expanded further
                        // to prevent the expansion of 'build as' models
                        if (!string.IsNullOrEmpty(StartItemClassification) && RightObjClassification != StartItemClassification)
                        {
                            continue;
                        }

                        // Example: new rows pointing to children X and Y give the next id list
                        // 'X,Y'; a child reached by two rows appears twice in the list.
                        if (builder.Length > 0)
                        {
                            builder.Append(",");
                        }

                        // to build the id list for another recursive run through ExpandSingleLevelInternal
                        builder.Append(entry.Value.GetRightObjId());
                    }

                    string NewStartItemIdList = builder.ToString();

                    if (!string.IsNullOrEmpty(NewStartItemIdList))
                    {
                        // The same dictionaries are passed down, so deeper levels add to the
                        // caller's results.
                        ExpandSingleLevelInternal(StartItemType, StartItemClassification, NewStartItemIdList,
                                                  RelationType, RelationClassification, IsLeftToRight, ObjItemDict,
                                                  RelItemDict, InstanceRelationType, Recursive, Level + 1);
                    }
                }
            }
            catch (Exception ex)
            {
                _PdmSessionInfoObj.WriteLine($"ExpandRel.ExpandSingleLevelInternal -> Exception: '{ex.Message}'", 1);
                _PdmSessionInfoObj.WriteLine($"ExpandRel.ExpandSingleLevelInternal -> Stack Trace:\n{ex.StackTrace}", 1);
                throw;
            }
        }

        /// <summary>
        /// Completes Rel entries by querying what the expansion result lacked. Right ids and
        /// expanded_id values missing from ObjItemDict are fetched as RightObjectType; if
        /// RelTypeForReload is set, every row is first re-read as that type, and left ids are
        /// fetched as LeftObjectType. Every id looked up afterwards must have been found, or the
        /// dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private void RetrieveMissingItems(Dictionary<string, Obj> ObjItemDict, Dictionary<string, Rel> RelItemDict, string LeftObjectType, string RelTypeForReload, string RightObjectType)
        {
            // The sets remove repeats, so a child shared by several rows is requested once.
            HashSet<string> MissingIds = new HashSet<string>();
            HashSet<string> ExistingIds = new HashSet<string>();
            Dictionary<string, string> ExpandedIdDict = new Dictionary<string, string>();

            foreach (KeyValuePair<string, Rel> RelItemKeyVal in RelItemDict)
            {
                string RightObjId = RelItemKeyVal.Value.GetRightObjId();

                if (!ObjItemDict.ContainsKey(RightObjId))
                {
                    MissingIds.Add(RightObjId);
                }

                // the ids from the 'expanded_id' relationship attribute of a 'Part CAD' link
                string tempStr = RelItemKeyVal.Value.RelItem.getProperty("expanded_id");

                if (!string.IsNullOrEmpty(tempStr))
                {
                    // Keyed by relationship id, so the expanded item can still be attached to the
                    // right Rel after the reload below replaces the Rel objects.
                    ExpandedIdDict.Add(RelItemKeyVal.Key, tempStr);

                    if (!ObjItemDict.ContainsKey(tempStr))
                    {
                        MissingIds.Add(tempStr);
                    }
                }

                if (!string.IsNullOrEmpty(RelTypeForReload))
                {
                    // these relationship instances are obviously incomplete and should be reloaded from database
                    ExistingIds.Add(RelItemKeyVal.Key);
                }
            }

            QueryUtil queryUtil = new QueryUtil(_PdmSessionInfoObj.GetInnovatorObj(), _PdmSessionInfoObj, _PdmSessionInfoObj.GetLogObj());

            if (!string.IsNullOrEmpty(RelTypeForReload))
            {
                List<Item> CompleteItemsRelItemList = queryUtil.GetItemsFromIds(RelTypeForReload, ExistingIds);
                foreach (Item CompleteRelItem in CompleteItemsRelItemList)
                {
                    // Each reloaded row replaces the Rel under the same id; ids the query does not
                    // return keep their earlier Rel.
                    RelItemDict[CompleteRelItem.getID()] = new Rel(CompleteRelItem);
                }
            }

            // Expanded ids are fetched with the same RightObjectType as right ids, so for Part CAD
            // both are CAD items.
            List<Item> RightPartItemList = queryUtil.GetItemsFromIds(RightObjectType, MissingIds);
            foreach (Item currPartItem in RightPartItemList)
            {
                ObjItemDict.Add(currPartItem.getID(), new Obj(currPartItem));
            }

            // Only rows without a right item are linked, so items already attached are kept.
            foreach (KeyValuePair<string, Rel> entry in RelItemDict)
            {
                if (entry.Value.RightObjItem == null)
                {
                    entry.Value.RightObjItem = ObjItemDict[entry.Value.GetRightObjId()].GetItem();
                }

                // RelevantCadForPart is set only for rows that carried an expanded_id.
                if (ExpandedIdDict.ContainsKey(entry.Key))
                {
                    string ExpandedId = ExpandedIdDict[entry.Key];
                    if (!string.IsNullOrEmpty(ExpandedId))
                    {
                        entry.Value.RelevantCadForPart = ObjItemDict[ExpandedId].GetItem();
                    }
                }
            }

            // The left pass runs only when a left type or reload type is given; single-level
            // expansion passes neither, so there only right items are resolved.
            if (LeftObjectType != "" || RelTypeForReload != "")
            {
                HashSet<string> MissingLeftIds = new HashSet<string>();

                foreach (KeyValuePair<string, Rel> RelItemKeyVal in RelItemDict)
                {
                    string LeftObjId = RelItemKeyVal.Value.GetLeftObjId();

                    if (!ObjItemDict.ContainsKey(LeftObjId))
                    {
                        MissingLeftIds.Add(LeftObjId);
                    }
                }

                List<Item> LeftPartItemList = queryUtil.GetItemsFromIds(LeftObjectType, MissingLeftIds);
                foreach (Item currPartItem in LeftPartItemList)
                {
                    ObjItemDict.Add(currPartItem.getID(), new Obj(currPartItem));
                }

                foreach (KeyValuePair<string, Rel> entry in RelItemDict)
                {
                    if (entry.Value.LeftObjItem == null)
                    {
                        entry.Value.LeftObjItem = ObjItemDict[entry.Value.GetLeftObjId()].GetItem();
                    }
                }
            }
        }

        /// <summary>
        /// Turns one AML result into Obj and Rel entries. The top-level items are the start items;
        /// each row of RelationType found anywhere in the result becomes a Rel whose left item is
        /// looked up by source_id, so that source must be a start item or already collected. New
        /// entries are gathered in separate dictionaries, completed by RetrieveMissingItems, then
        /// merged into the caller's.
        /// </summary>
        private void GetDataFromResultItem(Item ResultItem, string ObjectType, string RelationType, string InstanceRelationType, string InstanceNameAttribute, Dictionary<string, Obj> ObjItemDict, Dictionary<string, Rel> RelItemDict, out Dictionary<string, Rel> NewRelItemDict)
        {
            Dictionary<string, Obj> NewObjItemDict = new Dictionary<string, Obj>();
            NewRelItemDict = new Dictionary<string, Rel>();

            // An error result adds nothing and leaves NewRelItemDict empty, which also stops any
            // recursion.
            if (ResultItem.isError())
            {
                _PdmSessionInfoObj.WriteLine($"ExpandRel.GetDataFromResultItem -> result: '{ResultItem.getErrorString()}'/'{ResultItem.getErrorDetail()}'", 1);
                return;
            }

            // A single item and a collection are handled alike: each start item is recorded once,
            // the first occurrence winning, in both the cumulative and this call's dictionaries.
            if (!ResultItem.isCollection())
            {
                if (!ObjItemDict.ContainsKey(ResultItem.getID()))
                {
                    ObjItemDict.Add(ResultItem.getID(), new Obj(ResultItem));
                    NewObjItemDict.Add(ResultItem.getID(), new Obj(ResultItem));
                }
            }
            else
            {
                for (int ItemIndex = 0; ItemIndex < ResultItem.getItemCount(); ItemIndex++)
                {
                    Item ItemObj = ResultItem.getItemByIndex(ItemIndex);

                    if (!ObjItemDict.ContainsKey(ItemObj.getID()))
                    {
                        ObjItemDict.Add(ItemObj.getID(), new Obj(ItemObj));
                        NewObjItemDict.Add(ItemObj.getID(), new Obj(ItemObj));
                    }
                }
            }

            List<Item> CadRelatedItemList = GetRelatedItems(ResultItem, RelationType);

            foreach (Item CadRelatedItem in CadRelatedItemList)
            {
                string CurrItemSourceId = CadRelatedItem.getProperty("source_id");

                // Rows already collected are skipped, which keeps earlier Rel objects and keeps
                // them out of the next recursion level.
                if (!RelItemDict.ContainsKey(CadRelatedItem.getID()))
                {
                    Rel rel = new Rel(ObjItemDict[CurrItemSourceId].GetItem(), CadRelatedItem);

                    if (InstanceRelationType != "")
                    {
                        List<Item> InstanceList = GetRelatedItems(CadRelatedItem, InstanceRelationType);
                        Dictionary<string, Rel> instanceRelDict = new Dictionary<string, Rel>();
                        foreach (Item InstanceItem in InstanceList)
                        {
                            Rel rel2 = new Rel(InstanceItem);

                            // Instances are keyed by their name attribute, falling back to the
                            // instance id when it is empty; two instances with the same name make
                            // Dictionary.Add throw ArgumentException.
                            string name = InstanceItem.getProperty(InstanceNameAttribute);
                            if (string.IsNullOrEmpty(name))
                            {
                                _PdmSessionInfoObj.WriteLine($"ExpandRel.GetDataFromResultItem -> '{InstanceNameAttribute}' is null or empty, changing it to the ID '{InstanceItem.getID()}'", 1);
                                name = InstanceItem.getID();
                            }

                            instanceRelDict.Add(name, rel2);
                        }

                        rel.InstanceRelDict = instanceRelDict;
                    }

                    NewRelItemDict.Add(CadRelatedItem.getID(), rel);
                }
            }

            // Missing right items are checked against this call's new items only, so a child
            // collected in an earlier level is queried again; they are fetched with the start
            // type, since both ends of these rows share it.
            RetrieveMissingItems(NewObjItemDict, NewRelItemDict, "", "", ObjectType);

            // The overwrite branch replaces an earlier Obj with the freshly created one under the
            // same id.
            foreach (KeyValuePair<string, Obj> entry in NewObjItemDict)
            {
                if (!ObjItemDict.ContainsKey(entry.Key))
                {
                    ObjItemDict.Add(entry.Key, entry.Value);
                }
                else
                {
                    ObjItemDict[entry.Key] = entry.Value;
                }
            }

            foreach (KeyValuePair<string, Rel> entry in NewRelItemDict)
            {
                if (!RelItemDict.ContainsKey(entry.Key))
                {
                    RelItemDict.Add(entry.Key, entry.Value);
                }
                else
                {
                    RelItemDict[entry.Key] = entry.Value;
                }
            }

            _PdmSessionInfoObj.WriteLine("ExpandRel.GetDataFromResultItem -> " + NewObjItemDict.Count.ToString() + "/" + ObjItemDict.Count.ToString() + ", " + NewRelItemDict.Count.ToString() + "/" + RelItemDict.Count.ToString(), 1);
        }

        /// <summary>
        /// Searches the item's whole DOM, so matching rows at any depth are returned, in document
        /// order.
        /// </summary>
        private List<Item> GetRelatedItems(Item StartItem, string RelationType)
        {
            List<Item> outputItems = new List<Item>();
            XPathNavigator XPathNav = StartItem.dom.CreateNavigator();
            GetItemListFromXPathNav(XPathNav, RelationType, outputItems);

            return outputItems;
        }

        private void GetItemListFromXPathNav(XPathNavigator XPathNavigatorObj, string RelationType, List<Item> RelItemList)
        {
            // RelationType is placed between single quotes; with 'Part BOM' this matches
            // Item[@type='Part BOM'] under any Relationships element.
            string xPath = "//Item/Relationships/Item[@type='" + RelationType + "']";

            foreach (Object CurrChildNavObj in XPathNavigatorObj.Select(xPath))
            {
                XPathNavigator ChildData = CurrChildNavObj as XPathNavigator;

                // Each matched node's outer XML becomes a separate Item, which keeps its own
                // nested relationships such as instance rows.
                Item ItemObj = null;
                GetItemFromXPathNavigator(ChildData, out ItemObj);
                RelItemList.Add(ItemObj);
            }
        }

        /// <summary>
        /// Turns ArasUtil.LoadXmlToItem, which fills a ref Item, into an out parameter using the
        /// session's Innovator object.
        /// </summary>
        private void GetItemFromXPathNavigator(XPathNavigator ChildXPathNav, out Item ItemObj)
        {
            Item ResItem = null;
            _ArasUtilObj.LoadXmlToItem(ChildXPathNav.OuterXml, _PdmSessionInfoObj.GetInnovatorObj(), ref ResItem);
            ItemObj = ResItem;
        }
    }
}

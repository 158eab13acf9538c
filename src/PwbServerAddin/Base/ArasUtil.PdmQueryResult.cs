/*
 * Attaches related parts to a list of CAD query results, but only when some active query filter or
 * attribute mapping needs part data. It first decides from session settings whether any filter
 * refers to the Part type. It then sends one AML request that fetches, for every distinct CAD
 * config ID in the list, the part-to-CAD relations together with their full source parts. The rows
 * are grouped by CAD config ID and CAD generation. Each CAD object then receives the part linked
 * to its own generation or to the nearest earlier one.
 */
using System;
using System.Collections.Generic;
using System.Text;

using PwbArasCommon;
using Aras.IOM;

using Mappings;

using PdmActions;

namespace PwbServerAddin.Base
{
    partial class ArasUtil
    {
        /// <summary>
        /// Works on the list in place: each CAD object may get a cached part and is flagged as
        /// searched, except when the method returns before the query or on a null or non-zero error
        /// result, where no object is flagged.
        /// </summary>
        public void fetchPartsForQueryResult(
            List<PdmObject2> PdmCadObjList)
        {
            bool filesFilteredByRelatedPart = this._PdmSessionInfoObject.IsCadTreeIconInfoUsePartInfo();
            if (!filesFilteredByRelatedPart)
            {
                // if no query filter has been added that requires to query for 
                // parts related to CAD files, then return to save some time
                string queryFilterSetsContainer = this._PdmSessionInfoObject.GetStandardAttributeNames();
                // The session value named by the standard attribute names holds a comma-separated
                // list of filter set names; each set that exists is itself a comma-separated list
                // of filters, and a single filter referencing Part ends both loops.
                if (this._PdmSessionInfoObject.HasSessionValue(queryFilterSetsContainer))
                {
                    string[] queryFilterSets = this._PdmSessionInfoObject.GetRequiredSessionValue(queryFilterSetsContainer).Split(',');
                    foreach (string queryFilterSet in queryFilterSets) 
                    {
                        if (!this._PdmSessionInfoObject.HasSessionValue(queryFilterSet))
                        {
                            continue;
                        }
                        string[] queryFilters = this._PdmSessionInfoObject.GetRequiredSessionValue(queryFilterSet).Split(',');
                        foreach (string queryFilter in queryFilters)
                        {
                            if (this._PdmSessionInfoObject.GetReferencedTypeFromValue(queryFilter) == "Part")
                            {
                                filesFilteredByRelatedPart = true;
                                break; // break out of queryFilters loop
                            }
                        }
                        if (filesFilteredByRelatedPart)
                        {
                            break; // break out of queryFilterSets loop
                        }
                    }
                }
            }
            // Drawing attribute mappings and then user attribute mappings are checked the same
            // way, by their relation type, and only while no Part reference has been found yet.
            if (!filesFilteredByRelatedPart)
            {
                // check custom queries as well
                foreach (var docQueryCriteriaObj in this._PdmSessionInfoObject.GetDrawingAttributeMappings())
                {
                    if (docQueryCriteriaObj.RelationType == "Part")
                    {
                        filesFilteredByRelatedPart = true;
                        break; // break out of custom queries loop
                    }
                }
            }
            if (!filesFilteredByRelatedPart)
            {
                foreach (var DocSearchCriteriaObj in this._PdmSessionInfoObject.GetUserAttributeMappings(""))
                {
                    if (DocSearchCriteriaObj.RelationType == "Part")
                    {
                        filesFilteredByRelatedPart = true;
                        break; // break out of DocSearchCriteriaObj loop
                    }
                }
            }

            // if still no query filter in use requires us to fetch the related part
            // then we are done
            if (!filesFilteredByRelatedPart)
            {
                // Returning here skips the query and leaves every object without the searched
                // flag.
                return;
            }

            // generate IoM request to fetch part objects
            HashSet<string> AlreadyProcessedCfgIds = new HashSet<string>();
            StringBuilder builder = new StringBuilder(PdmCadObjList.Count * 36);
            bool first = true;
            // Builds the quoted list for the IN clause with one entry per distinct config ID, for
            // example 'A','B' for objects with config IDs A, B and A again.
            foreach (var PdmCadObjRaw in PdmCadObjList) {
                string ConfigId = ((PdmNodeBase)PdmCadObjRaw).CurrentItem().getProperty("config_id");
                if (!AlreadyProcessedCfgIds.Contains(ConfigId))
                {
                    if (first) { first = false; }
                    else { builder.Append(","); }

                    builder.Append("'");
                    builder.Append(ConfigId);
                    builder.Append("'");
                    AlreadyProcessedCfgIds.Add(ConfigId);
                }
            }

            string GetPartsForQueryResultQueryPart1 = builder.ToString();

            string PartCADRelationsClass = this._PdmSessionInfoObject.GetPartToCadDocRelation();
            string PartCADQueriesClass = this._PdmSessionInfoObject.GetFileTypeAttrValue();
            string partClass = this._PdmSessionInfoObject.GetPdmPartClass();

            // Queries the relation items rather than parts directly, so each result row pairs one
            // CAD version, restricted to the collected config IDs and carrying its generation,
            // with the complete part item that owns the relation.
            string AmlGetPartsForQueryResult = "<AML>"
                + "<Item type=\"" + PartCADRelationsClass + "\" action=\"get\" select=\"source_id,related_id\">"
                    + "<related_id>"
                        + "<Item type=\"" + PartCADQueriesClass + "\" action=\"get\""
                            + " where=\"[CAD].config_id in (" + GetPartsForQueryResultQueryPart1 + ")\""
                            + " select=\"item_number,name,id,config_id,generation\"/>"
                    + "</related_id>"
                    + "<source_id>"
                        + "<Item type=\"" + partClass + "\" action=\"get\" select=\"*\"/>"
                    + "</source_id>"
                + "</Item>"
            + "</AML>";

            Item GetPartsForQueryResult = this._PdmSessionInfoObject.GetEnvironmentAttributeValues().applyAML(AmlGetPartsForQueryResult);

            if (GetPartsForQueryResult == null)
            {
                return; // no parts found, but nothing to be concerned about
            }
            // Error code 0 is treated as an empty result, so every object is flagged as searched
            // with no part.
            if (GetPartsForQueryResult.isError() && GetPartsForQueryResult.getErrorCode() == "0")
            {
                // no parts found, but nothing to be concerned about
                foreach (var PdmCadObjRaw in PdmCadObjList) {
                    PdmCadObjRaw.SetPartSearched(true);
                }
                return;
            }

            // Any other error is only logged, and no object is flagged.
            if (GetPartsForQueryResult.isError())
            {
                _Log.WriteLine("Query.fetchPartsForQueryResult -> part query returned error: "
                   + GetPartsForQueryResult.getErrorCode() + " " + GetPartsForQueryResult.getErrorString(), true);
                return;
            }

            List<Item> PdmListAfterResolvingParts = new List<Item>();
            // A single result row comes back as one item rather than a collection, so both shapes
            // are put into one list.
            if (GetPartsForQueryResult.isCollection())
            {
                for (int i = 0; i < GetPartsForQueryResult.getItemCount(); i++)
                {
                    Item GetPartsForQueryResultItem = GetPartsForQueryResult.getItemByIndex(i);
                    PdmListAfterResolvingParts.Add(GetPartsForQueryResultItem);
                }
            }
            else
            {
                PdmListAfterResolvingParts.Add(GetPartsForQueryResult);
            }

            // we want a dictionary of dictionaries, as key (x) we want the CAD config ID, key (y) the generation of the Part
            Dictionary<string, Dictionary<int, Item>> PartsAsPerConfigIdAndGen = new Dictionary<string, Dictionary<int, Item>>();
            // Holds CAD config ID and generation pairs that are linked to parts with different
            // config IDs; once a pair is listed, later rows for it are skipped and the pair gets
            // no part.
            Dictionary<string, HashSet<int>> MislinkedPrts = new Dictionary<string, HashSet<int>>();
            foreach (var GetPartsForQueryResultItem in PdmListAfterResolvingParts)
            {
                Item PartCADRelationsItem = GetPartsForQueryResultItem.getItemsByXPath("related_id/Item");
                Item PartCADPartItem = GetPartsForQueryResultItem.getItemsByXPath("source_id/Item");
                string PartRelatedCadCfgIdCurr = PartCADRelationsItem.getProperty("config_id");
                // The CAD generation must parse as an integer; it becomes the inner key under the
                // CAD config ID.
                int PartRelatedCadGenCurr = System.Int32.Parse(PartCADRelationsItem.getProperty("generation"));
                if (MislinkedPrts.ContainsKey(PartRelatedCadCfgIdCurr) && MislinkedPrts[PartRelatedCadCfgIdCurr].Contains(PartRelatedCadGenCurr))
                {
                    continue;
                }
                if (!PartsAsPerConfigIdAndGen.ContainsKey(PartRelatedCadCfgIdCurr))
                {
                    Dictionary<int, Item> ThisPrtsGen = new Dictionary<int, Item>();
                    ThisPrtsGen.Add(PartRelatedCadGenCurr, PartCADPartItem);
                    PartsAsPerConfigIdAndGen.Add(PartRelatedCadCfgIdCurr, ThisPrtsGen);
                }
                else
                {
                    Dictionary<int, Item> ThisPrtsGen = PartsAsPerConfigIdAndGen[PartRelatedCadCfgIdCurr];
                    if (!ThisPrtsGen.ContainsKey(PartRelatedCadGenCurr))
                    {
                        ThisPrtsGen.Add(PartRelatedCadGenCurr, PartCADPartItem);
                    }
                    else
                    {
                        // this seems to be the case when a CAD config id is assigned to multiple Parts
                        // setting flag saying that MislinkedPrts has been found
                        // This means that CAD config id is mapped to multiple Parts!
                        Item OtherPartObj = ThisPrtsGen[PartRelatedCadGenCurr];
                        string OtherCfgId = OtherPartObj.getProperty("config_id");
                        string PartCADPartCfgId = PartCADPartItem.getProperty("config_id");
                        // Two different parts on one CAD version mark that version as mislinked,
                        // while the entry already stored stays in the map and is rejected later in
                        // the assignment loop.
                        if (OtherCfgId != PartCADPartCfgId)
                        {
                            if (MislinkedPrts.ContainsKey(PartRelatedCadCfgIdCurr))
                            {
                                MislinkedPrts[PartRelatedCadCfgIdCurr].Add(PartRelatedCadGenCurr);
                            }
                            else
                            {
                                MislinkedPrts.Add(PartRelatedCadCfgIdCurr, new HashSet<int> { PartRelatedCadGenCurr });
                            }
                        }
                        else
                        {
                            // The same part config ID means two generations of one part link to
                            // this CAD version; the higher part generation wins, so rows with part
                            // generations 2 then 3 leave generation 3 stored.
                            int OtherObjGenOld = System.Int32.Parse(OtherPartObj.getProperty("generation"));
                            if (System.Int32.Parse(PartCADPartItem.getProperty("generation"))
                                > OtherObjGenOld)
                            {
                                ThisPrtsGen.Remove(PartRelatedCadGenCurr);
                                ThisPrtsGen.Add(PartRelatedCadGenCurr, PartCADPartItem);
                            }
                        }
                    }
                }
            }

            // now assign the found Parts to the CAD object list
            foreach (var PdmCadObjRaw in PdmCadObjList)
            {
                // CAD objects whose config ID has no mapped parts get no part but are still
                // flagged as searched.
                string CurrCfgId = ((PdmNodeBase)PdmCadObjRaw).CurrentItem().getProperty("config_id");
                if (PartsAsPerConfigIdAndGen.ContainsKey(CurrCfgId))
                {
                    int CurrCfgIdGen = System.Int32.Parse(((PdmNodeBase)PdmCadObjRaw).CurrentItem().getProperty("generation"));
                    var MappedGenerations = PartsAsPerConfigIdAndGen[CurrCfgId];
                    // Walks down from the object's own generation to the nearest linked CAD
                    // generation at or below it: with generation 5 and mapped generations 2 and 4
                    // the part for 4 is taken, while a map holding only generation 6 yields no
                    // part.
                    for (int i = CurrCfgIdGen; i > 0; i--)
                    {
                        if (MappedGenerations.ContainsKey(i))
                        {
                            // If the nearest generation is mislinked the search stops after
                            // logging, so no older generation is used instead.
                            if (MislinkedPrts.ContainsKey(CurrCfgId) && MislinkedPrts[CurrCfgId].Contains(i))
                            {
                                _Log.WriteLine("Query.fetchPartsForQueryResult -> CAD (config_id) is mapped to multiple Parts: "
                                   + CurrCfgId + " generation " + CurrCfgIdGen.ToString(), true);

                                break;
                            }

                            PdmCadObjRaw.SetCachedPartItem(MappedGenerations[i]);
                            break;
                        }
                    }
                }
                PdmCadObjRaw.SetPartSearched(true);
            }
        }
    }
}

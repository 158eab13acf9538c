/*
 * Turns selected part XML nodes into the IDs of part items that exist, then expands those parts to
 * their linked CAD documents. GetFilteredModels reads each node's internal ID and can map it to a
 * model ID from the node's BOM children. It fetches all IDs in one query and returns only those
 * found. GetFilteredCadDocsForParts takes that list and expands Part-CAD links in one call or in
 * chunks sized by configuration. It passes each link to a caller-supplied handler that fills the
 * result dictionary, and optionally builds a CAD-to-model map from the part map. Innovator,
 * Config, Utility and LogWriter come from the base class.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;


namespace PdmActions
{
    class FilteredModelsForPartsAction : CadPartsActionBase
    {
        public FilteredModelsForPartsAction(Innovator pInnovator, ArasUtil pUtilObj, TempFileWriter pDebugFile) : base(pInnovator, pUtilObj, pDebugFile)
        {
        }

        /// <summary>
        /// The result follows the order of the query result, not the input order. Duplicate input
        /// IDs appear once.
        /// </summary>
        public override List<string> GetFilteredModels(IList<XmlElement> pSelectedPartNodes, ref IDictionary<string, string> pModelIdsWithPartIds)
        {
            List<string> filteredPartIds = new List<string>();

            HashSet<string> partIdHashSet = new HashSet<string>();

            foreach (XmlElement vPartNode in pSelectedPartNodes)
            {
                string partNumberStr = null;
                string partInternalIdStr = null;

                // ReadIdentity fills both values, but only the internal ID is used here.
                ReadIdentity(vPartNode, ref partInternalIdStr, ref partNumberStr);
                partIdHashSet.Add(partInternalIdStr);

                // The part-to-model map is filled only when the caller supplies a dictionary.
                if (pModelIdsWithPartIds != null)
                {
                    string modelId = ReadBomChildren(vPartNode);
                    if ((modelId != null) && (modelId.Length > 0))
                    {
                        // Dictionary.Add throws if the same part internal ID appears in two nodes
                        // that both yield a model ID.
                        pModelIdsWithPartIds.Add(partInternalIdStr, modelId);
                    }
                }
            }

            // One query fetches all selected parts, not one query per node.
            Item partItemSet = Utility.GetItemsSetBasedById(Innovator, Config.GetPdmPartClass(), partIdHashSet);
            Utility.RequireItem(partItemSet);

            for (int vPartIndex = 0; vPartIndex < partItemSet.getItemCount(); vPartIndex++)
            {
                string partInternalIdStr = partItemSet.getItemByIndex(vPartIndex).getID();

                // Each found ID is removed from the set, so only the IDs that were not found
                // remain. Example: selecting {A, B, C} when the query returns A and C gives the
                // result [A, C] and leaves {B}.
                if (partIdHashSet.Contains(partInternalIdStr))
                {
                    filteredPartIds.Add(partInternalIdStr);
                    partIdHashSet.Remove(partInternalIdStr);
                }
            }

            // Missing parts are only logged. They are left out of the result without raising an
            // error.
            if (partIdHashSet.Count > 0)
            {
                string[] partIdStringArray = new string[partIdHashSet.Count];
                partIdHashSet.CopyTo(partIdStringArray);

                LogWriter.WriteLine("GetFilteredModelsForParts.PerformAction -> " + Config.GetPdmPartClass() + " with IDs: " + Utility.JoinWithSeparator(",", partIdStringArray) + " do not exist", true);
            }

            return filteredPartIds;
        }

        /// <summary>
        /// The handler is the only thing that fills the returned dictionary. pModelIdsWithCadIds is
        /// created only when a part map is given. cnt is set to the number of expanded links.
        /// </summary>
        public override IDictionary<string, PdmObject2> GetFilteredCadDocsForParts(List<string> pFilteredPartIds, bool pIncludeCadDoc, HashSet<string> pViewFilter, PartItemHandler pActionFunction, IDictionary<string, string> pModelIdsWithPartIds, out IDictionary<string, string> pModelIdsWithCadIds, out int cnt)
        {
            if (pModelIdsWithPartIds != null)
            {
                pModelIdsWithCadIds = new Dictionary<string, string>();
            }
            else
            {
                pModelIdsWithCadIds = null;
            }

            IDictionary<string, PdmObject2> vPdmObjects = new Dictionary<string, PdmObject2>();

            using (TraceScope partCadExpandPerfLog = new TraceScope("PdmAction.GetFilteredCadDocsForParts", Config, true))
            {
                partCadExpandPerfLog.WriteMessage("performance expand method start");

                ExpandUtil partCadExpandUtilObj = new ExpandUtil(Utility);

                int configurationMaxPartCadExpandSize = Config.GetMaxPartCadExpandSize();
                // A limit of zero or less turns chunking off. Example: a limit of 100 with 250 IDs
                // runs chunks starting at 0, 100 and 200, with sizes 100, 100 and 50.
                bool bConfigExpandSizeExceeded = (configurationMaxPartCadExpandSize > 0) && (pFilteredPartIds.Count > configurationMaxPartCadExpandSize);

                IList<ConfigurationLink> partCadRelationItems = null;
                
                //If not bConfigExpandSizeExceeded, expand everything in one Expand
                if (!bConfigExpandSizeExceeded)
                {
                    partCadRelationItems = partCadExpandUtilObj.GetExpandPartCadRelationsWithCad(Innovator, Config, pFilteredPartIds, false, pIncludeCadDoc, pViewFilter);
                }
                else
                {
                    //If bConfigExpandSizeExceeded, break up expand into chunks and perform expand method as loop
                    partCadRelationItems = new List<ConfigurationLink>();

                    LogWriter.WriteLine("PdmAction.GetFilteredCadDocsForParts -> PartIds.Count:'" + pFilteredPartIds.Count + "', MaxPartCadExpandSize:'" + configurationMaxPartCadExpandSize + "'", true);

                    //Perform multiple Expands, base on maximum specified by configuration
                    for (int vPdmObjIndex = 0; vPdmObjIndex < pFilteredPartIds.Count; vPdmObjIndex += configurationMaxPartCadExpandSize)
                    {
                        // The last chunk takes only what remains, so GetRange never reads past the
                        // end of the list.
                        int numItemsRemaining = pFilteredPartIds.Count - vPdmObjIndex;
                        int numItemsForNextRun = 0;
                        if (numItemsRemaining > configurationMaxPartCadExpandSize)
                        {
                            numItemsForNextRun = configurationMaxPartCadExpandSize;
                        }
                        else
                        {
                            numItemsForNextRun = numItemsRemaining;
                        }

                        LogWriter.WriteLine("PdmAction.GetFilteredCadDocsForParts -> processing part ID index '" + vPdmObjIndex + "' to '" + (vPdmObjIndex + numItemsForNextRun) + "'", true);

                        List<string> partListPart = pFilteredPartIds.GetRange(vPdmObjIndex, numItemsForNextRun);

                        IList<ConfigurationLink> expandAsListPart = partCadExpandUtilObj.GetExpandPartCadRelationsWithCad(Innovator, Config, partListPart, false, pIncludeCadDoc, pViewFilter);

                        //Add results into final list of Part-CAD relations
                        for (int i = 0; i < expandAsListPart.Count; i++)
                        {
                            partCadRelationItems.Add(expandAsListPart[i]);
                        }
                    }
                }

                partCadExpandPerfLog.WriteMessage("performance expand -> after _ExpandUtilObj.GetExpandPartCadRelationsWithCAD");

                // Flexible item info is gathered once, for the CAD items of all links, before any
                // link reaches the handler.
                if (Config.IsClaimAsNewGenerationEnabled())
                {
                    List<PdmObject2> selectedItemObjects = new List<PdmObject2>();

                    foreach (ConfigurationLink vPartCadRelation in partCadRelationItems)
                    {
                        Item currentCad = vPartCadRelation.ConfigItem;
                        PdmObject2 pdmObject = new PdmObject2(Innovator, Config, ref currentCad, ref LogWriter);
                        selectedItemObjects.Add(pdmObject);
                    }

                    Config.RetrieveAndSaveFlexibleItemInfo("GetFilteredModelsForParts", selectedItemObjects);
                }

                // Counts links, not distinct CAD items, so a CAD linked to two parts is counted
                // twice.
                cnt = partCadRelationItems.Count;

                foreach (ConfigurationLink vPartCadRelation in partCadRelationItems)
                {
                    // The link key is what is looked up in pModelIdsWithPartIds below.
                    string partCadRelationIdStr = vPartCadRelation.Key;

                    // Each link must provide all three items: the Part CAD relation, the part and
                    // the CAD. The messages name which one is missing.
                    Item partCadRelationItem = vPartCadRelation.ParentItem;
                    Utility.RequireItem(partCadRelationItem, "Object of type 'Part CAD' does not exist.", null);

                    Item partItem = vPartCadRelation.ChildItem;
                    Utility.RequireItem(partItem, "Object of type 'Part' does not exist.", null);

                    Item cadItem = vPartCadRelation.ConfigItem;
                    Utility.RequireItem(cadItem, "Object of type 'CAD' does not exist.", null);

                    // The items are passed by reference, and the handler adds its entries to
                    // vPdmObjects.
                    pActionFunction(ref partItem, ref cadItem, ref partCadRelationItem, ref vPdmObjects);

                    if ((pModelIdsWithPartIds != null) && (pModelIdsWithCadIds != null))
                    {
                        string partInternalId = null;
                        // On a hit, the mapped value is stored against the CAD item's ID.
                        if (pModelIdsWithPartIds.TryGetValue(partCadRelationIdStr, out partInternalId))
                        {
                            string cadId = cadItem.getID();
                            // The first link to reach a CAD ID wins, and later links to the same
                            // CAD are skipped, so Add never sees a duplicate key.
                            if (!pModelIdsWithCadIds.ContainsKey(cadId))
                            {
                                pModelIdsWithCadIds.Add(cadId, partInternalId);
                            }
                        }
                    }
                }

                partCadExpandPerfLog.WriteMessage("performance expand -> after filling up ListOfNonBomCadObjToExpand");
            }
            return vPdmObjects;
        }
    }
}

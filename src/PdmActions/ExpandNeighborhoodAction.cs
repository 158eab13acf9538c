/*
 * Answers a neighbourhood expansion request. It reads the main item and the chosen neighbour from
 * the request XML and expands the main item's structure from the PDM into a PdmTreeExpander. When
 * the main document supersedes, it also expands the CAD structure behind each linked part. A
 * NeighborhoodTree built from these trees, the clearance, the completely-inside flag and an
 * optional bounding box decides which relation instances stay, and FilterPdmTree removes the rest.
 * The filtered trees are then written into the response, or, when the suppress flag is set, only a
 * missing-objects message is kept in ProcessPendingMessages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Microsoft.CSharp;
using PwbArasCommon;
using PwbServerAddin.Base;
using CadSync;
using Mappings;

namespace PdmActions
{
    internal class ExpandNeighborhoodAction : PdmAction /* expandneighborhood */
    {
        /// <summary>
        /// This flag comes from the constructor's useMainResultWithoutExpandNeighbor. When it is
        /// true, the neighbour is not read from the request, the "no item" message is not shown, no
        /// XML is appended, and only ProcessPendingMessages is filled.
        /// </summary>
        private bool _suppress;
        private string _neighborhoodKey;

        /// <summary>
        /// This property is backed by _neighborhoodKey. It is assigned only in the suppressed path
        /// of CreateResponse, so it stays null otherwise, and also when an exception is caught
        /// before that point.
        /// </summary>
        public string ProcessPendingMessages { get { return _neighborhoodKey; } private set { _neighborhoodKey = value; } }
        
        private Dictionary<string, List<string>> _subtreeFilters;
        /// <summary>
        /// Callers set this value. It is read only in suppressed mode, where it is handed to
        /// GetMissingObjectsErrorMessage.
        /// </summary>
        public Dictionary<string, List<string>> SubtreeFilters { private get { return _subtreeFilters; } set { _subtreeFilters = value; } }

        /// <summary>
        /// When this value is not null, it replaces the request's AdditionalInfo value as the extra
        /// argument of the first expand.
        /// </summary>
        private string _mainCadClassificationPath;

        /// <summary>
        /// Holds two rows of x, y, z: row 0 is the first corner and row 1 the second, in the order
        /// given to SetBoundingBox. It stays null unless SetBoundingBox is called before
        /// CreateResponse, and it is passed as is to NeighborhoodTree.
        /// </summary>
        private double[,] _bbox;

        public ExpandNeighborhoodAction(Aras.IOM.Innovator inn, System.Xml.XmlElement inData, PdmSessionInfo settings, ref TempFileWriter logWriter, bool useMainResultWithoutExpandNeighbor = false, string mainCadClassificationPath = null)
            : base(inn, inData, settings, ref logWriter)
        {
            this._suppress = useMainResultWithoutExpandNeighbor;
            this._mainCadClassificationPath = mainCadClassificationPath;
        }
        public void SetBoundingBox(double x1, double y1, double z1, double x2, double y2, double z2)
        {
            this._bbox = new double[, ] { {x1, y1, z1}, {x2, y2, z2} };
        }
        public override ResponseStringInfo CreateResponse()
        {
            this.LogWriter.WriteLine("ExpandNeighborhood.PerformAction", true);

            // These placeholder values for id and type are kept when suppressed, because the
            // request's neighbour element is then not read.
            string neighborItemId = "UseAmlResponse";
            string neighborItemType = "UseAmlResponse";

            if (!this._suppress)
            {
                neighborItemId = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "neigbour", "a" }, "name", this.GetSessionInfo2().GetKeyAttribute());
                neighborItemType = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "neigbour", "a" }, "name", this.GetSessionInfo2().GetClassAttribute());
                neighborItemType = this.ClassNameMapper.GetMainClass(neighborItemType);
            }

            string mainItemId = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "a" }, "name", this.GetSessionInfo2().GetKeyAttribute());
            string mainItemType = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "a" }, "name", this.GetSessionInfo2().GetClassAttribute());
            mainItemType = this.ClassNameMapper.GetMainClass(mainItemType);

            // The mapper splits the class attribute of the o/r/a element in two. The main class
            // becomes the classification path and the sub class becomes the classification.
            string mainCadClassificationPathFromRequest = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "r", "a" }, "name", this.GetSessionInfo2().GetClassAttribute());
            string mainCadClassificationPath = this.ClassNameMapper.GetMainClass(mainCadClassificationPathFromRequest);
            string mainCadClassification = this.ClassNameMapper.GetSubClass(mainCadClassificationPathFromRequest);

            string mainCadTypeName = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "r", "a" }, "name", this.GetSessionInfo2().GetRelationshipAttribute());

            this.LogWriter.WriteLine("ExpandNeighborhood.PerformAction -> '" + mainItemId + "' / '" + mainItemType + "' / '" + mainCadClassificationPath + "' / '" + mainCadTypeName + "' / neigbour: '" + neighborItemId + "' / '" + neighborItemType + "'", true);

            try
            {
                // The result of GetRightType on the path is passed as the neighbour title argument
                // of LeftToRightExpand.
                string neighborItemTitle = this.GetRightType(mainCadClassificationPath);

                string additionalInformation = null;
                if (this._mainCadClassificationPath != null)
                {
                    additionalInformation = this._mainCadClassificationPath;
                }
                else
                {
                    additionalInformation = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "r", "a" }, "name", "AdditionalInfo");
                    // A lone "*" in the request is passed on as an empty string.
                    if (additionalInformation == "*")
                        additionalInformation = string.Empty;
                }

                string maxClearance = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "neigbour", "a" }, "name", "clearance");
                string completlyIn = this.XmlQuery.GetElementValue(this.RequestElement, new string[] { "o", "neigbour", "a" }, "name", "completlyIn");


                // get necessary info about main item from PDM
                Aras.IOM.Item pdmMainItem = this.Innovator.getItemById(mainItemType, mainItemId);
                // If the main item cannot be loaded, RequireItem receives a message that names the
                // requested type.
                this.ArasHelper.RequireItem(pdmMainItem, "Object of type '" + mainItemType + "' does not exist.", null);

                PdmObject2 documentData = new PdmObject2(this.Innovator, this.GetSessionInfo2(), ref pdmMainItem, ref this.LogWriter);

                PdmTreeExpander who = new PdmTreeExpander(this.Innovator, this.GetSessionInfo2(), documentData, ref this.LogWriter);
                who.LeftToRightExpand(mainItemId, mainItemType, mainCadClassificationPath, mainCadClassification, neighborItemTitle, additionalInformation, "", "", "", null);

                IDictionary<string, AttributeEntry> dbRefItemList = new Dictionary<string, AttributeEntry>();
                bool hasNBOMSubTree = false;

                // The non-BOM CAD subtrees of linked parts are expanded only when the main
                // document supersedes. Otherwise dbRefItemList stays empty and hasNBOMSubTree
                // stays false.
                if (documentData != null && documentData.Supersedes())
                {
                    this.LogWriter.WriteLine("UseBomPartStructure  expand non Bom", true);

                    ICollection<PdmObject2> foundCads = who.GetObjects();
                    List<string> cadIds = new List<string>();
                    // The main item is also queried, unless the expanded tree already holds it as
                    // an object.
                    if (who.GetObject(mainItemId) == null)
                    {
                        cadIds.Add(mainItemId);
                    }
                    foreach (PdmObject2 cad in foundCads)
                    {
                        if (cad.Supersedes())
                        {
                            cadIds.Add(((PdmNodeBase)cad).CurrentItem().getID());
                        }
                    }

                    // Fetches the Part-CAD rows for all collected ids in one call. Each row gives
                    // the relation id, the part in source_id and the CAD in expanded_id.
                    Aras.IOM.Item aras3DCadPartItem = this.ItemLoader.GetExpandPartCadRelations(this.Innovator, this.GetSessionInfo2(), cadIds, true, null);
                    this.ArasHelper.RequireItem(aras3DCadPartItem);

                    string cadDrawingTypeClassification = this.SessionInfo.GetSessionValues()["CATDrawingType"];
                    // Builds "/file type/". Prefixed to a CAD's classification, for example "/A/"
                    // plus "B" gives "/A/B", and that result is compared with the CATDrawingType
                    // session value to tell drawings apart.
                    string foundCadClassificationMask = "/" + this.SessionInfo.GetFileTypeAttrValue() + "/";

                    for (int i = 0; i < aras3DCadPartItem.getItemCount(); i++)
                    {
                        Aras.IOM.Item innerExpandReference = aras3DCadPartItem.getItemByIndex(i);
                        string itemIdPartCad = innerExpandReference.getProperty("id");
                        string source_id = innerExpandReference.getProperty("source_id");
                        string itemIdCad = innerExpandReference.getProperty("expanded_id");

                        Aras.IOM.Item innerCadItem = this.Innovator.getItemById("Part CAD", itemIdPartCad);
                        this.ArasHelper.RequireItem(innerCadItem, "Object of type 'Part CAD' does not exist.", null);
                        Aras.IOM.Item innerPartItem = this.Innovator.getItemById("CAD", itemIdCad);
                        this.ArasHelper.RequireItem(innerPartItem, "Object of type 'CAD' does not exist.", null);


                        // A part's first non-drawing CAD is taken, as GetFileItemOfPart takes it;
                        // the map holds one CAD per part, so a further one is skipped.
                        if (foundCadClassificationMask + innerPartItem.getProperty("classification") != cadDrawingTypeClassification && !dbRefItemList.ContainsKey(source_id))
                        {
                            PdmObject2 cadData = new PdmObject2(this.Innovator, this.GetSessionInfo2(), ref innerPartItem, ref this.LogWriter);
                            PdmTreeExpander whoo = new PdmTreeExpander(this.Innovator, this.GetSessionInfo2(), cadData, ref this.LogWriter);
                            // Each kept CAD gets its own tree, expanded with the
                            // document-structure classes from the session rather than the
                            // classification from the request.
                            whoo.LeftToRightExpand(innerPartItem.getID(), innerPartItem.getType(), this.GetSessionInfo2().GetDocStructMainClass(), this.GetSessionInfo2().GetDocStructSubClass(), innerPartItem.getType(), "", "", "", "", null);
                            // The map is keyed by the part id. The ContainsKey test above ensures
                            // that this Add never meets a duplicate key.
                            dbRefItemList.Add(source_id, new AttributeEntry(ref itemIdPartCad, ref itemIdCad, ref whoo, ref cadData, innerCadItem));

                            // A subtree is post-processed, and counts as a non-BOM subtree, only
                            // when its tree has a source entry for the CAD id.
                            if (whoo.ContainsAnySource(itemIdCad))
                            {
                                this.LogWriter.WriteLine("NonBomChildren found in: " + ((PdmNodeBase)cadData).Describe(), true);
                                whoo.PostProcessRelations();
                                hasNBOMSubTree = true;
                            }
                        }
                    }
                }

                // The information message appears only when neither the main tree nor any CAD
                // subtree returned children for its root, and never when suppressed.
                if (!this._suppress && !hasNBOMSubTree && ! who.ContainsAnySource(mainItemId))
                    this.ShowMessage("No item returned from multi expand.", MessageType.Information);

                // The main tree is post-processed here, after the non-BOM pass and before
                // NeighborhoodTree reads it.
                who.PostProcessRelations();

                double clearanceValue = 0.0;
                if (maxClearance != null)
                {
                    // The value is parsed with the invariant culture, so " 2.5 " becomes 2.5 on
                    // any locale. Text that is not a number throws and ends in the general catch
                    // below. Without the clearance attribute the value stays 0.0.
                    clearanceValue = Convert.ToDouble(maxClearance.Trim(), CultureInfo.InvariantCulture);
                }
                bool completlyInFlag = false;
                // Only the text "true", exactly as written, sets the flag. A missing attribute or
                // any other value leaves it false.
                if (completlyIn != null && completlyIn.CompareTo("true") == 0)
                {
                    completlyInFlag = true;
                }

                // Built after all post-processing, from the main tree, the CAD subtrees, the main
                // and neighbour ids, the clearance, the flag and the optional box.
                NeighborhoodTree nbHelper = new NeighborhoodTree(ref who, ref dbRefItemList, mainItemId, neighborItemId, clearanceValue, completlyInFlag, ref this.LogWriter, this._bbox);

                // A missing neighbour or box only raises this warning; filtering and the response
                // still follow.
                if (!nbHelper.HasSelectedNeighbours())
                {
                    this.ShowMessage("Selected CATPart for neighborhood search was not found under the selected context or has no bounding box.", MessageType.Warning);
                }

                this.FilterPdmTree(ref who, ref dbRefItemList, nbHelper);
                if (!this._suppress)
                {
                    // The main tree is written first. Then each CAD subtree is written, followed
                    // by a relation that links its Part to its CAD object through the Part CAD
                    // item.
                    who.AppendToXmlWithDefaults(ref this.ResponseElement, false, documentData.Supersedes());
                    foreach (KeyValuePair<string, AttributeEntry> kvp in dbRefItemList)
                    {
                        kvp.Value.Mapping.AppendToXmlWithDefaults(ref this.ResponseElement, true, false);

                        Aras.IOM.Item drawingItem = this.Innovator.getItemById("Part CAD", kvp.Value.Identifier);
                        this.ArasHelper.RequireItem(drawingItem, "Object of type 'Part CAD' does not exist.", null);

                        // The map key is the source_id from the Part-CAD rows, and it is loaded
                        // here as a Part.
                        Aras.IOM.Item partItem = this.Innovator.getItemById("Part", kvp.Key);
                        this.ArasHelper.RequireItem(partItem, "Object of type 'Part' does not exist.", null);

                        PdmObject2 erdwPart = new PdmObject2(this.Innovator, this.SessionInfo, ref partItem, ref this.LogWriter);
                        PdmObject2 rdwPart = kvp.Value.Attribute;
                        PdmRelation rPRR = new PdmRelation(this.Innovator, this.SessionInfo, erdwPart, drawingItem, rdwPart, true, ref this.LogWriter);

                        this.ResponseBuilder.AppendNode(rPRR, ref this.ResponseElement);
                    }
                }
                else
                {
                    // In suppressed mode no XML is written. The caller reads the missing-objects
                    // text from ProcessPendingMessages.
                    this.ProcessPendingMessages = who.GetMissingObjectsErrorMessage(this.SubtreeFilters, dbRefItemList);
                }
            }
            catch (PwbException e)
            {
                // A PwbException is logged and rethrown unchanged to the caller.
                this.LogWriter.WriteLine("ExpandNeighborhood.PerformAction -> caught PwbException: '" + e.Message + "'", true);
                throw;
            }
            catch (Exception e)
            {
                // Any other exception is logged with its stack trace and turned into an
                // information message, and the response built so far is still returned.
                this.LogWriter.WriteLine("ExpandNeighborhood.PerformAction -> caught exception: '" + e.Message + "'", true);
                this.LogWriter.WriteLine(e.StackTrace, true);
                this.ShowMessage("No item returned from multi expand.", MessageType.Information);
            }
            return this.ResponseFunction;
        }

        /// <summary>
        /// Filter Arastree
        /// </summary>
        private void FilterPdmTree(ref PdmTreeExpander pdm, ref IDictionary<string, AttributeEntry> dbRefItemList, NeighborhoodTree nbHelper)
        {
            // Removes from the main tree every relation instance that NeighborhoodTree does not
            // keep, then does the same in each CAD subtree of dbRefItemList. An object is also
            // removed when NeighborhoodTree has no neighbour key for its id.
            this.LogWriter.WriteLine("FilterPdmTree", true);

            ICollection<PdmRelation> foundRel = pdm.GetRelations();
            // The relations are copied into a list and walked from the end, so removals made
            // through pdm during the loop do not alter the list being walked.
            List<PdmRelation> rloopList = new List<PdmRelation>();
            foreach (PdmRelation rel in foundRel)
            {
                rloopList.Add(rel);
            }
            for (int c = rloopList.Count; c > 0; c--)
            {
                PdmRelation rloopPair = rloopList[c - 1];
                // refID is the id of the item on the relation's Lock side, and every check and
                // removal in this pass uses it.
                string refID = ((PdmNodeBase)rloopPair.Lock()).CurrentItem().getID();

                // Each identifying attribute value is checked on its own. FindNeighbourInstance
                // fills smaller and bigger, and both are handed to RemoveRelation.
                ICollection<string> fitKeys = rloopPair.GetIdentifyingAttributeValues();
                foreach (string k in fitKeys)
                {
                    NeighborhoodElement smaller = null;
                    NeighborhoodElement bigger = null;
                    if (!nbHelper.FindNeighbourInstance(refID, k, ref smaller, ref bigger))
                    {
                        pdm.RemoveRelation(rloopPair, k, smaller, bigger);
                        
                        // remove References without relationship
                        if (!nbHelper.HasNeighbourKey(refID))
                        {
                            this.LogWriter.WriteLine("Reference to Remove Key: " + refID, true);
                            pdm.RemoveObject(refID);
                        }
                    }
                }
                // remove reference without relationship
                if (fitKeys.Count == 0)
                {
                    // A relation with no identifying values cannot match any instance, so it is
                    // always removed, using an empty key.
                    pdm.RemoveRelation(rloopPair, "", null, null);
                    // remove References without relationship
                    if (!nbHelper.HasNeighbourKey(refID))
                    {
                        this.LogWriter.WriteLine("Reference to Remove Key: " + refID, true);
                        pdm.RemoveObject(refID);
                    }

                }
            }
            if (dbRefItemList != null)
            {
                this.LogWriter.WriteLine("Filter Non Bom SubTrees ", true);
                List<PdmTreeExpander> subPdmTrees = new List<PdmTreeExpander>();
                List<string> foundDrwItemIds = new List<string>();
                foreach (KeyValuePair<string, AttributeEntry> kvp in dbRefItemList)
                {
                    subPdmTrees.Add(kvp.Value.Mapping);
                    foundDrwItemIds.Add(kvp.Value.Label);
                }

                // Subtrees are walked in reverse map order. Unlike in the main tree, a relation
                // with no identifying values is kept here, because the inner loop never runs for
                // it.
                for (int subTreeIndex = subPdmTrees.Count; subTreeIndex > 0; subTreeIndex--)
                {
                    this.LogWriter.WriteLine("checking " + subTreeIndex.ToString() + " Subtree", true);
                    PdmTreeExpander subPdmTree = subPdmTrees[subTreeIndex - 1];
                    ICollection<PdmRelation> subPairs = subPdmTree.GetRelations();

                    List<PdmRelation> subPairsList = new List<PdmRelation>();
                    foreach (PdmRelation rel in subPairs)
                    {
                        subPairsList.Add(rel);
                    }
                    for (int pairIndex = subPairsList.Count; pairIndex > 0; pairIndex--)
                    {
                        PdmRelation subPairPair = subPairsList[pairIndex - 1];
                        string refID = ((PdmNodeBase)subPairPair.Lock()).CurrentItem().getID();
                        ICollection<string> fitKeys = subPairPair.GetIdentifyingAttributeValues();
                        this.LogWriter.WriteLine("Relation has " + fitKeys.Count.ToString() + " InstanceNames", true);
                        foreach (string k in fitKeys)
                        {
                            NeighborhoodElement smaller = null;
                            NeighborhoodElement bigger = null;
                            if (!nbHelper.FindNeighbourInstance(refID, k, ref smaller, ref bigger))
                            {
                                subPdmTrees[subTreeIndex - 1].RemoveRelation(subPairPair, k, smaller, bigger);

                                // remove References without relationship
                                if (!nbHelper.HasNeighbourKey(refID))
                                {
                                    this.LogWriter.WriteLine("Reference to Remove Key: " + refID, true);
                                    subPdmTrees[subTreeIndex - 1].RemoveObject(refID);
                                }
                            }
                            else
                            {
                                // A kept instance is only logged; its relation and object stay in
                                // the subtree.
                                this.LogWriter.WriteLine("Instance to keep: " + refID + " InstanceName: " + k, true);
                            }
                        }
                    }
                }
            }
        }
    }
}

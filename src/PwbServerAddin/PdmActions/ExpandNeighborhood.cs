/*
 * Runs a neighborhood search over a product structure. It multi-expands the context root named in
 * the request and, when that root is a part, also expands the non-BOM CAD document structure
 * behind each part. It then prunes every relation instance that NeighborhoodTree does not report
 * as a neighbor of the selected item within the clearance or assembly space. The pruned trees are
 * written into the XML response or, when constructed with UseAmlResponse, into AmlResponse using
 * the externally set SelectProperties. SetAssemblySpace has to be called before PerformAction,
 * because the box is handed to NeighborhoodTree there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    class ExpandNeighborhood : PdmAction
    {
        // private properties
        private bool _UseAmlResponse;
        private string _AmlResponse;
        private string _expandInfo;

        /// <summary>
        /// Only read inside this class, by ToAml in AML mode; the caller sets it before
        /// PerformAction.
        /// </summary>
        private Dictionary<string, List<string>> _SelectProperties;

        // Define the bounding space of the competitor including the additional clearense of the context competitor in which this competitor is substituted
        private double[,] _AssemblySpace;

        /// <summary>
        /// Filled only when the action runs in AML mode; outside code can read it but not set it.
        /// </summary>
        public string AmlResponse
        {
            get
            {
                return _AmlResponse;
            }
            private set
            {
                _AmlResponse = value;
            }
        }

        public Dictionary<string, List<string>> SelectProperties
        {
            private get
            {
                return _SelectProperties;
            }
            set
            {
                _SelectProperties = value;
            }
        }

        /// <summary>
        /// UseAmlResponse sends the result to AmlResponse instead of the response XML and skips
        /// reading the neighbor from the request. A non-null expandInfo replaces the request's
        /// AdditionalInfo query text.
        /// </summary>
        public ExpandNeighborhood(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log, bool UseAmlResponse = false, string expandInfo = null)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
            _UseAmlResponse = UseAmlResponse;
            _expandInfo = expandInfo;
        }

        public void SetAssemblySpace(double xMin, double yMin, double zMin, double xMax, double yMax, double zMax)
        {
            // Row 0 holds the minimum corner and row 1 the maximum corner. For example,
            // SetAssemblySpace(0, 0, 0, 10, 20, 30) stores {0, 0, 0} and {10, 20, 30}. If the
            // method is never called, the field stays null.
            _AssemblySpace = new double[,] { { xMin, yMin, zMin }, { xMax, yMax, zMax } };
        }

        public override XmlResponseStringInfo PerformAction()
        {
            _Log.WriteLine("ExpandNeighborhood.PerformAction");

            string sFileIdAttribute = "UseAmlResponse";
            string sFileClassAttribute = "UseAmlResponse";
            
            // In AML mode the neighbor key and class keep their initial text; the key is still
            // passed to NeighborhoodTree further down.
            if (!_UseAmlResponse)
            {
                // Reads the selected neighbor from the o/neigbour/a path, so the request has to
                // use that element name.
                sFileIdAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "neigbour", "a" }, "name", GetSessionInfo().GetKeyAttribute());
                sFileClassAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "neigbour", "a" }, "name", GetSessionInfo().GetClassAttribute());
                sFileClassAttribute = _PdmNodeUtilObj.GetPdmMainClass(sFileClassAttribute);
            }

            // The root comes from o/a and the relation from o/r/a. The relation's class value is
            // split into a main class, used for the expand, and a subclass.
            string sRootIdAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "a" }, "name", GetSessionInfo().GetKeyAttribute());
            string sRootClassAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "a" }, "name", GetSessionInfo().GetClassAttribute());
            sRootClassAttribute = _PdmNodeUtilObj.GetPdmMainClass(sRootClassAttribute);
            
            string sRelationConditionAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "r", "a" }, "name", GetSessionInfo().GetClassAttribute());
            string sRelationMainClass = _PdmNodeUtilObj.GetPdmMainClass(sRelationConditionAttribute);
            string sRelationSubClass = _PdmNodeUtilObj.GetPdmSubClass(sRelationConditionAttribute);
            string sRelationWhereAttribute = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "r", "a" }, "name", GetSessionInfo().GetRelationshipAttribute());
            
            _Log.WriteLine("ExpandNeighborhood.PerformAction -> '" + sRootIdAttribute + "' / '" + sRootClassAttribute + "' / '" +
                sRelationMainClass + "' / '" + sRelationWhereAttribute + "' / neigbour: '" + sFileIdAttribute + "' / '" + sFileClassAttribute + "'");
            try
            {
                string expand_component_type = GetRightType(sRelationMainClass);

                string context_select = null;
                

                // A caller-supplied expandInfo always wins over the query text found in the
                // request.
                if (_expandInfo != null)
                {
                    context_select = _expandInfo;
                }
                else
                {
                    context_select = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "r", "a" }, "name", "AdditionalInfo");
                    // 20.09.2019 
                    // save wildcard operator "*" for designator
                    // server process selects no documents if wildcard will be send
                    // so deactivate querybuilder information in this case
                    if (context_select == "*")
                        context_select = string.Empty;
                }
                

                // Clearance and completlyIn are kept as raw strings and are null when absent; they
                // are parsed only after the expand.
                string clearance = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "neigbour", "a" }, "name", "clearance");

                // Completly Inside Search
                string completlyInside = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new[] { "o", "neigbour", "a" }, "name", "completlyIn");

                // CheckItem is given an explicit message so that a missing root reports its class.
                Item root_item = _Innovator.getItemById(sRootClassAttribute, sRootIdAttribute);
                _ArasUtilObj.CheckItem(root_item, "Object of type '" + sRootClassAttribute + "' does not exist.");
                PdmObject root_object = new PdmObject(_Innovator, GetSessionInfo(), ref root_item, ref _Log);
                PdmTree pdmTree = new PdmTree(_Innovator, GetSessionInfo(), root_object, ref _Log);
                
                pdmTree.LeftToRightMultiExpand(sRootIdAttribute, sRootClassAttribute, sRelationMainClass, sRelationSubClass,
                    expand_component_type, context_select, "", "", "", null);

                

                // Keyed by the part id (the source_id of a Part CAD relationship), so each part
                // holds at most one non-BOM CAD subtree.
                IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren = new Dictionary<string, NeighborhoodPartCadSubTree>();
                bool hasNonBomChildren = false;
                // Only a part root triggers the non-BOM expansion. It gathers the ids of the root
                // part and of every part object the BOM expand returned.
                if (root_object != null && root_object.IsPart())
                {
                    _Log.WriteLine("UseBomPartStructure  expand non Bom");
                    ICollection<PdmObject> choosenBomObjects = pdmTree.GetObjects();
                    List<string> partSet = new List<string>();
                    // The root id is added here only when the expanded tree lacks it; otherwise
                    // the loop below adds it, which keeps it from appearing twice.
                    if (pdmTree.GetPdmObject(sRootIdAttribute) == null)
                        partSet.Add(sRootIdAttribute);
                    foreach (PdmObject pdmo in choosenBomObjects)
                        if (pdmo.IsPart())
                            partSet.Add(pdmo.InternalItem.getID());

                    // get PartCadTotal CAD sources and  NonBOM CAD children
                    Item relntships = _ExpandUtilObj.GetExpandPartCadRelations(_Innovator, GetSessionInfo(), partSet, true/*filter for no Catalog*/, null);
                    _ArasUtilObj.CheckItem(relntships);
                    String drwType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
                    string idocPath = _PdmSessionInfoObj.GetCadFileType();

                    // In each Part CAD relationship, id is the relationship itself, source_id the
                    // part and expanded_id the CAD document.
                    for (int i = 0; i < relntships.getItemCount(); i++)
                    {
                        Item relntship = relntships.getItemByIndex(i);
                        string clsName = relntship.getProperty("id");
                        string Source_id = relntship.getProperty("source_id");
                        string expanded_id = relntship.getProperty("expanded_id");
                        Item clsDef = _Innovator.getItemById("Part CAD", clsName);
                        _ArasUtilObj.CheckItem(clsDef, "Object of type 'Part CAD' does not exist.");

                        // get nonBOmchildren of CAD source
                        Item documentItem = _Innovator.getItemById("CAD", expanded_id);
                        _ArasUtilObj.CheckItem(documentItem, "Object of type 'CAD' does not exist.");

                        // Drawings are skipped. A CAD counts as a drawing when "/" + file type +
                        // "/" + classification equals the configured drawing type. A part's first
                        // non-drawing CAD is taken; the map holds one per part, so a further one
                        // is skipped.
                        if (("/" + idocPath + "/" + documentItem.getProperty("classification")) != drwType && !nonBomChildren.ContainsKey(Source_id))
                        {
                            PdmObject cadChildObject = new PdmObject(_Innovator, GetSessionInfo(), ref documentItem, ref _Log);
                            PdmTree cadChildTree = new PdmTree(_Innovator, GetSessionInfo(), cadChildObject, ref _Log);
                            // Expands the CAD document's own structure with the session's CAD
                            // structure classes, giving one subtree per kept CAD.
                            cadChildTree.LeftToRightMultiExpand(documentItem.getID(), documentItem.getType(),
                                GetSessionInfo().GetCadDocStructMainClass(), GetSessionInfo().GetCadDocStructSubClass(),
                                documentItem.getType(), "", "", "", "", null);
                            nonBomChildren.Add(Source_id, new NeighborhoodPartCadSubTree(ref clsName, ref expanded_id, ref cadChildTree, ref cadChildObject, clsDef));
                            if (cadChildTree.HasChildren(expanded_id))
                            {
                                // PdmRelations have to be preloaded after HasChildren() is called
                                _Log.WriteLine("NonBomChildren found in: " + cadChildObject.GetIdentifyingName());
                                cadChildTree.PreloadRelationData();
                                hasNonBomChildren = true;
                            }
                        }
                    }
                }

                // check: multiexpand resulted any data
                if (!_UseAmlResponse && !hasNonBomChildren && !pdmTree.HasChildren(sRootIdAttribute))
                {
                    AddMessageToUser("No item returned from multi expand.", MessageType.Information);
                }

                pdmTree.PreloadRelationData();

                // assembly space declations for neigbourhood search are only valid if the competitor context is selected
                // otherwise radius is handled as spherical radius

                // Radius Search
                double radius = 0;
                // Parsed with the invariant culture, so " 2.5 " becomes 2.5 on any server culture.
                // An absent clearance leaves the radius at 0. Non-numeric text throws
                // FormatException, which the general handler below reports as an information
                // message.
                if (clearance != null)
                {
                    radius = Convert.ToDouble(clearance.Trim(), CultureInfo.InvariantCulture);
                }

                // Completly Inside Search
                bool completelyInside = false;
                // Only the exact text "true" turns on the completely-inside search; for example,
                // "True" leaves it off.
                if (completlyInside != null && completlyInside.CompareTo("true") == 0)
                {
                    completelyInside = true;
                }

                
                // The neighborhood tree is built from the root, the selected neighbor key, the
                // radius, the inside flag and the optional assembly space; FilterPdmTree consults
                // it for every instance.
                NeighborhoodTree neighborhoodTree = new NeighborhoodTree(ref pdmTree, ref nonBomChildren, sRootIdAttribute, sFileIdAttribute, radius, completelyInside, ref _Log, _AssemblySpace);

                
                // Check if competitor is selected in context (getFlatProperty() checks only top child)
                if (!neighborhoodTree.IsSelectedInContext())
                {
                    AddMessageToUser("Selected CATPart for neighborhood search was not found under the selected context or has no bounding box.", MessageType.Warning);
                }

                // Pruning happens before output, so both the XML path and the AML path see only
                // neighbors.
                FilterPdmTree(ref pdmTree, ref nonBomChildren, neighborhoodTree);

                if (!_UseAmlResponse)
                {
                    // The BOM tree is appended first. Each CAD subtree follows, together with a
                    // Part-to-CAD relation that links its part to the subtree's CAD object.
                    pdmTree.AppendToXML(ref _ResponseFunctionXmlElement, false, root_object.IsPart());

                    foreach (KeyValuePair<string, NeighborhoodPartCadSubTree> kvPair in nonBomChildren)
                    {
                        // WICHTIG!!! wenn ein Pdm_ExpandNeighborhood in einem anderen ausgeführt wird hängen bereits Items in der Response, deswegen nicht ReponseXMLDoc sondern ReponseFunc

                        kvPair.Value.tree.AppendToXML(ref _ResponseFunctionXmlElement, true);

                        // The Part CAD reference and the Part are fetched by id to build that
                        // relation; a missing item stops the action through CheckItem.
                        Item partCadReferenceItem = _Innovator.getItemById("Part CAD", kvPair.Value.partCadId);
                        _ArasUtilObj.CheckItem(partCadReferenceItem, "Object of type 'Part CAD' does not exist.");

                        Item partItem = _Innovator.getItemById("Part", kvPair.Key);
                        _ArasUtilObj.CheckItem(partItem, "Object of type 'Part' does not exist.");

                        
                        PdmObject part = new PdmObject(_Innovator, _PdmSessionInfoObj, ref partItem, ref _Log);
                        PdmObject cad = kvPair.Value.productFileItem;
                        
                        PdmRelation part2cad = new PdmRelation(_Innovator, _PdmSessionInfoObj, part, partCadReferenceItem, cad, true, ref _Log);
                        _ResponseFactory.GetXmlElement(part2cad, ref _ResponseFunctionXmlElement);
                    }
                }
                else
                {
                    AmlResponse = pdmTree.ToAml(SelectProperties, nonBomChildren);
                }
            }
            catch (PwbException e)
            {
                // PwbExceptions are logged and rethrown to the caller. Any other exception is
                // logged with its stack trace and turned into an information message, and the
                // response is returned as is.
                _Log.WriteLine("ExpandNeighborhood.PerformAction -> caught PwbException: '" + e.Message + "'");
                throw;
            }
            catch (System.Exception exception)
            {
                _Log.WriteLine("ExpandNeighborhood.PerformAction -> caught exception: '" + exception.Message + "'");
                _Log.WriteLine(exception.StackTrace);
                AddMessageToUser("No item returned from multi expand.", MessageType.Information);
            }

            return _XmlResponseStringInfoObj;
        }

        /// <summary>
        /// Prunes the BOM tree first and then each non-BOM subtree. Each local instance of each
        /// relation is checked against the neighborhood tree, and every instance that is not a
        /// neighbor is removed. When no neighbor references the target id at all, the target object
        /// is removed too. For example, a relation to X with instances A and B where only A is a
        /// neighbor loses B, and X stays.
        /// </summary>
        private void FilterPdmTree(ref PdmTree pdmTree, ref IDictionary<string, NeighborhoodPartCadSubTree> nonBomChildren, NeighborhoodTree neighborhoodTree)
        {
            _Log.WriteLine("FilterPdmTree");
            ICollection<PdmRelation> rels = pdmTree.GetRelations();

            List<PdmRelation> list = new List<PdmRelation>();
            // The relations are copied into a list so removals made during the loop do not run
            // against the enumeration of the collection GetRelations returned.
            foreach (PdmRelation rel in rels)
            {
                list.Add(rel);
            }
            // Walks from the last relation back to the first.
            for (int i = list.Count; i > 0; i--)
            {
                PdmRelation relation = list[i - 1];
                string targetKey = relation.GetTargetPdmObject().InternalItem.getID();
                ICollection<string> instanceNames = relation.GetLocalInstancenames();
                foreach (string localInstanceName in instanceNames)
                {
                    NeighborhoodTreeElement neighborTreeElement = null;
                    NeighborhoodTreeElement parentTreeElement = null;
                    if (!neighborhoodTree.IsNeigbourInstance(targetKey, localInstanceName, ref neighborTreeElement, ref parentTreeElement))
                    {
                        pdmTree.RemoveRelation(relation, localInstanceName, neighborTreeElement, parentTreeElement);

                        if (!neighborhoodTree.IsNeigbourReference(targetKey))
                        {
                            _Log.WriteLine("Reference to Remove Key: " + targetKey);
                            pdmTree.RemoveObjectOrRelation(targetKey);
                        }
                    }
                }
                // A relation without instance names cannot be matched to any neighbor, so it is
                // removed. Its target is kept only if it is referenced as a neighbor.
                if (instanceNames.Count == 0)
                {
                    pdmTree.RemoveRelation(relation, "", null, null);

                    if (!neighborhoodTree.IsNeigbourReference(targetKey))
                    {
                        _Log.WriteLine("Reference to Remove Key: " + targetKey);
                        pdmTree.RemoveObjectOrRelation(targetKey);
                    }
                    
                }
            }


            // Same Filtering analog for non Bom Trees
            if (nonBomChildren != null)
            {
                _Log.WriteLine("Filter Non Bom SubTrees ");
                List<PdmTree> nonBomTrees = new List<PdmTree>();
                List<string> cadPartIds = new List<string>();
                foreach (KeyValuePair<string, NeighborhoodPartCadSubTree> kvPair in nonBomChildren)
                {
                    nonBomTrees.Add(kvPair.Value.tree);
                    cadPartIds.Add(kvPair.Value.cadId);
                }
                // Applies the same instance test to each CAD subtree. Unlike the BOM pass,
                // relations with no instance names are left in place here.
                for (int p = nonBomTrees.Count; p > 0; p--)
                {
                    _Log.WriteLine("checking " + p + " Subtree");
                    ICollection<PdmRelation> rels2 = nonBomTrees[p - 1].GetRelations();

                    List<PdmRelation> list2 = new List<PdmRelation>();
                    foreach (PdmRelation rel in rels2)
                    {
                        list2.Add(rel);
                    }
                    for (int i = list2.Count; i > 0; i--)
                    {
                        PdmRelation relation = list2[i - 1];
                        string targetKey = relation.GetTargetPdmObject().InternalItem.getID();
                        ICollection<string> instanceNames = relation.GetLocalInstancenames();
                        _Log.WriteLine("Relation has " + instanceNames.Count + " InstanceNames");
                        foreach (string localInstanceName in instanceNames)
                        {
                            NeighborhoodTreeElement neighborTreeElement = null;
                            NeighborhoodTreeElement parentTreeElement = null;
                            if (!neighborhoodTree.IsNeigbourInstance(targetKey, localInstanceName, ref neighborTreeElement, ref parentTreeElement))
                            {
                                nonBomTrees[p - 1].RemoveRelation(relation, localInstanceName, neighborTreeElement, parentTreeElement);

                                if (!neighborhoodTree.IsNeigbourReference(targetKey))
                                {
                                    _Log.WriteLine("Reference to Remove Key: " + targetKey);
                                    nonBomTrees[p - 1].RemoveObjectOrRelation(targetKey);
                                }
                            }
                            else
                            {
                                _Log.WriteLine("Instance to keep: " + targetKey + " InstanceName: " + localInstanceName);
                            }
                        }
                    }
                }
                
            }
        }
    }
}

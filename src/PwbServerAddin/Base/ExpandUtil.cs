/*
 * Expands relationships in an Aras Innovator database for a PDM tree. It covers single-level and
 * multi-level AML gets, a batched relationship fetch, direct SQL that links parts to their CAD
 * documents, and variant BOM expansion filtered by effectivity conditions. It also builds "repeat
 * config" AML requests for CAD and Part structures. The PreLoad methods use these queries to hand
 * load data to PdmObject and PdmRelation nodes. All methods share an ArasUtil helper and a
 * PdmSessionInfo, which supplies configuration, attribute lists and logging. The session can be
 * adopted later by the part/CAD expansion methods when the class was built without one.
 */
using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base.ExpandResult;
using System.Text;
using PdmNodeCommon;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Stateless apart from its two collaborators, so one instance can serve several expansions in
    /// turn.
    /// </summary>
    internal class ExpandUtil
    {
        /// <summary>
        /// Helper used for result lists, item checks, XML loading and set-based loads by id. It is
        /// assigned only in a constructor and stays null when the first constructor receives null.
        /// </summary>
        protected readonly ArasUtil _ArasUtilObj;
        /// <summary>
        /// Not readonly, because GetExpandPartCadRelations and GetExpandPartCadRelationsWithCAD
        /// adopt the session passed to them when this field is still null. It drives logging and
        /// every configuration lookup.
        /// </summary>
        private PdmSessionInfo _PdmSessionInfoObj;

        /// <summary>
        /// With a null argument both fields stay null, since nothing is assigned outside the if.
        /// </summary>
        public ExpandUtil(ArasUtil ArasUtilObj)
        {
            if (ArasUtilObj != null)
            {
                _ArasUtilObj = ArasUtilObj;
                _PdmSessionInfoObj = ArasUtilObj.PdmSessionInfoObject;
            }
        }

        /// <summary>
        /// Builds its own ArasUtil from the session. When the session is null, a null log object is
        /// passed along with it.
        /// </summary>
        public ExpandUtil(PdmSessionInfo PdmSessionInfoObj)
        {
            _PdmSessionInfoObj = PdmSessionInfoObj;
            TempFileWriter LogObj = null;
            if (_PdmSessionInfoObj != null)
            {
                LogObj = _PdmSessionInfoObj.GetLogObj();
            }
            _ArasUtilObj = new ArasUtil(_PdmSessionInfoObj, LogObj);
        }

        /// <summary>
        /// Logs at level 1 through the session. Without a session the message is dropped silently.
        /// </summary>
        void WriteLine(string Str)
        {
            if (_PdmSessionInfoObj != null)
            {
                _PdmSessionInfoObj.WriteLine(Str, 1); 
            }
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a SQL string literal, for example a'b
        /// becomes a''b. A null value passes through as null.
        /// </summary>
        static string EscapeSqlLiteral(string Value)
        {
            return Value == null ? null : Value.Replace("'", "''");
        }

        /// <summary>
        /// Produces the parenthesized, quoted list used after SQL IN, for example {"A","B"} gives
        /// ('A','B'), with each id escaped. An empty collection gives ().
        /// </summary>
        string GenerateInListString(ICollection<string> PartIds)
        {
            // The capacity is only a size hint of 32 characters per id plus one. The builder grows
            // past it if needed.
            StringBuilder InList = new StringBuilder("(", ((PartIds.Count + 1) * 32));
            bool first = true;
            foreach (var partId in PartIds)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    InList.Append(",");
                }
                InList.Append("'");
                InList.Append(EscapeSqlLiteral(partId));
                InList.Append("'");
            }
            InList.Append(")");
            return InList.ToString();
        }

        /// <summary>
        /// Convenience overload that discards the information message about multiple hits.
        /// </summary>
        public Item GetSingleRelatedItem(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, bool IsLeftToRight)
        {
            string Info = "";
            return GetSingleRelatedItem(InnovatorObj, SourceObjectKey, RelationClass, IsLeftToRight, ref Info);
        }

        /// <summary>
        /// Returns the first relationship found, or null when there are none. With three hits and a
        /// non-null Information, Information becomes "... GetSingleRelatedItem == 3 &gt; 1 !" and
        /// the first hit is still returned. Passing a null Information suppresses the message.
        /// </summary>
        public Item GetSingleRelatedItem(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, bool IsLeftToRight, ref string Information)
        {
            var ResultList = GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass, IsLeftToRight);
            if (ResultList.Count == 0)
            {
                return null;
            }

            if (ResultList.Count > 1 && Information != null)
            {
                Information = "ExpandUtil.GetRelatedItems -> GetSingleRelatedItem == " + ResultList.Count + " > 1 !";
            }
            return ResultList[0];
        }


        /// <summary>
        /// Expands left to right and scans for the first relationship whose related item has the
        /// given id. On a match both ref arguments are set and true is returned; otherwise both
        /// refs are left unchanged.
        /// </summary>
        public bool GetRelatedObjectWithId(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, string Id, ref Item RelationItem, ref Item ObjectItem)
        {
            var ResultList = GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass);
            foreach (Item RelationType in ResultList)
            {
                Item RelatedObject = RelationType.getRelatedItem();
                if (RelatedObject != null && RelatedObject.getID() == Id)
                {
                    RelationItem = RelationType;
                    ObjectItem = RelatedObject;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Defaults the direction to left to right, so SourceObjectKey is matched against
        /// source_id.
        /// </summary>
        public IList<Item> GetRelatedItems(Innovator InnovatorObj, string SourceObjectKey, string RelationClass)
        {
            return GetRelatedItems(InnovatorObj, SourceObjectKey, RelationClass, true);
        }


        /// <summary>
        /// Runs one unclassified single-level expand and turns the response into a list through
        /// ArasUtil. The response may be null when the server reports error code "0".
        /// </summary>
        public IList<Item> GetRelatedItems(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, bool IsLeftToRight)
        {
            var ResultItem = GenericSingleLevelExpand(InnovatorObj, SourceObjectKey, RelationClass, null, IsLeftToRight);
            return _ArasUtilObj.GetResultItemList(ResultItem);
        }

        /// <summary>
        /// Recursively nests levels copies of a relationship get whose related_id holds a
        /// related-item get. For levels 2 the result is
        /// Relationships/Item(rel)/related_id/Item(related)/Relationships/Item(rel)/related_id/Item(related).
        /// Empty attribute lists are filled from session configuration, and a null list omits the
        /// select attribute.
        /// </summary>
        string MultiExpandAML(PdmSessionInfo PdmSessionInfoObj, string RelationType, string RelatedType, int levels, string AttributesToSelectRel = "", string AttributesToSelectObj = "")
        {
            if (_ArasUtilObj.IsNullOrEmpty(AttributesToSelectRel)) {
                AttributesToSelectRel = PdmSessionInfoObj.GetPdmAttrsToRetrieve(RelationType);
            }

            StringBuilder AttributesRelationshipToSelectStringBuilder = new StringBuilder();
            if (AttributesToSelectRel != null)
            {
                AttributesRelationshipToSelectStringBuilder.Append(" select=\"");
                AttributesRelationshipToSelectStringBuilder.Append(AttributesToSelectRel);
                AttributesRelationshipToSelectStringBuilder.Append("\" ");
            }

            if (_ArasUtilObj.IsNullOrEmpty(AttributesToSelectObj))
            {
                AttributesToSelectObj = PdmSessionInfoObj.GetPdmAttrsToRetrieve(RelatedType, true);
            }

            StringBuilder AttributesToSelectStringBuilder = new StringBuilder();
            if (AttributesToSelectObj != null)
            {
                AttributesToSelectStringBuilder.Append(" select=\"");
                AttributesToSelectStringBuilder.Append(AttributesToSelectObj);
                AttributesToSelectStringBuilder.Append("\" ");
            }

            // Placeholders: {0} is the relationship type, {1} the related type, and {2} the deeper
            // nesting. The select clauses are concatenated in before string.Format runs.
            string AMLRequest = "<Relationships><Item type = '{0}' action='get'" + AttributesRelationshipToSelectStringBuilder.ToString() + "><related_id><Item type= '{1}' action='get'" + AttributesToSelectStringBuilder.ToString() + ">{2}</Item></related_id></Item></Relationships>";
            // Base case: zero or negative depth contributes nothing, which also ends the
            // recursion.
            if (levels <= 0)
            {
                return "";
            }

            // The already resolved attribute lists are passed down, so the configuration lookup
            // runs at the top level and not again at each depth.
            string recursive = MultiExpandAML(PdmSessionInfoObj, RelationType, RelatedType, (levels - 1), AttributesToSelectRel, AttributesToSelectObj);
            return string.Format(AMLRequest, RelationType, RelatedType, recursive);
        }

        /// <summary>
        /// Wraps the nested relationship blocks in a get of the source item by id and logs the
        /// final AML. It applies the request in one round trip and returns the server's item, which
        /// may be an error item. With levels 0 only the source item is requested.
        /// </summary>
        public Item ExpandMultiLevel(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, TempFileWriter Log, string SourceId, string SourceType, string RelationType, string RelatedType, int levels, string AttributesToSelectRel = "", string AttributesToSelectObj = "") {
            string AttributesToSelect = PdmSessionInfoObj.GetPdmAttrsToRetrieve(SourceType, true);

            StringBuilder AttributesToSelectStringBuilder = new StringBuilder();
            if (AttributesToSelect != null)
            {
                AttributesToSelectStringBuilder.Append(" select=\"");
                AttributesToSelectStringBuilder.Append(AttributesToSelect);
                AttributesToSelectStringBuilder.Append("\" ");
            }

            string AMLStart = "<AML><Item type='{0}' id='{1}' action='get'" + AttributesToSelectStringBuilder.ToString() + "> {2} </Item></AML>";
            string recursive = MultiExpandAML(PdmSessionInfoObj, RelationType, RelatedType, levels, AttributesToSelectRel, AttributesToSelectObj);
            string AML = string.Format(AMLStart, SourceType, SourceId, recursive);
            Log.WriteLine("ExpandUtil.ExpandMultiLevel -> AMLRequest:'" + AML + "'", true);
            Item AMLItem = InnovatorObj.newItem();
            AMLItem.loadAML(AML);
            return AMLItem.apply();
        }


        /// <summary>
        /// One entry of a batched expand: the relationship type to query and the source id to
        /// match.
        /// </summary>
        class ExpandInput
        {
            public string SourceId;
            public string RelationType;
        }

        /// <summary>
        /// Sends every input as its own get inside a single AML request. It then groups the
        /// returned relationship items by their source_id, keeping response order within each list.
        /// Sources without relationships get no dictionary entry.
        /// </summary>
        IDictionary<string, List<Item>> ExpandAll(Innovator InnovatorObj, List<ExpandInput> ExpandInputList)
        {
            string AmlPat = "<Item type='{0}' action='get'><source_id>{1}</source_id></Item>";

            IDictionary<string, List<Item>> ItemDict = new Dictionary<string, List<Item>>();
            StringBuilder AmlBj = new StringBuilder("<AML>");
            foreach (ExpandInput Input in ExpandInputList)
            {
                AmlBj.Append(string.Format(AmlPat, Input.RelationType, Input.SourceId));
            }
            AmlBj.Append("</AML>");

            // A single round trip for all inputs instead of one request per source.
            Item BatchResult = InnovatorObj.applyAML(AmlBj.ToString());
            for (int i = 0; i < BatchResult.getItemCount(); i++)
            {
                Item RelationItem = BatchResult.getItemByIndex(i);
                // Grouping key: the relationship's source_id, which equals the SourceId of the
                // input that produced it.
                string SourceId = RelationItem.getProperty("source_id");

                List<Item> ResultItemList = null;
                if (ItemDict.TryGetValue(SourceId, out ResultItemList))
                {
                    ResultItemList.Add(RelationItem);
                }
                else
                {
                    ResultItemList = new List<Item>();
                    ResultItemList.Add(RelationItem);
                    ItemDict.Add(SourceId, ResultItemList);
                }
            }

            return ItemDict;
        }


        /// <summary>
        /// Gets the relationships attached to SourceObjectKey on one side and returns the raw
        /// server response. A RelationClass starting with '/' carries a classification after the
        /// class name and is split at the slashes. A non-empty classification adds a classification
        /// filter.
        /// </summary>
        public Item GenericSingleLevelExpand(Innovator InnovatorObj, string SourceObjectKey, string RelationClass, string RelationClassification, bool IsLeftToRight, TempFileWriter Log = null)
        {
            if (RelationClass[0] == '/')
            {
                string[] split = RelationClass.Split("/".ToCharArray(), 2, StringSplitOptions.RemoveEmptyEntries);
                RelationClass = split[0];
                RelationClassification = split[1];
            }

            Item relationships = InnovatorObj.newItem(RelationClass, "get");
            // Left to right filters on source_id and expands related_id; right to left swaps the
            // two, so the same AML returns parents instead of children.
            string getByProp = (IsLeftToRight ? "source_id" : "related_id");
            string seLectSide = (IsLeftToRight ? "related_id" : "source_id");
            relationships.setProperty(getByProp, SourceObjectKey);
            string ClassificationsStr = "";
            if (!(_ArasUtilObj.IsNullOrEmpty(RelationClassification)))
            {
                relationships.setProperty("classification", RelationClassification);
                ClassificationsStr = "<classification>" + RelationClassification + "</classification>";
            }
            // Both ends are given a nested get Item, so each returned relationship carries both
            // end items in full, not just their ids.
            string AML = "<AML><Item isNew='1' isTemp='1' type='" + RelationClass + "' action='get'><"
                            + getByProp + ">"
                            + SourceObjectKey
                            + "</" + getByProp + "> "
                            + ClassificationsStr
                            + "<" + seLectSide + "> <Item type='' action= 'get'/></" + seLectSide + "> "
                            + "<" + getByProp + "> <Item type='' action= 'get'/></" + getByProp + "> "
                            + "</Item></AML>";
            // The AML string is loaded into the item just built above.
            relationships.loadAML(AML);
            if (null != Log)
            {
                Log.WriteLine("PdmTree.GenericSingleLevelExpand -> IsLeftToRight:'" + IsLeftToRight.ToString() + "', AML:", true);
                Log.WriteLine(relationships.node.OuterXml, true);
            }

            Item Response = relationships.apply();
            // Error code "0" is treated as an empty result and yields null. Any other error
            // becomes a PwbException naming the key, class, direction, server message and code.
            if (Response.isError())
            {
                string ResponseErrorCode = Response.getErrorCode();
                if (ResponseErrorCode == "0")
                {
                    return null;
                }
                string ResponseErrorString = Response.getErrorString();
                throw new PwbException("ExpandUtil.ExpandSingleLevel (" + SourceObjectKey + ")/(" + RelationClass + ")/(" + (IsLeftToRight ? "left" : "right") + ") -> expand was not successful: '" + ResponseErrorString + "' (code:'" + ResponseErrorCode + "') !", "");
            }

            if (null != Log)
            {
                Log.WriteLine("PdmTree.GenericSingleLevelExpand -> IsLeftToRight:'" + IsLeftToRight.ToString() + "', response:", true);
                Log.WriteLine(_ArasUtilObj.GetOuterXmlString(Response), true);
            }
            return Response;
        }

        /// <summary>
        /// Hands load data to each object. Objects of the configured BOM object type are set aside
        /// for a CAD lookup, but only when the config has a file-attribute mapping. Every other
        /// object gets SetLoadData with just its own item. The set-aside objects receive their
        /// resolved CAD version, except drawings matching CATDrawingType. Objects with no matching
        /// CAD row receive no load data here.
        /// </summary>
        internal void PreLoadNodeData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ICollection<PdmObject> Objects)
        {
            // dictionary for the CAD-classed objects of the Objects collection
            Dictionary<string, PdmObject> CadObjectDict = new Dictionary<string, PdmObject>();

            // get the cad-object name from the config to compare with the current type to prevent unnecessary requests
            string ObjectType = PdmSessionInfoObj.GetArasBomObjectType();
            // Without a file-attribute mapping no object is treated as a CAD-bearing object, and
            // the early return below is taken.
            bool ConfigHasFileAttributeMapping = PdmSessionInfoObj.ConfigHasFileAttributeMapping();

            foreach (PdmObject CurrentPdmObject in Objects)
            {
                // add all cad objects to the dictionary
                if (CurrentPdmObject.InternalItem.getType() == ObjectType && ConfigHasFileAttributeMapping)
                {
                    // Keyed by item id; a duplicate id in Objects makes Add throw.
                    CadObjectDict.Add(CurrentPdmObject.InternalItem.getID(), CurrentPdmObject);
                }
                // label all parts for "one level" expand
                else
                {
                    CurrentPdmObject.SetLoadData(CurrentPdmObject.InternalItem);
                }
            }

            //return if no cad objects are found
            if (CadObjectDict.Count == 0)
            {
                return;
            }

            //get ids of all cad objects
            ICollection<string> CadIdCollection = CadObjectDict.Keys;

            // Compared below against "/" + CadFileType + "/" + classification, so this value is
            // expected in that slash form.
            string CATDrawingClassification = PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
            string CadFileType = PdmSessionInfoObj.GetCadFileType();

            // Level One path: one SQL query for all part/CAD rows, then one getItemById request
            // per row using its expanded_id.
            if (PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.One)
            {
                Item CadPartRelations = GetExpandPartCadRelations(InnovatorObj, CadIdCollection);

                // iterate through them
                for (int i = 0; i < CadPartRelations.getItemCount(); i++)
                {
                    Item OneLevelExpandItem = CadPartRelations.getItemByIndex(i);

                    // get ids
                    string ConfiguredRelatedId = OneLevelExpandItem.getProperty("expanded_id");
                    string SourceId = OneLevelExpandItem.getProperty("source_id");

                    // get items
                    Item CadVersion = InnovatorObj.getItemById(CadFileType, ConfiguredRelatedId);
                    // The fetched item is passed with a message to CheckItem before its
                    // classification is read.
                    _ArasUtilObj.CheckItem(CadVersion, "Object of type '" + CadFileType + "' does not exist.");

                    // filter CAD drawings because they will expand an endless loop
                    if ("/" + CadFileType + "/" + CadVersion.getProperty("classification") != CATDrawingClassification)
                    {
                        // get the current PDM object corresponding to the retrieved Id
                        PdmObject CurrentPdmObject = null;
                        // Rows whose source id is not among the collected objects are ignored. A
                        // part with several rows gets SetLoadData called once per row.
                        if (CadObjectDict.TryGetValue(SourceId, out CurrentPdmObject))
                        {
                            CurrentPdmObject.SetLoadData(CurrentPdmObject.InternalItem, CadVersion);
                        }
                    }
                }
                return;
            }
            // Other path: CAD-only expansion with rep types ignored. The CAD items come back
            // already loaded, so no per-row fetch is needed.
            var Models = GetExpandPartCadRelationsWithCAD(InnovatorObj, PdmSessionInfoObj, CadIdCollection, true, true);
            foreach (var model in Models)
            {
                string SourceId = model.PartId;
                Item Cad = model.Cad;

                _ArasUtilObj.CheckItem(Cad, "Object of type '" + CadFileType + "' does not exist.");

                // filter CAD drawings because they will expand an endless loop
                if ("/" + CadFileType + "/" + Cad.getProperty("classification") != CATDrawingClassification)
                {
                    // get the current PDM object corresponding to the retrieved Id
                    PdmObject CurrentPdmObject = null;
                    if (CadObjectDict.TryGetValue(SourceId, out CurrentPdmObject))
                    {
                        CurrentPdmObject.SetLoadData(CurrentPdmObject.InternalItem, Cad);
                    }
                }
            }
        }


        /// <summary>
        /// Loads child BOM instances for all relations that are not loaded yet. It makes one
        /// batched ExpandAll request keyed by each relation's id as source id. Relations for which
        /// the server returned nothing stay unloaded.
        /// </summary>
        internal void PreLoadRelationData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ICollection<PdmRelation> Relations)
        {
            List<ExpandInput> IdList = new List<ExpandInput>();

            string BomType = PdmSessionInfoObj.GetArasBomInstanceType();
            foreach (PdmRelation CurrentPdmRelation in Relations)
            {
                // Relations already holding data are skipped, both when collecting ids and when
                // assigning results below.
                if (!CurrentPdmRelation.IsDataLoaded())
                {
                    ExpandInput EI = new ExpandInput();
                    EI.RelationType = BomType;
                    EI.SourceId = CurrentPdmRelation.InternalItem.getID();
                    IdList.Add(EI);
                }
            }

            IDictionary<string, List<Item>> ItemDict = ExpandAll(InnovatorObj, IdList);

            foreach (PdmRelation CurrentPdmRelation in Relations)
            {
                if (!CurrentPdmRelation.IsDataLoaded())
                {
                    string RelationId = CurrentPdmRelation.InternalItem.getID();
                    List<Item> ResultItemList = null;
                    // A missing key means no child items came back for this relation, so
                    // SetLoadData is not called for it.
                    if (ItemDict.TryGetValue(RelationId, out ResultItemList))
                    {
                        CurrentPdmRelation.SetLoadData(CurrentPdmRelation.InternalItem, ResultItemList);
                    }
                }
            }
        }

        /// <summary>
        /// Loads data for a single node by type. A relation gets its next child level (BOM
        /// instances take priority over CAD instances when both are enabled), or null data when
        /// neither structure is in use. An object is routed through PreLoadNodeData as a
        /// one-element list. Any other node type throws ArgumentException.
        /// </summary>
        internal void PreLoadData(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, PdmNode Node)
        {
            if (Node is PdmRelation)
            {
                PdmRelation ThisPdmRelation = (PdmRelation)Node;
                // only load bom, if in bom here
                if (PdmSessionInfoObj.UseBomPartStructure() || PdmSessionInfoObj.UseCadInstance())
                {
                    // When both flags are true, the BOM instance type wins because
                    // UseBomPartStructure is tested first.
                    string RetrievalType = PdmSessionInfoObj.UseBomPartStructure() ? PdmSessionInfoObj.GetArasBomInstanceType() : PdmSessionInfoObj.GetArasCadInstanceType();
                    var nextChildLevel = GetRelatedItems(InnovatorObj, ThisPdmRelation.InternalItem.getID(), RetrievalType);
                    ThisPdmRelation.SetLoadData(ThisPdmRelation.InternalItem, nextChildLevel);
                }
                else
                {
                    ThisPdmRelation.SetLoadData(ThisPdmRelation.InternalItem, null);
                }
            }
            else if (Node is PdmObject)
            {
                List<PdmObject> PdmObjList = new List<PdmObject>(1);
                PdmObjList.Add((PdmObject)Node);
                PreLoadNodeData(InnovatorObj, PdmSessionInfoObj, PdmObjList);
            }
            else
            {
                throw new ArgumentException("Not a valid argument type: [" + Node.GetType().Name + "]");
            }
        }

        /// <summary>
        /// For each part, returns its part_cad rows (ID, SOURCE_ID, RELATED_ID) whose CAD has the
        /// highest generation among that part's linked CAD items. For example, a part linked to
        /// generations 2 and 3 yields only the generation 3 link; two links sharing the top
        /// generation are both returned.
        /// </summary>
        public Item GetDirectPartCadRelations(Innovator InnovatorObj, List<string> PartIds)
        {
            string InList = GenerateInListString(PartIds);

            // latest cad generation per part
            string MaxGenerationSql = "\r\nSELECT pcad.SOURCE_ID," +
                "\r\n       Max(cad.GENERATION) MAX_GEN" +
                "\r\nFROM   [part_cad] pcad" +
                "\r\n       INNER JOIN [cad] cad" +
                "\r\n               ON cad.ID = pcad.RELATED_ID" +
                "\r\nWHERE  pcad.SOURCE_ID IN ( " + InList + " )" +
                "\r\nGROUP  BY pcad.SOURCE_ID";

            // The inner query supplies MAX_GEN per part. The join back to part_cad and cad keeps
            // only the links at that generation.
            string DirectPartCadSql = "\r\nSELECT pcad.ID," +
                "\r\n       pcad.SOURCE_ID," +
                "\r\n       pcad.RELATED_ID" +
                "\r\nFROM   (" + MaxGenerationSql + ") max_qry" +
                "\r\n       INNER JOIN [part_cad] pcad" +
                "\r\n               ON max_qry.SOURCE_ID = pcad.SOURCE_ID" +
                "\r\n       INNER JOIN [cad] cad" +
                "\r\n               ON cad.ID = pcad.RELATED_ID" +
                "\r\n                  AND max_qry.MAX_GEN = cad.GENERATION";

            return InnovatorObj.applySQL(DirectPartCadSql);
        }

        /// <summary>
        /// Session-less overload with rep types ignored, so no rep-type filter is added to the
        /// query.
        /// </summary>
        public Item GetExpandPartCadRelations(Innovator InnovatorObj, ICollection<string> PartIds)
        {
            return GetExpandPartCadRelations(InnovatorObj, null, PartIds, true);
        }

        /// <summary>
        /// Returns rows of SOURCE_ID, relationship ID, RELATED_ID and EXPANDED_ID, linking each
        /// input part to the CAD version it resolves to. The rows come either from built-in SQL or
        /// from a configured custom server method. A rep-type/classification filter is added only
        /// when rep types are not ignored, a session exists and all three rep-type settings can be
        /// read.
        /// </summary>
        public Item GetExpandPartCadRelations(Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            ICollection<string> PartIds,
            bool IgnoreRepType,
            HashSet<string> SelectedRepTypes = null)
        {
            if (_PdmSessionInfoObj == null && PdmSessionInfoObj != null)
            {
                _PdmSessionInfoObj = PdmSessionInfoObj;
            }

            string InList = GenerateInListString(PartIds);

            string FilterPartCadStructureTypeString = "";
            string RepTypeElemString = "";
            string RepTypeAttributeString = "";
            string DefaultRepType = "";
            // The && chain stops at the first false, so the out values read later are only used
            // when all three lookups succeeded.
            if (!IgnoreRepType
                && _PdmSessionInfoObj != null
                && _PdmSessionInfoObj.Default3DRepType(out RepTypeElemString)
                && _PdmSessionInfoObj.RepTypeAttribute(out RepTypeAttributeString)
                && _PdmSessionInfoObj.Default2DRepType(out DefaultRepType))
            {
                // The 3DRepTypes setting is a '|'-separated list of further keys. Each key is
                // looked up again, its first five characters are dropped, and it is escaped. For
                // keys K1|K2 with looked-up values v1 and v2, the results are joined as v1','v2,
                // ready for IN ('...').
                string _3DRepTypesKey = "3DRepTypes";

                string ThreeDRepTypesStr = "";
                if (_PdmSessionInfoObj.SessionInfoContainsAttr(_3DRepTypesKey))
                {
                    ThreeDRepTypesStr = _PdmSessionInfoObj.GetSessionInfoDictionary()[_3DRepTypesKey];
                }
                _PdmSessionInfoObj.WriteLine("ExpandUtil.GetExpandPartCadRelations -> ThreeDRepTypesStr:'" + ThreeDRepTypesStr + "'", 1);

                string Accepted3DClasses = "";
                if (!_ArasUtilObj.IsNullOrEmpty(ThreeDRepTypesStr))
                {
                    string[] _ThreeDRepTypesArray = ThreeDRepTypesStr.Split('|');

                    for (int iii = 0; iii < _ThreeDRepTypesArray.Length; iii++) {
                        string _3DRepType = _PdmSessionInfoObj.GetSessionInfoDictionary()[_ThreeDRepTypesArray[iii]];
                        _ThreeDRepTypesArray[iii] = EscapeSqlLiteral(_3DRepType.Substring(5));
                    }
                    Accepted3DClasses = String.Join("','", _ThreeDRepTypesArray);
                }
                _PdmSessionInfoObj.WriteLine("ExpandUtil.GetExpandPartCadRelations -> Accepted3DClasses:'" + Accepted3DClasses + "'", 1);

                StringBuilder TypeOfReps = new StringBuilder();
                // Builds an OR of equality tests on the rep-type attribute, one per selected type.
                // For example {"A","B"} gives (direct_cad.X = 'A') OR (direct_cad.X = 'B'). With
                // no selection, the default 3D rep type is used alone.
                if (SelectedRepTypes != null && SelectedRepTypes.Count > 0) {
                    int i = 0;
                    foreach (var item in SelectedRepTypes) {
                        TypeOfReps.Append("(direct_cad." + RepTypeAttributeString + " = '" + EscapeSqlLiteral(item) + "')");
                        if (++i < SelectedRepTypes.Count) {
                            TypeOfReps.Append(" OR ");
                        }
                    }
                } else {
                    TypeOfReps.Append("(direct_cad." + RepTypeAttributeString + " = '" + EscapeSqlLiteral(RepTypeElemString) + "')");
                }

                // Accepts a CAD that either has a selected (or null) rep type and an accepted 3D
                // class, or has the default 2D rep type and a class outside that list. It starts
                // with AND because it is appended to the JOIN ON condition of direct_cad further
                // down.
                FilterPartCadStructureTypeString += "AND ((((" + TypeOfReps.ToString() + ") OR (direct_cad." + RepTypeAttributeString + " IS NULL) ) AND direct_cad.classification IN ('" + Accepted3DClasses + "'))"
                    + " OR (direct_cad." + RepTypeAttributeString + " = '" + EscapeSqlLiteral(DefaultRepType) + "' AND direct_cad.classification NOT IN ('" + Accepted3DClasses + "')))";
            }

            WriteLine("ExpandUtil.GetExpandPartCadRelations -> InList:'" + InList + "', FilterPartCadString:'" + FilterPartCadStructureTypeString + "'");

            // The built-in SQL runs unless the session names a custom method for filtered models.
            bool UseSqlExpand = true;

            string ExpandMethodName = "";
            if (_PdmSessionInfoObj != null)
            {
                ExpandMethodName = _PdmSessionInfoObj.GetFilteredModelsForPartsMethodName();
                if (!_ArasUtilObj.IsNullOrEmpty(ExpandMethodName))
                {
                    UseSqlExpand = false;
                }
            }

            Item ResultItem = null;
            if (UseSqlExpand)
            {
                WriteLine("ExpandUtil.GetExpandPartCadRelations -> default implementation");
                
                // For each CAD version directly linked to an input part (and passing the filter),
                // lists every version of the same CONFIG_ID at or above its generation as
                // current_cad. related_cad_gen is the highest generation up to current_cad's that
                // has any PART_CAD link.
                StringBuilder CadToResolveSql = new StringBuilder();
                CadToResolveSql.AppendLine(@" SELECT current_cad.ID, current_cad.MAJOR_REV, current_cad.GENERATION, current_cad.CONFIG_ID, ");
                CadToResolveSql.AppendLine(@" ( ");
                CadToResolveSql.AppendLine(@"	SELECT MAX(cad_version_set.[GENERATION]) max_gen ");
                CadToResolveSql.AppendLine(@"		FROM [CAD] cad_version_set ");
                CadToResolveSql.AppendLine(@"		INNER JOIN PART_CAD pcad ");
                CadToResolveSql.AppendLine(@"			ON pcad.RELATED_ID = cad_version_set.[ID] ");
                CadToResolveSql.AppendLine(@"			AND cad_version_set.CONFIG_ID = current_cad.CONFIG_ID ");
                CadToResolveSql.AppendLine(@"			AND cad_version_set.GENERATION <= current_cad.GENERATION ");
                CadToResolveSql.AppendLine(@"	GROUP BY cad_version_set.CONFIG_ID ");
                CadToResolveSql.AppendLine(@" ) related_cad_gen");
                CadToResolveSql.AppendLine(@" FROM [CAD] current_cad ");
                CadToResolveSql.AppendLine(@" INNER JOIN [CAD] direct_cad ");
                CadToResolveSql.AppendLine(@"	ON direct_cad.CONFIG_ID = current_cad.CONFIG_ID ");
                CadToResolveSql.AppendLine(@"	AND direct_cad.GENERATION <= current_cad.GENERATION ");
                CadToResolveSql.AppendLine(FilterPartCadStructureTypeString);
                CadToResolveSql.AppendLine(@" INNER JOIN PART_CAD direct_pcads");
                CadToResolveSql.AppendLine(@"	ON direct_cad.[ID] = direct_pcads.RELATED_ID");
                CadToResolveSql.AppendLine(@" WHERE direct_pcads.source_id IN " + InList);

                // Joins each row back to the CAD at related_cad_gen and its links from the input
                // parts. EXPANDED_ID is the CAD of that config at the highest remaining generation
                // per group. Example: a part linked to generation 2, with generations 3 and 4
                // unlinked, resolves to generation 4; for a released part whose generation 4 has
                // another major revision, it resolves to 3.
                StringBuilder GetRelatedPartSqlLatestGeneration = new StringBuilder();
                GetRelatedPartSqlLatestGeneration.AppendLine(@" SELECT related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID, ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" 		(SELECT ID from [CAD] where [CONFIG_ID] = related_cads.CONFIG_ID and GENERATION = MAX(related_cads.GENERATION)) EXPANDED_ID ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" FROM ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" ( ");
                GetRelatedPartSqlLatestGeneration.Append(CadToResolveSql);
                GetRelatedPartSqlLatestGeneration.AppendLine(@" ) related_cads");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" INNER JOIN [CAD] direct_cads ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@"	ON related_cads.CONFIG_ID = direct_cads.CONFIG_ID ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@"	AND related_cads.related_cad_gen = direct_cads.GENERATION ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" INNER JOIN PART_CAD related_pcads ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@"	ON direct_cads.[ID] = related_pcads.RELATED_ID ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" INNER JOIN PART parts ");
                GetRelatedPartSqlLatestGeneration.AppendLine(@"	ON parts.ID = related_pcads.source_id");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" WHERE related_pcads.source_id IN " + InList);
                // Unreleased parts follow to the newest version. Released parts only follow
                // versions with the same major revision as the linked one.
                GetRelatedPartSqlLatestGeneration.AppendLine(@"	AND ((parts.IS_RELEASED = 0) OR ((parts.IS_RELEASED = 1) AND (related_cads.MAJOR_REV = direct_cads.MAJOR_REV)))");
                GetRelatedPartSqlLatestGeneration.AppendLine(@" GROUP BY related_cads.[CONFIG_ID], related_cads.related_cad_gen, related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID ");

                string DefaultQuery = GetRelatedPartSqlLatestGeneration.ToString();

                ResultItem = InnovatorObj.applySQL(DefaultQuery);
            } else
            {
                WriteLine("ExpandUtil.GetExpandPartCadRelations -> custom implementation ('" + ExpandMethodName + "')");

                // The custom method receives the same parenthesized id list and filter string the
                // SQL would use, under the keys PartIds and FilterPartCadString.
                IDictionary<string, string> inputParameterDictionary = new Dictionary<string, string>();
                inputParameterDictionary.Add("PartIds", InList);
                inputParameterDictionary.Add("FilterPartCadString", FilterPartCadStructureTypeString);

                // Failures are logged, not rethrown. ResultItem stays null if the call throws, and
                // keeps the returned item if only CheckItem throws.
                try
                {
                    PdmNodeUtil pdmNodeUtilObj = new PdmNodeUtil();
                    ResultItem = pdmNodeUtilObj.CallCustomServerMethodWithInputDict(InnovatorObj, _PdmSessionInfoObj, _PdmSessionInfoObj.GetLogObj(), _ArasUtilObj, ExpandMethodName, inputParameterDictionary);
                    _ArasUtilObj.CheckItem(ResultItem);
                }
                catch (Exception ex)
                {
                    WriteLine("ExpandUtil.GetExpandPartCadRelations -> caught error while trying to call '" + ExpandMethodName + "': '" + ex.Message + "'");
                    WriteLine(ex.StackTrace);
                }
            }

            return ResultItem;
        }

        /// <summary>
        /// Resolves parts to CAD versions and returns one ExpandedModel per (expanded CAD, part)
        /// pair. It groups part ids by expanded_id, loads all those CAD items in one set-based
        /// request and, unless ExpandOnlyCad, also loads the parts and Part CAD relations. An empty
        /// query result yields an empty list. Each stage is timed through TimeTrace.
        /// </summary>
        public IList<ExpandedModel> GetExpandPartCadRelationsWithCAD(Innovator InnovatorObj,
            PdmSessionInfo PdmSessionInfoObj,
            ICollection<string> PartIds,
            bool ExpandOnlyCad,
            bool IgnoreRepType,
            HashSet<string> SelectedRepTypes = null)
        {
            if (_PdmSessionInfoObj == null && PdmSessionInfoObj != null)
            {
                _PdmSessionInfoObj = PdmSessionInfoObj;
            }

            var ret = new List<ExpandedModel>();
            using (TimeTrace t = new TimeTrace("ExpandUtil.GetExpandPartCadRelationsWithCAD", _PdmSessionInfoObj, true))
            {
                t.Log("start");
                // CAD items by id, part items by id, and Part CAD relations keyed by expanded CAD
                // id. The last two are filled only when ExpandOnlyCad is false.
                IDictionary<string, Item> CadIdToCadHashtable = new Dictionary<string, Item>();
                IDictionary<string, Item> RelatedPartIdToRelatedPartHashtable = new Dictionary<string, Item>();
                IDictionary<string, Item> PartCadIdToPartCadHashtable = new Dictionary<string, Item>();

                Item CadPartRelations = GetExpandPartCadRelations(InnovatorObj, PdmSessionInfoObj, PartIds, IgnoreRepType, SelectedRepTypes);
                t.Log("after GetExpandPartCadRelations");

                if (CadPartRelations.getItemCount() > 0)
                {
                    IDictionary<string, List<string>> ExpandedIdToPart = new Dictionary<string, List<string>>();
                    IDictionary<string, string> PartCadIdToExpandedIdHashtable = new Dictionary<string, string>();

                    WriteLine("ExpandUtil.GetExpandPartCadRelationsWithCAD -> first three retrieved items");

                    for (int i = 0; i < CadPartRelations.getItemCount(); i++)
                    {
                        Item OneLevelExpandItem = CadPartRelations.getItemByIndex(i);

                        // log some values to logfile
                        if(i < 3)
                        {
                            WriteLine("ExpandUtil.GetExpandPartCadRelationsWithCAD -> CurrentItem (" + (i + 1) + "/" + CadPartRelations.getItemCount() + "):'" + OneLevelExpandItem.node.OuterXml + "'");
                        }

                        string ConfiguredRelatedId = OneLevelExpandItem.getProperty("expanded_id");
                        // One expanded CAD can serve several parts, so each key maps to a list of
                        // part ids in row order.
                        if (ExpandedIdToPart.ContainsKey(ConfiguredRelatedId))
                        {
                            ExpandedIdToPart[ConfiguredRelatedId].Add(OneLevelExpandItem.getProperty("source_id"));
                        }
                        else
                        {
                            ExpandedIdToPart.Add(ConfiguredRelatedId, new List<string>(new[] { OneLevelExpandItem.getProperty("source_id") }) );
                        }
                        // Relation id to expanded id, which is later used to key Part CAD items by
                        // CAD. Add requires every relation id to appear only once.
                        if (!ExpandOnlyCad)
                        {
                            PartCadIdToExpandedIdHashtable.Add(OneLevelExpandItem.getID(), OneLevelExpandItem.getProperty("expanded_id"));
                        }
                    }

                    t.Log("after iterating through retrieved items");

                    // get all cad items to the expanded ids
                    string CadPdmAttrsToRetrieve = _PdmSessionInfoObj.GetPdmAttrsToRetrieve(PdmSessionInfoObj.GetCadFileType(), true);
                    WriteLine("PdmAttrsToRetrieve:'" + CadPdmAttrsToRetrieve + "'");
                    // One request for all distinct expanded CAD ids, restricted to the configured
                    // CAD attributes.
                    Item CadResults = _ArasUtilObj.GetItemsSetBasedById(InnovatorObj, PdmSessionInfoObj.GetCadFileType(), ExpandedIdToPart.Keys, CadPdmAttrsToRetrieve);
                    t.Log("after 'GetItemsSetBasedById'");

                    // fill up the cad-id to cad-item hashtable
                    XPathNodeIterator xpi2 = CadResults.dom.CreateNavigator().Select(".//Result/Item[@type='CAD']");
                    while (xpi2.Count > 0 && xpi2.MoveNext())
                    {
                        Item itm2 = null;
                        _ArasUtilObj.LoadXmlToItem(xpi2.Current.OuterXml, InnovatorObj, ref itm2);

                        string Id = itm2.getID();
                        if (ExpandedIdToPart.ContainsKey(Id))
                        {
                            CadIdToCadHashtable.Add(Id, itm2);
                        }
                    }
                    t.Log("after filling up 'CadIdToCadHashtable'");

                    if (!ExpandOnlyCad)
                    {
                        // Part-Part-CAD expansion: expand the related part
                        // and the part cad id to part cad item hashtable
                        HashSet<string> RelatedPartIdHashSet = new HashSet<string>();

                        // The parts that produced at least one row, each included once.
                        foreach (List<string> listIds in ExpandedIdToPart.Values)
                        {
                            RelatedPartIdHashSet.UnionWith(listIds);
                        }

                        // now get the Parts
                        Item RelatedPartItem = _ArasUtilObj.GetItemsSetBasedById(InnovatorObj, PdmSessionInfoObj.GetArasBomObjectType(), RelatedPartIdHashSet);
                        // This XPath matches the literal type 'Part', and the one below matches
                        // 'Part CAD'.
                        XPathNodeIterator xpi = RelatedPartItem.dom.CreateNavigator().Select(".//Result/Item[@type='Part']");
                        while (xpi.Count > 0 && xpi.MoveNext())
                        {
                            Item itm = null;
                            _ArasUtilObj.LoadXmlToItem(xpi.Current.OuterXml, InnovatorObj, ref itm);

                            string Id = itm.getID();
                            if (!_ArasUtilObj.IsNullOrEmpty(Id))
                            {
                                RelatedPartIdToRelatedPartHashtable.Add(Id, itm);
                            }
                        }
                        
                        // get all partcad relations to have product/partcad/partcad
                        ICollection<string> PartCadIds = PartCadIdToExpandedIdHashtable.Keys;
                        Item PartCadResults = _ArasUtilObj.GetItemsSetBasedById(InnovatorObj, PdmSessionInfoObj.GetPartToCadDocRelation(), PartCadIds);

                        // now fill up the 'PartCadIdToPartCadHashtable' with 'part cad item' keyed by the 'Expanded Id'
                        xpi = PartCadResults.dom.CreateNavigator().Select(".//Result/Item[@type='Part CAD']");
                        while (xpi.Count > 0 && xpi.MoveNext())
                        {
                            Item itm = null;
                            _ArasUtilObj.LoadXmlToItem(xpi.Current.OuterXml, InnovatorObj, ref itm);

                            // just store part cad relations which are result of a set base search
                            if (PartCadIdToExpandedIdHashtable.ContainsKey(itm.getID()))
                            {
                                string ExpandedId = PartCadIdToExpandedIdHashtable[itm.getID()];
                                if (!_ArasUtilObj.IsNullOrEmpty(ExpandedId))
                                {
                                    PartCadIdToPartCadHashtable[ExpandedId] = itm;
                                }
                            }
                        }
                    } // end of expand only cad block

                    t.Log("after '!ExpandOnlyCad' block");
                    // now fill up the list to return
                    foreach (KeyValuePair<string, Item> RelatedCadItems in CadIdToCadHashtable)
                    {
                        string RelatedCad = RelatedCadItems.Key;
                        Item RelatedCadItem = RelatedCadItems.Value;

                        Item RelatedPart = null;
                        Item PartCadItem = null;

                        // this info is just retrieved in not-expand-only-cad mode
                        if (PartCadIdToPartCadHashtable.ContainsKey(RelatedCad))
                        {
                            PartCadItem = PartCadIdToPartCadHashtable[RelatedCad];
                        }

                        // create for every related part an own entry
                        // in expand several cad to parts a part can be represented several times
                        foreach (string RelatedPartId in ExpandedIdToPart[RelatedCad])
                        {
                            // this info is just retrieved in not-expand-only-cad mode
                            if (RelatedPartIdToRelatedPartHashtable.ContainsKey(RelatedPartId))
                            {
                                RelatedPart = RelatedPartIdToRelatedPartHashtable[RelatedPartId];
                            }

                            // save to list
                            ret.Add(new ExpandedModel(RelatedPartId, RelatedCadItem, RelatedPart, PartCadItem));
                        }
                    }
                    t.Log("after filling up the list to return");
                }
                t.Log("end");
            }
            return ret;
        }

        /// <summary>
        /// Loads the named Filter Condition Set and turns its '+'-separated condition string into
        /// an OR of effectivity tests on alias eff. "#n" tokens test an option range containing n;
        /// other tokens test an option name. Example: "Red+#5" becomes ((eff.[BOM_EFF_TYPE] =
        /// 'option' AND eff.[BOM_EFF_OPTION] = 'Red') OR (eff.[BOM_EFF_TYPE] = 'option range' AND
        /// (5 BETWEEN eff.[RANGE_FROM] AND eff.[RANGE_TO]))).
        /// </summary>
        private void buildSqlEffictivityWhere(Innovator innovator, string resolution, out string whereClause)
        {
            string conditionString = null;

            Item filterCondition = innovator.newItem("Filter Condition Set", "get");
            filterCondition.setProperty("condition_set_name", resolution);
            filterCondition = filterCondition.apply();
            _ArasUtilObj.CheckItem(filterCondition);

            conditionString = filterCondition.getProperty("condition_set_string");
            // A set without a condition string stops here with a PwbException, before any parsing.
            if (conditionString == null)
            {
                throw new PwbException("Filter condition for '{0}' could not be found.", resolution);
            }

            try
            {
                string[] tokens = conditionString.Split(new char[] { '+' });

                if (0 == tokens.Length)
                {
                    whereClause = string.Empty;    
                }
                else
                {
                    whereClause = "(";
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        if (tokens[i].StartsWith("#"))
                        {
                            int val;
                            // Only an integer after '#' is accepted; for example "#x" throws.
                            if (int.TryParse(tokens[i].Substring(1), out val))
                            {
                                whereClause += string.Format("(eff.[BOM_EFF_TYPE] = 'option range' AND ({0} BETWEEN eff.[RANGE_FROM] AND eff.[RANGE_TO]))", val);
                            }
                            else
                            {
                                throw new PwbException("Invalid option range parameter '{0}' in '{1}' = '{2}'", tokens[i], resolution, conditionString);
                            }
                        }
                        else
                        {
                            whereClause += string.Format("(eff.[BOM_EFF_TYPE] = 'option' AND eff.[BOM_EFF_OPTION] = '{0}')", EscapeSqlLiteral(tokens[i]));
                        }

                        // The OR separator is added between tokens but not after the last one.
                        if (i + 1 < tokens.Length)
                        {
                            whereClause += " OR ";
                        }
                    }
                    whereClause += ")";
                }
            }
            catch (Exception e)
            {
                // Every parsing failure, including the invalid range above, is rethrown as one
                // PwbException carrying the set name, the condition string and the inner
                // exception.
                throw new PwbException(string.Format("Erroneous filter condition '{0}'='{1}'.", resolution, conditionString), e);
            }
        }

        /// <summary>
        /// Returns the PART_BOM rows (ID, RELATED_ID) under the given parents that are valid for
        /// the resolution. The where clause must be built before the SQL because it is embedded in
        /// two places.
        /// </summary>
        public Item LeftToRightExpandVariantPartCadRelations(Innovator innovator, IList<string> SourceIds, string SourceType, string RelationClass, string RelationClassification, string resolution)
        {
            WriteLine("ExpandUtil.LeftToRightExpandVariantPartCadRelations -> resolution:'" + resolution + "'");
            string InList = GenerateInListString(SourceIds);

            string whereClause;
            buildSqlEffictivityWhere(innovator, resolution, out whereClause);

            string SqlUnionOperator = @"
UNION
";

            // Union of three cases: BOM lines with no effectivity at all, lines with a single
            // effectivity matching the clause, and lines with an expression whose every operand
            // matches. The last case takes operators with any operand and removes, via EXCEPT,
            // those with an operand failing NOT clause. UNION also drops duplicate rows.
            string VariantEffectivityPartBomSql =
@" 
  SELECT bom.[ID], bom.[RELATED_ID] 
  FROM innovator.[PART_BOM] bom 
  WHERE bom.[SOURCE_ID] IN " + InList + @" 
  AND NOT EXISTS (SELECT seff.[SOURCE_ID] FROM innovator.[SINGLE_EFFECTIVITY] seff WHERE seff.[SOURCE_ID] = bom.[ID])
  AND NOT EXISTS (SELECT exeff.[SOURCE_ID] FROM innovator.[EXPRESSION_EFFECTIVITY] exeff WHERE exeff.[SOURCE_ID] = bom.[ID])
  GROUP BY bom.[ID], bom.[RELATED_ID] " +
SqlUnionOperator +
@" 
  SELECT bom.[ID], bom.[RELATED_ID] 
  FROM 
    innovator.[PART_BOM] bom 
    INNER JOIN innovator.[SINGLE_EFFECTIVITY] seff ON seff.[SOURCE_ID] = bom.[ID] 
    INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = seff.[RELATED_ID] 
  WHERE bom.[SOURCE_ID] IN " + InList + @" AND " + whereClause + @" 
  GROUP BY bom.[ID], bom.[RELATED_ID] " +
SqlUnionOperator +
@" 
  ( 
    SELECT bom.[ID], bom.[RELATED_ID] 
    FROM 
      innovator.[PART_BOM] bom 
      INNER JOIN innovator.[EXPRESSION_EFFECTIVITY] exeff ON exeff.[SOURCE_ID] = bom.[ID] 
      INNER JOIN innovator.[BOM_EFFECTIVITY_OPERATOR] effop ON effop.[ID] = exeff.[RELATED_ID] 
    WHERE 
	  bom.[SOURCE_ID] IN " + InList + @"
      AND effop.[ID] IN
      (
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        GROUP BY op.[ID] 
      EXCEPT
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        WHERE NOT " + whereClause + @" 
        GROUP BY op.[ID] 
      )
    GROUP BY bom.[ID], bom.[RELATED_ID] 
  ) ";

            return innovator.applySQL(VariantEffectivityPartBomSql);
        }

        /// <summary>
        /// Mirror of the left-to-right query: it filters on RELATED_ID and returns SOURCE_ID, so it
        /// lists parents of the given parts under the same effectivity rules. A failing condition
        /// lookup throws before the log line below is written.
        /// </summary>
        public Item RightToLeftExpandVariantPartCadRelations(Innovator innovator, IList<string> SourceIds, string SourceType, string RelationClass, string RelationClassification, string resolution)
        {
            string InList = GenerateInListString(SourceIds);

            string whereClause;
            buildSqlEffictivityWhere(innovator, resolution, out whereClause);
            WriteLine("ExpandUtil.RightToLeftExpandVariantPartCadRelations -> resolution:'" + resolution + "'");

            string VariantEffectivityPartBomSql =
@" 
  SELECT bom.[ID], bom.[SOURCE_ID] 
  FROM innovator.[PART_BOM] bom 
  WHERE bom.[RELATED_ID] IN " + InList + @" 
  AND NOT EXISTS (SELECT seff.[SOURCE_ID] FROM innovator.[SINGLE_EFFECTIVITY] seff WHERE seff.[SOURCE_ID] = bom.[ID])
  AND NOT EXISTS (SELECT exeff.[SOURCE_ID] FROM innovator.[EXPRESSION_EFFECTIVITY] exeff WHERE exeff.[SOURCE_ID] = bom.[ID])
  GROUP BY bom.[ID], bom.[SOURCE_ID] 
UNION 
  SELECT bom.[ID], bom.[SOURCE_ID] 
  FROM 
    innovator.[PART_BOM] bom 
    INNER JOIN innovator.[SINGLE_EFFECTIVITY] seff ON seff.[SOURCE_ID] = bom.[ID] 
    INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = seff.[RELATED_ID] 
  WHERE bom.[RELATED_ID] IN " + InList + @" AND " + whereClause + @" 
  GROUP BY bom.[ID], bom.[SOURCE_ID] 
UNION 
  ( 
    SELECT bom.[ID], bom.[SOURCE_ID] 
    FROM 
      innovator.[PART_BOM] bom 
      INNER JOIN innovator.[EXPRESSION_EFFECTIVITY] exeff ON exeff.[SOURCE_ID] = bom.[ID] 
      INNER JOIN innovator.[BOM_EFFECTIVITY_OPERATOR] effop ON effop.[ID] = exeff.[RELATED_ID] 
    WHERE 
	  bom.[RELATED_ID] IN " + InList + @"
      AND effop.[ID] IN
      (
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        GROUP BY op.[ID] 
      EXCEPT
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        WHERE NOT " + whereClause + @" 
        GROUP BY op.[ID] 
      )
    GROUP BY bom.[ID], bom.[SOURCE_ID] 
  ) ";

            return innovator.applySQL(VariantEffectivityPartBomSql);
        }

        /// <summary>
        /// Dispatches on the literal source type "CAD" or "Part" and picks each select list from
        /// SelectAttrs. Keys missing from SelectAttrs leave that select null. Any other source type
        /// returns null without a request.
        /// </summary>
        public Item GetItemRepeatConfig(
            Innovator InnovatorObj,
            string SourceItemId,
            string SourceItemType,
            string RelationType,
            string RelationClassification,
            string ConfigurationName,
            IDictionary<string, string> SelectAttrs)
        {
            Item ResultItem = null;

            if (SourceItemType == "CAD")
            {
                string SelectCad = null;
                SelectAttrs.TryGetValue("CAD", out SelectCad);
                string SelectCadStructure = null;
                // The structure select is keyed by the RelationType passed in, while the CAD and
                // CAD Instance selects use fixed keys.
                SelectAttrs.TryGetValue(RelationType, out SelectCadStructure);
                string SelectCadInstance = null;
                SelectAttrs.TryGetValue("CAD Instance", out SelectCadInstance);

                ResultItem = GetCadItemRepeatConfig(
                    InnovatorObj,
                    SourceItemId,
                    RelationType,
                    RelationClassification,
                    SelectCad,
                    SelectCadStructure,
                    SelectCadInstance,
                    ConfigurationName);
            }
            else if (SourceItemType == "Part")
            {
                string SelectPart = null;
                SelectAttrs.TryGetValue("Part", out SelectPart);
                string SelectPartBom = null;
                SelectAttrs.TryGetValue("Part BOM", out SelectPartBom);
                string SelectBomInstance = null;
                SelectAttrs.TryGetValue("BOM Instance", out SelectBomInstance);
                string SelectPartCad = null;
                SelectAttrs.TryGetValue("Part CAD", out SelectPartCad);
                string SelectCad = null;
                SelectAttrs.TryGetValue("CAD", out SelectCad);

                ResultItem = GetPartItemRepeatConfig(
                    InnovatorObj,
                    SourceItemId,
                    SelectPart,
                    SelectPartBom,
                    SelectBomInstance,
                    SelectPartCad,
                    SelectCad);
            }

            return ResultItem;
        }

        /// <summary>
        /// Sends a recursive structure request rooted at a CAD item. Without a classification it
        /// uses GetItemRepeatConfig over RelationType, repeating along related_id with CAD Instance
        /// children. With one, it filters the structure by classification and lets the session
        /// choose the top action and relationship action. Null select values format as empty
        /// strings.
        /// </summary>
        Item GetCadItemRepeatConfig(Innovator InnovatorObj,
            string RootItemId,
            string RelationType,
            string RelationClassification,
            string SelectCad,
            string SelectCadStructure,
            string SelectCadInstance,
            string Resolution)
        {
            string Aml = null;
            if (string.IsNullOrEmpty(RelationClassification)) { 
                Aml = string.Format("\r\n<AML>" +
                    "\r\n <Item type='CAD' id='{0}' action='GetItemRepeatConfig' select='{1}' resolution ='{2}'>" +
                    "\r\n  <Relationships>" +
                    "\r\n   <Item type='{5}' action='get' select='{3}' repeatProp='related_id' repeatTimes='0'>" +
                    "\r\n    <Relationships>" +
                    "\r\n     <Item type='CAD Instance' action='get' select='{4}'>" +
                    "\r\n     </Item>" +
                    "\r\n    </Relationships>" +
                    "\r\n   </Item>" +
                    "\r\n  </Relationships>" +
                    "\r\n </Item>" +
                    "\r\n</AML>\r\n",
                    RootItemId,
                    SelectCad,
                    Resolution,
                    SelectCadStructure,
                    SelectCadInstance,
                    RelationType);
            } else {
                // Defaults: top action GetItemRepeatConfig, relationship action
                // PE_GetResolvedStructure. Level Three switches both to
                // PWBPE_GetResolvedStructure. A configured override then replaces only the top
                // action.
                string ActionName = "GetItemRepeatConfig";
                string ExpandCadMethodName = "PE_GetResolvedStructure";
                if (_PdmSessionInfoObj != null)
                {
                    if (_PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.Three)
                    {
                        ActionName = ExpandCadMethodName = "PWBPE_GetResolvedStructure";
                    }
                    //necessary to filter pictures and external 3D-rep-types
                    string ExpandCadMethodOverrideName = _PdmSessionInfoObj.ExpandCadStrucAction();
                    if (!_ArasUtilObj.IsNullOrEmpty(ExpandCadMethodOverrideName))
                    {
                        _PdmSessionInfoObj.GetLogObj().WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> overriding action ('" + ActionName + "' -> '" + ExpandCadMethodOverrideName + "')", true);
                        ActionName = ExpandCadMethodOverrideName;
                    }
                }

                // Placeholders: {0} root id, {1} CAD select (used for both the root and related
                // CAD), {2} resolution, {3} structure select, {4} instance select, {5} relation
                // type, {6} classification, {7} relationship action, {8} top action.
                Aml = string.Format("\r\n<AML>" +
                    "\r\n\t<Item type='CAD' id='{0}' action='{8}' select='{1}' resolution ='{2}'>" +
                    "\r\n\t<Relationships>" +
                    "\r\n\t<Item type='{5}' action='{7}' select='{3}' repeatProp='related_id' repeatTimes='0'>" +
                    "\r\n\t\t<classification condition='eq'>{6}</classification>" +
                    "\r\n\t\t<related_id select='{1}'>" +
                    "\r\n\t\t\t<Item type='CAD' action='get'></Item>" +
                    "\r\n\t\t</related_id>" +
                    "\r\n\t\t<Relationships>" +
                    "\r\n\t\t\t<Item type='CAD Instance' action='get' select='{4}'>" +
                    "\r\n\t\t\t</Item>" +
                    "\r\n\t\t</Relationships>" +
                    "\r\n\t</Item>" +
                    "\r\n\t</Relationships>" +
                    "\r\n\t</Item>" +
                    "\r\n</AML>\r\n",
                   RootItemId,
                   SelectCad,
                   Resolution,
                   SelectCadStructure,
                   SelectCadInstance,
                   RelationType,
                   RelationClassification,
                   ExpandCadMethodName,
                   ActionName);
            }
            return InnovatorObj.applyAML(Aml);
        }

        /// <summary>
        /// Requests a Part tree in one call: Part BOM repeated along related_id with BOM Instance
        /// children, plus each Part CAD with its related CAD. Unlike the CAD variant, no resolution
        /// attribute is sent.
        /// </summary>
        Item GetPartItemRepeatConfig(Innovator InnovatorObj,
            string RootItemId,
            string SelectPart,
            string SelectPartBom,
            string SelectBomInstance,
            string SelectPartCad,
            string SelectCad)
        {
            string Aml = string.Format("\r\n<AML>" +
                "\r\n <Item type='Part' id='{0}' action='GetItemRepeatConfig' select='{1}'>" +
                "\r\n  <Relationships>" +
                "\r\n   <Item type='Part BOM' select='{2}' repeatProp='related_id' repeatTimes='0'>" +
                "\r\n    <Relationships>" +
                "\r\n     <Item type='BOM Instance' action='get' select='{3}'>" +
                "\r\n     </Item>" +
                "\r\n    </Relationships>" +
                "\r\n   </Item>" +
                "\r\n   <Item type='Part CAD' select='{4}'>" +
                "\r\n    <related_id>" +
                "\r\n     <Item type='CAD' action='get' select='{5}'>" +
                "\r\n     </Item>" +
                "\r\n    </related_id>" +
                "\r\n   </Item>" +
                "\r\n  </Relationships>" +
                "\r\n </Item>" +
                "\r\n</AML>\r\n",
                RootItemId,
                SelectPart,
                SelectPartBom,
                SelectBomInstance,
                SelectPartCad,
                SelectCad);

            return InnovatorObj.applyAML(Aml);
        }

        /// <summary>
        /// Wraps expand results into PDM nodes. It first builds one PdmObject per object item,
        /// keyed by item id, then one PdmRelation per relation item that links the already built
        /// end objects. Both ends of every relation must be among the object items, and duplicate
        /// object ids make Add throw. The session must be set, since its log and Innovator instance
        /// are used.
        /// </summary>
        public void GetPdmNodes(Dictionary<string, ExpandResult.Obj> ObjItemDict,
            Dictionary<string, ExpandResult.Rel> RelItemDict,
            out List<PdmObject> PdmObjList,
            out List<PdmRelation> PdmRelList)
        {
            PdmObjList = new List<PdmObject>();
            PdmRelList = new List<PdmRelation>();

            TempFileWriter Log = _PdmSessionInfoObj.GetLogObj();

            Dictionary<string, PdmObject> TmpPdmObjects = new Dictionary<string, PdmObject>();
            foreach (var ObjItemKvp in ObjItemDict)
            {
                Item Item = ObjItemKvp.Value.GetItem();
                TmpPdmObjects.Add(Item.getID(), new PdmObject(_PdmSessionInfoObj.GetInnovatorObj(), _PdmSessionInfoObj, ref Item, ref Log));
            }

            foreach (var RelItemKvp in RelItemDict)
            {
                Item RelItemItem = RelItemKvp.Value.RelItem;

                PdmObject LeftPdmObject = TmpPdmObjects[RelItemKvp.Value.LeftObjItem.getID()];
                PdmObject RightPdmObject = TmpPdmObjects[RelItemKvp.Value.RightObjItem.getID()];

                PdmRelList.Add(new PdmRelation(_PdmSessionInfoObj.GetInnovatorObj(), _PdmSessionInfoObj, LeftPdmObject, RelItemItem, RightPdmObject, true, ref Log));
            }

            // Objects are listed after all relations exist, in dictionary enumeration order.
            foreach (var TmpPdmObjKvp in TmpPdmObjects)
            {
                PdmObjList.Add(TmpPdmObjKvp.Value);
            }
        }

        /// <summary>
        /// Left to right, resolves one part to its CAD rows through the SQL expansion with rep
        /// types ignored. Right to left, it calls PE_GetRelatedParts with resolution 'Standard' and
        /// keeps only relations whose related item shares the source item's config_id. An empty
        /// server result, any exception, a null result or an error item all return null.
        /// </summary>
        public Item ExpandPartCadRelation(string SourceId, string SourceType, string RelationClass, bool IsLeftToRight)
        {
            Item ResultItem;
            if (IsLeftToRight)
            {
                List<string> SourceIdList = new List<string>();
                SourceIdList.Add(SourceId);
                ResultItem = GetExpandPartCadRelations(_PdmSessionInfoObj.GetInnovatorObj(), SourceIdList);
            }
            else
            {
                string AMLRequest = "<AML><Item type='" + SourceType + "' id='" + SourceId + "' action='PE_GetRelatedParts' resolution='Standard' ><Relationships><Item type='" + RelationClass + "'><source_id><Item type='Part' /></source_id></Item></Relationships></Item></AML>";
                try
                {
                    _PdmSessionInfoObj.Log("ExpandUtil.ExpandPartCadRelation -> AMLRequest:", 1);
                    _PdmSessionInfoObj.Log(AMLRequest, 1);
                    Item Response = _PdmSessionInfoObj.GetInnovatorObj().applyAML(AMLRequest);
                    // An error with code "0" means nothing was found and returns null at once;
                    // other errors continue into the filtering below.
                    if (Response.isError() && Response.getErrorCode() == "0")
                    {
                        return null;
                    }

                    Item SourceItem = _PdmSessionInfoObj.GetInnovatorObj().getItemById(SourceType, SourceId);
                    // Narrows the response to the relationship Items nested under the returned
                    // item.
                    Response = Response.getItemsByXPath("//Item/Relationships/Item");
                    string SourceConfigIdValue = SourceItem.getProperty("config_id");
                    _PdmSessionInfoObj.Log("ExpandUtil.ExpandPartCadRelation -> IsLeftToRight:'" + IsLeftToRight.ToString() + "' -> SourceId:'" + SourceId + "', SourceType:'" + SourceType + "', SourceConfigIdValue:'" + SourceConfigIdValue + "'", 1);

                    // keep only relations whose related object belongs to the same configuration as the source
                    ResultItem = _PdmSessionInfoObj.GetInnovatorObj().newItem();
                    // The new item starts without a node of its own, so only the relations
                    // appended below make up the result.
                    ResultItem.node = null;
                    foreach (Item RelationItem in _ArasUtilObj.GetResultItemList(Response))
                    {
                        Item RelatedObjectItem = RelationItem.getPropertyItem("related_id");
                        if (RelatedObjectItem != null)
                        {
                            // One extra get per relation to read the related item's config_id.
                            RelatedObjectItem = RelatedObjectItem.apply("get");
                            string RelatedConfigId = RelatedObjectItem.getProperty("config_id");
                            _PdmSessionInfoObj.Log("ExpandUtil.ExpandPartCadRelation -> CurrentId:'" + RelatedObjectItem.getID() + "', CurrentRelatedObjectItemConfigId:'" + RelatedConfigId + "'", 1);
                            if (RelatedConfigId == SourceConfigIdValue)
                            {
                                ResultItem.appendItem(RelationItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _PdmSessionInfoObj.GetLogObj().WriteLine("ExpandUtil.ExpandPartCadRelation -> Exception: '{0}'", new object[] { ex.Message });
                    _PdmSessionInfoObj.GetLogObj().WriteLine("ExpandUtil.ExpandPartCadRelation -> Stack Trace: {0}", new object[] { ex.StackTrace });
                    return null;
                }
            }

            // Reached with null when the left-to-right expansion produced no item, for example
            // after a custom method failure.
            if (ResultItem == null)
            {
                _PdmSessionInfoObj.Log("ExpandUtil.ExpandPartCadRelation -> no result!", 1);
                return null;
            }

            if (ResultItem.isError())
            {
                _PdmSessionInfoObj.Log("ExpandUtil.ExpandPartCadRelation -> result: '" + ResultItem.getErrorString() + "'/'" + ResultItem.getErrorDetail() + "'", 1);
                return null;
            }

            return ResultItem;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Aras.IOM;
using System.Xml;
using PwbServerAddin.Base;
using PwbArasCommon;
using System.Xml.XPath;
using CadSync;
using Mappings;

namespace PdmActions
{
    /// <summary>
    /// The root can be set up in three ways: a PdmObject2 root with no classification, a root with
    /// a classification, or a '|'-separated id list with one shared item type and no root object.
    /// The choice matters later. In the id-list case GetRootObject returns null, so
    /// RightToLeftMultiExpand walks rootIds instead of the root, and any method that dereferences
    /// the root object needs one of the other two constructors.
    /// </summary>
    internal class PdmTreeExpander
    {
        /// <summary>
        /// Upper bound on the number of cached objects while LeftToRightMultiExpand drains its
        /// pending-id set. At the default of 0 that loop never stops early; for example, with 500
        /// set and 520 objects cached, the loop breaks and leaves the remaining ids unexpanded.
        /// </summary>
        private int pdmTreeMinNumberOfAlreadyExpandedObjects = 0;
        protected readonly Innovator innovator;
        protected readonly PdmSessionInfo settings;
        protected readonly ArasUtil arasUtil;
        protected readonly ExpandUtil expandUtil;
        protected readonly PdmObject2 rootObject;
        /// <summary>
        /// Optional classification of the root. When set, QueryCadStructureByIdListStr restricts
        /// every related CAD item to the subclass that PdmNodeUtil.GetSubClass derives from it.
        /// </summary>
        protected readonly string rootClassification;
        /// <summary>
        /// Read and written through GetSourceType and SetSourceType. AppendToXmlCore adds the root
        /// object to its output list only when this value is empty or differs from the design table
        /// relation type.
        /// </summary>
        private string _ExpandForRel = null;
        /// <summary>
        /// Set by Expand from its direction, forced true by LeftToRightMultiExpand, and settable
        /// through SetExpanding. AppendToXml marks every relation read-only while this is false,
        /// and AppendToXmlCore uses it to gate version alignment and part prefetching.
        /// </summary>
        protected bool isExpanding = false;
        protected TempFileWriter logWriter;
        /// <summary>
        /// When true, an expansion that yields nothing appends a line to the caller's
        /// whatWentWrongSoFar text; callers that expect empty results can switch it off with
        /// SetReportEmptyResults.
        /// </summary>
        protected bool reportEmptyResults = true;

        /// <summary>
        /// Runs the main root-object constructor with a null classification first, then builds
        /// arasUtil and expandUtil again. After this body runs, expandUtil is the instance built
        /// from the ArasUtil rather than the one built from the session info.
        /// </summary>
        public PdmTreeExpander(Innovator Innovator, PdmSessionInfo SessionInfo, PdmObject2 Root, ref TempFileWriter _TempFileWriter) : this(Innovator, SessionInfo, Root, null, ref _TempFileWriter)
        {
            arasUtil = new ArasUtil(SessionInfo);
            expandUtil = new ExpandUtil(arasUtil);
        }

        /// <summary>
        /// A value of -1 means no level limit. LeftToRightMultiExpand treats any value above 0 as a
        /// limit and passes value + 1 levels to BomExpander, so a setting of 2 becomes 3.
        /// </summary>
        private int numberOfLevels = -1;
        /// <summary>
        /// Every relation created by the expand paths, keyed by the relation item's id.
        /// SetRelations replaces the whole dictionary, so later expansions write straight into a
        /// caller-supplied map.
        /// </summary>
        protected IDictionary<string, PdmRelation> relations = new Dictionary<string, PdmRelation>();
        /// <summary>
        /// Every related object seen so far, keyed by item id. The source objects of
        /// HandleMultiExpandResult and CreateRelation are not added here; only targets, and the
        /// items collected by CollectCadStructureAsSavedIds, are added.
        /// </summary>
        protected IDictionary<string, PdmObject2> objects = new Dictionary<string, PdmObject2>();
        /// <summary>
        /// Relations grouped by their target item id. Each group collects every relation that
        /// points at that target. Expand and the variant path of LeftToRightMultiExpand report
        /// success by checking whether this map is non-empty.
        /// </summary>
        protected readonly IDictionary<string, PdmRelationGroup> expandedRelations = new Dictionary<string, PdmRelationGroup>();
        /// <summary>
        /// Relations grouped by their source item id. The presence of a key means that source has
        /// been expanded: ContainsSource checks it to skip re-expansion and to detect cycles, and
        /// AddDuplicateSupersededObject can insert an empty group to block a superseded item from
        /// expanding.
        /// </summary>
        protected readonly IDictionary<string, PdmRelationGroup> containedRelations = new Dictionary<string, PdmRelationGroup>();
        /// <summary>
        /// Design-table relations grouped by source id. They are kept apart from
        /// containedRelations, so ContainsSource only consults this map when asked about the design
        /// table relation type. ClearCaches leaves it untouched.
        /// </summary>
        protected readonly IDictionary<string, PdmRelationGroup> variantRelations = new Dictionary<string, PdmRelationGroup>();
        /// <summary>
        /// Filled by the id-list constructor. It seeds the pending-id set of LeftToRightMultiExpand
        /// and is iterated by RightToLeftMultiExpand and LeftToRightExpandAllRoots when there is no
        /// root object.
        /// </summary>
        protected HashSet<string> rootIds = new HashSet<string>();

        protected string auxText = "";
        /// <summary>
        /// Item type assumed for every id in rootIds; it is used when expanding right to left from
        /// those ids and is passed to the version-merging step in AppendToXmlCore.
        /// </summary>
        protected string expandRootType = "";

        /// <summary>
        /// Main constructor for a single root object. expandUtil is assigned twice here, and the
        /// instance built from SessionInfo at the end is the one the expander keeps.
        /// </summary>
        public PdmTreeExpander(Innovator Innovator, PdmSessionInfo SessionInfo, PdmObject2 Root, string RootClassification, ref TempFileWriter _TempFileWriter)
        {
            innovator = Innovator;
            settings = SessionInfo;
            arasUtil = new ArasUtil(SessionInfo);
            expandUtil = new ExpandUtil(arasUtil);
            rootClassification = RootClassification;
            rootObject = Root;
            logWriter = _TempFileWriter;
            reportEmptyResults = true;
            expandUtil = new ExpandUtil(SessionInfo);
        }

        /// <summary>
        /// Builds an expander with no root object: rootObject stays null and the roots come from
        /// RootIdListStr instead. Methods that read the root object's item (Expand, the
        /// right-to-left part query, GetMissingObjectsErrorMessage, AppendToXmlCore with
        /// appendRoot) need a root object and are not meant for this mode.
        /// </summary>
        public PdmTreeExpander(Innovator Innovator, PdmSessionInfo SessionInfo, string RootIdListStr, string ExpandRootType, string RootClassification, ref TempFileWriter _TempFileWriter)
        {
            innovator = Innovator;
            settings = SessionInfo;
            arasUtil = new ArasUtil(SessionInfo);
            expandUtil = new ExpandUtil(arasUtil);
            rootClassification = RootClassification;
            logWriter = _TempFileWriter;
            reportEmptyResults = true;

            expandRootType = ExpandRootType;

            logWriter.WriteLine("PdmTree.PdmTree -> RootIdListStr:'" + RootIdListStr + "'", true);

            // Splitting on '|' keeps empty entries, and the HashSet drops repeats. For example,
            // "a|b|a" yields two root ids, while "a||b" yields three, one of them empty.
            string[] RootIdArray = RootIdListStr.Split('|');
            logWriter.WriteLine("RootIdArray.Length:'" + RootIdArray.Length.ToString() + "'", true);

            foreach (string ExpandRootId in RootIdArray)
            {
                logWriter.WriteLine("ExpandRootId:'" + ExpandRootId + "'", true);

                rootIds.Add(ExpandRootId);
            }

            expandUtil = new ExpandUtil(SessionInfo);
        }

        /// <summary>
        /// Empties the object, relation, target-group and source-group caches so the same expander
        /// can run a fresh expansion. variantRelations and rootIds keep their contents.
        /// </summary>
        public void ClearCaches()
        {
            relations.Clear();
            objects.Clear();
            expandedRelations.Clear();
            containedRelations.Clear();
        }

        public void SetReportEmptyResults(bool value)
        {
            reportEmptyResults = value;
        }

        /// <summary>
        /// Returns the live value collection of the relation cache, so a later expansion changes
        /// what an earlier caller sees.
        /// </summary>
        public ICollection<PdmRelation> GetRelations() { return relations.Values; }
        public void SetRelations(IDictionary<string, PdmRelation> _Relations) { this.relations = _Relations; }

        public ICollection<PdmObject2> GetObjects() { return objects.Values; }
        /// <summary>
        /// Replaces the object cache by reference; objects found afterwards are added to the
        /// caller's dictionary.
        /// </summary>
        public void SetObjects(IDictionary<string, PdmObject2> _Objects) { this.objects = _Objects; }

        public IDictionary<string, PdmRelationGroup> GetExpandedRelations() { return expandedRelations; }
        public IDictionary<string, PdmRelationGroup> GetContainedRelations() { return containedRelations; }

        public bool ContainsObject(string id)
        {
            return objects.ContainsKey(id);
        }

        /// <summary>
        /// Returns null for an unknown id rather than throwing.
        /// </summary>
        public PdmObject2 GetObject(string id)
        {
            if (!ContainsObject(id)) return null;
            return objects[id];
        }

        public bool ContainsRelation(string id)
        {
            return relations.ContainsKey(id);
        }

        /// <summary>
        /// Removes one named instance from a relation. The relation leaves the cache only when
        /// PdmRelation reports, through its out flag, that the relation itself was deleted. A null
        /// relation only produces the log line. firstElement and secondElement are not read.
        /// </summary>
        public void RemoveRelation(PdmRelation _PdmRelation, string InstanceName, NeighborhoodElement firstElement, NeighborhoodElement secondElement)
        {
            logWriter.WriteLine("RemoveRelation InstanceName: " + InstanceName, true);
            if (_PdmRelation != null)
            {
                string RelationId = ((PdmNodeBase)_PdmRelation).CurrentItem().getID();
                // Relations whose item type equals the BOM part structure main class remove the
                // instance through RemoveInstanceItem; every other relation type goes through
                // RemoveInstanceItemByName.
                if (((PdmNodeBase)_PdmRelation).CurrentItem().getType() == _PdmRelation.GetSessionInfo().GetBomPartStructMainClass())
                {
                    bool relation_deletion = false;
                    _PdmRelation.RemoveInstanceItem(InstanceName, out relation_deletion);
                    if (relation_deletion)
                    {
                        relations.Remove(RelationId);
                    }
                }
                else
                {
                    bool relation_deletion = false;
                    _PdmRelation.RemoveInstanceItemByName(InstanceName, out relation_deletion);
                    if (relation_deletion)
                    {
                        relations.Remove(RelationId);
                    }
                }
            }
        }

        /// <summary>
        /// Drops the id from the object cache, the relation cache and both groupings at once. All
        /// four are keyed by item ids, so one id can be passed whether it names an object or a
        /// relation. variantRelations is not touched.
        /// </summary>
        public void RemoveObject(string id)
        {
            objects.Remove(id);
            relations.Remove(id);
            expandedRelations.Remove(id);
            containedRelations.Remove(id);
        }

        /// <summary>
        /// Answers whether a source id has already been expanded for the given relation class. The
        /// design table relation type is checked against variantRelations and any other class
        /// against containedRelations. HandleMultiExpandResult and the recursive
        /// RightToLeftMultiExpand use this to stop before expanding an item twice.
        /// </summary>
        public bool ContainsSource(string relationClass, string id)
        {
            if (relationClass == settings.GetDesignTableRelType())
            {
                return variantRelations.ContainsKey(id);
            }
            else
            {
                return containedRelations.ContainsKey(id);
            }
        }

        /// <summary>
        /// True when the id is a source in either grouping, whatever the relation class.
        /// </summary>
        public bool ContainsAnySource(string id)
        {
            return (variantRelations.ContainsKey(id) || containedRelations.ContainsKey(id));
        }

        /// <summary>
        /// Returns the relations registered under this source id in containedRelations, or a new
        /// empty list when the id is unknown, so callers never receive null. Design-table relations
        /// in variantRelations are not included.
        /// </summary>
        public List<PdmRelation> GetRelationsOfSource(string id)
        {
            List<PdmRelation> RelationList = new List<PdmRelation>();
            PdmRelationGroup relationGroup = null;
            if (containedRelations.TryGetValue(id, out relationGroup))
            {
                RelationList = relationGroup.Relations;
            }
            return RelationList;
        }

        /// <summary>
        /// Queries the parents of CAD items: the outer Item carries the PE_GetResolvedParents
        /// action with the id list and a resolution, and asks for relationships of RelationType
        /// whose source is a CAD item. Both server errors and exceptions are logged and turned into
        /// a null return, so callers only need a null check.
        /// </summary>
        private Item QueryCadStructureByIdForTopNodes(string id, string IdType, string RelationType, string Classification, string AlternativeProperty)
        {
            // The resolution falls back to "AsSaved" when IsNullOrEmpty is true for the given
            // value.
            if (arasUtil.IsNullOrEmpty(AlternativeProperty))
            {
                AlternativeProperty = "AsSaved";
            }
            string classificationRestriction_cad;
            // When IsNullOrEmpty is true for the classification, no classification filter is
            // applied.
            if (arasUtil.IsNullOrEmpty(Classification))
            {
                classificationRestriction_cad = "";
            }
            else
            {
                // The classification is escaped because it is placed inside the element text of
                // the AML.
                classificationRestriction_cad = "<classification condition='eq'>" + SecurityElement.Escape(Classification) + "</classification>";
            }

            // Every caller-supplied value that is placed into an attribute (type, idlist,
            // resolution, relationship type) goes through SecurityElement.Escape, so quotes and
            // angle brackets in ids or names cannot break the request.
            string aml = "<AML>" +
                        "<Item type='" + SecurityElement.Escape(IdType) + "' idlist='" + SecurityElement.Escape(id) + "' resolution='" + SecurityElement.Escape(AlternativeProperty) + "' action='PE_GetResolvedParents'>" +
                            "<Relationships>" +
                                "<Item type='" + SecurityElement.Escape(RelationType) + "' action='get'>" +
                                    classificationRestriction_cad +
                                    " <source_id>" +
                                        "  <Item type='CAD' action='get'></Item>" +
                                    "</source_id>" +
                                "</Item>" +
                            "</Relationships>" +
                        "</Item>" +
                        "</AML>";

            try
            {
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> AML:", true);
                logWriter.WriteLine(aml, true);
                // The log lines use the right-to-left expand name because this query serves the
                // right-to-left CAD structure path in ExpandCadStructureSingleLevel.
                Item result = innovator.applyAML(aml);

                // An error result from the server is logged with its string and detail and
                // reported as null, the same as an exception, so callers cannot tell an empty
                // result from a failure.
                if (result.isError())
                {
                    logWriter.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> result:'" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", true);
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed; control falls through to the final null
                // return.
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Exception: '{0}'", new object[] { ex.Message });
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationRightToLeft -> Stack Trace: {0}", new object[] { ex.StackTrace });
            }
            return null;
        }

        /// <summary>
        /// Builds and runs a resolved CAD structure expansion for one id or a comma-separated id
        /// list, repeating the relationship NumberOfRepeats levels deep. It is used for
        /// left-to-right multi-level steps, for single-level CAD expansion and for the Family
        /// lookup in SetIsFamilyPartFlags. An empty AlternativeProperty becomes "AsSaved"; for
        /// example, SetIsFamilyPartFlags passes "" and so gets the AsSaved resolution. It returns
        /// null on server error or exception.
        /// </summary>
        private Item QueryCadStructureByIdListStr(string IdListStr, string IdType, string RelationType, string Classification, int NumberOfRepeats, string AlternativeProperty, bool IsLeftToRight)
        {
            if (arasUtil.IsNullOrEmpty(AlternativeProperty))
            {
                AlternativeProperty = "AsSaved";
            }
            string classificationRestriction_cad;
            if (arasUtil.IsNullOrEmpty(Classification))
            {
                classificationRestriction_cad = "";
            }
            else
            {
                classificationRestriction_cad = "<classification condition='eq'>" + SecurityElement.Escape(Classification) + "</classification>";
            }

            // When links are expanded on multi-expand, the level is not One, and a classification
            // was given, the relationship filter becomes an <or> of that classification and the
            // last segment of the model link relation type. For example, a type path "a/b/c" adds
            // classification "c". Empty segments are removed, so a trailing '/' does not produce
            // an empty name.
            if (settings.IsExpandLinksOnMultiExpand() && (settings.GetPerformanceExpandMethodLevel() != PerformanceExpandMethodLevel.One) && !arasUtil.IsNullOrEmpty(Classification))
            {
                string[] str_array = settings.GetModelLinkRelType().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                string variant_name = str_array[str_array.Length - 1];
                string classification_query_str = "<classification condition='eq'>" + SecurityElement.Escape(variant_name) + "</classification>";
                classificationRestriction_cad = "<or>" + classificationRestriction_cad + classification_query_str + "</or>";
            }

            string additionalVariant = "";
            string additionalVariantGet;
            // The design-table relationship is requested as a sibling of the main relationship
            // only when design tables are enabled, the call is left to right, and the performance
            // level is not One. Both operands of the single '&' are evaluated, but the result is
            // the same as with '&&'.
            if (settings.IsUseDesignTables() & IsLeftToRight && (settings.GetPerformanceExpandMethodLevel() != PerformanceExpandMethodLevel.One))
            {
                additionalVariantGet = settings.GetDesignTableRelType();
                additionalVariant = additionalVariant + "<Item type='" + additionalVariantGet + "' action='get'></Item>";
            }

            // Actions by performance level: at One, the outer item uses PE_GetResolvedStructure
            // and the repeated relationship uses a plain get. At Two, both use
            // PE_GetResolvedStructure, and at Three, both use PWBPE_GetResolvedStructure.
            string resolveAction = "PE_GetResolvedStructure";
            string expandAction = "get";
            if (settings.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.Two)
            {
                resolveAction = expandAction = "PE_GetResolvedStructure";
            }
            else if (settings.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.Three)
            {
                resolveAction = expandAction = "PWBPE_GetResolvedStructure";
            }

            string classificationRestriction_related = "";
            // The related CAD items are filtered by the subclass of the root classification, which
            // is separate from the relationship-level classification filter built above.
            if (!arasUtil.IsNullOrEmpty(rootClassification))
            {
                PdmNodeUtil nodeUtil = new PdmNodeUtil();
                string classification = nodeUtil.GetSubClass(rootClassification);
                classificationRestriction_related = "<classification condition='eq'>" + SecurityElement.Escape(classification) + "</classification>";
            }

            // A configured expand action replaces only the outer resolve action; the action on the
            // repeated relationship item stays as chosen by the performance level.
            string resolveAction_local = settings.GetExpandCadStrucAction();
            if (!arasUtil.IsNullOrEmpty(resolveAction_local))
            {
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> overriding action ('" + resolveAction + "' -> '" + resolveAction_local + "')", true);
                resolveAction = resolveAction_local;
            }

            // The name of the resolution attribute comes from the settings and receives
            // AlternativeProperty as its value. The repeatProp attribute is added only when a
            // repeat property is configured.
            string resolveTypeRestrictionAttribute = settings.GetExpandCadStrucResolutionAmlTag();
            string repeatPropRestrictionAttribute = "";
            string repeatPropRestrictionProperty = settings.GetExpandCadStrucRepeatProp();
            if (!arasUtil.IsNullOrEmpty(repeatPropRestrictionProperty))
            {
                repeatPropRestrictionAttribute = " repeatProp='" + repeatPropRestrictionProperty + "'";
            }

            try
            {
                string aml;
                // More than one comma-separated entry selects the idlist attribute; a single entry
                // uses id. For example, "a,b" sends idlist='a,b' and "a" sends id='a'. The rest of
                // the request is the same in both branches.
                if (arasUtil.SplitToList(IdListStr, ",", StringSplitOptions.None).Count > 1)
                {
                    aml = "<AML>" +
                                "<Item type='" + SecurityElement.Escape(IdType) + "' action='" + resolveAction + "' idlist='" + SecurityElement.Escape(IdListStr) + "' " + resolveTypeRestrictionAttribute + "='" + SecurityElement.Escape(AlternativeProperty) + "'>" +
                                    "<Relationships>" +
                                        "<Item type='" + SecurityElement.Escape(RelationType) + "' action='" + expandAction + "' repeatTimes='" + NumberOfRepeats.ToString() + "'" + repeatPropRestrictionAttribute + " >" +
                                            classificationRestriction_cad +
                                             "<related_id>" +
                                                "<Item type='CAD' action='get'>" + classificationRestriction_related + "</Item>" +
                                            "</related_id>" +
                                        "</Item>" +
                                        additionalVariant +
                                    "</Relationships>" +
                                "</Item>" +
                          "</AML>";

                    logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> AML:", true);
                    logWriter.WriteLine(aml, true);
                    // Server errors are logged and mapped to null in both branches, the same as
                    // exceptions in the catch below.
                    Item result = innovator.applyAML(aml);

                    if (result.isError())
                    {
                        logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> result: '" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", true);
                        return null;
                    }
                    return result;
                }
                else
                {
                    aml = "<AML>" +
                                "<Item type='" + SecurityElement.Escape(IdType) + "' action='" + resolveAction + "' id='" + SecurityElement.Escape(IdListStr) + "' " + resolveTypeRestrictionAttribute + "='" + SecurityElement.Escape(AlternativeProperty) + "'>" +
                                    "<Relationships>" +
                                        "<Item type='" + SecurityElement.Escape(RelationType) + "' action='" + expandAction + "' repeatTimes='" + NumberOfRepeats.ToString() + "'" + repeatPropRestrictionAttribute + " >" +
                                            classificationRestriction_cad +
                                             "<related_id>" +
                                                "<Item type='CAD' action='get'>" + classificationRestriction_related + "</Item>" +
                                            "</related_id>" +
                                        "</Item>" +
                                        additionalVariant +
                                    "</Relationships>" +
                                "</Item>" +
                            "</AML>";

                    logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> AML:", true);
                    logWriter.WriteLine(aml, true);
                    Item result = innovator.applyAML(aml);

                    if (result.isError())
                    {
                        logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> result: '" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", true);
                        return null;
                    }
                    return result;
                }
            }
            catch (Exception ex)
            {
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Exception: '{0}'", new object[] { ex.Message });
                logWriter.WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> Stack Trace: {0}", new object[] { ex.StackTrace });
            }
            return null;
        }

        /// <summary>
        /// Finds Part-to-CAD relationships for a single item. Left to right, it delegates to
        /// ExpandUtil.GetPartCadRelations with a one-element id list. Right to left, it runs
        /// PE_GetRelatedParts and keeps only the relationships whose related item has the same
        /// config_id as the root object. Classification and AlternativeProperty are not used on
        /// either path.
        /// </summary>
        private Item QueryPartCadRelationsById(string id, string IdType, string RelationType, string Classification, bool IsLeftToRight, string AlternativeProperty)
        {
            Item result = null;
            if (IsLeftToRight)
            {
                List<string> idList = new List<string>();
                idList.Add(id);
                result = expandUtil.GetPartCadRelations(innovator, idList);
            }
            else
            {
                // The right-to-left request asks with Standard resolution for relationships of
                // RelationType whose source is a Part.
                string aml = "<AML>" +
                            "<Item type='" + SecurityElement.Escape(IdType) + "' id='" + SecurityElement.Escape(id) + "' action='PE_GetRelatedParts' resolution='Standard' >" +
                                "<Relationships>" +
                                    "<Item type='" + SecurityElement.Escape(RelationType) + "'>" +
                                        "<source_id>" +
                                            "<Item type='Part' />" +
                                        "</source_id>" +
                                    "</Item>" +
                                "</Relationships>" +
                            "</Item>" +
                        "</AML>";

                try
                {
                    logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> AMLRequest:", true);
                    logWriter.WriteLine(aml, true);
                    Item RelationResults_item = innovator.applyAML(aml);

                    // An error whose code is "0" is treated as "nothing found" and returns null at
                    // once. Other errors continue to the XPath step and the final isError check.
                    if (RelationResults_item.isError() && RelationResults_item.getErrorCode() == "0")
                    {
                        return null;
                    }

                    // All relationship items of every returned item are collected into one item
                    // collection before filtering.
                    RelationResults_item = RelationResults_item.getItemsByXPath("//Item/Relationships/Item");

                    // Reads config_id from the root object, so this right-to-left path needs an
                    // expander built with a root object.
                    string sourceConfigIdValue = ((PdmNodeBase)GetRootObject()).GetItemProperty("config_id");

                    logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> IsLeftToRight:'" + IsLeftToRight.ToString() + "' -> SourceId:'" + id + "', SourceType:'" + IdType + "', SourceConfigIdValue:'" + sourceConfigIdValue + "'", true);

                    // Starts an empty collection with no node, to which the matching relationships
                    // are appended one by one. If nothing matches, it stays empty and passes the
                    // error checks below.
                    result = innovator.newItem();
                    result.node = null;

                    foreach (Item currentRelationshipItem in arasUtil.ToItemArray(RelationResults_item))
                    {
                        Item currentRelatedObjectItem = currentRelationshipItem.getPropertyItem("related_id");
                        if (currentRelatedObjectItem != null)
                        {
                            // Each related item is fetched again with a get so that its config_id
                            // is available, which costs one server call per relationship.
                            currentRelatedObjectItem = currentRelatedObjectItem.apply("get");
                            string currentRelatedObjectItemConfigId = currentRelatedObjectItem.getProperty("config_id");
                            logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> CurrentId:'" + currentRelatedObjectItem.getID() + "', CurrentRelatedObjectItemConfigId:'" + currentRelatedObjectItemConfigId + "'", true);

                            // Only relationships whose related item shares the root's config_id
                            // are kept. For example, a relationship whose related item has
                            // config_id X is kept when the root's config_id is also X.
                            if (currentRelatedObjectItemConfigId == sourceConfigIdValue)
                            {
                                result.appendItem(currentRelationshipItem);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> Exception: '{0}'", new object[] { ex.Message });
                    logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> Stack Trace: {0}", new object[] { ex.StackTrace });
                    return null;
                }
            }

            // Both paths end here: a missing result or an error result is logged and becomes null.
            if (result == null)
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> no result!", true);
                return null;
            }

            if (result.isError())
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelation -> result: '" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", true);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Fetches Part items by a comma-separated id list together with their relationships of
        /// RelationType to CAD items. SetIsFamilyPartFlags is the only caller in this class.
        /// Classification and AlternativeProperty are not used.
        /// </summary>
        private Item QueryPartCadRelationsByIdListStr(string idListStr, string IdType, string RelationType, string Classification, string AlternativeProperty)
        {
            Item result = null;

            string restrictionStr = "";
            // For the NX client, each related CAD item also brings its Family-classified CAD
            // Structure relationships. SetIsFamilyPartFlags reads these at
            // Relationships/Item/related_id/Item/Relationships/Item.
            if (settings.IsNxClient())
            {
                restrictionStr = "<Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships>";
            }
            string aml = "<AML>" +
                            "<Item type='" + SecurityElement.Escape(IdType) + "' idlist='" + SecurityElement.Escape(idListStr) + "' action='get' >" +
                                "<Relationships>" +
                                    "<Item type='" + SecurityElement.Escape(RelationType) + "'>" +
                                        "<source_id>" +
                                            "<Item type='Part' />" +
                                        "</source_id>" +
                                        "<related_id>" +
                                            "<Item type='CAD' action='get'>" + restrictionStr + "</Item>" +
                                        "</related_id>" +
                                    "</Item>" +
                                "</Relationships>" +
                            "</Item>" +
                        "</AML>";

            try
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> AMLRequest:", true);
                logWriter.WriteLine(aml, true);
                result = innovator.applyAML(aml);

                // As in the single-id query, an error with code "0" means no items and returns
                // null; other errors are caught by the isError check below.
                if (result.isError() && result.getErrorCode() == "0")
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> Exception: '{0}'", new object[] { ex.Message });
                logWriter.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> Stack Trace: {0}", new object[] { ex.StackTrace });
                return null;
            }

            if (result == null)
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> no result!", true);
                return null;
            }

            if (result.isError())
            {
                logWriter.WriteLine("PdmTree.ExpandPartCadRelationsLeftToRight -> result: '" + result.getErrorString() + "'/'" + result.getErrorDetail() + "'", true);
                return null;
            }
            return result;
        }

        /// <summary>
        /// Expands parents right to left, recursively. With a root object it starts from the root's
        /// id and type; without one it starts from each id in rootIds, using expandRootType as the
        /// type. StructureType reaches only the first level, because the recursion passes an empty
        /// string for deeper levels.
        /// </summary>
        public bool RightToLeftMultiExpand(string RelationType, string RelationClass, string ExpandRightToLeftExtension, string StructureType, ref string whatWentWrongSoFar)
        {
            if (GetRootObject() != null)
            {
                string sourceId = ((PdmNodeBase)GetRootObject()).CurrentItem().getID();
                string sourceType = ((PdmNodeBase)GetRootObject()).CurrentItem().getType();
                logWriter.WriteLine("PdmTree.RightToLeftMultiExpand -> sourceId:'" + sourceId + "', sourceClass:'" + sourceType + "'", true);

                // Calls the private recursive overload with isLeftToRight false. Its false result
                // covers both a failed first level and a root that was already expanded.
                bool didExpandResult = RightToLeftMultiExpand(RelationType, RelationClass, sourceId, sourceType, false, ExpandRightToLeftExtension, StructureType, ref whatWentWrongSoFar);
                if (!didExpandResult && reportEmptyResults)
                {
                    whatWentWrongSoFar += "No item returned from multi expand.\n";
                }
                return didExpandResult;
            }
            else
            {
                // In the id-list case the return value reflects only the last root. For roots a
                // and b where a succeeds and b fails, the method returns false, and one message is
                // added for each failing root.
                bool finalResultCheck = false;
                foreach (string ExpandRootId in this.rootIds)
                {
                    logWriter.WriteLine("PdmTree.RightToLeftMultiExpand -> RootId:'" + ExpandRootId + "', _ExpandRootType:'" + expandRootType + "'", true);

                    finalResultCheck = RightToLeftMultiExpand(RelationType, RelationClass, ExpandRootId, expandRootType, false, ExpandRightToLeftExtension, StructureType, ref whatWentWrongSoFar);
                    if (!finalResultCheck && reportEmptyResults)
                    {
                        whatWentWrongSoFar += "No item returned from multi expand.\n";
                    }
                }
                return finalResultCheck;
            }
        }

        /// <summary>
        /// Runs Expand with no classification and an empty expandInfo, so the variant branch is
        /// never taken and no action name is passed on. strTargetLocation is passed through, but
        /// Expand does not use it.
        /// </summary>
        public bool ExpandWithDefaults(string strRelationClass, bool IsLeftToRight, string strTargetLocation, ref string whatWentWrongSoFar)
        {
            return Expand(strRelationClass, null, IsLeftToRight, strTargetLocation, "", ref whatWentWrongSoFar, true);
        }

        /// <summary>
        /// Callback that BomExpander invokes for each resolved relationship. It is wired up in
        /// Expand and LeftToRightMultiExpand. A relationship whose target has an empty id is
        /// ignored.
        /// </summary>
        private void HandleResolvedRelation(Item sourceItem, Item relationshipItem, Item[] instanceItems, Item targetItem, bool isLeftToRight)
        {
            // When IsNullOrEmpty is true for the target id, the resolved relation is ignored.
            if (arasUtil.IsNullOrEmpty(targetItem.getID()))
            {
                return;
            }

            // The nested Relationships are stripped from both items before they are wrapped, so
            // the cached source and target objects carry no embedded child payload from the
            // resolution result.
            sourceItem.removeProperty("Relationships");
            targetItem.removeProperty("Relationships");
            PdmObject2 sourceObject = null;
            PdmObject2 targetObject = null;
            PdmRelation relation = null;
            // CreateRelation overwrites any cached target object and relation with the same ids.
            // RegisterRelation then adds the relation to both groupings, with the source-expand
            // flag set.
            this.CreateRelation(sourceItem, targetItem, relationshipItem, isLeftToRight, out sourceObject, ref targetObject, out relation);
            this.RegisterRelation(sourceObject, targetObject, relation, true);

            // Instance items are attached only for left-to-right resolution; they are copied into
            // a list because SetInstanceItems takes a List.
            if (isLeftToRight)
            {
                List<Item> EntryListByClass = new List<Item>();

                foreach (Item entry in instanceItems)
                {
                    EntryListByClass.Add(entry);
                }

                relation.SetInstanceItems(relationshipItem, EntryListByClass);
            }
        }

        /// <summary>
        /// Expands one level, or a small fixed depth for variants, from the root object, so an
        /// expander built from an id list cannot use it. expandInfo is split on '|': the first part
        /// names the variant configuration for BomExpander, and the second, if present, is an
        /// action name. For example, "V|A" resolves variant V with action A. Success is judged
        /// either by SingleLevelExpand's result or by whether expandedRelations holds any group at
        /// all.
        /// </summary>
        public bool Expand(string strRelationClass, string strClassification, bool IsLeftToRight, string strTargetLocation, string expandInfo, ref string whatWentWrongSoFar, bool FirstCallOfExpandMethod = true)
        {
            Item rootItem = ((PdmNodeBase)GetRootObject()).CurrentItem();
            string sourceId = rootItem.getID();
            string sourceType = rootItem.getType();

            // Records the direction so that later XML output marks relations read-only for
            // right-to-left expansions.
            isExpanding = IsLeftToRight;

            string[] expandMetaData = null;
            string expandActionName = null;

            // Without expandInfo, expandActionName stays null, and the final else branch passes
            // null as the additional query, which SingleLevelExpand treats as empty.
            if (!string.IsNullOrEmpty(expandInfo))
            {
                expandMetaData = expandInfo.Split('|');
                expandActionName = expandMetaData[0];
            }

            bool finalResultCheck = false;
            // The variant branch needs left-to-right, non-empty expandInfo, and either the BOM
            // part structure main class or, when variant CAD expand is enabled, any BOM structure
            // class. '&&' binds tighter than '||', so the variant-expand setting only qualifies
            // the second alternative.
            if (IsLeftToRight && !arasUtil.IsNullOrEmpty(expandInfo) && (strRelationClass == settings.GetBomPartStructMainClass() || settings.IsUseCadStructureVariantExpand() && settings.IsBomStructureClass(strRelationClass)))
            {
                logWriter.WriteLine("PdmTree.Expand -> variant expand with relation type '" + strRelationClass + "' and variant '" + expandInfo + "'", true);

                // With two or more segments the action name becomes the second segment; with one
                // segment it stays the whole expandInfo, because the first split already assigned
                // element 0.
                if (expandMetaData.Length > 1)
                {
                    expandActionName = expandMetaData[1];
                }

                // For the document structure main class, BomExpander is told the call is not for
                // parts. Only for that class can a second segment raise the depth from 1 to 2.
                bool CalledFrom_RdB = true;
                if (strRelationClass == settings.GetDocStructMainClass())
                {
                    CalledFrom_RdB = false;
                }

                BomExpander variantExpand = new BomExpander(settings, CalledFrom_RdB, null);
                ulong levels = 1;
                if ((!CalledFrom_RdB) && (expandMetaData.Length > 1))
                {
                    levels = 2;
                }
                // An action name that matches one of the four configured CAD structure expand
                // values (as-saved, current, released, default) skips BomExpander and runs a
                // non-root single-level expansion with that name as the additional query.
                if (!string.IsNullOrEmpty(expandActionName) && (expandActionName == settings.GetCadStructureExpandAsSavedValue() || expandActionName == settings.GetCadStructureExpandCurrentValue() || expandActionName == settings.GetCadStructureExpandReleasedValue() || expandActionName == settings.GetCadStructureExpandDefaultValue()))
                {
                    finalResultCheck = SingleLevelExpand(strRelationClass, strClassification, sourceId, sourceType, IsLeftToRight, expandActionName, false);
                }
                else
                {
                    // This result counts any entry in expandedRelations, so relations cached by an
                    // earlier expansion also make this report success.
                    variantExpand.ResolveConfigurationRepeat(sourceId, innovator, levels, expandMetaData[0], new BomExpander.RelationAction(HandleResolvedRelation), true, "", "", "", true, expandActionName, null);
                    finalResultCheck = expandedRelations.Count > 0;
                }
            }
            else if (IsLeftToRight && strRelationClass == settings.GetBomPartStructMainClass() && settings.GetPerformanceExpandMethodLevel() != PerformanceExpandMethodLevel.One)
            {
                // When the performance level is above One, a part-structure expansion without
                // variant text still goes through BomExpander, with one level and the action name
                // left null or unset. FirstCallOfExpandMethod is forwarded only on this path.
                bool CalledFrom_RdB = true;

                BomExpander variantExpand = new BomExpander(settings, CalledFrom_RdB, null);
                variantExpand.ResolveConfigurationRepeat(sourceId, innovator, 1, expandActionName, new BomExpander.RelationAction(HandleResolvedRelation), false, "", "", "", FirstCallOfExpandMethod, "", null);
                finalResultCheck = expandedRelations.Count > 0;
            }
            else
            {
                // Every other case, including all right-to-left calls, does a plain single-level
                // expansion from the root, marked as a root call.
                finalResultCheck = SingleLevelExpand(strRelationClass, strClassification, sourceId, sourceType, IsLeftToRight, expandActionName, true);
            }

            // The message is appended only when reporting is switched on; the boolean result is
            // returned either way.
            if (!finalResultCheck && reportEmptyResults)
            {
                whatWentWrongSoFar += "No item returned from expand.\n";
            }
            return finalResultCheck;
        }

        /// <summary>
        /// Depth-first recursion over parents. A source already present in the grouping for this
        /// relation class is reported as a circular reference and not expanded again. This also
        /// applies to an item reached through two different children, which is not a cycle.
        /// </summary>
        private bool RightToLeftMultiExpand(string RelationType, string RelationClass, string sourceId, string sourceType, bool isLeftToRight, string ExpandRightToLeftExtension, string StructureType, ref string whatWentWrongSoFar)
        {
            if (ContainsSource(RelationType, sourceId))
            {
                whatWentWrongSoFar += "Circular reference encountered for node with id: [" + sourceId + "]\n";
                return false;
            }
            // Expands one level. Only the top call passes a non-empty StructureType; deeper calls
            // pass "", which makes SingleLevelExpand use its plain path.
            if (!SingleLevelExpand(RelationType, RelationClass, sourceId, sourceType, isLeftToRight, StructureType, true))
            {
                return false;
            }
            // The relations are copied to an array before the loop, because the recursive calls
            // keep registering relations in the shared caches during iteration.
            foreach (PdmRelation relation in GetRelationsOfSource(sourceId).ToArray())
            {
                PdmNodeBase targetNode = (PdmNodeBase)relation.Lock();
                string targetId = targetNode.CurrentItem().getID();
                string targetType = targetNode.CurrentItem().getType();
                RightToLeftMultiExpand(RelationType, RelationClass, targetId, targetType, isLeftToRight, ExpandRightToLeftExtension, "", ref whatWentWrongSoFar);
            }
            // Returns true once this level expanded; failures below only add messages to
            // whatWentWrongSoFar.
            return true;
        }

        /// <summary>
        /// Convenience overload for a top-level result with no expand mode to record.
        /// </summary>
        private void HandleMultiExpandResult(Item expandResultItem, int NumberOfLevels, ref HashSet<string> RelatedIdList, string strRelationClass)
        {
            string expandMode = "";
            HandleMultiExpandResult(expandResultItem, NumberOfLevels, ref RelatedIdList, strRelationClass, expandMode, true);
        }

        /// <summary>
        /// Walks an expansion result recursively, level by level, turning every relationship of
        /// strRelationClass into a cached PdmRelation between the result item and its target, and
        /// recursing into each target with one level fewer. Items already expanded, and
        /// relationships already cached, are skipped, which ends the recursion on cycles. Items at
        /// the last level that came back without relationships are added to RelatedIdList so a
        /// later chunk can expand them.
        /// </summary>
        private void HandleMultiExpandResult(Item expandResultItem, int NumberOfLevels, ref HashSet<string> RelatedIdList, string strRelationClass, string expandMode, bool isTopLevel = true)
        {
            logWriter.WriteLine("PdmTree.HandleMultiExpandResult -> start _Objects:" + objects.Count.ToString() + ", _Relations:" + relations.Count.ToString() + ", PwbExpandMode:'" + expandMode + "'", true);
            using (TraceScope trace = new TraceScope("PdmTree.HandleMultiExpandResult", settings, true))
            {
                // A null result (for example from a failed query) ends processing at once.
                if (expandResultItem == null)
                {
                    return;
                }
                arasUtil.RequireItem(expandResultItem);
                Item relationshipItems = expandResultItem.getItemsByXPath("Relationships/Item");
                XPathNavigator navigator = relationshipItems.dom.CreateNavigator();
                string xpath = "";
                // The top-level result is searched under the response's Result element. Nested
                // targets are parsed into their own XmlDocument whose root is the Item, so the
                // absolute /Item path matches them.
                if (isTopLevel)
                {
                    xpath = "//Result/Item/Relationships/Item[@type='" + strRelationClass + "']";
                }
                else
                {
                    xpath = "/Item/Relationships/Item[@type='" + strRelationClass + "']";
                }
                XPathNodeIterator relationIterator = navigator.Select(xpath);
                arasUtil.RequireItem(relationshipItems);
                trace.WriteMessage("after expandResultItem.getItemsByXPath");

                PdmObject2 sourceObject = null;
                // A new source wrapper is built when the id is unknown, but it is not added to the
                // object cache; only targets are added below.
                if (!ContainsObject(expandResultItem.getID()))
                {
                    sourceObject = new PdmObject2(innovator, settings, ref expandResultItem, ref logWriter);
                }
                else
                {
                    sourceObject = objects[expandResultItem.getID()];
                }

                // NumberOfLevels counts down on each recursion. For example, a top call with 1
                // gives its children 0, which makes them last-level items.
                bool isLastLevel = NumberOfLevels <= 0;
                bool isAlreadyExpanded = ContainsSource(strRelationClass, expandResultItem.getID());
                bool hasNoRelations = relationshipItems.getItemCount() == 0;
                // An item that is already a source in the grouping for this relation class is not
                // walked again.
                if (isAlreadyExpanded)
                {
                    return;
                }
                // A last-level item with no relationships in the result may still have children on
                // the server, so its id is queued for another step instead of being treated as a
                // leaf. Items above the last level that have no relationships are not queued.
                if (isLastLevel && hasNoRelations)
                {
                    if (!RelatedIdList.Contains(expandResultItem.getID()))
                    {
                        RelatedIdList.Add(expandResultItem.getID());
                    }
                    return;
                }

                // Each matching relationship node is copied into a separate document so that it
                // can be wrapped as its own IOM Item.
                while (relationIterator.Count > 0 && relationIterator.MoveNext())
                {
                    XmlDocument relationDocument = new XmlDocument();
                    relationDocument.InnerXml = relationIterator.Current.OuterXml;
                    Item relationItem = innovator.getItemInDom(relationDocument);
                    // Skips relationships already in the cache; this also prevents the
                    // duplicate-key exception that relations.Add below would otherwise throw.
                    if (ContainsRelation(relationItem.getID()))
                    {
                        continue;
                    }

                    Item targetItem = null;
                    XPathNavigator relationNavigator = relationItem.dom.CreateNavigator();
                    XPathNodeIterator targetIterator = relationNavigator.Select("Item/related_id/Item");
                    // When related_id carries no nested Item, it only has an id as text and a type
                    // attribute, so the target is fetched from the server. A missing type or id
                    // skips the relationship. Any exception during this lookup is logged and the
                    // relationship is skipped as well.
                    if (targetIterator.Count == 0)
                    {
                        try
                        {
                            XPathNavigator relatedIdNode = relationNavigator.SelectSingleNode(".//Item/related_id");
                            if (relatedIdNode != null)
                            {
                                string targetId = relatedIdNode.Value;
                                string targetType = relatedIdNode.GetAttribute("type", "");
                                // When IsNullOrEmpty is true for type or id, this relation is
                                // skipped.
                                if (arasUtil.IsNullOrEmpty(targetType) || arasUtil.IsNullOrEmpty(targetId))
                                {
                                    logWriter.WriteLine("PdmTree.HandleMultiExpandResult -> Type:'" + targetType + "', TargetId:'" + targetId + "' -> continuing", true);
                                    continue;
                                }
                                // The fetched target must exist; RequireItem enforces that, and a
                                // failure is caught and logged by the handler below.
                                targetItem = innovator.newItem(targetType);
                                targetItem.setID(targetId);
                                targetItem = targetItem.apply("get");
                                arasUtil.RequireItem(targetItem);
                            }
                        }
                        catch (Exception ex)
                        {
                            logWriter.WriteLine("PdmTree.HandleMultiExpandResult -> caught exception ( SelectSingleNode(\".//Item/related_id\") ): " + ex.Message, true);
                            logWriter.WriteLine(ex.StackTrace, true);
                            continue;
                        }
                    }
                    else if (targetIterator.Count == 1 && targetIterator.MoveNext())
                    {
                        // Exactly one nested target is parsed directly from the result, with no
                        // extra server call.
                        XmlDocument targetDocument = new XmlDocument();
                        targetDocument.InnerXml = targetIterator.Current.OuterXml;
                        targetItem = innovator.getItemInDom(targetDocument);
                    }
                    else
                    {
                        // More than one nested item under related_id is treated as malformed, and
                        // the relationship is skipped with a warning.
                        logWriter.WriteLine("PdmTree.HandleMultiExpandResult -> warning: item count > 1", true);
                        continue;
                    }

                    PdmObject2 targetObject = null;
                    // Targets are shared through the object cache, so two relationships to the
                    // same id refer to one PdmObject2. targetItem can still be null when the
                    // relationship has no related_id node, and the relation is then built without
                    // a target.
                    if (targetItem != null)
                    {
                        if (!ContainsObject(targetItem.getID()))
                        {
                            targetObject = new PdmObject2(innovator, settings, ref targetItem, ref logWriter);
                            objects.Add(((PdmNodeBase)targetObject).CurrentItem().getID(), targetObject);
                        }
                        else
                        {
                            targetObject = objects[targetItem.getID()];
                        }
                    }
                    // The relation is always created as left to right.
                    PdmRelation relation = new PdmRelation(innovator, settings, sourceObject, relationItem, targetObject, true, ref logWriter);
                    if (!arasUtil.IsNullOrEmpty(expandMode))
                    {
                        // Records the expand mode on the relation.
                        relation.GetItemProperty(expandMode);
                    }
                    // The ContainsRelation check above means this id is not yet in the cache, so
                    // the Add cannot collide.
                    relations.Add(((PdmNodeBase)relation).CurrentItem().getID(), relation);
                    RegisterRelation(sourceObject, targetObject, relation, true);
                    // Recursion is depth-first. For a null target the nested call returns
                    // immediately.
                    HandleMultiExpandResult(targetItem, NumberOfLevels - 1, ref RelatedIdList, strRelationClass, expandMode, false);
                }

                if (isTopLevel)
                {
                    trace.WriteMessage("after recursive call of HandleMultiExpandResult");
                }
            }
            logWriter.WriteLine("HandleMultiExpandResult -> end _Objects:" + objects.Count.ToString() + ", _Relations:" + relations.Count.ToString(), true);
        }

        /// <summary>
        /// Single-root entry point that passes no pending-id set. In the chunked path,
        /// LeftToRightMultiExpand then seeds that set from rootIds.
        /// </summary>
        public Item LeftToRightExpand(string sourceId, string sourceType, string strRelationClass, string classification, string targetType, string expandInfo, string filterProperty = "", string filterValue = "", string additionalVariant = "", Dictionary<string, Dictionary<string, string>> variantCache = null)
        {
            return LeftToRightMultiExpand(sourceId, sourceType, strRelationClass, classification, targetType, expandInfo, null, filterProperty, filterValue, additionalVariant, variantCache);
        }

        /// <summary>
        /// Expands each root id in turn and discards the returned items. In the chunked path, each
        /// call seeds its pending set with all of rootIds again.
        /// </summary>
        public void LeftToRightExpandAllRoots(string sourceType, string strRelationClass, string classification, string targetType, string expandInfo, string filterProperty = "", string filterValue = "", string additionalVariant = "")
        {
            foreach (string ExpandRootId in rootIds)
            {
                LeftToRightMultiExpand(ExpandRootId, sourceType, strRelationClass, classification, targetType, expandInfo, null, filterProperty, filterValue, additionalVariant, null);
            }
        }

        /// <summary>
        /// Expands left to right over many levels and returns the last raw result item, which may
        /// be null. Four paths are possible: BomExpander variant resolution when variant text or a
        /// cache is given; BomExpander without variants for part structure at level Two or under a
        /// level limit; the performance resolver for part structure at level Three; and otherwise
        /// chunked multi-level queries. The chunked path keeps expanding queued ids until none
        /// remain or the object limit is reached.
        /// </summary>
        public Item LeftToRightMultiExpand(string sourceId, string sourceType, string strRelationClass, string classification, string targetType, string expandInfo, HashSet<string> RelatedIdsToBeExpandedList, string filterProperty = "", string filterValue = "", string additionalVariant = "", Dictionary<string, Dictionary<string, string>> variantCache = null)
        {
            Item result = null;
            isExpanding = true;
            // A level limit exists only when SetNumberOfLevels was given a value above 0. Without
            // one, levels stays 0 and is passed to BomExpander as is.
            bool hasLevelLimit = false;
            if (GetNumberOfLevels() > 0)
            {
                hasLevelLimit = true;
            }
            ulong levels = 0;
            if (hasLevelLimit)
            {
                levels = (ulong)GetNumberOfLevels() + 1;
            }

            using (TraceScope trace = new TraceScope("PdmTree.LeftToRightMultiExpand", settings, false))
            {
                bool isPartStructure = strRelationClass == settings.GetBomPartStructMainClass();
                bool isCadStructure = settings.IsBomStructureClass(strRelationClass);
                logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> ('" + isPartStructure.ToString() + "') / ('" + settings.IsUseCadStructureVariantExpand().ToString() + "' / '" + isCadStructure.ToString() + "') / '" + expandInfo + "'", true);
                // For CAD structure classes, non-empty expandInfo is also stored in the session as
                // the source session key before any query runs.
                if (isCadStructure && !arasUtil.IsNullOrEmpty(expandInfo))
                {
                    settings.SetSourceSessionKey(expandInfo);
                }

                // The variant path applies to part structure, or to CAD structure classes when
                // variant CAD expand is enabled, but only when expandInfo is not "" or a variant
                // cache was passed.
                if ((isPartStructure || settings.IsUseCadStructureVariantExpand() && isCadStructure) && (expandInfo != "" || variantCache != null))
                {
                    BomExpander variantExpand = new BomExpander(settings, isPartStructure, null);
                    // The ordinary resolver is used unless this is part structure at level Three
                    // with no level limit; that one case goes to ResolveConfigurationRepeatPerf,
                    // which receives only the first '|' segment.
                    if ((settings.GetPerformanceExpandMethodLevel() != PerformanceExpandMethodLevel.Three || strRelationClass != settings.GetBomPartStructMainClass()) || hasLevelLimit)
                    {
                        logWriter.WriteLine("PdmTree.LeftToRightMultiExpand (1) -> NumberOfLevels:" + levels.ToString(), true);
                        // As in Expand, segment 0 is the variant and segment 1, if present, the
                        // action name. For example, "V" alone gives a null action name.
                        string[] expandMetaData = expandInfo.Split('|');
                        string expandActionName = null;
                        if (expandMetaData.Length > 1)
                        {
                            expandActionName = expandMetaData[1];
                        }
                        result = variantExpand.ResolveConfigurationRepeat(sourceId, innovator, levels, expandMetaData[0], new BomExpander.RelationAction(HandleResolvedRelation), true, filterProperty, filterValue, additionalVariant, true, expandActionName, variantCache);
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(expandInfo))
                        {
                            // Keeps only the variant segment before the '|', because the
                            // performance resolver takes no action name.
                            expandInfo = expandInfo.Split('|')[0];
                        }
                        variantExpand.ResolveConfigurationRepeatPerf(sourceId, innovator, expandInfo, new BomExpander.RelationAction(HandleResolvedRelation), true, settings, logWriter);
                    }
                    trace.WriteMessage("after variantExpand.ResolveConfigurationRepeat");
                }
                else if ((strRelationClass == settings.GetBomPartStructMainClass() && settings.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.Two) || hasLevelLimit)
                {
                    // A level limit takes this path for any class. The document structure main
                    // class makes BomExpander run in its non-part mode. The full expandInfo is
                    // passed unsplit, with no action name.
                    logWriter.WriteLine("PdmTree.LeftToRightMultiExpand (2) -> NumberOfLevels:" + levels.ToString(), true);
                    bool CalledFrom_RdB = true;
                    if (strRelationClass == settings.GetDocStructMainClass())
                    {
                        CalledFrom_RdB = false;
                    }
                    BomExpander variantExpand = new BomExpander(settings, CalledFrom_RdB, null);
                    result = variantExpand.ResolveConfigurationRepeat(sourceId, innovator, levels, expandInfo, new BomExpander.RelationAction(HandleResolvedRelation), false, filterProperty, filterValue, additionalVariant, true, "", null);
                    trace.WriteMessage("after variantExpand.ResolveConfigurationRepeat");
                }
                else if (strRelationClass == settings.GetBomPartStructMainClass() && settings.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.Three)
                {
                    // Part structure at level Three without variants uses the performance
                    // resolver, which also gets the log writer. Its return value is not kept, so
                    // result stays null on this path.
                    if (!string.IsNullOrEmpty(expandInfo))
                    {
                        expandInfo = expandInfo.Split('|')[0];
                    }
                    BomExpander variantExpand = new BomExpander(settings, true, logWriter);
                    variantExpand.ResolveConfigurationRepeatPerf(sourceId, innovator, expandInfo, new BomExpander.RelationAction(HandleResolvedRelation), false, settings, logWriter);
                    trace.WriteMessage("after variantExpand.ResolveConfigurationRepeatPerf - no filter");
                }
                else
                {
                    // The chunked multi-level path. It receives only the first '|' segment of
                    // expandInfo, which becomes the target location in LeftToRightMultiExpandStep.
                    logWriter.WriteLine("PdmTree.LeftToRightMultiExpand (3) -> NumberOfLevels:" + levels.ToString(), true);
                    if (!string.IsNullOrEmpty(expandInfo))
                    {
                        expandInfo = expandInfo.Split('|')[0];
                    }

                    // The configured chunk size is passed as NumberOfLevels to each step, so it
                    // sets how many levels one query fetches, not how many ids.
                    int multiExpandChunkSize = settings.GetMultiExpandChunkSize();
                    // Only the outermost call creates the pending set; recursive calls share it by
                    // reference, so ids queued anywhere are drained here.
                    if (RelatedIdsToBeExpandedList == null)
                    {
                        RelatedIdsToBeExpandedList = new HashSet<string>();
                        RelatedIdsToBeExpandedList.UnionWith(this.rootIds);
                    }
                    logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> IdsToBeExpanded after UnionWith:" + RelatedIdsToBeExpandedList.Count.ToString(), true);

                    result = LeftToRightMultiExpandStep(sourceId, sourceType, strRelationClass, classification, targetType, expandInfo, ref RelatedIdsToBeExpandedList, multiExpandChunkSize, filterValue, filterProperty);
                    logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> after calling LeftToRightMultiExpandStep with sourceId:'" + sourceId + "' -> notExpandedList:" + RelatedIdsToBeExpandedList.Count.ToString(), true);
                    trace.WriteMessage("after LeftToRightMultiExpandStep");

                    // Each pass expands one queued id. LeftToRightMultiExpandStep removes the id
                    // it expanded, so every pass shrinks the set by at least that id while new
                    // boundary items may be added. Queued ids are expanded with targetType as
                    // their source type.
                    while (RelatedIdsToBeExpandedList.Count > 0)
                    {
                        logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> _Objects:" + objects.Count.ToString() + ", _Relations:" + relations.Count.ToString(), true);
                        // A limit of 0 never stops the loop; otherwise expansion stops once the
                        // object cache reaches the limit.
                        if ((GetMinExpandedObjects() == 0) || (objects.Count < GetMinExpandedObjects()))
                        {
                            string id = RelatedIdsToBeExpandedList.First();
                            logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> recursive call of LeftToRightMultiExpand with ID '" + id + "'", true);
                            // The recursive call drains the same shared set in its own loop, so
                            // after it returns the outer loop usually finds the set empty.
                            result = LeftToRightMultiExpand(id, targetType, strRelationClass, classification, targetType, expandInfo, RelatedIdsToBeExpandedList, filterProperty, filterValue, additionalVariant, null);
                        }
                        else
                        {
                            logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> _Objects.Count:" + objects.Count.ToString() + ", MinNumberOfAlreadyExpandedObjects:" + GetMinExpandedObjects().ToString() + " -> break", true);
                            break;
                        }
                    }
                    trace.WriteMessage("after LeftToRightMultiExpand (recursive call)");

                    // A second pass looks for out-of-date links and design tables. It runs only at
                    // performance level One for the document structure main class, and only when
                    // one of the two settings is on.
                    bool checkForOutdatedLinks = settings.IsExpandLinksOnMultiExpand();
                    bool expandForDesignTables = settings.IsUseDesignTables();
                    if ((checkForOutdatedLinks || expandForDesignTables) && (settings.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.One) && (strRelationClass == settings.GetDocStructMainClass()))
                    {
                        HashSet<string> idsToBeChecked = new HashSet<string>();
                        // The ids checked are the start id plus every target and source already in
                        // the groupings, so the extra passes cover the whole expanded tree.
                        idsToBeChecked.UnionWith(new List<string> { sourceId });
                        idsToBeChecked.UnionWith(expandedRelations.Keys);
                        idsToBeChecked.UnionWith(containedRelations.Keys);

                        if (checkForOutdatedLinks)
                        {
                            // The link pass uses the last '/' segment of the model link relation
                            // type as its relationship classification.
                            string[] classPath = settings.GetModelLinkRelType().Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                            string outOfDateClassification = classPath[classPath.Length - 1];
                            foreach (string newSourceId in idsToBeChecked)
                            {
                                // These extra steps may queue new ids in the pending set, but the
                                // set is not drained again after this point.
                                LeftToRightMultiExpandStep(newSourceId, sourceType, strRelationClass, outOfDateClassification, targetType, expandInfo, ref RelatedIdsToBeExpandedList, multiExpandChunkSize, "", "");
                            }
                        }
                        trace.WriteMessage("after checking for out-of-date links");
                        if (expandForDesignTables)
                        {
                            // The set is widened again, so items found by the link pass are also
                            // checked for design tables.
                            idsToBeChecked.UnionWith(expandedRelations.Keys);
                            idsToBeChecked.UnionWith(containedRelations.Keys);
                            foreach (string newSourceId in idsToBeChecked)
                            {
                                try
                                {
                                    // The design-table step uses the design table relation type
                                    // and item type with no classification. A failure for one id
                                    // is logged and the loop moves on to the next id.
                                    LeftToRightMultiExpandStep(newSourceId, sourceType, settings.GetDesignTableRelType(), null, settings.GetDesignTableType(), expandInfo, ref RelatedIdsToBeExpandedList, multiExpandChunkSize, "", "");
                                }
                                catch (Exception ex)
                                {
                                    logWriter.WriteLine("PdmTree.LeftToRightMultiExpand -> LeftToRightMultiExpandStep failed with exception:'" + ex.Message + "'", true);
                                }
                            }
                            trace.WriteMessage("after expanding for design tables");
                        }
                    }
                }
            }
            // In the chunked path each recursive call overwrites result, so this is the last
            // query's result, not a merged one.
            return result;
        }

        /// <summary>
        /// Expands one id by up to NumberOfLevels levels and removes that id from the shared
        /// pending set, adding any boundary items that still need work. Document structure with a
        /// target location uses the resolved CAD query, with the location recorded as expand mode.
        /// Part structure with a location uses SingleLevelExpand and returns null. Everything else
        /// uses ExpandUtil.ExpandMultiLevelItem with the filter value and property.
        /// </summary>
        public Item LeftToRightMultiExpandStep(string sourceId, string sourceType, string strRelationClass, string classification, string targetType, string strTargetLocation, ref HashSet<string> RelatedIdList, int NumberOfLevels, string filterValue = "", string filterProperty = "")
        {
            using (TraceScope trace = new TraceScope("PdmTree.LeftToRightMultiExpandStep", settings, true))
            {
                Item result = null;

                string AllowAdditionalVariantInfo = "";

                // The location doubles as the resolution value and as the expand mode passed to
                // HandleMultiExpandResult.
                if (strRelationClass == settings.GetDocStructMainClass() && strTargetLocation != "")
                {
                    result = QueryCadStructureByIdListStr(sourceId, sourceType, strRelationClass, classification, NumberOfLevels, strTargetLocation, true);
                    AllowAdditionalVariantInfo = strTargetLocation;
                    trace.WriteMessage("after ExpandCadStructureRelationLeftToRight");
                }
                else if (strRelationClass == settings.GetBomPartStructMainClass() && strTargetLocation != "")
                {
                    IList<string> relatedIds;
                    // The part-structure path registers relations inside SingleLevelExpand and
                    // queues every id it reports as related, so the loop in LeftToRightMultiExpand
                    // expands them one level at a time.
                    if (SingleLevelExpand(strRelationClass, classification, sourceId, sourceType, true, strTargetLocation, out relatedIds, true))
                    {
                        foreach (string relatedId in relatedIds)
                        {
                            if (!RelatedIdList.Contains(relatedId))
                            {
                                RelatedIdList.Add(relatedId);
                            }
                        }
                    }
                    trace.WriteMessage("after SingleLevelExpand");
                    // The source is removed here too, because this branch returns before the
                    // common removal below.
                    if (RelatedIdList.Contains(sourceId))
                    {
                        RelatedIdList.Remove(sourceId);
                    }
                    return result;
                }
                else
                {
                    // The generic path passes no classification; the filter value and property go
                    // to the server query.
                    result = expandUtil.ExpandMultiLevelItem(innovator, settings, logWriter, sourceId, sourceType, strRelationClass, targetType, NumberOfLevels, filterValue, filterProperty);
                    trace.WriteMessage("after _ExpandUtilObj.ExpandMultiLevel");
                }

                // When IsNullOrEmpty is true for the location, no expand mode is passed on.
                if (arasUtil.IsNullOrEmpty(AllowAdditionalVariantInfo))
                {
                    // The overload with an expand mode is used only when the CAD structure branch
                    // set a location.
                    HandleMultiExpandResult(result, NumberOfLevels, ref RelatedIdList, strRelationClass);
                }
                else
                {
                    HandleMultiExpandResult(result, NumberOfLevels, ref RelatedIdList, strRelationClass, AllowAdditionalVariantInfo, true);
                }

                // Removing the source id, even when it was never queued, is what lets the pending
                // loop in LeftToRightMultiExpand finish.
                if (RelatedIdList.Contains(sourceId))
                {
                    RelatedIdList.Remove(sourceId);
                }
                trace.WriteMessage("after HandleMultiExpandResult");

                return result;
            }
        }

        /// <summary>
        /// Despite its name, returns XML text rather than prose: a nested Item tree starting at the
        /// root object. For each item it holds the properties listed for its type in
        /// ClassInRelationHT and the relations whose source is that item. linkedItem supplies extra
        /// relationship XML for Part items. The root object is required.
        /// </summary>
        public string GetMissingObjectsErrorMessage(IDictionary<string, List<string>> ClassInRelationHT, IDictionary<string, AttributeEntry> linkedItem)
        {
            string asXML = String.Empty;

            ICollection<PdmRelation> CAD_ItemRelations = GetRelations();

            // Group the relations by the id of their source item.
            Dictionary<string, List<PdmRelation>> cadIDs = new Dictionary<string, List<PdmRelation>>();
            // Relations are grouped by the source_id property of their own item. For example, two
            // relations whose source_id is S end up in one list under S, which BuildObjectXML
            // looks up by item id.
            foreach (PdmRelation current in CAD_ItemRelations)
            {
                string related_id = ((PdmNodeBase)current).CurrentItem().getProperty("source_id");
                if (cadIDs.ContainsKey(related_id))
                {
                    cadIDs[related_id].Add(current);
                }
                else
                {
                    List<PdmRelation> tempList = new List<PdmRelation>();
                    tempList.Add(current);
                    cadIDs.Add(related_id, tempList);
                }
            }

            // The string is built by appending to the ref parameter, starting from String.Empty.
            BuildObjectXML(rootObject, ClassInRelationHT, ref asXML, cadIDs, linkedItem);

            return asXML;
        }

        /// <summary>
        /// Parses the text into a fresh document so that the absolute path /Item selects the item
        /// itself.
        /// </summary>
        private static XmlElement CreateXmlElementForItem(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        /// <summary>
        /// Writes one item as XML text: an opening tag with the item's attributes, the selected
        /// properties, and then a Relationships block with one Item per relation sourced from this
        /// item. Inside each relation, related_id can recurse into the related object through
        /// HandleChildElement. Entries from IsLockedByUser2 go into a nested Relationships block. A
        /// Part with an entry in hT gets a further Relationships block holding that entry's Source
        /// XML.
        /// </summary>
        private void BuildObjectXML(PdmObject2 CAD, IDictionary<string, List<string>> itemClassInRelationHT, ref string asXML, Dictionary<string, List<PdmRelation>> currentlyFoundCadRelations, IDictionary<string, AttributeEntry> hT)
        {
            Item CADRelatedIDItem = ((PdmNodeBase)CAD).CurrentItem();
            XmlElement RootEntryEl = CreateXmlElementForItem(CADRelatedIDItem.node.OuterXml);
            XmlNode docNode = RootEntryEl.SelectNodes("/Item")[0];
            // The opening tag copies every attribute of the item's node, in document order.
            asXML = asXML + "<Item";
            XmlAttributeCollection Atts = docNode.Attributes;
            for (int i = 0; i < Atts.Count; i++)
            {
                asXML = asXML + " " + Atts[i].Name + "=\"" + Atts[i].Value + "\"";
            }
            asXML = asXML + ">";

            string itemType = CADRelatedIDItem.getAttribute("type");
            // First add the child elements normally...
            HandleChildElement(RootEntryEl, itemClassInRelationHT, itemType, ref asXML, hT, null, null);

            string cadID = CADRelatedIDItem.getAttribute("id");
            // Now do the Relationships
            if (currentlyFoundCadRelations.ContainsKey(cadID))
            {
                // A source whose list exists but is empty produces no Relationships element.
                List<PdmRelation> cadRelations = currentlyFoundCadRelations[cadID];
                if (cadRelations != null && cadRelations.Count > 0)
                {
                    asXML = asXML + "<Relationships>";
                    foreach (PdmRelation relationshipItem in cadRelations)
                    {
                        XmlElement relationxmlel = CreateXmlElementForItem(((PdmNodeBase)relationshipItem).CurrentItem().node.OuterXml);
                        XmlNode relationnode = relationxmlel.SelectNodes("/Item")[0];

                        asXML = asXML + "<Item";
                        XmlAttributeCollection relationatts = relationnode.Attributes;
                        for (int i = 0; i < relationatts.Count; i++)
                        {
                            asXML = asXML + " " + relationatts[i].Name + "=\"" + relationatts[i].Value + "\"";
                        }
                        asXML = asXML + ">";

                        // The object returned by Lock() is handed on, so related_id inside this
                        // relation expands into the related object's full XML rather than just an
                        // id.
                        PdmObject2 relatedObjItem = relationshipItem.Lock();
                        string itemTypeRel = ((PdmNodeBase)relationshipItem).CurrentItem().getAttribute("type");
                        // First add the child elements normally...
                        HandleChildElement(relationxmlel, itemClassInRelationHT, itemTypeRel, ref asXML, hT, relatedObjItem, currentlyFoundCadRelations);

                        // Now do the next-level of Relationships
                        if (relationshipItem.IsLockedByUser2() != null && relationshipItem.IsLockedByUser2().Count != 0)
                        {
                            // A third level is emitted only when IsLockedByUser2 returns a
                            // non-empty map; each of its Item values becomes a plain Item with its
                            // selected properties and no further recursion.
                            asXML = asXML + "<Relationships>";
                            foreach (KeyValuePair<string, Item> Related in relationshipItem.IsLockedByUser2())
                            {
                                XmlElement RelatedElement = CreateXmlElementForItem(Related.Value.node.OuterXml);
                                XmlNode RelatedNode = RelatedElement.SelectNodes("/Item")[0];
                                asXML = asXML + "<Item";
                                XmlAttributeCollection RelatedAttributes = RelatedNode.Attributes;
                                for (int i = 0; i < RelatedAttributes.Count; i++)
                                {
                                    asXML = asXML + " " + RelatedAttributes[i].Name + "=\"" + RelatedAttributes[i].Value + "\"";
                                }
                                asXML = asXML + ">";
                                string itemTypeRel2 = Related.Value.getAttribute("type");
                                HandleChildElement(RelatedElement, itemClassInRelationHT, itemTypeRel2, ref asXML, hT, null, null);
                                asXML = asXML + "</Item>";
                            }
                            asXML = asXML + "</Relationships>";
                        }
                        asXML = asXML + "</Item>";
                    }
                    asXML = asXML + "</Relationships>";
                }
            }

            // For Part items this block follows any relation block, so a Part with both relations
            // and an hT entry carries two Relationships elements.
            if (itemType == "Part" && hT.ContainsKey(cadID))
            {
                string repeatInfo = hT[cadID].Source.node.OuterXml;
                asXML = asXML + "<Relationships>" + repeatInfo + "</Relationships>";
            }

            asXML = asXML + "</Item>";
        }

        /// <summary>
        /// Appends the properties configured for an item type, each as an element with the first
        /// matching node's attributes and text, escaped with SecurityElement.Escape. Types with no
        /// entry in ClassInRelationHT produce nothing, and properties missing from the item are
        /// skipped.
        /// </summary>
        private void HandleChildElement(XmlElement RelationEl, IDictionary<string, List<string>> ClassInRelationHT, string itemTypeRel, ref string asXML, IDictionary<string, AttributeEntry> hT, PdmObject2 relatedObjItem = null, Dictionary<string, List<PdmRelation>> currentlyFoundCadRelations = null)
        {
            if (ClassInRelationHT.ContainsKey(itemTypeRel))
            {
                foreach (string propName in ClassInRelationHT[itemTypeRel])
                {
                    XmlNodeList nodeList = null;
                    // For native_file, the nested file item's config_id node is preferred, but the
                    // element is still written as native_file. For example, a nested config_id
                    // with text C becomes <native_file ...>C</native_file>. Without a nested item,
                    // the plain native_file node is used.
                    if (propName == "native_file")
                    {
                        nodeList = RelationEl.SelectNodes("/Item/native_file/Item/config_id");
                        if (nodeList == null || nodeList.Count < 1)
                        {
                            nodeList = RelationEl.SelectNodes("/Item/" + propName);
                        }
                    }
                    else
                    {
                        nodeList = RelationEl.SelectNodes("/Item/" + propName);
                    }
                    if (nodeList != null && nodeList.Count >= 1)
                    {
                        XmlNode node = nodeList[0];

                        if (node != null)
                        {
                            asXML = asXML + "<" + propName;
                            XmlAttributeCollection Atts = node.Attributes;
                            for (int i = 0; i < Atts.Count; i++)
                            {
                                asXML = asXML + " " + Atts[i].Name + "=\"" + SecurityElement.Escape(Atts[i].Value) + "\"";
                            }
                            asXML = asXML + ">";
                            // related_id is replaced by the related object's full XML only when an
                            // object was supplied; the top-level and third-level calls pass null
                            // and get the escaped id text instead.
                            if (propName == "related_id" && relatedObjItem != null)
                            {
                                this.BuildObjectXML(relatedObjItem, ClassInRelationHT, ref asXML, currentlyFoundCadRelations, hT);
                            }
                            else
                            {
                                asXML = asXML + SecurityElement.Escape(node.InnerText);
                            }
                            asXML = asXML + "</" + propName + ">";
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands one level of CAD structure and caches the relations through
        /// HandleMultiExpandResult. Left to right, it uses the resolved structure query with one
        /// repeat and the direction flag off, which keeps the design-table relationship out of the
        /// request. Right to left, it uses the parent query. It returns false only when the query
        /// gave null; an empty result still counts as success, and the queued ids are discarded.
        /// </summary>
        private bool ExpandCadStructureSingleLevel(string RelationshipType, string Classification, string SourceId, string SourceType, bool IsLeftToRight, string addtionalQueryString)
        {
            Item result = null;
            string AlsoSelectPartFile = "";
            HashSet<string> RelatedIdList = new HashSet<string>();

            if (IsLeftToRight)
            {
                result = QueryCadStructureByIdListStr(SourceId, SourceType, RelationshipType, Classification, 1, addtionalQueryString, false);
                AlsoSelectPartFile = addtionalQueryString;
            }
            else
            {
                // The right-to-left path records no expand mode on the relations.
                result = QueryCadStructureByIdForTopNodes(SourceId, SourceType, RelationshipType, Classification, addtionalQueryString);
            }

            if (result == null)
            {
                return false;
            }

            if (arasUtil.IsNullOrEmpty(AlsoSelectPartFile))
            {
                HandleMultiExpandResult(result, 1, ref RelatedIdList, RelationshipType);
            }
            else
            {
                HandleMultiExpandResult(result, 1, ref RelatedIdList, RelationshipType, AlsoSelectPartFile, true);
            }
            HandleMultiExpandResult(result, 1, ref RelatedIdList, RelationshipType);
            return true;
        }

        /// <summary>
        /// Overload for callers that do not need the list of related ids.
        /// </summary>
        private bool SingleLevelExpand(string RelationshipType, string Classification, string SourceId, string SourceType, bool IsLeftToRight, string addtionalQueryString, bool isRoot = true)
        {
            IList<string> RelatedIdList;
            return SingleLevelExpand(RelationshipType, Classification, SourceId, SourceType, IsLeftToRight, addtionalQueryString, out RelatedIdList, isRoot);
        }

        /// <summary>
        /// Expands one level from a single item in either direction and registers each relation
        /// found. RelatedIdList has one slot per query result; a slot holds the target id only when
        /// a target object with a node was created, and stays null otherwise. The method returns
        /// true when the query returned any items, even if none of them produced a relation.
        /// </summary>
        private bool SingleLevelExpand(string RelationshipType, string Classification, string SourceId, string SourceType, bool IsLeftToRight, string addtionalQueryString, out IList<string> RelatedIdList, bool isRoot = true)
        {
            Item result = null;
            string sourceOrTargetProperty = null;
            string targetClass = null;

            bool variantResolving = settings.IsUseCadStructureVariantExpand();
            // Variant resolution never applies to document structure expanded right to left.
            if (RelationshipType == settings.GetDocStructMainClass() && !IsLeftToRight)
            {
                variantResolving = false;
            }
            bool singleLevelWithAdditionalQuery = !arasUtil.IsNullOrEmpty(addtionalQueryString);
            bool refreshRelationItem = true;

            // Document structure left to right with an additional query uses the plain CAD
            // structure expansion, unless variant resolution is on and this is the root call. That
            // case falls through to the ExpandUtil variant path below. The id list returned here
            // is empty.
            if (RelationshipType == settings.GetDocStructMainClass() && singleLevelWithAdditionalQuery && IsLeftToRight)
            {
                if (!variantResolving || variantResolving && !isRoot)
                {
                    logWriter.WriteLine("PdmTree.SingleLevelExpand -> normal CAD structure expand", true);
                    RelatedIdList = new string[0];
                    return ExpandCadStructureSingleLevel(RelationshipType, Classification, SourceId, SourceType, IsLeftToRight, addtionalQueryString);
                }
            }

            // Part-to-CAD relationships use the dedicated query, and their target class is the
            // configured file type.
            if (RelationshipType == settings.GetPartToCadDocRelation())
            {
                result = QueryPartCadRelationsById(SourceId, SourceType, RelationshipType, Classification, IsLeftToRight, addtionalQueryString);
                targetClass = settings.GetFileTypeAttrValue();
            }
            else if ((RelationshipType == settings.GetBomPartStructMainClass() && singleLevelWithAdditionalQuery) || (RelationshipType == settings.GetDocStructMainClass() && singleLevelWithAdditionalQuery && variantResolving))
            {
                // The variant path applies to part structure with a query, or document structure
                // with a query when variant resolution is on. Its targets are treated as parts.
                logWriter.WriteLine("--- PdmTree.SingleLevelExpand -> variant expand, relationClass:'" + RelationshipType + "', additionalInfo:'" + addtionalQueryString + "'", true);
                if (IsLeftToRight)
                {
                    result = expandUtil.ExpandLeftToRightVariantPartCad(innovator, new string[] { SourceId }, SourceType, RelationshipType, Classification, addtionalQueryString);
                }
                else
                {
                    result = expandUtil.ExpandRightToLeftVariantPartCad(innovator, new string[] { SourceId }, SourceType, RelationshipType, Classification, addtionalQueryString);
                }
                targetClass = settings.GetPdmPartClass();
            }
            else
            {
                // The generic single-level query gets no extra filter. Its relationship items
                // already carry nested source and target items, so they are not fetched again.
                result = expandUtil.ExpandSingleLevel(innovator, SourceId, RelationshipType, Classification, IsLeftToRight, null);
                refreshRelationItem = false;
            }

            // Left to right, the target id is read from expanded_id for Part-to-CAD, from the
            // configured attribute when the relationship type equals the session's
            // CadFilesRelation value, and from related_id otherwise.
            if (IsLeftToRight)
            {
                if (RelationshipType == settings.GetPartToCadDocRelation())
                {
                    sourceOrTargetProperty = "expanded_id";
                }
                else if (RelationshipType == settings.GetSessionValues()["CadFilesRelation"])
                {
                    sourceOrTargetProperty = settings.GetCadFilesRelatedItemAttr();
                }
                else
                {
                    sourceOrTargetProperty = "related_id";
                }
            }
            else
            {
                // Right to left, the item found is the relationship's source, so source_id names
                // the target.
                sourceOrTargetProperty = "source_id";
            }

            // Relationship items with an empty id are skipped but still take up a slot in
            // RelatedIdList.
            Item[] resultItems = arasUtil.ToItemArray(result);
            RelatedIdList = new string[resultItems.Length];
            for (int index = 0; index < resultItems.Length; index++)
            {
                Item relationItem = resultItems[index];
                if (!arasUtil.IsNullOrEmpty(relationItem.getID()))
                {
                    PdmObject2 sourceObject = null;
                    PdmObject2 targetObject = null;
                    PdmRelation relation = null;
                    // Without a known target class, the relation is built from the item itself,
                    // refetching it only when the query path asked for that.
                    if (targetClass == null)
                    {
                        this.CreateRelationFromItem(SourceType, SourceId, relationItem, sourceOrTargetProperty, IsLeftToRight, out sourceObject, ref targetObject, out relation, refreshRelationItem);
                    }
                    else if (IsLeftToRight)
                    {
                        // With a known class, the target id is read from the chosen property, and
                        // every item is fetched again by id.
                        string targetId = relationItem.getProperty(sourceOrTargetProperty);
                        this.CreateRelationByIds(SourceType, SourceId, targetClass, targetId, RelationshipType, relationItem.getID(), IsLeftToRight, out sourceObject, ref targetObject, out relation);
                    }
                    else
                    {
                        // Right to left with a known class, the relationship is fetched again
                        // first so that its source_id and type can be read.
                        this.CreateRelationFromRelationId(SourceType, SourceId, RelationshipType, relationItem.getID(), sourceOrTargetProperty, IsLeftToRight, out sourceObject, ref targetObject, out relation);
                    }
                    // Only relations whose target object holds a node are registered and reported,
                    // with the source-expand flag off.
                    if (targetObject != null && ((PdmNodeBase)targetObject).CurrentItem().node != null)
                    {
                        RelatedIdList[index] = ((PdmNodeBase)targetObject).CurrentItem().getID();
                        this.RegisterRelation(sourceObject, targetObject, relation, false);
                    }
                }
            }
            return resultItems.Length != 0;
        }

        /// <summary>
        /// Gathers the asSavedId attribute of every cached relation's related_id, removing
        /// duplicates. It fetches those items of the configured file type in one query with the
        /// configured select list, and adds any not yet cached to the object cache. When no
        /// relation has the attribute, no query is made.
        /// </summary>
        public void CollectCadStructureAsSavedIds()
        {
            HashSet<string> asSavedIds = new HashSet<string>();
            List<string> selectProperties;
            List<Item> foundItems;
            foreach (KeyValuePair<string, PdmRelation> relation in relations)
            {
                Item relationItem = ((PdmNodeBase)relation.Value).CurrentItem();
                if (relationItem != null)
                {
                    string asSavedId = relationItem.getPropertyAttribute("related_id", "asSavedId");
                    if (!string.IsNullOrEmpty(asSavedId) && !asSavedIds.Contains(asSavedId))
                    {
                        asSavedIds.Add(asSavedId);
                    }
                }
            }
            if (asSavedIds.Count == 0)
            {
                return;
            }
            selectProperties = settings.GetConfigItemConfigAttrList(settings.GetFileTypeAttrValue(), true);
            ItemQueryService queryService = new ItemQueryService(innovator, settings, logWriter);
            foundItems = queryService.GetItemsFromIdSet(settings.GetFileTypeAttrValue(), asSavedIds, selectProperties);
            logWriter.WriteLine("PdmTree.CollectCadStructureAsSavedIds -> _Objects.Count (before):" + objects.Count.ToString(), true);
            for (int index = 0; index < foundItems.Count; index++)
            {
                Item foundItem = foundItems[index];
                if (!objects.ContainsKey(foundItem.getID()))
                {
                    objects.Add(foundItem.getID(), new PdmObject2(innovator, settings, ref foundItem, ref logWriter));
                }
            }
            logWriter.WriteLine("PdmTree.CollectCadStructureAsSavedIds -> _Objects.Count (after):" + objects.Count.ToString(), true);
        }

        /// <summary>
        /// Removes the ids only from the object cache; relations and groupings that mention them
        /// stay.
        /// </summary>
        public void RemoveObjectsById(HashSet<string> _IDListToExpandHT)
        {
            foreach (string localStr in _IDListToExpandHT)
            {
                if (objects.ContainsKey(localStr))
                {
                    objects.Remove(localStr);
                }
            }
        }

        /// <summary>
        /// Appends every cached relation as XML to RootEntryEl. A relation's target can be swapped
        /// for a replacement object that shares its part number and classification. Each swapped
        /// key adds one warning message after all relations are written. AlsoAppendObjs also
        /// appends every cached object.
        /// </summary>
        public void AppendToXml(ref XmlElement RootEntryEl, IDictionary<string, PdmObject2> pdmReplaceObjectsHT = null, bool AlsoAppendObjs = false)
        {
            XmlResponseFactory responseFactory = new XmlResponseFactory(innovator, settings, logWriter, RootEntryEl.OwnerDocument);
            ICollection<PdmRelation> CAD_ItemRelations = GetRelations();
            // When preloading is on, node data for all relations is loaded before their properties
            // are read.
            if (settings.IsPreLoadPdmNodeData())
            {
                expandUtil.ExpandObjects(innovator, settings, CAD_ItemRelations);
            }

            Dictionary<string, string> warnings = new Dictionary<string, string>();
            string docStructMainClass = settings.GetDocStructMainClass();
            string partNumberAttr = settings.GetFilePartNumberAttr();
            string classificationProperty = "classification";
            foreach (PdmRelation relation in CAD_ItemRelations)
            {
                string partNumber = ((PdmNodeBase)relation.Lock()).CurrentItem().getProperty(partNumberAttr);
                string classification = ((PdmNodeBase)relation.Lock()).CurrentItem().getProperty(classificationProperty);
                // The replacement key is the target's part number followed by its classification.
                // For example, part number P1 with classification C gives "P1C".
                string replaceKey = partNumber + classification;
                PdmObject2 replaceObject = null;
                // A replacement applies only when the map is non-empty, holds a non-null object
                // for the key, and that object's id differs from the current target's id.
                if (pdmReplaceObjectsHT != null && pdmReplaceObjectsHT.Count > 0 && pdmReplaceObjectsHT.TryGetValue(replaceKey, out replaceObject) && replaceObject != null && ((PdmNodeBase)replaceObject).CurrentItem().getID() != ((PdmNodeBase)relation.Lock()).CurrentItem().getID())
                {
                    // Only document structure relations record the id of the target they replaced
                    // before the switch.
                    if (docStructMainClass == ((PdmNodeBase)relation).CurrentItem().getType())
                    {
                        relation.SetSupersedes(((PdmNodeBase)relation.Lock()).CurrentItem().getID());
                    }
                    relation.SetRightObject(replaceObject);
                    // One warning per key, even when several relations were switched to the same
                    // replacement.
                    if (!warnings.ContainsKey(replaceKey))
                    {
                        string replacePartNumber = ((PdmNodeBase)replaceObject).GetItemProperty(settings.GetFilePartNumberAttr());
                        string replaceDescription = replaceObject.Describe();
                        warnings.Add(replaceKey, "Structure uses multiple versions of " + replacePartNumber + ". Using most recent version " + replaceDescription + ".");
                    }
                }
                // Relations from a right-to-left expansion are written read-only.
                relation.SetReadOnly(!isExpanding);
                responseFactory.AppendNodeElements((PdmNodeBase)relation, true, ref RootEntryEl);
            }
            foreach (KeyValuePair<string, string> warning in warnings)
            {
                arasUtil.AddMessageToUser(warning.Value, MessageType.Warning, ref RootEntryEl);
            }
            // Combining a replacement map with AlsoAppendObjs is only logged as unsupported; the
            // objects are still appended.
            if (AlsoAppendObjs)
            {
                if (pdmReplaceObjectsHT != null)
                {
                    logWriter.WriteLine("PdmTree.AppendRelationsToXML -> both (pdmReplaceObjectsHT != null) and (AlsoAppendObjs = true) are true. This is not supported -> ERROR!", true);
                }
                ICollection<PdmObject2> objectValues = GetObjects();
                settings.RetrieveAndSaveFlexibleItemInfo("PdmTree.AppendRelationsToXML", objectValues);
                if (settings.IsPreLoadPdmNodeData())
                {
                    expandUtil.ExpandObjects(innovator, settings, objectValues);
                }
                foreach (PdmObject2 pdmObject in objectValues)
                {
                    responseFactory.AppendItem(pdmObject, true, ref RootEntryEl);
                }
            }
        }

        public void AppendToXmlWithDefaults(ref XmlElement RootEntryEl, bool appendRoot = false, bool summaryOnly = true)
        {
            this.AppendToXmlCore(false, summaryOnly, ref RootEntryEl, appendRoot);
        }

        /// <summary>
        /// Writes the cached objects (unless skipObjects) and then all relations into RootEntryEl.
        /// When version alignment applies, ItemCollectionMerger fills a replacement map that
        /// AppendToXml then uses to redirect relations. summaryOnly is passed to every object
        /// append, and in the summary case alignment does not run.
        /// </summary>
        public void AppendToXmlCore(bool skipObjects, bool summaryOnly, ref XmlElement RootEntryEl, bool appendRoot = false)
        {
            XmlResponseFactory responseFactory = new XmlResponseFactory(innovator, settings, logWriter, RootEntryEl.OwnerDocument);
            // The map starts empty and is sized to the object count; it stays empty unless the
            // merger fills it, so AppendToXml then changes no targets.
            IDictionary<string, PdmObject2> replaceObjects = new Dictionary<string, PdmObject2>(objects.Values.Count);
            if (!skipObjects)
            {
                ICollection<PdmObject2> objectValues = GetObjects();
                List<PdmObject2> objectList = new List<PdmObject2>();
                objectList.AddRange(objectValues);
                // The root joins the list only for a full, left-to-right, version-aligned output,
                // and not when the source type is the design table relation type, so that the
                // merger can consider it.
                if (rootObject != null && !summaryOnly && isExpanding && settings.IsAlignVersionsInCadStructure())
                {
                    if (string.IsNullOrEmpty(GetSourceType()) || GetSourceType() != settings.GetDesignTableRelType())
                    {
                        objectList.Add(rootObject);
                    }
                }
                // Parts are prefetched only when the first object in the list is a CAD class; the
                // other objects are not checked.
                if (isExpanding && objectList.Count > 0 && settings.IsPreFetchPartsForCadAttributeMapping() && !settings.IsUseBomPartStructure() && settings.IsCadClass(((PdmNodeBase)objectList[0]).CurrentItem().getType()))
                {
                    arasUtil.fetchPartsForQueryResult(objectList);
                    logWriter.WriteLine("After fetchPartsForQueryResult", true);
                }
                settings.RetrieveAndSaveFlexibleItemInfo("PdmTree.AppendToXML", objectList);
                if (settings.IsPreLoadPdmNodeData())
                {
                    expandUtil.ExpandObjects(innovator, settings, objectList);
                }
                // With alignment on, every object except the root is appended, because the root
                // was only added for merging.
                if (!summaryOnly && isExpanding && settings.IsAlignVersionsInCadStructure())
                {
                    ItemCollectionMerger merger = new ItemCollectionMerger();
                    merger.MergeClassifiedItems(innovator, settings, objectList, expandRootType, rootIds, ref replaceObjects, ref logWriter);
                    foreach (PdmObject2 pdmObject in objectList)
                    {
                        if (rootObject == null || ((PdmNodeBase)pdmObject).CurrentItem().getID() != ((PdmNodeBase)rootObject).CurrentItem().getID())
                        {
                            responseFactory.AppendItem(pdmObject, summaryOnly, ref RootEntryEl);
                        }
                    }
                }
                else
                {
                    foreach (PdmObject2 pdmObject in objectList)
                    {
                        responseFactory.AppendItem(pdmObject, summaryOnly, ref RootEntryEl);
                    }
                }
                // Appends the root separately when it is not already a cached object, which
                // requires a root object.
                if (appendRoot && !ContainsObject(((PdmNodeBase)rootObject).CurrentItem().getID()))
                {
                    responseFactory.AppendNode((PdmNodeBase)rootObject, ref RootEntryEl);
                }
            }
            // Relations are written after the objects in every case.
            AppendToXml(ref RootEntryEl, replaceObjects, false);
        }

        /// <summary>
        /// Builds or reuses the source and target objects of one relationship item and creates the
        /// relation. With refresh on, the item is fetched again and everything is rebuilt by id
        /// through CreateRelationByIds. With refresh off, the nested source_id and related_id items
        /// are used, swapped for right to left. Cached objects and relations are kept when their id
        /// already exists, but the returned relation always uses the new wrappers.
        /// </summary>
        private void CreateRelationFromItem(string sourceType, string sourceId, Item relationItem, string targetProperty, bool isLeftToRight, out PdmObject2 sourceObject, ref PdmObject2 targetObject, out PdmRelation relation, bool refreshRelationItem = true)
        {
            Item refreshedItem = relationItem;
            if (refreshRelationItem)
            {
                // The refreshed item must exist; RequireItem is given a message naming the
                // relationship type.
                refreshedItem = relationItem.apply("get");
                arasUtil.RequireItem(refreshedItem, string.Format("Could not refresh relation item '{0}'.", relationItem.getType()), null);
                string targetId = refreshedItem.getProperty(targetProperty);
                string targetType = refreshedItem.getPropertyAttribute(targetProperty, "type");
                // A source_id with no type attribute falls back to the name attribute of
                // source_type.
                if (arasUtil.IsNullOrEmpty(targetType) && targetProperty.Equals("source_id"))
                {
                    targetType = refreshedItem.getPropertyAttribute("source_type", "name");
                }
                this.CreateRelationByIds(sourceType, sourceId, targetType, targetId, refreshedItem.getType(), relationItem.getID(), isLeftToRight, out sourceObject, ref targetObject, out relation);
                return;
            }

            // Right to left, the item on the related_id side is treated as the source, matching
            // the other direction.
            Item sourceItem = null;
            if (isLeftToRight)
            {
                sourceItem = relationItem.getItemsByXPath("source_id/Item");
            }
            else
            {
                sourceItem = relationItem.getItemsByXPath("related_id/Item");
            }
            arasUtil.RequireItem(sourceItem, "Could not retrieve source item " + sourceId, null);
            sourceObject = new PdmObject2(innovator, settings, ref sourceItem, ref logWriter);
            if (sourceItem != null)
            {
                string sourceItemId = sourceItem.getID();
                // First seen wins: an object already cached under this id is not replaced.
                if (!objects.ContainsKey(sourceItemId))
                {
                    objects[sourceItemId] = sourceObject;
                }
            }

            Item targetItem = null;
            if (isLeftToRight)
            {
                targetItem = relationItem.getItemsByXPath("related_id/Item");
            }
            else
            {
                targetItem = relationItem.getItemsByXPath("source_id/Item");
            }
            arasUtil.RequireItem(sourceItem, "Could not retrieve target item.", null);
            targetObject = new PdmObject2(innovator, settings, ref targetItem, ref logWriter);
            // A target with no node is wrapped but not cached.
            if (targetItem != null && targetItem.node != null)
            {
                string targetItemId = targetItem.getID();
                if (!objects.ContainsKey(targetItemId))
                {
                    objects[targetItemId] = targetObject;
                }
            }

            // The relation is cached only if its id is new, unlike CreateRelation, which
            // overwrites.
            relation = new PdmRelation(innovator, settings, sourceObject, relationItem, targetObject, isLeftToRight, ref logWriter);
            string relationId = relationItem.getID();
            if (!relations.ContainsKey(relationId))
            {
                relations[relationId] = relation;
            }
        }

        /// <summary>
        /// Fetches the relationship by type and id, reads the target id and type from
        /// targetProperty, and delegates to CreateRelationByIds, which fetches the relationship a
        /// second time.
        /// </summary>
        private void CreateRelationFromRelationId(string sourceType, string sourceId, string relationType, string relationId, string targetProperty, bool isLeftToRight, out PdmObject2 sourceObject, ref PdmObject2 targetObject, out PdmRelation relation)
        {
            Item relationItem = innovator.getItemById(relationType, relationId);
            string notFoundMessage = "Object of type '{0}' with id '{1}' does not exist.";
            arasUtil.RequireItem(relationItem, string.Format(notFoundMessage, relationType, relationId), null);
            string targetId = relationItem.getProperty(targetProperty);
            string targetType = relationItem.getPropertyAttribute(targetProperty, "type");
            this.CreateRelationByIds(sourceType, sourceId, targetType, targetId, relationItem.getType(), relationItem.getID(), isLeftToRight, out sourceObject, ref targetObject, out relation);
        }

        /// <summary>
        /// Fetches the source, the optional target and the relationship item by id, checking each
        /// with RequireItem, and passes them to CreateRelation. That is up to three server calls
        /// per relation.
        /// </summary>
        private void CreateRelationByIds(string sourceType, string sourceId, string targetType, string targetId, string relationType, string relationId, bool isLeftToRight, out PdmObject2 sourceObject, ref PdmObject2 targetObject, out PdmRelation relation)
        {
            string notFoundMessage = "Object of type '{0}' with id '{1}' does not exist.";
            Item sourceItem = innovator.getItemById(sourceType, sourceId);
            arasUtil.RequireItem(sourceItem, string.Format(notFoundMessage, sourceType, sourceId), null);
            Item targetItem = null;
            if (!arasUtil.IsNullOrEmpty(targetType) && !arasUtil.IsNullOrEmpty(targetId))
            {
                // The target is fetched only when IsNullOrEmpty is false for both type and id;
                // otherwise the relation has no target object.
                targetItem = innovator.getItemById(targetType, targetId);
                arasUtil.RequireItem(targetItem, string.Format(notFoundMessage, targetType, targetId), null);
            }
            // The relationship is always fetched, even when it was read a moment earlier by the
            // caller.
            Item relationItem = innovator.getItemById(relationType, relationId);
            arasUtil.RequireItem(relationItem, string.Format(notFoundMessage, relationType, relationId), null);
            this.CreateRelation(sourceItem, targetItem, relationItem, isLeftToRight, out sourceObject, ref targetObject, out relation);
        }

        /// <summary>
        /// Wraps the items in new PdmObject2 and PdmRelation instances and writes the target and
        /// relation into the caches with indexer assignment, so a later call for the same ids
        /// replaces the earlier wrappers. The source object is not cached. With a null target item,
        /// targetObject keeps whatever value the caller passed in by ref.
        /// </summary>
        private void CreateRelation(Item sourceItem, Item targetItem, Item relationItem, bool isLeftToRight, out PdmObject2 sourceObject, ref PdmObject2 targetObject, out PdmRelation relation)
        {
            sourceObject = new PdmObject2(innovator, settings, ref sourceItem, ref logWriter);
            if (targetItem != null)
            {
                targetObject = new PdmObject2(innovator, settings, ref targetItem, ref logWriter);
            }
            relation = new PdmRelation(innovator, settings, sourceObject, relationItem, targetObject, isLeftToRight, ref logWriter);
            if (targetItem != null)
            {
                string targetId = targetItem.getID();
                // A null target item leaves the object cache untouched.
                objects[targetId] = targetObject;
            }
            string relationId = relationItem.getID();
            relations[relationId] = relation;
        }

        /// <summary>
        /// Adds the relation to the target's group in expandedRelations and to the source's group,
        /// creating the groups on first use. When duplicate supersede is enabled, it also pulls in
        /// the items named by the superseded-by attribute of the source and target group roots.
        /// </summary>
        private void RegisterRelation(PdmObject2 sourceObject, PdmObject2 targetObject, PdmRelation relation, bool isSourceExpand)
        {
            bool enableDuplicateSupersede = settings.IsEnableDuplicateSupersede();
            PdmRelationGroup targetGroup = null;
            // Relations without a target object are grouped only by source.
            if (targetObject != null)
            {
                string targetId = ((PdmNodeBase)targetObject).CurrentItem().getID();
                if (expandedRelations.TryGetValue(targetId, out targetGroup))
                {
                    targetGroup.AddRelation(relation);
                }
                else
                {
                    targetGroup = new PdmRelationGroup(targetObject);
                    expandedRelations.Add(targetId, targetGroup);
                    targetGroup.AddRelation(relation);
                }
            }

            string sourceId = ((PdmNodeBase)sourceObject).CurrentItem().getID();
            PdmRelationGroup sourceGroup = null;
            if (containedRelations.TryGetValue(sourceId, out sourceGroup))
            {
                sourceGroup.AddRelation(relation);
            }
            else
            {
                sourceGroup = new PdmRelationGroup(sourceObject);
                // A new source group goes into variantRelations for design-table relations, and
                // only if that source has no variant group yet; every other relation type goes
                // into containedRelations. An existing group is always looked up in
                // containedRelations.
                if (relation.GetClassName() == settings.GetDesignTableRelType())
                {
                    if (!variantRelations.ContainsKey(sourceId))
                    {
                        variantRelations.Add(sourceId, sourceGroup);
                    }
                }
                else
                {
                    containedRelations.Add(sourceId, sourceGroup);
                }
                sourceGroup.AddRelation(relation);
            }

            // The superseded item is added as a source group when the relation came from a source
            // expansion, and as a plain object otherwise; see AddDuplicateSupersededObject.
            if (enableDuplicateSupersede)
            {
                Item sourceRootItem = ((PdmNodeBase)sourceGroup.Root).CurrentItem();
                string sourceSupersededById = sourceRootItem.getProperty(settings.GetObjSupersededByAttr());
                this.AddDuplicateSupersededObject(sourceRootItem.getType(), sourceSupersededById, isSourceExpand);
                if (targetGroup != null)
                {
                    Item targetRootItem = ((PdmNodeBase)targetGroup.Root).CurrentItem();
                    string targetSupersededById = targetRootItem.getProperty(settings.GetObjSupersededByAttr());
                    this.AddDuplicateSupersededObject(targetRootItem.getType(), targetSupersededById, isSourceExpand);
                }
            }
        }

        /// <summary>
        /// Loads the item named by a superseded-by value and records it. For a source expansion it
        /// is recorded as an empty source group, which also makes ContainsSource treat it as
        /// already expanded. Otherwise it is recorded as a cached object. Empty ids and ids that
        /// are already targets are ignored, and an item that cannot be fetched is only logged.
        /// </summary>
        private void AddDuplicateSupersededObject(string itemType, string itemId, bool isSourceExpand)
        {
            if (!arasUtil.IsNullOrEmpty(itemId) && !expandedRelations.ContainsKey(itemId))
            {
                Item supersededItem = innovator.getItemById(itemType, itemId);
                if (supersededItem == null || supersededItem.isError())
                {
                    logWriter.WriteLine("PdmTree.AddDuplicateSupersededObjToExpandSource -> item with type '" + itemType + "' and id '" + itemId + "' does not exist !", true);
                    return;
                }
                // Existing cache entries win: a group or object already present under this id is
                // not replaced.
                PdmObject2 supersededObject = new PdmObject2(innovator, settings, ref supersededItem, ref logWriter);
                PdmRelationGroup supersededGroup = new PdmRelationGroup(supersededObject);
                if (isSourceExpand)
                {
                    if (!containedRelations.ContainsKey(itemId))
                    {
                        containedRelations.Add(itemId, supersededGroup);
                    }
                }
                else if (!objects.ContainsKey(itemId))
                {
                    objects.Add(itemId, supersededObject);
                }
            }
        }

        /// <summary>
        /// Only preloads node data for all cached relations when the setting is on; nothing else is
        /// changed.
        /// </summary>
        public void PostProcessRelations()
        {
            ICollection<PdmRelation> CAD_ItemRelations = GetRelations();
            if (settings.IsPreLoadPdmNodeData())
            {
                expandUtil.ExpandObjects(innovator, settings, CAD_ItemRelations);
            }
        }

        /// <summary>
        /// Logs, but still returns, a null root; callers in this class either check for null or
        /// need a root object.
        /// </summary>
        public PdmObject2 GetRootObject()
        {
            if (rootObject == null)
            {
                logWriter.WriteLine("PdmTree.RootPdmObject -> _Root == null ", true);
            }
            return rootObject;
        }

        /// <summary>
        /// A value of 0 turns the object limit in LeftToRightMultiExpand off.
        /// </summary>
        public void SetMinExpandedObjects(int value)
        {
            pdmTreeMinNumberOfAlreadyExpandedObjects = value;
        }

        public int GetMinExpandedObjects()
        {
            return pdmTreeMinNumberOfAlreadyExpandedObjects;
        }

        /// <summary>
        /// Set a value above 0 to limit levels; -1 or 0 means no limit.
        /// </summary>
        public void SetNumberOfLevels(int value)
        {
            numberOfLevels = value;
        }

        public int GetNumberOfLevels()
        {
            return numberOfLevels;
        }

        public string GetSourceType()
        {
            return _ExpandForRel;
        }

        /// <summary>
        /// Compared against the design table relation type when AppendToXmlCore decides whether to
        /// include the root object.
        /// </summary>
        public void SetSourceType(string value)
        {
            _ExpandForRel = value;
        }

        public void SetExpanding(bool value)
        {
            isExpanding = value;
        }

        public bool IsExpanding()
        {
            return isExpanding;
        }

        /// <summary>
        /// For the NX client only, sets the persisted flag of each cached object according to
        /// Family relationships. Objects that satisfy RefreshLockedByOther but not CanCheckIn are
        /// collected as CAD ids. Objects for which Supersedes holds are judged from their own
        /// nested relationships, or collected as part ids. After the loop, one batched query per
        /// list marks the objects that have exactly one Family row.
        /// </summary>
        public void SetIsFamilyPartFlags()
        {
            if (settings.IsNxClient())
            {
                logWriter.WriteLine("PdmTree.SetIsFamilyPartFlag", true);
                string cadIdListStr = "";
                string partIdListStr = "";
                foreach (PdmObject2 pdmObject in objects.Values)
                {
                    // CAD documents that are not family templates are collected for a CAD Family
                    // lookup; parts are checked for a single Family row.
                    if (pdmObject.RefreshLockedByOther() && !((PdmNodeBase)pdmObject).CanCheckIn())
                    {
                        // Ids are joined with commas, which makes the later query use its idlist
                        // attribute when there is more than one.
                        if (!string.IsNullOrEmpty(cadIdListStr))
                        {
                            cadIdListStr += ",";
                        }
                        cadIdListStr += ((PdmNodeBase)pdmObject).GetItemProperty("id");
                        ((PdmNodeBase)pdmObject).SetPersisted(false);
                    }
                    else if (pdmObject.Supersedes())
                    {
                        // An object with exactly one nested relationship is decided from the data
                        // already loaded: it is persisted only when that relationship's related
                        // item has exactly one nested row classified "Family".
                        Item relationItems = ((PdmNodeBase)pdmObject).CurrentItem().getItemsByXPath("Relationships/Item");
                        if (relationItems != null && !relationItems.isError() && relationItems.getItemCount() == 1)
                        {
                            Item familyRelations = ((PdmNodeBase)pdmObject).CurrentItem().getItemsByXPath("Relationships/Item/related_id/Item/Relationships/Item");
                            ((PdmNodeBase)pdmObject).SetPersisted(false);
                            if (!familyRelations.isError() && familyRelations.getItemCount() == 1)
                            {
                                string classification = familyRelations.getProperty("classification");
                                if (classification != null && classification.Equals("Family"))
                                {
                                    ((PdmNodeBase)pdmObject).SetPersisted(true);
                                }
                            }
                        }
                        else
                        {
                            // Objects without exactly one nested relationship are reset to not
                            // persisted and queued for the batched Part query.
                            if (!string.IsNullOrEmpty(partIdListStr))
                            {
                                partIdListStr += ",";
                            }
                            partIdListStr += ((PdmNodeBase)pdmObject).GetItemProperty("id");
                            ((PdmNodeBase)pdmObject).SetPersisted(false);
                        }
                    }
                    else if (((PdmNodeBase)pdmObject).CanCheckIn())
                    {
                        ((PdmNodeBase)pdmObject).SetPersisted(false);
                    }
                }

                // The Part query returns each part with its CAD relationships and, for the NX
                // client, the Family rows beneath them.
                if (!string.IsNullOrEmpty(partIdListStr))
                {
                    logWriter.WriteLine("PdmTree.SetIsFamilyPartFlag -> Expand Part CAD relation with CAD structure / Family", true);
                    Item partResult = QueryPartCadRelationsByIdListStr(partIdListStr, "Part", settings.GetPartToCadDocRelation(), "", "");
                    if (partResult != null && partResult.getItemCount() >= 1)
                    {
                        for (int index = 0; index < partResult.getItemCount(); index++)
                        {
                            // A single result is the item itself, so indexing is used only when
                            // more than one part came back.
                            Item partItem = partResult;
                            if (partResult.getItemCount() > 1)
                            {
                                partItem = partResult.getItemByIndex(index);
                            }
                            Item familyRelations = partItem.getItemsByXPath("Relationships/Item/related_id/Item/Relationships/Item");
                            // Only parts that are cached and have exactly one Family row beneath
                            // their CAD relationship are marked persisted.
                            if (!familyRelations.isError() && familyRelations.getItemCount() == 1 && objects.ContainsKey(partItem.getProperty("id")))
                            {
                                string classification = familyRelations.getProperty("classification");
                                if (classification != null && classification.Equals("Family"))
                                {
                                    ((PdmNodeBase)objects[partItem.getProperty("id")]).SetPersisted(true);
                                }
                            }
                        }
                    }
                }

                if (!string.IsNullOrEmpty(cadIdListStr))
                {
                    logWriter.WriteLine("PdmTree.SetIsFamilyPartFlag -> Expand CAD structure / Family relation", true);
                    // The CAD ids are expanded one level with a Family classification filter and
                    // an empty resolution, which becomes AsSaved, without the design-table
                    // relationship.
                    Item cadResult = QueryCadStructureByIdListStr(cadIdListStr, "CAD", settings.GetDocStructMainClass(), "Family", 1, "", false);
                    if (cadResult != null && cadResult.getItemCount() >= 1)
                    {
                        for (int index = 0; index < cadResult.getItemCount(); index++)
                        {
                            // As above, a lone result is used directly and a collection is
                            // indexed.
                            Item cadItem = cadResult;
                            if (cadResult.getItemCount() > 1)
                            {
                                cadItem = cadResult.getItemByIndex(index);
                            }
                            Item familyRelations = cadItem.getItemsByXPath("Relationships/Item");
                            // A CAD item with exactly one Family relationship marks the cached
                            // object named by that relationship's source_id as persisted.
                            if (!familyRelations.isError() && familyRelations.getItemCount() == 1 && objects.ContainsKey(familyRelations.getProperty("source_id")))
                            {
                                ((PdmNodeBase)objects[familyRelations.getProperty("source_id")]).SetPersisted(true);
                            }
                        }
                    }
                }
            }
        }
    }
}

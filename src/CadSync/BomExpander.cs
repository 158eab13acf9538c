/*
 * Filters a part or CAD structure read from Aras Innovator down to the relations whose
 * configuration expressions hold for a product variant, and passes each surviving parent, relation
 * and child to a caller-supplied RelationAction. There are three entry paths. ExpandPart applies
 * one tier per server call and recurses down to a level count. ResolveConfigurationRepeat fetches
 * many tiers in one repeat query, batch-evaluates every expression in the result, deletes the
 * failing relation nodes from the DOM and then walks the rest. ResolveConfigurationRepeatPerf
 * works on flat BOM rows from a server method and filters id dictionaries instead of XML. All
 * three decide validity through IsValidConfiguration, EvaluateExpression, EvaluateBomConfiguration
 * and EvaluateSubexpressions, using a variant's option names and parameter dictionary, which a
 * one-entry cache keyed by variant name keeps between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.XPath;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace CadSync
{
    internal class BomExpander
    {
        #region "Members"
        /// <summary>
        /// Loads AML text into Items, fetches items set-based and supplies the IsNullOrEmpty and
        /// RequireItem checks reached through the ArasUtilities cast. The main constructor creates
        /// it, and the copy constructor shares the same object.
        /// </summary>
        private ArasUtil _ArasUtil = null;
        /// <summary>
        /// Supplies the class names, trace level, custom method names and configuration name that
        /// the queries are built from, and is the target of every Log call. GetPdmSessionInfo falls
        /// back to _ArasUtil.SessionInfo when it is null.
        /// </summary>
        private PdmSessionInfo _PdmSessionInfoObj = null;

        /// <summary>
        /// One-entry cache of the last resolved variant: its name, its option names and its
        /// parameter dictionary. SetVariantCache fills all three together, and only when the name
        /// is non-empty and both collections are non-null. A variant that has no options or no
        /// parameters is therefore queried again on every use.
        /// </summary>
        private string _cachedVariant;
        private HashSet<string> _cachedHashVariantOpts;
        private Dictionary<string, string> _cachedD2VariantOpts;

        //removed relations, searched for parts that are not loaded yet
        private ArrayList _ConfigExprNodeList;

        //Key is iItem id.
        private Dictionary<string, Item> _CachedItems;

        /// <summary>
        /// Holds the instance ids of every BOM relation that removeRelation deleted, so that a
        /// failing instance under an already deleted BOM is skipped rather than deleted twice. It
        /// is reset for each root item.
        /// </summary>
        private HashSet<string> _removedInstanceIds;

        /// <summary>
        /// These defaults hold only until a constructor runs: the main constructor overwrites all
        /// three from the session and the copy constructor copies them. Every XPath and AML string
        /// in the class is built from these names, so they must match the item types the server
        /// returns.
        /// </summary>
        private string _RootObjectType = "Part";
        private string _ReferenceRelationType = "Part BOM";
        private string _InstanceRelationType = "BOM Instance";

        private bool _UseStructureCache = true;

        /// <summary>
        /// AML fragment appended inside every TS_ConfigurationExpression get in this class. It
        /// requests each expression's TS_ConfExprBOMConfig rows with their TS_BOMConfiguration, and
        /// for each configuration the milestone-from, milestone-to, lot and option items. That
        /// nested shape is what EvaluateExpression, EvaluateBomConfiguration and
        /// ExtractPropertyValue navigate, and the property names come from the same ExpressionNames
        /// constants.
        /// </summary>
        private readonly string _TS_ConfigurationExpressionDefaultProps =
                    "<Relationships><Item type=\"TS_ConfExprBOMConfig\" action=\"get\">\r\n\t<related_id>\r\n\t\t<Item action=\"get\" type=\"TS_BOMConfiguration\">\r\n\t\t<"
                    + ExpressionNames.MilestoneProperty + "_from>\r\n\t\t\t<Item type=\"TS_Milestone\" action=\"get\"/>\r\n\t\t</"
                    + ExpressionNames.MilestoneProperty + "_from>\r\n\t\t<"
                    + ExpressionNames.MilestoneProperty + "_to>\r\n\t\t\t<Item type=\"TS_Milestone\" action=\"get\"/>\r\n\t\t</"
                    + ExpressionNames.MilestoneProperty + "_to>\r\n\t\t<"
                    + ExpressionNames.LotProperty + ">\r\n\t\t\t<Item type=\"TS_Lot\" action=\"get\"/>\r\n\t\t</"
                    + ExpressionNames.LotProperty + ">\r\n\t\t<"
                    + ExpressionNames.OptionProperty + "><Item action=\"get\" type=\"" + ExpressionNames.OptionName + "\"/>\r\n\t\t</"
                    + ExpressionNames.OptionProperty + ">\r\n\t\t</Item>\r\n\t</related_id>\r\n</Item></Relationships>";

        #endregion

        /// <summary>
        /// Shares the source's session, utility object and type names but starts with empty state.
        /// The variant cache, item cache, removed-node list and removed-id set are not copied, so
        /// ProcessPendingRelation seeds the variant cache itself through SetVariantCache.
        /// </summary>
        public BomExpander(BomExpander original)
        {
            this._PdmSessionInfoObj = original._PdmSessionInfoObj;
            this._ArasUtil = original._ArasUtil;

            this._UseStructureCache = original._UseStructureCache;

            this._RootObjectType = original._RootObjectType;
            this._ReferenceRelationType = original._ReferenceRelationType;
            this._InstanceRelationType = original._InstanceRelationType;

            this.GetPdmSessionInfo().Log("Expand.Expand (copy) -> _RootObjectType:'" + this._RootObjectType + "_ReferenceRelationType:'" + this._ReferenceRelationType + ", _InstanceRelationType:'" + this._InstanceRelationType + "'", 1);
        }

        /// <summary>
        /// Takes the temp file writer from the session when none is given, builds the utility
        /// object on it, then picks the three type names that every query and XPath below uses.
        /// </summary>
        public BomExpander(PdmSessionInfo pdmSessionInfoObj, bool SupportLegacyCatiaConfigStructuresLeftToRight, TempFileWriter tfw = null)
        {
            this._PdmSessionInfoObj = pdmSessionInfoObj;

            if (tfw == null)
            {
                tfw = this._PdmSessionInfoObj.GetTempFileWriter();
            }
            _ArasUtil = new ArasUtil(pdmSessionInfoObj, tfw);

            // True selects the part classes (part, BOM main class, BOM instance). False selects
            // the document classes (file type, doc struct main class, CAD instance).
            // ResolveConfigurationRepeat compares the root type with the literal "CAD" when it
            // looks for an action override, so that override depends on this choice.
            if (SupportLegacyCatiaConfigStructuresLeftToRight)
            {
                this._RootObjectType = this.GetPdmSessionInfo().GetPdmPartClass();
                this._ReferenceRelationType = this.GetPdmSessionInfo().GetBomPartStructMainClass();
                this._InstanceRelationType = this.GetPdmSessionInfo().GetPdmBomInstanceClass();
            }
            else
            {
                this._RootObjectType = this.GetPdmSessionInfo().GetFileTypeAttrValue();
                this._ReferenceRelationType = this.GetPdmSessionInfo().GetDocStructMainClass();
                this._InstanceRelationType = this.GetPdmSessionInfo().GetPdmCadInstanceClass();
            }

            this.GetPdmSessionInfo().Log("Expand.Expand -> _RootObjectType:'" + this._RootObjectType + "_ReferenceRelationType:'" + this._ReferenceRelationType + ", _InstanceRelationType:'" + this._InstanceRelationType + "'", 1);
        }

        #region "Public Methods/Functions"

        #region "Resolve Configuration"
        /// <summary>
        /// Called once per root item, so that the ids recorded while filtering one root do not
        /// suppress removals under the next one.
        /// </summary>
        private void resetRemovedInstanceIds()
        {
            this._removedInstanceIds = new HashSet<string>();
        }

        /// <summary>
        /// Passes null for levels, variant and delegate. ReadExpandParameters then reads both
        /// levels and variant from the item's attributes and throws if either is missing. With a
        /// null flag, the CAD-model indicator is never set.
        /// </summary>
        public Item ExpandPart(Item iPart, Innovator inno)
        {
            bool? bNull = null;
            return this.ExpandPart(iPart, inno, null, null, null, ref bNull);
        }

        /// <summary>
        /// Rejects an empty id or a null Innovator, then fetches the root by type and id.
        /// ExpandPart uses levelsAbove as the level count unless variant is null. In that case both
        /// values are read from the fetched item's attributes, and a levels attribute, if present,
        /// replaces levelsAbove.
        /// </summary>
        public Item ExpandPartById(string sourceId, Innovator inno, ulong levelsAbove, string variant, RelationAction addRelationsDelegate, ref bool? bCadDataModelIsUsed)
        {
            if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(sourceId) || inno == null) { throw new ArgumentException(); }

            Item iSource = inno.getItemById(_RootObjectType, sourceId);
            return this.ExpandPart(iSource, inno, levelsAbove, variant, addRelationsDelegate, ref bCadDataModelIsUsed);
        }

        /// <summary>
        /// Same expansion without tracking the CAD-model flag, because a null flag is never set.
        /// </summary>
        public Item ExpandPartById(string sourceId, Innovator inno, ulong levelsAbove, string variant, RelationAction addRelationsDelegate)
        {
            bool? bNull = null;
            return this.ExpandPartById(sourceId, inno, levelsAbove, variant, addRelationsDelegate, ref bNull);
        }

        /// <summary>
        /// An empty name or a null collection leaves the previous cache entry in place rather than
        /// clearing it.
        /// </summary>
        public void SetVariantCache(string variant, HashSet<string> hVariantOpts, Dictionary<string, string> dVariantOpts)
        {
            if (!((ArasUtilities)_ArasUtil).IsNullOrEmpty(variant) && hVariantOpts != null && dVariantOpts != null)
            {
                _cachedVariant = variant;
                _cachedHashVariantOpts = hVariantOpts;
                _cachedD2VariantOpts = dVariantOpts;
            }
        }

        /// <summary>
        /// Expands one root item, or each item of a collection, one tier per server call. For each
        /// item it appends a query for the direct BOM relations with their own and their instances'
        /// configuration expressions, applies it, and deletes the relations whose expressions fail
        /// for the variant. While the level count allows, it recurses into each surviving related
        /// part and splices the expanded copy back into the parent's DOM. The delegate, when given,
        /// receives every surviving parent, BOM and child.
        /// </summary>
        private Item ExpandPart(Item iPart, Innovator inno, ulong? levels, string variant, RelationAction addRelationsDelegate, ref bool? bCadDataModelIsUsed)
        {
            if (inno == null)
            {
                throw new ArgumentNullException("variant");
            }

            // A null node marks the result as still empty: the first applied item is copied in
            // whole and later ones are appended.
            Item result = inno.newItem();
            result.node = null;

            if (iPart == null)
            {
                // A null item yields an error Item rather than an exception.
                return inno.newError("Innovator and Item required");
            }

            int itemCount = iPart.getItemCount();
            bool isCollection = iPart.isCollection();
            int index = 0;
            // The post-increment runs the body itemCount times with index one ahead, hence
            // getItemByIndex(index - 1). A non-collection item is used as it is.
            while (index++ < itemCount)
            {
                this.resetRemovedInstanceIds();

                Item currentPart = isCollection ? iPart.getItemByIndex(index - 1) : iPart;
                if (currentPart != null)
                {
                    // Whatever action the caller set is replaced, so the item is read again with
                    // the configuration query appended.
                    currentPart.setAction("get");
                }
                else
                {
                    throw new ArgumentException("No valid Part entered");
                }

                // After the first item both values are set, so the later items of a collection
                // reuse the first item's levels and variant.
                ReadExpandParameters(ref levels, ref variant, currentPart, _RootObjectType);

                IList<XPathNavigator> relationsToDelete = new List<XPathNavigator>();
                // Both control attributes are stripped before the apply, so that only the query
                // reaches the server. Their values have already been read above.
                currentPart.removeAttribute(ExpressionNames.FilterProperty);
                currentPart.removeAttribute("levels");
                // Adds a request for the BOM relations with their configuration expressions and
                // the instance relations with theirs. This is what the XPaths below rely on.
                currentPart = this.AppendConfigurationQuery(currentPart, true, inno);

                Item appliedPart = currentPart.apply();
                XPathNavigator navigator = appliedPart.dom.CreateNavigator();
                // Direct BOM relations of each root item in the applied result. The same path is
                // selected again after the deletions, so only surviving relations are walked.
                string partBomXPath = ".//Result/Item[@type='" + _RootObjectType + "']/Relationships/Item[@type='" + _ReferenceRelationType + "']";
                XPathNodeIterator partBoms = navigator.Select(partBomXPath);

                while (partBoms.MoveNext())
                {
                    XPathNavigator partBom = partBoms.Current;
                    // The first iterator holds the BOM relation's own expressions. The second
                    // holds the expressions of its instance relations, found at any depth under
                    // the BOM.
                    XPathNodeIterator bomConfigExprs = partBom.Select(".//" + ExpressionNames.ConfigurationExpressionProperty + "/Item[@type='TS_ConfigurationExpression']");
                    XPathNodeIterator instanceConfigExprs = partBom.Select(".//Relationships/Item[@type='" + _InstanceRelationType + "']/" + ExpressionNames.ConfigurationExpressionProperty + "/Item[@type='TS_ConfigurationExpression']");

                    HashSet<string> hVariantOpts = null;
                    Dictionary<string, string> dVariantOpts = null;
                    // Options are looked up per BOM relation. On a cache miss with a variant whose
                    // options or parameters come back null, nothing is cached, so
                    // GetVariantAndOptions runs again for the next BOM.
                    if (variant == _cachedVariant)
                    {
                        hVariantOpts = _cachedHashVariantOpts;
                        dVariantOpts = _cachedD2VariantOpts;
                    }
                    else
                    {
                        Item iVariant = this.GetVariantAndOptions(inno, variant);
                        if (iVariant != null && iVariant.getItemCount() > 0)
                        {
                            XPathNavigator variantNavigator = iVariant.dom.CreateNavigator();
                            hVariantOpts = this.GetVariantOptions(variantNavigator);
                            dVariantOpts = this.GetVariantParameters(variantNavigator);
                        }
                        this.SetVariantCache(variant, hVariantOpts, dVariantOpts);
                    }

                    // Instance expressions are checked one by one only when the BOM's
                    // ts_is_configured value is exactly "1". Each failing one is queued as a
                    // clone, so the deletion can happen after the iterators are done.
                    if (instanceConfigExprs.Count > 0 && this.ExtractPropertyValue(partBom.NamespaceURI, partBom, "ts_is_configured") == "1")
                    {
                        while (instanceConfigExprs.MoveNext())
                        {
                            if (!this.IsValidConfiguration(inno, instanceConfigExprs.Current, null, hVariantOpts, dVariantOpts))
                            {
                                relationsToDelete.Add(instanceConfigExprs.Current.Clone());
                            }
                        }
                    }

                    // Each BOM-level expression is ANDed with the instance expressions the shared
                    // iterator still yields. After the loop above has consumed that iterator, the
                    // BOM is judged on its own expression alone.
                    while (bomConfigExprs.MoveNext())
                    {
                        if (!this.IsValidConfiguration(inno, bomConfigExprs.Current, instanceConfigExprs, hVariantOpts, dVariantOpts))
                        {
                            relationsToDelete.Add(bomConfigExprs.Current.Clone());
                        }
                    }
                }

                // Deletions wait until every BOM has been visited, because deleting nodes would
                // disturb the XPath iterators still walking the same DOM. Passing true makes
                // removeRelation climb from the expression item to its relation first.
                foreach (XPathNavigator relation in relationsToDelete)
                {
                    this.removeRelation(relation, true);
                }

                // Nullable arithmetic decides the depth: null fails both tests, 0 always expands,
                // and any other count expands only while it is above 1. Trace with levels 3: the
                // root expands its children with 2, they expand theirs with 1, and those come back
                // without children, so three tiers are returned. The walk also runs for a delegate
                // alone, so the direct relations still reach it.
                bool expandChildren = levels - 1 > 0 || levels == 0;
                if (expandChildren || addRelationsDelegate != null)
                {
                    XPathNodeIterator validPartBoms = navigator.Select(partBomXPath);
                    while (validPartBoms.MoveNext())
                    {
                        XPathNodeIterator relatedParts = validPartBoms.Current.Select("./related_id/Item[@type='" + _RootObjectType + "']");
                        while (relatedParts.MoveNext())
                        {
                            XmlDocument doc = inno.newXMLDocument();
                            // These attributes travel into the loaded Item. The recursive call
                            // gets childLevels and variant as arguments, both non-null by then, so
                            // ReadExpandParameters does not read the attributes back, and the
                            // recursion strips them before applying.
                            relatedParts.Current.CreateAttribute(null, "levels", doc.NamespaceURI, Convert.ToString(levels - 1));
                            relatedParts.Current.CreateAttribute(null, ExpressionNames.FilterProperty, doc.NamespaceURI, variant);

                            Item relatedPart = null;
                            // Each inline related part is loaded as its own Item. An error Item or
                            // a failed load ends the whole expansion with a PwbException.
                            _ArasUtil.LoadXmlToItem(relatedParts.Current.OuterXml, inno, ref relatedPart);
                            if (relatedPart != null && !relatedPart.isError())
                            {
                                if (addRelationsDelegate != null)
                                {
                                    // The parent is the part two levels up, above the BOM
                                    // relation's Relationships element.
                                    this.AddRelation(inno, addRelationsDelegate, validPartBoms.Current.SelectSingleNode("../.."), validPartBoms.Current, relatedPart);
                                    // The flag only ever moves to true, and only when the caller
                                    // passed a non-null value, so null means the caller does not
                                    // track it.
                                    if (bCadDataModelIsUsed.HasValue)
                                    {
                                        bCadDataModelIsUsed = true;
                                    }
                                }

                                if (expandChildren)
                                {
                                    // Zero stays zero, so an unlimited expansion stays unlimited
                                    // at every depth. Any other count drops by one per tier.
                                    ulong? childLevels = (levels.HasValue && levels.Value != 0) ? levels - 1 : levels;
                                    // The recursion returns the child with its own filtered
                                    // relations. That item replaces the inline related node in
                                    // this parent's DOM, so the final result is one nested tree.
                                    XPathNodeIterator expandedParts = this.ExpandPart(relatedPart, inno, childLevels, variant, addRelationsDelegate, ref bCadDataModelIsUsed).dom.CreateNavigator().Select(".//Result/Item[@type='" + _RootObjectType + "']");
                                    while (expandedParts.MoveNext())
                                    {
                                        relatedParts.Current.ReplaceSelf(expandedParts.Current);
                                    }
                                }
                            }
                            else
                            {
                                throw new PwbException("Invalid Part. Part for expand is not valid.", "");
                            }
                        }
                    }
                }

                // The same accumulation as for the result marker: the first item's node and XML
                // fill the empty result, and later items are appended to it.
                if (result.node == null)
                {
                    result.node = appliedPart.node;
                    result.dom.InnerXml = appliedPart.dom.InnerXml;
                }
                else
                {
                    result.appendItem(appliedPart);
                }
            }

            return result;
        }

        /// <summary>
        /// Loads every relation of the given type directly under the BOM's Relationships element
        /// into one Item array. For the instance type, this is the instance list handed to the
        /// delegate.
        /// </summary>
        private static Item[] LoadRelationshipItems(Innovator inno, XPathNavigator partBom, ArasUtil arasUtil, string relationType)
        {
            List<Item> items = new List<Item>();
            XPathNodeIterator relations = partBom.Select("./Relationships/Item[@type='" + relationType + "']");
            while (relations.MoveNext())
            {
                arasUtil.LoadXmlToItem(relations.Current.OuterXml, inno, ref items);
            }
            return items.ToArray();
        }

        /// <summary>
        /// Whatever path is taken, the item's type must equal the root type exactly, by ordinal
        /// comparison.
        /// </summary>
        private static void ReadExpandParameters(ref ulong? levels, ref string variant, Item part, string rootObjectType)
        {
            // When either argument is missing, both are read from the item's filter and levels
            // attributes, so a supplied variant is replaced as well. A supplied levels value
            // survives when the attribute is absent. After this step both must be set, or
            // ArgumentNullException is thrown.
            if (variant == null || !levels.HasValue)
            {
                variant = part.getAttribute(ExpressionNames.FilterProperty);
                try
                {
                    string levelsStr = part.getAttribute("levels");
                    if (levelsStr != null)
                    {
                        // Text that Convert.ToUInt64 rejects, such as "-1" or "abc", is turned
                        // into ArgumentOutOfRangeException by the catch below.
                        levels = Convert.ToUInt64(levelsStr);
                    }
                }
                catch (Exception)
                {
                    throw new ArgumentOutOfRangeException("levels");
                }

                if (variant == null)
                {
                    throw new ArgumentNullException(ExpressionNames.FilterProperty);
                }
                if (!levels.HasValue)
                {
                    throw new ArgumentNullException("levels");
                }
            }

            if (!string.Equals(part.getType(), rootObjectType, StringComparison.Ordinal))
            {
                throw new Exception("Item of type Part required");
            }
        }

        /// <summary>
        /// Fetches a root item and its BOM structure over levelsAbove tiers in one repeat query, or
        /// through a configured custom server method, and filters it for the variant or the
        /// structure configuration. When a delegate is given, every surviving parent, BOM and child
        /// is passed to it. Related parts that appear only as ids are resolved afterwards, from the
        /// item cache or, through a nested expander, from nodes removed during filtering.
        /// GetResolvedItems later returns the item cache built here.
        /// </summary>
        public Item ResolveConfigurationRepeat(string sourceId, Innovator inno, ulong levelsAbove, string variant, RelationAction addRelationsDelegate, bool applyFilter = true, string ObjSelectAttrs = "", string RelSelectAttrs = "", string InstRelSelectAttrs = "", bool allowCustomExpand = true, string resolution = "", Dictionary<string, Dictionary<string, string>> structureConfig = null)
        {
            using (TraceScope trace = new TraceScope("Expand.ResolveConfigurationRepeat", this.GetPdmSessionInfo(), true))
            {
                string action = "GetItemRepeatConfig";
                // A single tier is a plain get, and more tiers use the repeat action. Trace:
                // levelsAbove 1 sends action "get" with repeatTimes 1, while levelsAbove 3 sends
                // GetItemRepeatConfig with repeatTimes 3.
                if (levelsAbove == 1)
                {
                    action = "get";
                }

                // For a CAD root type, a non-empty session setting replaces the chosen action,
                // whatever levelsAbove is.
                if (_RootObjectType == "CAD")
                {
                    string overrideAction = _PdmSessionInfoObj.GetExpandCadStrucAction();
                    if (!string.IsNullOrEmpty(overrideAction))
                    {
                        _PdmSessionInfoObj.GetTempFileWriter().WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> overriding action ('" + action + "' -> '" + overrideAction + "')", true);
                        action = overrideAction;
                    }
                }

                Item iSource = null;
                this.GetPdmSessionInfo().GetDocStructMainClass();
                this.Log("Expand.ResolveConfigurationRepeat -> _ReferenceRelationType:'" + _ReferenceRelationType + "', _InstanceRelationType:'" + _InstanceRelationType + "', ItemTypeStr:'" + _RootObjectType + "', ObjSelectAttrs:'" + ObjSelectAttrs + "', RelSelectAttrs:'" + RelSelectAttrs + "', InstRelSelectAttrs:'" + InstRelSelectAttrs + "'", 1);

                // The request nests the BOM relation type, repeated through related_id levelsAbove
                // times, and under it the instance relations, each with its own select list. Id,
                // select lists and resolution are XML-escaped because they go into attribute
                // values. An empty resolution leaves that attribute out. The Item is only loaded
                // here and is applied further down.
                string initialPartAml = "<Item type=\"" + _RootObjectType + "\" id=\"" + SecurityElement.Escape(sourceId) + "\" action=\"" + action + "\" select=\"" + SecurityElement.Escape(ObjSelectAttrs) + "\""
                    + (string.IsNullOrEmpty(resolution) ? "" : " resolution = \"" + SecurityElement.Escape(resolution) + "\"")
                    + " >\r\n<Relationships>\r\n\t<Item type=\"" + _ReferenceRelationType + "\"  repeatProp=\"related_id\" repeatTimes=\"" + levelsAbove.ToString() + "\" select=\"" + SecurityElement.Escape(RelSelectAttrs) + "\" >\r\n\t<Relationships>\r\n\t<Item type=\"" + _InstanceRelationType + "\" select=\"" + SecurityElement.Escape(InstRelSelectAttrs) + "\" />\r\n\t</Relationships>\r\n\t</Item>\r\n</Relationships>\r\n</Item>";
                _ArasUtil.LoadXmlToItem(initialPartAml, inno, ref iSource);
                trace.WriteMessage("after _ArasUtil.loadXmlToItem");

                // Each call starts with a fresh item cache and removed-node list. GetResolvedItems
                // afterwards reflects only this call, plus the entries merged in from nested
                // expanders.
                _CachedItems = new Dictionary<string, Item>();
                _ConfigExprNodeList = new ArrayList();

                Item result = inno.newItem();
                result.node = null;

                int itemCount = iSource.getItemCount();
                bool isCollection = iSource.isCollection();
                int index = 0;
                while (index++ < itemCount)
                {
                    this.resetRemovedInstanceIds();
                    trace.WriteMessage("after resolveConfigurationNewPart");

                    Item currentPart = isCollection ? iSource.getItemByIndex(index - 1) : iSource;

                    HashSet<string> hVariantOpts = null;
                    Dictionary<string, string> dVariantOpts = null;
                    // A structure configuration replaces the variant entirely: no options are
                    // used, and the "Serial Range" dictionary becomes the parameter set. Any other
                    // key makes the call return an error Item instead of a result.
                    if (structureConfig != null)
                    {
                        if (structureConfig.ContainsKey("Serial Range"))
                        {
                            // The check fails only when the entry is null or holds neither bound.
                            // Trace: an entry with only ts_serial_nb_from passes, and an empty
                            // entry returns the error.
                            if (structureConfig["Serial Range"] == null || !structureConfig["Serial Range"].ContainsKey("ts_serial_nb_from") && !structureConfig["Serial Range"].ContainsKey("ts_serial_nb_to"))
                            {
                                return inno.newError("Serial Range 'From' and 'To' are mandatory for Structure Configuration.");
                            }
                            dVariantOpts = structureConfig["Serial Range"];
                        }
                        else
                        {
                            return inno.newError("Currently only 'Serial Range' is supported for Structure Configuration without Product Variant.");
                        }
                    }
                    else
                    {
                        // With applyFilter false, computeVariant returns at once and both
                        // collections stay null.
                        this.computeVariant(inno, currentPart, variant, applyFilter, ref hVariantOpts, ref dVariantOpts);
                        trace.WriteMessage("after ComputeVariant");
                    }

                    if (currentPart == null)
                    {
                        return inno.newError("Innovator and Item required");
                    }

                    if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(action))
                    {
                        action = "GetItemRepeatConfig";
                    }
                    // The action is set again on every pass and falls back to the repeat action if
                    // it is empty.
                    currentPart.removeAttribute(ExpressionNames.FilterProperty);
                    currentPart.setAttribute("action", action);

                    bool structureIsFiltered = false;
                    string multiLevelExpandMethod = _PdmSessionInfoObj.GetMultiLevelExpand();
                    // The built-in path applies the loaded query directly. A session-configured
                    // method replaces it unless allowCustomExpand is false. Nested expanders pass
                    // true, so they use the custom method too.
                    if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(multiLevelExpandMethod) || !allowCustomExpand)
                    {
                        this.Log("Expand.ResolveConfigurationRepeat -> default multi-level expand", 1);
                        if (currentPart.node != null)
                        {
                            this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> currentPart before apply:'" + currentPart.node.OuterXml + "'", 2);
                        }
                        currentPart = currentPart.apply();
                    }
                    else
                    {
                        this.Log("Expand.ResolveConfigurationRepeat -> custom multi-level expand:'" + multiLevelExpandMethod + "'", 1);
                        string partAml = currentPart.node.OuterXml;
                        this.Log("Expand.ResolveConfigurationRepeat -> InitialPartAml:'" + partAml + "', _RootObjectType:'" + _RootObjectType + "', sourceId:'" + sourceId + "', _ReferenceRelationType:'" + _ReferenceRelationType + "', _InstanceRelationType:'" + _InstanceRelationType + "', variant:'" + variant + "', ObjSelectAttrs:'" + ObjSelectAttrs + "', RelSelectAttrs:'" + RelSelectAttrs + "', InstRelSelectAttrs:'" + InstRelSelectAttrs + "'", 1);

                        // The custom method receives the query AML, the type names, the id, the
                        // variant name and the select lists as named inputs. Its output takes the
                        // place of the applied query.
                        IDictionary<string, string> inputDict = new Dictionary<string, string>();
                        inputDict.Add("SourceItemExpandAml", partAml);
                        inputDict.Add("SourceType", _RootObjectType);
                        inputDict.Add("SourceId", sourceId);
                        inputDict.Add("ReferenceRelationType", _ReferenceRelationType);
                        inputDict.Add("InstanceRelationType", _InstanceRelationType);
                        inputDict.Add("ProductVariant", variant);
                        inputDict.Add("ObjSelectAttrs", ObjSelectAttrs);
                        inputDict.Add("RelSelectAttrs", RelSelectAttrs);
                        inputDict.Add("InstRelSelectAttrs", InstRelSelectAttrs);
                        try
                        {
                            PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();
                            currentPart = pdmNodeUtil.CallCustomServerMethodWithInputDict(inno, _PdmSessionInfoObj, _PdmSessionInfoObj.GetTempFileWriter(), _ArasUtil, multiLevelExpandMethod, inputDict);
                            ((ArasUtilities)_ArasUtil).RequireItem(currentPart);
                            // Only the exact string "true" marks the structure as already filtered
                            // by the method, which skips the local filtering below. Any other
                            // value, or a missing property, leaves filtering on.
                            string structureIsFilteredStr = currentPart.getProperty("StructureIsFiltered");
                            if (structureIsFilteredStr != null)
                            {
                                this.Log("Expand.ResolveConfigurationRepeat -> StructureIsFilteredStr:'" + structureIsFilteredStr + "'", 1);
                                if (structureIsFilteredStr.Equals("true"))
                                {
                                    structureIsFiltered = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Any failure, including a RequireItem rejection of the method's
                            // output, is logged with its stack trace and rethrown as a
                            // PwbException that names the method.
                            this.Log("Expand.ResolveConfigurationRepeat -> caught error while trying to call '" + multiLevelExpandMethod + "': '" + e.Message + "'", 1);
                            this.Log(e.StackTrace, 1);
                            throw new PwbException("Expand.ResolveConfigurationRepeat -> Error executing custom server method '" + multiLevelExpandMethod + "': " + e.Message, "");
                        }
                    }

                    if (currentPart.node != null)
                    {
                        this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> currentPart after apply/expand:'" + currentPart.node.OuterXml + "'", 3);
                    }
                    trace.WriteMessage("after currentPart.apply()");

                    // An empty result skips filtering and delivery but is still added to the
                    // result.
                    if (currentPart.getItemCount() > 0)
                    {
                        XPathNavigator partNavigator = currentPart.dom.CreateNavigator();
                        // BOM and instance relations are selected at any depth, because the repeat
                        // query returns all tiers in one DOM.
                        XPathNodeIterator relations = partNavigator.Select("//Item[@type='" + _ReferenceRelationType + "']|//Item[@type='" + _InstanceRelationType + "']");
                        IList<XPathNavigator> relationsToDelete = new List<XPathNavigator>();
                        trace.WriteMessage("before extracting config expressions");

                        if (relations.Count > 0)
                        {
                            if (!structureIsFiltered)
                            {
                                this.Log("Expand.ResolveConfigurationRepeat -> structure is not filtered yet, filtering it", 1);
                                Dictionary<string, List<XPathNavigator>> configExprs = new Dictionary<string, List<XPathNavigator>>();
                                // The non-short-circuit & still advances the iterator once when
                                // applyFilter is false, but the body never runs, so nothing is
                                // grouped or removed. Relations are grouped by expression id, so
                                // each distinct expression is fetched and evaluated once however
                                // many relations share it.
                                while (relations.MoveNext() & applyFilter)
                                {
                                    // The expression property's text is used as the expression id.
                                    // Relations without one are never removed here.
                                    string expressionId = this.ExtractPropertyValue(partNavigator.NamespaceURI, relations.Current, ExpressionNames.ConfigurationExpressionProperty);
                                    trace.WriteMessage("after ExtractPropertyValue");
                                    this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> confexprId:'" + expressionId + "'", 2);
                                    if (!((ArasUtilities)_ArasUtil).IsNullOrEmpty(expressionId))
                                    {
                                        if (!configExprs.ContainsKey(expressionId))
                                        {
                                            configExprs.Add(expressionId, new List<XPathNavigator>());
                                        }
                                        configExprs[expressionId].Add(relations.Current.Clone());
                                    }
                                    trace.WriteMessage("after adding BOM instances");
                                }
                                trace.WriteMessage("after extracting config expressions");

                                // All distinct expressions go to the server in one AML batch. Each
                                // carries the default property fragment, so its configurations,
                                // milestones, lots and options come back nested for evaluation.
                                if (configExprs.Count > 0)
                                {
                                    StringBuilder confExprAml = new StringBuilder();
                                    confExprAml.Append("<AML>");
                                    foreach (string confExprKey in configExprs.Keys)
                                    {
                                        confExprAml.Append("<Item id=\"" + confExprKey + "\" type=\"TS_ConfigurationExpression\" action=\"get\">" + _TS_ConfigurationExpressionDefaultProps + "</Item>");
                                    }
                                    confExprAml.Append("</AML>");
                                    this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> confExprAml:'" + confExprAml.ToString() + "'", 2);

                                    Item iConfExpr = inno.applyAML(confExprAml.ToString());
                                    if (iConfExpr.node != null)
                                    {
                                        this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> iConfExpr.node.OuterXml:'" + iConfExpr.node.OuterXml + "'", 2);
                                    }

                                    XPathNodeIterator confExprs = iConfExpr.dom.CreateNavigator().Select(".//Result/Item[@type='TS_ConfigurationExpression']");
                                    while (confExprs.MoveNext())
                                    {
                                        this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> confExprs.Current.OuterXml:'" + confExprs.Current.OuterXml + "'", 3);
                                        // The id read from each returned expression is the key
                                        // back into the grouping, so all relations that share a
                                        // failing expression are deleted together.
                                        string confExprId = confExprs.Current.GetAttribute("id", partNavigator.NamespaceURI);
                                        this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> confExprId:'" + confExprId + "'", 2);
                                        if (!this.IsValidConfiguration(inno, confExprs.Current, null, hVariantOpts, dVariantOpts))
                                        {
                                            this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> !validConfiguration, adding '" + confExprId + "' to 'relationsToDelete'", 2);
                                            relationsToDelete = relationsToDelete.Concat(configExprs[confExprId]).ToList();
                                            if (_PdmSessionInfoObj.GetTraceLevel() >= 3)
                                            {
                                                foreach (XPathNavigator entry in configExprs[confExprId])
                                                {
                                                    this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> configExprs[confExprId] Entry:'" + entry.OuterXml + "'", 3);
                                                }
                                            }
                                        }
                                    }
                                }
                                trace.WriteMessage("after checking config expressions for validity");

                                foreach (XPathNavigator relation in relationsToDelete)
                                {
                                    this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> removing relation :'" + relation.OuterXml + "'", 2);
                                    // The queued nodes are the relation items themselves, so
                                    // removeRelation is told not to climb first. A deleted BOM
                                    // takes its instances with it, and the removed-id set keeps
                                    // those instances from being deleted again.
                                    this.removeRelation(relation, false);
                                }
                                trace.WriteMessage("after removing relations");
                            }
                            else
                            {
                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> structure is already filtered, not filtering it", 1);
                            }

                            // Delivery walks the filtered tree. Without a delegate, the filtered
                            // item is returned and nothing is cached.
                            if (addRelationsDelegate != null)
                            {
                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> instanceRelationAdd != null", 1);
                                // Every root-type item at any depth counts as a parent, so the
                                // relations of all tiers are delivered, not only the root's.
                                XPathNodeIterator validParts = partNavigator.Select("//Item[@type='" + _RootObjectType + "']");
                                if (validParts.Count > 0)
                                {
                                    List<PendingRelation> pendingRelations = new List<PendingRelation>();
                                    while (validParts.MoveNext())
                                    {
                                        if (_PdmSessionInfoObj.GetTraceLevel() >= 3)
                                        {
                                            this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> validParts.Current.OuterXml:'" + validParts.Current.OuterXml + "'", 3);
                                        }

                                        XPathNodeIterator validPartBoms = validParts.Current.Select("./Relationships/Item[@type='" + _ReferenceRelationType + "']");
                                        while (validPartBoms.MoveNext())
                                        {
                                            XPathNavigator validPartBom = validPartBoms.Current;
                                            if (_PdmSessionInfoObj.GetTraceLevel() >= 3)
                                            {
                                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> validPartBom.OuterXml:'" + validPartBom.OuterXml + "'", 3);
                                            }

                                            Item tmpRelated = null;
                                            XPathNodeIterator relatedParts = validPartBom.Select("./related_id/Item[@type='" + _RootObjectType + "']");
                                            // Without an inline related item, related_id carries
                                            // only an id. The part is taken from the cache if an
                                            // inline copy was met earlier. Otherwise the relation
                                            // is deferred, because an inline copy may still appear
                                            // later in the walk.
                                            if (relatedParts.Count <= 0)
                                            {
                                                string relatedId = this.ExtractPropertyValue(validPartBom.NamespaceURI, validPartBom, "related_id");
                                                if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(relatedId))
                                                {
                                                    // An empty related id ends the walk over this
                                                    // parent's remaining BOM relations, not just this
                                                    // one.
                                                    break;
                                                }
                                                if (!_CachedItems.ContainsKey(relatedId))
                                                {
                                                    // The clones keep the BOM and parent positions after
                                                    // the iterators move on.
                                                    pendingRelations.Add(new PendingRelation(relatedId, validPartBom.Clone(), validParts.Current.Clone()));
                                                    continue;
                                                }
                                                tmpRelated = _CachedItems[relatedId];
                                            }
                                            else
                                            {
                                                relatedParts.MoveNext();
                                                // The part is loaded without its Relationships, so
                                                // the cached Item holds only the part itself. The
                                                // first copy met for an id is the one cached.
                                                XmlNode relatedNode = this.getSelfStripedNode(relatedParts.Current, "Relationships");
                                                _ArasUtil.LoadXmlToItem(relatedNode.OuterXml, inno, ref tmpRelated);
                                                string relatedItemId = tmpRelated.getID();
                                                if (!_CachedItems.ContainsKey(relatedItemId))
                                                {
                                                    _CachedItems.Add(relatedItemId, tmpRelated);
                                                }
                                            }

                                            this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> before 'addRelations'", 1);
                                            if (_PdmSessionInfoObj.GetTraceLevel() >= 3 && tmpRelated.node != null)
                                            {
                                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> tmpRelated.node.OuterXml:'" + tmpRelated.node.OuterXml + "'", 3);
                                            }
                                            this.AddRelation(inno, addRelationsDelegate, validParts.Current, validPartBom, tmpRelated);
                                        }
                                    }
                                    trace.WriteMessage("after processing valid parts");

                                    // Deferred relations run after the walk, when every inline
                                    // part has been cached. Those still missing are searched for
                                    // among the removed nodes.
                                    foreach (PendingRelation pending in pendingRelations)
                                    {
                                        if (_PdmSessionInfoObj.GetTraceLevel() >= 3)
                                        {
                                            this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> TodoItem relatedId:'" + pending.RelatedId + "'", 3);
                                            if (pending.PartBomRelation != null)
                                            {
                                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> TodoItem partBom:'" + pending.PartBomRelation.OuterXml + "'", 3);
                                            }
                                            if (pending.ParentPart != null)
                                            {
                                                this.Log("BomConfig.Expand.ResolveConfigurationRepeat -> TodoItem partBom:'" + pending.ParentPart.OuterXml + "'", 3);
                                            }
                                        }
                                        this.ProcessPendingRelation(inno, variant, addRelationsDelegate, pending);
                                    }
                                    trace.WriteMessage("after processing TODO items");
                                }
                            }
                        }
                    }

                    // The first item fills the empty result, and later ones are appended.
                    if (result.node == null)
                    {
                        result.node = currentPart.node;
                        result.dom.InnerXml = currentPart.dom.InnerXml;
                    }
                    else
                    {
                        result.appendItem(currentPart);
                    }
                }

                trace.WriteMessage("done");
                return result;
            }
        }

        /// <summary>
        /// Returns the id-to-Item cache of the last ResolveConfigurationRepeat call on this
        /// instance, or null if none has run. The dictionary itself is returned, so changes the
        /// caller makes affect later lookups in AddRelation.
        /// </summary>
        public Dictionary<string, Item> GetResolvedItems()
        {
            return this._CachedItems;
        }

        /// <summary>
        /// Resolves the whole structure under a root from flat BOM rows returned by a server
        /// method, without building a nested XML tree. Rows become parent-to-child maps, relations
        /// with failing expressions and the subtrees left unreferenced are dropped, and instances
        /// are loaded set-based per BOM and filtered the same way. Parts and BOMs are then fetched
        /// in batches, and ApplyValidRelations hands each complete pair to the delegate. With
        /// manageRelationships false, no expression is evaluated and every row is kept.
        /// </summary>
        public void ResolveConfigurationRepeatPerf(string sourceId, Innovator inno, string variant, RelationAction addRelationsDelegate, bool manageRelationships, PdmSessionInfo pdmSessionInfo, TempFileWriter logger)
        {
            Item iSource = inno.newItem(_RootObjectType);
            iSource.setID(sourceId);

            // Looks up the Method item by keyed name and the session's configuration name.
            // RequireItem fails with the given message when none is found.
            Item iConfExpr = _ArasUtil.CreateMethodItem("get");
            iConfExpr.setAttribute("select", "id");
            iConfExpr.setProperty("keyed_name", "PwbGetPartBomRecursively");
            iConfExpr.setPropertyCondition("keyed_name", "eq");
            iConfExpr.setProperty(_PdmSessionInfoObj.GetConfigurationItemNameKey(), _PdmSessionInfoObj.GetSessionData().SessionState.Name);
            iConfExpr = iConfExpr.apply();
            ((ArasUtilities)_ArasUtil).RequireItem(iConfExpr, "Custom server method: 'PwbGetPartBomRecursively' not found. Please contact your administrator.", null);

            //calling server method
            Item iQ4PartBom = inno.newItem(_ReferenceRelationType, "PwbGetPartBomRecursively");
            // The method runs as an action on a BOM-type item that carries the root id, the name
            // of the expression attribute to return and the configuration name. Each Item in the
            // reply is read as one BOM row with source_id, related_id and an expression id.
            iQ4PartBom.setID(sourceId);
            iQ4PartBom.setProperty("additionalProperties", _PdmSessionInfoObj.GetConfigurationExpressionAttribute());
            iQ4PartBom.setProperty(_PdmSessionInfoObj.GetConfigurationItemNameKey(), _PdmSessionInfoObj.GetSessionData().SessionState.Name);
            try
            {
                iQ4PartBom = iQ4PartBom.apply();
            }
            catch (Exception e)
            {
                throw new PwbException("Expand.ResolveConfigurationRepeatPerf -> Error executing custom server method 'PwbGetPartBomRecursively': " + e.Message, "");
            }
            ((ArasUtilities)_ArasUtil).RequireItem(iQ4PartBom, iQ4PartBom.getErrorDetail(), null);

            int childrenCount = iQ4PartBom.getItemCount();

            // relationsPerConfigExpr maps an expression id to BOM-id-to-parent pairs.
            // childrenPerParent maps a parent to child-to-BOM-id pairs. count approximates how
            // often each part is referenced.
            IDictionary<string, IDictionary<string, string>> relationsPerConfigExpr = new Dictionary<string, IDictionary<string, string>>(childrenCount);
            IDictionary<string, IDictionary<string, string>> childrenPerParent = new Dictionary<string, IDictionary<string, string>>(childrenCount);
            IDictionary<string, int> count = new Dictionary<string, int>();

            // Trace with rows A→B (bom1), A→C (bom2), B→D (bom3) and A→B again (bom4). A is added
            // with {B:bom1} and count 1, then C joins A's children. B is added with {D:bom3} and
            // count 1. Bom4 repeats child B under A, so count[A] and count[B] both become 2, and A
            // keeps bom1 for B. A child's count rises only when its parent was seen before and the
            // child is already a counted parent.
            for (int i = 0; i < childrenCount; i++)
            {
                Item iPartBOM = iQ4PartBom.getItemByIndex(i);
                ((ArasUtilities)_ArasUtil).RequireItem(iPartBOM);

                string rr_id = iPartBOM.getID();
                string confExprId = iPartBOM.getProperty(_PdmSessionInfoObj.GetConfigurationExpressionAttribute());
                string sourceItem = iPartBOM.getProperty("source_id");
                string relatedItemID = iPartBOM.getProperty("related_id");

                if (!childrenPerParent.ContainsKey(sourceItem))
                {
                    childrenPerParent.Add(sourceItem, new Dictionary<string, string> { { relatedItemID, rr_id } });
                    if (!count.ContainsKey(sourceItem))
                    {
                        count.Add(sourceItem, 1);
                    }
                }
                else
                {
                    if (!childrenPerParent[sourceItem].ContainsKey(relatedItemID))
                    {
                        childrenPerParent[sourceItem].Add(relatedItemID, rr_id);
                    }
                    else if (count.ContainsKey(sourceItem))
                    {
                        count[sourceItem]++;
                    }
                    if (count.ContainsKey(relatedItemID))
                    {
                        count[relatedItemID]++;
                    }
                }

                // Both sides of & are evaluated. A row is recorded under its expression only when
                // it has one and relationships are managed.
                if (!((ArasUtilities)_ArasUtil).IsNullOrEmpty(confExprId) & manageRelationships)
                {
                    if (relationsPerConfigExpr.ContainsKey(confExprId))
                    {
                        // Keyed by the BOM id, so that a parent's several relations under one
                        // expression are all kept. A repeated BOM id is stored once.
                        relationsPerConfigExpr[confExprId][rr_id] = sourceItem;
                    }
                    else
                    {
                        relationsPerConfigExpr.Add(confExprId, new Dictionary<string, string> { { rr_id, sourceItem } });
                    }
                }
            }

            HashSet<string> hVariantOpts = null;
            Dictionary<string, string> dVariantOpts = null;
            // The variant is resolved only when relationships are managed. Otherwise both
            // collections stay null, and no expression is evaluated below because both groupings
            // are empty.
            this.computeVariant(inno, iSource, variant, manageRelationships, ref hVariantOpts, ref dVariantOpts);

            // Yields BOM id to parent for every row whose expression fails. deleteInvalidRelations
            // then prunes those rows and any subtree left unreferenced.
            IDictionary<string, string> invalidRelations = this.GetInvalidInstances(relationsPerConfigExpr, inno, hVariantOpts, dVariantOpts);

            //now remove them from the data structures
            this.deleteInvalidRelations(invalidRelations, count, ref childrenPerParent);

            // What remains in childrenPerParent, parents and children alike, decides which parts
            // and BOMs are fetched.
            HashSet<string> partIds = new HashSet<string>();
            HashSet<string> partBomIds = new HashSet<string>();
            foreach (KeyValuePair<string, IDictionary<string, string>> parent in childrenPerParent)
            {
                partIds.Add(parent.Key);
                foreach (KeyValuePair<string, string> child in parent.Value)
                {
                    partIds.Add(child.Key);
                    partBomIds.Add(child.Value);
                }
            }

            // Instances are fetched in one set-based query, grouped by their source BOM id and
            // then by instance id.
            IDictionary<string, IDictionary<string, Item>> instancesPerPartBom = _ArasUtil.GetItemsDictSetBased(inno, partBomIds, _InstanceRelationType, "SOURCE_ID");
            IDictionary<string, IDictionary<string, string>> instancesPerConfigExpr = new Dictionary<string, IDictionary<string, string>>();
            // Instances are grouped as instance id to BOM id under each expression, the same shape
            // as the BOM grouping. GetInvalidInstances can therefore be reused, and it yields
            // instance id to BOM id.
            if (manageRelationships)
            {
                foreach (KeyValuePair<string, IDictionary<string, Item>> partBomInstances in instancesPerPartBom)
                {
                    foreach (KeyValuePair<string, Item> instance in partBomInstances.Value)
                    {
                        string instanceConfExprId = instance.Value.getProperty(ExpressionNames.ConfigurationExpressionProperty);
                        if (instanceConfExprId != null)
                        {
                            if (!instancesPerConfigExpr.ContainsKey(instanceConfExprId))
                            {
                                instancesPerConfigExpr.Add(instanceConfExprId, new Dictionary<string, string> { { instance.Value.getID(), instance.Value.getProperty("source_id") } });
                            }
                            else
                            {
                                instancesPerConfigExpr[instanceConfExprId].Add(instance.Value.getID(), instance.Value.getProperty("source_id"));
                            }
                        }
                    }
                }
            }

            // Each failing instance is removed from its BOM. A BOM left with no instances is
            // dropped from both the instance map and the BOM id set, so it is neither fetched nor
            // delivered.
            foreach (KeyValuePair<string, string> invalidInstance in this.GetInvalidInstances(instancesPerConfigExpr, inno, hVariantOpts, dVariantOpts))
            {
                string instanceId = invalidInstance.Key;
                string partBomId = invalidInstance.Value;
                if (instancesPerPartBom.ContainsKey(partBomId))
                {
                    instancesPerPartBom[partBomId].Remove(instanceId);
                }
                if (instancesPerPartBom[partBomId].Count == 0)
                {
                    instancesPerPartBom.Remove(partBomId);
                    partBomIds.Remove(partBomId);
                }
            }

            // When the session flag is false, the parts are fetched set-based. When it is true,
            // they go through ItemQueryService by id list.
            bool useStandardDateFormat = pdmSessionInfo.IsUseStandardDateFormat();
            if (logger != null)
            {
                logger.WriteLine("BomConfig.Expand.ResolveConfigurationRepeatPerf -> UseStandardDateFormat:'" + useStandardDateFormat.ToString() + "'", true);
            }
            bool isBomStandardDataModel = !useStandardDateFormat;

            // Parts and BOMs are each fetched in one batch by id. The dictionaries are keyed by
            // the same ids as childrenPerParent.
            IDictionary<string, Item> partsPerId = this.GetPartsPerId(inno, logger, partIds, isBomStandardDataModel);
            IDictionary<string, Item> partBomsPerId = _ArasUtil.GetItemsSetBased(inno, partBomIds, _ReferenceRelationType, "ID");

            // Only pairs whose parent, child, BOM and instance list were all found reach the
            // delegate.
            this.ApplyValidRelations(ref childrenPerParent, ref partsPerId, ref partBomsPerId, ref instancesPerPartBom, addRelationsDelegate);
        }

        /// <summary>
        /// Loads the parts for the collected ids, either set-based or through ItemQueryService with
        /// the ids copied into a list and no select list. Each returned part is keyed by its id.
        /// </summary>
        private IDictionary<string, Item> GetPartsPerId(Innovator inno, TempFileWriter logger, HashSet<string> partIds, bool isBomStandardDataModel)
        {
            if (isBomStandardDataModel)
            {
                return _ArasUtil.GetItemsSetBased(inno, partIds, _RootObjectType, "ID");
            }

            IDictionary<string, Item> partsPerId = new Dictionary<string, Item>();
            List<string> ids = new List<string>();
            foreach (string id in partIds)
            {
                ids.Add(id);
            }

            ItemQueryService queryService = new ItemQueryService(inno, _PdmSessionInfoObj, logger);
            foreach (Item part in queryService.GetItemsFromIdsWithSelect(_RootObjectType, ids, (List<string>)null))
            {
                partsPerId.Add(part.getID(), part);
            }
            return partsPerId;
        }

        /// <summary>
        /// Removes the invalid BOM relations (BOM id to parent) and, recursively, the children that are no longer referenced.
        /// </summary>
        private void deleteInvalidRelations(
                                     IDictionary<string, string> invalidRelations,
                                     IDictionary<string, int> count,
                                     ref IDictionary<string, IDictionary<string, string>> childrenPerParent)
        {
            // Trace: childrenPerParent {A:{B:bom1}, B:{D:bom3}} with count[B] 1, and invalid
            // {bom1:A}. B leaves A's children; B is a parent, so count[B] drops to 0 and its
            // relation {bom3:B} is removed recursively. D leaves B, and B, now empty, is dropped.
            // Back at the top, A is empty too and is dropped, so the map ends empty.
            foreach (KeyValuePair<string, string> kvp in invalidRelations)
            {
                // Each entry is a BOM id and its parent. The child is the one the parent holds by
                // that BOM id; a BOM id that childrenPerParent does not hold is skipped.
                string parentId = kvp.Value;
                string childId = childrenPerParent.ContainsKey(parentId) ? childrenPerParent[parentId].FirstOrDefault(child => child.Value == kvp.Key).Key : null;
                if (childId != null)
                {
                    childrenPerParent[parentId].Remove(childId);

                    // A removed child that is itself a parent loses one reference. At zero, its
                    // own relations are removed recursively, as BOM id to parent, and so is its
                    // entry.
                    if (childrenPerParent.ContainsKey(childId))
                    {
                        // Every key in childrenPerParent got a count entry when it was added, so
                        // this lookup has an entry to decrement.
                        count[childId]--;
                        if (count[childId] == 0)
                        {
                            // The child's relations are copied into a new dictionary before the
                            // recursion, because the recursion removes entries from the map being
                            // read.
                            this.deleteInvalidRelations(childrenPerParent[childId].ToDictionary(child => child.Value, child => childId), count, ref childrenPerParent);
                            childrenPerParent.Remove(childId);
                        }
                    }

                    // A parent left without children is dropped, so its id is no longer collected
                    // for fetching.
                    if (childrenPerParent.ContainsKey(parentId) && childrenPerParent[parentId].Count == 0)
                    {
                        childrenPerParent.Remove(parentId);
                    }
                }
            }
        }

        /// <summary>
        /// The stored session is returned first. Otherwise the utility object's session is stored
        /// and reused, and a missing utility object or session throws.
        /// </summary>
        private PdmSessionInfo GetPdmSessionInfo()
        {
            if (_PdmSessionInfoObj != null)
            {
                return _PdmSessionInfoObj;
            }
            if (_ArasUtil == null)
            {
                throw new Exception("Expand.GetPdmSessionInfo -> _ArasUtil == null");
            }

            PdmSessionInfo sessionInfo = _ArasUtil.SessionInfo;
            if (sessionInfo == null)
            {
                throw new Exception("Expand.GetPdmSessionInfo -> PdmSessionInfoObj == null");
            }
            _PdmSessionInfoObj = sessionInfo;
            return _PdmSessionInfoObj;
        }

        /// <summary>
        /// Walks every remaining parent and child and calls the delegate with the parent part, the
        /// BOM item, the BOM's instances and the child part. A pair for which any of the four
        /// lookups fails is skipped without notice, including a BOM that has no entry in the
        /// instance map. The ref parameters are only read.
        /// </summary>
        private void ApplyValidRelations(ref IDictionary<string, IDictionary<string, string>> childrenPerParent, ref IDictionary<string, Item> partsPerId, ref IDictionary<string, Item> partBomsPerId, ref IDictionary<string, IDictionary<string, Item>> instancesPerPartBom, RelationAction addRelationsDelegate)
        {
            foreach (KeyValuePair<string, IDictionary<string, string>> parent in childrenPerParent)
            {
                string parentId = parent.Key;
                foreach (KeyValuePair<string, string> child in parent.Value)
                {
                    string childId = child.Key;
                    string partBomId = child.Value;
                    if (partsPerId.TryGetValue(parentId, out Item parentPart)
                        && partsPerId.TryGetValue(childId, out Item childPart)
                        && partBomsPerId.TryGetValue(partBomId, out Item partBom)
                        && instancesPerPartBom.TryGetValue(partBomId, out IDictionary<string, Item> instances))
                    {
                        Item[] instanceItems = instances.Values.ToArray();
                        addRelationsDelegate(parentPart, partBom, instanceItems, childPart, true);
                    }
                }
            }
        }

        /// <summary>
        /// Fetches all distinct expressions in one batch and returns every entry grouped under an
        /// expression that evaluates as invalid. The keys are relation ids, each of which carries
        /// one expression.
        /// </summary>
        private IDictionary<string, string> GetInvalidInstances(IDictionary<string, IDictionary<string, string>> relationsPerConfigExpr, Innovator inno, HashSet<string> hVariantOpts, Dictionary<string, string> dVariantOpts)
        {
            // An empty grouping makes no server call. Otherwise every distinct expression is
            // fetched in one batch, each returned expression is matched to its group by id, and
            // all entries of each failing group are copied to the output.
            IDictionary<string, string> invalidRelations = new Dictionary<string, string>();
            if (relationsPerConfigExpr.Count > 0)
            {
                StringBuilder confExprAml = new StringBuilder();
                confExprAml.Append("<AML>");
                foreach (string confExprId in relationsPerConfigExpr.Keys)
                {
                    confExprAml.Append("<Item id=\"" + confExprId + "\" type=\"TS_ConfigurationExpression\" action=\"get\">" + _TS_ConfigurationExpressionDefaultProps + "</Item>");
                }
                confExprAml.Append("</AML>");

                XPathNodeIterator confExprs = inno.applyAML(confExprAml.ToString()).dom.CreateNavigator().Select(".//Result/Item[@type='TS_ConfigurationExpression']");
                while (confExprs.MoveNext())
                {
                    string id = confExprs.Current.GetAttribute("id", confExprs.Current.NamespaceURI);
                    if (!this.IsValidConfiguration(inno, confExprs.Current, null, hVariantOpts, dVariantOpts))
                    {
                        foreach (KeyValuePair<string, string> relation in relationsPerConfigExpr[id])
                        {
                            invalidRelations.Add(relation);
                        }
                    }
                }
            }
            return invalidRelations;
        }

        /// <summary>
        /// Does nothing when not required. Otherwise an empty variant falls back to the item's
        /// filter attribute, a name match returns the cached collections, and a miss queries the
        /// variant with its milestones, lot and options. When the query finds no variant, both
        /// collections keep the values the caller passed.
        /// </summary>
        private void computeVariant(Innovator inno, Item sourceItem, string variant, bool computeRequired, ref HashSet<string> hVariantOpts, ref Dictionary<string, string> dVariantOpts)
        {
            if (!computeRequired)
            {
                return;
            }

            variant = ResolveVariantName(variant, sourceItem, _ArasUtil);
            this.Log("BomConfig.Expand.ComputeVariant -> variant:'" + variant + "'", 2);
            // On a cache hit no server call is made.
            if (variant == _cachedVariant)
            {
                this.Log("BomConfig.Expand.ComputeVariant -> variant == cachedVariant", 2);
                hVariantOpts = _cachedHashVariantOpts;
                dVariantOpts = _cachedD2VariantOpts;
                this.LogSet(hVariantOpts, "BomConfig.Expand.ComputeVariant -> hVariantOpts", 2);
                this.LogDictionary(dVariantOpts, "BomConfig.Expand.ComputeVariant -> hVariantOpts2", 2);
                return;
            }

            this.Log("BomConfig.Expand.ComputeVariant -> !(variant == cachedVariant)", 2);
            Item iVariant = this.GetVariantAndOptions(inno, variant);
            if (iVariant != null && iVariant.getItemCount() > 0)
            {
                XPathNavigator variantNavigator = iVariant.dom.CreateNavigator();
                hVariantOpts = this.GetVariantOptions(variantNavigator);
                dVariantOpts = this.GetVariantParameters(variantNavigator);
                this.LogSet(hVariantOpts, "BomConfig.Expand.ComputeVariant -> hVariantOpts", 2);
                this.LogDictionary(dVariantOpts, "BomConfig.Expand.ComputeVariant -> hVariantOpts2", 2);
                this.SetVariantCache(variant, hVariantOpts, dVariantOpts);
            }
        }

        /// <summary>
        /// Resolves one deferred relation whose related part was not inline. The part comes from
        /// the item cache when present. Otherwise it is searched for among the removed nodes; when
        /// found, it is reattached, its own structure is resolved by a nested expander, and it is
        /// then delivered like any other relation.
        /// </summary>
        private void ProcessPendingRelation(Innovator inno, string variant, RelationAction addRelationsDelegate, PendingRelation pending)
        {
            Item iToResolveBomConfigFor = null;
            if (_CachedItems.ContainsKey(pending.RelatedId))
            {
                iToResolveBomConfigFor = _CachedItems[pending.RelatedId];
            }
            else
            {
                // The nodes removed during filtering may hold the only inline copy of this part.
                XmlElement xPart = this.getCachedPartById(pending.RelatedId);
                if (xPart != null)
                {
                    XPathNodeIterator xpReltItem = pending.PartBomRelation.Select("./related_id");
                    if (xpReltItem.MoveNext())
                    {
                        try
                        {
                            ((XmlNode)xpReltItem.Current.UnderlyingObject).AppendChild(xPart);

                            // The found element has been moved under this BOM's related_id. It is
                            // read back here as the part Item without its Relationships.
                            XPathNodeIterator partNodes = xpReltItem.Current.Select("./Item[@type='" + _RootObjectType + "']");
                            partNodes.MoveNext();
                            XmlNode todoItemRelationships = this.getSelfStripedNode(partNodes.Current, "Relationships");

                            _ArasUtil.LoadXmlToItem(todoItemRelationships.OuterXml, inno, ref iToResolveBomConfigFor);

                            string id = iToResolveBomConfigFor.getID();

                            //Recursion: Search for additional relations that were not visible on first spot.
                            BomExpander ex = new BomExpander(this);
                            // The nested expander shares the session and type names but not the
                            // caches, so it receives this instance's cached options here. If
                            // either collection is null, SetVariantCache keeps nothing and the
                            // nested call queries the variant itself.
                            ex.SetVariantCache(variant, _cachedHashVariantOpts, _cachedD2VariantOpts);
                            // With levelsAbove 0 the repeat action is used with repeatTimes 0, and
                            // the nested call delivers its own relations to the same delegate. Its
                            // return value is not used. Its item cache is merged below, and
                            // existing entries win on an id clash.
                            ex.ResolveConfigurationRepeat(id, inno, 0, variant, addRelationsDelegate, true, "", "", "", true, "", null);
                            if (ex._CachedItems != null)
                            {
                                foreach (KeyValuePair<string, Item> keyValuePair in ex._CachedItems)
                                {
                                    if (!_CachedItems.ContainsKey(keyValuePair.Key))
                                    {
                                        _CachedItems.Add(keyValuePair.Key, keyValuePair.Value);
                                    }
                                }
                            }

                            if (!_CachedItems.ContainsKey(id))
                            {
                                _CachedItems.Add(id, iToResolveBomConfigFor);
                            }
                        }
                        catch (Exception e)
                        {
                            throw new PwbException("Internal Error", e);
                        }
                    }
                }
            }

            // A part found neither in the cache nor among the removed nodes is dropped without
            // notice.
            if (iToResolveBomConfigFor != null)
            {
                this.AddRelation(inno, addRelationsDelegate, pending.ParentPart, pending.PartBomRelation, iToResolveBomConfigFor);
            }
        }

        /// <summary>
        /// Builds what the delegate receives for one BOM relation: the instance Items under it, the
        /// relation Item with the related part attached, and the parent part without Relationships.
        /// When the cache exists, parents are taken from it or added to it by id, so all relations
        /// of one parent share one Item. With no cache, as in ExpandPart on a fresh instance, a new
        /// parent Item is loaded for each relation.
        /// </summary>
        private void AddRelation(Innovator inno, RelationAction addRelationsDelegate, XPathNavigator parentPart, XPathNavigator partBom, Item relatedPart)
        {
            Item[] instances = LoadRelationshipItems(inno, partBom, _ArasUtil, _InstanceRelationType);

            Item currentRelationship = null;
            // The relation is loaded without its related_id element and then given the related
            // part as an Item, with type and keyed_name set on related_id. The delegate thus sees
            // the filtered part, not the raw XML.
            XmlNode relationshipNode = this.getSelfStripedNode(partBom, "related_id");
            _ArasUtil.LoadXmlToItem(relationshipNode.OuterXml, inno, ref currentRelationship);
            currentRelationship.setRelatedItem(relatedPart);
            currentRelationship.setPropertyAttribute("related_id", "type", relatedPart.getType());
            currentRelationship.setPropertyAttribute("related_id", "keyed_name", relatedPart.getProperty("keyed_name"));

            string parentId = parentPart.GetAttribute("id", parentPart.NamespaceURI);
            Item tmpCurrentPart = null;
            // A parent without an id is never cached. It is loaded afresh every time.
            if (_CachedItems == null || ((ArasUtilities)_ArasUtil).IsNullOrEmpty(parentId) || !_CachedItems.ContainsKey(parentId))
            {
                XmlNode parentNode = this.getSelfStripedNode(parentPart, "Relationships");
                _ArasUtil.LoadXmlToItem(parentNode.OuterXml, inno, ref tmpCurrentPart);
                if (_CachedItems != null && !((ArasUtilities)_ArasUtil).IsNullOrEmpty(parentId))
                {
                    _CachedItems.Add(parentId, tmpCurrentPart);
                }
            }
            else
            {
                tmpCurrentPart = _CachedItems[parentId];
            }

            addRelationsDelegate(tmpCurrentPart, currentRelationship, instances, relatedPart, true);
        }

        /// <summary>
        /// Searches the stored removed nodes for a root-type item whose id child element equals the
        /// given id. The break leaves only the inner loop, so when several removed nodes hold a
        /// match, the last such node wins. Returns null when nothing matches or no list was ever
        /// created.
        /// </summary>
        private XmlElement getCachedPartById(string id)
        {
            XmlElement foundPart = null;
            if (_ConfigExprNodeList != null)
            {
                foreach (object removedNode in _ConfigExprNodeList)
                {
                    XmlNodeList parts = ((XmlElement)removedNode).SelectNodes("//Item[@type='" + _RootObjectType + "' and id='" + id + "']");
                    if (parts != null && parts.Count > 0)
                    {
                        foreach (object part in parts)
                        {
                            foundPart = part as XmlElement;
                            if (foundPart != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return foundPart;
        }

        /// <summary>
        /// An empty variant falls back to the item's filter attribute. Any other value is returned
        /// unchanged.
        /// </summary>
        private static string ResolveVariantName(string variant, Item sourceItem, ArasUtil arasUtil)
        {
            if (((ArasUtilities)arasUtil).IsNullOrEmpty(variant))
            {
                variant = sourceItem.getAttribute(ExpressionNames.FilterProperty);
            }
            return variant;
        }

        /// <summary>
        /// Returns a shallow copy of the node with every element child except the named one. Trace:
        /// for an Item holding a name element and a Relationships element, excluding
        /// "Relationships" yields the Item with its attributes and the name element only. Text
        /// nodes directly under the element are dropped, because only element children are copied.
        /// </summary>
        private XmlNode getSelfStripedNode(XPathNavigator initialNav, string excludedChild)
        {
            if (initialNav == null || ((ArasUtilities)_ArasUtil).IsNullOrEmpty(excludedChild))
            {
                throw new ArgumentException();
            }

            XmlNode initialNode = initialNav.UnderlyingObject as XmlNode;
            if (initialNode == null)
            {
                throw new ArgumentException("intialNav's underlying Object is not of type XmlNode");
            }

            XPathNodeIterator children = initialNav.Select("./child::*[not(self::" + excludedChild + ")]");
            StringBuilder innerXml = new StringBuilder();
            XmlNode strippedNode = initialNode.CloneNode(false);
            while (children.MoveNext())
            {
                innerXml.Append(children.Current.OuterXml);
            }
            strippedNode.InnerXml = innerXml.ToString();
            return strippedNode;
        }

        /// <summary>
        /// Evaluates one expression and, when given, the expressions the iterator still yields,
        /// then ANDs all results. A single result is returned as it is. The iterator is advanced
        /// without being reset. Trace: a main expression that holds plus two more that give true
        /// and false yields false. An expression without an operation is a data-model error.
        /// </summary>
        private bool IsValidConfiguration(Innovator inno, XPathNavigator confExpr, XPathNodeIterator additionalConfExprs, HashSet<string> hVariantOpts, Dictionary<string, string> dVariantOpts)
        {
            string operation = this.ExtractPropertyValue(confExpr.NamespaceURI, confExpr, ExpressionNames.OperationProperty);
            if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(operation))
            {
                throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is null or empty!", "");
            }

            List<bool> results = new List<bool>();
            bool isValid = this.EvaluateExpression(hVariantOpts, dVariantOpts, operation, confExpr, inno);
            results.Add(isValid);
            if (additionalConfExprs != null && additionalConfExprs.Count > 0)
            {
                while (additionalConfExprs.MoveNext())
                {
                    string additionalOperation = this.ExtractPropertyValue(additionalConfExprs.Current.NamespaceURI, additionalConfExprs.Current, ExpressionNames.OperationProperty);
                    results.Add(this.EvaluateExpression(hVariantOpts, dVariantOpts, additionalOperation, additionalConfExprs.Current, inno));
                }
            }

            if (results.Count > 1)
            {
                isValid = this.CombineResults(results, "AND");
            }
            return isValid;
        }

        /// <summary>
        /// Reads the listed properties of the first TS_ProductVariant in the result into a
        /// dictionary keyed by property name. Only properties present as child elements are added,
        /// and null is returned when none is present. Milestone and lot properties are returned as
        /// the date, serial or name of the referenced item, through ExtractPropertyValue.
        /// </summary>
        private Dictionary<string, string> GetVariantParameters(XPathNavigator variantNavigator)
        {
            if (variantNavigator == null)
            {
                throw new ArgumentNullException("variantOptsNavigator");
            }

            Dictionary<string, string> parameters = null;
            string[] propertyNames = new string[]
            {
                ExpressionNames.DateFromProperty, ExpressionNames.DateToProperty,
                ExpressionNames.MilestoneFromProperty, ExpressionNames.MilestoneToProperty,
                ExpressionNames.SerialFromProperty, ExpressionNames.SerialToProperty,
                ExpressionNames.RankBase, ExpressionNames.LotProperty
            };

            XPathNodeIterator variants = variantNavigator.Select(".//Result/Item[@type='TS_ProductVariant']");
            variants.MoveNext();
            foreach (string propertyName in propertyNames)
            {
                string value = this.ExtractPropertyValue(variantNavigator.NamespaceURI, variants.Current, propertyName);
                if (value != null)
                {
                    if (parameters == null)
                    {
                        parameters = new Dictionary<string, string>();
                    }
                    parameters.Add(propertyName, value);
                }
            }
            return parameters;
        }

        /// <summary>
        /// Deletes a relation whose expression failed, with two side effects that later steps rely
        /// on. Deleting a BOM records its instance ids and keeps the BOM node for
        /// getCachedPartById. Deleting an instance also deletes its BOM when no instance of that
        /// type remains under it. A relation whose id was already recorded is skipped.
        /// </summary>
        private void removeRelation(XPathNavigator configExpr, bool moveToRelation)
        {
            if (configExpr == null)
            {
                throw new ArgumentNullException("unfilteredBomConfigExprs");
            }

            XPathNavigator relation = configExpr.Clone();
            // && binds before ||. Without moveToRelation the node is taken as the relation itself.
            // Otherwise it must have two ancestors, the property element and then the relation, or
            // the data-model error below is thrown.
            if (!moveToRelation || relation.MoveToParent() && relation.MoveToParent())
            {
                string relationId = relation.GetAttribute("id", configExpr.NamespaceURI);
                if (!_removedInstanceIds.Contains(relationId))
                {
                    string relationType = relation.GetAttribute("type", configExpr.NamespaceURI);
                    // Instance relations are recognised by a case-insensitive type prefix, for
                    // both BOM and CAD instance types. Any other type is treated as a BOM
                    // relation.
                    bool isInstance = relationType.ToUpper().StartsWith("BOM INSTANCE") || relationType.ToUpper().StartsWith("CAD INSTANCE");
                    XPathNodeIterator remainingInstances = null;
                    XPathNavigator partBom = null;

                    if (isInstance)
                    {
                        partBom = relation.Clone();
                        // An instance's BOM is two levels up, past the Relationships element.
                        // Without one, the instance is left in place.
                        if (!partBom.MoveToParent() || !partBom.MoveToParent())
                        {
                            return;
                        }
                    }
                    else
                    {
                        // Deleting a BOM takes its instances with it. Their ids are recorded so
                        // that a later failing instance expression does not try to remove them
                        // again. An instance without an id is a data-model error.
                        XPathNodeIterator instances = relation.Select("./Relationships/Item[@type='" + _InstanceRelationType + "']");
                        while (instances.MoveNext())
                        {
                            string instanceId = instances.Current.GetAttribute("id", configExpr.NamespaceURI);
                            if (!((ArasUtilities)_ArasUtil).IsNullOrEmpty(instanceId))
                            {
                                if (!_removedInstanceIds.Contains(instanceId))
                                {
                                    _removedInstanceIds.Add(instanceId);
                                }
                            }
                            else
                            {
                                throw new PwbException("Invalid DataModel for BOM Instance. ID no set!", "");
                            }
                        }
                    }

                    // Only BOM relations are kept for the later search, and only while the list
                    // exists, which is from the start of ResolveConfigurationRepeat onward.
                    // ExpandPart on a fresh instance keeps none.
                    if (!isInstance && _ConfigExprNodeList != null && configExpr.UnderlyingObject is XmlElement)
                    {
                        _ConfigExprNodeList.Add((XmlElement)relation.UnderlyingObject);
                    }

                    // XPathNavigator.DeleteSelf leaves the navigator on the deleted node's parent.
                    relation.DeleteSelf();

                    if (isInstance)
                    {
                        // For an instance, the navigator now sits on the Relationships element, so
                        // this selects the sibling instances of the same type that are still
                        // present.
                        remainingInstances = relation.Select("./Item[@type='" + relationType + "']");
                    }

                    // When the last instance under a BOM is gone, the BOM is deleted as well and
                    // kept in the removed-node list, so its related part can still be found for
                    // deferred relations.
                    if (remainingInstances != null && remainingInstances.Count == 0 && partBom != null)
                    {
                        if (_ConfigExprNodeList != null && configExpr.UnderlyingObject is XmlElement)
                        {
                            _ConfigExprNodeList.Add((XmlElement)partBom.UnderlyingObject);
                        }
                        partBom.DeleteSelf();
                    }
                }
            }
            else
            {
                throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. The element with id: " + configExpr.GetAttribute(ExpressionNames.ConfigurationExpressionIdProperty, configExpr.NamespaceURI) + " has no Parent", "");
            }
        }

        /// <summary>
        /// Collects the names of all option items at any depth of the variant result. It returns
        /// null, not an empty set, when there are none. A repeated name, or an option with an empty
        /// name, is a data-model error.
        /// </summary>
        private HashSet<string> GetVariantOptions(XPathNavigator variantNavigator)
        {
            if (variantNavigator == null)
            {
                throw new ArgumentNullException("variantOptsNavigator");
            }

            HashSet<string> options = null;
            XPathNodeIterator optionNodes = variantNavigator.Select(".//Item[@type='" + ExpressionNames.OptionName + "']");
            if (optionNodes.Count > 0)
            {
                options = new HashSet<string>();
                while (optionNodes.MoveNext())
                {
                    string optionName = this.ExtractPropertyValue(variantNavigator.NamespaceURI, optionNodes.Current, ExpressionNames.NameProperty);
                    if (!options.Add(optionName))
                    {
                        throw new PwbException("Invalid DataModel for " + ExpressionNames.OptionName + ". Primary key " + ExpressionNames.NameProperty + " duplicate found!", "");
                    }
                }
            }
            return options;
        }

        /// <summary>
        /// Evaluates one configuration expression. Each BOM configuration is checked against the
        /// variant's parameters and options, the results are combined by the operation, negated for
        /// "NOT", and then merged with any subexpressions, which are fetched from the server and
        /// evaluated recursively through this method. With no BOM configurations, the local result
        /// starts as true before negation and subexpressions.
        /// </summary>
        private bool EvaluateExpression(HashSet<string> hVariantOpts, Dictionary<string, string> dVariantOpts, string operation, XPathNavigator confExpr, Innovator inno)
        {
            if (confExpr == null)
            {
                throw new ArgumentNullException("unfilteredBomConfigExprs.Current");
            }
            if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(operation))
            {
                throw new ArgumentException("Is null or empty", "operation");
            }

            XPathNodeIterator bomConfigs = confExpr.Select("./Relationships/Item[@type='TS_ConfExprBOMConfig']/related_id/Item[@type='TS_BOMConfiguration']");
            bool isValid = true;
            bool optionsChecked = true;
            int bomConfigCount = bomConfigs.Count;

            // Any operation that starts with NOT or NOP, case-insensitively, allows at most one
            // BOM configuration. EvaluateSubexpressions applies the matching limits to
            // subexpressions.
            if (operation.ToUpper().StartsWith("NOT") || operation.ToUpper().StartsWith("NOP"))
            {
                if (bomConfigs.Count > 1)
                {
                    throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is '" + operation + "' but there is more than one TS_BOMConfiguration", "");
                }
            }

            List<bool> results = new List<bool>();
            while (bomConfigs.MoveNext())
            {
                XPathNodeIterator options = bomConfigs.Current.Select("./" + ExpressionNames.OptionProperty + "/Item[@type='" + ExpressionNames.OptionName + "']");
                // Null collections become empty ones for this call and for the subexpressions
                // evaluated from it, so the checks below need no null tests.
                if (hVariantOpts == null)
                {
                    hVariantOpts = new HashSet<string>();
                }
                if (dVariantOpts == null)
                {
                    dVariantOpts = new Dictionary<string, string>();
                }

                // Each configuration starts from true. Only the "Option" classification returns it
                // unchanged, so an option-only configuration is decided by the option check below.
                isValid = this.EvaluateBomConfiguration(dVariantOpts, bomConfigs.Current, true);
                // The option check is skipped when the variant has no options or the configuration
                // lists none. A variant without options therefore accepts every option-only
                // configuration.
                if (isValid && hVariantOpts.Count > 0 && options.Count > 0)
                {
                    this.CheckOptions(hVariantOpts, operation, ref isValid, ref optionsChecked, options);
                }
                results.Add(isValid);
            }

            // A single configuration's result is used as it is. Several results are combined,
            // which gives false for an operation that starts with neither AND nor OR.
            if (results.Count > 1)
            {
                isValid = this.CombineResults(results, operation);
            }
            // Negation applies only when the operation is exactly "NOT". It runs after the
            // per-configuration results are combined. A "NOT" over a subexpression negates that
            // subexpression's result instead.
            if (operation == "NOT")
            {
                isValid = !isValid;
            }

            // Subexpressions are evaluated after the local BOM configurations. When any exist,
            // they are combined by the operation with the local result, which takes part when
            // there are local configurations.
            this.EvaluateSubexpressions(hVariantOpts, dVariantOpts, operation, confExpr, inno, bomConfigCount, ref isValid, ref optionsChecked);
            return isValid;
        }

        /// <summary>
        /// Sets isValid to false unless every option of the configuration is among the variant's
        /// option names. Trace: variant {A, B} against configuration options {A, C} finds A, misses
        /// C, stops and gives false. With no options at all the outcome is false, which is why the
        /// caller checks for at least one first.
        /// </summary>
        private void CheckOptions(HashSet<string> hVariantOpts, string operation, ref bool isValid, ref bool optionsChecked, XPathNodeIterator options)
        {
            if (hVariantOpts == null)
            {
                throw new ArgumentNullException("hVariantOpts");
            }
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            if (options == null)
            {
                throw new ArgumentNullException("unfilteredBomConfigOptions");
            }

            // The flag becomes true only after a match and ends the loop false at the first miss.
            bool allContained = false;
            while (options.MoveNext())
            {
                string optionName = this.ExtractPropertyValue(options.Current.NamespaceURI, options.Current, ExpressionNames.NameProperty);
                if (hVariantOpts.Contains(optionName))
                {
                    allContained = true;
                }
                else
                {
                    allContained = false;
                    break;
                }
            }
            isValid = isValid & allContained;
        }

        /// <summary>
        /// Decides one TS_BOMConfiguration by its classification. Date, rank and serial ranges are
        /// closed-interval tests in which a missing bound stands for the extreme value. Milestone
        /// ranges compare milestone dates or serials, lots compare names, "Option" returns the
        /// incoming value for the option check, and any other classification throws. Inverted
        /// intervals in the data are data-model errors, and a variant lacking the needed parameters
        /// makes the configuration invalid.
        /// </summary>
        private bool EvaluateBomConfiguration(Dictionary<string, string> dVariantOpts, XPathNavigator bomConfig, bool isValid)
        {
            if (dVariantOpts == null)
            {
                throw new ArgumentNullException("dVariantOpts2");
            }
            if (bomConfig == null)
            {
                throw new ArgumentNullException("unfilteredBomConfiguration");
            }

            string classification = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.DisplayLabels.ClassificationTitle);
            // Two intervals overlap when each starts no later than the other ends, and a missing
            // bound on either side becomes MinValue or MaxValue. Trace: a configuration with only
            // a from bound and a variant with only a to bound overlap exactly when that from is
            // not after that to.
            if (classification == "Date Interval")
            {
                if (dVariantOpts.ContainsKey(ExpressionNames.DateFromProperty) || dVariantOpts.ContainsKey(ExpressionNames.DateToProperty))
                {
                    DateTime variantFrom = dVariantOpts.ContainsKey(ExpressionNames.DateFromProperty) ? DateTime.Parse(dVariantOpts[ExpressionNames.DateFromProperty]) : DateTime.MinValue;
                    DateTime variantTo = dVariantOpts.ContainsKey(ExpressionNames.DateToProperty) ? DateTime.Parse(dVariantOpts[ExpressionNames.DateToProperty]) : DateTime.MaxValue;
                    string configFromStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.DateFromProperty);
                    string configToStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.DateToProperty);
                    DateTime configFrom = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(configFromStr) ? DateTime.MinValue : DateTime.Parse(configFromStr);
                    DateTime configTo = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(configToStr) ? DateTime.MaxValue : DateTime.Parse(configToStr);

                    if (variantFrom > variantTo)
                    {
                        throw new PwbException("Invalid DataModel for TS_ProductVariant.  Date Interval from is greater than to!", "");
                    }
                    if (configFrom > configTo)
                    {
                        throw new PwbException("Invalid DataModel for TS_BOMConfiguration.  Date Interval from is greater than to!", "");
                    }

                    isValid = configFrom <= variantTo && variantFrom <= configTo;
                }
                else
                {
                    isValid = false;
                }
            }
            else if (classification == ExpressionNames.DisplayLabels.MilestoneRangeTitle || classification == "Lot")
            {
                Dictionary<string, string> boundaries = new Dictionary<string, string>();
                if (classification == ExpressionNames.DisplayLabels.MilestoneRangeTitle)
                {
                    boundaries.Add("from", ".//" + ExpressionNames.MilestoneFromProperty + "/Item[@type='TS_Milestone']");
                    boundaries.Add("to", ".//" + ExpressionNames.MilestoneToProperty + "/Item[@type='TS_Milestone']");
                }
                else if (classification == "Lot")
                {
                    boundaries.Add("from", ".//" + ExpressionNames.LotProperty + "/Item[@type='TS_Lot']");
                }

                Dictionary<string, string> boundaryPaths = new Dictionary<string, string>(boundaries);
                string keyProperty = ExpressionNames.NameProperty;
                // The boundary milestones' own classification picks the compared key. A
                // date-classified milestone on either side selects the date. Otherwise a
                // serial-number milestone selects the serial, and otherwise the name is read. With
                // the name key, no comparison branch below runs and the incoming value is
                // returned.
                if (classification == ExpressionNames.DisplayLabels.MilestoneRangeTitle && boundaries.ContainsKey("from") && boundaries.ContainsKey("to"))
                {
                    string serialMilestones = ".//ts_milestone_from/Item[@type='TS_Milestone' and classification='" + ExpressionNames.DisplayLabels.SerialNumberMilestoneTitle + "'] | .//ts_milestone_to/Item[@type='TS_Milestone' and classification='" + ExpressionNames.DisplayLabels.SerialNumberMilestoneTitle + "']";
                    string dateMilestones = ".//ts_milestone_from/Item[@type='TS_Milestone' and classification='" + ExpressionNames.DisplayLabels.DateMilestoneTitle + "'] | .//ts_milestone_to/Item[@type='TS_Milestone' and classification='" + ExpressionNames.DisplayLabels.DateMilestoneTitle + "']";
                    if (bomConfig.Select(dateMilestones).Count > 0)
                    {
                        keyProperty = ExpressionNames.DateProperty;
                    }
                    else if (bomConfig.Select(serialMilestones).Count > 0)
                    {
                        keyProperty = ExpressionNames.SerialBase;
                    }
                }

                foreach (KeyValuePair<string, string> boundaryPath in boundaryPaths)
                {
                    string value = null;
                    XPathNodeIterator boundaryNodes = bomConfig.Select(boundaryPath.Value);
                    // A missing boundary item stands for an open end, written as the extreme
                    // DateTime or long in text form and parsed back below. With the name key there
                    // is no default, so a missing boundary throws.
                    if (!boundaryNodes.MoveNext())
                    {
                        if (keyProperty == ExpressionNames.DateProperty)
                        {
                            value = boundaryPath.Key == "from" ? DateTime.MinValue.ToString() : DateTime.MaxValue.ToString();
                        }
                        else if (keyProperty == ExpressionNames.SerialBase)
                        {
                            value = boundaryPath.Key == "from" ? long.MinValue.ToString() : long.MaxValue.ToString();
                        }
                    }
                    else
                    {
                        value = this.ExtractPropertyValue(bomConfig.NamespaceURI, boundaryNodes.Current, keyProperty);
                    }

                    if (value == null)
                    {
                        throw new PwbException("Invalid DataModel for '" + classification + "'. Primary key of item property '" + boundaryPath.Key + "' missing!", "");
                    }
                    boundaries[boundaryPath.Key] = value;
                }

                // A lot configuration matches only when the variant's lot, read as its lot item's
                // name, equals the configuration's lot name exactly.
                if (classification == "Lot")
                {
                    isValid = false;
                    if (dVariantOpts.ContainsKey(ExpressionNames.LotProperty) && dVariantOpts[ExpressionNames.LotProperty] == boundaries["from"])
                    {
                        isValid = true;
                    }
                }
                else if (classification == ExpressionNames.DisplayLabels.MilestoneRangeTitle && keyProperty == ExpressionNames.DateProperty)
                {
                    // The variant's bounds come from its milestones when it has either one, and
                    // otherwise from its date interval. A variant with neither stays invalid. All
                    // four strings must parse as dates, and then the usual overlap test applies.
                    isValid = false;
                    string variantFromStr = null;
                    string variantToStr = null;
                    if (dVariantOpts.ContainsKey(ExpressionNames.MilestoneFromProperty) || dVariantOpts.ContainsKey(ExpressionNames.MilestoneToProperty))
                    {
                        variantFromStr = dVariantOpts.ContainsKey(ExpressionNames.MilestoneFromProperty) ? dVariantOpts[ExpressionNames.MilestoneFromProperty] : DateTime.MinValue.ToString();
                        variantToStr = dVariantOpts.ContainsKey(ExpressionNames.MilestoneToProperty) ? dVariantOpts[ExpressionNames.MilestoneToProperty] : DateTime.MaxValue.ToString();
                    }
                    else if (dVariantOpts.ContainsKey(ExpressionNames.DateFromProperty) || dVariantOpts.ContainsKey(ExpressionNames.DateToProperty))
                    {
                        variantFromStr = dVariantOpts.ContainsKey(ExpressionNames.DateFromProperty) ? dVariantOpts[ExpressionNames.DateFromProperty] : DateTime.MinValue.ToString();
                        variantToStr = dVariantOpts.ContainsKey(ExpressionNames.DateToProperty) ? dVariantOpts[ExpressionNames.DateToProperty] : DateTime.MaxValue.ToString();
                    }

                    DateTime milestoneFrom, milestoneTo, variantFromDate, variantToDate;
                    if (!((ArasUtilities)_ArasUtil).IsNullOrEmpty(variantFromStr) && !((ArasUtilities)_ArasUtil).IsNullOrEmpty(variantToStr)
                        && DateTime.TryParse(boundaries["from"], out milestoneFrom)
                        && DateTime.TryParse(boundaries["to"], out milestoneTo)
                        && DateTime.TryParse(variantFromStr, out variantFromDate)
                        && DateTime.TryParse(variantToStr, out variantToDate)
                        && milestoneFrom <= variantToDate && variantFromDate <= milestoneTo)
                    {
                        isValid = true;
                    }
                }
                else if (classification == ExpressionNames.DisplayLabels.MilestoneRangeTitle && keyProperty == ExpressionNames.SerialBase)
                {
                    // Only variant milestones count here. A missing variant bound defaults to the
                    // int range in text form, which parses as long. Trace: configuration 100 to
                    // 200 with a variant from-milestone of 150 and no to-milestone gives 100 ≤
                    // 2147483647 and 150 ≤ 200, so the configuration is valid. A value that fails
                    // to parse leaves it invalid.
                    isValid = false;
                    if (dVariantOpts.ContainsKey(ExpressionNames.MilestoneFromProperty) || dVariantOpts.ContainsKey(ExpressionNames.MilestoneToProperty))
                    {
                        long serialFrom, serialTo, variantSerialFrom, variantSerialTo;
                        string variantSerialFromStr = dVariantOpts.ContainsKey(ExpressionNames.MilestoneFromProperty) ? dVariantOpts[ExpressionNames.MilestoneFromProperty] : int.MinValue.ToString();
                        string variantSerialToStr = dVariantOpts.ContainsKey(ExpressionNames.MilestoneToProperty) ? dVariantOpts[ExpressionNames.MilestoneToProperty] : int.MaxValue.ToString();
                        if (long.TryParse(boundaries["from"], out serialFrom)
                            && long.TryParse(boundaries["to"], out serialTo)
                            && long.TryParse(variantSerialFromStr, out variantSerialFrom)
                            && long.TryParse(variantSerialToStr, out variantSerialTo)
                            && serialFrom <= variantSerialTo && variantSerialFrom <= serialTo)
                        {
                            isValid = true;
                        }
                    }
                }
            }
            else if (classification == ExpressionNames.DisplayLabels.RankRangeTitle)
            {
                // The variant's rank must lie inside the configuration's closed range, where an
                // empty bound is open. Trace: rank 5 with an empty from and a to of 3 passes
                // long.MinValue ≤ 5 but fails 5 ≤ 3, so the configuration is invalid. Non-numeric
                // text makes Convert.ToInt64 throw.
                if (dVariantOpts.ContainsKey(ExpressionNames.RankBase))
                {
                    long rank = Convert.ToInt64(dVariantOpts[ExpressionNames.RankBase]);
                    string rankFromStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.RankFromProperty);
                    string rankToStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.RankToProperty);
                    long rankFrom = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(rankFromStr) ? long.MinValue : Convert.ToInt64(rankFromStr);
                    long rankTo = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(rankToStr) ? long.MaxValue : Convert.ToInt64(rankToStr);

                    if (rankFrom > rankTo)
                    {
                        throw new PwbException("Invalid DataModel for TS_BOMConfiguration.  " + ExpressionNames.DisplayLabels.RankRangeTitle + " 'from' is greater than 'to'!", "");
                    }

                    isValid = rankFrom <= rank && rank <= rankTo;
                }
                else
                {
                    isValid = false;
                }
            }
            else if (classification == ExpressionNames.DisplayLabels.SerialRangeTitle)
            {
                // Overlap of two serial ranges with open bounds. Trace: configuration 100 to 200
                // against variant 150 with no upper bound gives 100 ≤ long.MaxValue and 150 ≤ 200,
                // so valid. Against variant 201 to 300, 201 ≤ 200 fails, so invalid. A variant
                // with neither serial bound stays invalid.
                isValid = false;
                if (dVariantOpts.ContainsKey(ExpressionNames.SerialFromProperty) || dVariantOpts.ContainsKey(ExpressionNames.SerialToProperty))
                {
                    string rangeFromStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.RangeFromProperty);
                    string rangeToStr = this.ExtractPropertyValue(bomConfig.NamespaceURI, bomConfig, ExpressionNames.RangeToProperty);
                    long rangeFrom = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(rangeFromStr) ? long.MinValue : Convert.ToInt64(rangeFromStr);
                    long rangeTo = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(rangeToStr) ? long.MaxValue : Convert.ToInt64(rangeToStr);
                    if (rangeFrom > rangeTo)
                    {
                        throw new PwbException("Invalid DataModel for TS_BOMConfiguration. " + ExpressionNames.DisplayLabels.SerialRangeTitle + " 'from' is greater than 'to'!", "");
                    }

                    string variantRangeFromStr = dVariantOpts.ContainsKey(ExpressionNames.SerialFromProperty) ? dVariantOpts[ExpressionNames.SerialFromProperty] : null;
                    string variantRangeToStr = dVariantOpts.ContainsKey(ExpressionNames.SerialToProperty) ? dVariantOpts[ExpressionNames.SerialToProperty] : null;
                    long variantRangeFrom = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(variantRangeFromStr) ? long.MinValue : Convert.ToInt64(variantRangeFromStr);
                    long variantRangeTo = ((ArasUtilities)_ArasUtil).IsNullOrEmpty(variantRangeToStr) ? long.MaxValue : Convert.ToInt64(variantRangeToStr);
                    if (variantRangeFrom > variantRangeTo)
                    {
                        throw new PwbException("Invalid DataModel for TS_ProductVariant. " + ExpressionNames.DisplayLabels.SerialRangeTitle + " 'from' is greater than 'to'!", "");
                    }

                    if (rangeFrom <= variantRangeTo && variantRangeFrom <= rangeTo)
                    {
                        isValid = true;
                    }
                }
            }
            else if (classification != "Option")
            {
                throw new PwbException("Invalid DataModel for TS_BOMConfiguration.  " + ExpressionNames.DisplayLabels.ClassificationTitle + " " + classification + " is unknown!", "");
            }

            return isValid;
        }

        /// <summary>
        /// Fetches the expression's subexpressions and enforces the operand rules, counting local
        /// configurations and subexpressions together. NOT allows one operand, NOP allows no
        /// subexpressions, and AND and OR need at least two. Each subexpression is evaluated
        /// recursively through EvaluateExpression, so every expression at every nesting depth costs
        /// one more server query.
        /// </summary>
        private void EvaluateSubexpressions(HashSet<string> hVariantOpts, Dictionary<string, string> dVariantOpts, string operation, XPathNavigator confExpr, Innovator inno, int bomConfigCount, ref bool isValid, ref bool optionsChecked)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            if (inno == null)
            {
                throw new ArgumentNullException("innovatorObj");
            }

            string confExprId = confExpr.GetAttribute("id", confExpr.NamespaceURI);
            if (confExprId != null)
            {
                Item subexpressions = this.GetSubexpressions(inno, confExprId);
                // Trace: an OR with one local configuration and one subexpression has two operands
                // and passes. An AND with no local configuration and one subexpression has one
                // operand and throws.
                int operandCount = bomConfigCount + subexpressions.getItemCount();
                if (operation.ToUpper().StartsWith("NOT") && operandCount > 1)
                {
                    throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is '" + operation + "' but there is more than one TS_Subexpression", "");
                }
                if (operation.ToUpper().StartsWith("NOP") && subexpressions.getItemCount() > 0)
                {
                    throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is '" + operation + "' and it does not allow any TS_Subexpression", "");
                }
                if (operation.ToUpper().StartsWith("AND") || operation.ToUpper().StartsWith("OR"))
                {
                    if (operandCount < 2)
                    {
                        throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is '" + operation + "' but there must be at least 2 logical operands", "");
                    }
                }

                if (subexpressions.getItemCount() > 0)
                {
                    XPathNodeIterator subConfExprs = subexpressions.dom.CreateNavigator().Select(".//Result/Item[@type='TS_Subexpression']/related_id/Item[@type='TS_ConfigurationExpression']");
                    if (subConfExprs != null && subConfExprs.Count > 0)
                    {
                        List<bool> results = new List<bool>();
                        // The local configurations' result is an operand beside the subexpressions.
                        if (bomConfigCount > 0)
                        {
                            results.Add(isValid);
                        }
                        while (subConfExprs.MoveNext())
                        {
                            string subOperation = this.ExtractPropertyValue(subConfExprs.Current.NamespaceURI, subConfExprs.Current, ExpressionNames.OperationProperty);
                            if (((ArasUtilities)_ArasUtil).IsNullOrEmpty(subOperation))
                            {
                                throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. " + ExpressionNames.OperationProperty + " is null or empty!", "");
                            }
                            results.Add(this.EvaluateExpression(hVariantOpts, dVariantOpts, subOperation, subConfExprs.Current, inno));
                        }
                        // For NOT, the single operand is negated. That operand is the
                        // subexpression, because a NOT with both a local configuration and a
                        // subexpression was rejected above.
                        isValid = operation == "NOT" ? !results[0] : this.CombineResults(results, operation);
                    }
                }
            }
            else
            {
                throw new PwbException("Invalid DataModel for TS_ConfigurationExpression. Id Attribute not found!", "");
            }
        }

        /// <summary>
        /// AND gives true only when every result is true and stops at the first false. OR gives
        /// true at the first true. Trace: AND over true, false, true is false, and OR over false,
        /// false is false. An empty list, or an operation that starts with neither AND nor OR,
        /// gives false.
        /// </summary>
        private bool CombineResults(List<bool> results, string operation)
        {
            bool combined = false;
            foreach (bool result in results)
            {
                if (operation.ToUpper().StartsWith("AND"))
                {
                    combined = result;
                    if (!result)
                    {
                        break;
                    }
                    continue;
                }
                if (operation.ToUpper().StartsWith("OR") && result)
                {
                    combined = true;
                    break;
                }
            }
            return combined;
        }

        /// <summary>
        /// Adds to the root item's query a request for the BOM relations, their configuration
        /// expression and their instance relations with expressions, each expanded by the default
        /// property fragment. With appendToPart true the request goes under the part's own
        /// Relationships. Otherwise the part is rewrapped as the related_id of a BOM get. This
        /// class only calls the appending form.
        /// </summary>
        private Item AppendConfigurationQuery(Item currentPart, bool appendToPart, Innovator inno)
        {
            if (currentPart == null)
            {
                throw new ArgumentNullException("currentPart");
            }
            if (inno == null)
            {
                throw new ArgumentNullException("inno");
            }

            XPathNavigator navigator = currentPart.dom.CreateNavigator();
            XPathNodeIterator nodes = navigator.Select(".//Item[@type='" + _RootObjectType + "']");
            // Only the first root-type item in the Item's DOM receives the request.
            nodes.MoveNext();
            if (appendToPart)
            {
                nodes.Current.AppendChild("<Relationships><Item type=\"" + _ReferenceRelationType + "\" ></Item></Relationships>");
                nodes = nodes.Current.Select("Relationships/Item[@type='" + _ReferenceRelationType + "']");
            }
            else
            {
                currentPart.dom.InnerXml = "<Item type=\"" + _ReferenceRelationType + "\" action=\"get\" ><related_id>" + nodes.Current.OuterXml + "</related_id></Item>";
                nodes = navigator.Select("./Item[@type='" + _ReferenceRelationType + "']");
            }

            if (nodes.Count < 1)
            {
                throw new PwbException("Appending custom " + _ReferenceRelationType + " failed!", "");
            }
            nodes.MoveNext();

            XmlDocumentFragment fragment = currentPart.dom.CreateDocumentFragment();
            fragment.InnerXml = "<" + ExpressionNames.ConfigurationExpressionProperty + "><Item type=\"TS_ConfigurationExpression\" action=\"get\">" + _TS_ConfigurationExpressionDefaultProps + "</Item></" + ExpressionNames.ConfigurationExpressionProperty + ">\r\n<Relationships>\r\n\t<Item type=\"" + _InstanceRelationType + "\" action=\"get\">\r\n\t<" + ExpressionNames.ConfigurationExpressionProperty + "><Item type=\"TS_ConfigurationExpression\" action=\"get\">" + _TS_ConfigurationExpressionDefaultProps + "</Item></" + ExpressionNames.ConfigurationExpressionProperty + ">\r\n\t</Item>\r\n</Relationships>";
            nodes.Current.AppendChild(fragment.InnerXml);

            // The wrapped form rewrote the DOM text, so it is reloaded into a new Item through a
            // fresh utility object. The appending form edits the given Item in place and returns
            // it.
            if (!appendToPart)
            {
                ArasUtil arasUtil = new ArasUtil(_PdmSessionInfoObj);
                string partXml = currentPart.dom.InnerXml;
                currentPart = null;
                arasUtil.LoadXmlToItem(partXml, inno, ref currentPart);
            }
            return currentPart;
        }

        /// <summary>
        /// Returns the text of the named child element, or null when it is absent. Milestone and
        /// lot properties are first followed into their referenced item, so callers get a date,
        /// serial or name rather than the raw reference.
        /// </summary>
        private string ExtractPropertyValue(string namespaceUri, XPathNavigator sourceElement, string name)
        {
            this.Log("BomConfig.Expand.ExtractPropertyValue -> namespaceUri:'" + namespaceUri + "', name:'" + name + "'", 2);
            this.Log("BomConfig.Expand.ExtractPropertyValue -> sourceElement:'" + sourceElement.OuterXml + "'", 3);

            string childName = name;
            XPathNavigator element = sourceElement;
            // The first TS_Milestone under the property is read instead of the property. Its date
            // is returned, or its serial when the milestone is classified as a serial-number
            // milestone. Without a nested milestone item, the property's own child text is
            // returned.
            if (name == ExpressionNames.MilestoneFromProperty || name == ExpressionNames.MilestoneToProperty)
            {
                XPathNodeIterator milestones = element.Select(".//" + name + "/Item[@type='TS_Milestone']");
                if (milestones.Count > 0 && milestones.MoveNext())
                {
                    element = milestones.Current;
                    XPathNodeIterator classifications = element.SelectChildren(ExpressionNames.DisplayLabels.ClassificationTitle, namespaceUri);
                    string classification = null;
                    if (classifications.Count > 0 && classifications.MoveNext())
                    {
                        classification = classifications.Current.Value;
                    }

                    childName = ExpressionNames.DateProperty;
                    if (classification == ExpressionNames.DisplayLabels.SerialNumberMilestoneTitle)
                    {
                        childName = ExpressionNames.SerialBase;
                    }
                }
            }

            // A lot property returns the name of its first TS_Lot item when one is nested.
            if (name == ExpressionNames.LotProperty)
            {
                XPathNodeIterator lots = element.Select(".//" + name + "/Item[@type='TS_Lot']");
                if (lots.Count > 0 && lots.MoveNext())
                {
                    element = lots.Current;
                    childName = ExpressionNames.NameProperty;
                }
            }

            string childString = null;
            XPathNodeIterator children = element.SelectChildren(childName, namespaceUri);
            if (children.Count > 0 && children.MoveNext())
            {
                childString = children.Current.Value;
            }

            // The name property is treated as a key, so an empty one is a data-model error for
            // every caller, not only for options.
            if (name == ExpressionNames.NameProperty && ((ArasUtilities)_ArasUtil).IsNullOrEmpty(childString))
            {
                throw new PwbException("Invalid DataModel for " + ExpressionNames.OptionName + ". Child " + ExpressionNames.NameProperty + " is null or empty!", "");
            }

            this.Log("BomConfig.Expand.ExtractPropertyValue -> childString:'" + childString + "'", 2);
            return childString;
        }

        /// <summary>
        /// Queries the TS_ProductVariant by its escaped name, together with its milestone-from,
        /// milestone-to and lot items and, through TS_PVOption, the option items. GetVariantOptions
        /// and GetVariantParameters read this result.
        /// </summary>
        private Item GetVariantAndOptions(Innovator inno, string variant)
        {
            if (inno == null)
            {
                throw new ArgumentNullException("innovatorObj");
            }

            string sOptsNVar = "<AML>\r\n<Item type=\"TS_ProductVariant\"  action=\"get\"><" + ExpressionNames.NameProperty + ">" + SecurityElement.Escape(variant) + "</" + ExpressionNames.NameProperty + ">\r\n\t<"
                + ExpressionNames.MilestoneFromProperty + ">\r\n\t\t<Item type=\"TS_Milestone\" action=\"get\"></Item>\r\n\t</" + ExpressionNames.MilestoneFromProperty + ">\r\n\t<"
                + ExpressionNames.MilestoneToProperty + ">\r\n\t\t<Item type=\"TS_Milestone\" action=\"get\"></Item>\r\n\t</" + ExpressionNames.MilestoneToProperty + ">\r\n\t<"
                + ExpressionNames.LotProperty + ">\r\n\t\t<Item type=\"TS_Lot\" action=\"get\"></Item>\r\n\t</" + ExpressionNames.LotProperty + ">\r\n\t<Relationships>\r\n\t\t<Item type=\"TS_PVOption\" action=\"get\" select=\"related_id\"  >\r\n\t\t\t<related_id><Item type=\""
                + ExpressionNames.OptionName + "\" action=\"get\"></Item></related_id>\r\n\t\t</Item>\r\n\t</Relationships>\r\n</Item>\r\n</AML>";
            this.Log("BomConfig.Expand.GetVariantAndOptions -> sOptsNVar:'" + sOptsNVar + "'", 2);
            return inno.applyAML(sOptsNVar);
        }

        /// <summary>
        /// Queries every TS_Subexpression whose source is this expression and expands each related
        /// expression with the default property fragment, so it can be evaluated recursively
        /// without another fetch of its configurations.
        /// </summary>
        private Item GetSubexpressions(Innovator inno, string confExprId)
        {
            if (inno == null)
            {
                throw new ArgumentNullException("innovatorObj");
            }

            string subexpressionAml = "<AML>\r\n<Item type=\"TS_Subexpression\" action=\"get\">\r\n\t<source_id>" + confExprId + "</source_id>\r\n\t<related_id><Item type=\"TS_ConfigurationExpression\" action=\"get\" >" + _TS_ConfigurationExpressionDefaultProps + "</Item></related_id>\r\n</Item>\r\n</AML>";
            return inno.applyAML(subexpressionAml);
        }

        /// <summary>
        /// Writes straight to the session field, so it relies on the constructor having set that
        /// field.
        /// </summary>
        private void Log(string message, int level = 1)
        {
            _PdmSessionInfoObj.Log(message, level);
        }

        /// <summary>
        /// Both public helpers pass the collection, message and level to the session's logger
        /// unchanged.
        /// </summary>
        public void LogDictionary(IDictionary<string, string> dictionary, string message = "", int level = 1)
        {
            _PdmSessionInfoObj.LogDictionary(dictionary, message, level);
        }

        public void LogSet(HashSet<string> set, string message = "", int level = 1)
        {
            _PdmSessionInfoObj.LogSet(set, message, level);
        }

        /// <summary>
        /// A BOM relation whose related part was only an id when first met. It holds the related id
        /// and clones of the BOM and parent navigators for ProcessPendingRelation.
        /// </summary>
        private class PendingRelation
        {
            public string RelatedId;
            public XPathNavigator PartBomRelation;
            public XPathNavigator ParentPart;

            public PendingRelation(string relatedId, XPathNavigator partBomRelation, XPathNavigator parentPart)
            {
                this.RelatedId = relatedId;
                this.PartBomRelation = partBomRelation;
                this.ParentPart = parentPart;
            }
        }

        /// <summary>
        /// Receives the parent part, the relation Item, the relation's instance Items and the
        /// related part. Every call in this class passes true for the last argument.
        /// </summary>
        public delegate void RelationAction(Item tmpCurrentPart, Item currentRelationship, Item[] ConfigExprItemArray, Item tmpRelated, Boolean manageStructureChildPerId);

        #endregion

        #endregion
    }
}

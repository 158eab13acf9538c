using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Helpers that expand PDM objects through part structure and CAD document relations, and that
    /// compare relation sets. Each method works on the PdmTree it is given or creates, so any
    /// relations that tree gathered earlier are part of the result.
    /// </summary>
    class PdmTreeUtil
    {
        // ---------------------------------------------------------------------

        /// <summary>
        /// Expands the given Pdm object according to the parameters given.
        /// </summary>
        public ICollection<PdmRelation> ExpandSingleLevel(Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, XmlDocument ResponseXmlDoc, PwbArasCommon.TempFileWriter Log, PdmObject SourcePdmObj, string RelationType, string RelationClassification, bool LeftToRight, string ExpectedObjClass)
        {
            // A fresh tree per call keeps relations from an earlier expansion out of the returned
            // collection.
            PdmTree ExpandTree = new PdmTree(InnovatorObj, PdmSessionInfoObj, SourcePdmObj, ref Log);
            // Messages can quickly clutter the result.
            ExpandTree.AddResultMessages = false;
            var FilterHT = new Dictionary<string, PdmRelation>();

            // The request is recursive with an empty filter, so the returned relations are not
            // limited to direct children.
            bool RecursiveRequest = true;
            string RecursionFilter = "";
            string DisplayLevels = "";
            // DisplayLevels is passed by ref and may be filled by Expand, but its value is not
            // used here.
            if (ExpandTree.Expand(RelationType, RelationClassification, LeftToRight,
                              ExpectedObjClass, RecursionFilter, ref DisplayLevels, RecursiveRequest))
            {
                return ExpandTree.GetRelations();
            }
            else
            {
                // A failed expansion gives an empty collection instead of null, so callers can
                // iterate without a check.
                return new Dictionary<string, PdmRelation>().Values;
            }
        }

        // ---------------------------------------------------------------------
        protected ICollection<PdmRelation> GetBomExpandTargets(
            PdmTree ExpandTree,
            PdmSessionInfo PdmSessionInfoObj)
        {
            // Messages can quickly clutter the result.
            ExpandTree.AddResultMessages = false;

            string RecursionFilter = "";
            // Part structure relations of the session's BOM type, followed from parent to child.
            string RelationType = PdmSessionInfoObj.GetArasBomPartStructMainClass();
            bool LeftToRight = true;
            string RelationClassification = PdmSessionInfoObj.GetArasBomObjectType();
            ExpandTree.Expand(RelationType, LeftToRight,
                              RelationClassification, ref RecursionFilter);
            return ExpandTree.GetRelations();
        }

        // ---------------------------------------------------------------------
        public ICollection<PdmRelation> GetCadDocExpandTargets(
            PdmTree ExpandTree,
            PdmSessionInfo PdmSessionInfoObj)
        {
            // Messages can quickly clutter the result.
            ExpandTree.AddResultMessages = false;

            string RecursionFilter = "";
            // Part to CAD document relations, followed from the part to the document.
            string RelationType = PdmSessionInfoObj.GetPartToCadDocRelation();
            bool LeftToRight = true;
            string RelationClassification = "";
            ExpandTree.Expand(RelationType, LeftToRight,
                              RelationClassification, ref RecursionFilter);
            return ExpandTree.GetRelations();
        }

        // ---------------------------------------------------------------------
        public ICollection<PdmRelation> GetRelatedParts(
            PdmTree ExpandTree,
            PdmSessionInfo PdmSessionInfoObj)
        {
            // Messages can quickly clutter the result.
            ExpandTree.AddResultMessages = false;

            string RecursionFilter = "";
            string RelationType = PdmSessionInfoObj.GetPartToCadDocRelation();
            // Same relation as the CAD document expansion but followed right to left, so the
            // source is the CAD document and the targets are the parts that reference it.
            bool LeftToRight = false;
            string RelationClassification = "";
            ExpandTree.Expand(RelationType, LeftToRight,
                              RelationClassification, ref RecursionFilter);
            return ExpandTree.GetRelations();
        }

        // ---------------------------------------------------------------------
        public ICollection<PdmRelation> GetChildRelations(
            PdmTree PdmTreeObj,
            PdmSessionInfo PdmSessionInfoObj)
        {
            // Holds BOM relations first and CAD document relations after them; callers that need
            // order can rely on this.
            ICollection<PdmRelation> AllRelations = new List<PdmRelation>();

            // The BOM targets are fetched before Clear, so this collection must not depend on the
            // tree's internal storage. If it did, clearing would empty it before the copy below.
            var BomExpandTargets = GetBomExpandTargets(PdmTreeObj, PdmSessionInfoObj);

            // clear accumulated children
            PdmTreeObj.Clear();

            // Without the Clear above, the tree's relations would still include the BOM results
            // and every BOM relation would be added twice.
            var CadDocExpandTargets = GetCadDocExpandTargets(PdmTreeObj, PdmSessionInfoObj);

            foreach (PdmRelation relationObj in BomExpandTargets)
            {
                AllRelations.Add(relationObj);
            }
            foreach (PdmRelation relationObj in CadDocExpandTargets)
            {
                AllRelations.Add(relationObj);
            }
            return AllRelations;
        }

        // ---------------------------------------------------------------------
        /// <summary>
        /// Returns the relations whose related objects were superseded.
        /// The returned vlaues will have the relation IDs where the new object ID should be set
        /// as well as the new object ID to be set.
        /// </summary>
        /// <param name="OriginalObj"></param>
        /// <param name="CurrentObj"></param>
        public ICollection<PdmRelation> GetSupersededRelations(
            Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlDocument ResponseXmlDoc, ref PwbArasCommon.TempFileWriter Log,
            PdmObject OriginalObj, PdmObject CurrentObj)
        {
            // Finds child relations of CurrentObj that point to the same child as a relation of
            // OriginalObj but are a different relation item. Each such relation gets the original
            // relation ID in PwbSupersedes.
            ICollection<PdmRelation> SupersededRelations = new List<PdmRelation>();

            // Get Relations
            PdmTree OriginalObjTree = new PdmTree(InnovatorObj, PdmSessionInfoObj, OriginalObj, ref Log);
            // BOM and CAD document relations are merged, so both kinds are matched in one pass.
            ICollection<PdmRelation> OriginalObjRelations = GetChildRelations(OriginalObjTree, PdmSessionInfoObj);

            PdmTree CurrentObjTree = new PdmTree(InnovatorObj, PdmSessionInfoObj, CurrentObj, ref Log);
            ICollection<PdmRelation> CurrentObjRelations = GetChildRelations(CurrentObjTree, PdmSessionInfoObj);

            // Store child object IDs in a Dictionary with the relation ID as a value
            // Attention: key is the child object ID since we need to test for this key later on.
            IDictionary<string, PdmRelation> OriginalObjRelationHt = new Dictionary<string, PdmRelation>();

            foreach (PdmRelation OriginalObjRelationObj in OriginalObjRelations)
            {
                // Two original relations to the same child, such as a part used twice or a BOM and
                // CAD link to one ID, share one entry; the last one is kept.
                OriginalObjRelationHt[
                   OriginalObjRelationObj.GetTargetPdmObject().InternalItem.getID()] = OriginalObjRelationObj;
            }


            // Match children of current object against children of original object
            foreach (PdmRelation CurrentObjRelationObj in CurrentObjRelations)
            {
                // Every current relation is locked, including those that turn out not to be
                // superseded.
                CurrentObjRelationObj.BasicLock();
                string ChildId = CurrentObjRelationObj.GetTargetPdmObject().InternalItem.getID();

                // Identify relations which were changed
                // i.e. if the child object ID is equal to an ID in the original object's dictionary
                // but the relations ID differs.
                if (OriginalObjRelationHt.ContainsKey(ChildId))
                {
                    // Get relation ID
                    string CurrentRelationId = CurrentObjRelationObj.InternalItem.getID();
                    // The lookup is by child ID only. A child that is new in the current object
                    // has no entry and is skipped, and so is a child the original object no longer
                    // has.
                    string OriginalRelationId = OriginalObjRelationHt[ChildId].InternalItem.getID();
                    // If both differ store this relation ID and the original relation ID.
                    if (OriginalRelationId != CurrentRelationId)
                    {
                        // The relation keeps the ID it replaces, so a caller can map the old
                        // relation to the new one.
                        CurrentObjRelationObj.PwbSupersedes = OriginalRelationId;
                        SupersededRelations.Add(CurrentObjRelationObj);
                    }
                }
            }
            return SupersededRelations;
        }

        // ---------------------------------------------------------------------
        /// <summary>
        /// Returns the relations whose related objects were superseded.
        /// The returned vlaues will have the relation IDs where the new object ID should be set
        /// as well as the new object ID to be set.
        /// </summary>
        /// <param name="ExistingObject"></param>
        /// <param name="CurrentObj"></param>
        public ICollection<PdmRelation> GetSupersededRelations(
            Aras.IOM.Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, ref XmlDocument ResponseXmlDoc, ref PwbArasCommon.TempFileWriter Log,
            Base.ObjectInputData ExistingObject, PdmObject CurrentObj)
        {
            // Same matching as the overload above, but the original side comes from input data
            // rather than a server expansion. It relies on GetRightRelationByChildId to return
            // null when the child has no relation there.
            ICollection<PdmRelation> SupersededRelations = new List<PdmRelation>();

            // Get Relations
            PdmTree CurrentObjTree = new PdmTree(InnovatorObj, PdmSessionInfoObj, CurrentObj, ref Log);
            ICollection<PdmRelation> CurrentObjRelations = GetChildRelations(CurrentObjTree, PdmSessionInfoObj);

            foreach (var CurrentObjRelationObj in CurrentObjRelations)
            {
                // Relations are locked before comparison, whether or not they end up in the
                // result.
                CurrentObjRelationObj.BasicLock();
                string ChildId = CurrentObjRelationObj.GetTargetPdmObject().InternalItem.getID();

                RelationInputData OriginalObjRelationObj = ExistingObject.GetRightRelationByChildId(ChildId);
                if (OriginalObjRelationObj != null)
                {

                    string CurrentRelationId = CurrentObjRelationObj.InternalItem.getID();
                    // Obid is the relation ID recorded in the input data. It is compared as a
                    // string with the server relation ID, so any difference in case or format
                    // counts as superseded.
                    string OriginalRelationId = OriginalObjRelationObj.Obid;
                    // If both differ store this relation ID and the original relation ID.
                    if (OriginalRelationId != CurrentRelationId)
                    {
                        CurrentObjRelationObj.PwbSupersedes = OriginalRelationId;
                        SupersededRelations.Add(CurrentObjRelationObj);
                    }
                }
            }

            return SupersededRelations;
        }

        // ---------------------------------------------------------------------
        /// <summary>
        ///     Align structure of current and replacing parts both ways.
        /// </summary>
        /// <param name="InnovatorObj"></param>
        /// <param name="PdmSessionInfoObj"></param>
        /// <param name="pdmObjects"></param>
        /// <param name="ExpandRootType"></param>
        /// <param name="ExpandRootIds"></param>
        /// <param name="pdmReplaceObjectsHT"></param>
        /// <param name="Log"></param>
        public void GetPdmObjetsToAlignStructure(Aras.IOM.Innovator InnovatorObj,
                                        PdmSessionInfo PdmSessionInfoObj,
                                        ICollection<PdmObject> pdmObjects,
                                        string ExpandRootType,
                                        HashSet<string> ExpandRootIds,
                                        ref IDictionary<string, PdmObject> pdmReplaceObjectsHT,
                                        ref PwbArasCommon.TempFileWriter Log)
        {
            // Parts are grouped by part number plus classification, simply joined. For example
            // "4711" and "Assembly" give the key "4711Assembly". Different pairs can join to the
            // same key, and a null property adds nothing to it.
            var attrPdmPartNo = PdmSessionInfoObj.GetCadFilePartNumberAttr();
            var attrClassification = "classification";


            // Holds the highest-generation object seen for each key among pdmObjects. The capacity
            // of twice the count only pre-sizes the dictionary.
            IDictionary<string, PdmObject> RetrievedModelObjects =
                            new Dictionary<string, PdmObject>(pdmObjects.Count * 2);

            IDictionary<string, PdmObject> ExpandRootObjects = new Dictionary<string, PdmObject>(ExpandRootIds.Count * 2);

            // Expand roots are loaded only when IDs are given. Otherwise only generation
            // comparison decides.
            if (1 <= ExpandRootIds.Count)
            {
                var attrs = new HashSet<string>();
                bool IncludeAllAttributes = false;
                PdmSessionInfoObj.GetPdmAttrsToRetrieve(ExpandRootType, true, out IncludeAllAttributes, ref attrs, false);


                QueryUtil QueryUtilObj = new QueryUtil(InnovatorObj, PdmSessionInfoObj, Log);

                foreach (Aras.IOM.Item expandRootItem in QueryUtilObj.GetItemsFromIds(ExpandRootType, ExpandRootIds.ToList(), attrs.ToList()))
                {
                    var item = expandRootItem;
                    PdmObject expandRootObj = new PdmObject(InnovatorObj, PdmSessionInfoObj, ref item, ref Log);

                    // Get the part number
                    var pn = item.getProperty(attrPdmPartNo);
                    var classification = item.getProperty(attrClassification);

                    // If several roots share a key, the first one returned by the query is used.
                    if (ExpandRootObjects.ContainsKey(pn + classification) == false)
                    {
                        ExpandRootObjects.Add(pn + classification, expandRootObj);
                    }
                }
            }

            foreach (PdmObject pdmModelObj in pdmObjects)
            {
                var pn = pdmModelObj.InternalItem.getProperty(attrPdmPartNo);
                var classification = pdmModelObj.InternalItem.getProperty(attrClassification);
                var key1 = pn + classification;
                PdmObject cachedObj = null;

                // If there is an expand root object with an identical part number, use it instead the found part.
                if (ExpandRootObjects.TryGetValue(key1, out cachedObj))
                {
                    if (pdmModelObj.InternalItem.getID() != cachedObj.InternalItem.getID())
                    {
                        // Removing before Add lets an earlier entry for the key be overwritten. On
                        // its own, Add would throw on an existing key.
                        pdmReplaceObjectsHT.Remove(key1);
                        pdmReplaceObjectsHT.Add(key1, cachedObj);
                    }
                }
                else if (RetrievedModelObjects.TryGetValue(key1, out cachedObj))
                {
                    // Parse throws if generation is missing or not a non-negative integer.
                    var generation = UInt32.Parse(pdmModelObj.InternalItem.getProperty("generation"));
                    var cachedObjgeneration = UInt32.Parse(cachedObj.InternalItem.getProperty("generation"));

                    // When the newer object arrives second, it becomes the cached object and the
                    // replacement. That way a third object is compared against the highest
                    // generation seen so far.
                    if (generation > cachedObjgeneration)
                    {
                        RetrievedModelObjects.Remove(key1);
                        RetrievedModelObjects.Add(key1, pdmModelObj);

                        pdmReplaceObjectsHT.Remove(key1);
                        pdmReplaceObjectsHT.Add(key1, pdmModelObj);
                    }
                    else if (cachedObjgeneration > generation)
                    {
                        pdmReplaceObjectsHT.Remove(key1);
                        pdmReplaceObjectsHT.Add(key1, cachedObj);
                    }
                }
                else
                {
                    // The first object for a key is only cached. With no second version there is
                    // no replacement entry.
                    RetrievedModelObjects.Add(key1, pdmModelObj);
                }
            }

        }
    }
}

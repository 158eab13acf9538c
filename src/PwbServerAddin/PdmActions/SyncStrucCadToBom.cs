/*
 * Synchronizes a CAD document's structure into the matching part BOM, operand by operand from the
 * request XML. For each operand, PerformAction loads the item, accepts it only if it is a part,
 * CAD document or design table, and then does one of two things. If a custom server method is
 * configured, it hands over type, classification and id. Otherwise SyncStruc resolves the linked
 * part and uses Compare to match child CAD instances against BOM relations, building add, remove
 * and update lists that it applies before recursing into each child CAD. Failures for one operand
 * become user messages, and the loop moves on to the next operand.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Relies on PdmAction for the Innovator connection, log, session configuration, utility
    /// objects, user message collection and response object that every method here reads or fills.
    /// </summary>
    internal class SyncStrucCadToBom : PdmAction
    {
        /// <summary>
        /// All arguments go straight to the base constructor. The log writer is passed by reference
        /// so that base and derived code write through the same field.
        /// </summary>
        public SyncStrucCadToBom(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
            : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        /// <summary>
        /// Works through each operand element on its own, so a failure on one item does not stop
        /// the others. The value returned is the base's response object, which
        /// ProcessResultItemForResponse may fill on the custom-method path.
        /// </summary>
        public override XmlResponseStringInfo PerformAction()
        {
            // Read once before the loop. A non-empty name switches every operand to the
            // custom-method path, and an empty one sends every operand to the built-in SyncStruc.
            var SyncCadToBomMethodName = this._PdmSessionInfoObj.GetSyncCadToBomMethodName();
            if (!string.IsNullOrEmpty(SyncCadToBomMethodName))
            {
                this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> SyncCadToBomMethodName is '" + SyncCadToBomMethodName + "'", true);
            }
            // Each "o" child is one operand, and the item's OBID and class are read from its "a"
            // children by name attribute.
            var nodes = this._RequestFunctionElement.SelectNodes("o");
            foreach (XmlNode Operand in nodes)
            {
                var CurrentOBID = this._XmlUtilObj.GetNodeValueByXPath(Operand, "a[@name=\"OBID\"]");
                this._Log.WriteLine("SyncStrucCadToBom.PerformAction: OBID=[" + CurrentOBID + "]", true);
                var CurrentClass = this._XmlUtilObj.GetNodeValueByXPath(Operand, "a[@name=\"Class\"]");
                CurrentClass = this._PdmNodeUtilObj.GetPdmMainClass(CurrentClass);
                this._Log.WriteLine("SyncStrucCadToBom.PerformAction: PdmClass=[" + CurrentClass + "]", true);
                try
                {
                    var pdmClass = this._PdmNodeUtilObj.GetPdmMainClass(CurrentClass);

                    // Only parts, CAD documents and design tables are accepted. Any other class,
                    // such as a relation, throws a PwbException that the outer catch turns into an
                    // error message before moving to the next operand.
                    if (!(this._PdmSessionInfoObj.IsPart(pdmClass) || this._PdmSessionInfoObj.IsCadDoc(pdmClass)
                        || this._PdmSessionInfoObj.IsDesignTable(pdmClass)))
                    {
                        throw new PwbException("SyncStrucCadToBom.PerformAction -> not allowed for relations!", "");
                    }

                    // CheckItem throws when the lookup failed. That case is reported as a missing
                    // item and skips to the next operand without reaching the synchronization
                    // block.
                    var CurrentItem = this._Innovator.getItemById(CurrentClass, CurrentOBID);
                    try
                    {
                        this._ArasUtilObj.CheckItem(CurrentItem, "Object of type " + CurrentClass + " does not exist.");
                    }
                    catch (Exception ex)
                    {
                        this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> caught exception (1):'" + ex.Message + "'", true);
                        this.AddMessageToUser("Item of type '" + CurrentClass + "' does not exist !", MessageType.Error);
                        continue;
                    }

                    try
                    {
                        // Any exception from here on, including a rethrown custom-method failure,
                        // is caught below and reported with its message. The success message is
                        // therefore added only when the whole synchronization for this item
                        // completed.
                        var CurrentPdmObj = new PdmObject(this._Innovator, this.GetSessionInfo(), ref CurrentItem, ref this._Log);
                        this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> '" + CurrentPdmObj.GetIdentifyingName(true) + "'", true);
                        if (!string.IsNullOrEmpty(SyncCadToBomMethodName))
                        {
                            this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> trying to call '" + SyncCadToBomMethodName + "'", true);
                            // The custom method receives exactly three keys, Type, Classification
                            // and Id. The first two come from the object's class information and
                            // the last from its "id" attribute.
                            IDictionary<string, string> inputDict = new Dictionary<string, string>();
                            var Type = "";
                            var Classification = "";

                            CurrentPdmObj.GetPdmClassInformation(ref Type, ref Classification);
                            var Id = CurrentPdmObj.GetPdmAttrVal("id");
                            inputDict.Add("Type", Type);
                            inputDict.Add("Classification", Classification);
                            inputDict.Add("Id", Id);
                            Item ResultItem = null;
                            try
                            {
                                var tmp = new PdmNodeUtil();
                                ResultItem = tmp.CallCustomServerMethodWithInputDict(this._Innovator,
                                        this._PdmSessionInfoObj,
                                        this._PdmSessionInfoObj.GetLogObj(),
                                        this._ArasUtilObj,
                                        SyncCadToBomMethodName,
                                        inputDict);
                                // An error result makes CheckItem throw. The catch below logs the
                                // message and stack and then rethrows, so the item ends up in the
                                // outer error handling instead of reaching
                                // ProcessResultItemForResponse.
                                this._ArasUtilObj.CheckItem(ResultItem);
                            }
                            catch (Exception ex)
                            {
                                this._Log.WriteLine("PreProcessCadStructure.PerformAction -> caught error while trying to call '" + SyncCadToBomMethodName + "': '" + ex.Message + "'", true);
                                this._Log.WriteLine(ex.StackTrace, true);
                                throw;
                            }

                            this.ProcessResultItemForResponse(ResultItem);
                        }
                        else
                        {
                            // With no custom method configured, the structure is synchronized by
                            // this class itself, recursively from this object downward.
                            this.SyncStruc(CurrentPdmObj);
                        }

                        base.AddMessageToUser("Synchronized the BOM structure for " + CurrentPdmObj.GetIdentifyingName(), MessageType.Information);
                    }
                    catch (Exception ex)
                    {
                        this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> caught exception (2):'" + ex.Message + "'", true);
                        this._Log.WriteLine(ex.StackTrace, true);
                        this.AddMessageToUser(ex.Message, MessageType.Error);
                        continue;
                    }
                }
                catch (PwbException ex)
                {
                    var errorItem = ex.ErrorItem;
                    if (errorItem != null)
                    {
                        this.AddErrorMessageToUser(errorItem);
                    }
                    else
                    {
                        this.AddMessageToUser(ex.Message, MessageType.Error);
                    }
                }
            }

            return this._XmlResponseStringInfoObj;
        }

        /// <summary>
        /// Synchronizes one level of BOM under the part linked to the given CAD document and then
        /// recurses into every child CAD. Order matters: adds, then removals, then updates, then a
        /// quantity recount, then the children. If no linked part is found, the PwbException
        /// propagates to the caller.
        /// </summary>
        private void SyncStruc(PdmObject CurrentCadPdmObj)
        {
            this._Log.WriteLine("SyncStrucCadToBom.SyncStruc -> '" + CurrentCadPdmObj.GetIdentifyingName(true) + "'", true);

            var CurrentCadPartPdmObj = this.ExpandToSinglePart(CurrentCadPdmObj);
            var BomPartsDict = this.GetBomExpandTargets(CurrentCadPartPdmObj);
            // Compare removes matched keys from the dictionary it receives, which is BomPartsDict.
            // This copy keeps the full set of existing BOM children, and CreateInstance receives
            // it by reference.
            IDictionary<string, ExpandTarget> BomChildrenDict = new Dictionary<string, ExpandTarget>();
            foreach (var KeyValuePairInputDict in BomPartsDict)
            {
                BomChildrenDict.Add(KeyValuePairInputDict.Key, KeyValuePairInputDict.Value);
            }

            var ChildCadInfoDict = this.GetChildCadInfos(CurrentCadPdmObj);
            List<ChildPartInstanceInfo> InstancesToAdd;
            List<BomInstancesToRemove> InstancesToRemove;
            List<BomInstancesToUpdate> InstancesToUpdate;
            // After this call BomPartsDict holds only BOM children that no CAD child matched. The
            // three lists hold the work to apply to the BOM.
            this.Compare(ChildCadInfoDict, BomPartsDict, out InstancesToAdd, out InstancesToRemove, out InstancesToUpdate);
            this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> instances to add:", true);
            foreach (var ChildPartInstanceInfoObj in InstancesToAdd)
            {
                this._Log.WriteLine(ChildPartInstanceInfoObj.ToString(), true);
                try
                {
                    // A failed creation turns into a warning that names the instance and parent
                    // part, and the remaining instances are still processed.
                    this.CreateInstance(CurrentCadPartPdmObj, ChildPartInstanceInfoObj, ref BomChildrenDict, true, true);
                }
                catch (Exception ex)
                {
                    this._Log.WriteLine("SyncStrucCadToBom.SyncStruc -> exception e:'" + ex.Message + "'", true);
                    this.AddMessageToUser("Could not create BOM instance  '" + ChildPartInstanceInfoObj.InstanceName + "' on \"" + CurrentCadPartPdmObj.GetIdentifyingName(true) + "\" during CAD to BOM synchronization (" + ex.Message + ").",
                        MessageType.Warning);
                }
            }
            this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> instances to remove:", true);
            foreach (var BomInstancesToRemoveObj in InstancesToRemove)
            {
                this._Log.WriteLine(BomInstancesToRemoveObj.ToString(), true);
                Item ParentPart = null;
                var FoundIsOwnedBy = false;
                // The parent part and ownership flag returned here are not consulted afterwards in
                // this method.
                this.RemoveInstanceFromMultiQuantityRel(BomInstancesToRemoveObj.InstanceNamesToRemove, BomInstancesToRemoveObj.PdmRelObj, ref ParentPart, out FoundIsOwnedBy);
            }
            this._Log.WriteLine("SyncStrucCadToBom.PerformAction -> instances to update:", true);
            // These two caches are shared by every update call made during this SyncStruc
            // invocation, not just by one relation.
            var qtyDatesString = new Dictionary<string, Dictionary<string, Item>>();
            var qtyDatesDouble = new Dictionary<string, Dictionary<string, Item>>();
            foreach (var BomInstancesToUpdateObj in InstancesToUpdate)
            {
                this._Log.WriteLine(BomInstancesToUpdateObj.ToString(), true);
                List<string> InstanceNames;
                List<string> TrafoMatrices;
                List<string> InstanceDescriptions;
                // Returns parallel lists that are read by the same index i. Compare adds one
                // instance per update object, so each list normally has a single entry.
                BomInstancesToUpdateObj.GetInstancesToUpdate(out InstanceNames, out TrafoMatrices, out InstanceDescriptions);
                var PdmRel = BomInstancesToUpdateObj.PdmRelObj;
                for (var i = 0; i < InstanceNames.Count; i++)
                {
                    this.UpdateMultiQuantityInstanceRel(
                        InstanceNames[i],
                        TrafoMatrices[i],
                        InstanceDescriptions[i],
                        ref PdmRel,
                        null,
                        null,
                        qtyDatesString,
                        qtyDatesDouble,
                        "",
                        "");
                }
            }
            // Quantities are recounted only when instances were added or removed, because updates
            // change matrices or descriptions but not counts. The BOM is expanded again so that
            // newly created relations are included.
            if (InstancesToAdd.Count > 0 || InstancesToRemove.Count > 0)
            {
                var QuantityUpdateMethod = this._PdmSessionInfoObj.GetUpdateQuantityMethod();
                var ArasBomInstanceType = this._PdmSessionInfoObj.GetArasBomInstanceType();
                var BomChildrenDictNew = this.GetBomExpandTargets(CurrentCadPartPdmObj);
                foreach (var KeyValuePairInputDict in BomChildrenDictNew)
                {
                    // Without a configured method, the quantity attribute is set to the number of
                    // BOM instance relationships under the relation. For example, three instances
                    // store "3". A failed update adds a warning and the loop continues.
                    if (string.IsNullOrEmpty(QuantityUpdateMethod))
                    {
                        // Only the first relation of each BOM child is used, which matches the
                        // rule in Compare that a BOM child has exactly one structure relation.
                        var InstanceCount = this._ArasUtilObj.GetRelationshipCount(KeyValuePairInputDict.Value.PdmRels[0].InternalItem, ArasBomInstanceType, this._Innovator);
                        KeyValuePairInputDict.Value.PdmRels[0].InternalItem.setProperty(this._PdmSessionInfoObj.GetArasBomQuantityAttr(), InstanceCount.ToString());
                        if (KeyValuePairInputDict.Value.PdmRels[0].InternalItem.apply("update").isError())
                        {
                            this._UserMessages.Add(new UserMessage("Failed to Update quantity for '" + KeyValuePairInputDict.Value.PdmRels[0].GetPdmMainClass() + "' relation between '"
                                + KeyValuePairInputDict.Value.PdmRels[0].GetSourcePdmObject().GetIdentifyingName() + "' and '"
                                + KeyValuePairInputDict.Value.PdmRels[0].GetTargetPdmObject().GetIdentifyingName() + "'.", MessageType.Warning));
                        }
                    }
                    else
                    {
                        try
                        {
                            // Builds an item of the relation's class whose action is the
                            // configured method name and applies it to the relation's ID. Only a
                            // PwbException from CheckItem is turned into a warning; other
                            // exceptions leave SyncStruc.
                            var item = this._Innovator.newItem(KeyValuePairInputDict.Value.PdmRels[0].GetPdmMainClass(), QuantityUpdateMethod);
                            item.setID(KeyValuePairInputDict.Value.PdmRels[0].InternalItem.getID());
                            var resItem = item.apply();
                            this._ArasUtilObj.CheckItem(resItem);
                        }
                        catch (PwbException pwbEx)
                        {
                            this._UserMessages.Add(new UserMessage("Failed to Update quantity for '" + KeyValuePairInputDict.Value.PdmRels[0].GetPdmMainClass() + "' relation between '"
                                + KeyValuePairInputDict.Value.PdmRels[0].GetSourcePdmObject().GetIdentifyingName() + "' and '"
                                + KeyValuePairInputDict.Value.PdmRels[0].GetTargetPdmObject().GetIdentifyingName() + "'. Message from custom method: " + pwbEx.Message, MessageType.Warning));
                        }
                    }
                }
            }

            // Children are visited depth first after this level's BOM has been changed. Only child
            // CADs whose part could be resolved appear in this dictionary.
            foreach (var KeyValuePairInputDict in ChildCadInfoDict)
            {
                this.SyncStruc(KeyValuePairInputDict.Value.RelatedCad.PdmObj);
            }
        }

        /// <summary>
        /// Builds the work lists by matching child CAD entries, keyed by their part's item ID,
        /// against BOM children by key. Matched children are compared instance by instance, keyed
        /// by instance name. CAD-only children produce adds, and BOM-only children produce removal
        /// of all their instances. Matched keys are removed from the BOM dictionary passed in.
        /// </summary>
        private void Compare(IDictionary<string, ChildCadInfo> ChildCadInfoDict,
            IDictionary<string, ExpandTarget> BomChildrenDict,
            out List<ChildPartInstanceInfo> InstancesToAdd,
            out List<BomInstancesToRemove> InstancesToRemove,
            out List<BomInstancesToUpdate> InstancesToUpdate)
        {
            InstancesToAdd = new List<ChildPartInstanceInfo>();
            InstancesToRemove = new List<BomInstancesToRemove>();
            InstancesToUpdate = new List<BomInstancesToUpdate>();
            foreach (var KeyValuePairInputDict in ChildCadInfoDict)
            {
                var keyStr = KeyValuePairInputDict.Key;
                var ChildCadInfoObj = KeyValuePairInputDict.Value;
                this._Log.WriteLine("SyncStrucCadToBom.Compare -> ChildCadInfoObj:'" + ChildCadInfoObj.RelatedCad.PdmObj.GetIdentifyingName(true) + "'", true);
                var InstanceNameAttrId = this._PdmSessionInfoObj.GetDocStructInstanceNameAttr();
                // Child CAD structure relations are keyed by the configured instance name
                // attribute. These keys drive the instance-by-instance comparison below.
                var PdmRelDictCadInst = ChildCadInfoObj.RelatedCad.GetPdmRelDictionary(InstanceNameAttrId, this._ArasUtilObj);
                foreach (var KeyValuePairInputDictCadInst in PdmRelDictCadInst)
                {
                    this._Log.WriteLine("SyncStrucCadToBom.Compare -> child CAD InstanceName:'" + KeyValuePairInputDictCadInst.Key + "'", true);
                }

                if (BomChildrenDict.ContainsKey(keyStr))
                {
                    var CorrespondingChild = BomChildrenDict[keyStr];
                    // Removing the matched key leaves, after the loop, only BOM children with no
                    // CAD counterpart. Those are handled by the final loop.
                    BomChildrenDict.Remove(keyStr);
                    var BomStructRels = CorrespondingChild.PdmRels;
                    // A matched BOM child must have exactly one structure relation, or the whole
                    // comparison aborts. The exception reaches PerformAction, where the item is
                    // reported as an error.
                    if (BomStructRels.Count != 1)
                    {
                        throw new PwbException("SyncStrucCadToBom.Compare -> BomStructRels.Count == " + BomStructRels.Count + " != 1 !", "");
                    }

                    var BomStructRelObj = BomStructRels[0];
                    IDictionary<string, ChildPartInstanceInfo> BomStructInstanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();
                    try
                    {
                        // Fills a dictionary of the relation's BOM instances keyed by instance
                        // name. A failure is rethrown as a PwbException, prefixed with the source
                        // object's name when one is available.
                        this.GetInstanceInfoInMultiQuantityRel(BomStructRelObj, out BomStructInstanceInfoDict, true,
                            "SyncStrucCadToBom.Compare (1/2)", true);
                    }
                    catch (Exception ex)
                    {
                        this._Log.WriteLine("SyncStrucCadToBom.Compare -> caught exception (1):'" + ex.Message + "'", true);
                        this._Log.WriteLine(ex.StackTrace, true);
                        var SourcePdmObj = BomStructRelObj.GetSourcePdmObject();
                        if (SourcePdmObj != null)
                        {
                            throw new PwbException("'" + SourcePdmObj.GetIdentifyingName() + "': Could not get instance (" + ex.Message + ") !", "");
                        }
                        throw new PwbException("Could not get instance (" + ex.Message + ") !", "");
                    }

                    foreach (var BomStructInstanceInfo in BomStructInstanceInfoDict.Values)
                    {
                        this._Log.WriteLine("SyncStrucCadToBom.Compare -> Child BOM instance information: '" + BomStructInstanceInfo.InstanceName + "'/'"
                            + BomStructInstanceInfo.TrafoMatrix + "'/'" + BomStructInstanceInfo.InstanceDescription + "'", true);
                    }

                    // The child part's type and ID are stored in every new instance created for
                    // this child.
                    var PartType = ChildCadInfoObj.CorrespondingPart.InternalItem.getType();
                    var PartId = ChildCadInfoObj.CorrespondingPart.InternalItem.getID();
                    foreach (var KeyValuePairInputDictCadInst in PdmRelDictCadInst)
                    {
                        var CurrentInstanceName = KeyValuePairInputDictCadInst.Key;
                        var CurrentCadStructRelObj = KeyValuePairInputDictCadInst.Value;
                        List<string> InstanceNameAttrValues;
                        List<string> TrafoMatrixAttrValues;
                        List<string> InstanceDescriptionAttrValues;
                        // With a given instance name this yields one entry, or one entry from the
                        // relation's own attributes when it holds no multi-quantity data. Any
                        // other count aborts the comparison.
                        this.GetCatStructInstanceInfo(CurrentCadStructRelObj, CurrentInstanceName, out InstanceNameAttrValues,
                            out TrafoMatrixAttrValues, out InstanceDescriptionAttrValues);
                        if (InstanceNameAttrValues.Count != 1)
                        {
                            throw new PwbException("SyncStrucCadToBom.Compare -> instance attributes count not correct: " + InstanceNameAttrValues.Count + "/" + TrafoMatrixAttrValues.Count + "/" + InstanceDescriptionAttrValues.Count, "");
                        }
                        var InstanceNameAttrValue = InstanceNameAttrValues[0];
                        var TrafoMatrixAttrValue = TrafoMatrixAttrValues[0];
                        var InstanceDescriptionAttrValue = InstanceDescriptionAttrValues[0];

                        // An instance present on both sides is checked for changes and then
                        // removed from the BOM dictionary. Whatever remains after the loop exists
                        // only on the BOM side and is scheduled for removal.
                        if (BomStructInstanceInfoDict.ContainsKey(CurrentInstanceName))
                        {
                            var BomStructInstanceInfoObj = BomStructInstanceInfoDict[CurrentInstanceName];
                            if (!BomStructInstanceInfoObj.InstanceName.Equals(InstanceNameAttrValue))
                            {
                                throw new PwbException("SyncStrucCadToBom.Compare -> instance names don't fit ('" + BomStructInstanceInfoObj.InstanceName + "'/'" + InstanceNameAttrValue + "') !", "");
                            }

                            var TrafoMatrixTouched = false;
                            var BomTrafoMatrixAttrValue = BomStructInstanceInfoObj.TrafoMatrix;
                            // Exact string comparison, so any textual difference between the two
                            // matrix strings counts as a change.
                            if (!BomTrafoMatrixAttrValue.Equals(TrafoMatrixAttrValue))
                            {
                                this._Log.WriteLine("SyncStrucCadToBom.Compare -> trafo matrix different from '" + InstanceNameAttrValue + "' ('" + TrafoMatrixAttrValue + "' <-> '" + BomTrafoMatrixAttrValue + "')", true);
                                TrafoMatrixTouched = true;
                            }

                            var InstanceDescriptionTouched = false;
                            var BomInstanceDescriptionAttrValue = BomStructInstanceInfoObj.InstanceDescription;
                            this._Log.WriteLine("SyncStrucCadToBom.Compare -> BomInstanceDescriptionAttrValue:'" + BomInstanceDescriptionAttrValue + "'", true);
                            if (BomInstanceDescriptionAttrValue == null)
                            {
                                this._Log.WriteLine("SyncStrucCadToBom.Compare -> BomInstanceDescriptionAttrValue == null", true);
                            }
                            this._Log.WriteLine("SyncStrucCadToBom.Compare -> CadInstanceDescriptionAttrValue:'" + InstanceDescriptionAttrValue + "'", true);
                            if (InstanceDescriptionAttrValue == null)
                            {
                                this._Log.WriteLine("SyncStrucCadToBom.Compare -> CadInstanceDescriptionAttrValue == null", true);
                            }
                            // A null BOM description never counts as a change. For example, a BOM
                            // value of null against a CAD value of "Bolt" leaves
                            // InstanceDescriptionTouched false, and no update is queued for the
                            // description alone.
                            if (BomInstanceDescriptionAttrValue != null
                                && !BomInstanceDescriptionAttrValue.Equals(InstanceDescriptionAttrValue))
                            {
                                this._Log.WriteLine("SyncStrucCadToBom.Compare -> instance description different from '" + InstanceNameAttrValue + "' ('" + InstanceDescriptionAttrValue + "' <-> '" + BomInstanceDescriptionAttrValue + "')", true);
                                InstanceDescriptionTouched = true;
                            }

                            //Only add update if there is really something to be updated
                            var UpdateInstances = false;
                            if (TrafoMatrixTouched || InstanceDescriptionTouched)
                            {
                                UpdateInstances = true;
                            }

                            if (UpdateInstances)
                            {
                                // One update object per changed instance, so several objects can
                                // point at the same BOM relation.
                                var BomInstanceToUpdateObj = new BomInstancesToUpdate(BomStructRelObj);
                                BomInstanceToUpdateObj.AddInstanceToUpdate(InstanceNameAttrValue, TrafoMatrixAttrValue, InstanceDescriptionAttrValue);
                                InstancesToUpdate.Add(BomInstanceToUpdateObj);
                            }

                            BomStructInstanceInfoDict.Remove(CurrentInstanceName);
                        }
                        else
                        {
                            // The CAD instance has no BOM instance of the same name, so it becomes
                            // an add carrying the CAD matrix and description.
                            var ChildPartInstanceInfoObj = new ChildPartInstanceInfo(InstanceNameAttrValue, TrafoMatrixAttrValue, InstanceDescriptionAttrValue, PartType, PartId, this._PdmSessionInfoObj);
                            InstancesToAdd.Add(ChildPartInstanceInfoObj);
                        }
                    }
                    this._Log.WriteLine("SyncStrucCadToBom.Compare -> -> " + BomStructInstanceInfoDict.Count + " instances left in BomStructInstanceInfoDict", true);
                    // Leftover BOM instances on this relation are gathered into a single removal
                    // object.
                    if (BomStructInstanceInfoDict.Count > 0)
                    {
                        var BomInstanceToRemoveObj = new BomInstancesToRemove(BomStructRelObj);
                        foreach (var BomStructInstanceInfoDictPair in BomStructInstanceInfoDict)
                        {
                            var InstanceName = BomStructInstanceInfoDictPair.Key;
                            BomInstanceToRemoveObj.AddInstanceNameToRemove(InstanceName);
                        }

                        InstancesToRemove.Add(BomInstanceToRemoveObj);
                    }
                }
                else
                {
                    // No BOM relation exists for this child part. Every instance on every CAD
                    // structure relation of the child is queued for creation.
                    var PartType = ChildCadInfoObj.CorrespondingPart.InternalItem.getType();
                    var PartId = ChildCadInfoObj.CorrespondingPart.InternalItem.getID();
                    foreach (var CurrentCadStructRel in ChildCadInfoObj.RelatedCad.PdmRels)
                    {
                        List<string> TrafoMatrixAttrValues;
                        List<string> InstanceDescriptionAttrValues;
                        List<string> InstanceNameAttrValues;
                        // An empty instance name makes the helper return all instances of the
                        // relation. The three lists must have equal length because they are paired
                        // by index.
                        GetCatStructInstanceInfo(CurrentCadStructRel, String.Empty, out InstanceNameAttrValues, out TrafoMatrixAttrValues, out InstanceDescriptionAttrValues);
                        if (InstanceNameAttrValues.Count != TrafoMatrixAttrValues.Count || TrafoMatrixAttrValues.Count != InstanceDescriptionAttrValues.Count)
                        {
                            throw new PwbException("SyncStrucCadToBom.Compare -> instance attributes count not correct: " + InstanceNameAttrValues.Count + "/" + TrafoMatrixAttrValues.Count + "/" + InstanceDescriptionAttrValues.Count, "");
                        }
                        for (var i = 0; i < InstanceNameAttrValues.Count; i++)
                        {
                            InstancesToAdd.Add(new ChildPartInstanceInfo(InstanceNameAttrValues[i], TrafoMatrixAttrValues[i], InstanceDescriptionAttrValues[i], PartType, PartId, this._PdmSessionInfoObj));
                        }
                    }
                }
            }

            // These BOM children matched no child CAD. All their instances are queued for removal,
            // and each must have exactly one relation, as in the matched case.
            foreach (var BomPart in BomChildrenDict.Values)
            {
                var BomStructRels = BomPart.PdmRels;
                if (BomStructRels.Count != 1)
                {
                    throw new PwbException("SyncStrucCadToBom.Compare -> PdmRels.Count == " + BomStructRels.Count + " != 1 !", "");
                }

                var BomStructRelObj = BomStructRels[0];
                var BomInstanceToRemoveObj = new BomInstancesToRemove(BomStructRelObj);
                IDictionary<string, ChildPartInstanceInfo> BomStructInstanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();
                try
                {
                    this.GetInstanceInfoInMultiQuantityRel(BomStructRelObj, out BomStructInstanceInfoDict, true, "SyncStrucCadToBom.Compare (2/2)", false);
                }
                catch (Exception ex)
                {
                    this._Log.WriteLine("SyncStrucCadToBom.Compare -> caught exception (2):'" + ex.Message + "'", true);
                    this._Log.WriteLine(ex.StackTrace, true);
                    var SourcePdmObj = BomStructRelObj.GetSourcePdmObject();
                    if (SourcePdmObj != null)
                    {
                        throw new PwbException("'" + SourcePdmObj.GetIdentifyingName() + "': Could not get instance (" + ex.Message + ") !", "");
                    }
                    throw new PwbException("Could not get instance (" + ex.Message + ") !", "");
                }

                foreach (var BomStructInstanceInfo in BomStructInstanceInfoDict.Values)
                {
                    BomInstanceToRemoveObj.AddInstanceNameToRemove(BomStructInstanceInfo.InstanceName);
                }

                InstancesToRemove.Add(BomInstanceToRemoveObj);
            }
        }

        /// <summary>
        /// Reads instance name, matrix and description from a CAD structure relation into parallel
        /// lists. When the relation has no multi-quantity instance data, the relation's own
        /// attributes form a single entry. Otherwise it returns either all instances or only the
        /// named one.
        /// </summary>
        private void GetCatStructInstanceInfo(PdmRelation PdmRel,
            string InputInstanceName,
            out List<string> InstanceNameAttrValue,
            out List<string> TrafoMatrixAttrValue,
            out List<string> InstanceDescriptionAttrValue)
        {
            InstanceNameAttrValue = new List<string>();
            TrafoMatrixAttrValue = new List<string>();
            InstanceDescriptionAttrValue = new List<string>();
            IDictionary<string, ChildPartInstanceInfo> CadStructInstanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();
            GetInstanceInfoInMultiQuantityRel(PdmRel, out CadStructInstanceInfoDict, true, "SyncStrucCadToBom.GetCatStructInstanceInfo", false);

            // In this fallback the requested instance name is ignored. Exactly one triple is
            // returned, read from the configured document-structure attributes.
            if (CadStructInstanceInfoDict == null || CadStructInstanceInfoDict.Count == 0)
            {
                var InstanceNameAttrId = this._PdmSessionInfoObj.GetDocStructInstanceNameAttr();
                var TrafoAttrId = this._PdmSessionInfoObj.GetDocStructTrafoAttr();
                var InstanceDescriptionAttrId = this._PdmSessionInfoObj.GetDocStructInstanceDescAttr();
                InstanceNameAttrValue.Add(PdmRel.GetPdmAttrVal(InstanceNameAttrId));
                TrafoMatrixAttrValue.Add(PdmRel.GetPdmAttrVal(TrafoAttrId));
                InstanceDescriptionAttrValue.Add(PdmRel.GetPdmAttrVal(InstanceDescriptionAttrId));
                return;
            }

            // For a relation holding instances "A" and "B", an empty name yields two entries in
            // each list, while the name "B" yields one.
            if (this._ArasUtilObj.IsNullOrEmpty(InputInstanceName))
            {
                foreach (var ChildPartInstanceInfoObject in CadStructInstanceInfoDict.Values)
                {
                    InstanceNameAttrValue.Add(ChildPartInstanceInfoObject.InstanceName);
                    TrafoMatrixAttrValue.Add(ChildPartInstanceInfoObject.TrafoMatrix);
                    InstanceDescriptionAttrValue.Add(ChildPartInstanceInfoObject.InstanceDescription);
                }
            }
            else
            {
                // The dictionary indexer throws KeyNotFoundException when the name is not among
                // the relation's instances.
                var ChildPartInstanceInfoObj = CadStructInstanceInfoDict[InputInstanceName];
                InstanceNameAttrValue.Add(ChildPartInstanceInfoObj.InstanceName);
                TrafoMatrixAttrValue.Add(ChildPartInstanceInfoObj.TrafoMatrix);
                InstanceDescriptionAttrValue.Add(ChildPartInstanceInfoObj.InstanceDescription);
            }
        }

        /// <summary>
        /// Expands the CAD structure one step and pairs each child CAD expand target with the part
        /// linked to that child. The result is keyed by the part's item ID.
        /// </summary>
        private IDictionary<string, ChildCadInfo> GetChildCadInfos(PdmObject CurrentPdmObj)
        {
            var CadStructureExpandTargets = this.GetCadStructureExpandTargets(CurrentPdmObj);
            var ExpandCadStructureValues = CadStructureExpandTargets.Values;
            IDictionary<string, ChildCadInfo> childCadInfos = new Dictionary<string, ChildCadInfo>();
            foreach (var ExpandTargetObj in ExpandCadStructureValues)
            {
                var ChildCad = ExpandTargetObj.PdmObj;
                var CadStructRels = ExpandTargetObj.PdmRels;
                // A child that fails is skipped after a user message, so the rest of the structure
                // still syncs. A PwbException is reported as information and any other exception
                // as a warning.
                try
                {
                    var ChildCadPart = this.ExpandToSinglePart(ChildCad);
                    this._Log.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> '" + ChildCad.GetIdentifyingName(true) + ChildCad.GetVersion() + "' / '" + CadStructRels.Count + "' / '" + ChildCadPart.GetIdentifyingName(true) + ChildCad.GetVersion() + "'", true);
                    var ChildCadInfoObject = new ChildCadInfo(ExpandTargetObj, ChildCadPart);
                    // If two child CADs resolve to the same part, Add throws ArgumentException.
                    // The general catch reports it as a warning, and only the first child is kept.
                    childCadInfos.Add(ChildCadPart.InternalItem.getID(), ChildCadInfoObject);
                }
                catch (PwbException ex)
                {
                    this._Log.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> caught PwbException:'" + ex.Message + "'", true);
                    this._Log.WriteLine(ex.StackTrace, true);
                    this.AddMessageToUser(ex.Message, MessageType.Information);
                    this._Log.WriteLine("continuing ...", true);
                }
                catch (Exception ex)
                {
                    this._Log.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> caught exception:'" + ex.Message + "'", true);
                    this._Log.WriteLine(ex.StackTrace, true);
                    this.AddMessageToUser(ex.Message, MessageType.Warning);
                    this._Log.WriteLine("continuing ...", true);
                }
            }

            return childCadInfos;
        }

        /// <summary>
        /// Finds the part linked to a CAD document by expanding along the configured part-to-CAD
        /// relation. It throws a PwbException when the expansion fails, returns nothing, or yields
        /// a null first entry.
        /// </summary>
        private PdmObject ExpandToSinglePart(PdmObject CadPdmObj)
        {
            var CadDocPartRelation = this._PdmSessionInfoObj.GetPartToCadDocRelation();
            var ChangeActivity = "";

            var TreeObj = new PdmTree(this._Innovator, this._PdmSessionInfoObj, CadPdmObj, ref this._Log);
            var ExpandSuccess = TreeObj.Expand(CadDocPartRelation, "", false, "", "", ref ChangeActivity, true);
            if (!ExpandSuccess)
            {
                this._Log.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> !ExpandSuccess !", true);
                throw new PwbException("CAD document '" + CadPdmObj.GetIdentifyingName() + "' (" + CadPdmObj.GetVersion() + ") has no corresponding part.", "");
            }

            var PartsList = TreeObj.GetObjects();
            if (PartsList.Count == 0)
            {
                this._Log.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartsList.Count == 0 !", true);
                throw new PwbException("CAD document '" + CadPdmObj.GetIdentifyingName() + "' (" + CadPdmObj.GetVersion() + ") has no corresponding part.", "");
            }

            // Several linked parts are only logged, and processing continues with the first one.
            if (PartsList.Count > 1)
            {
                this._Log.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartsList.Count == " + PartsList.Count + " > 1 !", true);
            }

            // The first element comes from the collection's own enumeration order, so which part
            // is chosen among several depends on GetObjects.
            var PartsList_Enum = PartsList.GetEnumerator();
            PartsList_Enum.MoveNext();
            var PartPdmObj = PartsList_Enum.Current;
            if (PartPdmObj == null)
            {
                this._Log.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartPdmObj == null !", true);
                throw new PwbException("CAD document '" + CadPdmObj.GetIdentifyingName() + "' (" + CadPdmObj.GetVersion() + ") has no corresponding part.", "");
            }

            return PartPdmObj;
        }
    }
}

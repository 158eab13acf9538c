/*
 * Synchronizes part BOMs with the CAD structure of their documents. CreateResponse checks the
 * class of each requested item, loads it, and either passes it to a configured custom server
 * method or runs SyncStruc. SyncStruc resolves the document to its part and reads the part's BOM
 * relations and the document's CAD children. Compare splits the difference into instances to add,
 * remove and update, which are applied in that order. Quantities are refreshed when the set of
 * instances changed, and the sync then recurses into every CAD child.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;

using Aras.IOM;

using PwbArasCommon;

using CadSync;
using Mappings;

namespace PdmActions
{
  /// <summary>
  /// A class for performing a sync of the CAD 2 BOM structure action.
  /// </summary>
  internal class SyncStrucCadToBomAction : PdmAction
  {
    /// <summary>
    /// The constructor adds nothing to the base PdmAction.
    /// </summary>
    public SyncStrucCadToBomAction(Aras.IOM.Innovator innovator, System.Xml.XmlElement requestElement, PdmSessionInfo sessionInfo, ref TempFileWriter logWriter)
      : base(innovator, requestElement, sessionInfo, ref logWriter)
    {
    }

    /// <summary>
    /// Sync structure
    /// </summary>
    public override ResponseStringInfo CreateResponse()
    {

      // An empty or missing method name selects the built-in SyncStruc; a non-empty one replaces
      // it for every object in the request.
      string syncCadToBomMethodName = SessionInfo.GetSyncCadToBom();

      if (!string.IsNullOrEmpty(syncCadToBomMethodName))
      {
        LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> SyncCadToBomMethodName is '" + syncCadToBomMethodName + "'", true);
      }

      // Each direct 'o' child of the request is handled on its own; a failure on one is reported
      // and the loop moves on to the next.
      foreach (System.Xml.XmlNode tempXmlNode in RequestElement.SelectNodes("o"))
      {
        string relshipId = XmlQuery.GetSingleNodeValue(tempXmlNode, "a[@name=\"OBID\"]");

        LogWriter.WriteLine("SyncStrucCadToBom.PerformAction: OBID=[" + relshipId + "]", true);

        // The requested class name is reduced to its main class before any check or lookup uses
        // it.
        string pdmClass = XmlQuery.GetSingleNodeValue(tempXmlNode, "a[@name=\"Class\"]");
        pdmClass = ClassNameMapper.GetMainClass(pdmClass);

        LogWriter.WriteLine("SyncStrucCadToBom.PerformAction: PdmClass=[" + pdmClass + "]", true);

        try
        {

          string lowerCasePdmClass = ClassNameMapper.GetMainClass(pdmClass);

          // Only part, CAD document and design table classes are accepted; any other class,
          // relations included, is rejected with a PwbException.
          if( !(SessionInfo.IsPartClass(lowerCasePdmClass) || SessionInfo.IsCadType(lowerCasePdmClass) || SessionInfo.IsDesignTableType(lowerCasePdmClass)))
          {
            throw new PwbArasCommon.PwbException ("SyncStrucCadToBom.PerformAction -> not allowed for relations!", "");
          }

          // The OBID value is used as the item id and looked up under the mapped class.
          Item parentOfOldRel = Innovator.getItemById(pdmClass, relshipId);

          try
          {
            // A missing item is shown as an error and skipped with continue inside this handler,
            // so it never reaches the outer PwbException handler.
            ArasHelper.RequireItem(parentOfOldRel, "Object of type " + pdmClass + " does not exist.");
          }
          catch( Exception e)
          {
            LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> caught exception (1):'" + e.Message + "'", true);

            this.ShowMessage("Item of type '" + pdmClass + "' does not exist !", PwbServerAddin.Base.MessageType.Error);

            continue;
          }

          try
          {
            // Wraps the loaded item in a PdmObject2, the form that every sync step below works on.
            PdmObject2 parentObj = new PdmObject2(Innovator, GetSessionInfo2(), ref parentOfOldRel, ref LogWriter);

            LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> '" + ((PdmNodeBase)parentObj).DescribeDetailed(true) + "'", true );

            if ( !string.IsNullOrEmpty(syncCadToBomMethodName))
            {
              LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> trying to call '" + syncCadToBomMethodName + "'", true);
              
              // The custom method receives the item as three named inputs: type and
              // classification, split by GetClassParts, and its 'id' property.
              IDictionary<string, string> paramDict = new Dictionary<string, string>();
              
              string type = "";
              string classification = "";

              parentObj.GetClassParts(ref type, ref classification);

              string pdmid = ((PdmNodeBase)parentObj).GetItemProperty("id");

              paramDict.Add("Type", type);
              paramDict.Add("Classification", classification);
              paramDict.Add("Id", pdmid);

              Item result = null;

              try
              {
                PdmNodeUtil invokeCommon = new PdmNodeUtil();
                // A failed call is logged with its stack trace and rethrown to the handler below.
                result = invokeCommon.CallCustomServerMethodWithInputDict(Innovator, SessionInfo, SessionInfo.GetTempFileWriter(), ArasHelper, syncCadToBomMethodName, paramDict);
                
                // A result rejected by RequireItem takes the same log-and-rethrow path as a failed
                // call.
                ArasHelper.RequireItem(result);
              }
              catch( Exception e)
              {
                LogWriter.WriteLine("PreProcessCadStructure.PerformAction -> caught error while trying to call '" + syncCadToBomMethodName + "': '" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);

                // Rethrowing leaves the reporting to the handler below, which shows the error and
                // continues with the next object; the success message is then skipped.
                throw;
              }


              /// Add messages
              base.ProcessResultItem(result);

            }
            else
            {
              // Without a custom method the built-in comparison runs and recurses through the
              // whole CAD structure below this document.
              SyncStruc(parentObj);
            }

            // Reached only when neither branch threw, so each synchronized object gets one
            // information message.
            ShowMessage("Synchronized the BOM structure for " + ((PdmNodeBase)parentObj).Describe(), PwbServerAddin.Base.MessageType.Information);
          }
          catch (Exception e)
          {
            LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> caught exception (2):'" + e.Message + "'", true);
            LogWriter.WriteLine(e.StackTrace, true);

            // Any exception from this point on, PwbException included, is caught here rather than
            // by the outer handler, shown as an error, and the loop continues.
            this.ShowMessage(e.Message, PwbServerAddin.Base.MessageType.Error);

            continue;
          }
        }
        catch (PwbException ee)
        {
          // Handles PwbExceptions thrown outside the inner handlers, such as the class rejection
          // above; an attached error item is reported as an item error, otherwise only the message
          // is shown.
          Item errorItem = ee.ErrorItem;

          if (errorItem != null)
          {
            base.ReportItemError(errorItem);
          }
          else
          {
            this.ShowMessage(ee.Message, PwbServerAddin.Base.MessageType.Error);
          }
        }
      }

      // All requested objects are processed before the response is returned, whatever their
      // individual outcome.
      return ResponseFunction;
    }


    /// <summary>
    /// Synchronizes the BOM structure of the part mapped to the given CAD document with the CAD structure.
    /// </summary>
    private void SyncStruc(PdmObject2 aParentPdmPartObj)
    {
      // The argument is a CAD document: the BOM is edited on the part that the document maps to,
      // while the CAD children are read from the document itself.
      LogWriter.WriteLine("SyncStrucCadToBom.SyncStruc -> '" + ((PdmNodeBase)aParentPdmPartObj).DescribeDetailed(true) + "'", true);

      // A document without a part throws here and the exception reaches CreateResponse; for
      // recursive calls, the child has already resolved to a part in GetChildCadInfos.
      PdmObject2 parentPdmPartObj = ExpandToSinglePart(aParentPdmPartObj);

      /// get old rels in dict by id
      IDictionary<string, PdmRelationGroup> oldChildren = ExpandPartRelations(parentPdmPartObj);

      // Compare removes matched entries from oldChildren, so this copy keeps the full set of
      // existing BOM relations for CreateInstanceRelation to use while adding instances.
      IDictionary<string, PdmRelationGroup> bomStructRelInfoDict = new Dictionary<string, PdmRelationGroup>();

      foreach (System.Collections.Generic.KeyValuePair<string, PdmRelationGroup> kvp in oldChildren)
      {
        bomStructRelInfoDict.Add(kvp.Key, kvp.Value);
      }

      // Compare looks these keys up in oldChildren, so a CAD child matches a BOM child only when
      // both are keyed by the same part id.
      System.Collections.Generic.IDictionary<string, ChildCadInfo> dictChildCadInfos = this.GetChildCadInfos(aParentPdmPartObj);

      System.Collections.Generic.List<ChildPartInstanceInfo> instancesToAdd;
      System.Collections.Generic.List<RemovedInstances> instancesToRemove;
      List<UpdatedInstances> instancesToUpdate;
      // Example: CAD instances A and B against BOM instances B and C of the same child yield A to
      // add, C to remove, and B to update only if its trafo or description differs.
      this.Compare(dictChildCadInfos, oldChildren, out instancesToAdd, out instancesToRemove, out instancesToUpdate);

      LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> instances to add:", true);

      foreach (ChildPartInstanceInfo instanceToAdd in instancesToAdd)
      {
        LogWriter.WriteLine(instanceToAdd.ToString(), true);
        try
        {
          // Each creation is tried on its own; a failure becomes a warning that names the part
          // number, and the remaining instances are still created.
          this.CreateInstanceRelation(parentPdmPartObj, instanceToAdd, ref bomStructRelInfoDict, true, true);
        }
        catch (Exception e)
        {
          LogWriter.WriteLine("SyncStrucCadToBom.SyncStruc -> exception e:'" + e.Message + "'", true);
          this.ShowMessage("Could not create BOM instance  '" + instanceToAdd.PartNumber + "' on \"" + ((PdmNodeBase)parentPdmPartObj).DescribeDetailed(true) + "\" during CAD to BOM synchronization (" + e.Message + ").", PwbServerAddin.Base.MessageType.Warning);
        }
      }

      LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> instances to remove:", true);

      foreach (RemovedInstances instancesToErase in instancesToRemove)
      {
        LogWriter.WriteLine(instancesToErase.ToString(), true);
        Item Relationship = null;
        bool usedByOtherRev = false;

        // Each RemovedInstances removes its listed names from its own BOM relation.
        this.RemoveInstancesFromMultiQuantityRel(instancesToErase.InstanceNames(), instancesToErase.BomRelation(), ref Relationship, out usedByOtherRev);
      }

      LogWriter.WriteLine("SyncStrucCadToBom.PerformAction -> instances to update:", true);
      // Both dictionaries are created once and passed to every update call below, so they are
      // shared across the whole update pass.
      Dictionary<string, Dictionary<string, Item>> aTransformations = new System.Collections.Generic.Dictionary<string, Dictionary<string, Item>>();
      Dictionary<string, Dictionary<string, Item>> aDescriptions = new System.Collections.Generic.Dictionary<string, Dictionary<string, Item>>();

      foreach (UpdatedInstances instancesToModify in instancesToUpdate)
      {
        LogWriter.WriteLine(instancesToModify.ToString(), true);

        System.Collections.Generic.List<string> instanceNames;
        System.Collections.Generic.List<string> trafoMatrices;
        System.Collections.Generic.List<string> instanceDescriptions;
        // GetInstances throws if the three lists differ in length, so index i refers to the same
        // instance in all three.
        instancesToModify.GetInstances(out instanceNames, out trafoMatrices, out instanceDescriptions);


        PdmRelation instanceRelation = instancesToModify.BomRelation();

        for (int i = 0; i < instanceNames.Count; i++)
        {
          // Instances are updated one at a time on their relation; Compare puts exactly one
          // instance into each UpdatedInstances.
          this.UpdateMultiQuantityInstance(instanceNames[i], trafoMatrices[i], instanceDescriptions[i],
            ref instanceRelation, null, null, aTransformations, aDescriptions, "", "");
        }
      }

      // Quantities change only when instances were added or removed; trafo or description updates
      // leave the counts unchanged.
      if( (instancesToAdd.Count > 0 || instancesToRemove.Count > 0 ))
      {

        string type = SessionInfo.GetUpdateQuantityMethod();
        string id = SessionInfo.GetPdmBomInstanceClass();

        // The relations are expanded again so the counts reflect the additions and removals just
        // made; only the first relation of each group gets its quantity set.
        foreach (KeyValuePair<string, PdmRelationGroup> child in ExpandPartRelations(parentPdmPartObj))
        {

          // Without a configured quantity method, the quantity is the number of BOM instance
          // relationships under the relation. It is written to the quantity attribute and saved
          // with an update, and a failed save is queued as a warning instead of thrown.
          if (string.IsNullOrEmpty(type))
          {
            int quantity = ArasHelper.GetRelationshipCount(((PdmNodeBase)child.Value.Relations[0]).CurrentItem(), id, Innovator);
            ((PdmNodeBase)child.Value.Relations[0]).CurrentItem().setProperty(SessionInfo.GetBomQuantityAttr(), quantity.ToString());

            Item updated = ((PdmNodeBase)child.Value.Relations[0]).CurrentItem().apply("update");
            if (updated.isError())
            {
              PendingMessages.Add(new TypedMessage("Failed to Update quantity for '" + child.Value.Relations[0].GetClassName() + "' relation between '" + ((PdmNodeBase)child.Value.Relations[0].ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)child.Value.Relations[0].Lock()).Describe() + "'.", PwbServerAddin.Base.MessageType.Warning));
            }
          }
          else
          {
            try
            {
              // With a configured method name, a new item of the relation's class is applied with
              // that name as its action and the relation's id, which leaves the counting to the
              // server method.
              Item updateQuantityItem = Innovator.newItem(child.Value.Relations[0].GetClassName(), type);
              updateQuantityItem.setID(((PdmNodeBase)child.Value.Relations[0]).CurrentItem().getID());

              Item updated = updateQuantityItem.apply();
              ArasHelper.RequireItem(updated);

            }
            catch (PwbException ex)
            {
              // Only PwbException is caught here, such as a result rejected by RequireItem; any
              // other exception leaves SyncStruc.
              PendingMessages.Add(new TypedMessage("Failed to Update quantity for '" + child.Value.Relations[0].GetClassName() + "' relation between '" + ((PdmNodeBase)child.Value.Relations[0].ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)child.Value.Relations[0].Lock()).Describe() + "'. Message from custom method: " + ex.Message, PwbServerAddin.Base.MessageType.Warning));
            }
          }
        }
      }

      /// Recursive call to this method for all the children
      foreach ( ChildCadInfo childCadInfo in dictChildCadInfos.Values)
      {
        // The recursion is depth-first: each child document is synced only after this level's
        // adds, removes, updates and quantities are done. It stops at documents with no CAD
        // children, and children that failed to resolve in GetChildCadInfos are never visited.
        this.SyncStruc(childCadInfo.StructGroup().Root);
      }
    }


    /// <summary>
    /// Compares the CAD instances of the children with the existing BOM instances and
    /// collects the instances to add, to remove and to update.
    /// </summary>
    private void Compare(System.Collections.Generic.IDictionary<string, ChildCadInfo> aChildCadInfos,
      System.Collections.Generic.IDictionary<string, PdmRelationGroup> aOldChildren,
      out List<ChildPartInstanceInfo> instancesToAdd,
      out List<RemovedInstances> instancesToRemove,
      out List<UpdatedInstances> instancesToUpdate
      )
    {
      // All three lists start empty, so a parent with neither CAD nor BOM children returns with
      // nothing to do.
      instancesToAdd = new List<ChildPartInstanceInfo>();
      instancesToRemove = new List<RemovedInstances>();
      instancesToUpdate = new List<UpdatedInstances>();

      foreach (System.Collections.Generic.KeyValuePair<string,
        ChildCadInfo> childInfo in aChildCadInfos)
      {
        string childId = childInfo.Key;
        ChildCadInfo childCadInfo = childInfo.Value;

        LogWriter.WriteLine("SyncStrucCadToBom.Compare -> ChildCadInfoObj:'" + ((PdmNodeBase)childCadInfo.StructGroup().Root).DescribeDetailed(true) + "'", true);

        string instanceMapName = SessionInfo.GetDocStructInstanceNameAttr();
        // The child's CAD relations are keyed by the document instance-name attribute, and that
        // key is matched against BOM instance names below.
        IDictionary<string, PdmRelation> cadStructInstanceInfoDict = (childCadInfo.StructGroup()).GetRelationsByKey(instanceMapName, ArasHelper);

        foreach (KeyValuePair<string, PdmRelation> structInstandInfos in cadStructInstanceInfoDict)
        {
          LogWriter.WriteLine("SyncStrucCadToBom.Compare -> child CAD InstanceName:'" + structInstandInfos.Key + "'", true);
        }

        // The child already has BOM relations, so its instances are compared one by one. Removing
        // the entry marks the child as matched, which leaves only BOM children missing from the
        // CAD structure for the final loop.
        if (aOldChildren.ContainsKey(childId))
        {
          PdmRelationGroup bomStructRelInfo = aOldChildren[childId];
          aOldChildren.Remove(childId);

          List<PdmRelation> bomStructRels = bomStructRelInfo.Relations;

          // Each matched BOM child must hang off exactly one BOM relation; zero or several
          // relations stop the whole comparison with a PwbException.
          if (bomStructRels.Count != 1)
          {
            throw new PwbArasCommon.PwbException("SyncStrucCadToBom.Compare -> BomStructRels.Count == " + bomStructRels.Count + " != 1 !", "");
          }

          PdmRelation bomStructRel = bomStructRels[0];


          IDictionary<string, ChildPartInstanceInfo> bomInstanceInfoDict = 
            new Dictionary<string, ChildPartInstanceInfo>();

          try
          {
            // Fills bomInstanceInfoDict with the relation's instances keyed by instance name; any
            // failure is rethrown as a PwbException that names the part when one is known.
            this.ExpandInstanceRelations(bomStructRel, out bomInstanceInfoDict, true, "SyncStrucCadToBom.Compare (1/2)", true);
          }
          catch (Exception e)
          {
            LogWriter.WriteLine("SyncStrucCadToBom.Compare -> caught exception (1):'" + e.Message + "'", true);
            LogWriter.WriteLine(e.StackTrace, true);

            PdmObject2 aChildPdmPartObj = bomStructRel.ClearAttributes();

            if (aChildPdmPartObj != null)
            {
              throw new PwbArasCommon.PwbException("'" + ((PdmNodeBase)aChildPdmPartObj).Describe() + "': Could not get instance (" + e.Message + ") !", "");
            }
            else
            {
              throw new PwbArasCommon.PwbException("Could not get instance (" + e.Message + ") !", "");
            }
          }

          foreach (ChildPartInstanceInfo aInfo in bomInstanceInfoDict.Values)
          {
            LogWriter.WriteLine("SyncStrucCadToBom.Compare -> Child BOM instance information: '" + aInfo.PartNumber + "'/'" + aInfo.Revision + "'/'" + aInfo.Configuration2 + "'", true);
          }

          // The type and id of the child's part are stored on every new instance, so the instance
          // is created against that part.
          string typeOfParent = ((PdmNodeBase)childCadInfo.CadPart()).CurrentItem().getType();
          string idOfParent = ((PdmNodeBase)childCadInfo.CadPart()).CurrentItem().getID();

          /// Compare XmlRels and PdmRels
          /// For each instance in the CAD structure ...
          foreach (System.Collections.Generic.KeyValuePair<string, PdmRelation> cadStructInstanceInfos in cadStructInstanceInfoDict)
          {
            string cadInstanceName = cadStructInstanceInfos.Key;
            PdmRelation cadStructInstanceInfo = cadStructInstanceInfos.Value;

            List<string> instanceIdentifierValueSets;
            List<string> trafoAttrValueSets;
            List<string> instanceDescriptionAttrValueSets;

            // With a given name, the helper returns that one instance or, if the CAD relation has
            // no instance relations, the relation's own values; any result count other than one is
            // an error.
            this.GetCadStructInstanceInfo(cadStructInstanceInfo, cadInstanceName, out instanceIdentifierValueSets, out trafoAttrValueSets, out instanceDescriptionAttrValueSets);

            if (instanceIdentifierValueSets.Count != 1)
            {
              throw new PwbArasCommon.PwbException("SyncStrucCadToBom.Compare -> instance attributes count not correct: " + instanceIdentifierValueSets.Count + "/" + trafoAttrValueSets.Count + "/" + instanceDescriptionAttrValueSets.Count, "");
            }

            string cadInstanceIdentifierValue = instanceIdentifierValueSets[0];
            string cadTrafoAttrValue = trafoAttrValueSets[0];
            string cadInstanceDescriptionAttrValue = instanceDescriptionAttrValueSets[0];

            /// look if we have the same instance already in Pdm
            if (bomInstanceInfoDict.ContainsKey(cadInstanceName))
            {
              /// Pdm-Instance exists
              ChildPartInstanceInfo bomInstanceInfo = bomInstanceInfoDict[cadInstanceName];

              // A matching instance name with a different PartNumber value counts as a conflict
              // and aborts the comparison.
              if (!(bomInstanceInfo.PartNumber.Equals(cadInstanceIdentifierValue)))
              {
                throw new PwbArasCommon.PwbException("SyncStrucCadToBom.Compare -> instance names don't fit ('" + bomInstanceInfo.PartNumber + "'/'" + cadInstanceIdentifierValue + "') !", "");
              }

              /// Check whether Trafo values are different or not
              bool bomTrafoHasBeenChanged = false;
              // The BOM trafo is read from the Revision field and compared as an exact string, so
              // any textual difference counts as a change.
              string BomInstanceTrafoAttrValue = bomInstanceInfo.Revision;
              if (!BomInstanceTrafoAttrValue.Equals(cadTrafoAttrValue))
              {
                LogWriter.WriteLine("SyncStrucCadToBom.Compare -> trafo matrix different from '" + cadInstanceIdentifierValue + "' ('" + cadTrafoAttrValue + "' <-> '" + BomInstanceTrafoAttrValue + "')", true);
                bomTrafoHasBeenChanged = true;
              }

              /// Check whether Description values are different or not
              bool bomDescriptionHasBeenChanged = false;
              // The BOM description is read from Configuration2.
              string BomInstanceDescriptionAttrValue = bomInstanceInfo.Configuration2;

              LogWriter.WriteLine("SyncStrucCadToBom.Compare -> BomInstanceDescriptionAttrValue:'" + BomInstanceDescriptionAttrValue + "'", true);

              if (BomInstanceDescriptionAttrValue == null)
              {
                LogWriter.WriteLine("SyncStrucCadToBom.Compare -> BomInstanceDescriptionAttrValue == null", true);
              }

              LogWriter.WriteLine("SyncStrucCadToBom.Compare -> CadInstanceDescriptionAttrValue:'" + cadInstanceDescriptionAttrValue + "'", true);

              if (cadInstanceDescriptionAttrValue == null)
              {
                LogWriter.WriteLine("SyncStrucCadToBom.Compare -> CadInstanceDescriptionAttrValue == null", true);
              }


              // A null BOM description never counts as a change, while a null CAD description
              // against a non-null BOM description does.
              if ((BomInstanceDescriptionAttrValue != null) && (!BomInstanceDescriptionAttrValue.Equals(cadInstanceDescriptionAttrValue)))
              {
                LogWriter.WriteLine("SyncStrucCadToBom.Compare -> instance description different from '" + cadInstanceIdentifierValue + "' ('" + cadInstanceDescriptionAttrValue + "' <-> '" + BomInstanceDescriptionAttrValue + "')", true);
                bomDescriptionHasBeenChanged = true;
              }

              bool updateInstance = false;

              if (bomTrafoHasBeenChanged | bomDescriptionHasBeenChanged)
              {
                updateInstance = true;
              }

              if (updateInstance)
              {
                // Each changed instance gets its own UpdatedInstances, all of them pointing at the
                // same BOM relation.
                UpdatedInstances instanceToUpdate = new UpdatedInstances(bomStructRel);
                instanceToUpdate.AddInstance(cadInstanceIdentifierValue, cadTrafoAttrValue, cadInstanceDescriptionAttrValue);
                instancesToUpdate.Add(instanceToUpdate);
              }

              /// remove pdm relation from dict of old pdm relations
              bomInstanceInfoDict.Remove(cadInstanceName);
            }
            else
            {
              /// Pdm-Instance did NOT exist
              /// get relations info from cad structure to create
              /// CadInstanceIdentifier, CadInstanceTrafo and CadInstanceDescription
              ChildPartInstanceInfo instancesToAdd_ = new ChildPartInstanceInfo(cadInstanceIdentifierValue, cadTrafoAttrValue, cadInstanceDescriptionAttrValue, typeOfParent, idOfParent, SessionInfo);
              // An instance not yet in the BOM is queued for creation from its CAD identifier,
              // trafo and description values.
              instancesToAdd.Add( instancesToAdd_);
            }
          }

          /// for each instance left in instance map
          this.LogWriter.WriteLine("SyncStrucCadToBom.Compare -> -> " + bomInstanceInfoDict.Count + " instances left in BomStructInstanceInfoDict", true);

          // BOM instances that no CAD instance name matched are still in the dictionary; all of
          // them are removed, gathered into one RemovedInstances for this relation.
          if (bomInstanceInfoDict.Count > 0)
          {
            /// all the left instances are obsolete and may be removed from instance map
            RemovedInstances instancesToRemove_ = new RemovedInstances(bomStructRel);

            foreach (System.Collections.Generic.KeyValuePair<string, ChildPartInstanceInfo> instanceInfoDictKVP in bomInstanceInfoDict)
            {
              string instanceName = instanceInfoDictKVP.Key;

              instancesToRemove_.AddInstanceName(instanceName);
            }
            instancesToRemove.Add(instancesToRemove_);
          }

        }
        else
        {
          /// Create structure instances for top-level structure, that is, when the pdm structure doesn't exist at all

          string typeOfParent = ((PdmNodeBase)childCadInfo.CadPart()).CurrentItem().getType();
          // The child part has no BOM relation yet, so every instance of every CAD relation to it
          // is queued for creation.
          string idOfParent = ((PdmNodeBase)childCadInfo.CadPart()).CurrentItem().getID();

          foreach (PdmRelation cadStructInstanceInfo in childCadInfo.StructGroup().Relations)
          {
            List<string> instanceIdentifierValueSets;
            List<string> trafoAttrValueSets;
            List<string> instanceDescriptionAttrValueSets;

            // An empty name makes the helper return all instances of the relation, or the
            // relation's own values when it has none.
            this.GetCadStructInstanceInfo(cadStructInstanceInfo, string.Empty, out instanceIdentifierValueSets, out trafoAttrValueSets, out instanceDescriptionAttrValueSets);

            // The three lists must have equal length, since index i pairs the identifier, trafo
            // and description of one instance.
            if (instanceIdentifierValueSets.Count != trafoAttrValueSets.Count || trafoAttrValueSets.Count != instanceDescriptionAttrValueSets.Count)
            {
              throw new PwbArasCommon.PwbException("SyncStrucCadToBom.Compare -> instance attributes count not correct: " + instanceIdentifierValueSets.Count + "/" + trafoAttrValueSets.Count + "/" + instanceDescriptionAttrValueSets.Count, "");
            }

            for (int i = 0; i < instanceIdentifierValueSets.Count; i++)
            {
              ChildPartInstanceInfo newInstance = new ChildPartInstanceInfo(instanceIdentifierValueSets[i], trafoAttrValueSets[i], instanceDescriptionAttrValueSets[i], typeOfParent, idOfParent, SessionInfo);
              instancesToAdd.Add(newInstance);
            }
          }
        }
      }

      /// Pdm instances that are not included in the Cad structure and therefore must be removed ...
      foreach (PdmRelationGroup bomStructRelInfo in aOldChildren.Values)
      {
        // The remaining entries are BOM children with no CAD counterpart; each must have exactly
        // one relation, and all of its instances are queued for removal.
        List<PdmRelation> relations = bomStructRelInfo.Relations;
        if (relations.Count != 1)
        {
          throw new PwbArasCommon.PwbException("SyncStrucCadToBom.Compare -> PdmRels.Count == " + relations.Count + " != 1 !", "");
        }

        PdmRelation bomStructRel = relations[0];

        RemovedInstances removedInstances = new RemovedInstances(bomStructRel);
        IDictionary<string, ChildPartInstanceInfo> bomInstanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();
        
        try
        {
          this.ExpandInstanceRelations(bomStructRel, out bomInstanceInfoDict, true, "SyncStrucCadToBom.Compare (2/2)");
        }
        catch (Exception e)
        {
          LogWriter.WriteLine("SyncStrucCadToBom.Compare -> caught exception (2):'" + e.Message + "'", true);
          LogWriter.WriteLine(e.StackTrace, true);

          PdmObject2 aChildPdmPartObj = bomStructRel.ClearAttributes();

          if (aChildPdmPartObj != null)
          {
            throw new PwbArasCommon.PwbException("'" + ((PdmNodeBase)aChildPdmPartObj).Describe() + "': Could not get instance (" + e.Message + ") !", "");
          }
          else
          {
            throw new PwbArasCommon.PwbException("Could not get instance (" + e.Message + ") !", "");
          }
        }

        foreach( ChildPartInstanceInfo instanceInfo in bomInstanceInfoDict.Values)
        {
          removedInstances.AddInstanceName(instanceInfo.PartNumber);
        }  
        instancesToRemove.Add(removedInstances);
      }
    }


    /// Calculates the bom instance names, the trafo matrix and its description for a given cad instance of a direct child.
    /// 
    /// May result in a list when no instance name is given.
    private void GetCadStructInstanceInfo(PdmRelation aPdmStructRel, string childInstanceName, out List<string> aInstanceNames, out List<string> aTrafoMatrices, out List<string> aInstanceDescriptions)
    {
      // On normal return, the three lists always have equal length: one entry from the relation
      // itself when it has no instance relations, otherwise one entry per instance or only the
      // named one.
      aInstanceNames = new List<string>();
      aTrafoMatrices = new List<string>();
      aInstanceDescriptions = new List<string>();

      IDictionary<string, ChildPartInstanceInfo> instanceInfoDict = new Dictionary<string, ChildPartInstanceInfo>();

      // The instance relations below the CAD relation are read into a dictionary keyed by instance
      // name.
      this.ExpandInstanceRelations(aPdmStructRel, out instanceInfoDict, true, "SyncStrucCadToBom.GetCatStructInstanceInfo", false);

      if ((instanceInfoDict == null) || (instanceInfoDict.Count == 0))
      {
        string instanceMapName = SessionInfo.GetDocStructInstanceNameAttr();
        string instanceIdentifierAttrName = SessionInfo.GetDocStructTrafoAttr();
        string instanceDescriptionAttrName = SessionInfo.GetDocStructInstanceDescriptionAttr();

        // In this fallback, the relation item's own properties, named by the session's
        // instance-name, trafo and description attributes, give a single instance, and the
        // requested name is not consulted.
        aInstanceNames.Add(((PdmNodeBase)aPdmStructRel).GetItemProperty(instanceMapName));
        aTrafoMatrices.Add(((PdmNodeBase)aPdmStructRel).GetItemProperty(instanceIdentifierAttrName));
        aInstanceDescriptions.Add(((PdmNodeBase)aPdmStructRel).GetItemProperty(instanceDescriptionAttrName));
        return;
      }

      // Whether IsNullOrEmpty holds for the given name decides between taking every instance and
      // taking the one named instance.
      if (ArasHelper.IsNullOrEmpty(childInstanceName))
      {
        foreach (ChildPartInstanceInfo aInfo in instanceInfoDict.Values)
        {
          aInstanceNames.Add(aInfo.PartNumber);
          aTrafoMatrices.Add(aInfo.Revision);
          aInstanceDescriptions.Add(aInfo.Configuration2);
        }
      }
      else
      {
        // The dictionary indexer throws KeyNotFoundException when the requested name is not among
        // the instances.
        ChildPartInstanceInfo aInfo = instanceInfoDict[childInstanceName];
        aInstanceNames.Add(aInfo.PartNumber);
        aTrafoMatrices.Add(aInfo.Revision);
        aInstanceDescriptions.Add(aInfo.Configuration2);
      }
    }

    /// <summary>
    /// Collects the child CAD infos, keyed by the id of the part mapped to each child.
    /// </summary>
    private System.Collections.Generic.IDictionary<string, ChildCadInfo> GetChildCadInfos(PdmObject2 aParentPdmPartObj)
    {
      // Only the groups are used, not their keys; the Root of each group is resolved to a part and
      // later synced recursively.
      System.Collections.Generic.ICollection<PdmRelationGroup> cadStructRelationGroups = ExpandCadRelations(aParentPdmPartObj).Values;

      System.Collections.Generic.IDictionary<string, ChildCadInfo> childCadInfos
        = new System.Collections.Generic.Dictionary<string, ChildCadInfo>();

      foreach (PdmRelationGroup cadStructRelationGroup in cadStructRelationGroups)
      {
        PdmObject2 parentPdmPartObj = cadStructRelationGroup.Root;
        List<PdmRelation> bomStructRels = cadStructRelationGroup.Relations;
        try
        {
          // A Root without a part throws PwbException, which is shown as information, and that
          // child is left out of the comparison and the recursion.
          PdmObject2 childPdmPartObj = ExpandToSinglePart(parentPdmPartObj);

          LogWriter.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> '" + ((PdmNodeBase)parentPdmPartObj).DescribeDetailed(true) + parentPdmPartObj.Describe() + "' / '" + bomStructRels.Count.ToString() + "' / '" + ((PdmNodeBase)childPdmPartObj).DescribeDetailed(true) + parentPdmPartObj.Describe() + "'", true);

          ChildCadInfo childCadInfo = new ChildCadInfo(cadStructRelationGroup, childPdmPartObj);

          // Dictionary.Add throws ArgumentException when two CAD children map to the same part;
          // the general handler below shows it as a warning, so only the first child is kept.
          childCadInfos.Add(((PdmNodeBase)childPdmPartObj).CurrentItem().getID(), childCadInfo);
        }
        catch (PwbException e)
        {
          LogWriter.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> caught PwbException:'" + e.Message + "'", true);
          LogWriter.WriteLine(e.StackTrace, true);

          this.ShowMessage(e.Message, PwbServerAddin.Base.MessageType.Information);

          LogWriter.WriteLine("continuing ...", true);
        }
        catch (Exception e)
        {
          LogWriter.WriteLine("SyncStrucCadToBom.GetChildCadInfos -> caught exception:'" + e.Message + "'", true);
          LogWriter.WriteLine(e.StackTrace, true);

          // Other exceptions are shown as warnings; either way the loop continues with the next
          // group.
          this.ShowMessage(e.Message, PwbServerAddin.Base.MessageType.Warning);

          LogWriter.WriteLine("continuing ...", true);
        }
      }

      return childCadInfos;
    }


    /// Returns the first PDM Part item related to aDocumentPdmObj.
    ///
    /// Throws PwbException if the Part could not be found.
    private PdmObject2 ExpandToSinglePart(PdmObject2 aDocumentPdmObj)
    {
      // The session's part-to-CAD-document relation path drives the expansion from the document to
      // its parts.
      string aXpath = SessionInfo.GetPartToCadDocRelation();
      string aContextInfo = "";

      PdmTreeExpander expandToSinglePart = new PdmTreeExpander(Innovator, SessionInfo, aDocumentPdmObj, ref LogWriter);
      // An expansion reported as unsuccessful and an empty result end in the same PwbException.
      if (!expandToSinglePart.Expand(aXpath, "", false, "", "", ref aContextInfo))
      {
        LogWriter.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> !ExpandSuccess !", true);
        throw new PwbArasCommon.PwbException("CAD document '" + ((PdmNodeBase)aDocumentPdmObj).Describe() + "' (" + aDocumentPdmObj.Describe() + ") has no corresponding part.", "");
      }

      System.Collections.Generic.ICollection<PdmObject2> partsList = expandToSinglePart.GetObjects();


      if (partsList.Count == 0)
      {
        LogWriter.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartsList.Count == 0 !", true);
        throw new PwbArasCommon.PwbException("CAD document '" + ((PdmNodeBase)aDocumentPdmObj).Describe() + "' (" + aDocumentPdmObj.Describe() + ") has no corresponding part.", "");
      }
      else if (partsList.Count > 1)
      {
        // Several parts are only logged; the first one the collection yields is used.
        LogWriter.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartsList.Count == " + partsList.Count + " > 1 !", true);
      }

      /// returns the first Part Item
      System.Collections.Generic.IEnumerator<PdmObject2> iter = partsList.GetEnumerator();
      // The collection holds at least one element here, so MoveNext positions Current on the first
      // part.
      iter.MoveNext();
      PdmObject2 partPdmObj = iter.Current;
      // A null first element is rejected with the same message as a missing part.
      if (partPdmObj == null)
      {
        LogWriter.WriteLine("SyncStrucCadToBom.ExpandToSinglePart -> PartPdmObj == null !", true);
        throw new PwbArasCommon.PwbException("CAD document '" + ((PdmNodeBase)aDocumentPdmObj).Describe() + "' (" + aDocumentPdmObj.Describe() + ") has no corresponding part.", "");
      }

      return partPdmObj;
    }
  }
}

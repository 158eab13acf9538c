/*
 * Synchronizes the sub-part BOM of one part with the children listed in the request.
 * CreateResponse loads the part from the first 'o' element, may switch to an older object when
 * versioning is on, and reads its existing BOM relations. It then creates instances for children
 * marked 'create', grouped by child item id, and removes relations through DeleteChildRelations.
 * Quantities are refreshed unless some child is marked 'noAction_Reconnect', and finally the part
 * and its queued messages go into the response.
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
  /// A class for performing sync of the Sub-Parts structure action.
  /// </summary>
  internal class SynchronizeSubPartsAction : PdmAction
  {
    public SynchronizeSubPartsAction(Aras.IOM.Innovator innovator, System.Xml.XmlElement requestElement, PdmSessionInfo sessionInfo, ref TempFileWriter logWriter)
      : base(innovator, requestElement, sessionInfo, ref logWriter)
    {
    }

    /// <summary>
    /// Synchronizes the sub-parts structure.
    /// </summary>
    public override ResponseStringInfo CreateResponse()
    {
      // The trace scope covers the whole action, with WriteMessage marking each phase; it is
      // disposed when the response is returned or when an exception escapes.
      using (TraceScope trf1 = new TraceScope("SynchronizeSubParts.PerformAction", SessionInfo, true))
      {

        LogWriter.WriteLine("SynchronizeSubParts.PerformAction", true);

        PdmObject2 parentPdmPartObj = null;

        IDictionary <string, PdmRelationGroup> oldRels = null;

        // Only the first 'o' child of the request is read, and it names the parent part.
        VersionedItemInfo parentInfo = new VersionedItemInfo(XmlQuery.FindFirstChild(RequestElement, "o"));
        var pdmClass = ClassNameMapper.GetMainClass(parentInfo.ClassName());

        Item parentOfOldRel = null;

        // The branch picks the id to load: CreatedNewRevisionValue when HasNoCreatedRevision
        // holds, otherwise ObjectId; in both cases RequireItem checks that the item exists.
        if (parentInfo.HasNoCreatedRevision())
        {
          parentOfOldRel = Innovator.getItemById(pdmClass, parentInfo.CreatedNewRevisionValue());

          ArasHelper.RequireItem(parentOfOldRel, "Object of type '" + pdmClass + "' does not exist.");

        }
        else
        {
          parentOfOldRel = Innovator.getItemById(pdmClass, parentInfo.ObjectId());
          ArasHelper.RequireItem(parentOfOldRel, "Object of type '" + pdmClass + "' does not exist.");

        }


        parentPdmPartObj = new PdmObject2(Innovator, GetSessionInfo2(), ref parentOfOldRel, ref LogWriter);
        parentPdmPartObj.DescribeDetailed(parentInfo.ShouldCreateNewVersion());
        // The created-revision value is recorded on the object as the one it supersedes.
        parentPdmPartObj.SetSupersedes(parentInfo.CreatedNewRevisionValue());

        // origObj keeps the loaded object even if parentPdmPartObj is later replaced by the older
        // one; it feeds the id comparison and AddGenerationChangeInfo below.
        PdmObject2 origObj = parentPdmPartObj;


        // When Lock returns true and versioning is enabled, old relations are read from the object
        // returned by GetChangedAttributes; if the loaded part is not released, the rest of the
        // sync works on that object instead.
        if( parentPdmPartObj.Lock() && SessionInfo.IsVersioningEnabled())
        {
          PdmObject2 olderObj = parentPdmPartObj.GetChangedAttributes(null);
          olderObj.PrintAttributes();

          oldRels = this.ExpandPartRelations(olderObj);

          if( !parentPdmPartObj.IsReleased())
          {
            parentPdmPartObj = olderObj;
          }
        }
        else
        {
          oldRels = this.ExpandPartRelations(parentPdmPartObj);

        }


        trf1.WriteMessage("parsed XML");

        /// First deal with all the new kids -- i.e. ones where the Compare Mode is 'create'.
        System.Xml.XmlElement childrenElement = XmlQuery.FindFirstChild(RequestElement, "children");
        // Children are selected by their action attribute, so an element with any other action is
        // neither created here nor counted as reconnected.
        System.Collections.Generic.IList<System.Xml.XmlElement> newRelationships = XmlQuery.FindChildElements(childrenElement, "o", "action", "create");
        /// aModifiedRelationships: children with attribute action='noAction_Reconnect'
        System.Collections.Generic.IList<System.Xml.XmlElement> aModifiedRelationships = XmlQuery.FindChildElements(childrenElement, "o", "action", "noAction_Reconnect");
        IDictionary<string, List<ChildPartInstanceInfo>> aNewRelationshipsFromChildren = new Dictionary<string, List<ChildPartInstanceInfo>>();
        foreach (System.Xml.XmlElement element in newRelationships)
        {

          // Groups are keyed by the child's item id, replaced by the newest generation's id when
          // one is found, so several 'create' entries for one child share one list.
          ChildPartInstanceInfo childInstanceInfo = new ChildPartInstanceInfo(element, SessionInfo);

          string aChildItemId = childInstanceInfo.ObjectId2;

          // With BOM part structure enabled, the child is looked up as Part or as CAD depending on
          // its class, and only a single hit is followed to its newest generation.
          if (SessionInfo.IsUseBomPartStructure())
          {
            IDictionary<string, IList<string>> lookupProps = new Dictionary<string, IList<string>>();
            List<string> itemIds = new List<string>();
            itemIds.Add(childInstanceInfo.ObjectId2);

            lookupProps.Add((SessionInfo.IsPartClass(ClassNameMapper.GetMainClass(childInstanceInfo.ClassName2)) ? "Part" : "CAD"), itemIds);

            Aras.IOM.Item foundItems = ArasHelper.GetMultipleItemTypesSetBasedById(Innovator, lookupProps);

            if (foundItems.getItemCount() == 1)
            {
              Item potentialChild = foundItems.getItemByIndex(0);

              Aras.IOM.Item childNewestRev;
              string newestGenerationInfo;

              childNewestRev = ArasHelper.GetNewestGenerationOfItem(Innovator, potentialChild, out newestGenerationInfo, true, null);

              /// found replacement
              if (childNewestRev != null)
              {
                childInstanceInfo.Information2 = childNewestRev.getID();
                aChildItemId = childInstanceInfo.Information2;
              }
            }
          }

          List<ChildPartInstanceInfo> aChildRelationships = null;

          // The list is written back on every pass, so a new list enters the dictionary and an
          // existing one is stored again.
          if (aNewRelationshipsFromChildren.ContainsKey(aChildItemId))
          {
            aChildRelationships = aNewRelationshipsFromChildren[aChildItemId];
          }
          else
          {
            aChildRelationships = new List<ChildPartInstanceInfo>();
          }

          aChildRelationships.Add(childInstanceInfo);

          aNewRelationshipsFromChildren[aChildItemId] = aChildRelationships;

        }

        // oldRels is passed by ref, so changes made while creating instances reach the deletion
        // and quantity steps below.
        if (aNewRelationshipsFromChildren.Count > 0)
        {
          this.CreateInstances(parentPdmPartObj, ref aNewRelationshipsFromChildren, ref oldRels);
        }

        // True only when the part in use is not released and has the same id as the item
        // originally loaded; together with disabled versioning it makes up the flag passed to the
        // deletion step.
        bool aBomAndCadStructTheSame = (!parentPdmPartObj.IsReleased() && ((PdmNodeBase)parentPdmPartObj).CurrentItem().getID() == ((PdmNodeBase)origObj).CurrentItem().getID());

        trf1.WriteMessage("created instances");

        /// Next deal with all the old rels -- i.e. ones where the Compare Mode is 'delete'.
        bool oldrelsaffected = false;
        // oldrelsaffected is set through ref and decides below whether the relations must be
        // expanded again.
        this.DeleteChildRelations(parentPdmPartObj, childrenElement, ref oldRels, (aBomAndCadStructTheSame || !SessionInfo.IsVersioningEnabled()), ref oldrelsaffected);
        trf1.WriteMessage("deleted instances");

        /// If there are aModifiedRelationships, don't waste time with updating other ones.
        if (aModifiedRelationships.Count == 0)
        {
          string relType = SessionInfo.GetUpdateQuantityMethod();
          string relIdAttributeName = SessionInfo.GetPdmBomInstanceClass();

          // After deletions the relation map no longer matches the part, so it is rebuilt before
          // quantities are counted.
          if (oldrelsaffected)
          {
            oldRels = this.ExpandPartRelations(parentPdmPartObj);
          }

          foreach (KeyValuePair<string, PdmRelationGroup> oldItem in oldRels)
          {
            // The quantity rule matches the CAD-to-BOM sync: count and save when no method is
            // configured, otherwise apply the configured method to the relation. Failures become
            // queued warnings, and here any exception type is caught.
            if (string.IsNullOrEmpty(relType))
            {
              int quantity = ArasHelper.GetRelationshipCount(((PdmNodeBase)oldItem.Value.Relations[0]).CurrentItem(), relIdAttributeName, Innovator);
              ((PdmNodeBase)oldItem.Value.Relations[0]).CurrentItem().setProperty(SessionInfo.GetBomQuantityAttr(), quantity.ToString());

              Item updated = ((PdmNodeBase)oldItem.Value.Relations[0]).CurrentItem().apply("update");
              if (updated.isError())
              {
                PendingMessages.Add(new TypedMessage("Failed to Update quantity for '" + oldItem.Value.Relations[0].GetClassName() + "' relation between '" + ((PdmNodeBase)oldItem.Value.Relations[0].ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)oldItem.Value.Relations[0].Lock()).Describe() + "'.", PwbServerAddin.Base.MessageType.Warning));
              }
            }
            else
            {
              try
              {

                Item updateQuantityItem = Innovator.newItem(oldItem.Value.Relations[0].GetClassName(), relType);
                updateQuantityItem.setID(((PdmNodeBase)oldItem.Value.Relations[0]).CurrentItem().getID());

                Item updated = updateQuantityItem.apply();
                ArasHelper.RequireItem(updated);

              }
              catch (Exception ex)
              {
                PendingMessages.Add(new TypedMessage("Failed to Update quantity for '" + oldItem.Value.Relations[0].GetClassName() + "' relation between '" + ((PdmNodeBase)oldItem.Value.Relations[0].ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)oldItem.Value.Relations[0].Lock()).Describe() + "'. Message from custom method: " + ex.Message, PwbServerAddin.Base.MessageType.Warning));
              }
            }
          }
          trf1.WriteMessage("Setting Quantities");
        }


        // Generation info is added from the request info and the item as first loaded, and applied
        // to the object that is exported.
        AddGenerationChangeInfo(parentInfo, ((PdmNodeBase)origObj).CurrentItem(), ref parentPdmPartObj);

        /// Export the mapped part as the top one
        List<PdmObject2> topParts = new List<PdmObject2>();
        topParts.Add(parentPdmPartObj);
        // Flexible item info is saved for the part the sync ran on, possibly the older object,
        // which is then exported as the response root.
        SessionInfo.RetrieveAndSaveFlexibleItemInfo("SynchronizeSubParts", topParts);

        /// export all the pdm info for the PdmSubPartStructure
        ResponseBuilder.AppendNode((PdmNodeBase)parentPdmPartObj, ref ResponseElement);


        // Messages queued in PendingMessages above, such as failed quantity updates, are handled
        // here after the part node has been appended.
        ProcessPendingMessages();
        trf1.WriteMessage("after creating response XML");

        return ResponseFunction;
      }
    }
  }
}

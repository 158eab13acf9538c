/*
 * Handles a check-out (claim or lock) or check-in (unclaim or unlock) request for PDM objects on
 * the Aras server and writes the affected objects into the XML response. CreateResponse reads each
 * "o" element and looks up its item. Before locking, it compares the client's file checksum with
 * the server's. It can swap in a new major item when the client asks for a new version. It then
 * wraps the item in PdmObject2 and passes related structures to ProcessFileRelationsInLockUnlock,
 * which locks or unlocks them through PdmTreeExpander. A failure on one object becomes a warning
 * and the other objects are still processed. ProcessFileRelation and ProcessFileRelationItems call
 * each other to lock or unlock by AML id lists, following part-to-CAD links from level to level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;

using Aras.IOM;

using CadSync;
using Mappings;
using PwbServerAddin.Base;

namespace PdmActions
{
/// <summary>
/// Action for the "checkIn" and "checkOut" request functions; the constructor only forwards its
/// arguments to PdmAction.
/// </summary>
internal class LockUnlockAction : PdmAction
{
    public LockUnlockAction(
            Innovator arasInnovator, XmlElement requestElement, PdmSessionInfo sessionInfo,
            ref PwbArasCommon.TempFileWriter logWriter)
        : base(arasInnovator, requestElement, sessionInfo, ref logWriter)
    {}

    /// <summary>
    /// Runs inside a TraceScope, so every WriteMessage below is logged with its timing under
    /// "LockUnlock.PerformAction".
    /// </summary>
    public override ResponseStringInfo CreateResponse()
    {
        using (var openTimer = new TraceScope("LockUnlock.PerformAction", SessionInfo, true))
        {
            // Only the major number of the assembly that defines Aras.IOM.Item is used, to choose
            // between lock and claim wording here and in CheckChecksumOnLocking.
            Version arasVersion = System.Reflection.Assembly.GetAssembly(typeof(Aras.IOM.Item)).GetName().Version;

            string actionType = RequestElement.GetAttribute("name");
            // Any other function name, including a missing "name" attribute, throws PwbException
            // before any server call is made.
            if(actionType != "checkIn" && actionType != "checkOut")
            {
                throw new PwbArasCommon.PwbException("LockUnlock.PerformAction -> invalid function name '" + actionType + "'!", "");
            }

            bool locking = (actionType == "checkOut");

            XmlNodeList objects = RequestElement.SelectNodes("o");
            string pdmClass = null;
            Stack<string> objIds = new Stack<string>();
            // First pass over the objects: it collects the OBIDs whose element has a
            // PwbCreateNewVersion attribute that parses as true, and keeps them in a set so that
            // duplicates collapse.
            var newVersionMajorIds = new HashSet<string>();
            foreach (XmlNode node in objects)
            {
                string obid = XmlQuery.GetSingleNodeValue(node, "a[@name=\"OBID\"]");
                objIds.Push(obid);

                string cls = XmlQuery.GetSingleNodeValue(node, "a[@name=\"Class\"]");
                cls = ClassNameMapper.GetMainClass(cls);

                var objArgs = node as XmlElement;
                if(objArgs != null)    // better be...
                {
                    string attNameCreateNewVersion = "PwbCreateNewVersion";
                    if(objArgs.HasAttribute(attNameCreateNewVersion))
                    {
                        string strVal = objArgs.GetAttribute(attNameCreateNewVersion);
                        bool createNewVersion = false;
                        // bool.TryParse ignores case, so "True" and "true" both count. A value
                        // such as "yes" fails to parse and is ignored without any message.
                        if(bool.TryParse(strVal, out createNewVersion))
                        {
                            if(createNewVersion)
                            {
                                newVersionMajorIds.Add(obid);
                            }
                        }
                    }
                }

                if (pdmClass == null)
                {
                    pdmClass = cls;
                }
                else if(!string.Equals(cls, pdmClass))
                {
                    // An object whose class differs from the first one does not end the scan.
                    // Objects after that point are still checked for the new-version flag.
                    continue;
                }
            }

            // Example: checkOut against major version 11 gives "Locked", and checkIn against 12
            // gives "Unclaimed". The verb is used both for the flexible-item bookkeeping and for
            // the information messages.
            string verb;
            if(locking)
            {
                if(arasVersion.Major < 12)
                {
                    verb = "Locked";
                }
                else
                {
                    verb = "Claimed";
                }
            }
            else
            {
                if(arasVersion.Major < 12)
                {
                    verb = "Unlocked";
                }
                else
                {
                    verb = "Unclaimed";
                }
            }

            var chainedPdmObjects = new List<PdmObject2>();

            // Holds every non-empty OBID in the request. ProcessFileRelationInLockUnlock removes
            // these ids from each expansion before appending it, so objects requested directly are
            // not written a second time through their relations.
            var objIdsAll = new HashSet<string>();
            foreach (XmlNode node in objects)
            {
                string obid = XmlQuery.GetSingleNodeValue(node, "a[@name=\"OBID\"]");
                if(!string.IsNullOrEmpty(obid))
                {
                    objIdsAll.Add(obid);
                }
            }

            openTimer.WriteMessage("parsed XML");

            objIds.Clear();
            // Main pass: each object is handled in its own try block, so a missing item, a
            // checksum mismatch or a lock error affects only that object.
            foreach (XmlNode node in objects)
            {
                string objId = XmlQuery.GetSingleNodeValue(node, "a[@name=\"OBID\"]");
                LogWriter.WriteLine("LockUnlock.PerformAction: OBID=[" + objId + "]", true);

                pdmClass = XmlQuery.GetSingleNodeValue(node, "a[@name=\"Class\"]");
                pdmClass = ClassNameMapper.GetMainClass(pdmClass);
                LogWriter.WriteLine("LockUnlock.PerformAction: PdmClass=[" + pdmClass + "]", true);

                string pdmObjName = "";
                try
                {
                    Item parentItem = Innovator.getItemById(pdmClass, objId);
                    // If the item is not found, this throws a PwbException with that message,
                    // which the catch below shows as a warning.
                    ArasHelper.RequireItem(parentItem, "Object of type " + pdmClass + " does not exist.", null);

                    // A checksum mismatch throws here, so the object is neither locked nor added
                    // to chainedPdmObjects.
                    if (locking)
                    {
                        // check that the file on the server has the checksum the client expects
                        CheckChecksumOnLocking(arasVersion, node, parentItem);
                    }

                    PdmObject2 pdmObject = new PdmObject2(Innovator, GetSessionInfo2(), ref parentItem, ref LogWriter);
                    // The name is set before any locking, so the "Failed to claim" message can
                    // include it. It stays empty when the lookup or the checksum check fails
                    // first.
                    pdmObjName = ((PdmNodeBase)pdmObject).Describe();

                    Item outerItemToLock;
                    // New-version path, for checkout only: the item returned by GetArasUtil
                    // replaces the original as the object to lock, and the original item's id is
                    // recorded through SetSupersedes. With ClaimAsNewGeneration enabled, the new
                    // item is also marked as claimed-as-new-generation.
                    if (locking && newVersionMajorIds.Contains(objId))
                    {
                        var origMajorId = parentItem.getID();
                        Item majorItemToLock = pdmObject.GetArasUtil();
                        pdmObject = new PdmObject2(Innovator, GetSessionInfo2(), ref majorItemToLock, ref LogWriter);
                        ((PdmNodeBase)pdmObject).SetSupersedes(origMajorId);

                        if(SessionInfo.IsClaimAsNewGenerationEnabled())
                        {
                            ArasHelper.SetClaimedIsNewGenAttr(majorItemToLock, true);
                        }
                    }

                    // Locking calls PrintAttributes. Unlocking first clears the new-generation
                    // mark on the original item when RefreshLockedByOther returns true and the
                    // setting is on, then calls GetAttributes. Either way the returned item must
                    // be non-null, or RequireItem throws.
                    if(locking)
                    {
                        outerItemToLock = pdmObject.PrintAttributes();
                    }
                    else
                    {
                        if(pdmObject.RefreshLockedByOther() && SessionInfo.IsClaimAsNewGenerationEnabled())
                        {
                            ArasHelper.SetClaimedIsNewGenAttr(parentItem, false);
                        }
                        outerItemToLock = pdmObject.GetAttributes();
                    }
                    ArasHelper.RequireItem(outerItemToLock);

                    // Only objects that got this far appear in the response and are passed to the
                    // relation processing.
                    chainedPdmObjects.Add(pdmObject);

                    // process relations between files
                    ProcessFileRelationsInLockUnlock(locking, pdmClass, node, pdmObject, objIdsAll);
                }
                catch (PwbArasCommon.PwbException e)
                {
                    // Failures are reported as warnings. When claiming, an information line naming
                    // the object comes first. For a PwbException, its error item is shown when
                    // present, otherwise its message.
                    if (locking)
                    {
                        ShowInformation("Failed to claim " + pdmObjName);
                    }

                    Item errItem = e.ErrorItem;
                    if (errItem != null)
                    {
                        ShowItemError(errItem, MessageType.Warning);
                    }
                    else
                    {
                        ShowMessage(e.Message, MessageType.Warning);
                    }
                }
                catch (Exception e)
                {
                    if (locking)
                    {
                        ShowInformation("Failed to claim " + pdmObjName);
                    }
                    ShowMessage(e.Message, MessageType.Warning);
                }
            }
            openTimer.WriteMessage("after lock / unlock");

            // Flattens each object's EnumerateAttributes results into one list for the
            // flexible-item bookkeeping. This still runs, with an empty list, when every object
            // failed.
            var allChained = new List<PdmObject2>();
            foreach(PdmObject2 pdmObject in chainedPdmObjects)
            {
                foreach(PdmObject2 pdmAdd in pdmObject.EnumerateAttributes())
                {
                    allChained.Add(pdmAdd);
                }
            }

            SessionInfo.RetrieveAndSaveFlexibleItemInfo(verb, allChained);
            openTimer.WriteMessage("after RetrieveAndSaveFlexibleItemInfo");

            if(chainedPdmObjects.Count > 0)
            {
                // Only the first successful object's item type decides whether parts are
                // prefetched for the whole list, and only when BOM part structure is not in use.
                if(SessionInfo.IsPreFetchPartsForCadAttributeMapping() && !SessionInfo.IsUseBomPartStructure() && SessionInfo.IsCadClass(((PdmNodeBase)chainedPdmObjects[0]).CurrentItem().getType()))
                {
                    ArasHelper.fetchPartsForQueryResult(chainedPdmObjects);
                    openTimer.WriteMessage("after fetchPartsForQueryResult");
                }
            }

            // write xml node elements
            foreach (PdmObject2 pdmObject in chainedPdmObjects)
            {
                // Errors while writing the response are reported as errors, not warnings, and the
                // loop moves on to the next object.
                try
                {
                    string rootId = ((PdmNodeBase)pdmObject).CurrentItem().getID();
                    // Each change string returned by RefreshAttributes becomes one information
                    // message, for example "Claimed PDM object 'X'."
                    foreach (string change in pdmObject.RefreshAttributes())
                    {
                        ShowInformation(verb + " PDM object '" + change + "'.");
                    }
                    foreach (PdmObject2 pdmObjAdd in pdmObject.EnumerateAttributes())
                    {
                        // An enumerated entry with the root's id is written as the root pdmObject
                        // itself; every other entry is written as enumerated.
                        if(((PdmNodeBase)pdmObjAdd).CurrentItem().getID() != rootId)
                        {
                            ResponseBuilder.AppendNode(pdmObjAdd, ref ResponseElement);
                        }
                        else
                        {
                            ResponseBuilder.AppendNode(pdmObject, ref ResponseElement);
                        }
                    }
                }
                catch (PwbArasCommon.PwbException e)
                {
                    Item errItem = e.ErrorItem;
                    if (errItem != null)
                    {
                        ReportItemError(errItem);
                    }
                    else
                    {
                        ShowMessage(e.Message, MessageType.Error);
                    }
                }
            }
            openTimer.WriteMessage("after create response");

            return ResponseFunction;
        }
    }

    /// <summary>
    /// Compares the client's PwbInfo/PwbFileChecksum with the checksum of the native file item on
    /// the server. It does nothing when the client sent no checksum.
    /// </summary>
    private void CheckChecksumOnLocking(Version arasVersion, XmlNode objNode, Item parentItem)
    {
        string clientChecksum = XmlQuery.GetSingleNodeValue(objNode, "a[@name=\"PwbInfo\"]/v[@name=\"PwbFileChecksum\"]");

        if(!ArasHelper.IsNullOrEmpty(clientChecksum))
        {
            // set the file item in the PDM part to "select" the minimum of attributes
            Item fileItem = parentItem.getPropertyItem(SessionInfo.GetNativeFileAttribute());
            if(fileItem != null)
            {
                // Limits the fetch to the four properties read below.
                fileItem.setAttribute("select", "keyed_name,checksum,modified_on,modified_by_id");
                fileItem = fileItem.apply("get");
            }

            // If the part has no native file item, RequireItem throws. The exception is only
            // logged and the comparison is skipped, so the lock goes ahead.
            try
            {
                ArasHelper.RequireItem(fileItem, "LockUnlock.PerformAction -> no file item set!", null);
            }
            catch (PwbArasCommon.PwbException e)
            {
                LogWriter.WriteLine(e.Message, true);
                fileItem = null;
            }
            if(fileItem != null)
            {
                string serverChecksum = fileItem.getProperty("checksum");
                // This is an exact string comparison, so "ab12" against "AB12" counts as a
                // mismatch. The message names the file and the last modifier, with "locked" or
                // "claimed" chosen by the major version.
                if(serverChecksum != clientChecksum)
                {
                    // same file name but different content
                    string fileName = fileItem.getProperty("keyed_name");
                    string modBy = fileItem.getProperty("modified_by_id");
                    string modByName = fileItem.getPropertyAttribute("modified_by_id", "keyed_name");
                    LogWriter.WriteLine("PwbServer.CheckInOut : Server PwbFileChecksum = " + fileName + " (" + fileItem.getID() + ") / " + modByName + " (" + modBy + ") [" + serverChecksum + "] / Client PwbFileChecksum = [" + clientChecksum + "] ", true);

                    string opName = null;
                    if(arasVersion.Major < 12)
                    {
                        opName = "locked";
                    }
                    else
                    {
                        opName = "claimed";
                    }
                    throw new PwbArasCommon.PwbException("The document '" + fileName + "' can not be " + opName + " because it was modified by '" + modByName + "'!", "");
                }
            }
        }
    }

    /// <summary>
    /// Relations that were exported as Files are locked or unlocked in an additional step
    /// </summary>
    private void ProcessFileRelationsInLockUnlock(bool locking, string parentTypeName, XmlNode objNode, PdmObject2 pdmObject, HashSet<string> objIdsAll)
    {
        // The "information" attribute is only logged here; it does not change which relations are
        // processed.
        string unlockInfoFromClient = string.Empty;
        if(RequestElement.HasAttribute("information"))
        {
            unlockInfoFromClient = RequestElement.GetAttribute("information");
            if(!string.IsNullOrEmpty(unlockInfoFromClient))
            {
                LogWriter.WriteLine("LockUnlock.PerformAction -> InfoFromClient:'" + unlockInfoFromClient + "'", true);
            }
        }

        // For a CAD parent, relations are processed in this order: the part relation when the
        // setting is "both" or "part"; for an NX client, family members when the setting is "both"
        // or "member" and CanCheckIn allows it; the document structure, using the client's
        // ChildNodeExpandMode; and design tables when enabled. Any other parent gets its BOM
        // structure and its part-to-CAD relation.
        if(GetSessionInfo2().IsCadClass(parentTypeName))
        {
            string strChildNodeExpandMode = XmlQuery.GetSingleNodeValue(objNode, "a[@name=\"PwbInfo\"]/v[@name=\"ChildNodeExpandMode\"]");
            LogWriter.WriteLine("LockUnlock.PerformAction -> currentPdmObj:'" + ((PdmNodeBase)pdmObject).Describe() + "' ChildNodeExpandMode:'" + strChildNodeExpandMode + "'", true);
            string chNodeExpModeChanges = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();
            if(chNodeExpModeChanges.Equals("both") || chNodeExpModeChanges.Equals("part"))
            {
                ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetPartToCadDocRelation(), SessionInfo.GetPdmPartClass(), false, "", locking, objIdsAll);
            }
            if(SessionInfo.IsNxClient())
            {
                string memberExpModeChanges = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
                if(memberExpModeChanges.Equals("both") || memberExpModeChanges.Equals("member"))
                {
                    if(pdmObject.CanCheckIn())
                    {
                        ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetFamilyRelation(), SessionInfo.GetRequiredSessionValue("CATPartType"), false, "", locking, objIdsAll);
                    }
                }
            }
            ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetDocStructMainClass(), SessionInfo.GetFileTypeAttrValue(), true, strChildNodeExpandMode, locking, objIdsAll);
            if(SessionInfo.IsUseDesignTables())
            {
                ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetDesignTableRelType(), SessionInfo.GetDesignTableType(), true, "", locking, objIdsAll);
            }
        }
        else
        {
            ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetBomPartStructMainClass(), SessionInfo.GetPdmPartClass(), true, "", locking, objIdsAll);
            ProcessFileRelationInLockUnlock(pdmObject, SessionInfo.GetPartToCadDocRelation(), SessionInfo.GetFileTypeAttrValue(), true, "", locking, objIdsAll);
        }
    }

    /// <summary>
    /// Expands relationshipType from pdmObject with a PdmTreeExpander, locks or unlocks each
    /// relation found, and appends the expansion to the response.
    /// </summary>
    protected void ProcessFileRelationInLockUnlock(
        PdmObject2 pdmObject, string relationshipType, string pdmClass, bool dstIsRoot,
        string childNodeExpandMode, bool locking, HashSet<string> objIdsAll)
    {
        ArasHelper.RequireNotNull(pdmObject, "Parameter Root is null.");

        PdmTreeExpander exp = new PdmTreeExpander(Innovator, GetSessionInfo2(), pdmObject, ref LogWriter);

        string short_error = "";
        // The boolean returned by Expand decides whether anything is locked or appended.
        // short_error is filled by the call but not used afterwards.
        bool lockUnlockEnabled = exp.Expand(
                                            relationshipType, null, dstIsRoot, pdmClass, childNodeExpandMode, ref short_error, true);

        // This runs before the early return, so as-saved ids for the document structure are
        // collected even when locking is not enabled for the expansion.
        if(relationshipType == SessionInfo.GetDocStructMainClass())
        {
            exp.CollectCadStructureAsSavedIds();
        }
        if(!lockUnlockEnabled)
        {
            return;
        }

        foreach(PdmRelation relation in exp.GetRelations())
        {
            try
            {
                // The asSavedId attribute on related_id is read before Lock or Unlock and written
                // back afterwards when it was non-empty, so the item keeps the value it had before
                // the call.
                string relAsSavedId = ((PdmNodeBase)relation).CurrentItem().getPropertyAttribute("related_id", "asSavedId", "");
                if(locking)
                {
                    ((PdmNodeBase)relation).Lock();
                }
                else
                {
                    ((PdmNodeBase)relation).Unlock();
                }
                if(!string.IsNullOrEmpty(relAsSavedId))
                {
                    ((PdmNodeBase)relation).CurrentItem().setPropertyAttribute("related_id", "asSavedId", relAsSavedId);
                }
            }
            catch (PwbArasCommon.PwbException e)
            {
                // A failure on one relation never stops the loop. The warning is skipped entirely
                // when SuppressLockRelationWarning is set.
                if(!SessionInfo.IsSuppressLockRelationWarning())
                {
                    Item errItem = e.ErrorItem;
                    if (errItem != null)
                    {
                        ReportItemError(errItem);
                    }
                    else
                    {
                        ShowMessage(e.Message, MessageType.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                if(!SessionInfo.IsSuppressLockRelationWarning())
                {
                    // For other exceptions, both ends of the relation are wrapped in PdmObject2,
                    // with the source fetched by a "get", so that the warning can describe them in
                    // detail.
                    Item relationItem = ((PdmNodeBase)relation).CurrentItem().getPropertyItem("related_id");
                    PdmObject2 child = new PdmObject2(Innovator, SessionInfo, ref relationItem, ref LogWriter);

                    Item parentItem = ((PdmNodeBase)relation).CurrentItem().getPropertyItem("source_id");
                    parentItem = parentItem.apply("get");
                    PdmObject2 parent = new PdmObject2(Innovator, SessionInfo, ref parentItem, ref LogWriter);
                    ShowMessage("Relation '" + relationshipType + "' between '" + ((PdmNodeBase)parent).DescribeDetailed(true) + "' and '" + ((PdmNodeBase)child).DescribeDetailed(true) + "' cannot be locked (" + e.Message + ")", MessageType.Warning);
                }
            }
        }

        // Ids already in the request are removed before appending, so the expansion contributes
        // only the objects around them.
        exp.RemoveObjectsById(objIdsAll);
        exp.AppendToXml(ref ResponseElement, null, true);
    }

    /// <summary>
    /// Locks or unlocks the items in parentDocIds, a comma-separated id list used as the AML
    /// idlist, and appends each returned item. It then processes the relations of those items,
    /// using parentsRelIds in quoted form.
    /// </summary>
    protected void ProcessFileRelation(
            ref string parentDocIds, ref string parentsRelIds, string sRelType, bool lock_action)
    {
        string lock_unlock;
        if (lock_action == true)
        {
            lock_unlock = "lock";
        }
        else
        {
            lock_unlock = "unlock";
        }
        string aml = string.Format("<AML><Item type='{0}' action='{2}' idlist='{1}' />" +
                                              "</AML>",
                                              sRelType, parentDocIds, lock_unlock);
        Item items = Innovator.applyAML(aml);
        // For unlock, the items appended come from a separate "get" on the same ids, not from the
        // result of the unlock call.
        if(!lock_action)
        {
            aml = string.Format("<AML><Item type='{0}' action='get' idlist='{1}' />" +
                                              "</AML>",
                                              sRelType, parentDocIds);
            items = Innovator.applyAML(aml);
        }

        for (int loop_count = items.getItemCount(), i = 0; i < loop_count; i++)
        {
            Item item = items.getItemByIndex(i);
            PdmObject2 pdmObj = new PdmObject2(Innovator, GetSessionInfo2(), ref item, ref LogWriter);
            ResponseBuilder.AppendNode(pdmObj, ref ResponseElement);
        }

        // A CAD type is followed, in this order, to its parts through the related side (when the
        // setting is "both" or "part"), its document structure, its design tables, and for NX its
        // family relation. The family setting "both" or "member" walks the related side, and
        // "template" walks the source side. Any other type is followed to its BOM structure and
        // part-to-CAD relation through the source side.
        if(GetSessionInfo2().IsCadClass(sRelType))
        {
            string partExpandMode = SessionInfo.GetBomPartStructureLockUnlockRelatedItem();
            if(partExpandMode.Equals("both") || partExpandMode.Equals("part"))
            {
                ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetPartToCadDocRelation(), false, lock_action);
            }
            ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetDocStructMainClass(), true, lock_action);
            if(SessionInfo.IsUseDesignTables())
            {
                ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetDesignTableRelType(), true, lock_action);
            }
            if(SessionInfo.IsNxClient())
            {
                string memberExpandMode = SessionInfo.GetFamilyLockUnlockRelatedMemberItem();
                if(memberExpandMode.Equals("both") || memberExpandMode.Equals("member"))
                {
                    ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetFamilyRelation(), false, lock_action);
                }
                if(memberExpandMode.Equals("template"))
                {
                    ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetFamilyRelation(), true, lock_action);
                }
            }
        }
        else
        {
            ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetBomPartStructMainClass(), true, lock_action);
            ProcessFileRelationItems(ref parentsRelIds, SessionInfo.GetPartToCadDocRelation(), true, lock_action);
        }
    }

    /// <summary>
    /// Locks or unlocks the relationships of type sRelType whose source_id (or related_id, when
    /// fromSource is false) is in parentIds, then appends each one as a PdmRelation.
    /// </summary>
    protected void ProcessFileRelationItems(
            ref string parentIds, string sRelType, bool fromSource, bool lock_action)
    {
        // The table name in the where clause is the type name with spaces replaced by underscores.
        // For example, "Part CAD" with ids a and b gives [Part_CAD].source_id in ('a','b').
        string rel_class = sRelType.Replace(' ', '_');

        string src_or_related_id = "source_id";
        if(!fromSource)
        {
            src_or_related_id = "related_id";
        }

        string lock_unlock;
        string lockedCondition;
        if (lock_action == true)
        {
            lock_unlock = "lock";
            // Lock selects only rows whose locked_by_id is null, and unlock only rows whose
            // locked_by_id is not null.
            lockedCondition = "";
        }
        else
        {
            lock_unlock = "unlock";
            lockedCondition = "not";
        }
        string aml = string.Format("<AML><Item type='{0}' action='{4}' where=\"[{1}].{2} in ('{3}') AND [{1}].locked_by_id is {5} null\" />" +
                                              "</AML>",
                                              sRelType, rel_class, src_or_related_id, parentIds, lock_unlock, lockedCondition);
        Item items = null;
        try
        {
            items = Innovator.applyAML(aml);
        }
        catch (Aras.Server.Core.ItemNotFoundException)
        {
            return;
        }
        if(!lock_action)
        {
            // For unlock, the matching rows are fetched again with related_expand='0', without the
            // locked_by_id condition.
            aml = string.Format("<AML><Item type='{0}' action='get' where=\"[{1}].{2} in ('{3}')\" related_expand='0' />" +
                                              "</AML>",
                                              sRelType, rel_class, src_or_related_id, parentIds);
            items = Innovator.applyAML(aml);
        }

        if(items != null)
        {
            // Recursion happens only through the part-to-CAD relation. From the source side, the
            // related ids are collected and the file type comes next; from the related side, the
            // source ids are collected and the part class comes next.
            bool collectRelatedIds = fromSource && sRelType.Equals(SessionInfo.GetPartToCadDocRelation());
            bool collectSourceIds = !fromSource && sRelType.Equals(SessionInfo.GetPartToCadDocRelation());
            var nextIds = new Stack<string>();
            for (int loop_count = items.getItemCount(), i = 0; i < loop_count; i++)
            {
                Item relationship = items.getItemByIndex(i);
                Item parent = relationship.getPropertyItem("source_id");
                PdmObject2 parentPdmObj = new PdmObject2(Innovator, GetSessionInfo2(), ref parent, ref LogWriter);
                if(collectSourceIds)
                {
                    nextIds.Push(parent.getID());
                }
                Item relatedItem = relationship.getPropertyItem("related_id");
                PdmObject2 relatedPdmObj = new PdmObject2(Innovator, GetSessionInfo2(), ref relatedItem, ref LogWriter);
                if(collectRelatedIds)
                {
                    nextIds.Push(relatedItem.getID());
                }
                PdmRelation instance = new PdmRelation(Innovator, GetSessionInfo2(), parentPdmObj, relationship, relatedPdmObj, fromSource, ref LogWriter);
                ResponseBuilder.AppendNode(instance, ref ResponseElement);
            }

            if(0 < nextIds.Count)
            {
                // Ids a and b give idList "a,b" for the AML idlist and quotedIdList "a','b", which
                // becomes ('a','b') inside the in clause.
                string idList = string.Join(",", nextIds.ToArray());
                string quotedIdList = string.Join("','", nextIds.ToArray());
                nextIds.Clear();
                string nextType = fromSource ? SessionInfo.GetFileTypeAttrValue() : SessionInfo.GetPdmPartClass();
                ProcessFileRelation(ref idList, ref quotedIdList, nextType, lock_action);
            }
        }
    }
}
}

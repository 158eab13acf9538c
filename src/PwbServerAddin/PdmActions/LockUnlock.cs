using System;
using System.Collections.Generic;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;
using System.Xml;
using System.IO;
using Aras.Server.Core;
using System.Reflection;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Server action for checkOut (claim or lock) and checkIn (unclaim or unlock) of documents and
    /// parts, together with their related structures.
    /// </summary>
    class LockUnlock : PdmAction
    {
        public LockUnlock(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        public override XmlResponseStringInfo PerformAction()
        {
            using (TimeTrace ttrace = new TimeTrace("LockUnlock.PerformAction", _PdmSessionInfoObj, true))
            {
                // Version of IOM will be used to distinguish between "Lock" and "Claim"
                System.Version iomVersion = Assembly.GetAssembly(typeof(Item)).GetName().Version;

                string strFunctionName = _RequestFunctionElement.GetAttribute("name");
                // Only these two function names are accepted. Anything else aborts before any item
                // is touched.
                if (strFunctionName != "checkIn" && strFunctionName != "checkOut")
                {
                    throw (new PwbException("LockUnlock.PerformAction -> invalid function name '" + strFunctionName + "'!", ""));
                }
                bool isLock = strFunctionName == "checkOut";

                XmlNodeList objNodeList = _RequestFunctionElement.SelectNodes("o");
                string typeStr = null;

                Stack<string> idStack = new Stack<string>();

                HashSet<string> newGenObjs = new HashSet<string>();

                // This first pass only collects the OBIDs flagged for a new generation. The scan
                // covers every node, whatever its main class.
                foreach (XmlNode node in objNodeList)
                {
                    string obidStr = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"OBID\"]");
                    idStack.Push(obidStr);

                    string classStr = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"Class\"]");
                    classStr = _PdmNodeUtilObj.GetPdmMainClass(classStr);

                    // check whether we should create a new generation
                    // (either 'Claim as new' or already used to create a new generation => 'Reclaim')
                    var pwbCreateNewVersion = "PwbCreateNewVersion";
                    if (node is System.Xml.XmlElement)
                    {
                        var XmlElement = node as System.Xml.XmlElement;
                        if (XmlElement.HasAttribute(pwbCreateNewVersion))
                        {
                            var newGenStr = XmlElement.GetAttribute(pwbCreateNewVersion);
                            var isNewGen = false;
                            // A missing or unparsable flag counts as false.
                            Boolean.TryParse(newGenStr, out isNewGen);

                            if (isNewGen)
                            {
                                newGenObjs.Add(obidStr);
                            }
                        }
                    }

                    if (typeStr == null)
                    {
                        typeStr = classStr;
                    }
                    else if (!string.Equals(classStr, typeStr))
                    {
                        continue;
                    }
                }

                string strAction;
                if (isLock)
                {
                    if (iomVersion.Major < 12)
                        strAction = "Locked";
                    else
                        strAction = "Claimed";
                }
                else
                {
                    if (iomVersion.Major < 12)
                        strAction = "Unlocked";
                    else
                        strAction = "Unclaimed";
                }

                List<PdmObject> lockedObjs = new List<PdmObject>();

                // a list of OBIDs that are provided in the request -> these are allowed for changes
                var nodeIdsInRequest = new HashSet<string>();
                foreach (XmlNode node in objNodeList)
                {
                    var nodeId = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"OBID\"]");
                    if (!string.IsNullOrEmpty(nodeId))
                        nodeIdsInRequest.Add(nodeId);
                }

                ttrace.Log("parsed XML");

                idStack.Clear();
                // Each node is processed on its own. A failure is reported as a warning and the
                // loop continues with the next node, so one bad item does not block the rest.
                foreach (XmlNode node in objNodeList)
                {

                    string obidStr = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"OBID\"]");
                    _Log.WriteLine("LockUnlock.PerformAction: OBID=[" + obidStr + "]", true);

                    // The class is re-read per node because the request may mix classes. The value
                    // left over from the first pass is not used here.
                    typeStr = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"Class\"]");
                    typeStr = _PdmNodeUtilObj.GetPdmMainClass(typeStr);
                    _Log.WriteLine("LockUnlock.PerformAction: PdmClass=[" + typeStr + "]", true);

                    string itemNameForMsg = "";

                    try
                    {
                        Item currentItem = _Innovator.getItemById(typeStr, obidStr);
                        _ArasUtilObj.CheckItem(currentItem, "Object of type " + typeStr + " does not exist.", null);

                        if (isLock)
                        {
                            // The outdated-file check runs only on claim and before the lock is
                            // applied. A mismatching checksum throws, so the item stays unclaimed.
                            CheckForOutdatedFiles(iomVersion, node, currentItem);
                        }

                        PdmObject CurrentPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref currentItem, ref _Log);
                        itemNameForMsg = CurrentPdmObj.GetIdentifyingName();

                        // A "claim as new" replaces the object with a newly created generation.
                        // That new item is the one locked below, and it records the old ID as
                        // PwbSupersedes.
                        if (isLock && newGenObjs.Contains(obidStr))
                        {
                            // reclaim as new generation
                            // -> the item was just 'created' with 'revision' = 0
                            var oldId = currentItem.getID();

                            var newGenItem = CurrentPdmObj.CreateNewGeneration();
                            CurrentPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref newGenItem, ref _Log);
                            CurrentPdmObj.PwbSupersedes = oldId;

                            // setting Flexible Item Info in Aras 12
                            if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
                            {
                                _ArasUtilObj.SetClaimedIsNewGenAttr(newGenItem, true);
                            }
                        }

                        Item newItem;
                        if (isLock)
                        {
                            newItem = CurrentPdmObj.Lock();
                        }
                        else
                        {
                            // On unclaim of a CAD document with flexible item info on, the
                            // new-generation marker is cleared first.
                            if (CurrentPdmObj.IsCadDoc() && _PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
                            {
                                _ArasUtilObj.SetClaimedIsNewGenAttr(currentItem, false);
                            }
                            newItem = CurrentPdmObj.Unlock();
                        }

                        _ArasUtilObj.CheckItem(newItem);

                        lockedObjs.Add(CurrentPdmObj);


                        // Related structures are processed only after the main object has been
                        // locked or unlocked successfully. An exception above skips them.
                        ProcessRelations(isLock, typeStr, node, CurrentPdmObj, nodeIdsInRequest);

                    }
                    catch (PwbException res)
                    {
                        // The message uses the identifying name collected so far. If the item
                        // could not be loaded at all, that name is still empty.
                        if (isLock)
                        {
                            AddMessageToUser("Failed to claim " + itemNameForMsg);
                        }

                        Item errItem = res.ErrorItem;
                        if (errItem is Item)
                        {
                            AddMessageToUser(errItem, MessageType.Warning);
                        }
                        else
                        {
                            AddMessageToUser(res.Message, MessageType.Warning);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (isLock)
                        {
                            AddMessageToUser("Failed to claim " + itemNameForMsg);
                        }
                        AddMessageToUser(ex.Message, MessageType.Warning);
                    }
                }

                ttrace.Log("after lock / unlock");

                List<PdmObject> changedObjectItems = new List<PdmObject>(); ;
                foreach (PdmObject currLockedItem in lockedObjs)
                {
                    foreach (PdmObject changedObjItem in currLockedItem.ListOfChangedItems)
                    {
                        changedObjectItems.Add(changedObjItem);
                    }
                }

                _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo(strAction, changedObjectItems);

                ttrace.Log("after RetrieveAndSaveFlexibleItemInfo");

                // Parts are pre-fetched only when the first locked object is a CAD file type. The
                // request is assumed to be homogeneous in class.
                if (lockedObjs.Count > 0 && _PdmSessionInfoObj.IsPreFetchPartsForCADAttributeMapping() &&
                    !_PdmSessionInfoObj.UseBomPartStructure() &&
                    _PdmSessionInfoObj.IsCadFileType(lockedObjs[0].InternalItem.getType()))
                {
                    _ArasUtilObj.fetchPartsForQueryResult(lockedObjs);

                    ttrace.Log("after fetchPartsForQueryResult");
                }

                foreach (var LockedItem in lockedObjs)
                {
                    try
                    {
                        string objOBID = LockedItem.InternalItem.getID();
                        foreach (string msgText in LockedItem.ListOfChangedObjNames)
                        {
                            AddMessageToUser(strAction + " PDM object '" + msgText + "'.");
                        }
                        foreach (PdmObject changedItem in LockedItem.ListOfChangedItems)
                        {
                            // The changed list may include the main object itself. That entry is
                            // written from LockedItem so the response reflects the locked state
                            // held there.
                            if (changedItem.InternalItem.getID() != objOBID)
                            {
                                _ResponseFactory.GetXmlElement(changedItem, ref _ResponseFunctionXmlElement);
                            }
                            else // mainObject
                            {
                                _ResponseFactory.GetXmlElement(LockedItem, ref _ResponseFunctionXmlElement);
                            }
                        }
                    }
                    catch (PwbException res)
                    {
                        Item errItem = res.ErrorItem;
                        if (errItem is Item)
                        {
                            AddErrorMessageToUser(errItem);
                        }
                        else
                        {
                            AddMessageToUser(res.Message, MessageType.Error);
                        }
                    }
                }

                ttrace.Log("after create response");

                return _XmlResponseStringInfoObj;
            } // using TimeTrace
        }

        /// <summary>
        /// Rejects a claim when the client's checksum for the native file differs from the
        /// server's, meaning someone else saved a newer file. With no client checksum, or no file
        /// item found on the server, the check is skipped.
        /// </summary>
        private void CheckForOutdatedFiles(System.Version IomVersion, XmlNode node, Item currentItem)
        {
            string propStr = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"PwbInfo\"]/v[@name=\"PwbFileChecksum\"]");
            if (!_ArasUtilObj.IsNullOrEmpty(propStr))
            {
                Item nativeFile = currentItem.getPropertyItem(_PdmSessionInfoObj.GetNativeFileAttribute());
                if (nativeFile == null)
                {
                    return;
                }

                nativeFile.setAttribute("select", "keyed_name,checksum,modified_on,modified_by_id");
                // get whole item because property contains info on item of type File that maybe
                // does not have any file info set or unavailable file attribute
                nativeFile = nativeFile.apply("get");

                try
                {
                    _ArasUtilObj.CheckItem(nativeFile, "LockUnlock.PerformAction -> no file item set!", null);
                }
                catch (PwbException ex)
                {
                    _Log.WriteLine(ex.Message, true);
                    nativeFile = null;
                }
                if (nativeFile != null)
                {
                    string serverChecksum = nativeFile.getProperty("checksum");
                    if (serverChecksum != propStr)
                    {
                        string fileKeyedNameStr = nativeFile.getProperty("keyed_name");
                        string modifiedByIdStr = nativeFile.getProperty("modified_by_id");
                        string modifiedByKeyedNameStr = nativeFile.getPropertyAttribute("modified_by_id", "keyed_name");
                        _Log.WriteLine("PwbServer.CheckInOut : Server PwbFileChecksum = " + fileKeyedNameStr + " (" + nativeFile.getID() + ") / " + modifiedByKeyedNameStr + " (" + modifiedByIdStr + ") [" + serverChecksum + "] / Client PwbFileChecksum = [" + propStr + "] ", true);

                        string strAction = null;
                        if (IomVersion.Major < 12)
                            strAction = "locked";
                        else
                            strAction = "claimed";
                        // Throwing here lands in the caller's catch. The user gets "Failed to
                        // claim" followed by this message.
                        throw (new PwbException("The document '" + fileKeyedNameStr + "' can not be " + strAction + " because it was modified by '" + modifiedByKeyedNameStr + "'!", ""));
                    }
                }
            }
        }

        /// <summary>
        /// Manages the relations for CAD objects and ArasBom part properties when requesting a CheckIn (isLock==false)
        /// or CheckOut (isLock==true) on the view of a ArasBom part property.
        /// 
        /// If we have a lock action, CAD files have to lock related BOM (Bill of Material) structures and vice versa.
        /// For locking BOM structures alway left to right has to be used since the lock is defined at the target of the relation.
        /// For locking CAD structures right to left has to be used.
        /// PerformAction_LockUnlock itself only does an initial lock of a CAD file (the sourceID of the item type CAD).
        /// This method has to include locking of CAD structures (CAD to CAD) and if an additional sSource object is handed over ALSO locking
        /// the BOM structure (CAD to BOM)    
        /// 
        /// When issuing an unlock action for a Pwb.CADLayout everything on the right side of
        /// the "Has CAD layout objects" relation (sourceObjId) has to be unlocked
        /// and furthermore sByFirstItem CAD files have to be unlocked.
        /// Besides that assembly components has to be unlocked. 
        /// On this action the Unlock call is called on every CAD object.
        /// This method handles only locking/unlocking. 
        /// e.g. to “checkin” all object which are locked in a given way
        /// e.g. on “forceUnlock”.
        /// </summary>
        /// <param name="isLock">true if isLockAction false else</param>
        /// <param name="pdmClass">pdm main class</param>
        /// <param name="node">current xml node</param>
        /// <param name="currentPdmObj">current pdm object</param>
        private void ProcessRelations(bool isLock, string pdmClass, XmlNode node, PdmObject currentPdmObj,
            HashSet<string> NodeIdsInRequest)
        {
            // Check for additional information from client which should influence the way locking is performed.
            // This information is appended to the function element via '_RequestFunctionElement.SetAttribute("information", MySpecialInfo);'
            string infoFromClientStr = string.Empty;
            // The client info is only logged in this method. It does not change which relations
            // are processed.
            if (_RequestFunctionElement.HasAttribute("information"))
            {
                infoFromClientStr = _RequestFunctionElement.GetAttribute("information");
                if (!string.IsNullOrEmpty(infoFromClientStr))
                {
                    _Log.WriteLine("LockUnlock.PerformAction -> InfoFromClient:'" + infoFromClientStr + "'", true);
                }
            }

            if (GetSessionInfo().IsCadFileType(pdmClass))
            {
                // Expand downwards of CAD object
                string _ChildNodeExpandMode = _XmlUtilObj.GetNodeValueByXPath(node, "a[@name=\"PwbInfo\"]/v[@name=\"ChildNodeExpandMode\"]");
                _Log.WriteLine("LockUnlock.PerformAction -> currentPdmObj:'" + currentPdmObj.GetIdentifyingName() + "' ChildNodeExpandMode:'" + _ChildNodeExpandMode + "'", true);

                string bomPartStructLockUnlockRelatedItem = _PdmSessionInfoObj.BomPartStructureLockUnlockRelatedItem();
                // The "both" and "part" settings also lock the part side. The part is reached from
                // the CAD document by walking the part-to-CAD relation right to left.
                if (bomPartStructLockUnlockRelatedItem.Equals("both") || bomPartStructLockUnlockRelatedItem.Equals("part"))
                {
                    LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetPartToCadDocRelation(), _PdmSessionInfoObj.GetArasBomObjectType(), false, "", isLock, NodeIdsInRequest);
                }

                if (_PdmSessionInfoObj.UseNx())
                {
                    var lockUnlockRelatedFamilyMembers = _PdmSessionInfoObj.LockUnlockRelatedFamilyMembers();

                    if (lockUnlockRelatedFamilyMembers.Equals("both") || lockUnlockRelatedFamilyMembers.Equals("member"))
                    {
                        // PLMP-100: checks whether the object connected to the
                        //           'CAD Doc Struct' relation is a template of a
                        //           document family and then applies the additional lock
                        if (currentPdmObj.IsFamilyTemplate())
                        {
                            LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetFamilyRelation(), _PdmSessionInfoObj.GetSessionInfoAttribute("CATPartType"), false, "", isLock, NodeIdsInRequest);
                        }
                    }
                }

                // The CAD document structure is always processed for CAD objects. The expand mode
                // sent by the client controls how deep the child documents go.
                LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetCadDocStructMainClass(), _PdmSessionInfoObj.GetCadFileType(), true, _ChildNodeExpandMode, isLock, NodeIdsInRequest);

                if (_PdmSessionInfoObj.UseDesignTables())
                {
                    // "Has_Design_Table", "Design_Table"
                    LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetDesignTableRelationType(), _PdmSessionInfoObj.GetDesignTableObjectType(), true, "", isLock, NodeIdsInRequest);
                }
            }
            else // pdm main class is ArasBom, not CAD
            {
                // For a part, both the BOM structure and the linked CAD documents are walked left
                // to right. Neither walk depends on a setting.
                LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetArasBomPartStructMainClass(), _PdmSessionInfoObj.GetArasBomObjectType(), true, "", isLock, NodeIdsInRequest);

                    LockUnlockRelations(currentPdmObj, _PdmSessionInfoObj.GetPartToCadDocRelation(), _PdmSessionInfoObj.GetCadFileType(), true, "", isLock, NodeIdsInRequest);
            }
        }

        /// <summary>
        /// performs a lock or unlock relation
        /// </summary>
        /// <param name="Root"></param>
        /// <param name="RelationType"></param>
        /// <param name="ExpectedObjectClass">type of pdm class we want to expand</param>
        /// <param name="isLeftToRight"></param>
        /// <param name="AdditionalRelationInfo"></param>
        /// <param name="IsLock">if true perform lock else unlock</param>
        /// <param name="NodeIdsInRequest">all node ids provided in the request - all further nodes must not change</param>
        protected void LockUnlockRelations(PdmObject Root, string RelationType, string ExpectedObjectClass, bool isLeftToRight, string AdditionalRelationInfo, bool IsLock, HashSet<string> NodeIdsInRequest)
        {
            // Expands the root along one relation type, locks or unlocks every relation found, and
            // appends the resulting tree to the response.
            _ArasUtilObj.CheckForNull(Root, "Parameter Root is null.");

            PdmTree tree = new PdmTree(_Innovator, GetSessionInfo(), Root, ref _Log);
            string ErrorMessage = "";

            bool bResult = tree.Expand(RelationType, null, isLeftToRight, ExpectedObjectClass, AdditionalRelationInfo, ref ErrorMessage, true);
            // As-saved IDs are collected even when the expand found nothing. This happens before
            // the early return.
            if (RelationType == _PdmSessionInfoObj.GetCadDocStructMainClass()) {
                tree.CollectCadStructureAsSavedIds();
            }
            // If the structure is not found, nothing is locked and nothing is appended to the
            // response.
            if (!bResult)
            {
                return; // structure not found
            }

            foreach (PdmRelation Relation in tree.GetRelations())
            {
                try
                {
                    // as-saved ID needs to be transfered since IOM operation resets them
                    string relationAsSavedId = Relation.InternalItem.getPropertyAttribute("related_id", "asSavedId", "");
                    
                    if (IsLock)
                    {
                        Relation.BasicLock();
                    }
                    else
                    {
                        Relation.BasicUnlock();
                    }
                    
                    // transfer as-saved ID
                    if (!String.IsNullOrEmpty(relationAsSavedId))
                    {
                        Relation.InternalItem.setPropertyAttribute("related_id", "asSavedId", relationAsSavedId);
                    }
                }
                catch (PwbException ex)
                {
                    // Failures on individual relations never abort the loop. With
                    // SuppressLockRelationWarning set, they are dropped silently.
                    if (!_PdmSessionInfoObj.SuppressLockRelationWarning())
                    {
                        Item errItem = ex.ErrorItem;
                        if (errItem is Item)
                        {
                            AddErrorMessageToUser(errItem);
                        }
                        else
                        {
                            AddMessageToUser(ex.Message, MessageType.Warning);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_PdmSessionInfoObj.SuppressLockRelationWarning())
                    {
                        Item innerItemReleated = Relation.InternalItem.getPropertyItem("related_id");
                        PdmObject ItemRelated = new PdmObject(_Innovator, _PdmSessionInfoObj, ref innerItemReleated, ref _Log);

                        Item innerItemSource = Relation.InternalItem.getPropertyItem("source_id");
                        // The source item is fetched again so the message can show its full
                        // identifying name.
                        innerItemSource = innerItemSource.apply("get");
                        PdmObject ItemSource = new PdmObject(_Innovator, _PdmSessionInfoObj, ref innerItemSource, ref _Log);

                        var AddMsgStr = "Relation '" + RelationType + "' between '" + ItemSource.GetIdentifyingName(true) + "' and '" + ItemRelated.GetIdentifyingName(true) + "' cannot be locked (" + ex.Message + ")";
                        AddMessageToUser(AddMsgStr, MessageType.Warning);
                    }
                }

            }

            // prohibit inclusion of items in the tree no longer wanted
            tree.RemoveObjectsFromTree(NodeIdsInRequest);

            tree.AppendRelationsToXML(ref _ResponseFunctionXmlElement, null, true);

        } // end of LockUnlockRelations


        /// <summary>
        /// Because locking has to work quite fast an standard lock AML query is used.
        /// If the relationtype is CAD doc struct (CAD Layout structure) after locking the
        /// relations all CAD object connected by the source_ids of the CAD_Doc_Struct relation item list
        /// (which are not the item here we start (CAD object which is not the child)).
        /// </summary>
        /// <param name="idlistStr">list of ids which are not comma separated, but have a comma and a space as separator</param>
        /// <param name="idlistQuoteStr">list of ids which are not comma separated, but have a comma and a space as separator - every id is quoted</param>
        /// <param name="pdmClass">pdm main class</param>
        /// <param name="isLock"></param>
        protected void MultiLockUnlock(ref string idlistStr, ref string idlistQuoteStr, string pdmClass, bool isLock)
        {
            // Locks or unlocks a batch of items in a single AML call and adds each result to the
            // response. It then cascades to the related structures of those items.
            string lockActionStr = null;
            if (isLock)
            {
                lockActionStr = "lock";
            }
            else
            {
                lockActionStr = "unlock";
            }
            // Placeholder {1} is the idlist and {2} is the action. The argument order differs from
            // the placeholder numbering.
            string AMLStr = string.Format("<AML><Item type='{0}' action='{2}' idlist='{1}' /></AML>", pdmClass, idlistStr, lockActionStr);
            Item itemList = _Innovator.applyAML(AMLStr);
            // After an unlock, the items are fetched again with "get", so the response holds their
            // current state rather than the unlock result.
            if (!isLock)
            {
                AMLStr = string.Format("<AML><Item type='{0}' action='get' idlist='{1}' /></AML>", pdmClass, idlistStr);
                itemList = _Innovator.applyAML(AMLStr);
            }

            int iMaxItem = itemList.getItemCount();
            for (int i = 0; i < iMaxItem; ++i)
            {
                Item currentItem = itemList.getItemByIndex(i);
                PdmObject pdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref currentItem, ref _Log);
                _ResponseFactory.GetXmlElement(pdmObj, ref _ResponseFunctionXmlElement);
            }

            // Check if relations of the item have to be manipulated as well
            if (GetSessionInfo().IsCadFileType(pdmClass)) // if pdm main class is CAD
            {
                string bomPartStructLockUnlockRelatedItem = _PdmSessionInfoObj.BomPartStructureLockUnlockRelatedItem();
                if (bomPartStructLockUnlockRelatedItem.Equals("both") || bomPartStructLockUnlockRelatedItem.Equals("part"))
                {
                    MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetPartToCadDocRelation(), false, isLock);
                }

                MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetCadDocStructMainClass(), true, isLock);

                if (_PdmSessionInfoObj.UseDesignTables())
                {
                    MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetDesignTableRelationType(), true, isLock);
                }

                if (_PdmSessionInfoObj.UseNx())
                {
                    var lockUnlockRelatedFamilyMembers = _PdmSessionInfoObj.LockUnlockRelatedFamilyMembers();

                    if (lockUnlockRelatedFamilyMembers.Equals("both") || lockUnlockRelatedFamilyMembers.Equals("member"))
                    {
                        MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetFamilyRelation(), false, isLock);
                    }

                    // "template" walks the family relation left to right, and "member"/"both" walk
                    // it right to left. As written, "both" never includes the left-to-right pass.
                    if (lockUnlockRelatedFamilyMembers.Equals("template"))
                    {
                        MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetFamilyRelation(), true, isLock);
                    }
                }
            }
            else // pdm main class is ArasBom
            {
                MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetArasBomPartStructMainClass(), true, isLock);
                MultiLockUnlockRelations(ref idlistQuoteStr, _PdmSessionInfoObj.GetPartToCadDocRelation(), true, isLock);
            }

        } // end of MultiLockUnlock

        /// <summary>
        /// Because locking has to work quite fast an standard lock AML query is used.
        /// If the relationtype is CAD doc struct (CAD Doc structure) after locking the
        /// relations all CAD object connected by the source_ids of the CAD_Doc_Struct relation item list
        /// (which are not the item here we start (CAD object which is not the child)).
        /// </summary>
        /// <param name="idlistQuoteStr">list of ids which are not comma separated, but have a comma and a space as separator - every id is quoted</param>
        /// <param name="RelationType"></param>
        /// <param name="isLeftToRight"></param>
        /// <param name="isLock"></param>
        protected void MultiLockUnlockRelations(ref string idlistQuoteStr, string RelationType, bool isLeftToRight, bool isLock)
        {
            // The where clause uses the type name with spaces replaced by underscores as its table
            // alias. The item type itself keeps its spaces.
            string relationTypeAMLStr = RelationType.Replace(' ', '_');
            string sourceOrRelatedKeyStr = "source_id";
            if (!isLeftToRight)
            {
                sourceOrRelatedKeyStr = "related_id";
            }

            string lockActionStr = null;
            string notStr = null;
            if (isLock)
            {
                lockActionStr = "lock";
                notStr = "";
            }
            else
            {
                lockActionStr = "unlock";
                // Lock only targets relations whose locked_by_id is null, and unlock only targets
                // those where it is not null. Relations already in the target state are left
                // alone.
                notStr = "not";
            }

            // idlistQuoteStr must already contain the inner quotes ("a','b"), because the format
            // only adds the outer quotes.
            string AMLStr = string.Format("<AML><Item type='{0}' action='{4}' where=\"[{1}].{2} in ('{3}') AND [{1}].locked_by_id is {5} null\" /></AML>", RelationType, relationTypeAMLStr, sourceOrRelatedKeyStr, idlistQuoteStr, lockActionStr, notStr);

            Item itemList = null;
            try
            {
                // An ItemNotFoundException means no relation matched. That is treated as nothing
                // to do, not as an error.
                itemList = _Innovator.applyAML(AMLStr);
            }
            catch (ItemNotFoundException)
            {
                return;
            }

            if (!isLock)
            {
                AMLStr = string.Format("<AML><Item type='{0}' action='get' where=\"[{1}].{2} in ('{3}')\" related_expand='0' /></AML>", RelationType, relationTypeAMLStr, sourceOrRelatedKeyStr, idlistQuoteStr);
                itemList = _Innovator.applyAML(AMLStr);
            }

            if (itemList != null)
            {
                // On the part-to-CAD relation, the opposite end also has to be locked or unlocked.
                // Left to right collects the related CAD documents, and right to left collects the
                // source parts.
                bool updateManagedRelation = isLeftToRight && RelationType.Equals(_PdmSessionInfoObj.GetPartToCadDocRelation());
                bool updateManagedPart = !isLeftToRight && RelationType.Equals(_PdmSessionInfoObj.GetPartToCadDocRelation());

                Stack<string> ids = new Stack<string>();

                int iMaxItem = itemList.getItemCount();
                for (int i = 0; i < iMaxItem; ++i)
                {
                    Item currentItem = itemList.getItemByIndex(i);

                    Item tempItem1 = currentItem.getPropertyItem("source_id");
                    PdmObject sourceID = new PdmObject(_Innovator, GetSessionInfo(), ref tempItem1, ref _Log);
                    if (updateManagedPart)
                    {
                        ids.Push(tempItem1.getID());
                    }

                    Item tempItem2 = currentItem.getPropertyItem("related_id");
                    PdmObject reletedID = new PdmObject(_Innovator, GetSessionInfo(), ref tempItem2, ref _Log);
                    if (updateManagedRelation)
                    {
                        ids.Push(tempItem2.getID());
                    }

                    PdmRelation rel = new PdmRelation(_Innovator, GetSessionInfo(), sourceID, currentItem, reletedID, isLeftToRight, ref _Log);

                    _ResponseFactory.GetXmlElement(rel, ref _ResponseFunctionXmlElement);
                }

                // update state of CAD objects connected by relation without lock 
                if (0 < ids.Count)
                {
                    // For example, ids "a" and "b" give "a,b" for the idlist and "a','b" for the
                    // quoted where form.
                    string idlistStr = String.Join(",", ids.ToArray());
                    string idlistQuotedStr = String.Join("','", ids.ToArray());
                    ids.Clear();
                    // when lock realation is Part to CAD Doc => update the relate and source ids 
                    string pdmClass = isLeftToRight ? _PdmSessionInfoObj.GetCadFileType() : _PdmSessionInfoObj.GetArasBomObjectType();
                    // This recursion ends because MultiLockUnlock follows the part-to-CAD relation
                    // only in the direction that collects no further ids. A part batch walks it
                    // left to right, which collects CAD ids; a CAD batch walks it right to left,
                    // which collects part ids.
                    MultiLockUnlock(ref idlistStr, ref idlistQuotedStr, pdmClass, isLock);
                }
            }
        } // end of MultiLockUnlockRelations
    } // end of LockUnlock
}

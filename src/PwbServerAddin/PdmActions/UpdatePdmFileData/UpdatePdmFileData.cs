using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace PwbServerAddin.PdmActions.UpdatePdmFileData
{
  /// <summary>
  /// The fields it relies on (_Innovator, _PdmSessionInfoObj, _RequestFunctionElement, _Log,
  /// _ResponseFactory, _ResponseFunctionXmlElement, _XmlResponseStringInfoObj) come from the base
  /// class. Response elements are added through _ResponseFactory as each step runs, so they appear
  /// in the order the steps run.
  /// </summary>
  internal class UpdatePdmFileData : PdmAction
  {
    /// <summary>
    /// Per-object change flags. PerformAction resets both to false at the start of every "o"
    /// element, so no value carries over from the previous object.
    /// </summary>
    protected bool _IsFileChanged;
    protected bool _IsPartChanged;

    /// <summary>
    /// Pairs a mapped PDM attribute name with the PDM type it belongs to. PerformAction uses these
    /// pairs as the keys and set members of the standard-attribute map it builds from the session
    /// configuration.
    /// </summary>
    private class AttributeSyncData
    {
      public string AttributeName;
      public string ReferenceType;

      public AttributeSyncData(string Name, string Type)
      {
        AttributeName = Name;
        ReferenceType = Type;
      }

      // for .Contains()
      public override bool Equals(object obj)
      {
        AttributeSyncData AttributeSyncDataObj = obj as AttributeSyncData;
        if (AttributeSyncDataObj == null) return false;
        // Equality here, and the hash code below, look only at AttributeName. Two entries with the
        // same name but different reference types therefore count as equal: a HashSet keeps only
        // the first one, and adding a second equal key to a Dictionary throws.
        return AttributeName == AttributeSyncDataObj.AttributeName;
      }
      public override int GetHashCode()
      {
        // Must agree with Equals. Hashing only the name puts equal entries in the same bucket. A
        // null AttributeName would throw here.
        return AttributeName.GetHashCode();
      }
    }

    public UpdatePdmFileData(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
      : base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
    {
    }

    /// <summary>
    /// Returns the base class's _XmlResponseStringInfoObj; every result is written into the
    /// response element as a side effect. The numbered tt.Log checkpoints mark the stages in the
    /// time trace. An exception thrown before the final unlock loop leaves this method right away,
    /// and relations locked here before that point are then not unlocked by this method.
    /// </summary>
    public override XmlResponseStringInfo PerformAction()
    {
      using (TimeTrace tt = new TimeTrace("UpdatePdmFileData.PerformAction", _PdmSessionInfoObj, true))
      {
        _Log.WriteLine("UpdatePdmFileData.PerformAction", true);

        // list of locked items to unlock at the end of this method
        List<Item> LockedItems = new List<Item>();

        //
        // Execute the custom server method defined by 'CustomSyncMethodName' 
        // to sync the complete hierarchy below the main CAD item.
        //
        ObjectUpdateUtil ObjectUpdateUtilObj = new ObjectUpdateUtil();
        string UpdateInformation;
        // Reads the custom sync configuration for this request. UpdateInformation comes back as a
        // message-type string that decides below how a failure of the custom sync is reported.
        List<CustomSyncInfoData> CustomSyncInfoDataList = ObjectUpdateUtilObj.GetCustomSyncInfoList(_PdmSessionInfoObj, _Log, _RequestFunctionElement, out UpdateInformation);
        _Log.WriteLine("UpdatePdmFileData.PerformAction -> information:'" + GetUpdateInformation() + "', CustomSyncInfoDataList.Count:'" + CustomSyncInfoDataList.Count + "', MessageTypeStr:'" + UpdateInformation + "'", true);

        // special switch for (part) family instance synchronization in NX
        string MultishapeSpecialPermissionUpdate = _RequestFunctionElement.GetAttribute("MultishapeSpecialPermissionUpdate");
        // Only the exact string "true" sets the session attribute. Any other value, including
        // "TRUE", leaves whatever the session already holds.
        if (!_ArasUtilObj.IsNullOrEmpty(MultishapeSpecialPermissionUpdate) && MultishapeSpecialPermissionUpdate == "true")
        {
          _PdmSessionInfoObj.SetSessionAttribute("MultishapeSpecialPermissionUpdate", "true");
        }

        // Time-trace checkpoint. The labels "1" to "11" mark the stages of this method in the
        // trace output.
        tt.Log("1");

        // The custom sync runs first, before any item of the request is read, so the getItemById
        // calls further down see whatever it changed.
        if (CustomSyncInfoDataList.Count > 0)
        {
          try
          {
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
            PdmNodeUtilObj.ProcessCustomSyncInfoList(_Innovator, _PdmSessionInfoObj, _Log, CustomSyncInfoDataList);
          }
          catch (Exception ex)
          {
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> caught error:'" + ex.Message + "'", true);
            _Log.WriteLine(ex.StackTrace, true);
            // if ok the exception can be ignored
            // else throw further
            if (!UpdateInformation.Equals("ignore"))
            {
              if (UpdateInformation.Equals("information"))
              {
                AddMessageToUser(ex.Message, MessageType.Information);
              }
              else if (UpdateInformation.Equals("warning"))
              {
                AddMessageToUser(ex.Message, MessageType.Warning);
              }
              else
              {
                AddMessageToUser(ex.Message, MessageType.Error);
                // A plain throw keeps the original exception and its stack trace for the caller.
                throw;
              }
            }
          }
        }

        tt.Log("2");

        //
        // If we are in Pro/E if a file gets overwritten ("Versioning" = "No") 
        // the files of the super-seded object get orphaned: 
        // The orphaned files get deleted after the actual file has finished 
        // uploading in 'UpdatePdmFileDataResponse.Action_GetFileUploadLocationResponse()'.
        //
        if (_PdmSessionInfoObj.DeleteOrphanFilesAtUpdate())
        {
          // The file list is taken unchanged from the request's filesToDelete node and passed as
          // one string to CommonUtil.DeleteFiles.
          string FilesToDeleteStr = _XmlUtilObj.GetNodeValueByXPath(_RequestFunctionElement, "filesToDelete");
          _Log.WriteLine("UpdatePdmFileData.PerformAction -> FilesToDeleteStr:[" + FilesToDeleteStr + "]", true);
          if (!_ArasUtilObj.IsNullOrEmpty(FilesToDeleteStr))
          {
            try
            {
              // When an identity name is configured for deleting related files, the deletion runs
              // with that identity granted for the duration of the call. An empty name deletes
              // with the current rights.
              string relatedFilesAs = _PdmSessionInfoObj.DeleteRelatedFilesAs();
              _Log.WriteLine("UpdatePdmFileData.PerformAction -> deleting related files as '" + relatedFilesAs + "'", true);
              if (_ArasUtilObj.IsNullOrEmpty(relatedFilesAs))
              {
                CommonUtil.DeleteFiles(_Innovator, _Log, FilesToDeleteStr);
              }
              else
              {
                Aras.Server.Security.Identity identity = Aras.Server.Security.Identity.GetByName(relatedFilesAs);
                bool granted = _ArasUtilObj.GrantIdentity(_Innovator, identity);
                try
                {
                  CommonUtil.DeleteFiles(_Innovator, _Log, FilesToDeleteStr);
                }
                finally
                {
                  // The revoke is paired with a GrantIdentity call here that returned true, so
                  // nothing is revoked unless this method granted it. The finally block revokes
                  // even when DeleteFiles throws.
                  if (granted)
                  {
                    _ArasUtilObj.RevokeIdentity(_Innovator, identity);
                  }
                }

              }
            }
            catch (Exception ex)
            {
              // A failed deletion becomes a warning to the user, and the rest of the request is
              // still processed.
              _Log.WriteLine("UpdatePdmFileData.PerformAction -> could not delete files [" + FilesToDeleteStr + "] (" + ex.Message + ").", true);
              _Log.WriteLine(ex.StackTrace, true);
              AddMessageToUser("Could not remove overwritten files (" + ex.Message + "). Please contact your administrator", MessageType.Warning);
            }
          }
        }

        tt.Log("3");

        //
        // Retrieve and store setting of "Freigabewirksamkeit für Funktion", "AT Änderungsgrund" etc...
        //
        if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
        {
          // Reads the flexible item settings from the whole request element once, before any
          // object is processed. The same method is called again later with the updated PdmObject
          // list and once for each refreshed object.
          _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData", _RequestFunctionElement);
          tt.Log("after RetrieveAndSaveFlexibleItemInfo");
        }

        //
        // Process the input request
        //
        IDictionary<string, ObjToBeUpdated> PartObjsToBeUpdated = new Dictionary<string, ObjToBeUpdated>();
        // These three maps collect work keyed by item id. PrepareAttributeUpdate and
        // ObjectUpdateUtil.UpdateObjSet fill the part and file maps with pending attribute values,
        // and UpdatePdmObjectProperties adds one refresh entry per processed object. Because they
        // are keyed by id, each item has at most one entry per map.
        IDictionary<string, ObjToBeUpdated> FileObjsToBeUpdated = new Dictionary<string, ObjToBeUpdated>();
        IDictionary<string, ObjToBeRefreshed> ObjsToBeRefreshed = new Dictionary<string, ObjToBeRefreshed>();

        // Filled only when the performance configuration is on. The first map lists the ids per
        // main class for one set-based query. The second keeps every request element that named an
        // id, so duplicates of an id are all applied to the single loaded item.
        Dictionary<string, IList<string>> ClassNamesAndIdLists = new Dictionary<string, IList<string>>();
        Dictionary<string, List<XmlElement>> IdsAndXmlElements = new Dictionary<string, List<XmlElement>>();

        // Chooses between loading each object with its own getItemById call inside the loop and
        // one batched query for all objects after the loop.
        bool UsePerformanceUpdateConfig = _PdmSessionInfoObj.UsePerformanceUpdateConfig();

        // One pass per "o" element. In the performance path this pass only groups the ids, and the
        // property work happens after the batched query.
        foreach (XmlElement PdmObjXmlElement in _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "o"))
        {
          // reset variables 
          _IsFileChanged = false;
          _IsPartChanged = false;

          // get input data
          ObjectInputData PdmObjInputData = new ObjectInputData(PdmObjXmlElement);
          // The class sent by the client can be a sub class. GetPdmMainClass maps it to the item
          // type used for the lookup, while the raw class is still passed on as ClassFromCad.
          string PdmObjClass = PdmObjInputData.Class;
          string PdmMainClass = _PdmNodeUtilObj.GetPdmMainClass(PdmObjClass);
          string PdmObjId = PdmObjInputData.Obid;

          // checks
          _ArasUtilObj.CheckForNull(PdmObjId);

          // Direct path. A missing item fails CheckItem with the type in its message, and the
          // properties are applied right away in request order.
          if (!UsePerformanceUpdateConfig)
          {
            Item PdmObjectItem = _Innovator.getItemById(PdmMainClass, PdmObjId);
            _ArasUtilObj.CheckItem(PdmObjectItem, "Object of type '" + PdmMainClass + "' does not exist.");

            string AttributeMappingGroup = "";
            // The attribute mapping group is read from the item itself, so different items of one
            // type can use different user-defined mappings.
            AttributeMappingGroup = PdmObjectItem.getProperty(_PdmSessionInfoObj.AttributeMappingGroup(), "");
            UpdatePdmObjectProperties(
                  PdmObjectItem
                , PdmObjXmlElement
                , PdmObjInputData
                , ref PartObjsToBeUpdated
                , ref FileObjsToBeUpdated
                , ref ObjsToBeRefreshed
                , AttributeMappingGroup
                );
            tt.Log("3.1 - after UpdatePdmObjectProperties");
          }
          else
          {

            // Groups the elements by id. One id may appear several times, and its elements are
            // kept in request order.
            if (!IdsAndXmlElements.ContainsKey(PdmObjId))
            {
              IdsAndXmlElements.Add(PdmObjId, new List<XmlElement>());
            }

            IdsAndXmlElements[PdmObjId].Add(PdmObjXmlElement);

            // Ids are added per element, so an id named twice is listed twice for its class.
            if (ClassNamesAndIdLists.ContainsKey(PdmMainClass))
            {
              ClassNamesAndIdLists[PdmMainClass].Add(PdmObjId);
            }
            else
            {
              IList<string> IdList = new List<string>();
              IdList.Add(PdmObjId);
              ClassNamesAndIdLists.Add(PdmMainClass, IdList);
            }
          }
        }

        tt.Log("4");

        // A request with no "o" elements skips the batched query entirely.
        if (UsePerformanceUpdateConfig && ClassNamesAndIdLists.Count > 0)
        {
          Item MultipleItemTypesSetBased = _ArasUtilObj.GetMultipleItemTypesSetBasedById(_Innovator, ClassNamesAndIdLists);
          // One query returns the items of all classes. Its error state is checked once before the
          // items are walked.
          _ArasUtilObj.CheckItem(MultipleItemTypesSetBased, MultipleItemTypesSetBased.getErrorDetail());

          for (int i = 0; i < MultipleItemTypesSetBased.getItemCount(); i++)
          {
            Item PdmObjectItem = MultipleItemTypesSetBased.getItemByIndex(i);
            _ArasUtilObj.CheckItem(PdmObjectItem, PdmObjectItem.getErrorDetail());

            string AttributeMappingGroup = PdmObjectItem.getProperty(_PdmSessionInfoObj.AttributeMappingGroup(), "");

            string PdmObjectType = PdmObjectItem.getType();
            string PdmObjectId = PdmObjectItem.getID();
            // Every returned item must belong to an id from the request. An id the grouping never
            // saw is a hard error.
            if (!IdsAndXmlElements.ContainsKey(PdmObjectId))
            {
              throw new PwbException("UpdatePdmFileData.PerformAction -> Object of type '" + PdmObjectType + "', id '" + PdmObjectId + "' not found", "");
            }

            int SameObjectCount = 0;
            // Each request element for this id is applied to the same item object, in request
            // order. SameObjectCount only numbers the elements for the log, e.g. "(2/3)" for the
            // second of three.
            foreach (XmlElement PdmObjXmlElement in IdsAndXmlElements[PdmObjectId])
            {
              ObjectInputData PdmObjInputData = new ObjectInputData(PdmObjXmlElement);
              _Log.WriteLine("UpdatePdmFileData.PerformAction -> XML entry (" + (++SameObjectCount) + "/" + IdsAndXmlElements[PdmObjectId].Count + ") of item '" + PdmObjectId + "': '" + PdmObjXmlElement.OuterXml + "'", true);
              UpdatePdmObjectProperties(
                    PdmObjectItem
                  , PdmObjXmlElement
                  , PdmObjInputData
                  , ref PartObjsToBeUpdated
                  , ref FileObjsToBeUpdated
                  , ref ObjsToBeRefreshed
                  , AttributeMappingGroup
                  );              
            }

            tt.Log("4.0.1 - after UpdatePdmObjectProperties");
          }

          tt.Log("4.1 - after all UpdatePdmObjectProperties");
          // After all properties are applied, the latest generations of each class's id set are
          // fetched, with one call per main class.
          foreach (KeyValuePair<string, IList<string>> ClassNameAndIdList in ClassNamesAndIdLists)
          {
            _ArasUtilObj.GetLatestGenerationsOfObjSet(_Innovator, ClassNameAndIdList.Value, ClassNameAndIdList.Key);
          }
          tt.Log("4.2 - after all GetLatestGenerationsOfObjSet");

        }

        tt.Log("5");

        //
        // Update the attributes of the objects identified in the request
        //
        IList<PdmObject> CurrentPdmObjs = new List<PdmObject>();
        // Files are updated before parts. Each call also removes the updated ids from
        // ObjsToBeRefreshed, so these objects are answered from CurrentPdmObjs below and are not
        // refreshed a second time.
        UpdatePdmObjAttributes(FileObjsToBeUpdated, ref ObjsToBeRefreshed, ref CurrentPdmObjs);
        tt.Log("6 - after UpdatePdmObjAttributes for CADs");
        UpdatePdmObjAttributes(PartObjsToBeUpdated, ref ObjsToBeRefreshed, ref CurrentPdmObjs);
        tt.Log("7 - after UpdatePdmObjAttributes for Parts");

        _Log.WriteLine("UpdatePdmFileData.PerformAction -> after 'UpdatePdmObjAttributes':", true);

        //
        // Retrieve and store setting of "Freigabewirksamkeit für Funktion", "AT Änderungsgrund" etc...
        //
        _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData", CurrentPdmObjs);
        //
        // create XML response elements
        //
        foreach (PdmObject p in CurrentPdmObjs)
        {
          // One response element per updated object. Objects whose update failed were never added
          // to CurrentPdmObjs and get only their error message.
          _Log.WriteLine("UpdatePdmFileData.PerformAction -> getting XML element of '" + p.GetIdentifyingName(true) + "':", true);
          _ResponseFactory.GetXmlElement(p, ref _ResponseFunctionXmlElement);
        }

        tt.Log("8");

        //
        // Synchronize standard attributes
        // NOTE: we do not use "_ResponseFunctionXmlElement" here!
        //
        Dictionary<AttributeSyncData, HashSet<AttributeSyncData>> ChangedAttrNames = new Dictionary<AttributeSyncData, HashSet<AttributeSyncData>>();
        // Builds the standard-attribute map from the configuration. The session attribute named by
        // StandardAttrNames lists CAD attribute names separated by commas. Each of those names is
        // itself a session attribute whose comma-separated values are mapping strings.
        string StandardAttrNames = _PdmSessionInfoObj.GetStandardAttributeNames();
        if (_PdmSessionInfoObj.SessionInfoContainsAttr(StandardAttrNames))
        {
          // A CAD name that has no session attribute of its own is skipped.
          foreach (string ExpectedCadAttrName in _PdmSessionInfoObj.GetSessionInfoAttribute(StandardAttrNames).Split(','))
          {
            if (_PdmSessionInfoObj.SessionInfoContainsAttr(ExpectedCadAttrName))
            {
              AttributeSyncData ChangedObjAttr = null;
              HashSet<AttributeSyncData> ModifierAttrs = new HashSet<AttributeSyncData>();

              foreach (string CurrStdAttrValue in _PdmSessionInfoObj.GetSessionInfoAttribute(ExpectedCadAttrName).Split(','))
              {
                // Each mapping value yields the Innovator attribute name, the referenced PDM type
                // and the update direction through the session helpers.
                string ExpectedInnovatorName = _PdmSessionInfoObj.GetMappedAttrNameFromValue(CurrStdAttrValue);

                string ExpectedPdmType = _PdmSessionInfoObj.GetReferencedTypeFromValue(CurrStdAttrValue);
                // UpdateDirection can be "PdmToCad" or "CadToPdm", empty defaults to "CadToPdm" for downwards compatibility
                string UpdateDirection = _PdmSessionInfoObj.GetAttrUpdateDirectionFromValue(CurrStdAttrValue);

                // An empty direction is handled like "PdmToCad" here: that attribute becomes the
                // source whose value is copied. Every other direction makes the attribute a
                // modifier that receives the value. Example: values A (PdmToCad) and B (CadToPdm)
                // produce the entry A -> {B}.
                if (UpdateDirection == "" || UpdateDirection == "PdmToCad")
                {
                  // Only one source per CAD attribute is allowed. With the uniqueness check
                  // disabled, a later source replaces the earlier one instead of throwing.
                  if (ChangedObjAttr == null || _PdmSessionInfoObj.DisableUniqueStdAttributeCheck())
                  {
                    ChangedObjAttr = new AttributeSyncData(ExpectedInnovatorName, ExpectedPdmType);
                  }
                  else
                  {
                    throw new PwbException("UpdatePdmFileData.PerformAction -> There are multiple PDM standard attributes that change '" + ExpectedCadAttrName + "' CAD property", "");
                  }
                }
                else
                {
                  ModifierAttrs.Add(new AttributeSyncData(ExpectedInnovatorName, ExpectedPdmType));
                }
              }
              // An entry is stored only when it has a source and at least one modifier; otherwise
              // there is nothing to copy.
              if (ChangedObjAttr != null && ModifierAttrs.Count > 0)
              {
                ChangedAttrNames.Add(ChangedObjAttr, ModifierAttrs);
              }
            }
          }
        }

        tt.Log("9");

        //
        // Refresh objects if necessary
        //
        foreach (string PdmObjId in ObjsToBeRefreshed.Keys)
        {
          // The entries left here are objects that got properties but no attribute update, because
          // UpdatePdmObjAttributes removed the updated ones.
          ObjToBeRefreshed ObjToBeRefreshed = ObjsToBeRefreshed[PdmObjId];
          string ClassFromCad = ObjToBeRefreshed.ClassFromCad;
          Item ItemToBeRefreshed = ObjToBeRefreshed.ItemToBeRefreshed;
          string ItemToBeRefreshedId = ItemToBeRefreshed.getID();
          // First decision on which generation to answer with; ReturnNewestGenerationOfItem holds
          // the per-type rules.
          bool UseNewestGenerationOfItem = ReturnNewestGenerationOfItem(ClassFromCad);

          // In case of cad update the "Versioning" field of the request decides
          // whether the newest generation of the item is used
          List<XmlElement> XmlNodesFromOrigRequest;
          // During an update the request's "Versioning" flag can still switch on the
          // newest-generation lookup. The request elements come from IdsAndXmlElements, which is
          // filled only in the performance path, so in the direct path this step never applies.
          if (!UseNewestGenerationOfItem && IsCalledDuringUpdate() && IdsAndXmlElements.TryGetValue(ItemToBeRefreshedId, out XmlNodesFromOrigRequest))
          {
            // Only the first request element of a repeated id is consulted. The last matching
            // "Versioning" element under its "d" children wins, and a value that cannot be parsed
            // counts as false.
            XmlElement XmlNodeFromOrigRequest = XmlNodesFromOrigRequest[0];
            foreach (XmlElement VersioningXmlElem in _XmlUtilObj.GetChildXmlElements(XmlNodeFromOrigRequest, new List<string>() { "d", "a" }, "name", "Versioning"))
            {
              UseNewestGenerationOfItem = _ArasUtilObj.ParseBoolean(VersioningXmlElem.InnerText, false);
            }
          }

          Item CurrentItem = null;
          // NOTE: This cannot replace cad version during upload!
          if (UseNewestGenerationOfItem)
          {
            string GetNewestGenerationOfItemAmlString;
            // Looks up the newest generation of the item; the returned AML string is used only for
            // the log.
            CurrentItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, ItemToBeRefreshed, out GetNewestGenerationOfItemAmlString, true, null);
            // A different id means a new generation was created, and the user is told its item
            // number.
            if (CurrentItem != null && ItemToBeRefreshed != null
              && !ItemToBeRefreshed.getProperty("id").Equals(CurrentItem.getProperty("id"))
              )
            {
              AddMessageToUser("A new generation was created for object " + CurrentItem.getProperty("item_number"));
            }
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> _ArasUtilObj.GetNewestGenerationOfItem AmlString:", true);
            _Log.WriteLine(GetNewestGenerationOfItemAmlString, true);
          }
          else
          {
            // NOTE: This can also replace cad version during upload!
            CurrentItem = ItemToBeRefreshed;
          }

          // If the newest-generation lookup returns nothing, the item from the request is used
          // instead, so a PdmObject is always built.
          if (CurrentItem == null)
          {
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> CurrentItem == null", true);
            CurrentItem = ItemToBeRefreshed;
          }

          // From here on the answer is built from CurrentItem. When it is a newer generation than
          // the requested item, the block below decides between superseding the old one and
          // keeping it apart as a separate revision.
          PdmObject CurrentCadPdmObjectWithAtt = new PdmObject(_Innovator, GetSessionInfo(), ref CurrentItem, ref _Log);
          // supersede old generation
          if (CurrentItem.getID() != ItemToBeRefreshedId)
          {
            // Hide the next generation in the MultiShapeView window dialog
            if (this.GetUpdateInformation() == "RefreshClientSessionAfterFileUpload")
            {
              // In this phase the requested id is always marked as superseded, without the
              // revision check of the other branch.
              _Log.WriteLine("UpdatePdmFileData.PerformAction -> 'RefreshClientSessionAfterFileUpload' and '" + CurrentItem.getID() + "' != '" + ItemToBeRefreshedId + "' -> superseding", true);
              CurrentCadPdmObjectWithAtt.PwbSupersedes = ItemToBeRefreshedId;
            }
            else
            {
              string RevAttrName = _PdmSessionInfoObj.RevisionAttribute();
              //We dont want to supersede existing cad instance if Revision of the instance
              //is different. Instead we want to create a "delta" in this case.
              _Log.WriteLine("UpdatePdmFileData.PerformAction -> RevAttrName:'" + RevAttrName + "'", true);
              // A changed revision keeps the old item only in the final update after file upload.
              // The response then describes the requested item and carries the newer item's id in
              // CreatedNewRevision. In every other case the old generation is superseded. The
              // string comparison treats two missing revisions as equal.
              if (
                     CurrentCadPdmObjectWithAtt.InternalItem.getProperty(RevAttrName) != ItemToBeRefreshed.getProperty(RevAttrName)
                  && IsLastUpdate()
                  )
              {
                _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + CurrentItem.getID() + "' != '" + ItemToBeRefreshedId + "' -> not superseding (different revisions).", true);
                // Rebuilds the response object from the requested item, replacing the one built
                // from the newer generation.
                CurrentCadPdmObjectWithAtt = new PdmObject(_Innovator, GetSessionInfo(), ref ItemToBeRefreshed, ref _Log);
                CurrentCadPdmObjectWithAtt.CreatedNewRevision = CurrentItem.getID();
                // Tell PdmObject that we are uploading data
                // with ItemToBeRefreshed not CurrentItem.
                // Necessary in order to avoid "GUI BOM" when
                // editing cad item with higher revision level.
                CurrentCadPdmObjectWithAtt.CreateNewVersion = false;

                // The display name is built from the session's CAD file type and part number
                // attributes and is used only in the message text.
                string currentItemDisplayName = _ArasUtilObj.GetDisplayName(CurrentItem
                 , GetSessionInfo().GetCadFileType()
                 , GetSessionInfo().GetBomPartNumberAttr()
                 , GetSessionInfo().GetCadFilePartNumberAttr()
                 );
                string addMessage = "A new revision of the item '" + currentItemDisplayName + "' exists. ";
                // The hint to re-expand is left out when multishape special permissions are
                // configured.
                if (!_PdmSessionInfoObj.MultishapeSpecialPermissions())
                {
                  addMessage += "In case it is an update action please re-expand/re-load the current structure.";
                }
                AddMessageToUser(addMessage);

              }
              else
              {
                _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + CurrentItem.getID() + "' != '" + ItemToBeRefreshedId + "' -> superseding", true);
                CurrentCadPdmObjectWithAtt.PwbSupersedes = ItemToBeRefreshedId;
              }
            }
          }
          // The refresh entry's version flag is applied last, so it overrides any value set in the
          // branches above.
          CurrentCadPdmObjectWithAtt.CreateNewVersion = ObjToBeRefreshed.CreateNewVersion;

          // Standard parts only trigger a notice during an update phase; the update itself is not
          // stopped.
          if (CurrentCadPdmObjectWithAtt.IsStandardPart() && IsCalledDuringUpdate())
          {
            AddMessageToUser("Updated a standard part file.");
          }

          //
          // Synchronize the standard attributes between the object and its part or file
          //
          string RefTypeOfCurrentObj = CurrentCadPdmObjectWithAtt.GetPdmMainClass();
          // The type of a part or CAD document is translated into the reference-type spelling used
          // in attribute mappings, so it can be compared with AttributeSyncData.ReferenceType.
          // Other types are compared as they are.
          if (_PdmSessionInfoObj.IsPart(CurrentCadPdmObjectWithAtt.GetPdmMainClass())
            || _PdmSessionInfoObj.IsCadDoc(CurrentCadPdmObjectWithAtt.GetPdmMainClass()))
          {
            RefTypeOfCurrentObj = _PdmSessionInfoObj.TransformAttrMappingPdmItemString(CurrentCadPdmObjectWithAtt.GetPdmMainClass());
          }

          // Copies each source attribute's value to its modifier attributes, but only for entries
          // whose source type matches the current object.
          foreach (KeyValuePair<AttributeSyncData, HashSet<AttributeSyncData>> ChangedAttr in ChangedAttrNames)
          {
            string RefTypeOfChangedObj = ChangedAttr.Key.ReferenceType;
            if (RefTypeOfChangedObj != RefTypeOfCurrentObj)
            {
              continue;
            }

            string ChangedAttrName = ChangedAttr.Key.AttributeName;
            // The value to spread is the source attribute as it is stored on this object after all
            // updates of this run.
            string AttrValueOfChangedObj = CurrentCadPdmObjectWithAtt.InternalItem.getProperty(ChangedAttrName);
            PdmObject ModifierObj = null;

            foreach (AttributeSyncData ModifierAttr in ChangedAttr.Value)
            {
              string ModifierRefType = ModifierAttr.ReferenceType;
              string ModifierAttrName = ModifierAttr.AttributeName;
              // A modifier on another type lives on the counterpart object: the CAD file for a
              // part, the part for anything else.
              if (ModifierRefType != RefTypeOfChangedObj)
              {
                _Log.WriteLine("UpdatePdmFileData.PerformAction -> RefTypeOfChangedObj != ModifierRefType ('" + ModifierRefType + "' != '" + RefTypeOfChangedObj + "')", true);
                // The counterpart is loaded once per entry and reused for the entry's other
                // modifiers.
                if (ModifierObj == null)
                {
                  Item ModifierItem = null;
                  if (_PdmSessionInfoObj.IsPart(CurrentCadPdmObjectWithAtt.GetPdmMainClass()))
                  {
                    ModifierItem = CurrentCadPdmObjectWithAtt.GetFileItemOfPart();
                  }
                  else
                  {
                    ModifierItem = CurrentCadPdmObjectWithAtt.GetPartItemOfFile(true);
                  }
                  if (ModifierItem == null || ModifierItem.isError())
                  {
                    // Without a counterpart this modifier is skipped. ModifierObj stays null, so
                    // the next modifier tries to load it again.
                    continue;
                  }
                  ModifierObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ModifierItem, ref _Log);
                }

                string ModifierAttrValue = ModifierObj.InternalItem.getProperty(ModifierAttrName);
                // String inequality compares values, so only a real difference triggers an update.
                if (ModifierAttrValue != AttrValueOfChangedObj)
                {
                  _Log.WriteLine("UpdatePdmFileData.PerformAction -> AttrValueOfChangedObj != ModifierAttrValue ('" + ModifierAttrValue + "' -> '" + AttrValueOfChangedObj + "')", true);
                  // A counterpart that the user has not locked is only logged, never changed.
                  // Updates are made without versioning.
                  if (ModifierObj.IsLockedByUser())
                  {
                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + ModifierObj.GetIdentifyingName() + "' is claimed by the user, updating the attributes.", true);
                    IDictionary<string, string> ModifierUpdAttrs = new Dictionary<string, string>();
                    ModifierUpdAttrs.Add(ModifierAttrName, AttrValueOfChangedObj);
                    Item ModifierUpdateResult = null;
                    ModifierObj.UpdateAttributes(ModifierUpdAttrs, out ModifierUpdateResult, ArasUtil.Versioning.False, true, false);
                  }
                  else
                  {
                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> '" + ModifierObj.GetIdentifyingName() + "' is not claimed by the user, not updating the attributes.", true);
                  }
                }
              }
              else if (CurrentCadPdmObjectWithAtt.InternalItem.getProperty(ModifierAttrName) != AttrValueOfChangedObj)
              {
                // A modifier on the same type is written directly to the current object, without a
                // lock check.
                IDictionary<string, string> SameObjUpdAttrs = new Dictionary<string, string>();
                SameObjUpdAttrs.Add(ModifierAttrName, AttrValueOfChangedObj);
                Item SameObjUpdateResult = null;
                CurrentCadPdmObjectWithAtt.UpdateAttributes(SameObjUpdAttrs, out SameObjUpdateResult, ArasUtil.Versioning.False, true, false);
              }
            }
          }

          // synchronize multiple instances of objects
          IList<PdmObject> pdmObjList = new List<PdmObject>();
          // Flexible item info is saved again for this one object after its standard attributes
          // were synchronized.
          pdmObjList.Add(CurrentCadPdmObjectWithAtt);
          _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData", pdmObjList);

          // Refresh requests outside the BOM part structure, whose expand method is not level One,
          // get the response variant that carries newest-version information.
          if (IsRefresh() 
            && !GetSessionInfo().UseBomPartStructure()
            && GetSessionInfo().UsePerformanceExpandMethod() != PerformanceExpandMethodLevel.One)
          {
            _ResponseFactory.GetXmlElement(CurrentCadPdmObjectWithAtt, GetSessionInfo().UseShowNewestVersionInfo(), ref _ResponseFunctionXmlElement);
          }
          else
          {
            _ResponseFactory.GetXmlElement(CurrentCadPdmObjectWithAtt, ref _ResponseFunctionXmlElement);
          }
        }

        tt.Log("10");

        //
        // Process new relations (Add DesignTableRelations...)
        //
        Dictionary<string, Dictionary<string, Item>> ExternFilesAlreadyExist = new Dictionary<string, Dictionary<string, Item>>();
        // These two maps are created once and passed to every UpdateMultiQuantityInstanceRel call
        // of this request, so whatever that method records in them is visible when it handles
        // later relations.
        Dictionary<string, Dictionary<string, Item>> ExternFilesToCreate = new Dictionary<string, Dictionary<string, Item>>();

        // Relations are handled after all objects, so they see the objects as already updated
        // above.
        foreach(XmlElement PdmRelXmlElement in _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "r"))
        {
          // Class and OBID come from "a" children; the class is reduced to its main class, like
          // the object classes.
          string PdmRelClass = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, "a[@name=\"Class\"]");
          PdmRelClass = _PdmNodeUtilObj.GetPdmMainClass(PdmRelClass);
          string PdmRelId = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, "a[@name=\"OBID\"]");
          string PwbExpandedInConfigParentObjCtx = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, "a[@name=\"PwbExpandedInConfigContext\"]");
          if(!_ArasUtilObj.IsNullOrEmpty(PwbExpandedInConfigParentObjCtx))
          {
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> ExpandedInConfigurationContext:'" + PwbExpandedInConfigParentObjCtx + "'", true);
          }

          // 
          // Update the BOM item (Aras standard BOM structure: only 
          // quantity and find_num update allowed)
          // NOTE: The update of additional PDM product structure info is done in
          //       'AccumulateCustomAVBomActionInfo'
          //
          if ((GetSessionInfo().UseBomPartStructure() && PdmRelClass == GetSessionInfo().GetArasBomPartStructMainClass())
            || (GetSessionInfo().UseCadInstance() && PdmRelClass == GetSessionInfo().GetCadDocStructMainClass())
          )
          {
            //
            // NOTE: this is for NX (and "CDI" info from Creo
            // - multi-quantity instance relations for cad docs
            // - InstanceInfo for the relation for BOMs
            string PdmRelIdDependent = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, "a[@name=\"PwbRelationKey\"]");
            string PdmInstanceId = "";
            if (!_ArasUtilObj.IsNullOrEmpty(PdmRelIdDependent))
            {
              PdmInstanceId = PdmRelId;
              PdmRelId = PdmRelIdDependent;
            }
            string PwbInstanceName = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, "a[@name=\"PwbInstanceName\"]");

            // Relations on this path must exist; a missing id fails CheckItem with both type and
            // id in the message.
            Item RelItem = _Innovator.getItemById(PdmRelClass, PdmRelId);
            _ArasUtilObj.CheckItem(RelItem, "Object of type '" + PdmRelClass + "' with ID '" + PdmRelId + "' does not exist.");
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> PdmRelClass:'" + PdmRelClass + "' / PdmRelId:'" + PdmRelId + "' / PdmInstanceId:'" + PdmInstanceId + "' / PwbInstanceName:'" + PwbInstanceName + "'", true);

            // The relation is built with only id, generation and is_current selected, and all
            // following updates use its latest generation.
            PdmRelation UpdatablePdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, RelItem, true, ref _Log, "id,generation,is_current", "id,generation,is_current");
            PdmRelation CurrentPdmRel = UpdatablePdmRel.GetLatestRelation();
            tt.Log("10.1 - MultyQty");

            // The configuration context from the request, which may be empty, is stored on the
            // latest relation.
            CurrentPdmRel.ExpandedInConfigurationContext = PwbExpandedInConfigParentObjCtx;

            //
            // instance info
            //
            string PwbInstInfo = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo().GetInstanceNamePwbInfoAttr() + "\"]");

            //
            // Store "CDI(n)" information in "PwbData(n)" of the relation
            // This is needed for Legacy Drawing picture generation.
            //
            if (_PdmSessionInfoObj.PwbNxUseLegacyMatrixTrafos())
            {
              // With legacy matrix transformations, the relation's PwbData version attribute is
              // synchronized from the request first.
              UpdateRelAttrVal(PdmRelXmlElement, PdmRelClass, PdmRelId, CurrentPdmRel, _PdmSessionInfoObj.GetPwbDataVersionAttr());
            }

            // for non-drawing relations: PwbInstInfo is null => skip
            // this is the default execution path for Creo multi-qty instances in BOM and normal CAD structures
            if (!_ArasUtilObj.IsNullOrEmpty(PwbInstInfo))
            {
              // Assembly drawing path. The relation is locked when nobody holds a lock and kept in
              // LockedItems so it is released at the end. A failed lock is only logged, and the
              // update still runs.
              Item OriginalPdmInternalItem = CurrentPdmRel.InternalItem;
              if (OriginalPdmInternalItem.getLockStatus() == 0)
              {
                _Log.WriteLine("UpdatePdmFileData.PerformAction -> relation is not locked, locking it.", true);
                Item LockItem = OriginalPdmInternalItem.lockItem();
                if (LockItem == null || LockItem.isError())
                {
                  _Log.WriteLine("UpdatePdmFileData.PerformAction -> error at locking relation", true);
                }
                else
                {
                  LockedItems.Add(LockItem);
                }
              }
              // original instance names
              string PwbOrigInstDesc = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo().GetInstDescrNamePwbInfoAttr() + "\"]");
              string PwbInstActivatePropName = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo().GetInstActivateNamePwbInfoAttr() + "\"]");
              tt.Log("10.1.1 - before UpdateMultiQuantityInstanceRel(1) - MultyQty");
              
              // The instance info string is passed as the instance name, with no matrix.
              UpdateMultiQuantityInstanceRel(PwbInstInfo
                                             , string.Empty
                                             , PwbOrigInstDesc
                                             , ref CurrentPdmRel
                                             , null
                                             , PwbInstActivatePropName
                                             , ExternFilesToCreate
                                             , ExternFilesAlreadyExist
                                             , "", "");
              tt.Log("10.1.1 - after UpdateMultiQuantityInstanceRel(1) - MultyQty");
            }
            else
            {
              // Not an assembly drawing relation => cad instance overlay data
              // cad instance overlay data (NX overlays)
              string MatrixTagPath = GetSessionInfo().GetMatrixTag();
              // Instance transformation path. Each of the 16 matrix cells, 11 to 44, is read from
              // its own attribute, and every cell value is a braced list with one entry per
              // instance.
              string MatrixAttrName = GetSessionInfo().GetMatrixAttrName();
              string[] CdiElems11 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "11\"]"));
              string[] CdiElems12 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "12\"]"));
              string[] CdiElems13 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "13\"]"));
              string[] CdiElems14 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "14\"]"));

              string[] CdiElems21 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "21\"]"));
              string[] CdiElems22 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "22\"]"));
              string[] CdiElems23 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "23\"]"));
              string[] CdiElems24 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "24\"]"));

              string[] CdiElems31 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "31\"]"));
              string[] CdiElems32 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "32\"]"));
              string[] CdiElems33 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "33\"]"));
              string[] CdiElems34 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "34\"]"));

              string[] CdiElems41 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "41\"]"));
              string[] CdiElems42 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "42\"]"));
              string[] CdiElems43 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "43\"]"));
              string[] CdiElems44 = StringToList(_XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "44\"]"));
          
              // cad instance info
              string[] CadInstanceNames;
              string[] CadNewInstanceNames;
              // The instance names give the number of instances, and every cell list must match
              // it.
              GetInstanceNames(PdmRelXmlElement, PdmInstanceId, PwbInstanceName, 
                CurrentPdmRel, out CadInstanceNames, out CadNewInstanceNames);

              //
              // check the lengths of the instance informations
              //
              if (CdiElems11.Length != CdiElems12.Length
                  || CdiElems12.Length != CdiElems13.Length
                  || CdiElems13.Length != CdiElems14.Length
                  || CdiElems14.Length != CdiElems21.Length

                  || CdiElems21.Length != CdiElems22.Length
                  || CdiElems22.Length != CdiElems23.Length
                  || CdiElems23.Length != CdiElems24.Length
                  || CdiElems24.Length != CdiElems31.Length
                  || CdiElems31.Length != CdiElems32.Length
                  || CdiElems32.Length != CdiElems33.Length
                  || CdiElems33.Length != CdiElems34.Length
                  || CdiElems34.Length != CdiElems41.Length
                  || CdiElems41.Length != CdiElems42.Length
                  || CdiElems42.Length != CdiElems43.Length
                  || CdiElems43.Length != CdiElems44.Length
                  || CdiElems44.Length != CadInstanceNames.Length
                )
                {
                // The message lists all 17 lengths in the order checked: the 16 cells, then the
                // name count. For example, sixteen 2s followed by a 1 shows that one name is
                // missing for two matrix entries.
                StringBuilder sb = new StringBuilder(CdiElems11.Length + " ");
                sb.Append(CdiElems12.Length + " ");
                sb.Append(CdiElems13.Length + " ");
                sb.Append(CdiElems14.Length + " ");
                sb.Append(CdiElems21.Length + " ");
                sb.Append(CdiElems22.Length + " ");
                sb.Append(CdiElems23.Length + " ");
                sb.Append(CdiElems24.Length + " ");
                sb.Append(CdiElems31.Length + " ");
                sb.Append(CdiElems32.Length + " ");
                sb.Append(CdiElems33.Length + " ");
                sb.Append(CdiElems34.Length + " ");
                sb.Append(CdiElems41.Length + " ");
                sb.Append(CdiElems42.Length + " ");
                sb.Append(CdiElems43.Length + " ");
                sb.Append(CdiElems44.Length + " ");
                sb.Append(CadInstanceNames.Length.ToString());
                // Any mismatch aborts the whole action before any instance of this relation is
                // written.
                throw new PwbException("UpdatePdmFileData.PerformAction -> lengths of multi-quantity relation instance informations not correct "
                  + "("+PdmRelClass+" / "+PdmRelId+") : (" + sb.ToString() + ") !", "");
              }

              // loop over instanes
              for (int i = 0; i < CadInstanceNames.Length; i++)
              {
                // The matrix for instance i joins the i-th entry of all 16 cells row by row,
                // separated by single spaces. Example with two instances and cell 11 "{1}{0}":
                // instance 0's string starts "1 " and instance 1's starts "0 ".
                string CurrentCadInstanceName = CadInstanceNames[i];
                string CurrentCadNewInstanceName = "";
                // New names exist only when original names were sent; otherwise the new name stays
                // empty.
                if (CadNewInstanceNames != null && CadNewInstanceNames.Length > 0)
                {
                  CurrentCadNewInstanceName = CadNewInstanceNames[i];
                }
                StringBuilder CurrentTrafoMatrix = new StringBuilder();

                CurrentTrafoMatrix.Append(CdiElems11[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems12[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems13[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems14[i] + " ");

                CurrentTrafoMatrix.Append(CdiElems21[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems22[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems23[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems24[i] + " ");

                CurrentTrafoMatrix.Append(CdiElems31[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems32[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems33[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems34[i] + " ");

                CurrentTrafoMatrix.Append(CdiElems41[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems42[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems43[i] + " ");
                CurrentTrafoMatrix.Append(CdiElems44[i]);

                _Log.WriteLine("UpdatePdmFileData.PerformAction -> CurrentCadInstanceName:'" + CurrentCadInstanceName + "', CurrentTrafoMatrix:'" + CurrentTrafoMatrix.ToString() + "', PdmInstanceId:'" + PdmInstanceId + "'", true);

                // The lock check runs for each instance. A successful lock is recorded so it is
                // released at the end.
                Item OriginalPdmInternalItem = CurrentPdmRel.InternalItem;
                if (OriginalPdmInternalItem.getLockStatus() == 0)
                {
                  _Log.WriteLine("UpdatePdmFileData.PerformAction -> relation is not locked, locking it.", true);
                  Item LockItem = OriginalPdmInternalItem.lockItem();
                  if (LockItem == null || LockItem.isError())
                  {
                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> error when locking relation", true);
                  }
                  else
                  {
                    _Log.WriteLine("UpdatePdmFileData.PerformAction -> locked relation '" + LockItem.getType() + "'/'" + LockItem.getID() + "'", true);
                    LockedItems.Add(LockItem);
                  }
                }

                // Without separate instance relations for this class, or without an instance id,
                // the instance is updated on the relation itself. Otherwise the instance id is
                // passed, so the separate instance relation is the one updated.
                if (!_PdmSessionInfoObj.UseSeparateRelationsForInstances(CurrentPdmRel.GetPdmMainClass())
                  || _ArasUtilObj.IsNullOrEmpty(PdmInstanceId))
                {
                  // default case: Important to update PDM Res Id to high performance 
                  // solid geometry relations ("New InfoSync Modul Creo 3.0")
                  _Log.WriteLine("UpdatePdmFileData.PerformAction -> default case for updating instance relation", true);
                  UpdateMultiQuantityInstanceRel(CurrentCadInstanceName
                    , CurrentTrafoMatrix.ToString()
                    , string.Empty
                    , ref CurrentPdmRel
                    , null
                    , null
                    , ExternFilesToCreate
                    , ExternFilesAlreadyExist
                    , CurrentCadNewInstanceName, "");
                }
                else
                {
                  // Special case where the c4d model is the primary model and the native model is derived,
                  // i.e. we have to use the created instance relation as primary out of legacy reasons
                  _Log.WriteLine("UpdatePdmFileData.PerformAction -> special case for updating instance relation", true);
                  UpdateMultiQuantityInstanceRel(CurrentCadInstanceName
                    , CurrentTrafoMatrix.ToString()
                    , string.Empty
                    , ref CurrentPdmRel
                    , PdmInstanceId
                    , null
                    , ExternFilesToCreate
                    , ExternFilesAlreadyExist
                    , CurrentCadNewInstanceName, "");
                }
              }
              tt.Log("10.1.1 - after UpdateMultiQuantityInstanceRel(2) - MultyQty");
            }

            // Pending user messages are written into the response before the relation element.
            AddUserMessagesToResponseXml();
            _ResponseFactory.GetXmlElement(CurrentPdmRel, false, ref _ResponseFunctionXmlElement);
            tt.Log("10.2 - after _ResponseFactory.GetXmlElement - MultyQty");
          }
          else
          {
            // FindNum update for the standard product structure 
            Item RelItem = _Innovator.getItemById(PdmRelClass, PdmRelId);
            // Single-quantity path: only the relation's transformation matrix and its drawing
            // instance description are updated.
            _ArasUtilObj.CheckItem(RelItem, "Object of type '" + PdmRelClass + "' does not exist.");
            // Loads all properties ("*"), unlike the multi-quantity path.
            PdmRelation OriginalPdmRelNode = new PdmRelation(_Innovator, _PdmSessionInfoObj, RelItem, true, ref _Log, "*", "*");

            string MatrixTagPath = GetSessionInfo().GetMatrixTag();
            string MatrixAttrName = GetSessionInfo().GetMatrixAttrName();

            // Each cell is read as one plain value, not a list. A missing or empty cell adds
            // nothing but its separating space.
            string CdiElems11 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "11\"]");
            string CdiElems12 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "12\"]");
            string CdiElems13 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "13\"]");
            string CdiElems14 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "14\"]");

            string CdiElems21 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "21\"]");
            string CdiElems22 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "22\"]");
            string CdiElems23 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "23\"]");
            string CdiElems24 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "24\"]");

            string CdiElems31 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "31\"]");
            string CdiElems32 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "32\"]");
            string CdiElems33 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "33\"]");
            string CdiElems34 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "34\"]");

            string CdiElems41 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "41\"]");
            string CdiElems42 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "42\"]");
            string CdiElems43 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "43\"]");
            string CdiElems44 = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, MatrixTagPath + "/a[@name=\"" + MatrixAttrName + "44\"]");

            // trafo matrix string
            StringBuilder CurrentTrafoMatrix = new StringBuilder();
            CurrentTrafoMatrix.Append(CdiElems11 + " ");
            CurrentTrafoMatrix.Append(CdiElems12 + " ");
            CurrentTrafoMatrix.Append(CdiElems13 + " ");
            CurrentTrafoMatrix.Append(CdiElems14 + " ");

            CurrentTrafoMatrix.Append(CdiElems21 + " ");
            CurrentTrafoMatrix.Append(CdiElems22 + " ");
            CurrentTrafoMatrix.Append(CdiElems23 + " ");
            CurrentTrafoMatrix.Append(CdiElems24 + " ");

            CurrentTrafoMatrix.Append(CdiElems31 + " ");
            CurrentTrafoMatrix.Append(CdiElems32 + " ");
            CurrentTrafoMatrix.Append(CdiElems33 + " ");
            CurrentTrafoMatrix.Append(CdiElems34 + " ");

            CurrentTrafoMatrix.Append(CdiElems41 + " ");
            CurrentTrafoMatrix.Append(CdiElems42 + " ");
            CurrentTrafoMatrix.Append(CdiElems43 + " ");
            CurrentTrafoMatrix.Append(CdiElems44);

            // trafo matrix attribute name
            string sAtt = GetSessionInfo().GetDocStructTrafoAttr();
            Dictionary<string, string> dUpdAttrs = new Dictionary<string, string>();
            // When all 16 cells are empty, the joined string is 15 spaces, which trims to empty,
            // so the matrix attribute is left out of the update.
            if (!_ArasUtilObj.IsNullOrEmpty(CurrentTrafoMatrix.ToString().Trim()))
            {
              dUpdAttrs.Add(sAtt, CurrentTrafoMatrix.ToString());
            }

            // for a drawing sheet instance name I need another attribute: 'PwbDocStructInstanceDesc'
            string PwbInstanceNameFromCad = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo().GetInstDescrNamePwbInfoAttr() + "\"]");
            // The drawing instance description goes into a second attribute; sAtt is reused for
            // its name.
            if (!_ArasUtilObj.IsNullOrEmpty(PwbInstanceNameFromCad))
            {
              sAtt = GetSessionInfo().GetDocStructInstanceDescAttr();
              dUpdAttrs.Add(sAtt, PwbInstanceNameFromCad);
            }

            // update relation and build response xml element
            Item amlToBeSent;
            List<string> updatedAttributes;
            // Even an empty dictionary is passed to UpdateAttributes. The result then decides
            // between an error message and a response element.
            PdmNode CurrentPdmRel = OriginalPdmRelNode.UpdateAttributes(dUpdAttrs
              , out amlToBeSent
              , out updatedAttributes
              , true
              , false
            );
            tt.Log("10.1 - after OriginalPdmRelNode.UpdateAttributes - SingleQty");
            // An error result is reported to the user, and no response element is produced for
            // this relation.
            if (amlToBeSent.isError())
            {
              AddErrorMessageToUser(amlToBeSent);
            }
            else
            {
              _ResponseFactory.GetXmlElement(CurrentPdmRel, ref _ResponseFunctionXmlElement);
            }
          }
        }

        tt.Log("11");

        //
        // Unlock the locked items
        //

        int IndexCounter = 0;
        // Every lock recorded by this method is released here, in the order taken. A failed unlock
        // is logged, and the remaining items are still unlocked.
        foreach (Item p in LockedItems)
        {
          try
          {
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> unlocking item (" + (++IndexCounter) + "/" + LockedItems.Count + ") : '" + p.getType() + "'/'" + p.getID() + "'", true);
            Item Result = p.unlockItem();
            _ArasUtilObj.CheckItem(Result);
          }
          catch (Exception ex)
          {
            _Log.WriteLine("UpdatePdmFileData.PerformAction -> error while unlocking items at end (" + ex.Message + ")", true);
            _Log.WriteLine(ex.StackTrace, true);
          }
        }

        return _XmlResponseStringInfoObj;
      }
    }

    /// <summary>
    /// Fills the original and new instance names. With UseNx the original names come first. If none
    /// are sent, the current names serve as originals and there are no new names. Otherwise both
    /// lists must be equally long, so index i pairs an original name with its new name. Without
    /// UseNx only the current names are read.
    /// </summary>
    private void GetInstanceNames(
      XmlElement PdmRelXmlElement,
      string PdmInstanceId, string PwbInstanceName,
      PdmRelation CurrentPdmRel,
      out string[] InstanceNames,
      out string[] NewInstanceNames)
    {

      if (GetSessionInfo().UseNx())
      {
        InstanceNames = GetInstanceNamesArray(CurrentPdmRel, PdmRelXmlElement, GetSessionInfo().GetOrigInstNamesPwbInfoAttr(), PdmInstanceId, PwbInstanceName);
        foreach (string s in InstanceNames)
        {
          _Log.WriteLine(" orig inst:'" + s + "'", true);
        }
        if (InstanceNames.Length == 0)
        {
          InstanceNames = GetInstanceNamesArray(CurrentPdmRel, PdmRelXmlElement, GetSessionInfo().GetInstanceNamesPwbInfoAttr(), PdmInstanceId, PwbInstanceName);
          NewInstanceNames = new string[0];
        }
        else
        {
          NewInstanceNames = GetInstanceNamesArray(CurrentPdmRel, PdmRelXmlElement, GetSessionInfo().GetInstanceNamesPwbInfoAttr(), PdmInstanceId, PwbInstanceName);
          // Lists of different length would pair names wrongly, so the action aborts.
          if (NewInstanceNames.Length != InstanceNames.Length)
          {
            throw new PwbException("UpdatePdmFileData.PerformAction -> sizes of original and new instance names is not equal: " + InstanceNames.Length + " <-> " + NewInstanceNames.Length, "");
          }
        }
      }
      else
      {
        InstanceNames = GetInstanceNamesArray(CurrentPdmRel, PdmRelXmlElement, GetSessionInfo().GetInstanceNamesPwbInfoAttr(), PdmInstanceId, PwbInstanceName);
        NewInstanceNames = new string[0];
      }
    }

    /// <summary>
    /// Returns the instance names for a relation element. The braced list from the named property
    /// is used when present. If it is empty, the class uses separate instance relations and an
    /// instance id is known, the name comes from the current relation's instance relations instead.
    /// A case that finds nothing returns an empty array, not null.
    /// </summary>
    private string[] GetInstanceNamesArray(PdmRelation CurrentPdmRel, XmlElement PdmRelXmlElement,
                                           string InstanceNamesAttrName, string PdmInstanceId, string PwbInstanceName)
    {
      string CadInstanceNamesString = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + InstanceNamesAttrName + "\"]");

      _Log.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> CadInstanceNamesString:'" + CadInstanceNamesString + "' ('"
        + InstanceNamesAttrName + "' / '" + PdmInstanceId + "' / '" + PwbInstanceName + "')", true);
      string[] InstanceNames = null;
      if (_ArasUtilObj.IsNullOrEmpty(CadInstanceNamesString) 
        && _PdmSessionInfoObj.UseSeparateRelationsForInstances(CurrentPdmRel.GetPdmMainClass())
        && !_ArasUtilObj.IsNullOrEmpty(PdmInstanceId))
      {
        // The instance relation (=>instance name) of the updated geometry relation (can have 
        // another name than in the current configuration element!)
        foreach (KeyValuePair<String, Item> v in CurrentPdmRel.InstanceRelationDict)
        {
          string CurrentInstanceRelationId = v.Value.getID();
          _Log.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> PdmInstanceId:'" + PdmInstanceId + "', CurrentInstanceRelationId:'" + CurrentInstanceRelationId + "'"
            , true);
          // Inside the loop a name sent by the client wins over a stored instance relation. The
          // loop does not stop in that case, but every later pass sets the same value.
          if (!_ArasUtilObj.IsNullOrEmpty(PwbInstanceName))
          {
            InstanceNames = new string[] { PwbInstanceName };
          }
          else if (v.Value.getID() == PdmInstanceId)
          {
            // BOM part structure relations and CAD document relations keep the instance name in
            // different attributes.
            string cadInstNameAttr = (CurrentPdmRel.GetPdmMainClass() == GetSessionInfo().GetArasBomPartStructMainClass()
              ? GetSessionInfo().GetBomInstNameAttr()
              : GetSessionInfo().GetCadInstNameAttr()
              );
            CadInstanceNamesString = v.Value.getProperty(cadInstNameAttr);
            _Log.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> adding instance name CadInstanceNamesString:'" + CadInstanceNamesString + "'", true);
            InstanceNames = new string[] { CadInstanceNamesString };
            // Stops at the instance relation whose id matches. If none matches and no client name
            // was sent, InstanceNames stays null and is replaced below.
            break;
          }
        }
      }
      else if (!_ArasUtilObj.IsNullOrEmpty(CadInstanceNamesString))
      {
        // Example: "{A}{B}" gives ["A", "B"].
        InstanceNames = this.StringToList(CadInstanceNamesString);
      }
      else
      {
        InstanceNames = new string[] { };
      }

      if (InstanceNames == null)
      {
        _Log.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> 'InstanceNames' is null, setting it to 'string[0]'", true);
        InstanceNames = new string[0];
      }

      _Log.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> CadInstanceNamesString:'" + CadInstanceNamesString + "', InstanceNames.Length:'" + InstanceNames.Length + "'", true);
      return InstanceNames;
    }

    //
    // we use this generic method for updating also other data (e.g. "PwbData(n)")
    //
    private void UpdateRelAttrVal(XmlElement PdmRelXmlElement, string PdmRelClass, string PdmRelId, PdmRelation CurrentPdmRel, string CadStructAttrName)
    {
      // get the info from CAD
      string CadStructAttrVal = _XmlUtilObj.GetNodeValueByXPath(PdmRelXmlElement, GetSessionInfo().GetPropertiesTag() + "/a[@name=\"" + CadStructAttrName + "\"]");

      // if it is not delivered, ignore
      if (CadStructAttrVal == null)
        return;

      // get current val and compare
      string CurrPwbDataVal = CurrentPdmRel.GetPdmAttrVal(CadStructAttrName);
      // A value missing from the request returns early and leaves the relation alone. Otherwise
      // the value is written only when the stored value is missing or differs, so an equal value
      // causes no server call.
      if (CurrPwbDataVal == null || !CadStructAttrVal.Equals(CurrPwbDataVal))
      {
        //
        // Update the relation here, independent from the 'CreateNewVersion' parameter:
        // this flag is only present in the <o> tags under the root node.
        // 
        IDictionary<string, string> dUpdAttrs = new Dictionary<string, string>();
        dUpdAttrs.Add(CadStructAttrName, CadStructAttrVal);

        // UpdateItem writes by id and class; CurrentPdmRel is only read in this method.
        Item RelationItem = _ArasUtilObj.UpdateItem(_Innovator, PdmRelId, PdmRelClass, dUpdAttrs, false);

        if (RelationItem.isError())
        {
          AddErrorMessageToUser(RelationItem);
        }
      }
    }

    /// <summary>
    /// Per-object worker, called once for each request element. It handles an optional supersede
    /// command, collects attribute changes from the element's properties into the part and file
    /// maps through PrepareAttributeUpdate and UpdateObjSet, and in the final update phase also
    /// synchronizes links, design tables, materials, catalog data, multishape info, position
    /// indexes and part family instances. It ends by adding a refresh entry unless the item already
    /// has one. The collected values are not written here; UpdatePdmObjAttributes applies them
    /// later.
    /// </summary>
    private void UpdatePdmObjectProperties(
          Item PdmObjectItem
        , XmlElement PdmObjXmlElement
        , ObjectInputData PdmObjInputData
        , ref IDictionary<string, ObjToBeUpdated> PartObjsToBeUpdated
        , ref IDictionary<string, ObjToBeUpdated> FileObjsToBeUpdated
        , ref IDictionary<string, ObjToBeRefreshed> ObjsToBeRefreshed
        , string AttributeMappingGoup
        )
    {
      string PdmObjectType = PdmObjectItem.getType();
      string PdmObjectId = PdmObjectItem.getID();
      // A non-empty supersede id names an older item of the same type, which receives this item's
      // id in its superseded-by attribute.
      string PwbSupersedesId = PdmObjInputData.PwbSupersedesId;
      string ClassFromCad = PdmObjInputData.Class;

      //
      // supersede command from object or file
      //
      if (!_ArasUtilObj.IsNullOrEmpty(PwbSupersedesId))
      {
        // retrieve the superseded object
        Item CurrentObjectItem = _Innovator.getItemById(PdmObjectItem.getType(), PwbSupersedesId);
        _ArasUtilObj.CheckItem(CurrentObjectItem, "Object of type '" + PdmObjectItem.getType() + "' does not exist.");

        int LockStatus = CurrentObjectItem.getLockStatus();
        // Lock status 2 means the item is locked by another user. The action aborts, naming that
        // user's login when ShowNewestVersionLockedBy is on and the login can be found.
        if (LockStatus == 2)
        {
          string PdmSupersededObjectUser = null;
          if (_PdmSessionInfoObj.ShowNewestVersionLockedBy())
          {
            // get login name of user who locked the object
            string PdmSupersededObjectUserID = CurrentObjectItem.getProperty("locked_by_id");
            if (!_ArasUtilObj.IsNullOrEmpty(PdmSupersededObjectUserID))
            {
              PdmSupersededObjectUser
                = _PdmSessionInfoObj.GetUserById(PdmSupersededObjectUserID).getProperty("login_name");
              _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> PdmSupersededObjectUserLoginName:'" + PdmSupersededObjectUser + "'", true);
            }
          }
          if (string.IsNullOrEmpty(PdmSupersededObjectUser))
          {
            throw new PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object of type '" + PdmObjectItem.getType() + "' is locked by another user"
              , ""
            );
          }
          else
          {
            throw new PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object of type '" + PdmObjectItem.getType() + "' is locked by '"
              + PdmSupersededObjectUser + "'"
            , "");
          }
        }
        // An unlocked item is locked here and its status read again. The check below then requires
        // status 1, a lock held by the current user.
        if (LockStatus == 0)
        {
          _ArasUtilObj.LockItem(_Innovator, CurrentObjectItem);
          CurrentObjectItem.fetchLockStatus();
        }
        if (CurrentObjectItem.getLockStatus() != 1)
        {
          throw new PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object of type '" + PdmObjectItem.getType() + "' cannot be locked", "");
        }

        IDictionary<string, string> dPropertyValues = new Dictionary<string, string>();
        dPropertyValues.Add(_PdmSessionInfoObj.GetObjSupersededByAttribute(), PdmObjectId);

        // The update result replaces CurrentObjectItem. An empty superseded-by value afterwards is
        // taken to mean the item type lacks that property, which only produces a warning.
        CurrentObjectItem = _ArasUtilObj.UpdateItem(_Innovator, PwbSupersedesId, PdmObjectItem.getType(), dPropertyValues, false);
        if (_ArasUtilObj.IsNullOrEmpty(CurrentObjectItem.getProperty(_PdmSessionInfoObj.GetObjSupersededByAttribute())))
        {
          AddMessageToUser("'" + _PdmSessionInfoObj.GetObjSupersededByAttribute() + "' property is not defined for '" + PdmObjectItem.getType() + "' item type", MessageType.Warning);
        }

        // The item is unlocked afterwards, even if the user already held the lock before this
        // call.
        _ArasUtilObj.UnlockItem(_Innovator, CurrentObjectItem);
      }

      _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> (" + PdmObjectType + "/" + PdmObjectId + "/" + ClassFromCad + ") CreateNewVersion:" + PdmObjInputData.CreateNewVersion, true);

      bool IsMultiShapeNode = false;
      // The multishape flag comes from the "isMultishapeNode" attribute of the first properties
      // element; only the exact value "true" sets it.
      XmlElement ObjPropElement = _XmlUtilObj.GetFirstChildXmlElement(PdmObjXmlElement, new List<string>() { GetSessionInfo().GetPropertiesTag() });
      if (ObjPropElement != null)
      {
        string MultiShapeNodeInfo = ObjPropElement.GetAttribute("isMultishapeNode");
        if (!_ArasUtilObj.IsNullOrEmpty(MultiShapeNodeInfo) && MultiShapeNodeInfo == "true")
        {
          IsMultiShapeNode = true;
        }
      }

      // Keeps the multishape custom method to at most one run per call, although each of the six
      // bounding-box properties could trigger it.
      bool IsUpdateMultiShapeNodeValueCalled = false;

      ObjectUpdateUtil ObjectUpdateUtilObj = new ObjectUpdateUtil();

      //
      // Custom attributes (like Drawing info) 
      //
      IList<XmlElement> PropertyXmlNodes = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { GetSessionInfo().GetPropertiesTag(), "a" });
      // Properties are the "a" children under the properties tag. With none, the whole attribute
      // section is skipped.
      if (PropertyXmlNodes != null && PropertyXmlNodes.Count > 0)
      {
        IDictionary<string, string> DataProperties = new Dictionary<string, string>();

        foreach (XmlElement PropertyXmlNode in PropertyXmlNodes)
        {
          string PropertyName = PropertyXmlNode.GetAttribute("name");
          string PropertyValue = PropertyXmlNode.InnerText;
          // Property names must be unique within the element; a repeated name makes Add throw.
          DataProperties.Add(PropertyName, PropertyValue);
        }

        // The object's CAD file, or the object itself when it already has the CAD file type; null
        // when none is found. Used for bounding-box values and for "File" attributes sent on a
        // part.
        Item UpdatableObjItem = this.getReferencedItem(PdmObjectItem, _PdmSessionInfoObj.GetCadFileType());
        {
          // The Drawing attributes are a special case:
          // - the attribute must be delivered from CAD
          // - the PDM role must be defined in the configuration file
          if (DataProperties.Keys.Contains(GetSessionInfo().GetDrwAttrNamesPwbAttr())
            && DataProperties.Keys.Contains(GetSessionInfo().GetDrwAttrValuesPwbAttr()))
          {
            // Both drawing properties must be present, each a braced list such as "{A}{B}".
            string DrwAttrNames = DataProperties[GetSessionInfo().GetDrwAttrNamesPwbAttr()];
            string DrwAttrValues = DataProperties[GetSessionInfo().GetDrwAttrValuesPwbAttr()];
            // Strips the last and then the first character and splits on "}{": "{A}{B}" becomes
            // "A}{B" and then ["A", "B"]. Each value needs at least two characters, otherwise
            // Remove throws.
            DrwAttrNames = DrwAttrNames.Remove(DrwAttrNames.Length - 1);
            DrwAttrValues = DrwAttrValues.Remove(DrwAttrValues.Length - 1);
            DrwAttrNames = DrwAttrNames.Remove(0, 1);
            DrwAttrValues = DrwAttrValues.Remove(0, 1);
            string[] AttrNames = Regex.Split(DrwAttrNames, @"\}\{");
            string[] AttrValues = Regex.Split(DrwAttrValues, @"\}\{");
            _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> AttrNameArray.Length:" + AttrNames.Length + "(" + DrwAttrNames + "), AttrValueArray.Length:" + AttrValues.Length + "(" + DrwAttrValues + ")", true);
            // Names and values pair by index, so their counts must be equal.
            if (AttrNames.Length != AttrValues.Length)
            {
              throw new PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> AttrNameArray.Length (" + AttrNames.Length + ") != AttrValueArray.Length (" + AttrValues.Length + ")", "");
            }

            // Each configured drawing mapping uses the first request name equal to its CadName.
            // The break ends the search for that mapping whether it was applied, refused as
            // identifying, or not updatable.
            List<DrawingAttribute> DrawingAttributes = _PdmSessionInfoObj.GetDrawingAttrMappings();
            foreach (DrawingAttribute DrwAttr in DrawingAttributes)
            {
              for (int i = 0; i < AttrNames.Length; ++i)
              {
                if (AttrNames[i] == DrwAttr.CadName)
                {
                  _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> drawing attribute [" + i.ToString() + "]: '" + AttrNames[i] + "' / '" + AttrValues[i] + "' / '" + DrwAttr.ConfigString + "'", true);

                  // check for identifying attributes
                  if (GetSessionInfo().GetIdentifyingAttributes().Contains(DrwAttr.InnovatorName))
                  {
                    AddMessageToUser("The drawing attribute '" + DrwAttr.InnovatorName + "' is an identifying attribute and cannot be modified!", MessageType.Warning);
                    break;
                  }

                  // check if attr is assigned to some class
                  if (!GetSessionInfo().IsPdmUpdatePossible(DrwAttr.ConfigString))
                  {
                    break;
                  }

                  // The mapping's config string is handed on, not the CAD name, so
                  // PrepareAttributeUpdate can read the direction, target attribute and type from
                  // it.
                  this.PrepareAttributeUpdate(
                    PdmObjectItem,
                    DrwAttr.ConfigString, AttrValues[i],
                    ref PartObjsToBeUpdated,
                    ref FileObjsToBeUpdated,
                    PdmObjInputData
                    );

                  break;
                }
              }
            }
          }

          List<UserDefAttribute> UDAttrMappings = _PdmSessionInfoObj.GetUserDefAttrMappings(AttributeMappingGoup);
          // Each property goes through several handlers. The standard, user-defined and inertia
          // handlers exclude each other (else-if). The bounding-box, detection-flag, is_standard
          // and derived-file checks below run on their own.
          foreach (string PropertyName in DataProperties.Keys)
          {
            string PropertyValue = DataProperties[PropertyName];
            _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> attribute '" + PropertyName + "' / '" + PropertyValue + "'.", true);

            // NOTE: PropertyValue of type string can be null!
            if (PropertyValue != null)
            {
              // Handle the standard attributes:
              //  - item number,
              //  - description,
              //  - version number,
              //  - cad file description,
              if (PropertyName == GetSessionInfo().GetNomenclatureAttr()
                || PropertyName == GetSessionInfo().GetDescriptionReferenceAttr()
                || PropertyName == GetSessionInfo().GetRevisionAttr()
                || PropertyName == GetSessionInfo().GetDefinitionAttr()
              )
              {
                // The session attribute named after the property lists the mapping strings for it,
                // separated by commas, so one property can update several PDM attributes.
                foreach (string CadAttrName in _PdmSessionInfoObj.GetSessionInfoAttribute(PropertyName).Split(','))
                {
                  this.PrepareAttributeUpdate(
                                   PdmObjectItem, CadAttrName, PropertyValue
                                 , ref PartObjsToBeUpdated
                                 , ref FileObjsToBeUpdated
                                 , PdmObjInputData
                                 );
                }
              }

              else if (PropertyName == GetSessionInfo().GetUDPDisplayNamesAttribute())
              {
                // Handle the drawing related user-defined attributes:

                string UDPDisplayNames = PropertyValue;
                // The values property must come with the display names; without it the dictionary
                // lookup throws.
                string UDPValues = DataProperties[GetSessionInfo().GetUDPValuesAttribute()];
                // Trimming and replacing turn "{Mass}{Color}" into "Mass\0Color", which splits
                // into ["Mass", "Color"]. TrimStart and TrimEnd remove every leading or trailing
                // brace, not just one.
                UDPDisplayNames = UDPDisplayNames.TrimStart(new char[] { '{' });
                UDPDisplayNames = UDPDisplayNames.TrimEnd(new char[] { '}' });
                UDPDisplayNames = UDPDisplayNames.Replace("}{", "\x00");
                UDPValues = UDPValues.TrimStart(new char[] { '{' });
                UDPValues = UDPValues.TrimEnd(new char[] { '}' });
                UDPValues = UDPValues.Replace("}{", "\x00");

                string[] NameArray = UDPDisplayNames.Split('\0');
                string[] ValueArray = UDPValues.Split('\0');

                // Names and values pair by index.
                if (NameArray.Length != ValueArray.Length)
                {
                  throw new PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> array lengths not equal:'" + NameArray.Length + "'/'" + ValueArray.Length + "' !", "");
                }

                // For each mapping, only the first matching label is used (break below).
                foreach (UserDefAttribute UDAttrMapping in UDAttrMappings)
                {
                  for (int i = 0; i < NameArray.Length; i++)
                  {
                    string ExpectedBomLabel = NameArray[i];
                    string ExpectedBomValue = ValueArray[i];
                    _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> user-defined attribute[" + i + "]: '" + ExpectedBomLabel + "' / '" + ExpectedBomValue + "'", true);

                    if (UDAttrMapping.CadLabel == ExpectedBomLabel)
                    {
                      string UDAttrMappingConfigString = UDAttrMapping.ConfigString;
                      string ReferencedType = _PdmSessionInfoObj.GetReferencedTypeFromValue(UDAttrMappingConfigString);
                      _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> UDPValue:'" + UDAttrMappingConfigString + "', ReferencedType:'" + ReferencedType + "', PdmObjClass:'" + PdmObjectType + "'", true);

                      string TransformedRelType = _PdmSessionInfoObj.TransformAttrMappingPdmItemString(ReferencedType);
                      // When the referenced type is already in its mapped form, the update goes to
                      // this object. Only "File" references of a part in the BOM part structure
                      // are sent on to the part's CAD file. All other cases are skipped without a
                      // message.
                      if (ReferencedType.Equals(TransformedRelType))
                      {
                        this.PrepareAttributeUpdate(
                                          PdmObjectItem
                                        , UDAttrMappingConfigString, ExpectedBomValue
                                        , ref PartObjsToBeUpdated
                                        , ref FileObjsToBeUpdated
                                        , PdmObjInputData
                                        );
                      }
                      // Creo: synchronize "File" attribute in Part object, 
                      // because of sorting in Creo BOM message "SetNodeAttributes"
                      else if (_PdmSessionInfoObj.UseBomPartStructure()
                               && _PdmSessionInfoObj.IsPart(PdmObjectType)
                               && ReferencedType.Equals("File"))
                      {
                        // The file update is made only when the part's CAD file exists and its
                        // transformed type is "File".
                        if (UpdatableObjItem != null && !UpdatableObjItem.isError())
                        {
                          string UpdatableObjItemType = UpdatableObjItem.getType();
                          string TransformedFileType = _PdmSessionInfoObj.TransformAttrMappingPdmItemString(UpdatableObjItemType);
                          if (ReferencedType.Equals(TransformedFileType))
                          {
                            this.PrepareAttributeUpdate(UpdatableObjItem, UDAttrMappingConfigString, ExpectedBomValue
                                             , ref PartObjsToBeUpdated
                                             , ref FileObjsToBeUpdated
                                             , PdmObjInputData
                              );
                          }
                        }
                        else if (UpdatableObjItem == null)
                        {
                          _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> CorrespondingCadItem == null", true);
                        }
                        else
                        {
                          _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> error retrieving corresponding CAD item:'" + UpdatableObjItem.getErrorString() + "'", true);
                        }
                      }
                      break;
                    }
                  }
                }
              }
              // Handle inertia-related attributes from CAD like volume, weight, etc.
              else if (_PdmSessionInfoObj.SessionInfoContainsAttr(_PdmSessionInfoObj.GetInertiaAttributeNames()))
              {
                // Inertia handling applies only when the session defines the inertia list and the
                // property name is one of its comma-separated entries. That entry's own session
                // attribute then lists the target mappings.
                foreach (string PropertyNames in _PdmSessionInfoObj.GetSessionInfoAttribute(_PdmSessionInfoObj.GetInertiaAttributeNames()).Split(','))
                {
                  if (PropertyName.Equals(PropertyNames))
                  {
                    foreach (string CadAttrName in _PdmSessionInfoObj.GetSessionInfoAttribute(PropertyName).Split(','))
                    {
                      this.PrepareAttributeUpdate(
                                       PdmObjectItem, CadAttrName, PropertyValue
                                     , ref PartObjsToBeUpdated
                                     , ref FileObjsToBeUpdated
                                     , PdmObjInputData
                                     );
                    }
                    break;
                  }
                }
              }

              // bounding box dimensions
              if (PropertyName == "x_min"
               || PropertyName == "x_max"
               || PropertyName == "y_min"
               || PropertyName == "y_max"
               || PropertyName == "z_min"
               || PropertyName == "z_max")
              {
                // A normal object queues its bounding-box values on its CAD file in the file map.
                // A multishape node does nothing outside the final update, and in the final update
                // hands all its properties to the custom method once.
                if (!IsMultiShapeNode)
                {
                  ObjectUpdateUtilObj.UpdateObjSet(
                                    UpdatableObjItem, PropertyName, PropertyValue
                                  , ref FileObjsToBeUpdated, PdmObjInputData.CreateNewVersion
                                  );
                }
                else if (IsLastUpdate() && !IsUpdateMultiShapeNodeValueCalled)
                {
                  // Handle individual NX multishape files instead
                  _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> IsMultishapeNode is true, calling 'UpdateSpecificMultishapeCadFile'", true);
                  // The whole properties element is passed, so the custom method receives every
                  // property, not just the current one.
                  UpdateSpecificMultishapeCadFileAttrs(PdmObjectId, ObjPropElement);
                  IsUpdateMultiShapeNodeValueCalled = true;
                }
              }

              // necessary for drawing detection in ODET/NX
              if (PropertyName == "pwbnx_is_assembly"
                || PropertyName == "pwbnx_has_3d"
                || PropertyName == "pwbnx_has_drawing"
                || (PropertyName == _PdmSessionInfoObj.GetPwbDataVersionAttr() && _PdmSessionInfoObj.PwbNxUseLegacyMatrixTrafos())
                )
              {
                // These flags are queued on the object itself in the file map; the data version is
                // queued only with legacy matrix transformations.
                ObjectUpdateUtilObj.UpdateObjSet(
                    PdmObjectItem, PropertyName, PropertyValue
                  , ref FileObjsToBeUpdated
                  , PdmObjInputData.CreateNewVersion
                  );
              }

              // for NX
              if (_PdmSessionInfoObj.UseNx() && PropertyName == "is_standard")
              {
                ObjectUpdateUtilObj.UpdateObjSet(
                    PdmObjectItem, PropertyName, PropertyValue
                  , ref FileObjsToBeUpdated
                  , PdmObjInputData.CreateNewVersion
                );
              }

              //
              // for NX -> update the "made_from" in the derived CAD document (parent) and in the BOM Aml (in UpdatePdmFileDataResponse)
              //
              if (_PdmSessionInfoObj.UseNx()
                && _PdmSessionInfoObj.GetDerivedFilesAttrs().Contains(PropertyName)
                && String.IsNullOrEmpty(PropertyValue)
                )
              {
                // Only empty values of derived-file attributes are queued, which writes the empty
                // value.
                ObjectUpdateUtilObj.UpdateObjSet(
                    PdmObjectItem, PropertyName, PropertyValue
                  , ref FileObjsToBeUpdated
                  , PdmObjInputData.CreateNewVersion
                );
              }
            }
          }
        }
      }

      // Everything below changes relations or calls custom methods, and it runs only in the final
      // update after file upload.
      if (IsLastUpdate())
      {
        //
        // CAD relations
        //
        string LinkTargetFileNames = "";
        string LinkTargetIds = "";
        string LinkTargetClasses = "";
        string LinkRelSubClasses = "";
        bool UseVersioning = false;

        bool SyncLinks = false;

        // Reads the "d/a" elements; when a name appears several times, the last one wins.
        IList<XmlElement> SyncPropertyXmlNodes = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { "d", "a" });
        if (SyncPropertyXmlNodes != null && SyncPropertyXmlNodes.Count > 0)
        {
          foreach (XmlElement o in SyncPropertyXmlNodes)
          {
            if (o.GetAttribute("name") == "PwbLinkTargetFileNames")
            {
              // Link sync is switched on by the mere presence of the file names element, even with
              // empty content. With empty content and the other link lists empty as well,
              // SynchronizeCadRelations finds no targets and deletes every stored non-structure
              // link.
              SyncLinks = true;
              LinkTargetFileNames = o.InnerText;
            }
            if (o.GetAttribute("name") == "PwbLinkTargetClasses")
            {
              LinkTargetClasses = o.InnerText;
            }
            if (o.GetAttribute("name") == "PwbLinkTargetKeys")
            {
              LinkTargetIds = o.InnerText;
            }
            if (o.GetAttribute("name") == "PwbLinkRelSubClasses")
            {
              LinkRelSubClasses = o.InnerText;
            }
            if (o.GetAttribute("name") == "Versioning")
            {
              UseVersioning = _ArasUtilObj.ParseBoolean(o.InnerText, false);
            }
          }
        }

        _Log.WriteLine(@"LinkTargetFileNames: [" + LinkTargetFileNames + "]", true);
        _Log.WriteLine(@"LinkTargetClasses: [" + LinkTargetClasses + "]", true);
        _Log.WriteLine(@"LinkRelSubClasses: [" + LinkRelSubClasses + "]", true);
        _Log.WriteLine(@"LinkTargetIds: [" + LinkTargetIds + "]", true);

        if (SyncLinks)
        {
          this.SynchronizeCadRelations(PdmObjectItem, ClassFromCad, LinkTargetFileNames, LinkTargetClasses, LinkTargetIds, UseVersioning, LinkRelSubClasses);
        }
        // Design tables are synchronized in every final update, whether or not links were sent.
        this.SynchronizeDesignTableRelations(PdmObjectItem, UseVersioning);

        //
        // Synchronize Materials
        //
        this.SynchronizeUsedMaterials(PdmObjectItem, PdmObjXmlElement);

        //
        // Process catalog content
        //
        this.ProcessCatalogContent(PdmObjectItem, PdmObjXmlElement);
        //
        // multishape info
        //
        this.UpdateMultishapeInfo(PdmObjectItem, PdmObjXmlElement, PdmObjInputData.CreateNewVersion, ref FileObjsToBeUpdated);
        //
        // SetChildPosIndexInfo
        //
        if (!String.IsNullOrEmpty(_PdmSessionInfoObj.GetPositionIndexAttr()))
        {
          // Runs only when a position index attribute is configured.
          this.SetChildPosIndexInfo(PdmObjXmlElement, PdmObjectItem);
        }

        // PartFamilyInstance data synchronization
        string CadClient = _PdmSessionInfoObj.GetCadClient();
        // Part family instances are synchronized only for the CAD client string compared here, and
        // only when a relation name is configured.
        if (CadClient == "Creo")
        {
          string PartFamilyInstanceRelName = GetSessionInfo().GetPartFamilyInstanceRel();
          if (!String.IsNullOrEmpty(PartFamilyInstanceRelName))
          {
            this.SynchronizePartFamilyInstances(PdmObjectItem, PdmObjXmlElement, PartFamilyInstanceRelName);
          }
        }
      }

      // Refresh the updated object after all changes
      if (!ObjsToBeRefreshed.ContainsKey(PdmObjectId))
      {
        // The first element for an id decides the refresh entry's class and version flag; later
        // elements for the same id do not replace it.
        ObjsToBeRefreshed.Add(PdmObjectId, new ObjToBeRefreshed(PdmObjectItem, PdmObjectType, ClassFromCad, PdmObjInputData.CreateNewVersion));
      }
    }

    /// <summary>
    /// Calls a configured server method with the CAD item id, the specific file name, every
    /// property of the element and the active configuration name. It returns early, with only a log
    /// entry, when the file name, the properties or the method name is missing. Output lines from
    /// the method's result go to the log and to the user.
    /// </summary>
    private void UpdateSpecificMultishapeCadFileAttrs(string CadItemId, XmlElement UpdateAttrXmlElem)
    {
      string SpecificCadFileName = UpdateAttrXmlElem.GetAttribute("specificCadFileName");
      _Log.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> CadItemId:'" + CadItemId + "', SpecificCadFileName:'" + SpecificCadFileName + "'", true);
      if (_ArasUtilObj.IsNullOrEmpty(SpecificCadFileName))
      {
        _Log.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> file name is empty, returning", true);
        return;
      }

      IList<XmlElement> PropertyXmlNodes = _XmlUtilObj.GetChildXmlElements(UpdateAttrXmlElem, new List<string>() { "a" });
      if (PropertyXmlNodes == null || PropertyXmlNodes.Count == 0)
      {
        _Log.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> no bounding box attributes, returning", true);
        return;
      }

      var MethodName = _PdmSessionInfoObj.GetUpdateMultishapeFileAttrsMethodName();
      if (_ArasUtilObj.IsNullOrEmpty(MethodName))
      {
        _Log.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> 'CustomMethod_UpdateMultishapeFileAttrs' not set, returning.", true);
        return;
      }

      Item CustomMethodItem = _ArasUtilObj.CreateMethodItem(MethodName);
      CustomMethodItem.setProperty("CadItemId", CadItemId);
      CustomMethodItem.setProperty("SpecificCadFileName", SpecificCadFileName);
      foreach (XmlElement PropertyXmlNode in PropertyXmlNodes)
      {
        string PropertyName = PropertyXmlNode.GetAttribute("name");
        string PropertyValue = PropertyXmlNode.InnerText;
        _Log.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> adding '" + PropertyName + "' -> '" + PropertyValue + "' to custom method '" + MethodName + "'", true);
        CustomMethodItem.setProperty(PropertyName, PropertyValue);
      }

      // The active configuration name is sent under the session's configuration property name.
      CustomMethodItem.setProperty(_PdmSessionInfoObj.PwbConfigurationItemNameStr, _PdmSessionInfoObj.SessionInfoDataObj.ActiveConfigurationObj.Name);

      IDictionary<string, string> DialogAttrsDict = new Dictionary<string, string>();
      try
      {
        _ArasUtilObj.WriteItemXml(CustomMethodItem, "UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> ");

        // apply runs the server method, and its result is turned into a name-value dictionary.
        Item CustomMethodResultItem = CustomMethodItem.apply();
        _ArasUtilObj.CheckItem(CustomMethodResultItem);
        _Log.WriteLine("CallServerMethod.UpdateSpecificMultishapeCadFile -> CustomMethodResultItem:'" + ((object)CustomMethodResultItem).ToString() + "'", true);

        DialogAttrsDict = _ArasUtilObj.DialogAttrsItemToDictionary(CustomMethodResultItem);
      }
      catch (Exception ex)
      {
        _Log.WriteLine("CallServerMethod.UpdateSpecificMultishapeCadFile -> caught exception:'" + ex.Message + "'", true);
        _Log.WriteLine(ex.StackTrace, true);
        // Only an exception whose message is exactly this text is treated as a missing method and
        // aborts. Any other failure becomes an error message, and processing continues.
        if (ex.Message == "Aras.Server.Core.ItemNotFoundException")
        {
          throw new PwbException("The server method '" + MethodName + "' does not exist.", "");
        }
        else
        {
          AddMessageToUser(ex.Message, MessageType.Error);
        }
      }
      // Also runs after a failed call, with the empty dictionary.
      ProcessCustomMethodOutput(MethodName, DialogAttrsDict, "LogLines", OutputInfoTarget.Log);
      ProcessCustomMethodOutput(MethodName, DialogAttrsDict, "UserLines", OutputInfoTarget.UserMessage);
    }

    /// <summary>
    /// Sends the content of the "materials" element to a configured server method: the part data as
    /// "Part_" attributes and each material as a "material" item. Nothing happens without a method
    /// name or without a materials element.
    /// </summary>
    private void SynchronizeUsedMaterials(Item SourceItem, XmlElement PdmObjXmlElement)
    {
      string MethodName = _PdmSessionInfoObj.GetSaveUsedMaterialsMethod();
      if (_ArasUtilObj.IsNullOrEmpty(MethodName))
      {
        return;
      }

      IList<XmlElement> XmlElems = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, "materials");
      if (XmlElems == null || XmlElems.Count == 0)
      {
        return;
      }

      // The method name becomes the action of a new item of the source type, given the source id
      // and classification.
      Item MethodItem = _Innovator.newItem(SourceItem.getType(), MethodName);
      MethodItem.setID(SourceItem.getID());
      MethodItem.setProperty("classification", SourceItem.getProperty("classification"));

      IList<XmlElement> PartXmlElems = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { "materials", "o", "a" });
      if (PartXmlElems != null && PartXmlElems.Count > 0)
      {
        foreach (XmlElement PartXmlElem in PartXmlElems)
        {
          // Example: a part attribute named "weight" becomes the attribute "Part_weight".
          MethodItem.setAttribute("Part_" + PartXmlElem.GetAttribute("name"), PartXmlElem.InnerText);
        }
      }

      IList<XmlElement> MaterialXmlElems = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { "materials", "material" });
      if (MaterialXmlElems != null && MaterialXmlElems.Count > 0)
      {
        for (int i = 0; i < MaterialXmlElems.Count; i++)
        {
          // Materials without "a" children are skipped but still counted, and their index is not
          // reused. With three material elements where the second is empty, material_0 and
          // material_2 are set and materialCount is "3".
          XmlElement MaterialXmlElem = MaterialXmlElems[i];
          IList<XmlElement> PropXmlElems = _XmlUtilObj.GetChildXmlElements(MaterialXmlElem, "a");
          if (PropXmlElems != null && PropXmlElems.Count > 0)
          {
            Item MaterialItem = _Innovator.newItem("material");
            foreach (XmlElement PropXmlElem in PropXmlElems)
            {
              MaterialItem.setAttribute(PropXmlElem.GetAttribute("name"), PropXmlElem.InnerText);
            }

            MethodItem.setPropertyItem("material_" + i, MaterialItem);
          }
        }

        MethodItem.setAttribute("materialCount", MaterialXmlElems.Count.ToString());
      }

      _ArasUtilObj.WriteItemXml(MethodItem, "UpdatePdmFileData.SynchronizeUsedMaterials -> ");

      // A null result is ignored; a non-empty one is handed to ProcessCustomMethodResult.
      Item MethodResultItem = MethodItem.apply();
      if (MethodResultItem != null)
      {
        _ArasUtilObj.CheckItem(MethodResultItem);
        if (!MethodResultItem.isEmpty())
        {
          ProcessCustomMethodResult(MethodName, MethodResultItem);
        }
      }
    }

    /// <summary>
    /// Sends catalog identifiers to a configured server method as numbered attributes. Both
    /// identifier lists are optional, but at least one element must be present for the call to
    /// happen.
    /// </summary>
    private void ProcessCatalogContent(Item SourceItem, XmlElement PdmObjXmlElement)
    {
      string MethodName = _PdmSessionInfoObj.GetProcessCatalogContentMethod();
      if (_ArasUtilObj.IsNullOrEmpty(MethodName))
      {
        return;
      }

      IList<XmlElement> PartXmlElems = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { "d", "CatalogPartIdentifiers" });
      IList<XmlElement> CadXmlElems = _XmlUtilObj.GetChildXmlElements(PdmObjXmlElement, new List<string>() { "d", "CatalogCadIdentifiers" });
      if ((PartXmlElems == null || PartXmlElems.Count == 0)
       && (CadXmlElems == null || CadXmlElems.Count == 0))
      {
        return;
      }

      Item MethodItem = _Innovator.newItem(SourceItem.getType(), MethodName);
      MethodItem.setID(SourceItem.getID());
      MethodItem.setProperty("classification", SourceItem.getProperty("classification"));

      // Only a single identifier element is used. With two or more, their "c" entries are not
      // sent, but the method is still called.
      if (PartXmlElems != null && PartXmlElems.Count == 1)
      {
        IList<XmlElement> PropXmlElems = _XmlUtilObj.GetChildXmlElements(PartXmlElems[0], "c");
        if (PropXmlElems != null && PropXmlElems.Count > 0)
        {
          for (int i = 0; i < PropXmlElems.Count; i++)
          {
            // Example: entries "X" and "Y" give referencedPart_0="X", referencedPart_1="Y" and
            // referencedPartCount="2".
            MethodItem.setAttribute("referencedPart_" + i, PropXmlElems[i].InnerText);
          }

          MethodItem.setAttribute("referencedPartCount", PropXmlElems.Count.ToString());
        }
      }

      if (CadXmlElems != null && CadXmlElems.Count == 1)
      {
        IList<XmlElement> PropXmlElems = _XmlUtilObj.GetChildXmlElements(CadXmlElems[0], "c");
        if (PropXmlElems != null && PropXmlElems.Count > 0)
        {
          for (int i = 0; i < PropXmlElems.Count; i++)
          {
            MethodItem.setAttribute("referencedCad_" + i, PropXmlElems[i].InnerText);
          }

          MethodItem.setAttribute("referencedCadCount", PropXmlElems.Count.ToString());
        }
      }

      _ArasUtilObj.WriteItemXml(MethodItem, "UpdatePdmFileData.ProcessCatalogContent -> ");

      Item MethodResultItem = MethodItem.apply();
      if (MethodResultItem != null)
      {
        _ArasUtilObj.CheckItem(MethodResultItem);
        if (!MethodResultItem.isEmpty())
        {
          // The reply is read only for a "message" attribute, which is shown to the user.
          string Message = MethodResultItem.getAttribute("message", "");
          if (!_ArasUtilObj.IsNullOrEmpty(Message))
          {
            AddMessageToUser(Message);
          }
        }
      }
    }

    /// <summary>
    /// Marks a CAD document as having specific CAD files when the client sends exactly
    /// "HasSpecificCadFiles=true". The change is queued in the file map and written together with
    /// the other file updates.
    /// </summary>
    private void UpdateMultishapeInfo(Item SourceItem, XmlElement PdmObjXmlElement, bool CreateNewVersion, ref IDictionary<string, ObjToBeUpdated> FileObjsToBeUpdated
    )
    {
      string MultishapeInfoTag = _PdmSessionInfoObj.GetSessionInfoAttribute("MultishapeInfoXmlTag");
      XmlElement MultishapeXmlElem = _XmlUtilObj.GetFirstChildXmlElement(PdmObjXmlElement, MultishapeInfoTag);
      if (MultishapeXmlElem == null)
      {
        _Log.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> no '" + MultishapeInfoTag + "' tag", true);
        return;
      }

      string SpecificCadFilesAttr = _PdmSessionInfoObj.GetSessionInfoAttribute("SpecificCadFilesAttr");

      string MultishapeInfoFromClient = MultishapeXmlElem.InnerText;
      _Log.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> MultishapeInfoFromClient:'" + MultishapeInfoFromClient + "'", true);
      if (MultishapeInfoFromClient == "HasSpecificCadFiles=true")
      {
        string SourceItemType = SourceItem.getType();
        if (_PdmSessionInfoObj.IsCadDoc(SourceItemType))
        {
          string SpecificCadFilesAttrValue = SourceItem.getProperty(SpecificCadFilesAttr);
          _Log.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> SourceItem:'" + SourceItemType + "' / '" + SpecificCadFilesAttr + "' / '" + SpecificCadFilesAttrValue + "'", true);

          // Only a value other than "1" is queued, so an item that is already marked causes no
          // update.
          if (SpecificCadFilesAttrValue != "1")
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> setting '" + SpecificCadFilesAttr + "' to '1' (true)", true);

            ObjectUpdateUtil ObjectUpdateUtilObj = new ObjectUpdateUtil();
            ObjectUpdateUtilObj.UpdateObjSet(
                          SourceItem, SpecificCadFilesAttr, "1"
                        , ref FileObjsToBeUpdated, CreateNewVersion
                        );
          }
        }
      }
    }

    /// <summary>
    /// Writes position indexes on structure relations. The client string is turned into a query and
    /// an id-to-index dictionary, and each queried relation gets its index from the dictionary. Any
    /// exception is logged and swallowed, so the rest of the update goes on.
    /// </summary>
    private void SetChildPosIndexInfo(XmlElement PdmObjXmlElement, Item ItemToUpdate)
    {
      using (TimeTrace tt = new TimeTrace("UpdatePdmFileData.SetChildPosIndexInfo", _PdmSessionInfoObj, true))
      {
        try
        {
          _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> ItemToUpdate:'" + ItemToUpdate.getType() + "'/'" + ItemToUpdate.getID() + "'", true);
          // PdmObjToUpdate is used only for its name in the log.
          PdmObject PdmObjToUpdate = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ItemToUpdate, ref _Log);
          _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> PdmObjToUpdate:'" + PdmObjToUpdate.GetIdentifyingName(true) + "'", true);

          XmlElement ChildPosIndexInfoXmlElem = _XmlUtilObj.GetFirstChildXmlElement(PdmObjXmlElement, _PdmSessionInfoObj.GetChildPosIndexInfoXmlTag());
          if (ChildPosIndexInfoXmlElem == null)
          {
            _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> no '" + _PdmSessionInfoObj.GetChildPosIndexInfoXmlTag() + "' tag", true);
            return;
          }

          string ChildPosIndexInfoFromClient = ChildPosIndexInfoXmlElem.InnerText;
          _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> ChildPosIndexInfoFromClient:'" + ChildPosIndexInfoFromClient + "'", true);

          Dictionary<string, string> IndexDict = new Dictionary<string, string>();
          string InputStrForQuery = _PdmNodeUtilObj.ItemIdListStringToString(ChildPosIndexInfoFromClient, IndexDict);
          _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> InputStrForQuery:'" + InputStrForQuery + "', -> IndexDict.Count:" + IndexDict.Count.ToString(), true);
          tt.Log("after processing input string");

          // An empty query string means there is nothing to query, so no relation is changed.
          if (String.IsNullOrEmpty(InputStrForQuery))
          {
            return;
          }

          QueryUtil QueryUtilObj = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);
          IList<Item> StructureRelations = QueryUtilObj.QueryItemsFromString(InputStrForQuery);
          tt.Log("after querying the relation items");

          int Count = 0;
          foreach (Item StructureRelation in StructureRelations)
          {
            Count++;
            _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> structure relation item:'" + StructureRelation.getType() + "'/'" + StructureRelation.getID() + "' (" + Count + "/" + StructureRelations.Count + ")", true);
            PdmRelation StructureRelationPdmRel = new PdmRelation(_Innovator, _PdmSessionInfoObj, StructureRelation, true, ref _Log, "*", "*");

            string NewPositionIndexVal = "";
            // A queried relation missing from the dictionary gets an empty index value.
            if (IndexDict.ContainsKey(StructureRelation.getID()))
            {
              NewPositionIndexVal = IndexDict[StructureRelation.getID()];
            }

            IDictionary<string, string> UpdatedAttr = new Dictionary<string, string>();
            UpdatedAttr.Add(_PdmSessionInfoObj.GetPositionIndexAttr(), NewPositionIndexVal);

            Item UpdateResult;
            List<string> UpdatedAttributes;
            // Successful updates are added to the response; failures become error messages.
            PdmNode UpdatedPdmRel = StructureRelationPdmRel.UpdateAttributes(UpdatedAttr, out UpdateResult, out UpdatedAttributes, true, false);
            if (UpdateResult.isError())
            {
              AddErrorMessageToUser(UpdateResult);
            }
            else
            {
              _ResponseFactory.GetXmlElement(UpdatedPdmRel, ref _ResponseFunctionXmlElement);
            }
          }
          tt.Log("after updating the relation items");
        }
        catch (Exception ex)
        {
          _Log.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo -> caught exception:'" + ex.Message + "'", true);
          _Log.WriteLine(ex.StackTrace, true);
        }
      }
    }

    /// <summary>
    /// When design tables are used, moves each design table relation of the item to the newest
    /// generation of its target. For each target where GetItemGenerationInfo returns two different
    /// ids, a new relation to the newest generation is created, locked and answered, the old
    /// target's other design table relations are listed for deletion in the response, and the old
    /// relation is deleted.
    /// </summary>
    private void SynchronizeDesignTableRelations(Item SourceItem, bool UseVersioning)
    {
      if (!_PdmSessionInfoObj.UseDesignTables())
        return;

      // make sure that we update the latest generation of the design table relations
      string AmlString = null;

      // With versioning, the newest generation of the source item owns the new relations.
      if (UseVersioning)
      {
        SourceItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, SourceItem, out AmlString, true, null);

        _Log.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations -> AmlString:", true);
        _Log.WriteLine(AmlString, true);
      }

      PdmObject PdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref SourceItem, ref _Log);

      ICollection<PdmRelation> AssociatedRelationsObj = PdmObj.ExpandStoredDocStrucRels(GetSessionInfo().GetDesignTableRelationType());

      List<PdmRelation> AssociatedRelations = new List<PdmRelation>();

      foreach (PdmRelation AssocRel in AssociatedRelationsObj)
      {
        PdmObject AssociatedItem = AssocRel.GetTargetPdmObject();

        Item CurNewestGenAsItem = AssociatedItem.InternalItem;
        String itemId = null;
        String relatedId = null;
        _ArasUtilObj.GetItemGenerationInfo(_Innovator
                                           , CurNewestGenAsItem
                                           , ref itemId
                                           , ref relatedId
                                           , out AmlString
                                           , null
                                          );

        // Differing ids are taken to mean that a newer generation of the target exists.
        if (itemId != relatedId)
        {
          // we have to create a new relation from the newest generation of this item
          Item NewestGenerationOfItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, AssociatedItem.InternalItem, out AmlString, true, null);

          Item NewRelCreationResult = PdmObj.CreateRelation(
                                                NewestGenerationOfItem
                                              , GetSessionInfo().GetDesignTableRelationType()
                                              , null
                                              , ArasUtil.Versioning.False
                                              , null
                                              , null
                                              , null
                                              );
          _ArasUtilObj.CheckItem(NewRelCreationResult, "/" + GetSessionInfo().GetDesignTableRelationType());

          // lock and create response info
          PdmRelation NewPdmRelation = new PdmRelation(_Innovator, _PdmSessionInfoObj, NewRelCreationResult, true, ref _Log, "*", "*");
          // The new relation is locked with BasicLock; this method does not unlock it.
          NewPdmRelation.BasicLock();
          _ResponseFactory.GetXmlElement(NewPdmRelation, ref _ResponseFunctionXmlElement);

          // Store the relation because we want to delete it below
          AssociatedRelations.Add(AssocRel);

          // relations to delete
          PdmTreeUtil PdmTreeUtilObj = new PdmTreeUtil();
          ICollection<PdmRelation> expandedRels = PdmTreeUtilObj.ExpandSingleLevel(_Innovator
                                                                                 , GetSessionInfo()
                                                                                 , _ResponseXmlDoc
                                                                                 , _Log
                                                                                 , AssociatedItem
                                                                                 , GetSessionInfo().GetDesignTableRelationType()
                                                                                 , null
                                                                                 , false
                                                                                 , "CAD"
                                                                                 );
          // generate response info XML for these relations
          string newRelId = NewPdmRelation.InternalItem.getID();
          foreach (PdmRelation expandedRel in expandedRels)
          {
            string expandedRelId = expandedRel.InternalItem.getID();
            // Every design table relation of the old target other than the new one is reported
            // with a "relationToDelete" tag.
            if (newRelId != expandedRelId)
            {
              AddCustomTagToResponseXml("relationToDelete", expandedRelId);
            }
          }
        }

        // Deletes each collected old relation whose latest generation can still be found. A failed
        // delete is logged, and the loop continues.
        foreach (PdmRelation AssocPdmRel in AssociatedRelations)
        {
          PdmRelation CurrentPdmRelToBeDeleted = AssocPdmRel.GetLatestRelation();
          if (CurrentPdmRelToBeDeleted == null)
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations -> CurrentPdmRelToBeDeleted == null -> continuing !", true);
            continue;
          }

          try
          {
            DeleteInstanceRelation(AssocPdmRel, false, false);
          }
          catch(Exception ex)
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations -> could not delete relation, continuing (" + ex.Message + ")", true);
          }
        }
      }
    }

    /// <summary>
    /// Brings a CAD document's part family instance relations in line with the instances sent by
    /// the client, matched by name: missing relations are created, extra ones deleted and those
    /// with changed bounding boxes updated.
    /// </summary>
    private void SynchronizePartFamilyInstances(Item cadItem, XmlElement pdmObjXmlElement, string partFamilyInstanceRelName)
    {
      // Get existing relations from CAD Doc
      PdmObject cadPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref cadItem, ref _Log);
      Dictionary<string, IDictionary<string, string>> partFamRelInfoFromCad;
      Dictionary<string, PdmRelation> existingPartFamRels;

      CollectPartFamilyInstanceData(cadPdmObj, pdmObjXmlElement, partFamilyInstanceRelName, out partFamRelInfoFromCad, out existingPartFamRels);

      Dictionary<string, IDictionary<string, string>> surplusPartFamRelInfoFromCad = new Dictionary<string, IDictionary<string, string>>();
      Dictionary<string, PdmRelation> surplusPartFamRels = new Dictionary<string, PdmRelation>();
      Dictionary<string, PdmRelation> modifiedPartFamRels = new Dictionary<string, PdmRelation>();
      Dictionary<string, PdmRelation> unchangedPartFamRels = new Dictionary<string, PdmRelation>();
      // The four result maps are filled from the two inputs, and every matched name is removed
      // from existingPartFamRels along the way.
      MapToPartFamilyInstanceSets(partFamRelInfoFromCad, existingPartFamRels, surplusPartFamRelInfoFromCad, surplusPartFamRels, modifiedPartFamRels, unchangedPartFamRels);

      ProcessPartFamilyInstanceSets(cadPdmObj, partFamilyInstanceRelName, partFamRelInfoFromCad, surplusPartFamRelInfoFromCad, surplusPartFamRels, modifiedPartFamRels);
    }

    /// <summary>
    /// Reads the request's "partFamilyInstances/o" elements into name-to-bounding-box maps and
    /// indexes the stored relations by name. Stored relations without a name, and every relation
    /// after the first with a given name, are deleted at once.
    /// </summary>
    private void CollectPartFamilyInstanceData(PdmObject cadPdmObj, XmlElement pdmObjXmlElement, string partFamilyInstanceRelName,
        out Dictionary<string, IDictionary<string, string>> partFamRelInfoFromCad, out Dictionary<string, PdmRelation> existingPartFamRels)
    {
      // Get relations from CAD Doc
      ICollection<PdmRelation> cadPartFamRels = cadPdmObj.ExpandStoredDocStrucRels(partFamilyInstanceRelName);

      // Get relation info from request XML
      partFamRelInfoFromCad = new Dictionary<string, IDictionary<string, string>>();
      IList<XmlElement> instancesXmlElems = _XmlUtilObj.GetChildXmlElements(pdmObjXmlElement, new List<string>() { "partFamilyInstances", "o" });
      string partPropertiesTag = _PdmSessionInfoObj.GetPropertiesTag();
      if (instancesXmlElems != null && instancesXmlElems.Count > 0)
      {
        foreach (XmlElement instanceXmlElem in instancesXmlElems)
        {
          string partFamInstName = instanceXmlElem.GetAttribute("name");
          IDictionary<string, string> partFamInstAttrDict = new Dictionary<string, string>();
          // Only the six bounding-box values are compared and written; a missing value is stored
          // as whatever GetNodeValueByXPath returns for it.
          partFamInstAttrDict.Add("x_min", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"x_min\"]"));
          partFamInstAttrDict.Add("x_max", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"x_max\"]"));
          partFamInstAttrDict.Add("y_min", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"y_min\"]"));
          partFamInstAttrDict.Add("y_max", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"y_max\"]"));
          partFamInstAttrDict.Add("z_min", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"z_min\"]"));
          partFamInstAttrDict.Add("z_max", _XmlUtilObj.GetNodeValueByXPath(instanceXmlElem, partPropertiesTag + "/a[@name=\"z_max\"]"));

          // Instance names must be unique in the request; a repeated name makes Add throw.
          partFamRelInfoFromCad.Add(partFamInstName, partFamInstAttrDict);
        }
      }

      // Store existing relations in dictionary
      existingPartFamRels = new Dictionary<string, PdmRelation>();
      foreach (PdmRelation cadPartFamRel in cadPartFamRels)
      {
        string relName = cadPartFamRel.GetPdmAttrVal("name");
        if (String.IsNullOrEmpty(relName))
        {
          cadPartFamRel.Delete();
        }
        else if (!existingPartFamRels.ContainsKey(relName))
        {
          existingPartFamRels.Add(relName, cadPartFamRel);
        }
        else
        {
          cadPartFamRel.Delete();
        }
      }
    }

    /// <summary>
    /// Sorts by name. A matched name goes to modified or unchanged, depending on
    /// GetChangedAttributes. An unmatched request name becomes a surplus from CAD, to be created. A
    /// stored relation left in existingPartFamRels becomes a surplus in PDM, to be deleted.
    /// Example: request {A, B} and stored {B, C} give create A, compare B, delete C.
    /// </summary>
    private static void MapToPartFamilyInstanceSets(Dictionary<string, IDictionary<string, string>> partFamRelInfoFromCad, Dictionary<string, PdmRelation> existingPartFamRels,
          Dictionary<string, IDictionary<string, string>> surplusPartFamRelInfoFromCad, Dictionary<string, PdmRelation> surplusPartFamRels,
          Dictionary<string, PdmRelation> modifiedPartFamRels, Dictionary<string, PdmRelation> unchangedPartFamRels)
    {
      // iterate over CAD geometry relation info to determine surpluses in CAD and relations to be modified:
      foreach (string relName in partFamRelInfoFromCad.Keys)
      {
        IDictionary<string, string> cadInfo = partFamRelInfoFromCad[relName];
        if (existingPartFamRels.ContainsKey(relName))
        {
          PdmRelation cadPartFamRel = existingPartFamRels[relName];
          // Removing matched names leaves only the unmatched stored relations for the last loop.
          existingPartFamRels.Remove(relName);
          if (cadPartFamRel.GetChangedAttributes(cadInfo, false, true).Count > 0)
          {
            modifiedPartFamRels.Add(relName, cadPartFamRel);
          }
          else
          {
            unchangedPartFamRels.Add(relName, cadPartFamRel);
          }
        }
        else
        {
          surplusPartFamRelInfoFromCad.Add(relName, partFamRelInfoFromCad[relName]);
        }
      }

      // iterate over existing CAD geometry relations to determine surplusses in PDM:
      foreach (KeyValuePair<string, PdmRelation> entry in existingPartFamRels)
      {
        surplusPartFamRels.Add(entry.Key, entry.Value);
      }
    }

    /// <summary>
    /// Applies the sets in this order: create, delete, update.
    /// </summary>
    private void ProcessPartFamilyInstanceSets(PdmObject cadPdmObj, string partFamilyInstanceRelName, Dictionary<string, IDictionary<string, string>> partFamRelInfoFromCad,
        Dictionary<string, IDictionary<string, string>> surplusPartFamRelInfoFromCad, Dictionary<string, PdmRelation> surplusPartFamRels, Dictionary<string, PdmRelation> modifiedPartFamRels)
    {
      // create new relations for CAD surpluses
      foreach (KeyValuePair<string, IDictionary<string, string>> entry in surplusPartFamRelInfoFromCad)
      {
        _Log.WriteLine("surplus from CAD: " + entry.Key, true);

        IDictionary<string, string> attrDict = entry.Value;
        // The name is added to the request's own attribute map, so the created relation carries
        // it.
        attrDict.Add("name", entry.Key);
        cadPdmObj.CreateRelation(null, partFamilyInstanceRelName, attrDict, ArasUtil.Versioning.False, null, null, null);
      }

      // delete all relations for PDM surpluses
      foreach (KeyValuePair<string, PdmRelation> entry in surplusPartFamRels)
      {
        _Log.WriteLine("surplus in PDM: " + entry.Key, true);
        entry.Value.Delete();
      }

      // update all relations for modifications
      foreach (KeyValuePair<string, PdmRelation> entry in modifiedPartFamRels)
      {
        _Log.WriteLine("modified in PDM: " + entry.Key, true);
        Item updateResult;
        List<string> updatedAttributes;
        // The update uses the full set of request values for the name. UpdateAttributes reports
        // which attributes actually changed, and only those are logged.
        PdmRelation updatedPartFamRel = (PdmRelation)entry.Value.UpdateAttributes(partFamRelInfoFromCad[entry.Key], out updateResult, out updatedAttributes, true, false);

        if (updateResult.isError())
        {
          AddErrorMessageToUser(updateResult);
        }

        foreach (string attribute in updatedAttributes)
        {
          _Log.WriteLine("updated attribute '" + attribute + "'", true);
        }
      }
    }

    /// <summary>
    /// Synchronizes the source item's CAD link relations with '|'-separated lists from the client,
    /// where index i of the four lists describes one link target. Links that match by file name and
    /// sub class are kept (and moved when the target id changed), stored links left over are
    /// deleted, and targets left over get new relations.
    /// </summary>
    private void SynchronizeCadRelations(Item SourceItem, string SourceItemType,
      string LinkTargetFileNames, string LinkTargetClasses, string LinkTargetIds, bool UseVersioning,
      string LinkRelSubClasses)
    {
      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, LinkTargetFileNames = " + LinkTargetFileNames, true);
      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, LinkTargetClasses   = " + LinkTargetClasses, true);
      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, LinkTargetIds       = " + LinkTargetIds, true);
      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, LinkRelSubClasses   = " + LinkRelSubClasses, true);
      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, UseVersioning       = " + UseVersioning, true);

      // RemoveEmptyEntries drops empty positions: "a||b" gives two entries, which shifts the
      // pairing with the other lists.
      List<string> TargetFileNameList = new List<string>(LinkTargetFileNames.Split(new char[] { '|' }
                  , StringSplitOptions.RemoveEmptyEntries));
      List<string> TargetClassList = new List<string>(LinkTargetClasses.Split(new char[] { '|' }
                  , StringSplitOptions.RemoveEmptyEntries));
      List<string> TargetIdList = new List<string>(LinkTargetIds.Split(new char[] { '|' }
                  , StringSplitOptions.RemoveEmptyEntries));
      List<string> RelSubClassList = new List<string>(LinkRelSubClasses.Split(new char[] { '|' }
                  , StringSplitOptions.RemoveEmptyEntries));

      // Without relation sub classes from the client the sub class is derived from the source item type.
      if (RelSubClassList.Count == 0
          && 0 < TargetFileNameList.Count)
      {
        // Without sub classes from the client, every link gets the same sub class, chosen by
        // whether the source type is the configured drawing type or part type. Any other source
        // type ends link synchronization.
        string LinkRelSubClass = null;
        if (SourceItemType.Equals(_PdmSessionInfoObj.GetSessionInfoAttribute("CATDrawingType")))
        {
          LinkRelSubClass = _PdmSessionInfoObj.GetCadDrawingLinkSubClass();
        }
        else if (SourceItemType.Equals(_PdmSessionInfoObj.GetSessionInfoAttribute("CATPartType")))
        {
          LinkRelSubClass = _PdmSessionInfoObj.GetCadGeometryLinkSubClass();
        }
        if (!string.IsNullOrWhiteSpace(LinkRelSubClass))
        {
          for (int i = 0; i < TargetFileNameList.Count; i++)
          {
            RelSubClassList.Add(LinkRelSubClass);
          }
        }
        else
        {
          _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> SourceItemType:'"
            + SourceItemType + "' not supported for CAD link synchronization.", true);
          return;
        }
      }


      // All four lists must have the same length; otherwise the links are left as they are, with
      // only a log entry.
      if (TargetFileNameList.Count != TargetClassList.Count
          || TargetClassList.Count != TargetIdList.Count
          || TargetIdList.Count != RelSubClassList.Count)
      {
        _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> Different list lengths ("
          + TargetFileNameList.Count + " / " + TargetClassList.Count + " / " + TargetIdList.Count + " / " + RelSubClassList.Count + ")", true);
        return;
      }

      // Target classes are reduced to main classes before the lookups.
      for (int i = 0; i < TargetClassList.Count; ++i)
      {
        TargetClassList[i] = _PdmNodeUtilObj.GetPdmMainClass(TargetClassList[i]);
      }

      for (int i = 0; i < TargetFileNameList.Count; ++i)
      {
        _Log.WriteLine("[" + i + "]: TargetFileNameList: [" + TargetFileNameList[i] + "]", true);
        _Log.WriteLine("TargetClassList: [" + TargetClassList[i] + "]", true);
        _Log.WriteLine("TargetIdList: [" + TargetIdList[i] + "]", true);
        _Log.WriteLine("RelSubClassList: [" + RelSubClassList[i] + "]", true);
      }

      // With versioning, the relations are synchronized on the newest generation of the source,
      // and a newly created generation is reported by item number.
      if (UseVersioning)
      {
        string AmlString;

        string CurrentCadItemIdBefore = SourceItem.getProperty("id");

        SourceItem = _ArasUtilObj.GetNewestGenerationOfItem(_Innovator, SourceItem, out AmlString, true, null);
        if (CurrentCadItemIdBefore != null && !CurrentCadItemIdBefore.Equals(SourceItem.getProperty("id")))
        {
          AddMessageToUser("A new generation was created for object " + SourceItem.getProperty("item_number"));
        }

        _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> GetNewestGenerationOfItem AmlString:", true);
        _Log.WriteLine(AmlString, true);
      }

      PdmObject PdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref SourceItem, ref _Log);

      string RelClass = _PdmSessionInfoObj.GetCadDocStructMainClass();
      string RelSubClass = "";
      bool OnlyLatestRels = true;
      PdmTreeUtil PdmTreeUtilObj = new PdmTreeUtil();
      // Expands one level of CAD document structure relations, only the latest ones.
      ICollection<PdmRelation> ExpandedRelationObj
          = PdmTreeUtilObj.ExpandSingleLevel(
          _Innovator
        , GetSessionInfo()
        , _ResponseXmlDoc
        , _Log
        , PdmObj
        , RelClass
        , RelSubClass
        , OnlyLatestRels
        , "CAD");

      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, ExpandedRelations.Count = " + ExpandedRelationObj.Count, true);
      foreach (PdmRelation RelToDelete in ExpandedRelationObj)
      {
        _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, OldRelation.InternalItem.ToString() = " + RelToDelete.InternalItem.ToString(), true);
      }

      // relations of the structure sub class are ignored for deletion.
      string StructSubClass = _PdmSessionInfoObj.GetCadDocStructSubClass();

      List<PdmRelation> ExpandedRelationList = new List<PdmRelation>(ExpandedRelationObj);
      // Walks backwards so RemoveAt does not shift entries still to be checked. Relations of the
      // structure sub class are never matched or deleted here.
      for (int i = ExpandedRelationObj.Count - 1;
            i >= 0; i--)
      {
        string classification = ExpandedRelationList[i].InternalItem.getProperty("classification");
        if (!string.IsNullOrEmpty(classification)
          && classification.Equals(StructSubClass)
        )
        {
          ExpandedRelationList.RemoveAt(i);
        }
      }

      _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations, filtered ExpandedRelationList.Count = " + ExpandedRelationList.Count, true);

      // Without stored links, nothing is matched or deleted, and every target gets a new relation.
      if (0 < ExpandedRelationList.Count)
      {
        // FindSurplusLinks shrinks both sides: matched targets leave the four lists, and matched
        // relations leave ExpandedRelationList.
        List<PdmRelation> FittingRelations = FindSurplusLinks(ref TargetFileNameList, ref TargetClassList
                  , ref TargetIdList, ref RelSubClassList, ref ExpandedRelationList);
        if (UseVersioning && _PdmSessionInfoObj.UseNx())
        {
          foreach (PdmRelation FittingRelation in FittingRelations)
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> FittingRelations: \nrelation '" + FittingRelation.GetIdentifyingName() + "' between '" + FittingRelation.GetSourcePdmObject().GetIdentifyingName() + "' and '" + FittingRelation.GetTargetPdmObject().GetIdentifyingName() + "'", true);
            _ResponseFactory.GetXmlElement(FittingRelation, ref _ResponseFunctionXmlElement);
          }
        }

        _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> remaining TargetFileNameList.Count:" + TargetFileNameList.Count + ", remaining ExpandedRelationList.Count:" + ExpandedRelationList.Count, true);

        // Delete superfluous relations
        foreach (PdmRelation OldRelation in ExpandedRelationList)
        {
          // An old relation whose latest generation cannot be found is skipped.
          PdmRelation CurrentPdmRelToBeDeleted = OldRelation.GetLatestRelation();
          if (CurrentPdmRelToBeDeleted == null)
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> CurrentPdmRelToBeDeleted == null -> continuing !", true);
            continue;
          }

          string oldRelId = OldRelation.InternalItem.getID();
          string relationName = OldRelation.GetPdmClass(true);
          PdmObject targetObj = OldRelation.GetTargetPdmObject();
          string relationIdentStr = "relation '" + relationName + "' between '" + PdmObj.GetIdentifyingName() + "' and '" + targetObj.GetIdentifyingName() + "'";
          // The user is told about the deletion whether it succeeded or failed. On success with
          // UseNx, the deleted id is also tagged in the response.
          Item deleteResultItem = OldRelation.Delete();
          if (deleteResultItem.isError())
          {
            _Log.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> could not delete relation'" + deleteResultItem.getErrorString() + "'", true);
            AddMessageToUser("Could not delete " + relationIdentStr + ", " + deleteResultItem.getErrorString(), MessageType.Error);
          }
          else
          {
            AddMessageToUser("Deleted " + relationIdentStr);
            if (_PdmSessionInfoObj.UseNx())
            {
              AddCustomTagToResponseXml("relationToDelete", oldRelId);
            }
          }
        }
      }

      //
      // Create new relations
      //
      for (int i = 0; i < TargetFileNameList.Count; ++i)
      {
        _Log.WriteLine(@"[" + i + @"]   :", true);
        _Log.WriteLine(@"TargetFileName: [" + TargetFileNameList[i] + "]", true);
        _Log.WriteLine(@"TargetClass   : [" + TargetClassList[i] + "]", true);
        _Log.WriteLine(@"TargetId      : [" + TargetIdList[i] + "]", true);
        _Log.WriteLine(@"RelSubClass   : [" + RelSubClassList[i] + "]", true);

        string LogInfo = "/" + RelClass + "/" + RelSubClassList[i];

        Dictionary<string, string> dClass = new Dictionary<string, string>();
        dClass.Add("classification", RelSubClassList[i]);

        Item TargetCadItem = null;

        // "-" marks an unknown target id or class. Such a target is only logged and gets no
        // relation.
        if ((TargetIdList[i] == "-") || (TargetClassList[i] == "-"))
        {
          _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations -> ["
            + TargetFileNameList[i] + "]/["
            + TargetClassList[i] + "]/["
            + TargetIdList[i] + "] -> target ID or class not defined, cannot create relation", true);
        }
        else
        {
          _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations -> retrieving ["
            + TargetFileNameList[i] + "]/["
            + TargetClassList[i] + "]/["
            + TargetIdList[i] + "]", true);

          TargetCadItem = _Innovator.getItemById(TargetClassList[i], TargetIdList[i]);
          if (TargetCadItem == null || TargetCadItem.isError())
          {
            _Log.WriteLine(@"UpdatePdmFileData.SynchronizeCadRelations -> could not retrieve ["
              + TargetFileNameList[i] + "]/["
              + TargetClassList[i] + "]/["
              + TargetIdList[i] + "], continuing", true);
          }
        }


        if (TargetCadItem != null)
        {
          // The creation result goes to CheckItem with the relation class and sub class as
          // context.
          Item CliRelationResult = PdmObj.CreateRelation(TargetCadItem
                                                      , RelClass
                                                      , dClass
                                                      , ArasUtil.Versioning.False
                                                      , null, null, null);
          _ArasUtilObj.CheckItem(CliRelationResult, LogInfo);

          Item TargetCadItemObj = TargetCadItem;
          PdmObject PdmCadObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref TargetCadItemObj, ref _Log);
          AddMessageToUser("Created relation '" + LogInfo + "' between '" + PdmObj.GetIdentifyingName() + "' and '" + PdmCadObj.GetIdentifyingName() + "'");

          PdmRelation NewlyCreatedRelation = new PdmRelation(_Innovator, _PdmSessionInfoObj, CliRelationResult, true, ref _Log, "*", "*");
          _ResponseFactory.GetXmlElement(NewlyCreatedRelation, ref _ResponseFunctionXmlElement);
        }
      }
    }

    /// <summary>
    /// Matches requested link targets against stored link relations and returns the relations that
    /// are kept. A target fits a relation when the target's file name and the relation's sub class
    /// are equal, and the first fitting relation from the end of the list is taken. Both matched
    /// entries are removed from their lists, so afterwards the lists hold only targets to create
    /// and relations to delete.
    /// </summary>
    private List<PdmRelation> FindSurplusLinks(ref List<string> TargetFileNameList, ref List<string> TargetClassList,
                                           ref List<string> TargetIdList, ref List<string> RelSubClassList,
                                           ref List<PdmRelation> ExpandedRelationList)
    {
      List<PdmRelation> FittingRelations = new List<PdmRelation>();

      // Repeats the caller's length check, because indexes must pair across all four lists.
      if (TargetFileNameList.Count != TargetClassList.Count)
      {
        throw new PwbException("UpdatePdmFileData.FindSurplusLinks -> TargetFileNameList.Count(" + TargetFileNameList.Count + ") != TargetClassList.Count(" + TargetClassList.Count + ") !", "");
      }

      if (TargetIdList.Count != TargetClassList.Count)
      {
        throw new PwbException("UpdatePdmFileData.FindSurplusLinks -> TargetIdList.Count(" + TargetIdList.Count + ") != TargetClassList.Count(" + TargetClassList.Count + ") !", "");
      }

      if (RelSubClassList.Count != TargetClassList.Count)
      {
        throw new PwbException("UpdatePdmFileData.FindSurplusLinks -> RelSubClassList.Count(" + RelSubClassList.Count + ") != TargetClassList.Count(" + TargetClassList.Count + ") !", "");
      }

      _Log.WriteLine(@"UpdatePdmFileData.FindSurplusLinks, TargetFileNameList.Count = " + TargetFileNameList.Count, true);
      // Iterating backwards keeps RemoveAt from shifting indexes not yet visited, on both lists.
      for (int i = TargetFileNameList.Count - 1; i >= 0; --i)
      {
        string currTargetFileName = TargetFileNameList[i];
        string currTargetClass = TargetClassList[i];
        string currTargetId = TargetIdList[i];
        string currTargetRelSubClass = RelSubClassList[i];

        _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> processing [" + currTargetFileName + "]/[" + currTargetClass + "]/[" + currTargetId  + "]/[" + currTargetRelSubClass + "]", true);
        bool FoundFit = false;
        for (int j = ExpandedRelationList.Count - 1; j >= 0; --j)
        {
          PdmRelation CurrentExpandedRelation = ExpandedRelationList[j];
          PdmObject CurrentExpandedTargetObj = CurrentExpandedRelation.GetTargetPdmObject();

          string currExpRelTargetId = CurrentExpandedTargetObj.InternalItem.getID();
          string currExpRelRelSubClass = CurrentExpandedRelation.InternalItem.getProperty("classification");
          // The target's attribute dictionary is built before its file name is read from the PWB
          // info attributes.
          CurrentExpandedTargetObj.BuildAttributeDictionary(null, true);
          string currExpRelTargetFileName = CurrentExpandedTargetObj.GetPwbInfoAttributeValue(GetSessionInfo().GetFileNamePwbAttr()).Key;

          _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> Id:'" + currExpRelTargetId + "', file name:'" + currExpRelTargetFileName + "'", true);

          // When file name and sub class fit: a target id of "-" accepts the relation as it is, an
          // equal id keeps it, and a different id moves it to the requested generation.
          if (   currExpRelTargetFileName == currTargetFileName          // NOTE: this is no unique criterion!
              && currExpRelRelSubClass == currTargetRelSubClass
              ) 
          {
            PdmRelation OldRelation = ExpandedRelationList[j];
            if (currTargetId.Equals("-"))
            {
              _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> Id:'" + currExpRelTargetId + "', file name:'" + currExpRelTargetFileName + "' -> target file name and relation sub class fit, target ID is not defined", true);
            }
            else if (currExpRelTargetId == currTargetId)
            {
              _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> Id:'" + currExpRelTargetId + "', file name:'" + currExpRelTargetFileName + "' -> target file name and relation sub class and target ID fit", true);
            }
            else
            {
              _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> Id:'" + currExpRelTargetId + "', file name:'" + currExpRelTargetFileName + "' -> target file name and relation sub class fit, target ID is different", true);

              // Only type and id are set on the new target item, and that is all
              // MoveToDifferentTargetObjGeneration receives.
              Item tmpTarget = _Innovator.newItem(currTargetClass);
              tmpTarget.setID(currTargetId);
              PdmObject NewTargetPdmObjectNode = new PdmObject(_Innovator, _PdmSessionInfoObj, ref tmpTarget, ref _Log);
              Item MoveToDifferentTargetObjGenerationResult = CurrentExpandedRelation.MoveToDifferentTargetObjGeneration(NewTargetPdmObjectNode);
              if (MoveToDifferentTargetObjGenerationResult.isError())
              {
                _Log.WriteLine("UpdatePdmFileData.FindSurplusLinks -> could not move relation, '" + MoveToDifferentTargetObjGenerationResult.getErrorString() + "'", true);
              }
              else
              { 
                // When the move returns exactly one item, that item replaces OldRelation in the
                // returned list.
                if (MoveToDifferentTargetObjGenerationResult.getItemCount() == 1)
                {
                  OldRelation = new PdmRelation(_Innovator, GetSessionInfo(), MoveToDifferentTargetObjGenerationResult, true, ref _Log, "*", "*");
                }
              
                if (_PdmSessionInfoObj.UseNx())
                {
                  AddMessageToUser("Updated " + CurrentExpandedRelation.GetPdmClass() + " relation to newest object version between '"
                    + CurrentExpandedRelation.GetSourcePdmObject().GetIdentifyingName() + "' and '"
                    + CurrentExpandedRelation.GetTargetPdmObject().GetIdentifyingName() + "'");

                  _ResponseFactory.GetXmlElement(OldRelation, ref _ResponseFunctionXmlElement);
                }
              }
            }

            // A failed move still counts as a fit, so the relation is neither deleted nor created
            // again.
            FoundFit = true;
            FittingRelations.Add(OldRelation);
            ExpandedRelationList.RemoveAt(j);
            break;
          }
        }

        // Removing index i is safe because all lists are walked from the end.
        if (FoundFit)
        {
          TargetFileNameList.RemoveAt(i);
          TargetClassList.RemoveAt(i);
          TargetIdList.RemoveAt(i);
          RelSubClassList.RemoveAt(i);
        }
      }

      return FittingRelations;
    }

    // Returns the corresponding cadItem or partID of an PDM Item, 
    // if CAD integration is set to structure OR geometry
    public Item getReferencedItem(Item PdmObjItem, string RequestedPdmType)
    {
      // Here we need to look which Type was requested:
      // If the PdmObjItem itself has the right type
      // No need to look for a referenced one
      if (PdmObjItem.getType() == RequestedPdmType)
      {
        return PdmObjItem;
      }

      // Otherwise we need the referenced Item
      string CadFileType = GetSessionInfo().GetCadFileType();
      // Only the part type and the CAD file type are linked here: part to its CAD file, CAD file
      // to its part. Any other pair of types, and any error result, ends in the log entry and null
      // below.
      string PartType = GetSessionInfo().GetArasBomObjectType();

      if (PdmObjItem.getType() == PartType
        && RequestedPdmType == CadFileType)
      {
        PdmObject PdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref PdmObjItem, ref _Log);

        Item CadItem = PdmObj.GetFileItemOfPart();
        if (CadItem == null)
        {
          _Log.WriteLine("UpdatePdmFileData.getReferencedItem -> CadItem == null", true);
          return null;
        }
        else if (CadItem.isError())
        {
          // An error item is logged and falls through to the final null return.
          _Log.WriteLine(_ArasUtilObj.GetErrorMessage(CadItem), true);
        }
        else
        {
          return CadItem;
        }
      }
      else if (RequestedPdmType == PartType
        && PdmObjItem.getType() == CadFileType)
      {
        PdmObject PdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref PdmObjItem, ref _Log);

        Item PartItem = PdmObj.GetPartItemOfFile(false);
        if (PartItem == null)
        {
          _Log.WriteLine("UpdatePdmFileData.getReferencedItem -> PartItem == null", true);
          return null;
        }
        else if (PartItem.isError())
        {
          _Log.WriteLine(_ArasUtilObj.GetErrorMessage(PartItem), true);
        }
        else
        {
          return PartItem;
        }
      }

      _Log.WriteLine("UpdatePdmFileData.getReferencedItem -> Getting Referenced Item fails.", true);
      return null;
    }

    /// <summary>
    /// Applies the collected attribute values with one PdmObject update per item and adds each
    /// result to UpdatedPdmObjs. The version flag combines the entry's own flag with the refresh
    /// entry's flag. The refresh entry is then removed, so PerformAction answers this item from the
    /// list instead. A result with a different revision is replaced by the original object.
    /// </summary>
    private void UpdatePdmObjAttributes(
          IDictionary<string, ObjToBeUpdated> ObjsToBeUpdated
        , ref IDictionary<string, ObjToBeRefreshed> ObjsToBeRefreshed
        , ref IList<PdmObject> UpdatedPdmObjs
      )
    {
      using (TimeTrace tt = new TimeTrace("UpdatePdmFileData.UpdatePdmObjAttributes", _PdmSessionInfoObj, true))
      {
        foreach (string OriginalItemId in ObjsToBeUpdated.Keys)
        {
          ObjToBeUpdated ObjToBeUpdated = ObjsToBeUpdated[OriginalItemId];

          bool CreateNewVersion = ObjToBeUpdated.CreateNewVersion;
          if (ObjsToBeRefreshed.ContainsKey(OriginalItemId))
          {
            CreateNewVersion = CreateNewVersion || ObjsToBeRefreshed[OriginalItemId].CreateNewVersion;
            ObjsToBeRefreshed.Remove(OriginalItemId);
          }

          Item ItemToBeUpdated = ObjToBeUpdated.ItemToBeUpdated;
          IDictionary<string, string> Attributes = ObjToBeUpdated.Attributes;

          PdmObject OriginalPdmObj = new PdmObject(_Innovator, GetSessionInfo(), ref ItemToBeUpdated, ref _Log);

          Item CurrentItem;
          // New versions are created only before the final update. A true CreateNewVersion in
          // "UpdateBeforeFileUpload" gives Versioning.True, the same flag in
          // "UpdateAfterFileUpload" gives Versioning.False, and a false flag always gives False.
          ArasUtil.Versioning Versioning = (!CreateNewVersion || IsLastUpdate()) ? ArasUtil.Versioning.False : ArasUtil.Versioning.True;
          PdmObject CurrentPdmObj;

          // Multishape special-permission updates of CAD documents update the original item
          // without fetching its latest generation and without the new-generation flag.
          if (_PdmSessionInfoObj.MultishapeSpecialPermissions()
            && _PdmSessionInfoObj.IsMultishapeSpecialPermissionUpdate()
            && _PdmSessionInfoObj.IsCadDoc(OriginalPdmObj.GetPdmMainClass())
          )
          {
            _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> special case: IsMultishapeSpecialPermissionUpdate", true);
            bool IsNewGeneration = false;
            bool IsOldEgoState = true;
            CurrentPdmObj = OriginalPdmObj.UpdateAttributes(Attributes
                                                            , out CurrentItem
                                                            , Versioning
                                                            , IsNewGeneration, IsOldEgoState);
          }
          else
          {
            // Normal path: the update is applied to the latest generation of the item.
            CurrentPdmObj = OriginalPdmObj.GetLatest(true).UpdateAttributes(Attributes, out CurrentItem, Versioning, true, false);
          }
          tt.Log("1 - after OriginalPdmObj.GetLatest().UpdateAttributes");
          // The object's flag records which versioning was actually requested.
          CurrentPdmObj.CreateNewVersion = (Versioning == ArasUtil.Versioning.True);

          if (CurrentItem.isError())
          {
            AddErrorMessageToUser(CurrentItem);
          }
          else
          {
            // additional logging
            string CadFileType = _PdmSessionInfoObj.GetCadFileType();
            string ClassFromCad = "/" + CadFileType + "/" + ItemToBeUpdated.getProperty("classification");
            string RevAttrName = _PdmSessionInfoObj.RevisionAttribute();
            _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> RevAttrName:'" + RevAttrName + "'", true);
            _Log.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> ItemToBeUpdated:'"
              + ItemToBeUpdated.getID() + "/" + ItemToBeUpdated.getProperty(RevAttrName) + "/" + ItemToBeUpdated.getProperty("classification")
              + "', Result:'"
              + CurrentItem.getID() + "/" + CurrentItem.getProperty(RevAttrName) + "/" + CurrentItem.getProperty("classification")
              + "', ClassFromCad:'" + ClassFromCad + "'"
              , true);

            // A drawing that got a new item id supersedes the original when its revision stayed
            // the same, or in any phase other than the final update.
            if (_PdmSessionInfoObj.IsCatDrawingType(ClassFromCad)
                  && CurrentItem.getID() != ItemToBeUpdated.getID())
            {
              if (CurrentItem.getProperty(RevAttrName) == ItemToBeUpdated.getProperty(RevAttrName)
                  || !IsLastUpdate())
              {
                CurrentPdmObj.PwbSupersedes = ItemToBeUpdated.getID();
              }
            }

            // A changed revision undoes the update for the answer: the original object is returned
            // with no new version and no supersede id. Two missing revisions compare equal.
            if (CurrentItem.getProperty(RevAttrName) != ItemToBeUpdated.getProperty(RevAttrName))
            {
              // A different revision was returned: keep the original object
              // without new version and without superseding.
              CurrentPdmObj = OriginalPdmObj;
              CurrentPdmObj.CreateNewVersion = false;
              CurrentPdmObj.PwbSupersedes = null;
            }

            // Error results are not added, so PerformAction builds no response element for them.
            UpdatedPdmObjs.Add(CurrentPdmObj);
          }
        }
      }
    }

    /// <summary>
    /// Turns one mapping string and its value into a pending update. The mapping string gives the
    /// direction, target attribute and referenced type, and "PdmToCad" mappings are skipped. The
    /// target item is the object itself or its part or CAD file counterpart. The value goes into
    /// the part map for type "Part" and into the file map for every other type.
    /// </summary>
    private void PrepareAttributeUpdate(
                Item PdmObjectItem, string CadAttrName, string CadAttrValue
              , ref IDictionary<string, ObjToBeUpdated> PartObjsToBeUpdated
              , ref IDictionary<string, ObjToBeUpdated> FileObjsToBeUpdated
              , ObjectInputData PdmObjInputData
      )
    {
      // The version flag comes from the request element of the object that carried the property,
      // even when its counterpart is the item being updated.
      bool CreateNewVersion = PdmObjInputData.CreateNewVersion;

      string UpdateDirection = GetSessionInfo().GetAttrUpdateDirectionFromValue(CadAttrName);
      string MappedAttrName = GetSessionInfo().GetMappedAttrNameFromValue(CadAttrName);
      string ReferencedType = GetSessionInfo().GetReferencedTypeFromValue(CadAttrName);
      _Log.WriteLine("UpdatePdmFileData.PrepareAttributeUpdate -> to be updated: " + CadAttrName + " (" + CadAttrValue + " | Direction: " + UpdateDirection + " | ReferencedType: " + ReferencedType + ")", true);

      // nothing to be done here
      if (UpdateDirection == "PdmToCad")
      {
        return;
      }

      string CadFileType = GetSessionInfo().GetCadFileType();
      UpdateObject UpdatableObj = new UpdateObject(MappedAttrName, CadAttrValue, UpdateDirection, ReferencedType, CadFileType);

      // retrieve partItem, fileItem, etc. 
      Item UpdatableObjItem = this.getReferencedItem(PdmObjectItem, UpdatableObj.GetPdmType());
      // When no counterpart is found, the value is dropped without a message.
      if (UpdatableObjItem != null)
      {
        if (UpdatableObjItem.getID() != PdmObjectItem.getID() && !PdmObjInputData.IsNewRevisionCreated())
        {
          XmlNode nodeFromTraversal = _RequestFunctionElement.SelectSingleNode("o[a/@name=\"OBID\" and a=\"" + UpdatableObjItem.getID() + "\"]");
          if (nodeFromTraversal != null && nodeFromTraversal is XmlElement)
          {
            XmlElement oElementFromTraversal = (XmlElement)nodeFromTraversal;
            string CreateNewVersionXmlTag = _PdmSessionInfoObj.GetSessionInfoDictionary()["CreateNewVersionPwbInfoAttribute"];
            string CreateNewVersionCadValue = oElementFromTraversal.GetAttribute(CreateNewVersionXmlTag);
            bool CreateNewVersionPlm = _ArasUtilObj.ParseBoolean(CreateNewVersionCadValue, false);
          }
        }

        if (ReferencedType == "Part")
        {
          new ObjectUpdateUtil().UpdateObjSet(
                            UpdatableObjItem
                          , UpdatableObj.GetName(), UpdatableObj.GetValue()
                          , ref PartObjsToBeUpdated, CreateNewVersion
                          );
        }
        else
        {
          new ObjectUpdateUtil().UpdateObjSet(
                            UpdatableObjItem
                          , UpdatableObj.GetName(), UpdatableObj.GetValue()
                          , ref FileObjsToBeUpdated, CreateNewVersion
                          );
        }
      }
    }

    /// <summary>
    ///   Converts a string with '{' and '}' as list-designators
    ///   into a string array
    /// </summary>
    /// <param name="StringToConvert">
    ///   string representing a list enclosed by '{' and '}'
    /// </param>
    /// <returns>
    ///   The converted string array
    /// </returns>
    private string[] StringToList(string StringToConvert)
    {
      _ArasUtilObj.CheckForNull(StringToConvert, "Parameter StringToConvert is null.");

      string s = _ArasUtilObj.TrimString(StringToConvert, '{', '}');
      char[] separator = new char[] { '}', '{' };

      // Splitting on both brace characters with empty entries removed gives one entry per braced
      // item: "{a}{b}" gives ["a", "b"]. Empty items vanish, so "{a}{}{c}" gives only two entries
      // and can then fail the callers' length checks.
      return s.Split(separator, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// True only for "UpdateAfterFileUpload", the final update phase; the comparison is
    /// case-sensitive.
    /// </summary>
    protected bool IsLastUpdate()
    {
      if (this.GetUpdateInformation() == "UpdateAfterFileUpload")
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// True only for the exact value "Refresh", which IsCalledDuringUpdate does not count as an
    /// update phase.
    /// </summary>
    protected bool IsRefresh()
    {
      if (this.GetUpdateInformation() == "Refresh")
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// A missing "information" attribute gives the empty string, so every phase check returns false
    /// for it.
    /// </summary>
    private string GetUpdateInformation()
    {
      string UpdateInformation = string.Empty;
      if (_RequestFunctionElement.HasAttribute("information"))
      {
        UpdateInformation = _RequestFunctionElement.GetAttribute("information");
      }
      return UpdateInformation;
    }

    /// <summary>
    /// Decides whether the newest generation of an item is returned. With the BOM part structure
    /// this holds during any update phase. Otherwise it holds only during an update phase and only
    /// for the four session types compared below; every other type keeps the generation from the
    /// request.
    /// </summary>
    protected bool ReturnNewestGenerationOfItem(string Type)
    {
      // return true for BOM - BOM item relations have to be generic item relations with the iteration items always!
      if (GetSessionInfo().UseBomPartStructure())
      {
        // return true for BOM
        return IsCalledDuringUpdate();
      }

      // BOM is false, we have OD-Structure - Structure (relations[=items in plm]) can be old instead of new.
      if (!IsCalledDuringUpdate())
      {
        return false;
      }

      string SaveDrawingType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATDrawingType"];
      if (Type == SaveDrawingType)
      {
        return true;
      }
      string SaveCatalogType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CatalogType"];
      if (Type == SaveCatalogType)
      {
        return true;
      }
      string SaveCATProcessType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATProcessType"];
      if (Type == SaveCATProcessType)
      {
        return true;
      }
      string SaveDesignTableType = _PdmSessionInfoObj.GetSessionInfoDictionary()["CATDesignTableType"];
      if (Type == SaveDesignTableType)
      {
        return true;
      }

      return false;
    }

    /// <summary>
    /// These three values are the update phases; "Refresh" and any other value are not.
    /// </summary>
    protected bool IsCalledDuringUpdate()
    {
      switch (GetUpdateInformation())
      {
        case "UpdateBeforeFileUpload":
        case "RefreshClientSessionAfterFileUpload":
        case "UpdateAfterFileUpload":
          return true;
        default:
          return false;
      }
    }
  }
}

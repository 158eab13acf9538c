/*
 * Applies a CAD client's update request to PDM items and answers with response XML. CreateResponse
 * runs in fixed phases: an optional custom synchronization and orphan file deletion come first.
 * Each "o" element is then fetched, singly or in one batched query, and UpdatePdmObjectProperties
 * fills shared dictionaries of pending attribute values and one versioning record per item id.
 * UpdatePdmObjAttributes applies CAD values before part values and consumes those records, and a
 * later loop resolves generations, superseding and attribute propagation for the rest. Each "r"
 * element then updates its instance relation, and relations locked along the way are unlocked
 * last. The request's "information" attribute selects versioning and linking behaviour.
 */
using System;
using System.Xml;
using System.IO;
using System.Linq;
using System.Collections.Generic;

using Aras.IOM;
using Aras.Server.Core;
using CadSync;
using PdmActions;

namespace Mappings
{
    //------------------------------------------------
    // server package class: UpdatePdmFileData
    //------------------------------------------------
    internal class UpdatePdmFileData : PdmAction
    {
		//------------------------------------------------
		// fields
		//------------------------------------------------
        protected bool HasAttributeChanges;
        /// <summary>
        /// HasAttributeChanges and HasRelationChanges are reset to false at the start of every
        /// object element in CreateResponse, so they only describe the element currently being
        /// processed.
        /// </summary>
        protected bool HasRelationChanges;
		//------------------------------------------------
		// constructor: initializing values from base classes
		//------------------------------------------------
		public UpdatePdmFileData(Aras.IOM.Innovator innovator, XmlElement XmlElem, PdmSessionInfo aas, ref PwbArasCommon.TempFileWriter _writer ) : base(innovator, XmlElem, aas, ref _writer )
		{
		}
		//------------------------------------------------
        // method: UpdatePdmFileData.PerformAction
        //------------------------------------------------
        public override ResponseStringInfo CreateResponse()
        {
            // The scope covers the whole response build. The numbered trace messages "1" to "11"
            // that follow mark the phases, so a trace shows which phase a failing request had
            // reached.
            using( TraceScope _tracer = new TraceScope("UpdatePdmFileData.PerformAction", SessionInfo, true))
            {
                LogWriter.WriteLine("UpdatePdmFileData.PerformAction",true);

				// Collects relation items that the reference-element phase locked because they
				// were unlocked. The loop at the end of this method unlocks them and logs any
				// unlock failure instead of throwing. That loop is reached only when no exception
				// escapes the earlier phases.
				List<Item>	HoldItemsToBeUnlocked			= new List<Item>();

				String		_MessageTypeStringForExceptions	= "";
                // Besides the custom synchronization entries, this call outputs a message type
                // that decides what happens when ProcessCustomSyncInfoList throws. "ignore"
                // swallows the error, and "information" and "warning" show it and continue. Any
                // other value, including an empty string, shows an error and rethrows.
                List<BomInstance> CustomSyncInfoDataList = (new AttributeUpdater()).GetCustomSyncInfoList ( SessionInfo, LogWriter, RequestElement, out _MessageTypeStringForExceptions );

                LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
                    + "information:'"  + GetUpdateReason() + "', "
                    + "CustomSyncInfoDataList.Count:'"      + CustomSyncInfoDataList.Count.ToString() + "', "
                    + "MessageTypeStr:'"        + _MessageTypeStringForExceptions            + "'"
                    , true
                );

                // Only the exact attribute value "true" applies the setting; "True", "1" or a
                // missing attribute leave the session unchanged. The setting is applied before any
                // object element is read.
                String MultishapeSpecialPermissionUpdateStr = RequestElement.GetAttribute("MultishapeSpecialPermissionUpdate");
                if (!ArasHelper.IsNullOrEmpty(MultishapeSpecialPermissionUpdateStr) && MultishapeSpecialPermissionUpdateStr == "true")
                {
                    SessionInfo.ApplySetting("MultishapeSpecialPermissionUpdate", "true");
                }
				//Tracing
					_tracer.WriteMessage("1");

				// The custom synchronization runs only when entries were found, and it runs before
				// any object element is fetched below.
				if (CustomSyncInfoDataList.Count > 0)
				{
					try
					{
						(new PdmNodeUtil()).ProcessCustomSyncInfoList(Innovator, SessionInfo, LogWriter, CustomSyncInfoDataList);
					}
					catch(Exception TE)
					{
						// The error is always logged with its stack trace. Only the message type
						// chooses whether the user sees it and whether the update continues.
						LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> caught error:'"
							 + TE.Message + "'" , true );
						LogWriter.WriteLine(TE.StackTrace, true );

						//do not throw the error if the custom synchronization method failed 
						if (! _MessageTypeStringForExceptions.Equals("ignore") )
						{    
							// For example, with message type "warning" a failing sync shows a
							// warning and the update goes on with the object phase. With "error"
							// or an unknown value the exception leaves CreateResponse and nothing
							// further is processed.
							if ( _MessageTypeStringForExceptions.Equals("information") )
							{
								ShowMessage(TE.Message, PwbServerAddin.Base.MessageType.Information );
							}
							else if ( _MessageTypeStringForExceptions.Equals("warning") )
							{
								ShowMessage(TE.Message, PwbServerAddin.Base.MessageType.Warning );
							}
							else 
							{
								ShowMessage(TE.Message ,PwbServerAddin.Base.MessageType.Error );
								throw;
							}
						}
					}
				}
				//Tracing
					_tracer.WriteMessage("2");

				if ( SessionInfo.IsDeleteOrphanFilesAtUpdate() )
				{
					// filesToDelete is read only when the session enables deleting orphan files at
					// update. An empty value skips the deletion entirely.
					string FilesToDeleteStr = XmlQuery.GetSingleNodeValue( RequestElement, "filesToDelete" );
					
					LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> " + 
						"FilesToDeleteStr:[" + FilesToDeleteStr + "]" 
						, true);

					if ( !ArasHelper.IsNullOrEmpty( FilesToDeleteStr ) )
					{
						try
						{
							// The configured identity name decides whose rights are used. An empty
							// name deletes as the current session user; any other name is looked
							// up and granted for the duration of the deletion.
							string IdentityToDeleteFilesWith = SessionInfo.GetDeleteRelatedFilesAs();
							LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
								+ "deleting related files as '" 
								+ IdentityToDeleteFilesWith + "'" , true);

							if ( ArasHelper.IsNullOrEmpty ( IdentityToDeleteFilesWith ) )
							{
								CommonUtil.DeleteFiles( Innovator, LogWriter, FilesToDeleteStr );
							}
							else
							{
								Aras.Server.Security.Identity identity = Aras.Server.Security.Identity.GetByName( IdentityToDeleteFilesWith );
								// RevokeIdentity in the finally block runs only when GrantIdentity
								// returned true, and it also runs when DeleteFiles throws.
								bool ImpersonationOccurred = ArasHelper.GrantIdentity( Innovator, identity );
								try 
								{
									CommonUtil.DeleteFiles(Innovator, LogWriter, FilesToDeleteStr);
								}
								finally 
								{  
									if (ImpersonationOccurred) 
									{
										ArasHelper.RevokeIdentity( Innovator, identity );
									} 
								} 
							}
						}
						catch(Exception DeleteFilesException)
						{
							// Deletion failures never abort the update. They are logged, turned
							// into a warning for the user, and processing continues with the
							// object phase.
							LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> could not delete files ["
								+ FilesToDeleteStr + "] (" + DeleteFilesException.Message + ")."
								, true);

							LogWriter.WriteLine(DeleteFilesException.StackTrace, true );

							ShowMessage("Could not remove overwritten files (" 
								+ DeleteFilesException.Message + "). Please contact your administrator" ,
								 PwbServerAddin.Base.MessageType.Warning );
						}
					}
				}
				//Tracing
					_tracer.WriteMessage("3");

				if (SessionInfo.IsClaimAsNewGenerationEnabled())
				{
					// When claiming as a new generation is enabled, flexible item information is
					// saved from the raw request before any object is changed. A second save from
					// the updated objects follows after UpdatePdmObjAttributes.
					SessionInfo.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData", RequestElement);
					_tracer.WriteMessage("after RetrieveAndSaveFlexibleItemInfo");
				}
				
				// PartsToUpdate and CadToUpdate collect the attribute values that
				// UpdatePdmObjectProperties and PrepareAttributeUpdate want written. Their string
				// keys are matched against MainObjectsToVersion's item ids, and each dictionary is
				// applied later in one UpdatePdmObjAttributes call. MainObjectsToVersion holds one
				// PendingObjectRecord per processed item id.
				IDictionary<String,ObjectUpdateInfo> PartsToUpdate	= new Dictionary<String,ObjectUpdateInfo>();
				IDictionary<String,ObjectUpdateInfo> CadToUpdate		= new Dictionary<String,ObjectUpdateInfo>();
				IDictionary<String,PendingObjectRecord> MainObjectsToVersion		= new Dictionary<String,PendingObjectRecord>();
                // AllTypesAndIDs is used only in batched mode: it groups the object ids by server
                // item type for one combined query. AllObjectXmlElements keeps every object
                // element per id in request order; the versioning loop further down also reads it
                // to find an object's Versioning flag.
                IDictionary<String, IList<string>> AllTypesAndIDs   = new Dictionary<String, IList<string>>();
                Dictionary<String, List<XmlElement>> AllObjectXmlElements    = new Dictionary<String, List<XmlElement>>();

                // Chooses between fetching each object as its element is read and collecting all
                // ids for one batched query. Both paths end in UpdatePdmObjectProperties with the
                // same arguments. In batched mode, objects are processed in the order the query
                // returns them rather than in request order.
                bool execInMultipleSetMode = SessionInfo.IsUsePerformanceUpdate();

                // Each direct "o" child of the request describes one PDM object whose CAD-side
                // data is to be applied.
                foreach (XmlElement objectElement in XmlQuery.FindChildElements(RequestElement, "o"))
                {
					HasAttributeChanges = false;
					HasRelationChanges = false;

					VersionedItemInfo	CurrentObjectElement = new VersionedItemInfo( objectElement );
					string	CurrentObjType = CurrentObjectElement.ClassName();
					// ClassNameMapper turns the class name sent by the client into the main server
					// item type used for the query and for grouping ids.
					String	ServerObjType = ClassNameMapper.GetMainClass( CurrentObjType );
					string	CurrentObjId = CurrentObjectElement.ObjectId();
					// A missing object id stops the whole request here, before anything for this
					// element is fetched or changed.
					ArasHelper.RequireNotNull( (object)CurrentObjId );
					if ( !execInMultipleSetMode )
					{   // single set per execution
                        // In single mode every element triggers its own query. RequireItem turns a
                        // missing item into an exception that aborts the request, so later
                        // elements are not processed.
                        Item ByIDType = Innovator.getItemById(ServerObjType, CurrentObjId);
                        ArasHelper.RequireItem(ByIDType, "Object of type '" + ServerObjType + "' does not exist.", (string)null);
                        String userDefinedAttributes = "";
                        // The user-defined attribute group is read from the fetched item and
                        // defaults to an empty string. UpdatePdmObjectProperties uses it to pick
                        // the label mappings for user-defined attributes.
                        userDefinedAttributes = ByIDType.getProperty(SessionInfo.GetGroupAttributeNameForUserAttributes(), "");
                        UpdatePdmObjectProperties(ByIDType, objectElement, CurrentObjectElement, ref PartsToUpdate, ref CadToUpdate, ref MainObjectsToVersion, userDefinedAttributes);
                        _tracer.WriteMessage("3.1 - after UpdatePdmObjectProperties");
					}
                    else
                    {
                        // Several elements with the same object id are kept together in arrival
                        // order. Each one later gets its own UpdatePdmObjectProperties call
                        // against the single item the batched query returns for that id.
                        if (!AllObjectXmlElements.ContainsKey(CurrentObjId))
                        {
                            AllObjectXmlElements.Add(CurrentObjId, new List<XmlElement>());
                        }
                        AllObjectXmlElements[CurrentObjId].Add( objectElement
                        );

                        // The id is appended to its type's list for every element, so an id
                        // repeated in the request also appears repeatedly in the list handed to
                        // the batched query.
                        if (AllTypesAndIDs.ContainsKey(ServerObjType))
                        {
                            AllTypesAndIDs[ServerObjType].Add(CurrentObjId);
                        }
                        else
                        {
                            IList<string> AllIds = new List<string>();
                            AllIds.Add(CurrentObjId);
                            AllTypesAndIDs.Add(ServerObjType, AllIds);
                        }
                    }

                } /* foreach ObjElement */
                _tracer.WriteMessage("4");

                // The batched path runs only when something was collected. With no object
                // elements, both the query and GetLatestGenerationsOfObjSet are skipped.
                if (execInMultipleSetMode && AllTypesAndIDs.Count > 0)
                {
                    Item AllObjSet = ArasHelper.GetMultipleItemTypesSetBasedById(Innovator, AllTypesAndIDs);
                    // A failing batched query aborts the request, and the error detail of the
                    // returned item becomes the message.
                    ArasHelper.RequireItem(AllObjSet, AllObjSet.getErrorDetail(), (string)null);
                    for (int i = 0; i < AllObjSet.getItemCount(); i++)
                    {
                        Item ByIDType = AllObjSet.getItemByIndex(i);
                        ArasHelper.RequireItem(ByIDType, ByIDType.getErrorDetail(), (string)null);
                        String userDefinedAttributes = ByIDType.getProperty(SessionInfo.GetGroupAttributeNameForUserAttributes(), "");
                        string CurrentObjTypeFirst = ByIDType.getType();
                        string CurrentObjIdFirst = ByIDType.getID();
                        // Every returned item must match an id from the request. One that does not
                        // throws, because there is no element to apply to it. Request ids that the
                        // query did not return get no UpdatePdmObjectProperties call.
                        if (!AllObjectXmlElements.ContainsKey(CurrentObjIdFirst))
                        {
                            throw new PwbArasCommon.PwbException(
                                "UpdatePdmFileData.PerformAction -> Object of type '"
                                + CurrentObjTypeFirst + "', id '" + CurrentObjIdFirst + "' not found"
                                , "");
                        }
                        int counter = 0;
                        foreach (XmlElement objectElement in AllObjectXmlElements[CurrentObjIdFirst])
                        { 
                            VersionedItemInfo CurrentObjectElement = new VersionedItemInfo(objectElement);
                            // The counter only numbers the log lines. For example, the second of
                            // three elements of the same id logs "XML entry (2/3)".
                            LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
                                + "XML entry (" + ++counter + "/" + AllObjectXmlElements[CurrentObjIdFirst].Count
                                + ") of item '" + CurrentObjIdFirst + "': '"
                                + objectElement.OuterXml + "'"
                                , true);
                            UpdatePdmObjectProperties(ByIDType,
                            objectElement, CurrentObjectElement, ref PartsToUpdate, ref CadToUpdate, ref MainObjectsToVersion, userDefinedAttributes);
                        }
                        _tracer.WriteMessage("4.0.1 - after UpdatePdmObjectProperties");
                    }
                    _tracer.WriteMessage("4.1 - after all UpdatePdmObjectProperties");
                    foreach (KeyValuePair<string, IList<string>> kv  in AllTypesAndIDs)
                    {
                        // Called once per item type, with all ids of that type, after every
                        // element has been applied.
                        ArasHelper.GetLatestGenerationsOfObjSet (Innovator, kv.Value, kv.Key);
                    }
                    _tracer.WriteMessage("4.2 - after all GetLatestGenerationsOfObjSet");
                }

				_tracer.WriteMessage("5");
				
				IList<PdmObject2> UpdatedAndNeededPdmObjs	= new List<PdmObject2>();
				// CAD updates are applied before part updates. Each call removes from
				// MainObjectsToVersion the ids it updates, after merging their versioning flags,
				// so the versioning loop below only handles objects that had no pending attribute
				// update.
				UpdatePdmObjAttributes(CadToUpdate, ref MainObjectsToVersion, ref UpdatedAndNeededPdmObjs );
				_tracer.WriteMessage("6 - after UpdatePdmObjAttributes for CADs");

				UpdatePdmObjAttributes(PartsToUpdate, ref MainObjectsToVersion, ref UpdatedAndNeededPdmObjs);
				_tracer.WriteMessage("7 - after UpdatePdmObjAttributes for Parts");

				LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> after 'UpdatePdmObjAttributes':", true);
				// Flexible item information is saved from the updated objects before their XML is
				// appended. Every updated object becomes one node of the response.
				SessionInfo.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData", (ICollection<PdmObject2>)UpdatedAndNeededPdmObjs);

				foreach (PdmObject2 PdmObjectToGetXmlOfInThisFirstList in UpdatedAndNeededPdmObjs)
				{
					LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
						+ "getting XML element of '" + ((PdmNodeBase)PdmObjectToGetXmlOfInThisFirstList).DescribeDetailed(
                        true
                        ) + "':", true);
					ResponseBuilder.AppendNode((PdmNodeBase)PdmObjectToGetXmlOfInThisFirstList, ref ResponseElement);
				}

				_tracer.WriteMessage("8");

				 //read modifier/modified attr pairs
				 IDictionary<AttributeReference, HashSet<AttributeReference>> UpdatesReactingToChangesInPdmToCadAlwaysAttrs 
					= new Dictionary<AttributeReference, HashSet<AttributeReference>>();
				// GetStandardAttributeNames yields a session key whose value is a comma-separated
				// list of further session keys, and each of those holds a comma-separated list of
				// attribute configuration strings. A missing key at either level is skipped rather
				// than treated as an error.
				string AttrsWithModifierTypesWithPropertyUpdateStr = SessionInfo.GetStandardAttributeNames();
				if ( SessionInfo.HasSessionValue( AttrsWithModifierTypesWithPropertyUpdateStr ) )
				{
					foreach( string UpdateEntry in SessionInfo.GetRequiredSessionValue(AttrsWithModifierTypesWithPropertyUpdateStr).Split(','))
					{
						if ( SessionInfo.HasSessionValue(UpdateEntry) )
						{
							   AttributeReference CADAttrName_ModifierRefType = null;
							   HashSet<AttributeReference> PDMAttrNames_ModifierNameAndRefTypes = new HashSet<AttributeReference>();
							// separate the modifier attribute names from the modified attribute names
							foreach( string UpdateAttrsStr in SessionInfo.GetRequiredSessionValue(UpdateEntry).Split(','))
							{
							    // The session splits each configuration string into an attribute
							    // name, a referenced item type and an update direction.
							    string TrimmedAttrName	= SessionInfo.GetMappedAttrNameFromValue	( UpdateAttrsStr);
							    string TrimmedReferencedType = SessionInfo.GetReferencedTypeFromValue	(UpdateAttrsStr);
							    string TrimmedDirectionStr	= SessionInfo.GetAttrUpdateDirectionFromValue	( UpdateAttrsStr);

							    // An empty direction or "PdmToCad" marks the modifier attribute;
							    // any other direction makes the string one of the attributes to be
							    // changed. Two modifiers in one entry fail the request unless
							    // IsDisableUniqueStdAttributeCheck is set, in which case the last
							    // one wins.
							    if ( TrimmedDirectionStr == "" || TrimmedDirectionStr == "PdmToCad"	 )
							    {
								    if ( CADAttrName_ModifierRefType == null || SessionInfo.IsDisableUniqueStdAttributeCheck() )
								    {
									    CADAttrName_ModifierRefType = new AttributeReference( TrimmedAttrName , TrimmedReferencedType );
								    }  
								    else 
								    {
									    throw new PwbArasCommon.PwbException("UpdatePdmFileData.PerformAction -> There are multiple PDM standard attributes that change '" + UpdateEntry + "' CAD property","");
								    }
							    }
							    else
							    {
								    // The set compares AttributeReference by attribute name only.
								    // Two targets with the same name but different referenced
								    // types collapse into the first one added.
								    PDMAttrNames_ModifierNameAndRefTypes.Add( new AttributeReference( TrimmedAttrName , TrimmedReferencedType));
							    }
							}

							// An entry is kept only when it has both a modifier and at least one
							// target. Keys also compare by attribute name only, so two entries
							// whose modifiers share an attribute name make Dictionary.Add throw,
							// even when their referenced types differ.
							if ( CADAttrName_ModifierRefType != null && PDMAttrNames_ModifierNameAndRefTypes.Count > 0)
							{   // add tupel of modifier attributes and list of modified attributes
								UpdatesReactingToChangesInPdmToCadAlwaysAttrs.Add( 
									CADAttrName_ModifierRefType 
										, PDMAttrNames_ModifierNameAndRefTypes 
								);
							}
						}
					}
				}
				_tracer.WriteMessage("9");

				// Iterates only the objects that UpdatePdmObjAttributes did not consume. For each
				// one, the newest generation may replace the processed item, superseding
				// information is attached, configured attribute pairs are propagated, and the
				// object is appended to the response.
				foreach ( string TrackedCADItmId in MainObjectsToVersion.Keys )
				{
					PendingObjectRecord	CADToUpdateAndTheirCallingType 
						= MainObjectsToVersion[ TrackedCADItmId ];
					
					string CallingType				= CADToUpdateAndTheirCallingType.ClassFromCad;
					Item PDMReferenceItem 			= CADToUpdateAndTheirCallingType.ItemToBeRefreshed;
					string PDMReferenceItemId		= PDMReferenceItem.getID();

					// IsSupersedingClassification decides versioning from the classification sent
					// by the client and the update reason. Outside the file upload phases it is
					// always false.
					bool UseVersioningFlag = IsSupersedingClassification(CallingType);
					List<XmlElement> ObjectElementsOfReference;
					// When the classification does not version, the object's first element can
					// still request versioning through a d/a element named Versioning; if there
					// are several, the last one wins. For example, a Versioning value of "true"
					// during "UpdateAfterFileUpload" sets the flag. AllObjectXmlElements is filled
					// only in batched mode, so in single mode this override never applies.
					if (!UseVersioningFlag
					 && IsFileUploadPhase()
					 && AllObjectXmlElements.TryGetValue( PDMReferenceItemId, out ObjectElementsOfReference) )
					{
                        XmlElement CADPropsFromExpand = ObjectElementsOfReference[0];
                        foreach (XmlElement CADPropVersioningAttrNameN in XmlQuery.FindChildElements(CADPropsFromExpand, new List<string> {"d", "a"} ,"name", "Versioning" ))
                        {
                            UseVersioningFlag = ArasHelper.ReadBoolFlag(CADPropVersioningAttrNameN.InnerText, false);
                        }
                    }
                    
                    Item CADItem = null;
					if ( UseVersioningFlag )
					{
						string AmlStr;
						// GetNewestGenerationOfItem can return an item with a different id when a
						// newer generation exists. That difference is announced to the user here
						// and turned into superseding information further down.
						CADItem = ArasHelper.GetNewestGenerationOfItem ( Innovator, PDMReferenceItem, out AmlStr, true, null );

                        if (CADItem != null && PDMReferenceItem != null && !PDMReferenceItem.getProperty("id").Equals(CADItem.getProperty("id")))
                        {
                            ShowInformation("A new generation was created for object " + CADItem.getProperty("item_number"));
                        }

                        LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> _ArasUtilObj.GetNewestGenerationOfItem AmlString:", true);
						LogWriter.WriteLine(AmlStr, true);
					}
					else
					{   // cannot version
						CADItem = PDMReferenceItem;
					}
					
					// A null result falls back to the item that was processed, so the wrapper
					// below is always built from an item.
					if ( CADItem == null )
					{
						LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> CurrentItem == null", true);
						CADItem	= PDMReferenceItem;
					}

					PdmObject2 ProcessedCADObj		= new PdmObject2(Innovator, GetSessionInfo2(), ref CADItem, ref LogWriter);

					// Different ids mean a newer generation replaced the processed item. After
					// "RefreshClientSessionAfterFileUpload" the new item supersedes the old id.
					// Otherwise, if the revision attribute changed during "UpdateAfterFileUpload",
					// the old item stays the response object, is marked as superseding the new id,
					// and the user is told that a new revision exists. In every other case the new
					// generation supersedes the old id.
					if ( CADItem.getID() != PDMReferenceItemId)
					{   // ObjItem and PDMReferenceItem can have different IDs in case of versioning
						if ( GetUpdateReason() == "RefreshClientSessionAfterFileUpload" )
						{
							LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
							+ "'RefreshClientSessionAfterFileUpload' and '" + CADItem.getID() + "' != '" + PDMReferenceItemId + "' -> superseding"
							, true);

							((PdmNodeBase)ProcessedCADObj).SetSupersedes(PDMReferenceItemId);
						}
						else
						{
                            String RevAttrName = SessionInfo.GetRevisionAttribute();

							LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> RevAttrName:'" + RevAttrName + "'",true);
							if ( ((PdmNodeBase)ProcessedCADObj).CurrentItem().getProperty(RevAttrName) != PDMReferenceItem.getProperty(RevAttrName) && IsUpdateAfterFileUpload())
							{
								LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
								+ "'" + CADItem.getID() + "' != '" + PDMReferenceItemId + "' -> not superseding (different revisions)."
								, true);

                                // The response object is rebuilt from the old item, and the newer
                                // item's id is recorded through SetSupersedes.
                                ProcessedCADObj = new PdmObject2(Innovator, GetSessionInfo2(), ref PDMReferenceItem, ref LogWriter);
                                ProcessedCADObj.SetSupersedes(CADItem.getID());
                                ProcessedCADObj.DescribeDetailed(false);

                                String CADItemTitle = ArasHelper.GetDisplayName (
                                    CADItem, GetSessionInfo2().GetFileTypeAttrValue(), GetSessionInfo2().GetCadPartNumberAttr(), GetSessionInfo2().GetFilePartNumberAttr()
                                );
                                
								String newRevisionMessage ="A new revision of the item '" + CADItemTitle + "' exists. ";
								// The advice to re-expand is left out when multishape special
								// permissions are enabled.
								if ( !SessionInfo.IsMultishapeSpecialPermissions() ) newRevisionMessage += "In case it is an update action please re-expand/re-load the current structure.";
								ShowInformation(newRevisionMessage);
							}
							else
							{
								LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
								+ "'" + CADItem.getID() + "' != '" + PDMReferenceItemId + "' -> superseding"
								, true);

								((PdmNodeBase)ProcessedCADObj).SetSupersedes(PDMReferenceItemId);
							}
						}
					}

					// The versioning flag recorded for this object during
					// UpdatePdmObjectProperties is passed to DescribeDetailed.
					ProcessedCADObj.DescribeDetailed ( CADToUpdateAndTheirCallingType.CreateNewVersion );
					// The standard part message is shown only during a file upload phase and only
					// for an editable object.
					if (ProcessedCADObj.IsEditable() && IsFileUploadPhase())
                        ShowInformation("Updated a standard part file.");

					// For part and CAD types, the class name is translated into the name used by
					// the attribute mappings so that it can be compared with the referenced types
					// of the modifier pairs. Other classes are compared unchanged.
					string ObjClass 				= ((PdmNodeBase)ProcessedCADObj).GetClassName();
					if ( SessionInfo.IsPartType(((PdmNodeBase)ProcessedCADObj).GetClassName()) || SessionInfo.IsCadType(((PdmNodeBase)ProcessedCADObj).GetClassName()))  
					{
						ObjClass = SessionInfo.TransformAttrMappingPdmItem(((PdmNodeBase)ProcessedCADObj).GetClassName());
					}

					foreach (
						KeyValuePair< AttributeReference , HashSet < AttributeReference >	> konst 
							in UpdatesReactingToChangesInPdmToCadAlwaysAttrs
					)
					{
						String ModifierRefType			= konst.Key.ReferencedType;
						
						if (ModifierRefType != ObjClass) 
						{
							//ignore the entry if the object class is not equal to the referenced type 
							continue;
						}
						
						String ModifiedAttributeName	= konst.Key.AttributeName;
						// The value to propagate is read from this object using the attribute name
						// stored in the pair's key.
						String ModifierAttrValue		= ((PdmNodeBase)ProcessedCADObj).CurrentItem().getProperty ( ModifiedAttributeName );

						PdmObject2 ConnectedPartForPropUpdates	= null;

						foreach (  AttributeReference ChangedAttribute	in konst.Value) 
						{
							String AttrRefTypeOfObjectToBeChanged		= ChangedAttribute.ReferencedType;
							String AttrNameToBeChangedInObjOfRefType	= ChangedAttribute.AttributeName;

							// A target whose referenced type differs from the modifier's is
							// written on the connected item, not on this object. For a part type
							// that is its file item; otherwise it is the part item that the file
							// references.
							if (AttrRefTypeOfObjectToBeChanged != ModifierRefType) 
							{
								LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
									+ "RefTypeOfChangedObj != ModifierRefType ("
									+ "'" + AttrRefTypeOfObjectToBeChanged	+ "' != '" + ModifierRefType +  "')" 
								, true);

								//calculate only once:
								if ( ConnectedPartForPropUpdates == null )
								{
									Item ConnectedPartItem = null;

									if ( SessionInfo.IsPartType( ((PdmNodeBase)ProcessedCADObj).GetClassName() ) )
									{
										ConnectedPartItem = ProcessedCADObj.GetFileItemOfPart (  );
									}
									else 
									{
                                        // get REFERENCED part
										ConnectedPartItem = ProcessedCADObj.GetPartItemOfFile( true );
									}

									// When no connected item is found, continue skips only this
									// target. ConnectedPartForPropUpdates stays null, so the next
									// target of the same pair tries the lookup again.
									if (ConnectedPartItem == null || ConnectedPartItem.isError() )
									{
										continue;
									}
									ConnectedPartForPropUpdates = new PdmObject2 ( Innovator, SessionInfo, ref ConnectedPartItem , ref LogWriter );
								}

								String ChangedAttributeValueInStudiedConnectedPart					
									= ((PdmNodeBase)ConnectedPartForPropUpdates).CurrentItem().getProperty(AttrNameToBeChangedInObjOfRefType );

								// Values are compared as strings, and an equal value writes
								// nothing. A differing value is written only when the current user
								// holds the connected item's lock, using VersionMode.KeepVersion.
								// For example, a modifier value "A-1" against a target value "A-0"
								// updates a part locked by the user; otherwise only a log line
								// records the skip.
								if (ChangedAttributeValueInStudiedConnectedPart != ModifierAttrValue )
								{
									LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
									+ "AttrValueOfChangedObj != ModifierAttrValue ("
									+ "'" + ChangedAttributeValueInStudiedConnectedPart	
									+ "' -> '" + ModifierAttrValue +  "')" 
									, true);

									if ( ((PdmNodeBase)ConnectedPartForPropUpdates).IsLockedByUser2() ) 
									{
										LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
										+ "'" + ((PdmNodeBase)ConnectedPartForPropUpdates).Describe() 
										+ "' is claimed by the user, updating the attributes."
										, true);

										IDictionary<string,string> AttrNameToAttrValue 
											= new Dictionary<string,string>();
										AttrNameToAttrValue.Add (AttrNameToBeChangedInObjOfRefType
                                            , ModifierAttrValue);

										Item DummyResult = null;

										ConnectedPartForPropUpdates.UpdateAttributes(
											AttrNameToAttrValue
											, out DummyResult
											, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion
											, true
											, false
										);
									}
									else
									{
										LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
											+ "'" + ((PdmNodeBase)ConnectedPartForPropUpdates).Describe() 
											+ "' is not claimed by the user, not updating the attributes."
										, true);
									}
								}
							}
							else
							{
								// Targets of the same type are written on this object itself, with
								// no lock check, whenever their value differs from the modifier
								// value.
								if ( ((PdmNodeBase)ProcessedCADObj).CurrentItem().getProperty ( AttrNameToBeChangedInObjOfRefType ) != ModifierAttrValue)
								{
									IDictionary<string,string> AttrNameToAttrValue 
										= new Dictionary<string,string>();
									AttrNameToAttrValue.Add( 
										AttrNameToBeChangedInObjOfRefType , ModifierAttrValue 
									);

									Item DummyResult = null;

									ProcessedCADObj.UpdateAttributes ( AttrNameToAttrValue
										, out DummyResult
										, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion, true, false
									);
								}
							}
						}
					}
					// Flexible item information is saved for this single object right after its
					// updates. The object is then appended as a full item for "Refresh" without
					// BOM part structure and with an expand level other than One, and as a node
					// otherwise.
					List<PdmObject2>	actualUpdateableObjList
						= new List<PdmObject2>();
					actualUpdateableObjList.Add ( ProcessedCADObj );

					SessionInfo.RetrieveAndSaveFlexibleItemInfo("UpdatePdmFileData"
						, actualUpdateableObjList
					);

					//save the XmlElement for the response
					if (this.IsRefresh() && !this.GetSessionInfo2().IsUseBomPartStructure() && this.GetSessionInfo2().GetPerformanceExpandMethodLevel() != PwbServerAddin.Base.PerformanceExpandMethodLevel.One)
						ResponseBuilder.AppendItem(ProcessedCADObj, this.GetSessionInfo2().IsAlwaysShowNewestVersionInfo(), ref ResponseElement);
					else
						ResponseBuilder.AppendNode((PdmNodeBase)ProcessedCADObj, ref ResponseElement);

				} /* foreach CADToUpdateAndTheirCallingType */
				_tracer.WriteMessage("10");

				// Both maps are shared by every reference element of the request and passed into
				// each UpdateMultiQuantityInstance call, so their contents build up across all
				// relations of this request.
				Dictionary<String, Dictionary<String, Item>> allInstanceParameters
				   = new Dictionary<String, Dictionary<String, Item>>();
				Dictionary<String, Dictionary<String, Item>> cadInstanceRelations
				   = new Dictionary<String, Dictionary<String, Item>>();

				foreach(XmlElement ReferenceElement in XmlQuery.FindChildElements(RequestElement, "r"))
				{   
					// Each "r" element names a relation by class and OBID. The class is mapped to
					// the main server type before it is compared with the configured structure
					// classes.
					string	ReferenceElement_Class			= XmlQuery.GetSingleNodeValue( ReferenceElement, "a[@name=\"Class\"]");
					ReferenceElement_Class					= ClassNameMapper.GetMainClass(ReferenceElement_Class);
					string	ReferenceElement_OBID			= XmlQuery.GetSingleNodeValue( ReferenceElement, "a[@name=\"OBID\"]");
					string	ReferenceElement_ExpandedInConfigContext 
															= XmlQuery.GetSingleNodeValue( ReferenceElement, "a[@name=\"PwbExpandedInConfigContext\"]");
                    if ( !ArasHelper.IsNullOrEmpty( ReferenceElement_ExpandedInConfigContext ) )
                    {
					    LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
						    + "ExpandedInConfigurationContext:'" + ReferenceElement_ExpandedInConfigContext + "'"
						    , true);
                    }
					// && binds tighter than ||, so this is true for BOM-structure relations when
					// UseBomPartStructure holds, or for document-structure relations when CAD instances are used.
					if (GetSessionInfo2().IsUseBomPartStructure() && ReferenceElement_Class == GetSessionInfo2().GetBomPartStructMainClass() || GetSessionInfo2().IsUseCadInstance() && ReferenceElement_Class == GetSessionInfo2().GetDocStructMainClass())
					{   //CAD instance representation
						string	ReferenceElement_RelationKey	=  XmlQuery.GetSingleNodeValue( ReferenceElement, "a[@name=\"PwbRelationKey\"]");
						string	InstanceID						= "";
						// With a relation key the roles swap: the OBID names the instance and the
						// key names the relation to fetch. For example, OBID "I1" with key "R7"
						// fetches relation R7 and keeps "I1" as InstanceID. Without a key,
						// InstanceID stays empty.
						if ( !ArasHelper.IsNullOrEmpty( ReferenceElement_RelationKey ) )
                        {
                       		InstanceID						= ReferenceElement_OBID;
							ReferenceElement_OBID				= ReferenceElement_RelationKey;
						}

						string ReferenceElement_CAD_Instance	= XmlQuery.GetSingleNodeValue( ReferenceElement, "a[@name=\"PwbInstanceName\"]");

						// A missing relation aborts the request, including all reference elements
						// after it, and the final unlock loop is then not reached.
						Item PdmInstanceRel						= Innovator.getItemById( ReferenceElement_Class, ReferenceElement_OBID);
                        ArasHelper.RequireItem( PdmInstanceRel
							, "Object of type '" + ReferenceElement_Class + "' with ID '"
							  + ReferenceElement_OBID + "' does not exist.",	(string) null );

						LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
							+ "PdmRelClass:'" + ReferenceElement_Class		+ "' / "
							+ "PdmRelId:'"		+ ReferenceElement_OBID		+ "' / "
							+ "PdmInstanceId:'" + InstanceID				+ "' / "
							+ "PwbInstanceName:'" + ReferenceElement_CAD_Instance + "'"
							, true);

						// The relation wrapper is loaded with only id, generation and is_current
						// selected.
						PdmRelation cadInstanceRel_Bd 					= new PdmRelation(Innovator, SessionInfo, PdmInstanceRel, true, ref LogWriter, "id,generation,is_current", "id,generation,is_current");
						PdmRelation cadInstanceRel						= cadInstanceRel_Bd.CurrentItem();
						//Tracing
						_tracer.WriteMessage("10.1 - MultyQty");

						// store expanded state
						cadInstanceRel.GetStaticAttribute(ReferenceElement_ExpandedInConfigContext);

						// A non-empty name in this properties attribute selects the update from
						// product names below. An empty or missing name selects the matrix-list
						// path.
						String ReferencedCadFileTypeName		= XmlQuery.GetSingleNodeValue( ReferenceElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo2().GetInstanceNamePwbInfoAttr()  + "\"]");
						// With legacy matrix transformations, the data version attribute is first
						// copied from the request onto the relation when it differs.
						if ( SessionInfo.IsNxUseLegacyMatrixTrafos() )
						{
							UpdateSinglePropertyParameter( ReferenceElement, ReferenceElement_Class, ReferenceElement_OBID, cadInstanceRel, SessionInfo.GetPwbDataVersionAttr() );
						}

						// With a referenced CAD file type name, the instance is updated from
						// the product names. Otherwise each instance gets its own row of the
						// transformation matrix lists.
						if ( !ArasHelper.IsNullOrEmpty( ReferencedCadFileTypeName ) )
						{
							// The relation is locked only when its lock status is 0, meaning not
							// locked. A failed lock is logged and processing continues; a
							// successful lock is queued for unlocking at the end.
							Item dialogAttrsItm = ((PdmNodeBase)cadInstanceRel).CurrentItem();
							// lock relationship item (when not locked)
							if (dialogAttrsItm.getLockStatus() == 0)
							{
								LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> relation is not locked, locking it.",true);
								Item lockedItm = dialogAttrsItm.lockItem();
								if (lockedItm == null || lockedItm.isError())
								{
									LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> error at locking relation",true);
								}
								else
								{
									HoldItemsToBeUnlocked.Add( lockedItm );
								}
							}	

							String OriginalProductName				= XmlQuery.GetSingleNodeValue( ReferenceElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo2().GetInstDescrNamePwbInfoAttr()  + "\"]");
							String ReferenceDefinitionName			= XmlQuery.GetSingleNodeValue( ReferenceElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo2().GetInstActivateNamePwbInfoAttr()  + "\"]");

							//Tracing
							_tracer.WriteMessage("10.1.1 - before UpdateMultiQuantityInstanceRel(1) - MultyQty");
							
							// No transformation matrix and no instance id are passed here. The
							// instance is identified by the referenced name, the original product
							// name and the reference definition name.
							UpdateMultiQuantityInstance(
								ReferencedCadFileTypeName, string.Empty, 
								OriginalProductName, ref cadInstanceRel, (string) null,
								ReferenceDefinitionName, allInstanceParameters, cadInstanceRelations,
								"",""
							);
							//Tracing
							_tracer.WriteMessage("10.1.1 - after UpdateMultiQuantityInstanceRel(1) - MultyQty");
						}
						else
						{
							// Each of the sixteen matrix attributes holds one braced value per
							// instance, split by SplitBracedString. For example, "{1}{0}" gives
							// two instances.
							String chRef = GetSessionInfo2().GetMatrixTag();
							String chTM	 = GetSessionInfo2().GetMatrixAttrName();

							string[] Matrix11	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "11\"]") );
							string[] Matrix12	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "12\"]") );
							string[] Matrix13	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "13\"]") );
							string[] Matrix14	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "14\"]") );
							
							string[] Matrix21	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "21\"]") );
							string[] Matrix22	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "22\"]") );
							string[] Matrix23	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "23\"]") );
							string[] Matrix24	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "24\"]") );
							
							string[] Matrix31	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "31\"]") );
							string[] Matrix32	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "32\"]") );
							string[] Matrix33	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "33\"]") );
							string[] Matrix34	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "34\"]") );

							string[] Matrix41	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "41\"]") );
							string[] Matrix42	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "42\"]") );
							string[] Matrix43	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "43\"]") );
							string[] Matrix44	= SplitBracedString( XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM	+ "44\"]") );
							
							string[] CadInstanceNameList;
							string[] CadReferencedSubInstanceNameList;
							// GetInstanceNameLists supplies the instance names and, when
							// IsNxClient holds, reference definition names of the same length.
							GetInstanceNameLists(ReferenceElement, InstanceID, ReferenceElement_CAD_Instance, cadInstanceRel,
									out CadInstanceNameList, out CadReferencedSubInstanceNameList);

							// Every matrix list must have as many entries as there are instance
							// names; a single mismatch throws and stops the request.
							// SplitBracedString drops empty entries, so "{1}{}{0}" counts as two
							// entries, not three.
							if(( Matrix11.Length != Matrix12.Length || Matrix12.Length != Matrix13.Length
							  || Matrix13.Length != Matrix14.Length || Matrix14.Length != Matrix21.Length
							  || Matrix21.Length != Matrix22.Length || Matrix22.Length != Matrix23.Length
							  || Matrix23.Length != Matrix24.Length || Matrix24.Length != Matrix31.Length
							  || Matrix31.Length != Matrix32.Length || Matrix32.Length != Matrix33.Length
							  || Matrix33.Length != Matrix34.Length || Matrix34.Length != Matrix41.Length
							  || Matrix41.Length != Matrix42.Length || Matrix42.Length != Matrix43.Length
							  || Matrix43.Length != Matrix44.Length || Matrix44.Length != CadInstanceNameList.Length) )
							{
							  throw new PwbArasCommon.PwbException("UpdatePdmFileData.PerformAction -> "
								  + "lengths of multi-quantity relation instance informations not correct (" + ReferenceElement_Class 
								  + " / " + ReferenceElement_OBID + ") : ("
								  + ("" + Matrix11.Length + " " + Matrix12.Length + " " + Matrix13.Length + " " + Matrix14.Length + " "
								   + "" + Matrix21.Length + " " + Matrix22.Length + " " + Matrix23.Length + " " + Matrix24.Length + " "
								   + "" + Matrix31.Length + " " + Matrix32.Length + " " + Matrix33.Length + " " + Matrix34.Length + " "
								   + "" + Matrix41.Length + " " + Matrix42.Length + " " + Matrix43.Length + " " + Matrix44.Length + " " 
								   + "" + CadInstanceNameList.Length)
								  + ") !","");
							}

							for(int i = 0; i < CadInstanceNameList.Length; ++i)
							{
							  // Entry i of every list belongs to instance i. The reference
							  // definition name is empty when that list is empty; otherwise the
							  // list has the same length as the instance names.
							  string CurrentCadInstanceName = CadInstanceNameList[i];
							  string DummyRefDefName = ((CadReferencedSubInstanceNameList == null) || (CadReferencedSubInstanceNameList.Length == 0)) ? "" : CadReferencedSubInstanceNameList[i];

							  // The sixteen values are joined in row order, separated by spaces,
							  // with no trailing space. For instance i = 0 and an identity matrix
							  // the result is "1 0 0 0 0 1 0 0 0 0 1 0 0 0 0 1".
							  System.Text.StringBuilder CurrentTrafoMatrix = new System.Text.StringBuilder();
							  CurrentTrafoMatrix.Append( Matrix11[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix12[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix13[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix14[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix21[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix22[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix23[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix24[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix31[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix32[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix33[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix34[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix41[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix42[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix43[i] + " " );
							  CurrentTrafoMatrix.Append( Matrix44[i] );
                                
							  LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
								  + "CurrentCadInstanceName:'"	+ CurrentCadInstanceName	  + "', "
								  + "CurrentTrafoMatrix:'"	+ CurrentTrafoMatrix.ToString() + "', "
								  + "PdmInstanceId:'"		+ InstanceID + "'"
								  , true);

                              // lock relation (when not locked)
							  Item dialogAttrsItm2 = ((PdmNodeBase)cadInstanceRel).CurrentItem();
							  // Every instance iteration checks the lock status again, and any
							  // lock obtained here is queued for the final unlock loop.
							  if (dialogAttrsItm2.getLockStatus() == 0)
							  {
								LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> relation is not locked, locking it.",true);
								Item lockedItm = dialogAttrsItm2.lockItem();
								if (lockedItm == null || lockedItm.isError())
								{
									LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> error when locking relation",true);
								}
								else 
								{
									LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> locked relation '"
										+ lockedItm.getType () + "'/'"
										+ lockedItm.getID () + "'"										
									,true);

									HoldItemsToBeUnlocked.Add( lockedItm );
								}
							  }	

							  // The instance ID is passed on only for classes selected by IsUseSeparateRelationsForInstances when
							  // an ID was actually sent.
							  if ( !SessionInfo.IsUseSeparateRelationsForInstances( cadInstanceRel.GetClassName() )  || ArasHelper.IsNullOrEmpty( InstanceID )  )
							  {
								  LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> default case for updating instance relation",true);
								  UpdateMultiQuantityInstance(CurrentCadInstanceName, CurrentTrafoMatrix.ToString(), string.Empty, ref cadInstanceRel, (string) null, (string) null, allInstanceParameters, cadInstanceRelations, DummyRefDefName,"");
							  }
							  else
							  {   
								  LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> special case for updating instance relation",true);
								  UpdateMultiQuantityInstance(CurrentCadInstanceName, CurrentTrafoMatrix.ToString(), string.Empty, ref cadInstanceRel, InstanceID, (string) null, allInstanceParameters, cadInstanceRelations, DummyRefDefName,"" );
							  }
							}
							//Tracing
							_tracer.WriteMessage("10.1.1 - after UpdateMultiQuantityInstanceRel(2) - MultyQty");
						}
						// Pending messages are processed once per CAD instance relation, before
						// the relation's elements are appended to the response.
						ProcessPendingMessages();
						ResponseBuilder.AppendNodeElements( (PdmNodeBase)cadInstanceRel, false, ref ResponseElement);
						//Tracing
						_tracer.WriteMessage("10.2 - after _ResponseFactory.GetXmlElement - MultyQty");
						
					}
					else
					{   //Part instance representation
						// Part instance relations carry exactly one matrix, so each attribute is a
						// single value rather than a braced list.
						Item PdmInstanceRel	= Innovator.getItemById(ReferenceElement_Class, ReferenceElement_OBID);
						ArasHelper.RequireItem( PdmInstanceRel, "Object of type '" + ReferenceElement_Class + "' does not exist.", (string) null);

						String chRef	= GetSessionInfo2().GetMatrixTag();
						String chTM	  = GetSessionInfo2().GetMatrixAttrName();

						string Matrix11		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "11\"]");
						string Matrix12		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "12\"]");
						string Matrix13		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "13\"]");
						string Matrix14		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "14\"]");

						string Matrix21		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "21\"]");
						string Matrix22		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "22\"]");
						string Matrix23		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "23\"]");
						string Matrix24		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "24\"]");

						string Matrix31		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "31\"]");
						string Matrix32		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "32\"]");
						string Matrix33		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "33\"]");
						string Matrix34		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "34\"]");

						string Matrix41		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "41\"]");
						string Matrix42		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "42\"]");
						string Matrix43		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "43\"]");
						string Matrix44		= XmlQuery.GetSingleNodeValue( ReferenceElement, chRef + "/a[@name=\"" + chTM + "44\"]");

						System.Text.StringBuilder CurrentTrafoMatrix = new System.Text.StringBuilder();
						CurrentTrafoMatrix.Append(Matrix11 + " ");
						CurrentTrafoMatrix.Append(Matrix12 + " ");
						CurrentTrafoMatrix.Append(Matrix13 + " ");
						CurrentTrafoMatrix.Append(Matrix14 + " ");
						CurrentTrafoMatrix.Append(Matrix21 + " ");
						CurrentTrafoMatrix.Append(Matrix22 + " ");
						CurrentTrafoMatrix.Append(Matrix23 + " ");
						CurrentTrafoMatrix.Append(Matrix24 + " ");
						CurrentTrafoMatrix.Append(Matrix31 + " ");
						CurrentTrafoMatrix.Append(Matrix32 + " ");
						CurrentTrafoMatrix.Append(Matrix33 + " ");
						CurrentTrafoMatrix.Append(Matrix34 + " ");
						CurrentTrafoMatrix.Append(Matrix41 + " ");
						CurrentTrafoMatrix.Append(Matrix42 + " ");
						CurrentTrafoMatrix.Append(Matrix43 + " ");
						CurrentTrafoMatrix.Append(Matrix44);

						String TrafoMatrixAttrName	= GetSessionInfo2().GetDocStructTrafoAttr();
						
						IDictionary<string, string> AttributeNameToValue = new Dictionary<string, string>();
						// If all sixteen values are empty, the joined string is fifteen spaces.
						// Trim empties it, and no transformation attribute is written.
						if ( ! ArasHelper.IsNullOrEmpty ( CurrentTrafoMatrix.ToString() . Trim() ) )
						{
							AttributeNameToValue.Add(TrafoMatrixAttrName, CurrentTrafoMatrix.ToString());
						}

						String InstanceNameStr = XmlQuery.GetSingleNodeValue( ReferenceElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + GetSessionInfo2().GetInstDescrNamePwbInfoAttr()  + "\"]");
						// A non-empty instance description is written as a second attribute, and
						// TrafoMatrixAttrName is reused to hold its name.
						if (  !ArasHelper.IsNullOrEmpty( InstanceNameStr )  )
						{
							TrafoMatrixAttrName = GetSessionInfo2().GetDocStructInstanceDescriptionAttr();
							AttributeNameToValue.Add(TrafoMatrixAttrName, InstanceNameStr );
						}

						Item AttributeUpdatedOriginalPdmPart = null;
						List<string> changedAttributes;
                        // LoadNode writes the collected attributes and returns the node for the
                        // response. An error result is reported through ReportItemError, and that
                        // node is not appended.
                        PdmNodeBase child = new PdmRelation(Innovator, SessionInfo, PdmInstanceRel, true, ref LogWriter, "*", "*")
                            .LoadNode(
									AttributeNameToValue, 
									out AttributeUpdatedOriginalPdmPart, out changedAttributes, true, false
								) ;
						_tracer.WriteMessage("10.1 - after OriginalPdmRelNode.UpdateAttributes - SingleQty");

						if ( AttributeUpdatedOriginalPdmPart.isError() )
						{
							ReportItemError(AttributeUpdatedOriginalPdmPart);
						}
						else
						{
							ResponseBuilder.AppendNode(child, ref ResponseElement);
						}
					}

				} /* foreach ReferenceElement */
				_tracer.WriteMessage("11");
			    
                //Unlock all previously locked items
				int UnlockCounter	= 0;
				// Every queued item is unlocked. A failure is logged and the loop goes on, so one
				// failing unlock does not stop the others or the response.
				foreach ( Item itemToBeUnlocked in HoldItemsToBeUnlocked )
				{
					try
					{
						LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
							+ "unlocking item (" + (++UnlockCounter) + "/" + HoldItemsToBeUnlocked.Count
							+ ") : '" + itemToBeUnlocked.getType()
							+ "'/'" + itemToBeUnlocked.getID() + "'",	 true);

						Item dummyResult	= itemToBeUnlocked.unlockItem();
                        ArasHelper.RequireItem(dummyResult);
					}
					catch( Exception ExceptionIgnoredAnyway)
					{
						LogWriter.WriteLine("UpdatePdmFileData.PerformAction -> "
							+ "error while unlocking items at end (" 
							+ ExceptionIgnoredAnyway.Message + ")",	 true);

						LogWriter.WriteLine(ExceptionIgnoredAnyway.StackTrace, true );
					}
				}

				return ResponseFunction;
            }
        } /* PerformAction */

        //--------------------------------------------------
        // UpdatePdmFileData.GetInstanceNameLists()
        //--------------------------------------------------
        private  void GetInstanceNameLists(System.Xml.XmlElement ReferenceElement,
                        string CurrentPdmRelId,
                        string CurrentCadInstanceName,
                        PdmRelation PdmInstanceRel,
                        out string[] instanceNameList,
                        out string[] refDefNameList)
        {
            // Without IsNxClient, only the current instance names are read and the reference
            // definition list is empty. Otherwise the original instance names are read first. If
            // there are none, the current names are used with an empty definition list. If there
            // are some, the current names become the reference definitions and must match them in
            // length. For example, original "{A}{B}" and current "{A1}{B1}" yield names [A, B] and
            // definitions [A1, B1].
            if(!GetSessionInfo2().IsNxClient())
            {
              // Without an NX client, only the instance names list is read, and no reference definitions are returned.
              instanceNameList = GetInstanceNamesArray(PdmInstanceRel, ReferenceElement, GetSessionInfo2().GetInstanceNamesPwbInfoAttr(), CurrentPdmRelId, CurrentCadInstanceName);
              refDefNameList = new string[0];
              return;
            }

            instanceNameList = GetInstanceNamesArray(PdmInstanceRel, ReferenceElement, GetSessionInfo2().GetOrigInstNamesPwbInfoAttr(), CurrentPdmRelId, CurrentCadInstanceName);

            foreach(string dfnamename in instanceNameList)
            {
              LogWriter.WriteLine(" orig inst:'" + dfnamename + "'", true);
            }

            // nothing found? exit
            if(instanceNameList.Length == 0)
            {
              instanceNameList = GetInstanceNamesArray(PdmInstanceRel, ReferenceElement, GetSessionInfo2().GetInstanceNamesPwbInfoAttr(), CurrentPdmRelId, CurrentCadInstanceName);
              refDefNameList = new string[0];
              return;
            }

            refDefNameList = GetInstanceNamesArray(PdmInstanceRel, ReferenceElement, GetSessionInfo2().GetInstanceNamesPwbInfoAttr(), CurrentPdmRelId, CurrentCadInstanceName);
            // A length mismatch throws, because the caller indexes both arrays with the same
            // instance index.
            if(refDefNameList.Length != instanceNameList.Length) throw new PwbArasCommon.PwbException("UpdatePdmFileData.PerformAction -> sizes of original and new instance names is not equal: " + instanceNameList.Length + " <-> " + refDefNameList.Length, "");
        }

		//--------------------------------------------------
		// UpdatePdmFileData.GetInstanceNamesArray()
		//
		// returns the array of stored instance names, it can handle some special cases
		//--------------------------------------------------
        private string[] GetInstanceNamesArray(
            PdmRelation PdmInstanceRel, 
            System.Xml.XmlElement ReferenceElement, 
            string CADInstanceNamesContext,
            string CurrentPdmRelId, 
            string CurrentCadInstanceName
        )
        {
			// The names are read from the properties attribute whose name the caller passes in.
			string InstanceNamesString	= XmlQuery.GetSingleNodeValue( ReferenceElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + CADInstanceNamesContext  + "\"]");

			LogWriter.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> CadInstanceNamesString:'" 
				+ InstanceNamesString + "' ('"
				+ CADInstanceNamesContext + "' / '"
				+ CurrentPdmRelId + "' / '"
				+ CurrentCadInstanceName + "')"
				, true);

			string[] InstanceNames	= null;
			// Names are looked up on relation items only when three conditions hold: the request
			// sent none, the relation class uses separate instance relations, and an instance id
			// was given. Otherwise a non-empty request string is split, and anything else gives an
			// empty result.
			if (	ArasHelper.IsNullOrEmpty ( InstanceNamesString )  
				 && SessionInfo.IsUseSeparateRelationsForInstances ( PdmInstanceRel.GetClassName () )
				 && !ArasHelper.IsNullOrEmpty( CurrentPdmRelId )
			 )
			{	// CAD instance names are not set
				foreach ( KeyValuePair< string, Item > AttrAndValue in PdmInstanceRel.IsLockedByUser2 () )
				{
					string CurrentInstanceRelationId = AttrAndValue.Value.getID();
					LogWriter.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> "
						+ "PdmInstanceId:'" + CurrentPdmRelId + "', "
						+ "CurrentInstanceRelationId:'" + CurrentInstanceRelationId + "'", true);

					// A non-empty instance name from the request takes precedence and becomes the
					// only name.
					if ( ! ArasHelper.IsNullOrEmpty( CurrentCadInstanceName ) )
                	{
                    	InstanceNames					= new string[] { CurrentCadInstanceName };
					}
					else 
					if ( AttrAndValue.Value.getID() == CurrentPdmRelId )
					{
						// For the item whose id equals the instance id, the name is read from an
						// attribute chosen by the relation class. The BOM part structure class
						// uses one attribute and all other classes use another. The loop stops at
						// this match.
						String AttributeNameOfCadInstanceNameInPdm = 
							(
							 PdmInstanceRel.GetClassName () == GetSessionInfo2().GetBomPartStructMainClass() 
							) 
								? GetSessionInfo2().GetCadDocInstanceRelation()
								: GetSessionInfo2().GetCadInstNameAttr();

						InstanceNamesString	= AttrAndValue.Value.getProperty ( AttributeNameOfCadInstanceNameInPdm );

						LogWriter.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> "
							+ "adding instance name CadInstanceNamesString:'" + InstanceNamesString + "'",
							true);

						InstanceNames					= new string[] { InstanceNamesString };
						break;
					}
				}
			}			
            else if ( ! ArasHelper.IsNullOrEmpty( InstanceNamesString ) )
			{
				InstanceNames	= SplitBracedString(InstanceNamesString);
			}
			else
			{
				InstanceNames	= new string[0];
			}

			// When the loop found no matching item, InstanceNames is still null here and becomes
			// an empty array, so callers never receive null.
			if (InstanceNames == null)
			{
				LogWriter.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> 'InstanceNames' is null, setting it to 'string[0]'", true);
				InstanceNames	= new string[0];
			}

			LogWriter.WriteLine("UpdatePdmFileData.GetInstanceNamesArray -> CadInstanceNamesString:'" 
					+ InstanceNamesString					+ "', "
				  + "InstanceNames.Length:'"			+ InstanceNames.Length.ToString() + "'", true);

			return InstanceNames;
		}

		//------------------------------------------------
		// UpdatePdmFileData.UpdateSinglePropertyParameter
		//------------------------------------------------
        private void UpdateSinglePropertyParameter(System.Xml.XmlElement RefElement, string RelationClass, string RelationId, PdmRelation cadInstanceRel, string AttributeName)
        {
            // Copies one properties attribute from the reference element onto the relation when it
            // differs. A missing attribute (null) changes nothing. A null current value, or any
            // string difference, updates that single attribute by id and class, and an error
            // result is reported without throwing.
            string ASV = XmlQuery.GetSingleNodeValue(RefElement, GetSessionInfo2().GetPropertiesTag() + "/a[@name=\"" + AttributeName + "\"]");
            if (ASV == null) { return; }
            string ACV = ((PdmNodeBase)cadInstanceRel).GetItemProperty(AttributeName);
            if ((ACV == null) || (!ASV.Equals(ACV)))
            {
                IDictionary<string, string> AttributesToBeUpdated = new Dictionary<string, string>();
                AttributesToBeUpdated.Add(AttributeName, ASV);

                Item UpdateResult = ArasHelper.UpdateItem(Innovator, RelationId, RelationClass, AttributesToBeUpdated, false);
                if (UpdateResult.isError()) { ReportItemError(UpdateResult); }
            }
        }

        //--------------------------------------------------
        // UpdatePdmFileData.UpdatePdmObjectProperties
        //--------------------------------------------------
        private void UpdatePdmObjectProperties(Item pdmObject, System.Xml.XmlElement objectElement, VersionedItemInfo CurrentObjectElement, ref IDictionary<string, ObjectUpdateInfo> PartsToUpdate, ref IDictionary<string, ObjectUpdateInfo> CadToUpdate, ref IDictionary<string, PendingObjectRecord> MainObjectsToVersion, string userDefinedAttributes)
        {
            string CurrentPdmObject = pdmObject.getType();
            string PdmId = pdmObject.getID();
            // A non-empty duplicate-supersedes id names an older object of the same type. That
            // object is marked as superseded by this one before any attribute is read.
            string PwbObjId = CurrentObjectElement.DuplicateSupersedesId();
            string PwbObjType = CurrentObjectElement.ClassName();

            if (!ArasHelper.IsNullOrEmpty( PwbObjId ) )
            {
                Item OtherPdmObject = Innovator.getItemById(CurrentPdmObject, PwbObjId);
                ArasHelper.RequireItem(OtherPdmObject, "Object of type '" + CurrentPdmObject + "' does not exist.", (string)null);

                // Lock status 2 means another user holds the lock, which aborts the request. The
                // holder's login name is included only when the session asks for it and the lock
                // owner id is set.
                int IsLockedInt	= OtherPdmObject.getLockStatus();
                
                if ( IsLockedInt == 2)
                {
                    String lockUserName = null;

                    if ( SessionInfo.IsShowNewestVersionLockedBy() )
                    {   // report name of the superseded objects owner
                        String supersededLockerId 
                            = OtherPdmObject.getProperty( "locked_by_id");
                        if ( !ArasHelper.IsNullOrEmpty(supersededLockerId) )
                        {
                            lockUserName 
                                = SessionInfo.GetUserItem(supersededLockerId).getProperty (
                                    "login_name"
                                );
    						LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
							+ "PdmSupersededObjectUserLoginName:'" + lockUserName + "'", true);
                        }
                    }

                    if ( string.IsNullOrEmpty( lockUserName  ) )
                    {
                        throw new PwbArasCommon.PwbException (
                                "UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object "
                                    + "of type '" + CurrentPdmObject + "' is locked by another user"
                            ,"");
                    }
                    else
                    {
                        throw new PwbArasCommon.PwbException (
                                "UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object "
                                    + "of type '" + CurrentPdmObject + "' is locked by '" 
                                    + lockUserName + "'"
                            ,"");
                    }
                }

                // An unlocked object (status 0) is locked and its status is read again. After that
                // the status must be 1, held by the current user, or the request is aborted.
                if (IsLockedInt == 0)
                {
                    ArasHelper.LockItem(Innovator, OtherPdmObject);
                    OtherPdmObject.fetchLockStatus();
                }	

                if (  OtherPdmObject.getLockStatus() != 1  )
                {
                    throw new PwbArasCommon.PwbException ( 
                        "UpdatePdmFileData.UpdatePdmObjectProperties -> Superseded object "
                            + "of type '" + CurrentPdmObject + "' cannot be locked"
                    ,"");
                }
				
                // The superseded-by attribute is set to the new object's id. If the returned item
                // has no value for it, the user gets a warning that the item type lacks the
                // property. The object is unlocked in both cases.
                IDictionary<string, string> AttributeNameToValue = new Dictionary<string, string>();
                AttributeNameToValue.Add( SessionInfo.GetObjSupersededByAttr() , PdmId ) ;
                OtherPdmObject = ArasHelper.UpdateItem(Innovator, PwbObjId, CurrentPdmObject, AttributeNameToValue, false);
                if (ArasHelper.IsNullOrEmpty(OtherPdmObject.getProperty(SessionInfo.GetObjSupersededByAttr()) ) ) 
                {
                    ShowMessage (
                     "'" + SessionInfo.GetObjSupersededByAttr() + "' property is not defined for '" + CurrentPdmObject + "' item type"
                     , PwbServerAddin.Base.MessageType.Warning
                    );
                }

                ArasHelper.UnlockItem(Innovator, OtherPdmObject);
            }

            LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
                + "(" + CurrentPdmObject + "/" + PdmId + "/" + PwbObjType + ") "
                + "CreateNewVersion:" + CurrentObjectElement.ShouldCreateNewVersion(),
                true
            );

            //check multishape node
            bool isMultishapeNode = false;
            // An object counts as a multishape node only when its properties element carries
            // isMultishapeNode with the exact value "true". The flag changes how the bounding box
            // attributes below are handled.
            XmlElement XMLElement_d = XmlQuery.FindFirstChild( objectElement, new List<string> { GetSessionInfo2().GetPropertiesTag() } );
            if (XMLElement_d != null)
            {
                String isMultishapeNodeValueStr = XMLElement_d.GetAttribute("isMultishapeNode");
                if (!ArasHelper.IsNullOrEmpty(isMultishapeNodeValueStr) && isMultishapeNodeValueStr == "true")
                {
                    isMultishapeNode = true;
                }
            }

            // Makes sure UpdateSpecificMultishapeCadFile is called only once per element: the
            // first of the six bounding box attributes triggers it and the rest are skipped.
            bool multishapeSpecificCadUpdate = false;
            //read values of attributes
            IList<XmlElement> AttributesToBeSet = XmlQuery.FindChildElements(objectElement,
                                                             new List<string> { GetSessionInfo2().GetPropertiesTag() , "a" }
            );

            if ( AttributesToBeSet  != null 
			  && AttributesToBeSet .Count > 0 )
            {
                IDictionary<string, string> AttrName_AttrValue = new Dictionary<string, string>();
                foreach (XmlElement AttributeToBeSet in AttributesToBeSet )
                {
                    // Attribute names must be unique within the properties element; a repeated
                    // name makes Dictionary.Add throw.
                    string AttributeName = AttributeToBeSet.GetAttribute("name");
                    string AttributeValue = AttributeToBeSet.InnerText;
                    AttrName_AttrValue.Add( AttributeName, AttributeValue);
                }

                // Holds the CAD item that belongs to this object, or the object itself when it
                // already has the file type, and null when none is found. Bounding box values and
                // File-typed user-defined attributes are written to it.
                Item CorrespondingCadItem = GetReferencedItem(pdmObject, SessionInfo.GetFileTypeAttrValue());
                {
                    /* ------------------------------------------------------------------------ */
                    /*  CAD DRAWING attributes                                                  */
                    /* ------------------------------------------------------------------------ */
                    if ( ( AttrName_AttrValue.Keys.Contains (GetSessionInfo2().GetDrwAttrNamesPwbAttr())   )
                    &&   ( AttrName_AttrValue.Keys.Contains (GetSessionInfo2().GetDrwAttrValuesPwbAttr()) ) 
                    )
                    {
                        // Both values have the form "{n1}{n2}". Removing the last and the first
                        // character and splitting on "}{" gives ["n1", "n2"]. A value shorter than
                        // two characters makes Remove throw.
                        string AttrNameArrayS = AttrName_AttrValue[GetSessionInfo2().GetDrwAttrNamesPwbAttr()];
                        string AttrValueArrayS = AttrName_AttrValue[GetSessionInfo2().GetDrwAttrValuesPwbAttr()];

                        // remove the first { and the last } signs
                        AttrNameArrayS		= AttrNameArrayS.Remove(AttrNameArrayS.Length - 1);
                        AttrValueArrayS	= AttrValueArrayS.Remove(AttrValueArrayS.Length - 1);
                        AttrNameArrayS		= AttrNameArrayS.Remove(0, 1);
                        AttrValueArrayS	= AttrValueArrayS.Remove(0, 1);

                        string[] AttrNameArray	= AttrNameArrayS.Split(new string[] { "}{" }, System.StringSplitOptions.None);
                        string[] AttrValueArray	= AttrValueArrayS.Split(new string[] { "}{" }, System.StringSplitOptions.None);

                        LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
                            + "AttrNameArray.Length:" + AttrNameArray.Length.ToString()
                            + "(" + AttrNameArrayS + "), "
                            + "AttrValueArray.Length:" + AttrValueArray.Length.ToString()
                            + "(" + AttrValueArrayS + ")"
                            , true);

                        // Names and values are paired by index, so their counts must match or the
                        // request is aborted.
                        if ( AttrNameArray.Length		   != AttrValueArray.Length )
                        {
                            throw new PwbArasCommon.PwbException(
                                "UpdatePdmFileData.UpdatePdmObjectProperties -> "
                                + "AttrNameArray.Length (" + AttrNameArray.Length 
                                + ") != AttrValueArray.Length (" + AttrValueArray . Length + ")","");
                        }
                    
                        // The drawing mappings form the outer loop. A CAD name listed twice is
                        // therefore applied only once per mapping, at its first position.
                        foreach ( DrawingAttribute AttributeDefinition	in SessionInfo.GetDrawingAttributeMappings() )
                        {
							//compare every name in AttrNameArray with the name of the drawing attributes
                            for ( int i = 0; i < AttrNameArray .Length; i++ )
                            {
                                // Each configured drawing attribute takes the first CAD name that
                                // matches, and then the search stops. Identifying attributes, and
                                // attributes that fail the IsUpdatedAtUpdate check, are skipped with
                                // break, so they are never updated.
                                if (      AttrNameArray[ i ] == AttributeDefinition.CadName )
								{  
                                    LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
                                         + "drawing attribute ["+ i.ToString() + "]: '" + AttrNameArray[i] + "' / '" + AttrValueArray[i] + "' / '" + AttributeDefinition.ConfigString + "'", true);

                                    if (GetSessionInfo2().GetIdentifyingAttributes().Contains( AttributeDefinition.InnovatorName) )
									{
										ShowMessage (
                                            "The drawing attribute '" + AttributeDefinition.InnovatorName + "' "
                                            + "is an identifying attribute and cannot be modified!" 
											, PwbServerAddin.Base.MessageType.Warning
										);
										break;
									}

									if ( ! GetSessionInfo2().IsUpdatedAtUpdate( AttributeDefinition.ConfigString ) )
									{
										break;
									}

									PrepareAttributeUpdate(pdmObject, 
                                      AttributeDefinition.ConfigString, AttrValueArray[i], 
                                      ref PartsToUpdate, ref CadToUpdate, CurrentObjectElement);
									break;
                                }
							}
						}
					}

				    // Label mappings are chosen by the user-defined attribute group read from the
				    // item, so objects in different groups can map the same CAD label differently.
				    List<CatiaLabelMapping> al = SessionInfo.GetUserAttributeMappings ( userDefinedAttributes );
                    foreach (string AttrName in AttrName_AttrValue.Keys)
                    {
                        string AttrValue = AttrName_AttrValue[AttrName];
                        LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> attribute '" + AttrName + "' / '" + AttrValue + "'.", true);
                        // Each request attribute can feed several of the branches below. The first
                        // if/else chain picks at most one kind of mapping, and the bounding box
                        // and flag checks after it run independently.
                        if (AttrValue != null)
                        {
                            // For the four standard attributes, the session value stored under the
                            // attribute's own name lists the target configuration strings,
                            // separated by commas. Each target receives the same value.
                            if (AttrName == GetSessionInfo2().GetNomenclatureAttr() || AttrName == GetSessionInfo2().GetDescriptionReferenceAttr() 
                                || AttrName == GetSessionInfo2().GetRevisionAttr() || AttrName == GetSessionInfo2().GetDefinitionAttr())
                            {
                                foreach (string IconAttrName in SessionInfo.GetRequiredSessionValue(AttrName).Split(','))
                                {
                                    PrepareAttributeUpdate(pdmObject, IconAttrName, AttrValue, 
                                        ref PartsToUpdate, ref CadToUpdate, CurrentObjectElement);
                                }
                            }
						    else 
						    if (AttrName == GetSessionInfo2().GetUdpDisplayNamesAttribute()) 
						    {	// user-defined attribute 
							    string AttrStringName		= AttrValue;
                                // The names come from GetUdpDisplayNamesAttribute and the values from GetUdpValuesAttribute, but the variables
                                // are named the other way round. Swapping them would pair names
                                // with values incorrectly.
                                string AttrNameArrayS   = AttrName_AttrValue[GetSessionInfo2().GetUdpValuesAttribute()];

							    // remove the first { and the last } signs and replace the separator "}{" with a dedicated character
							    AttrStringName	= AttrStringName.TrimStart('{');
							    // TrimStart and TrimEnd remove every leading and trailing brace.
							    // For example, "{Mass}{Color}" becomes "Mass}{Color", then
							    // "Mass\0Color", and splits into ["Mass", "Color"]. The lookup of
							    // the values attribute above throws KeyNotFoundException when the
							    // request sent display names without values.
							    AttrStringName	= AttrStringName.TrimEnd('}');
							    AttrStringName	= AttrStringName.Replace("}{", "\0" );
                                AttrNameArrayS = AttrNameArrayS.TrimStart('{');
                                AttrNameArrayS = AttrNameArrayS.TrimEnd('}');
                                AttrNameArrayS = AttrNameArrayS.Replace("}{", "\0");

                                string[] AttrNameArray = AttrStringName.Split(new char[] { '\0' }, System.StringSplitOptions.None);
                                string[] AttrValueArray = AttrNameArrayS.Split(new char[] { '\0' }, System.StringSplitOptions.None);

							    // Label names and values are paired by index and must have equal
							    // counts.
							    if ( AttrNameArray.Length		   != AttrValueArray.Length )
							    {
								    throw new PwbArasCommon.PwbException("UpdatePdmFileData.UpdatePdmObjectProperties -> array lengths not equal:'" 
									    + AttrNameArray.Length + "'/'" + AttrValueArray.Length + "' !","");
							    }
						
							    // Mappings form the outer loop. For each mapping the names are
							    // scanned in order, and the first name equal to its label decides
							    // the outcome.
							    foreach ( CatiaLabelMapping AL	in al)
							    {
								    for ( int AttrNameIndex = 0; AttrNameIndex < AttrNameArray.Length ; AttrNameIndex++ )
								    {
									    String CurrentAttrName 		= AttrNameArray [ AttrNameIndex] ;
									    String CurrentAttrValue		= AttrValueArray [ AttrNameIndex] ;

									    LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
										    + "user-defined attribute["+ AttrNameIndex.ToString() 
										    + "]: '" + CurrentAttrName + "' / '" 
										    + CurrentAttrValue + "'" , true);

									    if ( CurrentAttrName == AL.CatiaLabel)
									    {   
										    string ConfigString = AL.ConfigString;

										    // When TransformAttrMappingPdmItem leaves the
										    // referenced type unchanged, the value is prepared
										    // against this object directly.
										    string ReferencedType	= SessionInfo.GetReferencedTypeFromValue ( ConfigString );
										    LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
											    + "UDPValue:'" + ConfigString + "', "
											    + "ReferencedType:'" + ReferencedType  + "', "
											    + "PdmObjClass:'" + CurrentPdmObject + "'", true);

										    String ObjClass = SessionInfo.TransformAttrMappingPdmItem( ReferencedType );
										    // Each label mapping applies the first matching CAD
										    // label and then stops. For mappings that reference
										    // File, the value can be written to the corresponding
										    // CAD item only when UseBomPartStructure holds and the current object
										    // is a part type.
										    if(  ReferencedType.Equals( ObjClass) )  
										    {
											    PrepareAttributeUpdate(pdmObject,ConfigString, CurrentAttrValue,
                                                   ref PartsToUpdate, ref CadToUpdate, CurrentObjectElement);
											    break;
										    }
										    else 
                                            if (
											    !SessionInfo.IsUseBomPartStructure() ||
											    !SessionInfo.IsPartType(CurrentPdmObject ) ||
											    !ReferencedType.Equals("File")
										    )
										    {
											    break;
										    }
										    else if ( CorrespondingCadItem != null 
											    && ! CorrespondingCadItem.isError () )
										    {
											    // The CAD item receives the value only when its own
											    // type translates to the mapping's referenced type.
											    // Otherwise nothing is written, but the label still
											    // counts as handled.
											    string ClassNameOfConnectedOne	= CorrespondingCadItem.getType ( );
											    if (ReferencedType . Equals( SessionInfo.TransformAttrMappingPdmItem( ClassNameOfConnectedOne ) ) )
											    {
												    PrepareAttributeUpdate( CorrespondingCadItem , ConfigString , CurrentAttrValue , 
                                                         ref PartsToUpdate , ref CadToUpdate , CurrentObjectElement );
											    }
											    break;
										    }
										    else if ( CorrespondingCadItem == null  )
										    {
                                                LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
                                                    + "CorrespondingCadItem == null", true);
											    break;
										    }
										    else
										    {
                                                LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> "
                                                    + "error retrieving corresponding CAD item:'" + CorrespondingCadItem.getErrorString() + "'"
                                                    , true);
											    break;
										    }
									    }
								    }
							    }
						    }
                            else
                            {   //updateable attribute of the additional data delivery context
                                // Any other attribute is checked against the comma-separated list
                                // of inertia attribute names. On a match, the attribute's own
                                // session value lists the target configuration strings, and each
                                // is set to the same value.
                                if ( SessionInfo.HasSessionValue( SessionInfo.GetInertiaAttributeNames() ) )
                                {
                                    foreach (string AttrDataDeliveryName in SessionInfo.GetRequiredSessionValue(SessionInfo.GetInertiaAttributeNames()).Split(','))
                                    {
                                        if ( AttrName.Equals( AttrDataDeliveryName) )
                                        {
                                            foreach (string FileAttrName in SessionInfo.GetRequiredSessionValue(AttrName).Split(','))
                                            {
                                                PrepareAttributeUpdate(pdmObject, FileAttrName, 
                                                    AttrValue, ref PartsToUpdate, ref CadToUpdate, CurrentObjectElement);
                                            }
                                            break;
                                        }
                                    }
                                }
						    }

                            // bounding box attributes
                            if (AttrName == "x_min" || AttrName == "x_max" || AttrName == "y_min"
                                || AttrName == "y_max" || AttrName == "z_min" || AttrName == "z_max")
                            {
                                // Bounding box values go to the CAD item through UpdateObjSet with
                                // this element's versioning flag, unless the object is a
                                // multishape node. For a multishape node, and only after a file
                                // upload, the values are instead sent once to the custom
                                // multishape method.
                                if (!isMultishapeNode) {
                                    AttributeUpdater SelectNoncadAttributesUpdate = new AttributeUpdater();
                                    SelectNoncadAttributesUpdate.UpdateObjSet(CorrespondingCadItem, AttrName, AttrValue, ref CadToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
                                }
                                else if (this.IsUpdateAfterFileUpload() && !multishapeSpecificCadUpdate) {
                                    LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjectProperties -> IsMultishapeNode is true, calling 'UpdateSpecificMultishapeCadFile'", true);
                                    UpdateSpecificMultishapeCadFile(PdmId, XMLElement_d);
                                    multishapeSpecificCadUpdate = true;
                                }
                            }
						
						    // These flags, and the data version attribute under legacy matrix
						    // transformations, are stored on the object itself and collected in
						    // CadToUpdate, even when the object is a part.
						    if ( AttrName == "pwbnx_is_assembly" || AttrName == "pwbnx_has_3d" 
                              || AttrName == "pwbnx_has_drawing"
                              || (AttrName == SessionInfo.GetPwbDataVersionAttr() && SessionInfo.IsNxUseLegacyMatrixTrafos() )
						    )
						    {	
							    AttributeUpdater SelectNoncadAttributesUpdate = new AttributeUpdater();
							    SelectNoncadAttributesUpdate.UpdateObjSet(pdmObject, AttrName, AttrValue, ref CadToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
						    }
						    if ( SessionInfo.IsNxClient() && AttrName == "is_standard" )
						    {	
							    AttributeUpdater SelectNoncadAttributesUpdate = new AttributeUpdater();
							    SelectNoncadAttributesUpdate.UpdateObjSet(pdmObject, AttrName, AttrValue, ref CadToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
						    }
						    // Derived file extension attributes are collected only when the value
						    // is empty, so the request can clear them but never set them.
						    if ( SessionInfo.IsNxClient() && SessionInfo.GetDerivedFileExtensions().Contains( AttrName ) 
						      && string.IsNullOrEmpty( AttrValue ) )
						    {	
							    AttributeUpdater SelectNoncadAttributesUpdate = new AttributeUpdater();
							    SelectNoncadAttributesUpdate.UpdateObjSet(pdmObject, AttrName, AttrValue, ref CadToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
						    }
						
					    } /* if ( AttrValue != null )*/
				    } /* foreach AttrName  */
                }
            } /* if AttributesToBeSet */

            // Link, design table, material, catalog, multishape, position index and part family
            // synchronization run only for "UpdateAfterFileUpload", in this fixed order. They run
            // after the attribute values have been collected but before those values are applied.
            if (this.IsUpdateAfterFileUpload())
            {
				string LinkTargetFileNames	= "";
				string LinkTargetIds	= "";
                String LinkTargetClasses	= "";
                string LinkTargetClassesRel = "";
				bool UseVersioning = false;
				bool EnforceLinks = false;
		
					// All d/a elements are scanned, and for repeated names the last one wins.
					// Links are enforced whenever a PwbLinkTargetFileNames element exists, even
					// with an empty value.
					IList<XmlElement> XmlElem_dAaTree_s = XmlQuery.FindChildElements(objectElement, new List<string> {"d","a"} );
					if (XmlElem_dAaTree_s != null && XmlElem_dAaTree_s.Count > 0)
					{
						foreach ( XmlElement XmlElem_dAaTree in XmlElem_dAaTree_s )
						{
							if ( XmlElem_dAaTree.GetAttribute("name") == "PwbLinkTargetFileNames") 
							{
								EnforceLinks = true;
								LinkTargetFileNames = XmlElem_dAaTree.InnerText;
							}
							
							if ( XmlElem_dAaTree.GetAttribute("name") == "PwbLinkTargetClasses") 
							{
								LinkTargetClasses = XmlElem_dAaTree.InnerText;
							}

							if ( XmlElem_dAaTree.GetAttribute("name") == "PwbLinkTargetKeys") 
							{
								LinkTargetIds = XmlElem_dAaTree.InnerText;
							}

							if ( XmlElem_dAaTree.GetAttribute("name") == "PwbLinkRelSubClasses") 
							{
								LinkTargetClassesRel = XmlElem_dAaTree.InnerText;
							}

							if ( XmlElem_dAaTree.GetAttribute("name") == "Versioning") 
							{
								UseVersioning = ArasHelper.ReadBoolFlag( XmlElem_dAaTree.InnerText , false);
							}
						}
					}

					LogWriter.WriteLine("LinkTargetFileNames: [" + LinkTargetFileNames + "]", true);
					LogWriter.WriteLine("LinkTargetClasses: [" + LinkTargetClasses + "]", true);
					LogWriter.WriteLine("LinkRelSubClasses: [" + LinkTargetClassesRel + "]", true);
					LogWriter.WriteLine("LinkTargetIds: [" + LinkTargetIds + "]", true);

					if (EnforceLinks)
					{	// user defined links for linked location
						SynchronizeCadRelations(pdmObject, PwbObjType, LinkTargetFileNames, LinkTargetClasses, LinkTargetIds, UseVersioning, LinkTargetClassesRel);
					}

				// Design tables and CAD links use the Versioning flag found above, which stays
				// false when no such element exists.
				SynchronizeDesignTableRelations(pdmObject, UseVersioning);

				SynchronizeUsedMaterials(pdmObject, objectElement);

				SynchronizeCatalogContent(pdmObject, objectElement);

                SynchronizeMultishapeInfo(pdmObject, objectElement, CurrentObjectElement.ShouldCreateNewVersion(), 
                                          ref CadToUpdate);

                // Position indexes are written only when the session configures a position index
                // attribute.
                if ( !String.IsNullOrEmpty( SessionInfo.GetPositionIndexAttr() ) )
                {
                    SetChildPosIndexInfo( objectElement, pdmObject );
                }
                
                // Part family instances are synchronized only for one specific CAD client value
                // and only when a part family relation name is configured.
                if (SessionInfo.GetCadClient() == "Creo")
                {
					String PartFamilyRelationName = GetSessionInfo2().GetPartFamilyInstanceRel();
					if ( !String.IsNullOrEmpty( PartFamilyRelationName ) )
					{
						SynchronizePartFamilyInstances(pdmObject, objectElement, PartFamilyRelationName );
					}
                }
            } /* if IsUpdateAfterFileUpload */
    
            // Only the first element of an id creates its versioning record. Later elements for
            // the same id leave the recorded item and flags unchanged.
            if ( ! MainObjectsToVersion.ContainsKey(PdmId) )
            {
                MainObjectsToVersion.Add(PdmId, new PendingObjectRecord(pdmObject, CurrentPdmObject, PwbObjType, CurrentObjectElement.ShouldCreateNewVersion() ) );
            }
		} // method UpdatePdmObjectProperties

		//--------------------------------------------------
		// UpdatePdmFileData.UpdateSpecificMultishapeCadFile
		//--------------------------------------------------
		private void UpdateSpecificMultishapeCadFile(string CadItemId, System.Xml.XmlElement XmlElem_dAa)
		{
			// Forwards the bounding box values of a multishape node to a configurable server
			// method. Nothing happens when the specific file name is empty, when the properties
			// element has no a children, or when no method is configured.
			string SpecificCadFileName = XmlElem_dAa.GetAttribute("specificCadFileName");
			LogWriter.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> "
				+ "CadItemId:'" + CadItemId + "', "
				+ "SpecificCadFileName:'" + SpecificCadFileName + "'", true);

			if ( ArasHelper.IsNullOrEmpty ( SpecificCadFileName ) )
			{
				LogWriter.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> file name is empty, returning", true);
				return;
			}

			IList<XmlElement>	ParentFileElements = XmlQuery.FindChildElements(XmlElem_dAa, new List<string> {"a"} );
			if ( ParentFileElements == null || ParentFileElements.Count == 0  ) 
			{
				LogWriter.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> no bounding box attributes, returning", true);
				return;
			}

			string ParentFileMethod = SessionInfo.GetUpdateMultishapeFileAttrsMethod();
            if (ArasHelper.IsNullOrEmpty(ParentFileMethod))
            {
				LogWriter.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> 'CustomMethod_UpdateMultishapeFileAttrs' not set, returning.", true);
                return;
            }

			// The method item receives the CAD item id, the specific file name, every a element as
			// a property of the same name, and the session's configuration name.
			Item acml = ArasHelper.CreateMethodItem ( ParentFileMethod );
			acml.setProperty("CadItemId", CadItemId ) ;
			acml.setProperty("SpecificCadFileName", SpecificCadFileName ) ;
			foreach ( XmlElement ParentFileElement in ParentFileElements )
			{	
				String AttributeName	= ParentFileElement.GetAttribute("name");
				String AttributeValue	= ParentFileElement.InnerText;
				
				LogWriter.WriteLine("UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> adding '"
					+ AttributeName + "' -> '" + AttributeValue + "' to custom method '"
					+ ParentFileMethod + "'", true);

				acml.setProperty(AttributeName, AttributeValue);
			}
            acml.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);

			IDictionary<string,string>	OutputIdictionary = new Dictionary<string,string>();
			// Every failure is logged. An exception whose message equals the item-not-found
			// exception's type name is reported as a missing method and aborts the request. Any
			// other exception is shown as an error, and the method continues with an empty output
			// dictionary.
			try 
			{
                ArasHelper.WriteItemXml(acml
					, "UpdatePdmFileData.UpdateSpecificMultishapeCadFile -> ");
				Aras.IOM.Item CustomMethodResultItem =
					acml.apply();
                ArasHelper.RequireItem(CustomMethodResultItem);

				LogWriter.WriteLine("CallServerMethod.UpdateSpecificMultishapeCadFile -> CustomMethodResultItem:'" 
					+ CustomMethodResultItem.ToString() + "'", true);
						
                OutputIdictionary = ArasHelper.DialogAttrsItemToDictionary( CustomMethodResultItem ) ;
			}
			catch(Exception ES)
			{
				LogWriter.WriteLine("CallServerMethod.UpdateSpecificMultishapeCadFile -> caught exception:'" 
                    + ES.Message
					+ "'", true);
                LogWriter.WriteLine(ES.StackTrace, true);

				if ( ES.Message == "Aras.Server.Core.ItemNotFoundException" )
				{
					throw new PwbArasCommon.PwbException("The server method '"
						+ ParentFileMethod + "' does not exist."
						, "" );
				}
				else
				{
					ShowMessage(ES.Message, PwbServerAddin.Base.MessageType.Error );
				}
			}

            // The output keys LogLines and UserLines are processed after both success and error;
            // after an error the dictionary is empty.
            ProcessCustomMethodOutput(ParentFileMethod, OutputIdictionary, "LogLines", ModeI.First);
			ProcessCustomMethodOutput(ParentFileMethod, OutputIdictionary, "UserLines", ModeI.Second);
		}

        //--------------------------------------------------
        // UpdatePdmFileData.SynchronizeUsedMaterials
        //--------------------------------------------------
        private void SynchronizeUsedMaterials(Item ItemToUpdate, System.Xml.XmlElement XmlElem_dAa)
        {
            // Sends material data to a configured server method. Nothing is sent when no method
            // name is configured or when there is no materials element.
            string TransientMaterialsTypeName = SessionInfo.GetSaveUsedMaterialsMethod ();
      
            if (ArasHelper.IsNullOrEmpty(TransientMaterialsTypeName)) return;

            IList<XmlElement> lNM_AtWM_MaterialsOverall = XmlQuery.FindChildElements(XmlElem_dAa, "materials");
            if (lNM_AtWM_MaterialsOverall == null || lNM_AtWM_MaterialsOverall.Count == 0) return;

            // The new item has the object's type, uses the configured method name as its action,
            // and carries the object's id and classification.
            Item new_itm = Innovator.newItem(ItemToUpdate.getType(), TransientMaterialsTypeName);
            new_itm.setID(ItemToUpdate.getID());
            new_itm.setProperty("classification", ItemToUpdate.getProperty("classification"));

            //part attributes
            IList<XmlElement> lNM_AtWM_PartAttributes = XmlQuery.FindChildElements(XmlElem_dAa, new List<string> {"materials","o","a"} );
            if (lNM_AtWM_PartAttributes != null && lNM_AtWM_PartAttributes.Count > 0)
            {
                foreach (XmlElement XmlElement_o_t in lNM_AtWM_PartAttributes)
                {
                    // Each object attribute under materials/o is sent with a "Part_" prefix; for
                    // example, a name "weight" is sent as "Part_weight".
                    new_itm.setAttribute("Part_" + XmlElement_o_t.GetAttribute("name"), XmlElement_o_t.InnerText);
                } /* Part attributes */
            }

            //materials
            IList<XmlElement> lNM_AtWM_Materials = XmlQuery.FindChildElements(XmlElem_dAa, new List<string> { "materials", "material" }); 
            if (lNM_AtWM_Materials != null && lNM_AtWM_Materials.Count > 0)
            {
                // Material i becomes the property item "material_i". A material without a children
                // is skipped but still counted: for three materials with the second empty, the
                // item gets material_0, material_2 and materialCount "3".
                for (int i = 0; i < lNM_AtWM_Materials.Count; i++)
                {
                    XmlElement XmlElem_dAaTree_0_0 = lNM_AtWM_Materials[i];
                    IList<XmlElement> lNM_AtWM_Material_Properties = XmlQuery.FindChildElements(XmlElem_dAaTree_0_0, "a");

                    if (lNM_AtWM_Material_Properties != null && lNM_AtWM_Material_Properties.Count > 0)
                    {
                        Item new_item_sub = Innovator.newItem("material");
                        foreach (XmlElement XmlElement_a_h in lNM_AtWM_Material_Properties)
                        {
                            new_item_sub.setAttribute(XmlElement_a_h.GetAttribute("name"), XmlElement_a_h.InnerText);
                        }

                        new_itm.setPropertyItem("material_" + i.ToString(), new_item_sub);
                    }
                } /* materials attribute nodes */
                new_itm.setAttribute("materialCount", lNM_AtWM_Materials.Count.ToString());
            }

            ArasHelper.WriteItemXml(new_itm
                , "UpdatePdmFileData.SynchronizeUsedMaterials -> " );

            // A null result ends the method without any action, and an error result throws through
            // RequireItem. A non-empty result is passed to ProcessMethodResultItem.
            Item CatalogContentResult = new_itm.apply();
            if (CatalogContentResult == null) return;
            
            ArasHelper.RequireItem(CatalogContentResult);

            if (!CatalogContentResult.isEmpty())
            {
                ProcessMethodResultItem(TransientMaterialsTypeName, CatalogContentResult);
            }
        }

        //--------------------------------------------------
        // UpdatePdmFileData.SynchronizeCatalogContent
        //--------------------------------------------------
		private void SynchronizeCatalogContent(Item pdmObject, System.Xml.XmlElement objectElement)
		{
            // Sends catalog identifiers to a configured server method, and only when at least one
            // of the two identifier lists is present.
            string TransientCatalogContentTypeName		=   SessionInfo.GetProcessCatalogContentMethod();
            if ( ArasHelper.IsNullOrEmpty( TransientCatalogContentTypeName ) ) return;

            IList<XmlElement>	CatalogPartIdentifierListNode		 
                                = XmlQuery.FindChildElements(
                                    objectElement,    
                                    new List<string> {"d","CatalogPartIdentifiers"}
                                );

			IList<XmlElement>	CatalogCadIdentifierListNode		 
                                = XmlQuery.FindChildElements(objectElement,    
                                new List<string> {"d","CatalogCadIdentifiers"});

			if ( ( CatalogPartIdentifierListNode == null || CatalogPartIdentifierListNode.Count == 0 )
			  && ( CatalogCadIdentifierListNode == null || CatalogCadIdentifierListNode.Count == 0 ) ) return;

            Item catContenItm 				= Innovator.newItem(pdmObject.getType(), TransientCatalogContentTypeName);
            catContenItm.setID	(pdmObject.getID	() );
            catContenItm.setProperty("classification",	pdmObject.getProperty("classification") );

			// A list is used only when exactly one such node exists. Its c children become
			// referencedPart_0, referencedPart_1 and so on, plus a count. Two list nodes of the
			// same kind send nothing for that kind.
			if (CatalogPartIdentifierListNode != null && CatalogPartIdentifierListNode.Count == 1 )
			{
				IList<XmlElement>		PartIdentifierInstanceListNode = XmlQuery.FindChildElements ( CatalogPartIdentifierListNode[ 0 ]
					, "c" );
				if ( PartIdentifierInstanceListNode != null && PartIdentifierInstanceListNode.Count > 0 )
				{
					for ( int i = 0 ; i < PartIdentifierInstanceListNode.Count ; i++ )
					{
						catContenItm.setAttribute("referencedPart_"	+ i.ToString()
							, PartIdentifierInstanceListNode[ i ].InnerText );
					}

					catContenItm.setAttribute("referencedPartCount", PartIdentifierInstanceListNode.Count.ToString());
				}
			}

			if (CatalogCadIdentifierListNode != null && CatalogCadIdentifierListNode.Count == 1)
			{
				IList<XmlElement>		CadIdentifierInstanceListNode		 = XmlQuery.FindChildElements(CatalogCadIdentifierListNode[ 0 ], "c");
				if ( CadIdentifierInstanceListNode != null && CadIdentifierInstanceListNode.Count > 0 )
				{
					for ( int i = 0 ; i < CadIdentifierInstanceListNode.Count ; i++ )
					{
						catContenItm.setAttribute("referencedCad_"	+ i.ToString()
							, CadIdentifierInstanceListNode[ i ].InnerText );
					}

					catContenItm.setAttribute("referencedCadCount", CadIdentifierInstanceListNode.Count.ToString()) ;
				}
			}

            ArasHelper.WriteItemXml(catContenItm, "UpdatePdmFileData.ProcessCatalogContent -> ");

            Item CatalogContentResult	= catContenItm.apply();

    		// A non-empty result's message attribute, when set, is shown as information. An error
    		// result throws through RequireItem.
    		if ( CatalogContentResult != null )
    		{
	    		ArasHelper.RequireItem(CatalogContentResult);
		    	if ( ! CatalogContentResult.isEmpty() )  
                {
                    String catContMessage =	CatalogContentResult.getAttribute
                        ("message", "");
                    if ( ! ArasHelper.IsNullOrEmpty(catContMessage) ) 
                    {
                        ShowInformation(catContMessage);
                    }
                }
			}
		}

        //--------------------------------------------------
        // UpdatePdmFileData.SynchronizeMultishapeInfo
        //--------------------------------------------------
        private void SynchronizeMultishapeInfo(Item pdmObject, System.Xml.XmlElement objectElement,
                    bool UseVersioning, ref IDictionary<string, ObjectUpdateInfo> CadToUpdate)
        {
            // Both session keys are required values. Only the exact text
            // "HasSpecificCadFiles=true" has an effect, and only on CAD types.
            string MultishapeInfoXmlTag = SessionInfo.GetRequiredSessionValue("MultishapeInfoXmlTag");
			System.Xml.XmlElement MultishapeInfoXmlElement = XmlQuery.FindFirstChild(objectElement, MultishapeInfoXmlTag);
			if (MultishapeInfoXmlElement == null)
			{
				LogWriter.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> no '" + MultishapeInfoXmlTag + "' tag", true);
				return;
			}

            string MultishapeAttrName	= SessionInfo.GetRequiredSessionValue("SpecificCadFilesAttr");
			string MultishapeInfoFromClientStr = MultishapeInfoXmlElement.InnerText;
								
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> MultishapeInfoFromClient:'" 
				+ MultishapeInfoFromClientStr + "'", true);

			if ( MultishapeInfoFromClientStr == "HasSpecificCadFiles=true" )
			{
				String SourceItemTypeName	= pdmObject.getType();
				if ( SessionInfo.IsCadType( SourceItemTypeName ) )
				{
					String CurrentMultishapeInfo=pdmObject.getProperty ( MultishapeAttrName );
					LogWriter.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> "
						+ "SourceItem:'" + SourceItemTypeName + "' / '" + MultishapeAttrName + "' / '"
						+ CurrentMultishapeInfo + "'"
					, true);
					// The attribute is queued with the value "1" unless it already holds "1", so a
					// repeated upload adds no update for it.
					if (CurrentMultishapeInfo!= "1")
					{
						LogWriter.WriteLine("UpdatePdmFileData.SynchronizeMultishapeInfo -> setting '" 
							+ MultishapeAttrName + "' to '1' (true)", true);
						AttributeUpdater SelectNoncadAttributesUpdate = new AttributeUpdater();
						SelectNoncadAttributesUpdate.UpdateObjSet( pdmObject
							, MultishapeAttrName 
							, "1"
							, ref CadToUpdate, UseVersioning);
					}
				}	
			}	
		}

        //--------------------------------------------------
        // UpdatePdmFileData.SetChildPosIndexInfo
        //--------------------------------------------------
		private void SetChildPosIndexInfo(System.Xml.XmlElement XmlElem_dAa, Item pdmObject)
		{
			using ( TraceScope _tracer = new TraceScope(
				"UpdatePdmFileData.SetChildPosIndexInfo"
				, SessionInfo, true ) )
			{
				// Every failure inside is logged and swallowed, so a problem with position indexes
				// never aborts the update.
				try
				{
					LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
							+ " -> ItemToUpdate:'" 
							+ pdmObject.getType() + "'/'" 
							+ pdmObject.getID() + "'"
					, true);

					PdmObject2 PdmObjToUpdate =
						new PdmObject2(Innovator, SessionInfo, ref pdmObject, ref LogWriter );

					LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
						+ " -> PdmObjToUpdate:'" + ((PdmNodeBase)PdmObjToUpdate).DescribeDetailed(true) + "'"
					, true);
					System.Xml.XmlElement		ChildPosIndexInfoNode
						= XmlQuery.FindFirstChild(XmlElem_dAa,  SessionInfo.GetChildPosIndexInfoXmlTag() );
					if ( ChildPosIndexInfoNode == null ) 
					{
							LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
							+ " -> no '" + SessionInfo.GetChildPosIndexInfoXmlTag() + "' tag"
							, true);
					}
					else
					{
						string	ChildPosIndexInfoFromClientStr 	
							= ChildPosIndexInfoNode.InnerText;
						LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
							+ " -> ChildPosIndexInfoFromClient:'"  
							+ ChildPosIndexInfoFromClientStr + "'"
						, true);

						Dictionary<string,string> IndexDict = new Dictionary<string, string>();
						// BuildTypeIdStringFromIdList fills IndexDict with pairs of relation id
						// and sequence, and returns the query string. An empty query string ends
						// the method.
						String InputStrForQuery 
							= ClassNameMapper.BuildTypeIdStringFromIdList(ChildPosIndexInfoFromClientStr, IndexDict);

						LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
							+ " -> InputStrForQuery:'" 
							+ InputStrForQuery + "',"
							+ " -> IndexDict.Count:"
							+ IndexDict.Count.ToString()
						, true);

						_tracer.WriteMessage("after processing input string");

						if ( string.IsNullOrEmpty( InputStrForQuery ) ) return;

						List<Item> IO = new ItemQueryService(
																Innovator, SessionInfo, LogWriter )
															.QueryItemsFromString( InputStrForQuery );

						//Tracing
						_tracer.WriteMessage("after querying the relation items");

						int NoCount = 0;

						foreach ( Item CurrentRelationItem in IO )
						{								
							LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
								+ " -> structure relation item:'" 
								+ CurrentRelationItem.getType() + "'/'"
								+ CurrentRelationItem.getID() + "' (" 
								+ (++NoCount).ToString() + "/" 
								+ IO.Count.ToString() + ")"
							, true);

							PdmRelation	
                                StructRelFromRelationID_1	
                                    = new PdmRelation 
                                        (
									    Innovator, 
										SessionInfo, 
										CurrentRelationItem , 
										true, 
										ref LogWriter, 
										"*", "*" );

							// A relation without an entry in IndexDict gets an empty position
							// index written.
							string	Sequence								= "";
							if ( IndexDict.ContainsKey ( CurrentRelationItem .getID () ) )
							{
								Sequence	= IndexDict [ CurrentRelationItem .getID ()];
							}

							IDictionary<string, string> AttributeNameToValue 
								= new Dictionary<string, string>();

							AttributeNameToValue.Add(
								SessionInfo.GetPositionIndexAttr ()
								, Sequence
							);
						
							Item	StructRelItemResult = null;
                            List<string> changedAttributes;
							PdmNodeBase UpdatedStructRel = StructRelFromRelationID_1.LoadNode(
								AttributeNameToValue
								, out StructRelItemResult
                                , out changedAttributes
								, true
								, false 
							);

							// An error is reported without stopping the loop; otherwise the
							// updated relation is appended to the response.
							if ( StructRelItemResult.isError() )
							{
								ReportItemError(StructRelItemResult);
							}
							else
							{
								ResponseBuilder.AppendNode( UpdatedStructRel, ref ResponseElement);
							}
						}
					
						_tracer.WriteMessage("after updating the relation items");
					}		
				}
				catch( Exception TXOuter)
				{
					LogWriter.WriteLine("UpdatePdmFileData.SetChildPosIndexInfo"
						+ " -> caught exception:'" + TXOuter.Message + "'"
					, true);
                    LogWriter.WriteLine(TXOuter.StackTrace, true);
				}
            }
		}

        //--------------------------------------------------
        // UpdatePdmFileData.SynchronizeDesignTableRelations
        //--------------------------------------------------
		private void SynchronizeDesignTableRelations(Item pdmObject, bool UseVersioning)
		{
            // Runs only when design tables are enabled. With versioning, the relations of the
            // object's newest generation are examined instead of those of the given item.
            if ( !SessionInfo.IsUseDesignTables() ) return;

			string AmlStr = null;
			if ( UseVersioning )
			{
				pdmObject = ArasHelper.GetNewestGenerationOfItem ( Innovator, pdmObject, out AmlStr, true, null );

				LogWriter.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations -> AmlString:",true);
				LogWriter.WriteLine(AmlStr, true);
			}

			PdmObject2 PdmItemToUpdate = new PdmObject2(Innovator, GetSessionInfo2(), ref pdmObject, ref LogWriter);

            ICollection<PdmRelation> DrawingRels = PdmItemToUpdate.GetStaticAttribute(GetSessionInfo2().GetDesignTableRelType());

			List<PdmRelation> ToBeDeletedDrawingRels = new List<PdmRelation>();
			foreach ( PdmRelation DrawWrapAsTreeNode in DrawingRels )
			{
				// The object returned by Lock() is the related object of the design table
				// relation. Its generation info tells whether it is still the newest generation.
				PdmObject2 RelatedCadObjectWrap	= DrawWrapAsTreeNode.Lock ( );

				String ReferencedCadId					= null ;
				String ReferencedCadVerionId			= null;
				
				ArasHelper.GetItemGenerationInfo  (
					Innovator, ((PdmNodeBase)RelatedCadObjectWrap).CurrentItem() , 
					ref ReferencedCadId, 
					ref ReferencedCadVerionId,
					out AmlStr,
					(string) null
				);

				// Different ids from GetItemGenerationInfo mean the related object is outdated. A
				// relation to its newest generation is then created and appended, and the old
				// relation is queued for deletion.
				if ( ReferencedCadId != ReferencedCadVerionId )
				{	//drawing representation is outdated
					Item CurrentAssemblyDrawingDataPdm	= ArasHelper.GetNewestGenerationOfItem ( Innovator, ((PdmNodeBase)RelatedCadObjectWrap).CurrentItem () , out AmlStr, true, null);
					
					Item ExistingPdmAssemblyContent	=
						PdmItemToUpdate.CreateRelation2(  
							CurrentAssemblyDrawingDataPdm
							, GetSessionInfo2().GetDesignTableRelType()
							, (IDictionary<string, string>) null
							, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion
							, (IDictionary<string, string>) null, (IDictionary<string, string>) null, (IDictionary<string, string>) null
						);
				
					ArasHelper.RequireItem(ExistingPdmAssemblyContent, "/" + GetSessionInfo2().GetDesignTableRelType (), ( string ) null );

					PdmRelation UpdateableExistingPdmAssemblyContent = new PdmRelation (
						Innovator
						, SessionInfo
						, ExistingPdmAssemblyContent
						, true 
						, ref LogWriter
                        , "*", "*"
                    );	

					((PdmNodeBase)UpdateableExistingPdmAssemblyContent).Lock ();

					ResponseBuilder.AppendNode( (PdmNodeBase)UpdateableExistingPdmAssemblyContent, ref ResponseElement);

					ToBeDeletedDrawingRels.Add ( DrawWrapAsTreeNode );

					// Relations fetched for the outdated related object, other than the newly
					// created one, are reported to the client as "relationToDelete" tags.
					ItemCollectionMerger DrawingLink = new ItemCollectionMerger();
					ICollection<PdmRelation>	TopLevelRels2BDeleted	= DrawingLink.FetchAndSyncItems (
						Innovator,
						GetSessionInfo2(),
						ResponseDocument,
						LogWriter,
						RelatedCadObjectWrap , SessionInfo.GetDesignTableRelType () ,
						(string) null,
						false,
						"CAD" 
					);
					
					string NewUniApplyElemId 		= ((PdmNodeBase)UpdateableExistingPdmAssemblyContent).CurrentItem().getID();
					foreach( PdmRelation DrawingRel in TopLevelRels2BDeleted)
					{
						String OldUniApplyElemId 	= ((PdmNodeBase)DrawingRel).CurrentItem().getID();
                        if (NewUniApplyElemId != OldUniApplyElemId)
                        {
                            AddCustomTagToResponse("relationToDelete", OldUniApplyElemId);
                        }
					}
				}
			}

			// Deletions happen only after all relations have been examined. A failing deletion is
			// logged, and the remaining deletions continue.
			foreach ( PdmRelation CurrentDrawingRel in ToBeDeletedDrawingRels )
			{
				if ( CurrentDrawingRel.CurrentItem() == null ) 
				{
                    LogWriter.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations -> CurrentPdmRelToBeDeleted == null -> continuing !", true);
					continue;
				}
				
				try 
				{
					DeleteRelation(
						CurrentDrawingRel
						, false
						, false
					);
				}
				catch( Exception ExceptionInDeletion)
				{	
					LogWriter.WriteLine("UpdatePdmFileData.SynchronizeDesignTableRelations"
							+ " -> could not delete relation, continuing (" 
							+ ExceptionInDeletion.Message + ")"
                    , true );
				}
			}
		}

        //--------------------------------------------------
        // UpdatePdmFileData.SynchronizePartFamilyInstances
        //--------------------------------------------------
        private void SynchronizePartFamilyInstances(Item pdmObject, System.Xml.XmlElement objectElement, string FamilyRelationName)
        {
            // Reads the instances from the request and from the existing relations and classifies
            // them by name. Relations are then created for new instances and updated for changed
            // ones, and the remaining PDM instances are passed to GetItem().
            PdmObject2 FamilyPart = new PdmObject2(Innovator, GetSessionInfo2(), ref pdmObject, ref LogWriter);

            Dictionary<string, IDictionary<string, string>> InstancesFromCad;
            Dictionary<string, PdmRelation> InstancesInPdm;
            ReadPartFamilyInstances(FamilyPart, objectElement, FamilyRelationName, out InstancesFromCad, out InstancesInPdm);

            Dictionary<string, IDictionary<string, string>> SurplusFromCad = new Dictionary<string, IDictionary<string, string>>();
            Dictionary<string, PdmRelation> SurplusInPdm = new Dictionary<string, PdmRelation>();
            Dictionary<string, PdmRelation> ModifiedInPdm = new Dictionary<string, PdmRelation>();
            Dictionary<string, PdmRelation> UnchangedInPdm = new Dictionary<string, PdmRelation>();
            ClassifyPartFamilyInstances(InstancesFromCad, InstancesInPdm, SurplusFromCad, SurplusInPdm, ModifiedInPdm, UnchangedInPdm);

            ApplyPartFamilyInstanceChanges(FamilyPart, FamilyRelationName, InstancesFromCad, SurplusFromCad, SurplusInPdm, ModifiedInPdm);
        }

        //--------------------------------------------------
        // UpdatePdmFileData.ReadPartFamilyInstances
        //--------------------------------------------------
        private void ReadPartFamilyInstances(PdmObject2 FamilyPart, System.Xml.XmlElement objectElement, string FamilyRelationName,
                    out Dictionary<string, IDictionary<string, string>> InstancesFromCad,
                    out Dictionary<string, PdmRelation> InstancesInPdm)
        {
            // Request instances are keyed by their name attribute, each with the six bounding box
            // values read from the properties element. A repeated name makes Add throw.
            ICollection<PdmRelation> ExistingInstanceRels = FamilyPart.GetStaticAttribute(FamilyRelationName);

            InstancesFromCad = new Dictionary<string, IDictionary<string, string>>();
            IList<XmlElement> InstanceElements = XmlQuery.FindChildElements(objectElement, new List<string> { "partFamilyInstances", "o" });
            string DataContext = SessionInfo.GetPropertiesTag();
            if (InstanceElements != null && InstanceElements.Count > 0)
            {
                foreach (XmlElement InstanceElement in InstanceElements)
                {
                    string InstanceName = InstanceElement.GetAttribute("name");
                    IDictionary<string, string> BoundingBox = new Dictionary<string, string>();
                    BoundingBox.Add("x_min", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"x_min\"]"));
                    BoundingBox.Add("x_max", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"x_max\"]"));
                    BoundingBox.Add("y_min", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"y_min\"]"));
                    BoundingBox.Add("y_max", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"y_max\"]"));
                    BoundingBox.Add("z_min", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"z_min\"]"));
                    BoundingBox.Add("z_max", XmlQuery.GetSingleNodeValue(InstanceElement, DataContext + "/a[@name=\"z_max\"]"));
                    InstancesFromCad.Add(InstanceName, BoundingBox);
                }
            }

            InstancesInPdm = new Dictionary<string, PdmRelation>();
            // Existing relations are keyed by their name property. A relation with no name, or
            // with a name already seen, is not entered in the map, and GetItem() is called on it
            // instead.
            foreach (PdmRelation ExistingInstanceRel in ExistingInstanceRels)
            {
                string InstanceName = ((PdmNodeBase)ExistingInstanceRel).GetItemProperty("name");
                if (string.IsNullOrEmpty(InstanceName))
                {
                    ExistingInstanceRel.GetItem();
                }
                else if (!InstancesInPdm.ContainsKey(InstanceName))
                {
                    InstancesInPdm.Add(InstanceName, ExistingInstanceRel);
                }
                else
                {
                    ExistingInstanceRel.GetItem();
                }
            }
        }

        //--------------------------------------------------
        // UpdatePdmFileData.ClassifyPartFamilyInstances
        //--------------------------------------------------
        private static void ClassifyPartFamilyInstances(Dictionary<string, IDictionary<string, string>> InstancesFromCad,
                    Dictionary<string, PdmRelation> InstancesInPdm,
                    Dictionary<string, IDictionary<string, string>> SurplusFromCad,
                    Dictionary<string, PdmRelation> SurplusInPdm,
                    Dictionary<string, PdmRelation> ModifiedInPdm,
                    Dictionary<string, PdmRelation> UnchangedInPdm)
        {
            // Matches instances by name and removes entries from InstancesInPdm as it goes, so
            // what remains afterwards are the PDM instances that CAD does not know. For example,
            // CAD {A, B} and PDM {B, C} make A surplus from CAD, B modified or unchanged, and C
            // surplus in PDM.
            foreach (string InstanceName in InstancesFromCad.Keys)
            {
                IDictionary<string, string> CadAttributes = InstancesFromCad[InstanceName];
                if (InstancesInPdm.ContainsKey(InstanceName))
                {
                    PdmRelation PdmInstance = InstancesInPdm[InstanceName];
                    InstancesInPdm.Remove(InstanceName);
                    // CompareAttributes returns the differing attributes, so any difference in the
                    // bounding box values classifies the instance as modified.
                    if (((PdmNodeBase)PdmInstance).CompareAttributes(CadAttributes, false, true).Count > 0)
                    {
                        ModifiedInPdm.Add(InstanceName, PdmInstance);
                    }
                    else
                    {
                        UnchangedInPdm.Add(InstanceName, PdmInstance);
                    }
                }
                else
                {
                    SurplusFromCad.Add(InstanceName, InstancesFromCad[InstanceName]);
                }
            }

            foreach (KeyValuePair<string, PdmRelation> RemainingInstance in InstancesInPdm)
            {
                SurplusInPdm.Add(RemainingInstance.Key, RemainingInstance.Value);
            }
        }

        //--------------------------------------------------
        // UpdatePdmFileData.ApplyPartFamilyInstanceChanges
        //--------------------------------------------------
        private void ApplyPartFamilyInstanceChanges(PdmObject2 FamilyPart, string FamilyRelationName,
                    Dictionary<string, IDictionary<string, string>> InstancesFromCad,
                    Dictionary<string, IDictionary<string, string>> SurplusFromCad,
                    Dictionary<string, PdmRelation> SurplusInPdm,
                    Dictionary<string, PdmRelation> ModifiedInPdm)
        {
            // New instances become relations that carry their bounding box plus a name attribute.
            // The dictionary is the same object stored in InstancesFromCad, so the name is added
            // there too.
            foreach (KeyValuePair<string, IDictionary<string, string>> NewInstance in SurplusFromCad)
            {
                LogWriter.WriteLine("surplus from CAD: " + NewInstance.Key, true);
                IDictionary<string, string> NewAttributes = NewInstance.Value;
                NewAttributes.Add("name", NewInstance.Key);
                FamilyPart.CreateRelation2((Item)null, FamilyRelationName, NewAttributes, PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion,
                    (IDictionary<string, string>)null, (IDictionary<string, string>)null, (IDictionary<string, string>)null);
            }

            foreach (KeyValuePair<string, PdmRelation> ObsoleteInstance in SurplusInPdm)
            {
                LogWriter.WriteLine("surplus in PDM: " + ObsoleteInstance.Key, true);
                ObsoleteInstance.Value.GetItem();
            }

            foreach (KeyValuePair<string, PdmRelation> ModifiedInstance in ModifiedInPdm)
            {
                LogWriter.WriteLine("modified in PDM: " + ModifiedInstance.Key, true);
                Item UpdateResult;
                List<string> changedAttributes;
                // Modified instances are reloaded with the CAD bounding box values. An error is
                // reported, and the changed attribute names are logged either way.
                ModifiedInstance.Value.LoadNode(InstancesFromCad[ModifiedInstance.Key], out UpdateResult, out changedAttributes, true, false);
                if (UpdateResult.isError())
                {
                    ReportItemError(UpdateResult);
                }
                foreach (string ChangedAttribute in changedAttributes)
                {
                    LogWriter.WriteLine("updated attribute '" + ChangedAttribute + "'", true);
                }
            }
        }

		//--------------------------------------------------
		// UpdatePdmFileData.SynchronizeCadRelations
		//--------------------------------------------------
		private void SynchronizeCadRelations(Item pdmObject, 
                       string objectType,
                       string LinkTargetFileNames, string LinkTargetClasses, 
                       string LinkTargetIds, bool UseVersioning,
                       string LinkTargetClassesRel)
		{
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "LinkTargetFileNames = " + LinkTargetFileNames, true);
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "LinkTargetClasses   = " + LinkTargetClasses, true);
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "LinkTargetIds       = " + LinkTargetIds, true);
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "LinkRelSubClasses   = " + LinkTargetClassesRel, true);
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
                + "UseVersioning       = " + UseVersioning.ToString(), true);

			// Each list is pipe-separated with empty entries dropped. The four lists are parallel:
			// entry i of each list describes one link target.
			List<string> TargetFileNameList 
				= new List<string>( LinkTargetFileNames.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) );
			List<string> TargetClassList 	= new List<string>( LinkTargetClasses.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) );
			List<string> TargetIdList 		= new List<string>( LinkTargetIds.Split(	new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) );
			List<string> RelSubClassList	=( new List<string>(
                    LinkTargetClassesRel.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries) 
                )
            );

			// When the client sends no sub classes, one default sub class per target is chosen
			// from the object's type: the drawing link class for the drawing type and the geometry
			// link class for the part type. Other types end the method without changes. For
			// example, two file names on a drawing object get two drawing link entries.
			if ( 0 == RelSubClassList.Count && 0 < TargetFileNameList.Count)
			{
				string RelSubClassStr = null;
				if ( objectType.Equals( SessionInfo.GetRequiredSessionValue("CATDrawingType")) )
				{
                    RelSubClassStr		= SessionInfo.GetDrawingLinkSubClass();
				}
				else if ( objectType.Equals( SessionInfo.GetRequiredSessionValue("CATPartType")) )
				{
                    RelSubClassStr		= SessionInfo.GetGeometryLinkSubClass();
				}

				if (false == string.IsNullOrWhiteSpace( RelSubClassStr ) )
				{
					for ( int i	= 0; i < TargetFileNameList.Count; i++ )
					{
						RelSubClassList.Add(RelSubClassStr);
					}
				}
				else
				{
					LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
						+ "SourceItemType:'" + objectType + "' not supported for CAD link synchronization.", true);

					return;
				}
			}

			// If the lists have different lengths, the method logs them and ends without creating
			// or deleting any link.
			if ( TargetFileNameList.Count != TargetClassList.Count
			  || TargetClassList.Count   != TargetIdList.Count
			  || TargetIdList.Count 	 != RelSubClassList.Count )
			{
				LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
					+ "Different list lengths (" + TargetFileNameList.Count.ToString()
					+ " / " + TargetClassList.Count .ToString() + " / " + TargetIdList.Count.ToString()
					+ " / " + RelSubClassList.Count.ToString() + ")"
				, true );
				return;
			}

			for ( int i = 0; i < TargetClassList.Count; i++ )
            {	
				//change server class name to UI class name
                TargetClassList[i] = ClassNameMapper.GetMainClass ( TargetClassList[i] );
            }

			for ( int i = 0; i < TargetFileNameList.Count; i++ )
			{
				LogWriter.WriteLine("[" + i.ToString() + "]: "
					+ "TargetFileNameList: [" + TargetFileNameList[i]
					+ "]", true);
				LogWriter.WriteLine("TargetClassList: [" + TargetClassList[i] + "]", true);
				LogWriter.WriteLine("TargetIdList: ["		 + TargetIdList[i] 		  + "]", true);
				LogWriter.WriteLine("RelSubClassList: [" + RelSubClassList[i] + "]", true);
			}

			// With versioning, links are synchronized on the newest generation. The user is told
			// when that generation has a different id from the item passed in.
			if (  UseVersioning  )
			{	// update all references to the object generation
				string AmlStr = null;

                string preItm = pdmObject.getProperty("id");

				pdmObject = ArasHelper.GetNewestGenerationOfItem ( Innovator, pdmObject, out AmlStr, true, null );

                if (preItm != null && !preItm.Equals(pdmObject.getProperty("id")))
                {
                    ShowInformation("A new generation was created for object " + pdmObject.getProperty("item_number"));
                }

                LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> GetNewestGenerationOfItem AmlString:", true);
				LogWriter.WriteLine(AmlStr, true);
			}

            PdmObject2 PdmItemToUpdate 
				= new PdmObject2(Innovator, SessionInfo, ref pdmObject, ref LogWriter);

            string LinkRelationshipTypeName 		= SessionInfo.GetDocStructMainClass();

			string QtyFilter						= "";
			bool ManualLinksOnly					= true;
            ItemCollectionMerger ExpandedRelations = new ItemCollectionMerger();

            // Only manually created links of the document structure class are fetched for
            // matching.
            ICollection<PdmRelation> ExpandedRelationList 
                    = ExpandedRelations.FetchAndSyncItems(
                        Innovator,
                        GetSessionInfo2(),
                        ResponseDocument,
						LogWriter,
                        PdmItemToUpdate, 
                        LinkRelationshipTypeName, 
                        QtyFilter, 
                        ManualLinksOnly,
                        "CAD"
                    );

			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "ExpandedRelations.Count = " + ExpandedRelationList.Count.ToString()
				, true);

			foreach( PdmRelation  RRel in ExpandedRelationList )
			{	
				LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
					+ "OldRelation.InternalItem.ToString() = " + ((PdmNodeBase)RRel).CurrentItem().ToString()
					, true);
			}

			//exclude aliases from surplus relations on synchronization!
			String CenterLineClassification			= SessionInfo.GetDocStructSubClass();
			// Relations classified with the document structure sub class are excluded from
			// matching and deletion. The backward loop removes entries by index from the copy,
			// which starts with the same order and count as the original list.
			List<PdmRelation> ExpandedRelationListFiltered	= new List<PdmRelation>(ExpandedRelationList);
			for ( int i = ExpandedRelationList.Count - 1 ; i >= 0 ; i-- )
			{
				string RelationClassification = ((PdmNodeBase)ExpandedRelationListFiltered[i]).CurrentItem().getProperty ("classification");
				if ( !string.IsNullOrEmpty( RelationClassification )
					 && RelationClassification.Equals( CenterLineClassification ) )
				{
					ExpandedRelationListFiltered.RemoveAt(i);
				}
			}
			
			LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations, "
				+ "filtered ExpandedRelationList.Count = " + ExpandedRelationListFiltered.Count.ToString()
				, true);
			
			// FindSurplusLinks removes matched targets from the four lists and matched relations
			// from the filtered list. Targets left over are created below, and relations left over
			// are deleted here.
			if ( 0 < ExpandedRelationListFiltered.Count )
			{
				List<PdmRelation> matchedRelations 
					= FindSurplusLinks(ref TargetFileNameList,
									   ref TargetClassList, ref TargetIdList,
									   ref RelSubClassList, ref ExpandedRelationListFiltered);

				// Matched relations are appended to the response only when versioning is on and
				// IsNxClient holds.
				if ( UseVersioning && SessionInfo.IsNxClient() )
				{
					foreach(PdmRelation rel in matchedRelations)
					{
						LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
							+ "FittingRelations: \n"
							+ "relation '" + ((PdmNodeBase)rel).Describe() + "' between "
							+ "'" + ((PdmNodeBase)rel.ClearAttributes()).Describe() + "' and '" 
							+ ((PdmNodeBase)rel.Lock()).Describe() + "'", true);
						ResponseBuilder.AppendNode( (PdmNodeBase)rel, ref ResponseElement);
					}
				}

                LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
					+ "remaining TargetFileNameList.Count:" + TargetFileNameList.Count.ToString()
					+ ", remaining ExpandedRelationList.Count:" + ExpandedRelationListFiltered.Count.ToString()
					, true);

				// The result of GetItem() is treated as the outcome of deleting each unmatched
				// relation. Success is reported as information and, when IsNxClient holds, also as
				// a relationToDelete tag. Failure is shown as an error, and the loop continues.
				foreach ( PdmRelation SurplusRelation in ExpandedRelationListFiltered )
				{
					if ( SurplusRelation.CurrentItem() == null )
					{
                        LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
                            + "CurrentPdmRelToBeDeleted == null -> continuing !", true);
						continue;
					}
					string	requestedSurplusRelationId = ((PdmNodeBase)SurplusRelation).CurrentItem().getID();

					string relationship = ((PdmNodeBase)SurplusRelation).GetClassPath( true);
					PdmObject2 RelatedCadObjectWrap				 = SurplusRelation.Lock ( );
					string msg = "relation '" + relationship
								+ "' between '" + ((PdmNodeBase)PdmItemToUpdate).Describe() + "' and '"
								+ ((PdmNodeBase)RelatedCadObjectWrap).Describe() + "'";
					
					Item result = SurplusRelation.GetItem ( ); 
					
					if ( result.isError() )
					{
						LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> could "
							+ "not delete relation'" + result.getErrorString() + "'", true );
						ShowMessage("Could not delete " + msg + ", " + result.getErrorString(), PwbServerAddin.Base.MessageType.Error );
					}
					else
					{
						ShowInformation("Deleted " + msg);
                        if ( SessionInfo.IsNxClient() )
						{
							AddCustomTagToResponse("relationToDelete", 
								requestedSurplusRelationId);
						}
					}
				}
			}

			// Targets left unmatched become new links, each classified with its target's sub
			// class. A "-" id or class, or a failed fetch, skips the target after logging.
			for ( int i = 0; i < TargetFileNameList.Count; i++ )
			{
                LogWriter.WriteLine("[" + i.ToString() + "]   :", true);
                LogWriter.WriteLine("TargetFileName: [" + TargetFileNameList[i]   + "]", true);
                LogWriter.WriteLine("TargetClass   : [" + TargetClassList[i]      + "]", true);
                LogWriter.WriteLine("TargetId      : [" + TargetIdList[i]         + "]", true);
                LogWriter.WriteLine("RelSubClass   : [" + RelSubClassList[i]      + "]", true);				
                
				String DrawingRel_LinkedLocationFolderPath 
					= "/" + LinkRelationshipTypeName + "/" + RelSubClassList[i];

				Dictionary<string,string> AttrNameAttrValue = new Dictionary<string,string>();
				AttrNameAttrValue.Add("classification", RelSubClassList[i]);
            		
				string existingObjNo 
					= TargetIdList[i];

				string existingObjClass 
					= TargetClassList[i];

				Item existingItm = null;
				if ( existingObjNo == "-" 
                  || existingObjClass == "-"
                )
				{	
					LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
						+ "[" + TargetFileNameList[i] + "]/"
						+ "[" + existingObjClass	  + "]/"
						+ "[" + existingObjNo		  + "] -> "
						+ "target ID or class not defined, cannot create relation", true);
				}
				else
				{
					LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> retrieving "
						+ "[" + TargetFileNameList[i] + "]/"
						+ "[" + existingObjClass	  + "]/"
						+ "[" + existingObjNo		  + "]", true);

					existingItm = Innovator.getItemById(existingObjClass, existingObjNo);

					if ( existingItm == null  || existingItm.isError() )
					{
						LogWriter.WriteLine("UpdatePdmFileData.SynchronizeCadRelations -> "
							+ "could not retrieve "
							+ "[" + TargetFileNameList[i] + "]/"
							+ "[" + existingObjClass	  + "]/"
							+ "[" + existingObjNo		  + "]"
							+ ", continuing", true);
					}
				}

				if ( existingItm != null )
				{	
					Item									ReferencedObjAsMainCADObject 
						= PdmItemToUpdate.CreateRelation2 (
                             existingItm
							 , LinkRelationshipTypeName
							 , AttrNameAttrValue
							 , PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion
							 , (IDictionary<string, string>) null, (IDictionary<string, string>) null, (IDictionary<string, string>) null
						);

					// A failed relation creation throws, and the message names the link folder
					// path built from the relation class and the sub class.
					ArasHelper.RequireItem (ReferencedObjAsMainCADObject, DrawingRel_LinkedLocationFolderPath, (string) null);

					Item SynchObj = existingItm;						
					PdmObject2 CADObjectWithSyRelation 
						= new PdmObject2 ( Innovator, SessionInfo, ref SynchObj, ref LogWriter );
					ShowInformation("Created relation '"
						+ DrawingRel_LinkedLocationFolderPath + "' between "
						+ "'" + ((PdmNodeBase)PdmItemToUpdate).Describe () + "' and '"
						+ ((PdmNodeBase)CADObjectWithSyRelation).Describe() + "'"
					);
					
					PdmRelation ExistingCADNodeWithPdmLink			= new PdmRelation
						(
							Innovator, 
							SessionInfo,
							ReferencedObjAsMainCADObject ,
							true, ref LogWriter, 
							"*", "*"
						);

					ResponseBuilder.AppendNode( (PdmNodeBase)ExistingCADNodeWithPdmLink, ref ResponseElement );
				}
			}
		} // method SynchronizeCadRelations

        //--------------------------------------------------
        // UpdatePdmFileData.FindSurplusLinks
        //--------------------------------------------------
        private List<PdmRelation> FindSurplusLinks ( ref List<string> TargetFileNameList, ref List<string> TargetClassList, 
                                ref List<string> TargetIdList, ref List<string> RelSubClassList,
                                ref List<PdmRelation> ExpandedRelationListFiltered )
		{
			List<PdmRelation>	AllMatchedRelations
					= new List<PdmRelation>();

			// The three count checks protect the backward loop below, which indexes all four lists
			// with the same i.
			if (  TargetFileNameList.Count != TargetClassList.Count  )
			{	// this situation causes exception for reverse enumeration below
				throw new PwbArasCommon.PwbException(
					"UpdatePdmFileData.FindSurplusLinks -> " 
					+ "TargetFileNameList.Count(" +  TargetFileNameList.Count.ToString() + ") != "
					+ "TargetClassList.Count("    +  TargetClassList.Count.ToString()    + ") !","" 
				);
			}

			if (  TargetIdList.Count   != TargetClassList.Count  )
			{	// this situation causes exception for reverse enumeration below
				throw new PwbArasCommon.PwbException(
						"UpdatePdmFileData.FindSurplusLinks -> " 
						+ "TargetIdList.Count("         + TargetIdList.Count.ToString()   + ") != " 
						+ "TargetClassList.Count("		+ TargetClassList.Count.ToString()+ ") !"
					,"" );
			}

			if (  RelSubClassList.Count != TargetClassList.Count  )
			{	// this situation causes exception for reverse enumeration below
				throw new PwbArasCommon.PwbException(
                        "UpdatePdmFileData.FindSurplusLinks -> " 
                        + "RelSubClassList.Count(" + RelSubClassList.Count.ToString() + ") != "
                        + "TargetClassList.Count(" + TargetClassList.Count.ToString()+ ") !",""
                    );
			}

			LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks, "
				+ "TargetFileNameList.Count = " + TargetFileNameList.Count.ToString()
				, true);
			// Targets are walked backwards so that removing entry i never shifts entries still to
			// be visited. The inner loop over relations works the same way.
			for ( int i = TargetFileNameList.Count - 1; i >= 0; i-- )
			{	//iterate backwards: remove item from lists while iterating
				string 		TargetFileName 	= TargetFileNameList[i];
				string 		TargetClass 	= TargetClassList[i];
				string 		TargetId 		= TargetIdList[i];
				string 		RelSubClass 	= RelSubClassList[i];

				LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
					+ "processing [" + TargetFileName + "]/[" + TargetClass + "]/[" + TargetId + "]/[" + RelSubClass + "]"
				, true);

				bool AttributeReplacementIsRequired	= false;
				for ( int j = ExpandedRelationListFiltered.Count - 1; j >= 0; j-- )
				{	//iterate backwards: remove item from lists while iterating
					PdmRelation 					SurplusRelation 		= ExpandedRelationListFiltered[ j ];
					PdmNodeBase 					CadObject 				= (PdmNodeBase)SurplusRelation.Lock();
					String				CadObjectID				= CadObject.CurrentItem().getID();

					String CurrentRelSubClass					
							= ((PdmNodeBase)SurplusRelation).CurrentItem().getProperty("classification");
					CadObject.BuildAttributeDictionary(
						(IDictionary<string, string>) null, true
					);
					// The file name is taken from the key of the static attribute named by
					// GetFileNamePwbAttr, after the attribute dictionary has been built.
					String 				CadReferencedDrawingName 		
							= CadObject . GetStaticAttribute (  GetSessionInfo2().GetFileNamePwbAttr()	).Key;

					LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
						+ "Id:'" + CadObjectID + "', "
						+ "file name:'" + CadReferencedDrawingName + "'", true);

					// A relation matches a target when both the related object's file name and the
					// relation's classification equal the target's. A "-" target id or an equal id
					// keeps the relation unchanged; any other id moves the relation to the target
					// object.
					if ( CadReferencedDrawingName ==  TargetFileName &&  CurrentRelSubClass == RelSubClass)
					{	//Current Cad item is matching the filename of the Link
						PdmRelation RelationShipToBeRedirected = ExpandedRelationListFiltered[ j ];

						if ( TargetId.Equals("-") )
						{
							LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
								+ "Id:'" + CadObjectID + "', "
								+ "file name:'" + CadReferencedDrawingName 
								+ "' -> "
								+ "target file name and relation sub class fit, "
								+ "target ID is not defined", true);
						}
						else if ( CadObjectID == TargetId )
						{	// identifications fit completely
							LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
									+ "Id:'" + CadObjectID + "', "
									+ "file name:'" + CadReferencedDrawingName 
									+ "' -> "
									+ "target file name and relation sub class and target ID fit"
									, true);
						}
						else 
						{	//redirect link
							LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
								+ "Id:'" + CadObjectID + "', "
								+ "file name:'" + CadReferencedDrawingName 
								+ "' -> "
								+ "target file name and relation sub class fit, target ID is different"
							, true);

							// The target object is described only by class and id, and the item is
							// not fetched before the move.
							Item LinkedLocation 	= Innovator.newItem(
								TargetClass 
							);
							LinkedLocation.setID (
                                TargetId
                            );

							PdmObject2 PdmObjectFromLocationId	
								= new PdmObject2(
									Innovator, SessionInfo , ref LinkedLocation , ref LogWriter
								);

							Item	Result = SurplusRelation.MoveToDifferentTargetObjGeneration( PdmObjectFromLocationId );
							if ( Result.isError() )
							{
								LogWriter.WriteLine("UpdatePdmFileData.FindSurplusLinks -> "
									+ "could not move relation, '" + Result.getErrorString() + "'"
								, true);
							}
							else
							{							
								// Only a result with exactly one item replaces the matched
								// relation; otherwise the original relation is recorded as
								// matched.
								if ( Result.getItemCount() == 1 )
								{
									RelationShipToBeRedirected 
										= new PdmRelation (
											Innovator, GetSessionInfo2(), Result, true, ref LogWriter, "*", "*"
										);
								}

								if ( SessionInfo.IsNxClient() )
								{
									ShowInformation("Updated " + SurplusRelation.GetPdmClass()
										+ " relation to newest object version between "
										+ "'" + ((PdmNodeBase)SurplusRelation.ClearAttributes()).Describe() + "' and '" + ((PdmNodeBase)SurplusRelation.Lock()).Describe() + "'");

									ResponseBuilder.AppendNode( (PdmNodeBase)RelationShipToBeRedirected, ref ResponseElement);
								}
							}							
						}

						// A matched target is removed from all four lists and its relation from
						// the candidate list. The inner search then stops, so each relation
						// satisfies at most one target.
						AttributeReplacementIsRequired		= true;
						//remove list entries as they do not need further checks
						AllMatchedRelations.Add(RelationShipToBeRedirected);
						ExpandedRelationListFiltered.RemoveAt(j);
						break;
					}
				}
				if ( AttributeReplacementIsRequired ) 
				{
					TargetFileNameList.RemoveAt(i);
					TargetClassList.RemoveAt(i);
					TargetIdList.RemoveAt(i);
					RelSubClassList.RemoveAt(i);
				}
			}

			return AllMatchedRelations;
		}

        //--------------------------------------------------
        // UpdatePdmFileData.GetReferencedItem
        //
        // this will return the part/cad corresponding to the Item. If item itself is part/cad it will be returned
        //--------------------------------------------------
        public Item GetReferencedItem(Item itm, string partOrCad)
        {
            //return directly if type id is correct
            if (itm.getType() == partOrCad) return itm;

            // Only two conversions exist: a part item to its file item when the CAD type is asked
            // for, and a CAD item to its part item when the part type is asked for. Any other
            // combination, and any missing or error result, yields null.
            string cadType = GetSessionInfo2().GetFileTypeAttrValue();
            string partType = GetSessionInfo2().GetPdmPartClass();

            if (itm.getType() == partType && partOrCad == cadType)
            {
                PdmObject2 pdmPart = new PdmObject2(Innovator, GetSessionInfo2(), ref itm, ref LogWriter);
                
                Item cadItm = pdmPart.GetFileItemOfPart();
                if (cadItm == null)
                {
                     LogWriter.WriteLine("UpdatePdmFileData.getReferencedItem -> CadItem == null", true);
                     return null;
                }

                if (cadItm.isError())
                {
				     LogWriter.WriteLine(ArasHelper.GetErrorMessage(cadItm), true);
                }
                else
                {
                    return cadItm;
                }
            }
            else if (itm.getType() == cadType && partOrCad == partType)
            {
                PdmObject2 pdmCad = new PdmObject2(Innovator, GetSessionInfo2(), ref itm, ref LogWriter);
                
                Item partItm = pdmCad.GetPartItemOfFile(false);
                if (partItm == null)
                {
                    LogWriter.WriteLine("UpdatePdmFileData.getReferencedItem -> PartItem == null", true);
                    return null;
                }
                
                if (partItm.isError())
                {
                    LogWriter.WriteLine(ArasHelper.GetErrorMessage(partItm), true);
                }
                else
                {
                    return partItm;
                }
            }

			LogWriter.WriteLine("UpdatePdmFileData.getReferencedItem -> Getting Referenced Item fails.", true);

            return null;
        }

        //--------------------------------------------------
        // UpdatePdmFileData.UpdatePdmObjAttributes
        //--------------------------------------------------
        private void UpdatePdmObjAttributes(IDictionary<string, ObjectUpdateInfo> updateCollection, ref IDictionary<string, PendingObjectRecord> MainObjectsToVersion, ref IList<PdmObject2> UpdatedAndNeededPdmObjs)
		{
			using ( TraceScope  _tracer = new TraceScope(
				"UpdatePdmFileData.UpdatePdmObjAttributes"
				, SessionInfo, true ) )
			{
				foreach ( string PdmPartTrackingId	in updateCollection.Keys )
				{
					ObjectUpdateInfo classAndAttributes = updateCollection [ PdmPartTrackingId ];

					// When an id also has a main versioning record, the two flags are combined
					// with OR and the record is removed. The versioning loop in CreateResponse
					// therefore does not process that object again.
					bool CreateNewVersion		= classAndAttributes .CreateNewVersion;

					// if same item is in main and update list, combine the versioning flags
					if (  MainObjectsToVersion.ContainsKey(PdmPartTrackingId)  )
					{   
						CreateNewVersion		= CreateNewVersion || MainObjectsToVersion [ PdmPartTrackingId ].CreateNewVersion;

						MainObjectsToVersion.Remove( PdmPartTrackingId );
					}

					Item			PdmFrontObject 				= classAndAttributes.ItemToBeUpdated;
					IDictionary<string,string>	ToBeUpdatedAttrNAValuesList	= classAndAttributes.Attributes;

					PdmObject2 FrontObject_DRW_OR_PART
                        = new PdmObject2(Innovator
						, GetSessionInfo2()
						, ref PdmFrontObject, ref LogWriter);

                    // For "UpdateAfterFileUpload" the version is always kept. Otherwise a new
                    // version is created when either flag asked for one; for example,
                    // CreateNewVersion true with reason "UpdateBeforeFileUpload" gives NewVersion.
                    PwbServerAddin.Base.ArasUtil.VersionMode VersioningMode = ( !CreateNewVersion || this.IsUpdateAfterFileUpload() )
                                                    ? PwbServerAddin.Base.ArasUtil.VersionMode.KeepVersion
                                                    : PwbServerAddin.Base.ArasUtil.VersionMode.NewVersion;

                    Item GetNew_G_OR_UpdatedResult;
                    PdmObject2 UpdatedObject;
                    // The regular path calls UpdateAttributes after SetReadOnly(true), with
                    // trailing flags true and false. Only when both multishape permission settings
                    // hold and the object is a CAD type is it called without SetReadOnly, with
                    // flags false and true.
                    if (!SessionInfo.IsMultishapeSpecialPermissions() || !SessionInfo.IsMultishapeSpecialPermissionUpdate() || !SessionInfo.IsCadType(((PdmNodeBase)FrontObject_DRW_OR_PART).GetClassName()))
                    {
                        UpdatedObject = FrontObject_DRW_OR_PART.SetReadOnly(true).UpdateAttributes(
                            ToBeUpdatedAttrNAValuesList
                            , out GetNew_G_OR_UpdatedResult
                            , VersioningMode
                            , true
                            , false
                        );
                    }
                    else
                    {
                        LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> special case: IsMultishapeSpecialPermissionUpdate", true);
                        bool DoNotSetMultishapes = false;
                        bool DoNotSetParts = true;

                        UpdatedObject = FrontObject_DRW_OR_PART.UpdateAttributes(ToBeUpdatedAttrNAValuesList, out GetNew_G_OR_UpdatedResult, VersioningMode, DoNotSetMultishapes, DoNotSetParts);
                    }
				    
					//Tracing
					_tracer.WriteMessage("1 - after OriginalPdmObj.GetLatest().UpdateAttributes");

					UpdatedObject.DescribeDetailed( VersioningMode == PwbServerAddin.Base.ArasUtil.VersionMode.NewVersion );

					// An error result is reported, and the object is not added to the response
					// list.
					if ( GetNew_G_OR_UpdatedResult.isError() )
					{
						ReportItemError ( GetNew_G_OR_UpdatedResult ) ;
					}
					else
					{	
						string FileTypeName = SessionInfo.GetFileTypeAttrValue();
						string ClassificationOfSrc			
							= "/" + FileTypeName + "/" + PdmFrontObject.getProperty("classification" );

						string		DrwIterName
							= SessionInfo.GetRevisionAttribute();

						LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> "
							+"RevAttrName:'" + DrwIterName + "'",true);
						
						LogWriter.WriteLine("UpdatePdmFileData.UpdatePdmObjAttributes -> "
							+ "ItemToBeUpdated:'" 
						    +	PdmFrontObject.getID()	+ "/" 
							+	PdmFrontObject.getProperty ( DrwIterName ) + "/" 
							+	PdmFrontObject.getProperty("classification" ) + "', "
							+ "Result:'" 
							+	GetNew_G_OR_UpdatedResult.getID() + "/" 
							+	GetNew_G_OR_UpdatedResult.getProperty( DrwIterName ) + "/" 
							+	GetNew_G_OR_UpdatedResult.getProperty("classification" ) + "', "
							+ "ClassFromCad:'" + ClassificationOfSrc + "'"
						, true);
						
						// Supersedes is set only for classifications selected by IsCatDrawingType,
						// and only when the update produced a new ID. After a file upload it also
						// requires the revision to be unchanged.
						if(  SessionInfo.IsCatDrawingType( ClassificationOfSrc )  
						  && GetNew_G_OR_UpdatedResult . getID() != PdmFrontObject . getID() )
						{
							if ( GetNew_G_OR_UpdatedResult.getProperty(DrwIterName) 
								== PdmFrontObject.getProperty( DrwIterName ) 
								|| !this.IsUpdateAfterFileUpload() )
							{
								((PdmNodeBase)UpdatedObject).SetSupersedes( PdmFrontObject.getID() );
							}
						}

						// When the revision attribute changed, the original object replaces the
						// updated one in the response and its superseding information is cleared.
						if ( GetNew_G_OR_UpdatedResult.getProperty( DrwIterName ) 
						  != PdmFrontObject.getProperty ( DrwIterName ) )
						{
							UpdatedObject = FrontObject_DRW_OR_PART;
							UpdatedObject.DescribeDetailed( false );
							((PdmNodeBase)UpdatedObject).SetSupersedes( (string) null );
						}

						// Every object without an error result is added, so CreateResponse appends
						// one response node per applied update.
						UpdatedAndNeededPdmObjs.Add( UpdatedObject );
					}
				}
			}
		}

        //--------------------------------------------------
        // UpdatePdmFileData.PrepareAttributeUpdate
        //--------------------------------------------------
        private void PrepareAttributeUpdate(Item pdmObject, string ConfigString, string AttrValue, ref IDictionary<string, ObjectUpdateInfo> PartsToUpdate, ref IDictionary<string, ObjectUpdateInfo> CadToUpdate, VersionedItemInfo CurrentObjectElement)
        {
            // The configuration string is split into a direction, an attribute name and a
            // referenced type. Strings with direction "PdmToCad" are skipped here.
            string Direction = GetSessionInfo2().GetAttrUpdateDirectionFromValue(ConfigString);
            string AttrName = GetSessionInfo2().GetMappedAttrNameFromValue(ConfigString);
            string ReferencedType = GetSessionInfo2().GetReferencedTypeFromValue(ConfigString);
            LogWriter.WriteLine("UpdatePdmFileData.PrepareAttributeUpdate -> to be updated: " + ConfigString + " (" + AttrValue + " | Direction: " + Direction + " | ReferencedType: " + ReferencedType + ")", true);
            if (Direction == "PdmToCad")
            {
                return;
            }

            string FileTypeName = GetSessionInfo2().GetFileTypeAttrValue();
            AttributeMapping Mapping = new AttributeMapping(AttrName, AttrValue, Direction, ReferencedType, FileTypeName);
            // The value is written to the item of the mapping's PDM type: the object itself, or
            // its linked part or file found through GetReferencedItem. Nothing happens when that
            // lookup yields null.
            Item TargetItem = GetReferencedItem(pdmObject, Mapping.GetPdmType());
            if (TargetItem != null)
            {
                if (TargetItem.getID() != pdmObject.getID() && !CurrentObjectElement.HasNoCreatedRevision())
                {
                    XmlNode TargetObjectNode = RequestElement.SelectSingleNode("o[a/@name=\"OBID\" and a=\"" + TargetItem.getID() + "\"]");
                    if (TargetObjectNode != null && TargetObjectNode is XmlElement)
                    {
                        XmlElement TargetObjectElement = (XmlElement)TargetObjectNode;
                        string CreateNewVersionAttrName = SessionInfo.GetSessionValues()["CreateNewVersionPwbInfoAttribute"];
                        string CreateNewVersionStr = TargetObjectElement.GetAttribute(CreateNewVersionAttrName);
                        ArasHelper.ReadBoolFlag(CreateNewVersionStr, false);
                    }
                }

                AttributeUpdater Updater = new AttributeUpdater();
                // Part-typed mappings go to PartsToUpdate and all others go to CadToUpdate, each
                // with the current element's versioning flag.
                if (ReferencedType == "Part")
                {
                    Updater.UpdateObjSet(TargetItem, Mapping.GetName(), Mapping.GetValue(), ref PartsToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
                    return;
                }
                Updater.UpdateObjSet(TargetItem, Mapping.GetName(), Mapping.GetValue(), ref CadToUpdate, CurrentObjectElement.ShouldCreateNewVersion());
            }
        }

        //--------------------------------------------------
        // UpdatePdmFileData.SplitBracedString
        //--------------------------------------------------
        private string[] SplitBracedString(string StringToConvert)
        {
            // A null input throws. Splitting on both brace characters and removing empty entries
            // gives one token per braced value: "{a}{b}" yields ["a", "b"], "" and "{}" yield an
            // empty array, and "{a}{}{b}" yields only two tokens.
            ArasHelper.RequireNotNull((object)StringToConvert, "Parameter StringToConvert is null.");
            string splittableString = ArasHelper.TrimChars(StringToConvert, '{', '}');
            char[] chars_from_1_to_2 = new char[]{'}', '{'};
            string[] Fz = splittableString.Split(chars_from_1_to_2, System.StringSplitOptions.RemoveEmptyEntries);

            return Fz;
        }

        //--------------------------------------------------

        protected bool IsUpdateAfterFileUpload()
        {
			// The reason comparisons here and in IsFileUploadPhase are exact and case-sensitive.
			if ( GetUpdateReason() == "UpdateAfterFileUpload")  return true;
			return false;
        }
        protected bool IsRefresh()
        {
			if ( GetUpdateReason() == "Refresh")  return true;
			return false;
        }
		
        //--------------------------------------------------
        // UpdatePdmFileData.GetUpdateReason
        //--------------------------------------------------
		private string GetUpdateReason()
		{
            // Returns the request's information attribute, or an empty string when it is absent;
            // the empty string matches none of the reason checks.
            string	whyIsThisUpdateRequired = string.Empty;
            if (RequestElement.HasAttribute("information"))
            {
				whyIsThisUpdateRequired = RequestElement.GetAttribute("information");
			}
			return whyIsThisUpdateRequired;
		}

        //--------------------------------------------------
        // UpdatePdmFileData.IsSupersedingClassification
        //--------------------------------------------------
        protected bool IsSupersedingClassification(String ClassificationString)
        {
            // With UseBomPartStructure, every classification follows the upload phase. Otherwise only the four
            // configured classifications version, and only during that phase.
            if (GetSessionInfo2().IsUseBomPartStructure() ) return IsFileUploadPhase();
            if ( !IsFileUploadPhase() ) return false;

            String Custom_CATDrawingType		= SessionInfo.GetSessionValues()["CATDrawingType"];
            if (ClassificationString == Custom_CATDrawingType) return true;

            String Custom_CatalogType			= SessionInfo.GetSessionValues()["CatalogType"];
            if (ClassificationString == Custom_CatalogType) return true;

            String Custom_CATProcessType		= SessionInfo.GetSessionValues()["CATProcessType"];
            if (ClassificationString == Custom_CATProcessType) return true;

            String Custom_DesignTableType		= SessionInfo.GetSessionValues()["CATDesignTableType"];
            if (ClassificationString == Custom_DesignTableType) return true;

            return false;
        }

        //--------------------------------------------------
        // UpdatePdmFileData.IsFileUploadPhase
        //--------------------------------------------------
        protected bool IsFileUploadPhase()
        {
			// The file upload phase consists of UpdateBeforeFileUpload,
			// RefreshClientSessionAfterFileUpload and UpdateAfterFileUpload. "Refresh" and an
			// empty reason fall outside it.
			if ( GetUpdateReason() == "UpdateBeforeFileUpload" || GetUpdateReason() == "RefreshClientSessionAfterFileUpload" || GetUpdateReason() == "UpdateAfterFileUpload") return true;
			return false;
        }

        /// <summary>
        /// Pairs an attribute name with a referenced item type. CreateResponse uses it as the
        /// dictionary key and the set element for the modifier pairs.
        /// </summary>
        private class AttributeReference
        {
            public String AttributeName;
            public String ReferencedType;

            public AttributeReference(String L_CADAttr, String L_PDMType)
            {
                AttributeName = L_CADAttr;
                ReferencedType = L_PDMType;
            }

            /// <summary>
            /// Equality and the hash code use only AttributeName, so two references with the same
            /// name and different referenced types are equal. A null AttributeName makes
            /// GetHashCode throw NullReferenceException.
            /// </summary>
            public override bool Equals(Object obj)
            {
                AttributeReference RC = obj as AttributeReference;
                if (RC == null)
                {
                    return false;
                }

                return  AttributeName == RC.AttributeName ;
            } /* Equals */

            public override int GetHashCode()
            {
                return AttributeName.GetHashCode();
            } /* GetHashCode */
        } /* AttributeReference */

    } /* main class UpdatePdmFileData */
} /* namespace */

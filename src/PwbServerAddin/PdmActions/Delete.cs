using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;


namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// Deletes the requested relations and objects.
	/// </summary>
	internal class Delete : PdmAction
	{
		public Delete(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
			: base( InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
			
		}


		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("Delete.PerformAction", true);

			// Collects, per left object id, the relations whose deletion produced a new revision
			// or generation of that object; the relation pass fills it and the object pass and
			// HandleDeleteResults read it.
			UpdatedLeftObjectsList updatedLeftObjectsListObj = new UpdatedLeftObjectsList();

			// 1st: delete ALL relations
			DeleteItems("r", ref updatedLeftObjectsListObj);

			// 2nd: delete ALL objects
			DeleteItems("o", ref updatedLeftObjectsListObj);

			// delete step -> all created (new generation) objects are available in updatedLeftObjectsListObj
			HandleDeleteResults(ref updatedLeftObjectsListObj);

			return _XmlResponseStringInfoObj;
		}


		/// <summary>
		/// Iterate through 'XmlTag' nodes
		/// </summary>
		/// <param name="XmlTag">The relation Tag must be deleted first!</param>
		private void DeleteItems( string XmlTag, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
		{
			// Only the relation tag "r" and the object tag "o" are accepted; any other tag throws
			// before any node is touched.
			if (XmlTag != "r" && XmlTag != "o")
				throw new PwbException("Delete.DeleteItems -> invalid XML tag '"+XmlTag+"' !", "");

			foreach( XmlNode xNode in _RequestFunctionElement.SelectNodes(XmlTag))
			{
				// Both catch clauses rethrow unchanged, so the first failing node aborts the whole
				// request and later nodes are not processed.
				try
				{
					// last fallback, should have been protected by each PdmAction.PerformAction
					if (!(xNode is XmlElement))
						throw new System.ArgumentException("The node '" + xNode.OuterXml + "'. is not an XmlElement");

					if (XmlTag == "r")
					{
						DeleteRelation((XmlElement)xNode, ref UpdatedLeftObjectsListObj);
					}
					else
					{
						DeleteObject((XmlElement)xNode, ref UpdatedLeftObjectsListObj);
					}
				}
				catch (PwbException)
				{
					throw;
				}
				catch (Exception)
				{
					throw;
				}
			}
		}


		private void HandleDeleteResults( ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
		{
			// Only the first deleted relation recorded for each left object is reported, so a left
			// object touched by several deletions yields one response entry or one warning.
			foreach( LeftObjectInfo leftObjectInfoObj in UpdatedLeftObjectsListObj.LeftObjectInfos.Values)
			{
				DeletedRelationInfo deletedRelationInfoObj = leftObjectInfoObj.GetFirstDeletedRelationInfoObj();
				if( deletedRelationInfoObj != null)
				{
					PdmObject resultPdmObj = deletedRelationInfoObj.ResultPdmObject;
					// A non-null result object means the left object kept its revision but got a
					// new generation; a null one means a new revision, which is reported only as a
					// warning to re-expand.
					if( resultPdmObj != null)
					{
						_Log.WriteLine("Delete.DeleteItems -> returning information about updated object to user.", true);
						PdmRelation deletedPdmRelationObj = deletedRelationInfoObj.DeletedPdmRelation;
						if( deletedPdmRelationObj == null)
						{
							_Log.WriteLine("Delete.DeleteItems -> DeletedPdmRelation == null -> can not return new generation of left object!", true);
						}
						else 
						{
							// With separate instance relations for this class the new generation
							// is not written to the response.
							if( !_PdmSessionInfoObj.UseSeparateRelationsForInstances(deletedPdmRelationObj.GetPdmMainClass()))
							{
								_ResponseFactory.GetXmlElement(resultPdmObj, ref _ResponseFunctionXmlElement);

								if (deletedRelationInfoObj.OriginalObjectData != null)
								{
									AddSupersededRelations(deletedRelationInfoObj.OriginalObjectData, resultPdmObj);
								}
							}
						}
					}
					else
					{
						_Log.WriteLine("Delete.DeleteItems -> returning warning about updated object to user.", true);
						Item resultItemObj = deletedRelationInfoObj.ResultItem;
						if( resultItemObj == null)
						{
							_Log.WriteLine("Delete.DeleteItems -> ResultItem == null -> can not return re-expand/re-load warning to user!", true);
						}
						else
						{
							string itemDisplayName = _ArasUtilObj.GetDisplayName(resultItemObj, _PdmSessionInfoObj.GetCadFileType(), _PdmSessionInfoObj.GetBomPartNumberAttr(), _PdmSessionInfoObj.GetCadFilePartNumberAttr() );
							AddMessageToUser("A new revision of the item '" +  itemDisplayName + "' was created. Please re-expand/re-load the current structure.");
						}
					}
				}
			}
		}


		
		/// <summary>
		/// Deletes a relation of an object
		/// </summary>
		/// <param name="RelInputNode">Contains information about the left or right side (depending on the relation direction) object to which the relation belongs</param>
		/// <param name="UpdatedLeftObjectsListObj">The expand response is stored here if applicable</param>
		private void DeleteRelation( XmlElement RelInputNode, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj )
		{
			string id;
			string instanceId = null;

			// By default the relation is looked up by its OBID; when the class uses separate
			// relations for instances and a RelationKey is given, the key becomes the lookup id
			// and the OBID is kept as the instance id.
			var relationInputData = new RelationInputData(RelInputNode);
			string pdmClass = _PdmNodeUtilObj.GetPdmMainClass(relationInputData.Class);
			id = relationInputData.Obid;

			_Log.WriteLine("Delete.DeleteRelation: Id=[" + id + "], PdmClass=[" + pdmClass + "]", true);

			// RelationKey explicitly supported
			if (_PdmSessionInfoObj.UseSeparateRelationsForInstances(pdmClass))
			{
				if( !_ArasUtilObj.IsNullOrEmpty( relationInputData.RelationKey ) )
				{
					id = relationInputData.RelationKey;
					instanceId = relationInputData.Obid; // return Aras OBID instead, used to remove the Transient Id/Designator
				}
			}

			Item itemObj = _Innovator.getItemById(pdmClass, id);
			DeleteRelation(itemObj, pdmClass, id, instanceId, relationInputData.LeftObject, ref UpdatedLeftObjectsListObj);
		}


		/// <summary>
		/// Deletes a relation using Item Object
		/// </summary>
		/// <param name="ItemObj">The relation</param>
		/// <param name="PdmClass">The class of the relation</param>
		/// <param name="Id">The id of the relation</param>
		/// <param name="LeftObject">Information about the left or the right side (depending on the expand direction) 
		/// object to which the relation belongs</param>
		/// <param name="UpdatedLeftObjectsListObj">The response of the update of the left object</param>
		private void DeleteRelation( Item ItemObj, string PdmClass, string Id, string InstanceId, ObjectInputData LeftObject, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
		{
			string userErrorString = "";

			if (ItemObj == null)
			{
				throw new PwbException(PdmClass + " object does not exist.", "");
			}

			_ArasUtilObj.CheckItem(ItemObj, "Object of type '" + PdmClass + "' does not exist.");
			
			// The relation is re-read as its latest version, so the delete acts on the current
			// relation even when the request carries an older id.
			PdmRelation PdmRelationToDeleteObj = new PdmRelation(_Innovator, _PdmSessionInfoObj, ItemObj, true, ref _Log, "*", "*");
			PdmRelation latestRelationObj = PdmRelationToDeleteObj.GetLatestRelation();
			_ArasUtilObj.CheckForNull( latestRelationObj);

			// source object of relation
			PdmObject leftObjPdmObj = latestRelationObj.GetSourcePdmObject();

			// Unlocking and relocking a versionable source object is done only when the session
			// forces new versions, before the relation is removed.
			if (_PdmSessionInfoObj.IsCreateNewVersionForced())
			{
				if (leftObjPdmObj.IsVersioningEnabled())
				{
					leftObjPdmObj.Unlock();
					leftObjPdmObj.Lock();
				}
			}

			Item returnedItem = null;
			string revAttrName;
			string leftObjRevAttrValue;
			string leftObjId;

			// Without an instance id the whole relation is deleted; with one, only the named
			// instance is removed from a multi-quantity relation, found via its transient id from
			// the BOM or CAD instance type.
			if( _ArasUtilObj.IsNullOrEmpty(InstanceId))
			{
				returnedItem = latestRelationObj.Delete();
			}
			else
			{
				string instanceClass;
				string instanceClassIdPath; 
				// get the instance type and its name attribute
				if( latestRelationObj.GetPdmMainClass() == GetSessionInfo().GetArasBomPartStructMainClass())
				{
					instanceClass = GetSessionInfo().GetArasBomInstanceType();
					instanceClassIdPath = GetSessionInfo().GetBomInstNameAttr();
				}
				else
				{
					instanceClass = GetSessionInfo().GetArasCadInstanceType();
					instanceClassIdPath = GetSessionInfo().GetCadInstNameAttr();
				}

				// retrieve the transient ID
				var instanceItem = _Innovator.getItemById(instanceClass, InstanceId);
				_ArasUtilObj.CheckItem( instanceItem );
				string transientId = instanceItem.getProperty( instanceClassIdPath );

				// remove by transient ID
				bool isFiltered;
				RemoveInstanceFromMultiQuantityRel( new string[] {transientId}, latestRelationObj, ref returnedItem, out isFiltered);
			}


			// return an error if the item could not be deleted
			if (returnedItem.isError())
			{
				userErrorString = GetUserErrorString(returnedItem);

				string itemDisplayName = _ArasUtilObj.GetDisplayName(latestRelationObj.InternalItem, _PdmSessionInfoObj.GetCadFileType(), _PdmSessionInfoObj.GetBomPartNumberAttr(), _PdmSessionInfoObj.GetCadFilePartNumberAttr() );
				AddMessageToUser("The object '" + itemDisplayName + "' could not be deleted. (" + userErrorString + ")", MessageType.Error);
				return;
			}

			// check whether the left object has been updated
			Item sourceObject = leftObjPdmObj.InternalItem;

			// determine the relevant revision attribute (Item or CAD file)
			revAttrName = _PdmSessionInfoObj.RevisionAttribute();
			_Log.WriteLine("Delete.DeleteItems -> RevAttrName:'" + revAttrName + "'", true);

			leftObjId = sourceObject.getID();
			leftObjRevAttrValue = sourceObject.getProperty(revAttrName);

			// returnedItem is compared with the source object read before the delete: a differing
			// revision value means a new revision; the same revision but a different id means a
			// new generation, which is marked as superseding the old id.
			if(returnedItem.getProperty(revAttrName) != leftObjRevAttrValue)
			{
				DeletedRelationInfo deletedRelationInfoObj = new DeletedRelationInfo(latestRelationObj, LeftObject, returnedItem, null);
				UpdatedLeftObjectsListObj.AddDeletedRelationInfo(leftObjId, Id, deletedRelationInfoObj);
				_Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id + "', left object '" + leftObjId + "' has a new revision.", true);
			}
			else
			{
				// has a new generation?
				// this is a new generation that has ANOTHER Id than the one in the object
				string leftObjIdInDeletedRel =  latestRelationObj.GetSourcePdmObject().InternalItem.getID();
				string leftObjIdOfActualRel = returnedItem.getID();
				if (leftObjIdOfActualRel != leftObjIdInDeletedRel)
				{
					PdmObject PdmObjectOfActualRel = new PdmObject(_Innovator, _PdmSessionInfoObj, ref returnedItem, ref _Log);
					PdmObjectOfActualRel.PwbSupersedes = leftObjIdInDeletedRel;
					DeletedRelationInfo deletedRelationInfoObj = new DeletedRelationInfo(latestRelationObj, LeftObject, returnedItem, PdmObjectOfActualRel);
					UpdatedLeftObjectsListObj.AddDeletedRelationInfo(leftObjId, Id, deletedRelationInfoObj);
					_Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id + "', left object '" + leftObjId + "' has the same revision, can be superseded.", true);
				}
				else
				{
					_Log.WriteLine("Delete.DeleteItems -> deleted relation '" + Id + "', left object '" + leftObjId + "'/'" + leftObjIdOfActualRel + "' has the same generation, skipping it.", true);
				}
			}

			// add id of deleted relation item to envelope
			if ( _PdmSessionInfoObj.UseSeparateRelationsForInstances(PdmClass) && !_ArasUtilObj.IsNullOrEmpty(InstanceId))
			{
				AddCustomTagToResponseXml("relationToDelete", InstanceId);
			}
			else
			{
				AddCustomTagToResponseXml("relationToDelete", Id);
			}

			AddMessageToUser("Deleted relation '" + latestRelationObj.GetPdmClass() + "'.");
		}


		/// <summary>
		/// Deletes an object
		/// </summary>
		/// <param name="ObjInputNode">The object input data (class, id)</param>
		private void DeleteObject( XmlElement ObjInputNode, ref UpdatedLeftObjectsList UpdatedLeftObjectsListObj)
		{
			ObjectInputData objectInputDataObj = new ObjectInputData(ObjInputNode);
			string	id = objectInputDataObj.Obid;
			string	pdmClass = _PdmNodeUtilObj.GetPdmMainClass(objectInputDataObj.Class);

			_Log.WriteLine("Delete.DeleteObject: Id=[" + id + "], PdmClass=[" + pdmClass + "]", true);

			Item ItemToDeleteObj = null;

			// retrieve the item which is to be deleted
			try
			{
				// A lookup exception is only logged; ItemToDeleteObj stays null and leads to a
				// warning instead of aborting the request.
				ItemToDeleteObj = _Innovator.getItemById(pdmClass, id);
			}
			catch (Exception exObj)
			{
				_Log.WriteLine("Delete.DeleteObject -> _Innovator.getItemById failed: " + exObj.Message, true);
				_Log.WriteLine(exObj.StackTrace, true);
			}
			
			// return error message if item does not exist
			if (ItemToDeleteObj == null)
			{
				// user warning - maybe not created yet
				string reasonErrorStr = pdmClass + " object does not exist.";
				AddMessageToUser("The object could not be deleted. (" + reasonErrorStr + ")", MessageType.Warning);
				return;
			}

			_ArasUtilObj.CheckItem(ItemToDeleteObj, "Object of type '" + pdmClass + "' does not exist.");
			PdmObject PdmObjObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ItemToDeleteObj, ref _Log);
			
			// all items that are to be deleted (starting with PdmObjObj)
			List<PdmObject> PdmObjList = new List<PdmObject>();
			PdmObjList.Add( PdmObjObj);
			
			// With a BOM part structure and non-BOM 3D CAD docs or 2D CAT products, the part's
			// file object is expanded, its relations are deleted, and the linked part or all
			// expand targets join the delete list.
			if( GetSessionInfo().UseBomPartStructure())
			{
				// the selection to be deleted is extended by the file object of the part
				if (GetSessionInfo().UseNonBom3DCadDocs() || GetSessionInfo().Use2DCatProduct())
				{
					// retrieve the other side of the represents relation
					Item fileObjOfPartItemObj = PdmObjObj.GetFileItemOfPart();

					if( fileObjOfPartItemObj != null)
					{
						PdmObject fileObjOfPartItem = new PdmObject(_Innovator, _PdmSessionInfoObj, ref fileObjOfPartItemObj, ref _Log);

						// expand the file object in order to obtain the part object
						PdmTree treeObj = new PdmTree(_Innovator, _PdmSessionInfoObj, fileObjOfPartItem, ref _Log);
						
						treeObj.LeftToRightMultiExpand(fileObjOfPartItem.InternalItem.getID(), fileObjOfPartItem.GetPdmMainClass(), GetSessionInfo().GetCadDocStructMainClass(), 
							GetSessionInfo().GetCadDocStructSubClass(), fileObjOfPartItem.GetPdmMainClass(), "", "", "", "", null);

						string partItemIdStr = "";
						// The relation of the document-to-drawing type identifies the part; if
						// none is found, every expand target of the file object is deleted
						// instead.
						string docToDrawRelTypeStr = _PdmSessionInfoObj.GetSessionInfoDictionary()[_PdmSessionInfoObj.GetDocToDrwRelType()];
						foreach (PdmRelation pdmRelationObj in treeObj.GetRelations())
						{
							if (pdmRelationObj.GetPdmClass() == docToDrawRelTypeStr)
							{
								partItemIdStr = pdmRelationObj.GetTargetPdmObject().InternalItem.getID();
							}

							// delete the relations of the file object
							DeleteRelation(pdmRelationObj.InternalItem, pdmRelationObj.GetPdmClass(), pdmRelationObj.InternalItem.getID(), null, null, ref UpdatedLeftObjectsListObj);
						}

						if (_ArasUtilObj.IsNullOrEmpty(partItemIdStr))
						{
							foreach( KeyValuePair<string, ExpandTarget> pathExpandTargetObjPair in treeObj.GetExpandTargets() )
							{
								PdmObjList.Add(pathExpandTargetObjPair.Value.PdmObj);
							}
						}
						else
						{
							if (treeObj.GetExpandTargets().ContainsKey(partItemIdStr))
							{
								ExpandTarget partObjExpandTargetObj = treeObj.GetExpandTargets()[partItemIdStr];
								PdmObjList.Add(partObjExpandTargetObj.PdmObj);
							}
						}
					}
				}
			}

			// process the deletion of objects to be deleted
			List<string> DeletedObjIdList = new List<string>();
			List<string> DeletedRelIdList = new List<string>();
			List<string> DeletedObjNameList = new List<string>();
			// Objects are deleted in list order, the requested object first; the first failure
			// throws, leaving earlier deletions in place and writing no response tags for this
			// node.
			foreach(PdmObject PdmObj in PdmObjList)
			{
				Item result = DeleteItem(PdmObj, ref DeletedObjIdList, ref DeletedRelIdList, ref DeletedObjNameList);
				if (result.isError())
				{
					string userErrorString = GetUserErrorString(result);
					userErrorString	=	"The object '" + PdmObj.GetIdentifyingName(true) + "' could not be deleted. (" +  userErrorString + ")";
					throw new PwbException(userErrorString, "");
				}
			}

			// for each deleted system object please also add the Id to the envelope
			foreach( string objDeletedId_loopVar in DeletedObjIdList)
			{
				AddCustomTagToResponseXml("objectToDelete", objDeletedId_loopVar);
			}

			// for each deleted relation please also add the Id to the envelope
			foreach( string relDeletedId_loopVar in DeletedRelIdList)
			{
				AddCustomTagToResponseXml("relationToDelete", relDeletedId_loopVar);
			}

			// information to client
			foreach( string objDeletedName_loopVar in DeletedObjNameList)
			{
				AddMessageToUser("Deleted PDM object " + objDeletedName_loopVar + ".");
			}

			// if the deleted object was updated in the previous step, it is removed from the UpdatedLeftObjectsListObj list
			IDictionary<string, LeftObjectInfo> leftObjInfoDict = UpdatedLeftObjectsListObj.LeftObjectInfos;
			// A left object that was itself deleted is dropped from the list, so no new generation
			// or re-expand warning is reported for it.
			if (leftObjInfoDict.ContainsKey(id))
			{
				leftObjInfoDict.Remove(id);
				_Log.WriteLine("Delete.DeleteObject -> deleted object '" + id + "', which HAS been updated in the previous step.", true);
			}
			else
			{
				_Log.WriteLine("Delete.DeleteObject -> deleted object '" + id + "', which has NOT been updated in the previous step.", true);
			}
		}



		/// <summary>
		/// Errors are returned as error items rather than thrown, so the caller can build the user
		/// message with the object's name; changed ids and names are collected only on success.
		/// </summary>
		private Item DeleteItem(PdmObject PdmObj, ref List<string> DeletedObjIds,
			ref List<string> DeletedRelIds, ref List<string> DeletedObjNames)
		{
			try
			{
				Item returnItemObj = PdmObj.Delete();
				DeletedObjIds.AddRange(PdmObj.ListOfChangedObjIds);
				DeletedRelIds.AddRange(PdmObj.ListOfChangedRelIds);
				DeletedObjNames.AddRange(PdmObj.ListOfChangedObjNames);
				string retStr = PdmObj.CustomMethodInfo;
				if (!_ArasUtilObj.IsNullOrEmpty(retStr))
				{
					AddMessageToUser(retStr);
				}

				// messages collected in PdmObj object
				foreach( UserMessage userMessageLoopVar in PdmObj.UserMessages)
				{
					AddMessageToUser(userMessageLoopVar.Message, userMessageLoopVar.Type);
				}

				return returnItemObj;
			}
			catch (PwbException pwbExceptionObj)
			{
				_Log.WriteLine("Delete.DeleteItem -> caught exception PwbExceptionObj:'" + pwbExceptionObj.Message + "'", true);
				_Log.WriteLine( "Stack trace:'" + pwbExceptionObj.StackTrace + "'", true);
				
				// The exception's own error item is preferred so the server's error details reach
				// the user; otherwise a new error item is built from the message.
				Item errItemObj = pwbExceptionObj.ErrorItem;
				if (errItemObj != null)
				{
					return errItemObj;
				}
				else
				{
					return _Innovator.newError(pwbExceptionObj.Message);
				}
			}
			catch (Exception exObj)
			{
				_Log.WriteLine("Delete.DeleteItem -> caught exception e:'" + exObj.Message + "'", true);
				_Log.WriteLine( "Stack trace:'" + exObj.StackTrace + "'", true);

				return _Innovator.newError(exObj.Message);
			}
		}
	}
}

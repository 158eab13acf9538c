using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.PdmNodeResponseBuilder;
using System;
using System.Collections.Generic;
using System.Xml;

namespace PwbServerAddin.PdmActions
{
	/// <summary>
	/// Handles a link request between two existing items: rejects duplicates, names the new
	/// document structure instance, creates the relation, adds default instances and returns both
	/// the relation and the updated parent.
	/// </summary>
	class CreateRelation : PdmAction
	{
		public CreateRelation(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) : base(
			InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("CreateRelation.PerformAction", logAsOne: true);

			//Get Function root child node
			XmlNode leftNode = _RequestFunctionElement.SelectSingleNode("o");
			// The relation request must hold an element "o" describing the left object; if it is
			// absent leftNode is null and building this message throws.
			if (!(leftNode is XmlElement leftElement))
			{
				throw new ArgumentException("Cannot load left object: Node + '" + leftNode.OuterXml +
											"' is not an XmlElement");
			}

			RelationInputData relationData = new RelationInputData(leftElement);

			var leftClass = _PdmNodeUtilObj.GetPdmMainClass(relationData.LeftClass);
			var rightClass = _PdmNodeUtilObj.GetPdmMainClass(relationData.RightClass);
			var relationClass = _PdmNodeUtilObj.GetPdmMainClass(relationData.Class);

			var Attributes = relationData.DialogAttributes;
			Item leftItem = _Innovator.getItemById(leftClass, relationData.LeftId);
			_ArasUtilObj.CheckItem(leftItem, "Object of type '" + leftClass + "' does not exist.", null);

			Item rightItem = _Innovator.getItemById(rightClass, relationData.RightId);
			_ArasUtilObj.CheckItem(rightItem, "Object of type '" + rightClass + "' does not exist.", null);

			PdmObject leftPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref leftItem, ref _Log);

			string relSubClass;
			//Case cad file then check if a relationship with the generic relationship and the subclass assigned to the 
			//MBOM or an extended class may already exist!
			if (relationClass == GetSessionInfo().GetArasBomPartStructMainClass() || GetSessionInfo().UseCadInstance())
			{
				Item tmpRelation = _ArasUtilObj.GetRelations(_Innovator, leftItem, rightItem,
					relationClass);
				// An existing relation is reported as a warning and nothing is created; a lookup
				// error ends the request with that error.
				if (tmpRelation != null)
				{
					if (tmpRelation.isError())
					{
						AddErrorMessageToUser(tmpRelation);
						return _XmlResponseStringInfoObj; //PROBLEM
					}
					else
					{
						PdmObject rightPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref rightItem, ref _Log);
						AddMessageToUser("Relation between " + leftPdmObj.GetIdentifyingName() + " and " +
										 rightPdmObj.GetIdentifyingName() + " already exists", MessageType.Warning);
						return _XmlResponseStringInfoObj;
					}
				}
				else
				{
					//more accurate check if a CAD structure might already be existing. Might happen if generation was increased and 
					//timing is unfortunate - a CAD document might get checked in twice
					if (relationClass.Equals(GetSessionInfo().GetCadDocStructMainClass()))
					{
						string resultString = null;
						// A right item from another generation of the same document is treated as
						// an existing relation, so the CAD document is not linked twice.
						bool resultCheck = CheckCadStructure(leftItem, rightItem, relationClass, out resultString);
						if (resultCheck)
						{
							this.AddMessageToUser(resultString, MessageType.Error);
							return _XmlResponseStringInfoObj; //PROBLEM
						}
					}
				}
			}

			//create new version before adding relation if this action is activated
			if (_PdmSessionInfoObj.IsCreateNewVersionForced() && leftPdmObj.IsVersioningEnabled())
			{
				// If we need a new version unlock and set back to released state to lock again.
				leftPdmObj.Unlock();
				leftPdmObj.Lock();
			}

			//Check if there is already a generic structure, if so then fill the instance name valid for this part
			if (relationData.Class == GetSessionInfo().GetDocStructRelationType() &&
				!GetSessionInfo().UseCadInstance())
			{
				string docstr_instance_attr = GetSessionInfo().GetDocStructInstanceNameAttr();
				//relation property 'instance' not set from the outside
				//check on server which relations exist already and provide CAD instance prefix by adding a counter
				if (!Attributes.ContainsKey(docstr_instance_attr))
				{
					string partNumber = rightItem.getProperty(GetSessionInfo().GetCadFilePartNumberAttr());
					Item docstr_result = null;
					int i = 1;
					string instanceName = null;
					// The instance name is the right item's number plus the first free counter,
					// e.g. "4711.1", then "4711.2" if ".1" is taken on the same left and right
					// items.
					do
					{
						instanceName = partNumber + "." + i.ToString();

						docstr_result = _ArasUtilObj.GetRelations(_Innovator, relationData.LeftId,
							relationData.RightId, relationClass, docstr_instance_attr, instanceName);
						i++;
					} while (docstr_result != null);

					Attributes.Add(docstr_instance_attr, instanceName);
				}
			}

			relSubClass = _PdmNodeUtilObj.GetPdmSubClass(relationData.Class);
			PdmRelation pdmRel = null;
			try
			{
				// The classification is set only when the relation class names a subclass; an
				// existing "classification" entry makes Add throw.
				if (!_ArasUtilObj.IsNullOrEmpty(relSubClass))
				{
					//only add classification attribute if not empty
					Attributes.Add("classification", relSubClass);
				}

				// Items without versioning must not get a new version before the relationship is
				// added, so the config is only consulted when versioning is on.
				Item result = leftPdmObj.CreateRelation(rightItem, relationClass, Attributes,
					leftPdmObj.IsVersioningEnabled() ? ArasUtil.Versioning.ConsiderConfig : ArasUtil.Versioning.NoVersioningBeforeRelationshipAdd, null);


				PdmObject rightPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref rightItem, ref _Log);
				pdmRel = new PdmRelation(_Innovator, GetSessionInfo(), leftPdmObj, result, rightPdmObj, true, ref _Log);
			}
			catch (PwbException e)
			{
				//nur schwerwiegende Fehler ! 
				AddErrorMessageToUser(e);
				return _XmlResponseStringInfoObj;
			}

			//Only for the MBOM to MBOM-Instance, we try to create a default instance with Qty='1'
			bool isPartStructRelationship =
				relationClass == GetSessionInfo().GetArasBomPartStructMainClass() &&
				relSubClass == this.GetSessionInfo().GetArasBomPartStructSubClass();
			bool isDocStructRelationship = relationClass == GetSessionInfo().GetCadDocStructMainClass() &&
										   relSubClass == GetSessionInfo().GetCadDocStructSubClass();

			// A default instance is only added for the configured part structure subclass, or the
			// document structure subclass when CAD instances are used.
			if (isPartStructRelationship ||
				isDocStructRelationship && GetSessionInfo().UseCadInstance())
			{
				string partNumber = rightItem.getProperty(GetSessionInfo().GetBomPartNumberAttr());
				bool createdDefaultInstanceRel = true;
				//Before creating the default instance relationship
				//Check if the relationship already has an attached Instance relationship (any instance will do). 
				//If so, then don't create the default instance relationship
				try
				{
					string partInstanceTypeName = "";
					if (isPartStructRelationship)
					{
						partInstanceTypeName = _PdmSessionInfoObj.GetArasBomInstanceType();
					}
					else
					{
						partInstanceTypeName = _PdmSessionInfoObj.GetArasCadInstanceType();
					}

					// If this lookup fails or throws, the default instance is still created,
					// because the flag stays true.
					Item instanceRelationsToPartStruct = pdmRel.InternalItem.fetchRelationships(partInstanceTypeName);

					if (instanceRelationsToPartStruct == null)
					{
						_Log.WriteLine("CreateRelation.PerformAction -> Result ('" + partInstanceTypeName +
									   "') is null !",
							logAsOne: true);
					}
					else if (instanceRelationsToPartStruct.isError())
					{
						_Log.WriteLine("CreateRelation.PerformAction -> Result ('" + partInstanceTypeName +
									   "') is error:", logAsOne: true);
						_Log.WriteLine(instanceRelationsToPartStruct?.getErrorString(), logAsOne: true);
					}
					else
					{
						int countInstanceRels = instanceRelationsToPartStruct.getItemsByXPath("//Item/Relationships/Item")
							.getItemCount();
						_Log.WriteLine("CreateRelation.PerformAction -> " + countInstanceRels + " relation(s) of type '" +
									   partInstanceTypeName + "' exist(s)", logAsOne: true);
						if (countInstanceRels > 0)
						{
							createdDefaultInstanceRel = false;
							_Log.WriteLine("CreateRelation.PerformAction -> not adding default instance relation",
								logAsOne: true);
						}
					}
				}
				catch (Exception e)
				{
					_Log.WriteLine("CreateRelation.PerformAction -> caught exception '" + e.Message + "'", logAsOne: true);
					_Log.WriteLine(e.StackTrace, logAsOne: true);
				}

				if (createdDefaultInstanceRel)
				{
					//check if instances are attached to child and if so add those too
					XmlNodeList childInstances = _RequestFunctionElement.SelectNodes("children/instance");
					// Instances sent by the client replace the single default instance.
					if (childInstances != null && childInstances.Count > 0)
					{
						foreach (XmlNode childInstance in childInstances)
						{
							if (childInstance is XmlElement instanceElement)
							{
								ChildPartInstanceInfo childPartInstanceInfo =
									new ChildPartInstanceInfo(instanceElement, _PdmSessionInfoObj);
								AddInstanceToMultiQuantityRel(childPartInstanceInfo.InstanceName,
									childPartInstanceInfo.TrafoMatrix, string.Empty, pdmRel);
							}
						}
					}
					else
					{
						MatrixUtil mu = new MatrixUtil();
						//add instance with PartNumber.1
						AddInstanceToMultiQuantityRel(partNumber + ".1", mu.GetIdentity(4).WriteToString(), string.Empty,
							pdmRel);
					}
				}
			}

			//unlock item to complete the database transaction
			// Finish Versioning - release item to the initial state
			pdmRel.BasicLock();

			_ResponseFactory.GetXmlElement(pdmRel, ref _ResponseFunctionXmlElement);

			//add source part to flexible items list so it can be updated as well
			PdmObject sourcePdmObject = pdmRel.GetSourcePdmObject();
			// The left object goes into the flexible item list and is returned again so the client
			// can update it after a possible generation change.
			AddGenerationChangeInfo(relationData.LeftObject, leftPdmObj.InternalItem, ref sourcePdmObject);

			List<PdmObject> tmpObjs = new List<PdmObject>();
			tmpObjs.Add(sourcePdmObject);
			_PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("CreateRelation", tmpObjs);

			_ResponseFactory.GetXmlElement(sourcePdmObject, ref _ResponseFunctionXmlElement);

			return _XmlResponseStringInfoObj;
		}

		/// <summary>
		/// Returns true when any item already linked from the left item under this relation type
		/// resolves to the same generation-info item as the right item; any exception is logged and
		/// yields false.
		/// </summary>
		private bool CheckCadStructure(Item LeftItem, Item RightItem, string RelationType, out string CheckResultString)
		{
			bool structureExists = false;
			CheckResultString = "";
			//more accurate check if a CAD structure might already be existing. Might happen if generation was increased and 
			//timing is unfortunate - a CAD document might get checked in twice
			try
			{
				//Right part structure ID
				string rightPartId_fromExisting = "";
				string rightGeneration_fromExisting = "";
				string comp_mbom_id_rightpart_exists =
					_ArasUtilObj.GetItemGenerationInfo(_Innovator, RightItem, ref rightPartId_fromExisting,
						ref rightGeneration_fromExisting, out string rightInfo_fromExisting, null).getID();

				_Log.WriteLine("CreateRelation.CheckCadStructure -> existing right item'" + rightPartId_fromExisting +
							   "' / '" + rightGeneration_fromExisting + "' -> '" + comp_mbom_id_rightpart_exists +
							   "'", logAsOne: true);

				//check if any of the related items comes from the same part (document)
				_Log.WriteLine("CreateRelation.CheckCadStructure -> expanded right items:", logAsOne: true);

				IList<Item> relatedItems = new List<Item>();

				ExpandUtil _ExpandUtilObj = new ExpandUtil(this._ArasUtilObj);
				IList<Item> directlyRelatedItems = _ExpandUtilObj.GetRelatedItems(_Innovator, LeftItem.getID(),
					RelationType);
				//convert result
				foreach (Item item in directlyRelatedItems)
				{
					Item relatedItem = item.getRelatedItem();
					relatedItems.Add(relatedItem);
				}

				//now loop through the expanded items
				foreach (Item item in relatedItems)
				{
					string rightPartId_checkloop = "";
					string rightGeneration_checkloop = "";
					Item comp_structure_checkloop = _ArasUtilObj.GetItemGenerationInfo(_Innovator, item,
						ref rightPartId_checkloop, ref rightGeneration_checkloop, out string rightInfo_checkloop, null);
					_Log.WriteLine("-> '" + rightPartId_checkloop + "' / '" + rightGeneration_checkloop + "' -> '" +
								   comp_structure_checkloop.getID() + "'", logAsOne: true);
					if (comp_mbom_id_rightpart_exists.Equals(comp_structure_checkloop.getID()))
					{
						_Log.WriteLine("CreateRelation.CheckCadStructure -> found the same ID, item exists in the structure", logAsOne: true);
						structureExists = true;
						CheckResultString = "Relation already exists (different generation)";
					}
				}
			}
			catch (Exception e)
			{
				_Log.WriteLine("CreateRelation.CheckCadStructure -> caught exception '" + e.Message + "'", logAsOne: true);
				_Log.WriteLine(e.StackTrace, logAsOne: true);
			}

			return structureExists;
		}
	}
}

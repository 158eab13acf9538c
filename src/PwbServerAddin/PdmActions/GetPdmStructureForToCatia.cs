using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;
using PwbServerAddin.Base;
using PwbServerAddin.Base.Exceptions;

namespace PwbServerAddin.PdmActions
{
	// Requirement in GetPdmStructureForToCatia:
	// When being in Document module, the "getPdmStructureForToCatia" function is called twice (one with Source, 
	// the next time without Source) from the Arasserver.
/// <summary>
/// Exports the structure of an item as XML
/// </summary>
	internal class GetPdmStructureForToCatia : PdmAction
	{
		/// <summary>
		/// Base CTOR
		/// </summary>
		public GetPdmStructureForToCatia(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
			: base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}

		/// <summary>
		/// overridden to perform the getPdmStructureForToCatia action
		/// </summary>
		public override XmlResponseStringInfo PerformAction()
		{
			// This action can be called twice for the same request, once with Source and once
			// without, so everything below rebuilds its state per call.
			_Log.WriteLine("GetPdmStructureForToCatia.PerformAction", true);
			using (TimeTrace traceTimer = new TimeTrace("GetPdmStructureForToCatia.PerformAction", _PdmSessionInfoObj, true))
			{
				XmlNode InputNode = _RequestFunctionElement.SelectSingleNode("pdmStructure");
				// A missing "pdmStructure" element returns the response unchanged and sends no
				// user message.
				if (InputNode == null)
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> InputNode == null -> returning", true);
					return _XmlResponseStringInfoObj;
				}
				// check if to "enforce" use of AML structures from Aras client
				bool UseAmlAttributes = _PdmSessionInfoObj.UseSendToCadUseAmlAttributes();
				// The request attribute overrides the session default only when it is exactly
				// "true" or "false". Any other value keeps the session setting.
				string TmpStr = _RequestFunctionElement.GetAttribute("UseAmlAttributes");
				if (!String.IsNullOrEmpty(TmpStr))
				{
					if (TmpStr == "true")
					{
						UseAmlAttributes = true;
					}
					else if (TmpStr == "false")
					{
						UseAmlAttributes = false;
					}
				}
				XmlNode ChildXmlNode = null;
				XmlNodeList ChildXmlNodes = InputNode.SelectNodes("Item");
				//Let's assume that we have only one child
				// but with the fix, we might actually have more,
				// so we check the count
				if(ChildXmlNodes.Count!=1)
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> ChildXmlNodes.Count is '"+ ChildXmlNodes.Count.ToString() +"', '1' is expected",true );
					if(ChildXmlNodes.Count==0)
					{
						// check if we can get the AML with text instead....
						if (InputNode.ChildNodes.Count > 0)
						{
							XmlText TextChild = InputNode.FirstChild as XmlText;
							XmlDocument TextChildXml = new XmlDocument();
							TextChildXml.LoadXml(TextChild.Value);
							ChildXmlNode = TextChildXml.DocumentElement;
						}
						else
						{
							this.AddMessageToUser("No structure for loading in CAD. Please contact your administrator.", PwbServerAddin.Base.MessageType.Error);
							return _XmlResponseStringInfoObj;
						}
					}
					else
					{
						this.AddMessageToUser("More than one structure to load in CAD. Please contact your administrator.", PwbServerAddin.Base.MessageType.Error);
						return _XmlResponseStringInfoObj;
					}
				}
				else{
					ChildXmlNode = ChildXmlNodes.Item(0);
				}

				XmlElement ChildElement = (XmlElement)ChildXmlNode;
				string TypeStr = ChildElement.GetAttribute("type");
				string IdStr = ChildElement.GetAttribute("id");
				string ResolutionStr = ChildElement.GetAttribute("resolution");
				string EffectivityAttrName = _PdmSessionInfoObj.GetSessionInfoAttribute("EffectivityXmlAttrName");
				string EffectivityStr = "";
				// The attribute name comes from the session configuration. The expand context is
				// changed only when a non-empty value is found.
				if (ChildElement.HasAttribute(EffectivityAttrName))
				{
					EffectivityStr = ChildElement.GetAttribute(EffectivityAttrName);
				}
				_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> TypeStr:'" + TypeStr + "', IdStr:'"+ IdStr + "', EffectivityStr:'" + EffectivityStr  + "'", true);
				if (!_ArasUtilObj.IsNullOrEmpty(EffectivityStr))
				{
					_PdmSessionInfoObj.CurrentExpandConfigurationContext = EffectivityStr;
				}
				Item MainItemFromAras = _Innovator.getItemById(TypeStr, IdStr);
				if (MainItemFromAras == null)
				{
					// The root must exist in Aras even when AML attributes are used for the other
					// items.
					throw new PwbSrvExc(TypeStr + " item with ID " + IdStr + " not found !");
				}
				// Object item xml elements --> (hashed) Object's XML ID
				Dictionary<string, XmlElement> XmlObjElemDict = new Dictionary<string, XmlElement>();
				// Relation item xml elements --> (hashed) Relation's XML ID
				Dictionary<string, XmlElement> XmlRelElemDict = new Dictionary<string, XmlElement>();
				// Relation's XML ID --> Child Object's as-saved XML ID
				Dictionary<string, string> XmlRelAsSavedIdDict = new Dictionary<string, string>();
				// Relation's Standard XML ID --> XML Expanded ID
				Dictionary<string, string> XmlRelExpandedIdDict = new Dictionary<string, string>();
				// add the root structure item node to the object item xml element hash table 
				XmlObjElemDict.Add(IdStr, ChildElement);
				traceTimer.Log("after preliminary processing");
				// collect the AML nodes in recursive manner, 
				// level 1 (root class) is already handled, we call the function for level 2
				CollectItemsXmlElemsFromAmlStructure(ChildElement, ref XmlObjElemDict, ref XmlRelElemDict,
					ref XmlRelAsSavedIdDict, ref XmlRelExpandedIdDict, 1);

				traceTimer.Log("after CollectItemsXmlElemsFromAmlStructure");

				foreach (KeyValuePair<string, string> kvp in XmlRelAsSavedIdDict)
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> asSavedId:'" + kvp.Key + "' -> '" + kvp.Value + "'", true);
				}
				foreach (KeyValuePair<string, string> kvp in XmlRelExpandedIdDict)
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> expanded ID:'" + kvp.Key + "' -> '" + kvp.Value + "'", true);
				}
				foreach (KeyValuePair<string,string> kvp in _PdmNodeUtilObj.XmlElementListToIdListForQueryDict(XmlObjElemDict.Values))
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> object IDs to retrieve: '" + kvp.Key + "' -> '" + kvp.Value + "'", true);
				}
				traceTimer.Log("after XmlElementListToIdListForQueryDict for objects");
				foreach (KeyValuePair<string, string> kvp in _PdmNodeUtilObj.XmlElementListToIdListForQueryDict(XmlRelElemDict.Values))
				{
					_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> relation IDs to retrieve: '" + kvp.Key + "' -> '" + kvp.Value + "'", true);
				}
				traceTimer.Log("after XmlElementListToIdListForQueryDict for relations");

				List<Item> RetrievedObjItemList = new List<Item>();
				List<Item> RetrievedRelItemList = new List<Item>();

				QueryUtil QueryUtilObj = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);

				// In AML mode, items are built from the CAD XML itself without a server query.
				// Elements that carry the id only as inner text have no "id" attribute and are
				// skipped here.
				if (UseAmlAttributes)
				{
					foreach (KeyValuePair<string, XmlElement> kvp in XmlObjElemDict)
					{
						if (!String.IsNullOrEmpty(kvp.Value.GetAttribute("id")))
						{
							Item newItem = _Innovator.newItem();
							newItem.loadAML(kvp.Value.OuterXml);
							RetrievedObjItemList.Add(newItem);
						}
					}
					foreach (KeyValuePair<string, XmlElement> kvp in XmlRelElemDict)
					{
						if (!String.IsNullOrEmpty(kvp.Value.GetAttribute("id")))
						{
							Item newItem = _Innovator.newItem();
							newItem.loadAML(kvp.Value.OuterXml);
							RetrievedRelItemList.Add(newItem);
						}
					}
					traceTimer.Log("after UseAMLAttributes for objects and rels");
				}
				else
				{
					RetrievedObjItemList = QueryUtilObj.QueryItemsFromXmlElementList(XmlObjElemDict.Values);
					traceTimer.Log("after QueryItemsFromXmlElementList for objects");
					RetrievedRelItemList = QueryUtilObj.QueryItemsFromXmlElementList(XmlRelElemDict.Values);
					traceTimer.Log("after QueryItemsFromXmlElementList for relations");
				}

				// if we are in the special case with using a CMI-Archive AND BOM Part Structure system at the same time
				// we have to find the usual CMI_DM for this file, which has a relationship to the Part_BOM just retrieved
				//
				if (_PdmSessionInfoObj.UseCMIArchives() && _PdmSessionInfoObj.UseBomPartStructure())
				{
					List<Item> ItemsToAdd = new List<Item>();
					List<Item> RelItemsToAdd = new List<Item>();
					foreach (Item ItemObj in RetrievedObjItemList)
					{
						// A local copy is needed because PdmObject takes the item by ref and must
						// not replace the loop variable.
						Item ItemObjCopy = ItemObj;
						PdmObject ItemPdmObj = new PdmObject(_Innovator, _PdmSessionInfoObj, ref ItemObjCopy, ref _Log);
						if (_PdmSessionInfoObj.IsCatProductType(ItemPdmObj.GetPdmClass()))
						{
							PdmTree Tree = new PdmTree(_Innovator, _PdmSessionInfoObj, ItemPdmObj, ref _Log);
							string ErrorMessage = string.Empty;
							if (Tree.Expand(GetSessionInfo().GetCadDocStructMainClass(), true, "", ref ErrorMessage))
							{
								foreach (PdmRelation RelPdmObj in Tree.GetRelations())
								{
									PdmObject TargetObjPdmObj = RelPdmObj.GetTargetPdmObject();
									string TypeStrDummy = string.Empty;
									string ClassStr = string.Empty;
									TargetObjPdmObj.GetPdmClassInformation(ref TypeStrDummy, ref ClassStr);
									if (GetSessionInfo().IsCMIArchiveType(TypeStrDummy, ClassStr))
									{
										ItemsToAdd.Add(TargetObjPdmObj.InternalItem);
										RelItemsToAdd.Add(RelPdmObj.InternalItem);

									}
								}
							}
						}
					}
					RetrievedObjItemList.AddRange(ItemsToAdd);
					RetrievedRelItemList.AddRange(RelItemsToAdd);
				}
				// check for the same ID's as XML nodes passed from CAD directly
				// we want to avoid the case two objects being in the root structure
				// both having the same ID
				Dictionary<string, Item> DictForCheckingIDs = new Dictionary<string, Item>();
				foreach (Item RetObj in RetrievedObjItemList)
				{
					// It may not necessarily be an item in our list,
					// so check for null
					if (RetObj == null)
					{
						continue;
					}

					string RetObjId = RetObj.getID();
					// If either id is not set, or we already have it, just continue.
					if (String.IsNullOrEmpty(RetObjId))
					{
						continue;
					}
					if (DictForCheckingIDs.ContainsKey(RetObjId))
					{
						continue;
					}
					DictForCheckingIDs.Add(RetObjId, RetObj);
				}
				// find session as-saved object's actual/expanded item and match it
				// to our relation
				foreach (Item ThisRetRelItem in RetrievedRelItemList)
				{
					string ThisRetRelId = ThisRetRelItem.getID();
					if (XmlRelAsSavedIdDict.ContainsKey(ThisRetRelId))
					{
						XmlElement RelationshipRelatedIdElem = ThisRetRelItem.node.SelectSingleNode("related_id") as XmlElement;
						if (RelationshipRelatedIdElem != null)
						{
							RelationshipRelatedIdElem.SetAttribute("asSavedId", XmlRelAsSavedIdDict[ThisRetRelId]);
						}

						if (XmlRelExpandedIdDict.ContainsKey(ThisRetRelId))
						{
							string ExpandedItemId = XmlRelExpandedIdDict[ThisRetRelId];
							if (DictForCheckingIDs.ContainsKey(ExpandedItemId))
							{
								Item ActualObjItem = DictForCheckingIDs[ExpandedItemId];
								ThisRetRelItem.setRelatedItem(ActualObjItem);
							}
						}
					}
				}
				// As-saved objects not yet retrieved are fetched in one query as CAD file type.
				// The set keeps each id to a single request.
				HashSet<string> SavedObjToRetrieve = new HashSet<string>();
				foreach (KeyValuePair<string, string> XmlRelAsSavedId in XmlRelAsSavedIdDict)
				{
					if (!DictForCheckingIDs.ContainsKey(XmlRelAsSavedId.Value)
						&& !SavedObjToRetrieve.Contains(XmlRelAsSavedId.Value))
					{
						_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> adding as-saved object key '" + XmlRelAsSavedId.Value + "'", true);
						SavedObjToRetrieve.Add(XmlRelAsSavedId.Value);
					}
				}
				List<Item> ObjListFromSavedId = QueryUtilObj.GetItemsFromIds(_PdmSessionInfoObj.GetCadFileType(), SavedObjToRetrieve, null);
				_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> RetrievedObjItemList.Count (before adding as-saved objects):" + RetrievedObjItemList.Count.ToString(), true);
				RetrievedObjItemList.AddRange(ObjListFromSavedId);
				_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> RetrievedObjItemList.Count (after adding as-saved objects):" + RetrievedObjItemList.Count.ToString(), true);
				traceTimer.Log("after processing 'asSavedId' for relations");

				List<PdmObject> UsedPdmObjectsList;
				List<PdmRelation> UsedPdmRelationsList;
				_PdmNodeUtilObj.ItemListsToPdmNodes(_PdmSessionInfoObj, RetrievedObjItemList, RetrievedRelItemList,
					out UsedPdmObjectsList, out UsedPdmRelationsList, UseAmlAttributes);

				string PdmClassAttrVal;
				PdmClassAttrVal = _XmlUtilObj.GetFirstXmlNodeValue(ChildElement, "classification");
				// Example: type "CAD" with classification "Drawing" gives "/CAD/Drawing". Without
				// a classification, the bare type is used.
				string pdmClass = PdmClassAttrVal == null ? TypeStr : "/" + TypeStr + "/" + PdmClassAttrVal;
				_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> pdmClass:'" + pdmClass + "'", true);
				// for a Creo drawing, expand the drawing to get its related models
				if (_PdmSessionInfoObj.GetCadClient() == "Creo" && _PdmSessionInfoObj.IsCatDrawingType(pdmClass))
				{
					_Log.WriteLine("drawing with Creo client", true);
					// Only Creo drawings are expanded here. Their models and relations are
					// appended after ItemListsToPdmNodes and may duplicate entries already in the
					// lists.
					PdmTree Tree = GetExpandTree(IdStr, TypeStr, null);
					Tree.LeftToRightMultiExpand(IdStr, TypeStr, _PdmSessionInfoObj.GetCadDocStructMainClass(), "", TypeStr, ResolutionStr, "", "", "", null);
					foreach (PdmObject kvp in Tree.GetObjects())
					{
						UsedPdmObjectsList.Add(kvp);
					}
					foreach (PdmRelation pdmrel in Tree.GetRelations())
					{
						UsedPdmRelationsList.Add(pdmrel);
					}
				}

				traceTimer.Log("after ItemListsToPdmNodes");

				// The root object is built from the item read by ID. It joins AllPdmObjectsList
				// only for the part prefetch and the flexible info is not retrieved for it.
				PdmObject PdmMainItem = new PdmObject(_Innovator, _PdmSessionInfoObj, ref MainItemFromAras, ref _Log);

				List<PdmObject> AllPdmObjectsList = new List<PdmObject>();
				AllPdmObjectsList.AddRange(UsedPdmObjectsList);
				AllPdmObjectsList.Add(PdmMainItem);

				_PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("GetPdmStructureForToCatia", UsedPdmObjectsList);

				// write the AML retrieved XML into the response nodes
				// append the main item first
				XmlElement RootXmlElement =  _ResponseXmlDoc.CreateElement("rootNode");
				// Response order is rootNode, expandInfo, the main item, the other objects, then
				// the relations.
				_ResponseFunctionXmlElement.AppendChild(RootXmlElement);
				RootXmlElement.SetAttribute("class", PdmMainItem.InternalItem.getType());
				RootXmlElement.SetAttribute("key", PdmMainItem.InternalItem.getID());

				XmlElement ExpandOptionsElement =  _ResponseXmlDoc.CreateElement("expandInfo");
				_ResponseFunctionXmlElement.AppendChild(ExpandOptionsElement);
				ExpandOptionsElement.SetAttribute("mode", ResolutionStr);

				// do a fetchParts for the objects if needed
				if (_PdmSessionInfoObj.IsPreFetchPartsForCADAttributeMapping()
					&& !_PdmSessionInfoObj.UseBomPartStructure()
					&& _PdmSessionInfoObj.IsCadFileType(PdmMainItem.InternalItem.getType()))
				{
					_ArasUtilObj.fetchPartsForQueryResult(AllPdmObjectsList);
					_Log.WriteLine("After fetchPartsForQueryResult", true);
				}

				// the xml elements for the pdm objects
				_ResponseFactory.GetXmlElement(PdmMainItem, ref _ResponseFunctionXmlElement);
				
				_Log.WriteLine("GetPdmStructureForToCatia.PerformAction -> PDM node sizes:'"
						+ UsedPdmRelationsList.Count.ToString() + "'/'"
					    + UsedPdmObjectsList.Count.ToString() + "'", true);
				
				string RootType = PdmMainItem.InternalItem.getType();
				string RootId = PdmMainItem.InternalItem.getID();
				// Dictionary of the objects to use per part number and class. The related objects of the
				// relations are replaced by the objects found in it.
				// It stays null if no resolution is given or the resolution is 'Current'.
				IDictionary<string, PdmObject> PartNumberObjectsDict = null;
				// Version replacement is prepared only for a non-empty resolution other than
				// "Current". Even then the dictionary stays empty unless version alignment is
				// enabled in the session.
				if (!String.IsNullOrEmpty(ResolutionStr) && ResolutionStr != "Current")
				{
					PartNumberObjectsDict = new Dictionary<string, PdmObject>(UsedPdmObjectsList.Count);

					if (_PdmSessionInfoObj.GetAlignVersionsInCadStructure())
					{
						HashSet<string> StartIds = new HashSet<string>();
						StartIds.Add(RootId);
						PdmTreeUtil PdmTreeUtilObj = new PdmTreeUtil();
						PdmTreeUtilObj.GetPdmObjetsToAlignStructure(_Innovator, _PdmSessionInfoObj,
							UsedPdmObjectsList, RootType, StartIds, ref PartNumberObjectsDict, ref _Log);
					}
				}
				// since we have added the root structure node independently, we want to 
				// check to not add it a 2nd time in the structure later. Check for this.
				foreach (PdmObject pdmObj in UsedPdmObjectsList)
				{
					// The root is skipped only when both ID and type match, because the same ID
					// under another type is a different item.
					if (!(String.Equals(RootId, pdmObj.InternalItem.getID())
						&& String.Equals(RootType, pdmObj.InternalItem.getType())))
					{
						_ResponseFactory.GetXmlElement(pdmObj, false, ref _ResponseFunctionXmlElement);
					}
				}
				traceTimer.Log("after processing objects");

				// Remember which we have changed for messaging the user 
				// pick the relations for the created structure
				Dictionary<string, string> ChangedPartWarning = new Dictionary<string, string>();

				string CadDocStructMainClass = _PdmSessionInfoObj.GetCadDocStructMainClass();
				string AdapterCadFilePartNumAttr = _PdmSessionInfoObj.GetCadFilePartNumberAttr();
				string AdapterCadClassAttr = "classification";
				//Itterate through all the PDM reslations
				foreach (PdmRelation pdmRel in UsedPdmRelationsList)
				{
					// Get the partnumber of the related object
					string PartNumOfRelObj = pdmRel.GetTargetPdmObject().InternalItem.getProperty(AdapterCadFilePartNumAttr);
					// Get the class of the related object
					string ClassOfRelObj = pdmRel.GetTargetPdmObject().InternalItem.getProperty(AdapterCadClassAttr);
					// The key is the part number followed by the class, for example "P100" and
					// "Drawing" give "P100Drawing". It must match the keys filled by
					// GetPdmObjetsToAlignStructure.
					string ConfAndDrawingFlag = PartNumOfRelObj + ClassOfRelObj;
					PdmObject LatestPdmObj = null;
					// Replace the related object if the dictionary holds a different object for it
					if (PartNumberObjectsDict != null
						&& PartNumberObjectsDict.Count > 0
						&& PartNumberObjectsDict.TryGetValue(ConfAndDrawingFlag, out LatestPdmObj)
						&& LatestPdmObj != null
						&& LatestPdmObj.InternalItem.getID() != pdmRel.GetTargetPdmObject().InternalItem.getID()
						)
					{
						// Only relations of the CAD document structure class keep the replaced
						// target as their as-saved target.
						if (CadDocStructMainClass == pdmRel.InternalItem.getType())
						{
							pdmRel.SetAsSavedTargetId(pdmRel.GetTargetPdmObject().InternalItem.getID());
						}
						pdmRel.SetTargetPdmObject(LatestPdmObj);
						// One warning per part number and class, however many relations were
						// redirected.
						if (!ChangedPartWarning.ContainsKey(ConfAndDrawingFlag))
						{
							string TmpPartNum = LatestPdmObj.GetPdmAttrVal(_PdmSessionInfoObj.GetCadFilePartNumberAttr());
							string TmpRevision = LatestPdmObj.GetVersion();
							ChangedPartWarning.Add(ConfAndDrawingFlag,
								"Structure uses multiple versions of " + TmpPartNum + ". " +
								"Using most recent version " + TmpRevision
								+ ".");
						}
						// mark the change. termporary change "by hand"
						// to indicate aggregation..
						pdmRel.ExpandMode = "Current";
					}
					// the expand mode should reflect the effectivity the users expects....
					else if (!String.IsNullOrEmpty(ResolutionStr))
					{
						pdmRel.ExpandMode = ResolutionStr;
					}
					_ResponseFactory.GetXmlElement(pdmRel, false, ref _ResponseFunctionXmlElement);
				}
				foreach(KeyValuePair<string, string> WarningMessage in ChangedPartWarning )
				{
					AddMessageToUser(WarningMessage.Value, PwbServerAddin.Base.MessageType.Warning);
				}
				traceTimer.Log("after processing relations");
			} // END using(TimeTrace traceTimer)
			return _XmlResponseStringInfoObj;

		} // END PerformAction function


		/// <summary>
		/// recursive function to gather all the related items and relationship items
		/// n the AML structure, coming from CAD
		/// note: We could move this into the base class, but since we do not do this
		/// in other functions at the present, we leave it here.
		/// </summary>
		private void CollectItemsXmlElemsFromAmlStructure
			(
				  XmlElement ParentXmlElemFromCad
				, ref Dictionary<string, XmlElement> XmlObjElemDict
				, ref Dictionary<string, XmlElement> XmlRelElemDict
				, ref Dictionary<string, string> XmlRelAsSavedIdDict
				, ref Dictionary<string, string> XmlRelExpandedIdDict
				, int Level
			)
		{
			_Log.WriteLine("GetPdmStructureForToCatia.CollectItemsXmlElemsFromAmlStructure -> \t"
				+ Level.ToString() + ": '" + ParentXmlElemFromCad.GetAttribute("id") + "'", true);
			using (TimeTrace traceTimer = new TimeTrace("GetPdmStructureForToCatia.CollectItemsXmlElemsFromAmlStructure", _PdmSessionInfoObj, true))
			{
				// call the function with the parent node
				List<XmlElement> ChildAMLNodes = RetrieveXmlChildNodes(ParentXmlElemFromCad,
						ref XmlObjElemDict, ref XmlRelElemDict, ref XmlRelAsSavedIdDict, ref XmlRelExpandedIdDict);
				traceTimer.Log("after RetrieveXmlChildNodes on this level");
				// call the recursion
				foreach (XmlElement ChildNode in ChildAMLNodes)
				{
					// call the function with the parent node and increase the level
					CollectItemsXmlElemsFromAmlStructure(ChildNode,
						ref XmlObjElemDict, ref XmlRelElemDict, ref XmlRelAsSavedIdDict,
						ref XmlRelExpandedIdDict, Level + 1);
				}
				traceTimer.Log("after recursive call for all child nodes");
			}
		}


		/// <summary>
		/// processing of AML structure to retrieve the pdm structure from it
		/// </summary>
		///<param name="ParentNodeXmlElem">the XmlNode to retrieve all contained XmlNodes from</param> 
		private List<XmlElement> RetrieveXmlChildNodes(XmlElement ParentNodeXmlElem
			, ref Dictionary<string, XmlElement> XmlObjElemDict, ref Dictionary<string, XmlElement> XmlRelElemDict
			, ref Dictionary<string, string> XmlRelAsSavedIdDict, ref Dictionary<string, string> XmlRelExpandedIdDict)
		{
			XmlElement RootXmlNode = ParentNodeXmlElem;
			// Thrown as an internal error because callers only pass elements taken from the
			// request.
			if (ParentNodeXmlElem == null) { throw new PwbInternalSrvExc("GetPdmStructureForToCatia.RetrieveXmlChildNodes -> RootXmlNode == null !"); }
			XmlNodeList RelationshipNodes = RootXmlNode.SelectNodes("Relationships/Item");
			List<XmlElement> ValidChildXmlElementsList = new List<XmlElement>();
			foreach (XmlNode ThisRelationshipXmlNode in RelationshipNodes)
			{
				XmlElement ThisRelationshipXmlElem = ThisRelationshipXmlNode as XmlElement;
				string RelationshipId = ThisRelationshipXmlElem.GetAttribute("id");
				// For a repeated relation id, the first element is kept.
				if (!XmlRelElemDict.ContainsKey(RelationshipId))
				{
					XmlRelElemDict.Add(RelationshipId, ThisRelationshipXmlElem);
				}
				// handle "as saved"
				XmlNodeList RelatedIdNodeList = ThisRelationshipXmlNode.SelectNodes("related_id");
				if (RelatedIdNodeList.Count > 0)
				{
					XmlElement RelatedIdXmlElem = RelatedIdNodeList[0] as XmlElement;
					if (RelatedIdXmlElem != null)
					{
						string AsSavedId = RelatedIdXmlElem.GetAttribute("asSavedId");
						// Only the first asSavedId per relation is recorded.
						if (!String.IsNullOrEmpty(AsSavedId) && !XmlRelAsSavedIdDict.ContainsKey(RelationshipId))
						{
							XmlRelAsSavedIdDict.Add(RelationshipId, AsSavedId);
						}
					}
				}

				// handle the object node item
				// ATTENTION:
				// XmlObjElemDict is filled by here!!!
				XmlNode ObjXmlNodeFromCad = ThisRelationshipXmlElem.SelectSingleNode("related_id/Item");
				if (ObjXmlNodeFromCad == null)
				{
					_Log.WriteLine("GetStructRelInstanceNames.RetrieveXmlChildNodes -> '" + ThisRelationshipXmlElem.GetAttribute("type") + "'/'"
						+ ThisRelationshipXmlElem.GetAttribute("id") + "': ObjXmlNodeFromCad == null -> trying only 'related_item'", true);
					// Without a nested Item, related_id itself serves as the object element and
					// usually carries the id only as text.
					ObjXmlNodeFromCad = ThisRelationshipXmlElem.SelectSingleNode("related_id");
					if (ObjXmlNodeFromCad == null)
					{
						_Log.WriteLine("GetStructRelInstanceNames.RetrieveXmlChildNodes -> '" + ThisRelationshipXmlElem.GetAttribute("type") + "'/'"
							+ ThisRelationshipXmlElem.GetAttribute("id") + "': ObjXmlNodeFromCad == null -> continuing", true);
						continue;
					}
				}
				XmlElement ObjXmlElemFromCad = ObjXmlNodeFromCad as XmlElement;
				string ObjXmlId = ObjXmlElemFromCad.GetAttribute("id");
				bool UseInnerText = false;
				// If it is a relationship class node, we do not have an "id" element, but take the InnerText
				// This hints a little that the xml-node definition should be a little different.
				if (String.IsNullOrEmpty(ObjXmlId))
				{
					// Example: <related_id>ABC</related_id> yields the id "ABC" with no
					// attributes.
					ObjXmlId = ObjXmlElemFromCad.InnerText;
					UseInnerText = true;
				}
				if (!String.IsNullOrEmpty(ObjXmlId))
				{
					// THIS IS AN IMPORTANT PART!!!
					if (!XmlObjElemDict.ContainsKey(ObjXmlId))
					{
						XmlObjElemDict.Add(ObjXmlId, ObjXmlElemFromCad);
						ValidChildXmlElementsList.Add(ObjXmlElemFromCad);
					}
					// We the new element is an "UseInnerText" (Eg just an id) and we already have an element
					// Then we we leave the old element. The new element is incomplete.
					else if (!UseInnerText && String.IsNullOrEmpty(XmlObjElemDict[ObjXmlId].GetAttribute("id")))
					{
						XmlObjElemDict.Remove(ObjXmlId);
						XmlObjElemDict.Add(ObjXmlId, ObjXmlElemFromCad);
						ValidChildXmlElementsList.Add(ObjXmlElemFromCad);
					}
				}
				// Build up the hashtable with the expanded object ID for relations having an asSavedId
				if (XmlRelAsSavedIdDict.ContainsKey(RelationshipId) && !XmlRelExpandedIdDict.ContainsKey(RelationshipId) )
				{
					XmlRelExpandedIdDict.Add(RelationshipId, ObjXmlId);
				}
			}
			// Returns the child object elements to process on the next level
			return ValidChildXmlElementsList;
		}
	}
}

/*
 * Server-side handlers that answer XML requests from a CAD client against Aras Innovator. Each
 * action reads the request held in RequestElement and writes its answer into the response objects
 * it inherits from PdmAction. One action runs a configured server method to propose part numbers.
 * Another loads items by key and lists the keys it could not find. A third rebuilds a CAD
 * structure from AML, resolving as-saved references and aligning versions. The Mappings and
 * CadSync types pre-process sync node XML and combine the results into one
 * PwbServerAddin.CadNodeInfo.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;
using PwbArasCommon;

namespace PdmActions
{
	using CadSync;
	using Mappings;

	/// <summary>
	/// Builds a request item whose action is a configurable server method and turns the method's
	/// result into numbered response elements.
	/// </summary>
	internal class FetchPartNumberAction : PdmAction
	{
		public FetchPartNumberAction(Aras.IOM.Innovator innovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref TempFileWriter logWriter) : base(innovator, requestElement, sessionInfo, ref logWriter)
		{
		}

		/// <summary>
		/// The item type comes from mapping the request's Class attribute. The item's action is the
		/// configured method, so apply() runs that method on the server. Context, siblings and the
		/// session's configuration name ride along as nested items and properties. A null or empty
		/// result still returns ResponseFunction, but with no elements added.
		/// </summary>
		public override ResponseStringInfo CreateResponse()
		{
			LogWriter.WriteLine("FetchPartnumber.PerformAction", true);
			string methodName = SessionInfo.GetFetchPartnumberMethod();
			// The request is refused unless IsNullOrEmpty returns false for the configured method
			// name.
			if (ArasHelper.IsNullOrEmpty(methodName))
			{
				throw new PwbException("FetchPartnumberMethod not defined", "");
			}
			// The request object is expected under an "o" child, and its attribute "a" named
			// "Class" selects the item type.
			XmlElement objectElement = XmlQuery.FindFirstChild(RequestElement, "o");
			string className = XmlQuery.FindFirstChild(objectElement, "a", "name", "Class").InnerText;
			string itemType = ClassNameMapper.GetMainClass(className);
			// In the Aras IOM, the second argument of newItem is the action, so this item calls
			// methodName when applied rather than a built-in query.
			Item requestItem = Innovator.newItem(itemType, methodName);
			SetItemAttributes(ref requestItem, objectElement);

			// The optional context object sits at context/o. It is passed as a nested "Context"
			// item so the method can see what the new part is created under.
			XmlElement contextElement = XmlQuery.FindFirstChild(RequestElement, new List<string> { "context", "o" });
			if (contextElement != null)
			{
				Item contextItem = Innovator.newItem("Context");
				SetItemAttributes(ref contextItem, contextElement);
				requestItem.setPropertyItem("Context", contextItem);
			}

			// Each sibling becomes a property named by its zero-based position, for example
			// sibling_0 and sibling_1. siblingCount tells the method how many to read, and it is
			// set only when there is at least one.
			IList<XmlElement> siblingElements = XmlQuery.FindChildElements(RequestElement, new List<string> { "siblings", "o" });
			if (siblingElements != null && siblingElements.Count > 0)
			{
				for (int index = 0; index < siblingElements.Count; index++)
				{
					Item siblingItem = Innovator.newItem("sibling");
					SetItemAttributes(ref siblingItem, siblingElements[index]);
					requestItem.setPropertyItem("sibling_" + index.ToString(), siblingItem);
				}
				requestItem.setAttribute("siblingCount", siblingElements.Count.ToString());
			}

			// The property name for the active configuration is itself configurable, so the server
			// method must read it under that configured key.
			requestItem.setProperty(SessionInfo.GetConfigurationItemNameKey(), SessionInfo.GetSessionData().SessionState.Name);
			Item resultItem = requestItem.apply();
			if (resultItem != null)
			{
				ArasHelper.RequireItem(resultItem);
				if (!resultItem.isEmpty())
				{
					// A collection result gives one suffixed group per entry. With two entries the
					// client gets Partnumber_0 and Partnumber_1 and then Count "2". Partnumber is
					// always written, even when empty. The other values are written only when
					// IsNullOrEmpty returns false for them.
					if (resultItem.isCollection())
					{
						for (int index = 0; index < resultItem.getItemCount(); index++)
						{
							Item entry = resultItem.getItemByIndex(index);
							string suffix = "_" + index.ToString();

							string message = entry.getAttribute("message", "");
							if (!ArasHelper.IsNullOrEmpty(message))
							{
								ShowInformation(message);
							}
							string partNumber = entry.getAttribute("Partnumber", "");
							ResponseFunction.AppendElement("Partnumber" + suffix, partNumber);
							string entryClass = entry.getAttribute("Class", "");
							if (!ArasHelper.IsNullOrEmpty(entryClass))
							{
								ResponseFunction.AppendElement("Class" + suffix, entryClass);
							}
							string description = entry.getAttribute("Description", "");
							if (!ArasHelper.IsNullOrEmpty(description))
							{
								ResponseFunction.AppendElement("Description" + suffix, description);
							}
							string nomenclature = entry.getAttribute("Nomenclature", "");
							if (!ArasHelper.IsNullOrEmpty(nomenclature))
							{
								ResponseFunction.AppendElement("Nomenclature" + suffix, nomenclature);
								string useNomenclature = entry.getAttribute("UseNomenclatureForInstanceName", "");
								if (!ArasHelper.IsNullOrEmpty(useNomenclature))
								{
									ResponseFunction.AppendElement("UseNomenclatureForInstanceName" + suffix, useNomenclature);
								}
							}
							string info = entry.getAttribute("Info", "");
							if (!ArasHelper.IsNullOrEmpty(info))
							{
								ResponseFunction.AppendElement("Info" + suffix, info);
							}
						}
						ResponseFunction.AppendElement("Count", resultItem.getItemCount().ToString());
					}
					else
					{
						// A single result is reported in the same shape as a one-entry collection,
						// with suffix _0 and Count "1". The client can therefore parse both cases
						// the same way.
						string message = resultItem.getAttribute("message", "");
						if (!ArasHelper.IsNullOrEmpty(message))
						{
							ShowInformation(message);
						}
						string partNumber = resultItem.getAttribute("Partnumber", "");
						ResponseFunction.AppendElement("Partnumber_0", partNumber);
						string resultClass = resultItem.getAttribute("Class", "");
						if (!ArasHelper.IsNullOrEmpty(resultClass))
						{
							ResponseFunction.AppendElement("Class_0", resultClass);
						}
						string description = resultItem.getAttribute("Description", "");
						if (!ArasHelper.IsNullOrEmpty(description))
						{
							ResponseFunction.AppendElement("Description_0", description);
						}
						string nomenclature = resultItem.getAttribute("Nomenclature", "");
						if (!ArasHelper.IsNullOrEmpty(nomenclature))
						{
							ResponseFunction.AppendElement("Nomenclature_0", nomenclature);
							string useNomenclature = resultItem.getAttribute("UseNomenclatureForInstanceName", "");
							if (!ArasHelper.IsNullOrEmpty(useNomenclature))
							{
								ResponseFunction.AppendElement("UseNomenclatureForInstanceName_0", useNomenclature);
							}
						}
						string info = resultItem.getAttribute("Info", "");
						if (!ArasHelper.IsNullOrEmpty(info))
						{
							ResponseFunction.AppendElement("Info_0", info);
						}
						ResponseFunction.AppendElement("Count", "1");
					}
				}
			}
			return ResponseFunction;
		}

		/// <summary>
		/// Copies every "a" child of sourceElement onto item as an attribute named by its name
		/// attribute, with its inner text as the value. The "a" children under cadProperties go
		/// onto a separate nested "cadProperties" item. For example, &lt;a
		/// name="Class"&gt;Part&lt;/a&gt; becomes attribute Class="Part". The nested item is
		/// created only when at least one cadProperties attribute exists.
		/// </summary>
		private void SetItemAttributes(ref Item item, XmlElement sourceElement)
		{
			IList<XmlElement> attributeElements = XmlQuery.FindChildElements(sourceElement, "a");
			if (attributeElements != null && attributeElements.Count > 0)
			{
				foreach (XmlElement attributeElement in attributeElements)
				{
					item.setAttribute(attributeElement.GetAttribute("name"), attributeElement.InnerText);
				}
			}
			IList<XmlElement> cadPropertyElements = XmlQuery.FindChildElements(sourceElement, new List<string> { "cadProperties", "a" });
			if (cadPropertyElements != null && cadPropertyElements.Count > 0)
			{
				Item cadPropertiesItem = Innovator.newItem("cadProperties");
				foreach (XmlElement propertyElement in cadPropertyElements)
				{
					cadPropertiesItem.setAttribute(propertyElement.GetAttribute("name"), propertyElement.InnerText);
				}
				item.setPropertyItem("cadProperties", cadPropertiesItem);
			}
		}
	}

	/// <summary>
	/// Loads the items whose keys are listed in the request and reports which keys returned
	/// nothing.
	/// </summary>
	internal class GetPdmObjectsAction : PdmAction
	{
		public GetPdmObjectsAction(Aras.IOM.Innovator innovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref TempFileWriter logWriter) : base(innovator, requestElement, sessionInfo, ref logWriter)
		{
		}

		/// <summary>
		/// Class, PdmKeys and AttributesToRetrieve are read from the "a" children of the request's
		/// "o" element. Keys and attribute names are pipe-separated. Any exception inside the try
		/// block is rethrown as a PwbException carrying the class name and the original message.
		/// </summary>
		public override ResponseStringInfo CreateResponse()
		{
			GetSessionInfo2().GetSessionValues();
			string className = XmlQuery.GetElementValue(RequestElement, new string[] { "o", "a" }, "name", "Class");
			string pdmKeys = XmlQuery.GetElementValue(RequestElement, new string[] { "o", "a" }, "name", "PdmKeys");
			string attributesToRetrieve = XmlQuery.GetElementValue(RequestElement, new string[] { "o", "a" }, "name", "AttributesToRetrieve");
			LogWriter.WriteLine("GetPdmObjects.PerformAction -> '" + className + "' / '" + pdmKeys + "' / '" + attributesToRetrieve + "'", true);
			try
			{
				// StringSplitOptions.None keeps empty entries, so a doubled separator yields an
				// empty key that is also looked up and can be reported as missing.
				List<string> keyList = ArasHelper.SplitToList(pdmKeys, "|", StringSplitOptions.None);
				List<string> attributeList = ArasHelper.SplitToList(attributesToRetrieve, "|", StringSplitOptions.None);
				ItemQueryService queryService = new ItemQueryService(Innovator, SessionInfo, LogWriter);
				List<Item> resultItems = queryService.GetItemsFromIdsWithSelect(className, keyList, attributeList);
				LogWriter.WriteLine("GetPdmObjects.PerformAction -> ResultItemList.Count:" + resultItems.Count.ToString(), true);

				// The set starts with every distinct requested key and loses each key that comes
				// back as a result ID. A duplicate key is logged and counted once.
				HashSet<string> missingKeys = new HashSet<string>();
				foreach (string key in keyList)
				{
					if (missingKeys.Contains(key))
					{
						LogWriter.WriteLine("GetPdmObjects.PerformAction -> '" + key + "' already exists, continuing", true);
					}
					else
					{
						missingKeys.Add(key);
					}
				}

				// Each returned item is wrapped in a PdmObject2 and appended to the response in
				// result order. Its ID is struck from the missing set as it goes.
				foreach (Item resultItem in resultItems)
				{
					string itemId = resultItem.getID();
					if (missingKeys.Contains(itemId))
					{
						missingKeys.Remove(itemId);
					}
					Item currentItem = resultItem;
					PdmObject2 pdmObject = new PdmObject2(Innovator, SessionInfo, ref currentItem, ref LogWriter);
					ResponseBuilder.AppendNode((PdmNodeBase)pdmObject, ref ResponseElement);
				}

				// Worked example: keys "A|B|A" give the set {A, B} and one duplicate log line. If
				// only B is returned, the response gets <objectsNotFound>A</objectsNotFound>.
				// Several missing keys are pipe-joined in the set's enumeration order.
				if (missingKeys.Count > 0)
				{
					string notFoundText = string.Join("|", missingKeys);
					XmlElement notFoundElement = ResponseDocument.CreateElement("objectsNotFound");
					ResponseElement.AppendChild(notFoundElement);
					XmlText notFoundNode = ResponseDocument.CreateTextNode(notFoundText);
					notFoundElement.AppendChild(notFoundNode);
				}
			}
			catch (Exception ex)
			{
				throw new PwbException("Server method '" + className + "' not found (" + ex.Message + ")", "");
			}
			return ResponseFunction;
		}
	}

	/// <summary>
	/// Turns an AML structure sent by the CAD client into a response with a root node, its objects
	/// and its relations, ready for loading into CAD.
	/// </summary>
	internal class GetPdmStructureForToCatiaAction : PdmAction
	{
		public GetPdmStructureForToCatiaAction(Aras.IOM.Innovator innovator, XmlElement requestElement, PdmSessionInfo sessionInfo, ref TempFileWriter logWriter) : base(innovator, requestElement, sessionInfo, ref logWriter)
		{
		}

		/// <summary>
		/// Flow: pick the root element from the request, then walk its Relationships recursively to
		/// collect object and relation elements by ID. Next, obtain Items either from the AML
		/// itself or from server queries, add archive documents and as-saved objects, and convert
		/// everything to PDM nodes. Finally write the root, then every other object, then every
		/// relation. Relations may first be redirected to the latest version of their related
		/// object.
		/// </summary>
		public override ResponseStringInfo CreateResponse()
		{
			LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction", true);
			using (TraceScope trace = new TraceScope("GetPdmStructureForToCatia.PerformAction", SessionInfo, true))
			{
				XmlNode structureNode = RequestElement.SelectSingleNode("pdmStructure");
				if (structureNode == null)
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> InputNode == null -> returning", true);
					return ResponseFunction;
				}

				// The request attribute overrides the configured default only when it is exactly
				// "true" or "false". Any other non-empty value leaves the configured setting.
				bool useAmlAttributes = SessionInfo.IsSendToCadUseAmlAttributes();
				string useAmlAttributesValue = RequestElement.GetAttribute("UseAmlAttributes");
				if (!string.IsNullOrEmpty(useAmlAttributesValue))
				{
					if (useAmlAttributesValue == "true")
					{
						useAmlAttributes = true;
					}
					else if (useAmlAttributesValue == "false")
					{
						useAmlAttributes = false;
					}
				}

				// Two request shapes are accepted: exactly one Item element under pdmStructure, or
				// no Item elements and a first child text that holds the AML as a string. More
				// than one Item, or an empty pdmStructure, ends the action with an error message
				// and an empty response.
				XmlNode rootNode = null;
				XmlNodeList itemNodes = structureNode.SelectNodes("Item");
				int itemCount = itemNodes.Count;
				if (itemCount != 1)
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> ChildXmlNodes.Count is '" + itemCount.ToString() + "', '1' is expected", true);
					if (itemCount != 0)
					{
						ShowMessage("More than one structure to load in CAD. Please contact your administrator.", PwbServerAddin.Base.MessageType.Error);
						return ResponseFunction;
					}
					if (structureNode.ChildNodes.Count == 0)
					{
						ShowMessage("No structure for loading in CAD. Please contact your administrator.", PwbServerAddin.Base.MessageType.Error);
						return ResponseFunction;
					}
					XmlText structureText = structureNode.FirstChild as XmlText;
					XmlDocument structureDocument = new XmlDocument();
					// With XmlResolver set to null, external DTDs and entities referenced by the
					// embedded AML are not fetched while loading.
					structureDocument.XmlResolver = null;
					structureDocument.LoadXml(structureText.Value);
					rootNode = structureDocument.DocumentElement;
				}
				else
				{
					rootNode = itemNodes.Item(0);
				}

				XmlElement rootElement = (XmlElement)rootNode;
				string rootType = rootElement.GetAttribute("type");
				string rootId = rootElement.GetAttribute("id");
				string resolution = rootElement.GetAttribute("resolution");
				// The name of the effectivity attribute comes from session configuration, so it is
				// read dynamically rather than by a fixed name.
				string effectivityAttrName = SessionInfo.GetRequiredSessionValue("EffectivityXmlAttrName");
				string effectivity = "";
				if (rootElement.HasAttribute(effectivityAttrName))
				{
					effectivity = rootElement.GetAttribute(effectivityAttrName);
				}
				LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> TypeStr:'" + rootType + "', IdStr:'" + rootId + "', EffectivityStr:'" + effectivity + "'", true);
				// The effectivity is stored in the session only when IsNullOrEmpty returns false
				// for it, so an absent attribute leaves the session value as it is.
				if (!ArasHelper.IsNullOrEmpty(effectivity))
				{
					SessionInfo.SetSourceSessionKey(effectivity);
				}

				// The root is always fetched from the server by type and ID, even when AML
				// attributes are used for the other items. A missing root aborts with a response
				// exception.
				Item rootItem = Innovator.getItemById(rootType, rootId);
				if (rootItem == null)
				{
					throw new PwbResponseException(rootType + " item with ID " + rootId + " not found !");
				}

				// The dictionaries are filled by the recursive walk below. Objects and relations
				// are keyed by ID. asSavedIds maps a relation ID to the asSavedId of its
				// related_id. expandedIds maps that same relation ID to the ID of the object it
				// actually points to. The root is registered first so that a child referring back
				// to it is not collected again.
				Dictionary<string, XmlElement> objectElements = new Dictionary<string, XmlElement>();
				Dictionary<string, XmlElement> relationElements = new Dictionary<string, XmlElement>();
				Dictionary<string, string> asSavedIds = new Dictionary<string, string>();
				Dictionary<string, string> expandedIds = new Dictionary<string, string>();
				objectElements.Add(rootId, rootElement);
				trace.WriteMessage("after preliminary processing");
				CollectItemsXmlElemsFromAmlStructure(rootElement, ref objectElements, ref relationElements, ref asSavedIds, ref expandedIds, 1);
				trace.WriteMessage("after CollectItemsXmlElemsFromAmlStructure");

				foreach (KeyValuePair<string, string> entry in asSavedIds)
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> asSavedId:'" + entry.Key + "' -> '" + entry.Value + "'", true);
				}
				foreach (KeyValuePair<string, string> entry in expandedIds)
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> expanded ID:'" + entry.Key + "' -> '" + entry.Value + "'", true);
				}
				// These two loops only log the grouped ID lists. The queries further down build
				// their own lists from the same elements.
				foreach (KeyValuePair<string, string> entry in ClassNameMapper.GetIdListsByTypeFromXml(objectElements.Values))
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> object IDs to retrieve: '" + entry.Key + "' -> '" + entry.Value + "'", true);
				}
				trace.WriteMessage("after XmlElementListToIdListForQueryDict for objects");
				foreach (KeyValuePair<string, string> entry in ClassNameMapper.GetIdListsByTypeFromXml(relationElements.Values))
				{
					LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> relation IDs to retrieve: '" + entry.Key + "' -> '" + entry.Value + "'", true);
				}
				trace.WriteMessage("after XmlElementListToIdListForQueryDict for relations");

				List<Item> objectItems = new List<Item>();
				List<Item> relationItems = new List<Item>();
				ItemQueryService queryService = new ItemQueryService(Innovator, SessionInfo, LogWriter);
				// In AML mode, each collected element with an id attribute is loaded directly as
				// an Item, with no server round trip. Elements known only by an ID in their text
				// (bare related_id references) are skipped here.
				if (useAmlAttributes)
				{
					foreach (KeyValuePair<string, XmlElement> entry in objectElements)
					{
						if (!string.IsNullOrEmpty(entry.Value.GetAttribute("id")))
						{
							Item objectItem = Innovator.newItem();
							objectItem.loadAML(entry.Value.OuterXml);
							objectItems.Add(objectItem);
						}
					}
					foreach (KeyValuePair<string, XmlElement> entry in relationElements)
					{
						if (!string.IsNullOrEmpty(entry.Value.GetAttribute("id")))
						{
							Item relationItem = Innovator.newItem();
							relationItem.loadAML(entry.Value.OuterXml);
							relationItems.Add(relationItem);
						}
					}
					trace.WriteMessage("after UseAMLAttributes for objects and rels");
				}
				else
				{
					objectItems = queryService.QueryItemsFromXmlElements(objectElements.Values);
					trace.WriteMessage("after QueryItemsFromXmlElementList for objects");
					relationItems = queryService.QueryItemsFromXmlElements(relationElements.Values);
					trace.WriteMessage("after QueryItemsFromXmlElementList for relations");
				}

				// Archive documents below CAT products are added to the object and relation lists,
				// so the client gets them without expanding the products itself.
				if (SessionInfo.IsUseArchives() && SessionInfo.IsUseBomPartStructure())
				{
					List<Item> archiveObjectItems = new List<Item>();
					List<Item> archiveRelationItems = new List<Item>();
					foreach (Item objectItem in objectItems)
					{
						Item currentItem = objectItem;
						PdmObject2 archiveObject = new PdmObject2(Innovator, SessionInfo, ref currentItem, ref LogWriter);
						if (SessionInfo.IsCatProductType(((PdmNodeBase)archiveObject).GetPdmClass()))
						{
							PdmTreeExpander expander = new PdmTreeExpander(Innovator, SessionInfo, archiveObject, ref LogWriter);
							string errorMessage = string.Empty;
							if (expander.ExpandWithDefaults(GetSessionInfo2().GetDocStructMainClass(), true, "", ref errorMessage))
							{
								foreach (PdmRelation relation in expander.GetRelations())
								{
									PdmObject2 memberObject = relation.Lock();
									string classType = string.Empty;
									string classification = string.Empty;
									memberObject.GetClassParts(ref classType, ref classification);
									if (GetSessionInfo2().IsArchiveType(classType, classification))
									{
										archiveObjectItems.Add(((PdmNodeBase)memberObject).CurrentItem());
										archiveRelationItems.Add(((PdmNodeBase)relation).CurrentItem());
									}
								}
							}
						}
					}
					objectItems.AddRange(archiveObjectItems);
					relationItems.AddRange(archiveRelationItems);
				}

				// This index of objects by ID keeps the first item seen for each ID and ignores
				// null items and empty IDs. Both the relation rewiring and the as-saved lookup
				// below use it.
				Dictionary<string, Item> itemsById = new Dictionary<string, Item>();
				foreach (Item objectItem in objectItems)
				{
					if (objectItem != null)
					{
						string objectId = objectItem.getID();
						if (!string.IsNullOrEmpty(objectId) && !itemsById.ContainsKey(objectId))
						{
							itemsById.Add(objectId, objectItem);
						}
					}
				}

				// Only relations that carried an asSavedId are touched. The attribute is copied
				// onto the related_id of the relation item, because an item built by a server
				// query does not have it. The related item is also reattached from the index, so
				// the relation points to the object the client actually expanded.
				foreach (Item relationItem in relationItems)
				{
					string relationId = relationItem.getID();
					if (asSavedIds.ContainsKey(relationId))
					{
						XmlElement relatedIdElement = relationItem.node.SelectSingleNode("related_id") as XmlElement;
						if (relatedIdElement != null)
						{
							relatedIdElement.SetAttribute("asSavedId", asSavedIds[relationId]);
						}
						if (expandedIds.ContainsKey(relationId))
						{
							string relatedKey = expandedIds[relationId];
							if (itemsById.ContainsKey(relatedKey))
							{
								relationItem.setRelatedItem(itemsById[relatedKey]);
							}
						}
					}
				}

				// Collects the as-saved targets not already loaded, each once, and fetches them
				// using the configured file type. For example, {R1→F1, R2→F1, R3→P5} with P5
				// already indexed fetches just F1.
				HashSet<string> asSavedKeys = new HashSet<string>();
				foreach (KeyValuePair<string, string> entry in asSavedIds)
				{
					if (!itemsById.ContainsKey(entry.Value) && !asSavedKeys.Contains(entry.Value))
					{
						LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> adding as-saved object key '" + entry.Value + "'", true);
						asSavedKeys.Add(entry.Value);
					}
				}
				List<Item> asSavedItems = queryService.GetItemsFromIdSet(SessionInfo.GetFileTypeAttrValue(), asSavedKeys, null);
				LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> RetrievedObjItemList.Count (before adding as-saved objects):" + objectItems.Count.ToString(), true);
				objectItems.AddRange(asSavedItems);
				LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> RetrievedObjItemList.Count (after adding as-saved objects):" + objectItems.Count.ToString(), true);
				trace.WriteMessage("after processing 'asSavedId' for relations");

				List<PdmObject2> pdmObjects;
				List<PdmRelation> pdmRelations;
				// After this call, pdmObjects and pdmRelations are the working lists. The root is
				// added separately below and is not part of pdmObjects.
				ClassNameMapper.ConvertItemListsToPdmNodes(SessionInfo, objectItems, relationItems, out pdmObjects, out pdmRelations, useAmlAttributes);

				string rootClassification = XmlQuery.GetElementValue(rootElement, "classification");
				// With no classification element, the class is the bare type. Otherwise it is a
				// path, for example type "CAD" and classification "Drawing" give "/CAD/Drawing".
				string pdmClass = rootClassification == null ? rootType : "/" + rootType + "/" + rootClassification;
				LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> pdmClass:'" + pdmClass + "'", true);
				// For a drawing sent to the Creo client, the root is expanded again on the server
				// and the resulting objects and relations are appended to the lists.
				if (SessionInfo.GetCadClient() == "Creo" && SessionInfo.IsCatDrawingType(pdmClass))
				{
					LogWriter.WriteLine("drawing with Creo client", true);
					PdmTreeExpander drawingExpander = CreateExpansionCollectorForPart(rootId, rootType, null);
					drawingExpander.LeftToRightExpand(rootId, rootType, SessionInfo.GetDocStructMainClass(), "", rootType, resolution, "", "", "", null);
					foreach (PdmObject2 drawingObject in drawingExpander.GetObjects())
					{
						pdmObjects.Add(drawingObject);
					}
					foreach (PdmRelation drawingRelation in drawingExpander.GetRelations())
					{
						pdmRelations.Add(drawingRelation);
					}
				}
				trace.WriteMessage("after ItemListsToPdmNodes");

				// The root gets its own PdmObject2 from the item fetched by ID. allObjects, which
				// is the converted objects plus the root, is used only for the part pre-fetch
				// below.
				PdmObject2 rootObject = new PdmObject2(Innovator, SessionInfo, ref rootItem, ref LogWriter);
				List<PdmObject2> allObjects = new List<PdmObject2>();
				allObjects.AddRange(pdmObjects);
				allObjects.Add(rootObject);
				SessionInfo.RetrieveAndSaveFlexibleItemInfo("GetPdmStructureForToCatia", pdmObjects);

				// rootNode tells the client which object is the top, and expandInfo passes the
				// requested resolution back unchanged.
				XmlElement rootNodeElement = ResponseDocument.CreateElement("rootNode");
				ResponseElement.AppendChild(rootNodeElement);
				rootNodeElement.SetAttribute("class", ((PdmNodeBase)rootObject).CurrentItem().getType());
				rootNodeElement.SetAttribute("key", ((PdmNodeBase)rootObject).CurrentItem().getID());
				XmlElement expandInfoElement = ResponseDocument.CreateElement("expandInfo");
				ResponseElement.AppendChild(expandInfoElement);
				expandInfoElement.SetAttribute("mode", resolution);

				if (SessionInfo.IsPreFetchPartsForCadAttributeMapping() && !SessionInfo.IsUseBomPartStructure() && SessionInfo.IsCadClass(((PdmNodeBase)rootObject).CurrentItem().getType()))
				{
					ArasHelper.fetchPartsForQueryResult(allObjects);
					LogWriter.WriteLine("After fetchPartsForQueryResult", true);
				}

				// The root is written first. Objects with the same ID and type are skipped in the
				// loop below so the root does not appear twice.
				ResponseBuilder.AppendNode((PdmNodeBase)rootObject, ref ResponseElement);
				LogWriter.WriteLine("GetPdmStructureForToCatia.PerformAction -> PDM node sizes:'" + pdmRelations.Count.ToString() + "'/'" + pdmObjects.Count.ToString() + "'", true);

				string rootObjectType = ((PdmNodeBase)rootObject).CurrentItem().getType();
				string rootObjectId = ((PdmNodeBase)rootObject).CurrentItem().getID();
				// The latest-version map stays null when the resolution is empty or "Current". It
				// stays empty unless version alignment is enabled. In both cases no relation is
				// redirected. The root's ID is excluded from merging, so the root is never
				// replaced by a newer version.
				IDictionary<string, PdmObject2> latestVersions = null;
				if (!string.IsNullOrEmpty(resolution) && resolution != "Current")
				{
					latestVersions = new Dictionary<string, PdmObject2>(pdmObjects.Count);
					if (SessionInfo.IsAlignVersionsInCadStructure())
					{
						HashSet<string> excludedIds = new HashSet<string> { rootObjectId };
						ItemCollectionMerger merger = new ItemCollectionMerger();
						merger.MergeClassifiedItems(Innovator, SessionInfo, pdmObjects, rootObjectType, excludedIds, ref latestVersions, ref LogWriter);
					}
				}

				foreach (PdmObject2 pdmObject in pdmObjects)
				{
					// An object is skipped only when both ID and type equal the root's. An object
					// that shares the ID but has a different type is still written.
					if (!string.Equals(rootObjectId, ((PdmNodeBase)pdmObject).CurrentItem().getID()) || !string.Equals(rootObjectType, ((PdmNodeBase)pdmObject).CurrentItem().getType()))
					{
						ResponseBuilder.AppendItem(pdmObject, false, ref ResponseElement);
					}
				}
				trace.WriteMessage("after processing objects");

				Dictionary<string, string> versionWarnings = new Dictionary<string, string>();
				string docStructClass = SessionInfo.GetDocStructMainClass();
				string partNumberAttr = SessionInfo.GetFilePartNumberAttr();
				string classificationAttr = "classification";
				// Each relation is matched to a latest version by part number concatenated with
				// classification, for example "P100" and "Mech" give "P100Mech". If the map holds
				// a different item for that key, the relation's right side is switched to it. Only
				// a relation whose type is the document structure class also records the
				// superseded ID.
				foreach (PdmRelation relation in pdmRelations)
				{
					Item relatedItem = ((PdmNodeBase)relation.Lock()).CurrentItem();
					string partNumber = relatedItem.getProperty(partNumberAttr);
					string relatedClassification = relatedItem.getProperty(classificationAttr);
					string versionKey = partNumber + relatedClassification;
					PdmObject2 latestObject = null;
					if (latestVersions != null && latestVersions.Count > 0 && latestVersions.TryGetValue(versionKey, out latestObject) && latestObject != null && ((PdmNodeBase)latestObject).CurrentItem().getID() != relatedItem.getID())
					{
						if (docStructClass == ((PdmNodeBase)relation).CurrentItem().getType())
						{
							relation.SetSupersedes(relatedItem.getID());
						}
						relation.SetRightObject(latestObject);
						// One warning per key, so a part used through many relations is reported
						// once. The warnings are shown only after every relation has been written.
						if (!versionWarnings.ContainsKey(versionKey))
						{
							string latestPartNumber = ((PdmNodeBase)latestObject).GetItemProperty(SessionInfo.GetFilePartNumberAttr());
							string latestDescription = latestObject.Describe();
							versionWarnings.Add(versionKey, "Structure uses multiple versions of " + latestPartNumber + ". Using most recent version " + latestDescription + ".");
						}
						relation.GetItemProperty("Current");
					}
					else if (!string.IsNullOrEmpty(resolution))
					{
						relation.GetItemProperty(resolution);
					}
					ResponseBuilder.AppendNodeElements((PdmNodeBase)relation, false, ref ResponseElement);
				}

				foreach (KeyValuePair<string, string> warning in versionWarnings)
				{
					ShowMessage(warning.Value, PwbServerAddin.Base.MessageType.Warning);
				}
				trace.WriteMessage("after processing relations");
			}
			return ResponseFunction;
		}

		/// <summary>
		/// Depth-first walk over the AML. It recurses only into elements that RetrieveXmlChildNodes
		/// newly added or replaced, so an object reached through several relations is expanded
		/// once, and a reference back to an already collected ID stops the recursion. level is used
		/// only in the log line.
		/// </summary>
		private void CollectItemsXmlElemsFromAmlStructure(XmlElement parentElement, ref Dictionary<string, XmlElement> objectElements, ref Dictionary<string, XmlElement> relationElements, ref Dictionary<string, string> asSavedIds, ref Dictionary<string, string> expandedIds, int level)
		{
			LogWriter.WriteLine("GetPdmStructureForToCatia.CollectItemsXmlElemsFromAmlStructure -> \t" + level.ToString() + ": '" + parentElement.GetAttribute("id") + "'", true);
			using (TraceScope trace = new TraceScope("GetPdmStructureForToCatia.CollectItemsXmlElemsFromAmlStructure", SessionInfo, true))
			{
				List<XmlElement> childElements = RetrieveXmlChildNodes(parentElement, ref objectElements, ref relationElements, ref asSavedIds, ref expandedIds);
				trace.WriteMessage("after RetrieveXmlChildNodes on this level");
				foreach (XmlElement childElement in childElements)
				{
					CollectItemsXmlElemsFromAmlStructure(childElement, ref objectElements, ref relationElements, ref asSavedIds, ref expandedIds, level + 1);
				}
				trace.WriteMessage("after recursive call for all child nodes");
			}
		}

		/// <summary>
		/// Handles one level of Relationships/Item under parentElement. Each relation's related_id
		/// is registered, and the related object elements this call added or replaced are returned
		/// for the caller to recurse into. The first occurrence of a relation ID wins in
		/// relationElements and in asSavedIds.
		/// </summary>
		private List<XmlElement> RetrieveXmlChildNodes(XmlElement parentElement, ref Dictionary<string, XmlElement> objectElements, ref Dictionary<string, XmlElement> relationElements, ref Dictionary<string, string> asSavedIds, ref Dictionary<string, string> expandedIds)
		{
			if (parentElement == null)
			{
				throw new PwbResponseBuildException("GetPdmStructureForToCatia.RetrieveXmlChildNodes -> RootXmlNode == null !");
			}
			XmlNodeList relationNodes = parentElement.SelectNodes("Relationships/Item");
			List<XmlElement> newChildElements = new List<XmlElement>();
			foreach (XmlNode relationNode in relationNodes)
			{
				XmlElement relationElement = relationNode as XmlElement;
				string relationId = relationElement.GetAttribute("id");
				if (!relationElements.ContainsKey(relationId))
				{
					relationElements.Add(relationId, relationElement);
				}

				XmlNodeList relatedIdNodes = relationNode.SelectNodes("related_id");
				if (relatedIdNodes.Count > 0)
				{
					XmlElement relatedIdElement = relatedIdNodes[0] as XmlElement;
					if (relatedIdElement != null)
					{
						string asSavedId = relatedIdElement.GetAttribute("asSavedId");
						if (!string.IsNullOrEmpty(asSavedId) && !asSavedIds.ContainsKey(relationId))
						{
							asSavedIds.Add(relationId, asSavedId);
						}
					}
				}

				// A full related Item is preferred. Otherwise the related_id element itself is
				// used, and it usually names the object only by the ID in its text. A relation
				// with neither is skipped entirely, including the expandedIds step.
				XmlNode objectNode = relationElement.SelectSingleNode("related_id/Item");
				if (objectNode == null)
				{
					LogWriter.WriteLine("GetStructRelInstanceNames.RetrieveXmlChildNodes -> '" + relationElement.GetAttribute("type") + "'/'" + relationElement.GetAttribute("id") + "': ObjXmlNodeFromCad == null -> trying only 'related_item'", true);
					objectNode = relationElement.SelectSingleNode("related_id");
					if (objectNode == null)
					{
						LogWriter.WriteLine("GetStructRelInstanceNames.RetrieveXmlChildNodes -> '" + relationElement.GetAttribute("type") + "'/'" + relationElement.GetAttribute("id") + "': ObjXmlNodeFromCad == null -> continuing", true);
						continue;
					}
				}

				XmlElement objectElement = objectNode as XmlElement;
				string objectId = objectElement.GetAttribute("id");
				bool idFromText = false;
				if (string.IsNullOrEmpty(objectId))
				{
					objectId = objectElement.InnerText;
					idFromText = true;
				}
				// An object first known only by text ID is replaced when a full element with an id
				// attribute for the same ID appears later. For example,
				// <related_id>ABC</related_id> followed by <Item id="ABC">…</Item> leaves the Item
				// stored and expanded. A text-only duplicate never replaces anything.
				if (!string.IsNullOrEmpty(objectId))
				{
					if (!objectElements.ContainsKey(objectId))
					{
						objectElements.Add(objectId, objectElement);
						newChildElements.Add(objectElement);
					}
					else if (!idFromText && string.IsNullOrEmpty(objectElements[objectId].GetAttribute("id")))
					{
						objectElements.Remove(objectId);
						objectElements.Add(objectId, objectElement);
						newChildElements.Add(objectElement);
					}
				}
				// Only relations with an asSavedId are recorded, and the first object ID seen per
				// relation wins. If no ID could be read, the recorded value is empty.
				if (asSavedIds.ContainsKey(relationId) && !expandedIds.ContainsKey(relationId))
				{
					expandedIds.Add(relationId, objectId);
				}
			}
			return newChildElements;
		}
	}
}

namespace Mappings
{
	using CadSync;
	using PdmActions;

	/// <summary>
	/// Exposes the node parts filled in by the PdmNodeSet base from the main sync node element,
	/// through read-only getters over inherited fields. It adds no parsing of its own beyond the
	/// base constructor.
	/// </summary>
	internal class PreProcMainPsnNode : PdmNodeSet
	{
		public PreProcMainPsnNode(Aras.IOM.Innovator innovator, PdmSessionInfo sessionInfo, XmlElement nodeElement, ref List<TypedMessage> messages, ref XmlElement contextElement, ref TempFileWriter logWriter) : base(innovator, sessionInfo, nodeElement, ref messages, ref contextElement, ref logWriter)
		{
			WriteLog("PreProcMainPsnNode.PreProcMainPsnNode ->");
		}

		public PsnNodeForSync GetPsnNode()
		{
			return PsnNode;
		}

		/// <summary>
		/// Returns the inherited DrwNode field. CadPsnNodeGroupInfo treats a non-null value as the
		/// drawing case when no PsnNode exists.
		/// </summary>
		public DrawingNode GetContext()
		{
			return DrwNode;
		}

		public PdmNodeForSync GetPsnAttributes()
		{
			return PartPdmNodeForSync;
		}

		public PdmNodeForSync GetDrwAttributes()
		{
			return FilePdmNodeForSync;
		}

		public PsnInstanceInfo GetBomInfo()
		{
			return PsnInstanceInformation;
		}

		public PdmNodeForSync GetPsnClassification()
		{
			return StructRelPdmNodeForSync;
		}
	}

	/// <summary>
	/// Reads the "r" children of the BOM child node into one name-to-text dictionary per relation,
	/// built from that relation's "a" children.
	/// </summary>
	internal class PreProcBomChildInfo : PdmNodeSet
	{
		private List<IDictionary<string, string>> childInfos = new List<IDictionary<string, string>>();

		public PreProcBomChildInfo(Aras.IOM.Innovator innovator, PdmSessionInfo sessionInfo, XmlElement nodeElement, ref List<TypedMessage> messages, ref XmlElement contextElement, ref TempFileWriter logWriter) : base(innovator, sessionInfo, nodeElement, ref messages, ref contextElement, ref logWriter)
		{
			WriteLog("PreProcBomChildInfo.PreProcBomChildInfo ->");
			XmlUtils xmlUtils = new XmlUtils();
			// An "r" element with no "a" children adds no entry, so list positions can differ from
			// the order of "r" elements. A repeated attribute name in one relation makes
			// Dictionary.Add throw an ArgumentException.
			foreach (XmlElement relationElement in xmlUtils.FindChildElements(nodeElement, "r"))
			{
				IList<XmlElement> attributeElements = xmlUtils.FindChildElements(relationElement, "a");
				if (attributeElements.Count > 0)
				{
					IDictionary<string, string> attributes = new Dictionary<string, string>(attributeElements.Count);
					foreach (XmlElement attributeElement in attributeElements)
					{
						attributes.Add(attributeElement.GetAttribute("name"), attributeElement.InnerText);
					}
					childInfos.Add(attributes);
				}
			}
		}

		public int GetChildCount()
		{
			return childInfos.Count;
		}

		/// <summary>
		/// index runs from 0 to GetChildCount() minus 1. A value outside that range throws
		/// ArgumentOutOfRangeException from the list.
		/// </summary>
		public IDictionary<string, string> GetChildInfo(int index)
		{
			return childInfos[index];
		}
	}
}

namespace CadSync
{
	using Mappings;
	using PdmActions;

	/// <summary>
	/// Combines a main sync node and its BOM children, both read from one group element, into a
	/// single PwbServerAddin.CadNodeInfo.
	/// </summary>
	internal class CadPsnNodeGroupInfo
	{
		private XmlUtils xmlUtils;
		private Aras.IOM.Innovator innovator;
		private PdmSessionInfo sessionInfo;
		private XmlElement groupElement;
		private XmlElement contextElement;
		protected List<TypedMessage> nodeList;
		private TempFileWriter logWriter;
		private PreProcMainPsnNode mainPsnNode;
		private PreProcBomChildInfo bomChildInfo;

		/// <summary>
		/// Both pre-processors are built immediately from the mainPsnNodeForSync and
		/// bomChildPsnNodesForSync children. The message list, context element and log writer are
		/// passed by reference to the fields, so the base constructors can change what the fields
		/// hold.
		/// </summary>
		public CadPsnNodeGroupInfo(Aras.IOM.Innovator innovator, PdmSessionInfo sessionInfo, XmlElement groupElement, ref XmlElement contextElement, ref List<TypedMessage> nodeList, ref TempFileWriter logWriter)
		{
			this.innovator = innovator;
			this.sessionInfo = sessionInfo;
			this.groupElement = groupElement;
			this.contextElement = contextElement;
			this.nodeList = nodeList;
			this.logWriter = logWriter;
			xmlUtils = new XmlUtils();
			XmlElement mainNodeElement = xmlUtils.FindFirstChild(this.groupElement, "mainPsnNodeForSync");
			mainPsnNode = new PreProcMainPsnNode(this.innovator, this.sessionInfo, mainNodeElement, ref this.nodeList, ref this.contextElement, ref this.logWriter);
			XmlElement bomChildElement = xmlUtils.FindFirstChild(this.groupElement, "bomChildPsnNodesForSync");
			bomChildInfo = new PreProcBomChildInfo(this.innovator, this.sessionInfo, bomChildElement, ref this.nodeList, ref this.contextElement, ref this.logWriter);
		}

		/// <summary>
		/// The BOM child dictionaries are copied into a new list in index order. The main node then
		/// decides the shape: a PsnNode supplies its own modified flag, root element, file name and
		/// attribute maps. With only a drawing node, its root element fills the file-name argument,
		/// the node is marked modified and the maps are empty. With neither, both strings are
		/// empty. All three branches call GetSummary on the part and drawing attribute nodes.
		/// </summary>
		public PwbServerAddin.CadNodeInfo GetPublicObject()
		{
			PwbServerAddin.CadNodeInfo nodeInfo = null;
			List<IDictionary<string, string>> bomChildren = new List<IDictionary<string, string>>();
			for (int index = 0; index < bomChildInfo.GetChildCount(); index++)
			{
				bomChildren.Add(bomChildInfo.GetChildInfo(index));
			}

			if (mainPsnNode.GetPsnNode() != null)
			{
				logWriter.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> PsnNode", true);
				PsnNodeForSync psnNode = mainPsnNode.GetPsnNode();
				nodeInfo = new PwbServerAddin.CadNodeInfo(psnNode.IsModified(), psnNode.RootElement(), psnNode.CadFileName(), psnNode.PdmAttributes(), psnNode.UserDefinedAttributes(), psnNode.XmlAttributes(), mainPsnNode.GetPsnAttributes().GetSummary(), mainPsnNode.GetDrwAttributes().GetSummary(), bomChildren);
			}
			else if (mainPsnNode.GetContext() != null)
			{
				logWriter.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> DrwNode", true);
				nodeInfo = new PwbServerAddin.CadNodeInfo(true, "", mainPsnNode.GetContext().RootElement(), new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>(), mainPsnNode.GetPsnAttributes().GetSummary(), mainPsnNode.GetDrwAttributes().GetSummary(), bomChildren);
			}
			else
			{
				logWriter.WriteLine("CadPsnNodeGroupInfo.GetPublicObject-> none", true);
				nodeInfo = new PwbServerAddin.CadNodeInfo(true, "", "", new Dictionary<string, string>(), new Dictionary<string, string>(), new Dictionary<string, string>(), mainPsnNode.GetPsnAttributes().GetSummary(), mainPsnNode.GetDrwAttributes().GetSummary(), bomChildren);
			}
			return nodeInfo;
		}

		/// <summary>
		/// Writes to the log only when a writer was supplied, so a null logWriter does not cause a
		/// failure.
		/// </summary>
		private void WriteLog(string message)
		{
			if (logWriter != null)
			{
				logWriter.WriteLine(message, true);
			}
		}
	}
}

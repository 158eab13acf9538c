/*
 * Finds items linked to given Aras Innovator items through relationships, either by building AML
 * get requests (single level, nested multi-level, batched by source, or repeat-config structure
 * expands) or by running SQL against the part, CAD, BOM and effectivity tables. Callers pass an
 * Innovator session and ids, and get back raw Items, lists of Items, grouped dictionaries or
 * ConfigurationLink records. The two ExpandObjects overloads and ExpandElement attach these
 * results to PdmObject2 and PdmRelation nodes, choosing the query path from the session's
 * settings. Every instance holds an ArasUtil helper and a PdmSessionInfo. The part CAD methods can
 * adopt a session info later, and from then on logging, the filter settings and the custom method
 * lookup all use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbArasCommon;
using PwbServerAddin.Base;

namespace PdmActions
{
	////////////////////////////////////////////////////////////////////////////////
	// Expands PDM items along their relationships.
	////////////////////////////////////////////////////////////////////////////////
	internal class ExpandUtil
	{
		/// <summary>
		/// Helper for item conversion, lookups and checks. Both constructors set it, except that
		/// the ArasUtil constructor leaves it null when given null.
		/// </summary>
		protected readonly ArasUtil Util;
		/// <summary>
		/// Session settings and logging target. It is not readonly because
		/// GetExpandPartCadRelations and GetExpandPartCadRelationsWithCad store their mi argument
		/// here while it is still null, so later calls on the same instance keep using it.
		/// </summary>
		private PdmSessionInfo sessionInfo;

		////////////////////////////////////////////////////////////////////////////////
		public ExpandUtil(ArasUtil arasUtil)
		{
			// A null arasUtil leaves both fields null. Methods that dereference Util would then
			// throw NullReferenceException, and Log silently does nothing.
			if (arasUtil != null)
			{
				Util = arasUtil;
				// Takes the helper's own session info so that logging and settings match the
				// helper.
				sessionInfo = arasUtil.SessionInfo;
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		public ExpandUtil(PdmSessionInfo mi)
		{
			// mi may be null. The helper is still created in that case, just without a temp file
			// writer.
			sessionInfo = mi;
			TempFileWriter writer = null;
			if (sessionInfo != null)
			{
				writer = sessionInfo.GetTempFileWriter();
			}

			Util = new ArasUtil(mi,
			                    writer);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Writes a message to the TraceWriter
		////////////////////////////////////////////////////////////////////////////////
		private void Log(string m_sVal)
		{
			// Without session info nothing is logged. Every message goes out at level 1.
			if (sessionInfo != null)
			{
				sessionInfo.WriteLog(m_sVal,
				                       1);
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		// Doubles the single quotes of a value placed inside an SQL string literal
		////////////////////////////////////////////////////////////////////////////////
		private static string EscapeSqlValue(string value)
		{
			// Turns O'Brien into O''Brien, so the quote stays part of the quoted literal. Null
			// stays null.
			return value?.Replace("'", "''");
		}

		////////////////////////////////////////////////////////////////////////////////
		private string ToSqlInList(ICollection<string> items)
		{
			// Builds a parenthesised, comma separated list of quoted values for an SQL IN clause.
			// For example {"a", "b'c"} becomes ('a','b''c'), and an empty collection gives (). The
			// capacity is only a starting size of roughly 32 characters per value.
			var sb = new StringBuilder("(",
			                           (items.Count + 1) * 32);

			bool isFirst = true;
			foreach (var i in items)
			{
				// tail removing
				if (isFirst)
				{
					// The comma is written before every value except the first, so no trailing
					// separator ever has to be removed.
					isFirst = false;
				}
				else
				{
					sb.Append(",");
				}
				sb.Append("'");
				// A null entry escapes to null, which appends nothing and leaves '' in the list.
				sb.Append(EscapeSqlValue(i));
				sb.Append("'");
			}
			sb.Append(")");

			return sb.ToString();
		}

		////////////////////////////////////////////////////////////////////////////////
		// Extended version that obtains *selected* import object based on Relationship
		////////////////////////////////////////////////////////////////////////////////
		public Item GetSingleRelatedItem(Innovator inn,
		                                 string srcItemId,
		                                 string relType,
		                                 bool lookingLeftToRight)
		{
			string errorString = "";
			// The warning text goes into a local and is then discarded, so callers of this
			// overload get the first match without any sign of ambiguity.
			return GetSingleRelatedItemWithWarning(inn,
			                                       srcItemId,
			                                       relType,
			                                       lookingLeftToRight,
			                                       ref errorString);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Extended version that obtains *selected* import object based on Relationship
		////////////////////////////////////////////////////////////////////////////////
		public Item GetSingleRelatedItemWithWarning(Innovator inn,
		                                            string srcItemId,
		                                            string relType,
		                                            bool lookingLeftToRight,
		                                            ref string errorString)
		{
			// Uses the same single-level expand as GetRelatedItems, but the direction can be
			// chosen. With false the search starts from the related side and returns relationships
			// whose related_id is srcItemId.
			IList<Item> relatedItems = GetRelatedItemsChecked(inn,
			                                                  srcItemId,
			                                                  relType,
			                                                  lookingLeftToRight);

			// if 0 related items were found
			if (relatedItems.Count == 0)
			{
				// When no relationship is found the result is null, not an exception.
				return null;
			} // if we found more than 1 related item
			else if (relatedItems.Count > 1)
			{
				// Passing null as errorString suppresses the warning. Any other value is replaced
				// by a message carrying the count, for example "... GetSingleRelatedItem == 3 > 1
				// !".
				if (errorString != null)
				{
					errorString = "ExpandUtil.GetRelatedItems -> GetSingleRelatedItem == " + relatedItems.Count + " > 1 !";
				}
			}

			// With several matches the first one in result order is still returned, and the
			// warning text is the only hint that there were more.
			return relatedItems[0];
		}

		////////////////////////////////////////////////////////////////////////////////
		// Finds the relation whose related item has the expected id
		////////////////////////////////////////////////////////////////////////////////
		public bool TryFindRelatedItem(Innovator inn,
		                               string srcItemId,
		                               string relType,
		                               string expectedRightId,
		                               ref Item foundRelation,
		                               ref Item foundRelatedItem)
		{
			// Always expands from the source side. srcItemId is the relationship's source, and
			// expectedRightId is compared with each related item.
			IList<Item> relatedItems = GetRelatedItems(inn,
			                                           srcItemId,
			                                           relType);

			foreach (Item tempRelatedItem in relatedItems)
			{
				Item relatedItem = tempRelatedItem.getRelatedItem();

				// Relationships without a related item are skipped. The id comparison is exact and
				// case sensitive, and the first match wins.
				if ((relatedItem != null) && (relatedItem.getID() == expectedRightId))
				{
					foundRelation    = tempRelatedItem;
					foundRelatedItem = relatedItem;
					// Both ref outputs are written only on success. On false they keep whatever
					// the caller passed in.
					return true;
				}
			}

			// in case we didn't manage to find the expected result, return false
			return false;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Extended version that obtains *ALL* import objects based on Relationship
		////////////////////////////////////////////////////////////////////////////////
		public IList<Item> GetRelatedItems(Innovator inn,
		                                   string srcItemId,
		                                   string relType)
		{
			// Always left to right, with srcItemId as the relationship source.
			return GetRelatedItemsChecked(inn,
			                              srcItemId,
			                              relType,
			                              true);
		}

		////////////////////////////////////////////////////////////////////////////////
		public IList<Item> GetRelatedItemsChecked(Innovator inn,
		                                          string srcItemId,
		                                          string relType,
		                                          bool lookingLeftToRight)
		{
			// No classification and no trace writer are passed. A relType that starts with '/'
			// still selects a classification inside ExpandSingleLevel.
			var relationship = ExpandSingleLevel(inn,
			                                     srcItemId,
			                                     relType,
			                                     null,
			                                     lookingLeftToRight);

			// Flattens the expand response into a list of relationship Items.
			return Util.ToItemArray(relationship);
		}

		////////////////////////////////////////////////////////////////////////////////
		private string BuildRelationshipExpandXml(PdmSessionInfo mi,
		                                          string relType,
		                                          string relatedType,
		                                          int levelInt,
		                                          string leftExpandProperties = "",
		                                          string rightExpandProperties = "")
		{
			// request all properties for left expand
			if (Util.IsNullOrEmpty(leftExpandProperties))
			{
				// An empty or null left list is replaced by the session's attribute list for the
				// relationship type. The filled value is passed to the recursive call, so deeper
				// levels reuse it instead of asking the session again.
				leftExpandProperties = mi.GetPdmAttributesString(relType,
				                                                false,
				                                                false);
			}

			// define the left expand request substructure
			var leftXmlRequest = new StringBuilder();
			// A null attribute list leaves the select attribute out of the request entirely.
			if (leftExpandProperties != null)
			{
				leftXmlRequest.Append(" select=\"");
				leftXmlRequest.Append(leftExpandProperties);
				leftXmlRequest.Append("\" ");
			}

			// request all properties for right expand
			if (Util.IsNullOrEmpty(rightExpandProperties))
			{
				// The related side asks for its attribute list with the first flag set to true,
				// while the relationship side passes false.
				rightExpandProperties = mi.GetPdmAttributesString(relatedType,
				                                                 true,
				                                                 false);
			}

			// define the right expand request substructure
			var rightXmlRequest = new StringBuilder();
			if (rightExpandProperties != null)
			{
				rightXmlRequest.Append(" select=\"");
				rightXmlRequest.Append(rightExpandProperties);
				rightXmlRequest.Append("\" ");
			}

			// Template for one level. {0} is the relationship type, {1} the related type, and {2}
			// the next level's XML, nested inside the related item. The select clauses are
			// concatenated in before formatting.
			string xmlRequestBase = "<Relationships>" +
			                        "<Item type = '{0}' action='get'" + leftXmlRequest + ">" +
			                        "<related_id>" +
			                        "<Item type= '{1}' action='get'" + rightXmlRequest + ">" +
			                        "{2}" +
			                        "</Item>" +
			                        "</related_id>" +
			                        "</Item>" +
			                        "</Relationships>";

			// This is where the recursion stops: a level of zero or less contributes nothing, so a
			// top-level call with 0 yields an empty string.
			if (levelInt <= 0)
			{
				return "";
			}

			// getting the next level
			var    nextLevelStr = BuildRelationshipExpandXml(mi,
			                                                 relType,
			                                                 relatedType,
			                                                 levelInt - 1,
			                                                 leftExpandProperties,
			                                                 rightExpandProperties);
			// Each level wraps the deeper ones. With levelInt 2 the result is Relationships >
			// relType Item > related_id > relatedType Item > Relationships > relType Item >
			// related_id > relatedType Item, and the innermost {2} is empty.
			string xmlRequest   = string.Format(xmlRequestBase,
			                                    relType,
			                                    relatedType,
			                                    nextLevelStr);
			return xmlRequest;
		}

		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandMultiLevelItem(Innovator inn,
		                                 PdmSessionInfo mi,
		                                 TempFileWriter tempFileWriter,
		                                 string cdmViewableId,
		                                 string cdmViewableType,
		                                 string relType,
		                                 string relatedViewableType,
		                                 int levelInt,
		                                 string leftExpandProperties = "",
		                                 string rightExpandProperties = "")
		{
			// The root item's attribute list comes from the session for cdmViewableType, using the
			// same flags as the related side.
			string viewableAttrsToSelectStr = mi.GetPdmAttributesString(cdmViewableType, true, false);

			var    viewableAttrsToSelect = new StringBuilder();
			if (viewableAttrsToSelectStr != null)
			{
				viewableAttrsToSelect.Append(" select=\"");
				viewableAttrsToSelect.Append(viewableAttrsToSelectStr);
				viewableAttrsToSelect.Append("\" ");
			}

			// {0} is the root type, {1} the root id, and {2} the nested Relationships block from
			// BuildRelationshipExpandXml.
			string amlRequestBase = "<AML><Item type='{0}' id='{1}' action='get'" + viewableAttrsToSelect + "> {2} </Item></AML>";

			// levelInt sets the nesting depth. A value of 0 or less requests only the root item.
			string expandRelStr = BuildRelationshipExpandXml(mi,
			                                                 relType,
			                                                 relatedViewableType,
			                                                 levelInt,
			                                                 leftExpandProperties,
			                                                 rightExpandProperties);
			string amlRequest     = string.Format(amlRequestBase,
			                                      cdmViewableType,
			                                      cdmViewableId,
			                                      expandRelStr);
			// tempFileWriter is dereferenced here, so it must not be null. The request is logged
			// before it is sent.
			tempFileWriter.WriteLine("ExpandUtil.ExpandMultiLevel -> AMLRequest:'" + amlRequest + "'", true);
			var expectedCdmObject = inn.newItem();
			expectedCdmObject.loadAML(amlRequest);
			// No error check happens here; the caller gets whatever apply returns.
			return expectedCdmObject.apply();
		}

		////////////////////////////////////////////////////////////////////////////////
		private IDictionary<string, List<Item>> GetRelationsBySource(Innovator inn,
		                                                             List<SourceKey> relationsToExpand)
		{
			// loading the constant strings
			string relationRequestBase = "<Item type='{0}' action='get'><source_id>{1}</source_id></Item>";

			// a dictionary to store the result
			IDictionary<string, List<Item>> result = new Dictionary<string, List<Item>>();

			// Every request goes into one AML document, so a single round trip serves all sources.
			StringBuilder relationRequest = new StringBuilder("<AML>");

			// assembling the single large AML
			foreach (var currentExpansion in relationsToExpand)
			{
				// One get per key, filtered by source_id. Two keys, for example, give <AML><Item
				// …/><Item …/></AML>.
				relationRequest.Append(string.Format(relationRequestBase,
				                                     currentExpansion.ItemType,
				                                     currentExpansion.SourceId));
			}

			relationRequest.Append("</AML>");

			// running the big query
			Item allQueryResults = inn.applyAML(relationRequest.ToString());

			// go through the large result set
			for (int i = 0; i < allQueryResults.getItemCount(); i++)
			{
				// The results of all sub-requests arrive as one flat list, so they are regrouped
				// by their source_id.
				Item currentRelation = allQueryResults.getItemByIndex(i);

				// get current rows id
				string currentSrcId = currentRelation.getProperty("source_id");

				List<Item> result_l = null;

				// A source that returned no relations gets no dictionary entry, so callers must
				// look it up with TryGetValue.
				if (result.TryGetValue(currentSrcId,
				                       out result_l))
				{
					result_l.Add(currentRelation);
				}
				else
				{
					result_l = new List<Item>();
					result_l.Add(currentRelation);
					result.Add(currentSrcId,
					           result_l);
				}
			}

			return result;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expands a single level and requires the following arguments:
		//   inn - Aras innovator session
		//   srcItemId - starting Item of the expansion
		//   relType - type of the relationship we expand through, or "/type/classification"
		//   rightOrLeftClassification - classification of the relationship (optional)
		//   leftToRight - expand from the source or from the related side
		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandSingleLevel(Innovator inn,
		                              string srcItemId,
		                              string relType,
		                              string rightOrLeftClassification,
		                              bool leftToRight,
		                              TempFileWriter tw = null)
		{
			// relType must not be empty, because its first character is read. A value such as
			// "/CAD/Drawing" splits into type CAD and classification Drawing, and that
			// classification overrides the rightOrLeftClassification argument.
			if (relType[0] == '/')
			{
				var classificationComponents = relType.Split("/".ToCharArray(),
				                                             2,
				                                             StringSplitOptions.RemoveEmptyEntries);

				relType = classificationComponents[0];
				rightOrLeftClassification = classificationComponents[1];
			}

			// Starts a get on the relationship type. The properties set next describe the same
			// filter that the AML further down states.
			var result = inn.newItem(relType,
			                         "get");
			// With leftToRight true, relationships are matched by source_id and the related end is
			// the other side. With false they are matched by related_id and the source end is the
			// other side.
			var    srcItemProperty          = leftToRight ? "source_id" : "related_id";
			var    relatedItemItemProperty  = leftToRight ? "related_id" : "source_id";
			result.setProperty(srcItemProperty,
			                   srcItemId);

			// defining the classification
			string classificationDefinition = "";
			// An empty classification adds no classification filter.
			if (!Util.IsNullOrEmpty(rightOrLeftClassification))
			{
				result.setProperty("classification",
				                   rightOrLeftClassification);
				classificationDefinition = "<classification>" + rightOrLeftClassification + "</classification>";
			}

			// The request is marked new and temporary, filters on the start side and the optional
			// classification, and asks for both ends as nested get Items. That lets callers read
			// the related item without another query.
			string queryStr = "<AML><Item isNew='1' isTemp='1' type='" + relType + "' action='get'><" + srcItemProperty + ">" + srcItemId + "</" + srcItemProperty + "> " + classificationDefinition + "<" + relatedItemItemProperty + "> <Item type='' action= 'get'/></" + relatedItemItemProperty + "> <" + srcItemProperty + "> <Item type='' action= 'get'/></" + srcItemProperty + "> </Item></AML>";

			result.loadAML(queryStr);

			// Tracing is optional. The request and the response are written only when a writer is
			// given.
			if (tw != null)
			{
				tw.WriteLine("PdmTree.GenericSingleLevelExpand -> IsLeftToRight:'" + leftToRight + "', AML:",
				             true);
				tw.WriteLine(result.node.OuterXml,
				             true);
			}

			var response = result.apply();

			// in case we have got an Aras error
			if (response.isError())
			{
				// Error code 0 is how a get with no matches comes back here, so it yields null
				// instead of an exception.
				string errorId = response.getErrorCode();

				// no items found
				if (errorId == "0")
				{
					return null;
				}

				string errorMsg = response.getErrorString();
				// Any other server error is raised with the start id, the type, the direction and
				// the server code, for example "ExpandUtil.ExpandSingleLevel (id)/(Part
				// BOM)/(left) -> expand was not successful: ...".
				throw new PwbException("ExpandUtil.ExpandSingleLevel (" + srcItemId + ")/(" +
				                       relType + ")/(" +
				                       (leftToRight ? "left" : "right") + ") -> expand was not successful: '" +
				                       errorMsg + "' (code:'" + errorId + "') !",
				                       "");
			}

			if (tw != null)
			{
				tw.WriteLine("PdmTree.GenericSingleLevelExpand -> IsLeftToRight:'" + leftToRight + "', response:",
				              true);
				tw.WriteLine(Util.GetItemXml(response), true);
			}

			return response;
		}


		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		///   Resolves the CAD items related to the given objects.
		/// </summary>
		/// <param name="inn">Innovator session</param>
		/// <param name="mi">Session information</param>
		/// <param name="strucActRels">Objects to expand</param>
		////////////////////////////////////////////////////////////////////////////////
		internal void ExpandObjects(Innovator inn,
		                            PdmSessionInfo mi,
		                            ICollection<PdmObject2> strucActRels)
		{
			// Keyed by the id of each node's current part item. A second node with the same id
			// makes Add throw.
			var cadIdToStrucActRelMap = new Dictionary<string, PdmObject2>();

			string partType = mi.GetPdmPartClass();
			// Both settings are read once for the whole batch.
			bool isTargetTypeObjRelated = mi.IsCadTypeMapped();

			// fill out the id -> element dictionary
			foreach (var currentStructActRel in strucActRels)
			{
				// Only items of the part class are expanded to CAD, and only when the session
				// maps attributes to the CAD type. Every other item keeps its current item.
				if (isTargetTypeObjRelated && ((PdmNodeBase)currentStructActRel).CurrentItem().getType() == partType)
				{
					// The part id is the key that CAD rows are later matched back to through their
					// source id.
					cadIdToStrucActRelMap.Add(((PdmNodeBase)currentStructActRel).CurrentItem().getID(),
					                          currentStructActRel);
				}
				else
				{
					// keep the current item
					currentStructActRel.SetItem(((PdmNodeBase)currentStructActRel).CurrentItem());
				}
			}

			// When no part qualified there is nothing left to resolve; every node has already been
			// given its item.
			if (cadIdToStrucActRelMap.Count == 0)
			{
				return;
			}

			var cadIdList = cadIdToStrucActRelMap.Keys;

			// This value is compared with "/" + cadType + "/" + classification below, and CADs
			// that match it are never attached.
			string cadDrawingType = mi.GetSessionValues()["CATDrawingType"];
			// cadType is the item type used to load CAD items by id.
			string cadType = mi.GetFileTypeAttrValue();

			// call depending on expand level
			if (mi.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.One)
			{
				// Level One runs the SQL expand without the representation filter, then loads the
				// CAD for each row with a separate request.
				var relationsFromExpandRelatedCADIds = GetPartCadRelations(inn,
				                                                           cadIdList);

				// go through the relevant rows
				for (int i = 0; i < relationsFromExpandRelatedCADIds.getItemCount(); i++)
				{
					var currentRelation = relationsFromExpandRelatedCADIds.getItemByIndex(i);

					// expanded_id names the CAD version to attach, and source_id names the part it
					// belongs to.
					string itemId    = currentRelation.getProperty("expanded_id");
					string currentId = currentRelation.getProperty("source_id");

					var currentItem = inn.getItemById(cadType,
					                                  itemId);

					// Every loaded CAD is checked through RequireItem, with a message that names
					// cadType.
					Util.RequireItem(currentItem,
					                 "Object of type '" + cadType + "' does not exist.",
					                 null);

					// For example, cadType CAD with classification Drawing gives /CAD/Drawing. If
					// the session's CATDrawingType holds that value, the row is skipped.
					if ("/" + cadType + "/" + currentItem.getProperty("classification") != cadDrawingType)
					{
						// attempt to retrieve the element with the given key
						PdmObject2 strucActRelElement = null;
						if (cadIdToStrucActRelMap.TryGetValue(currentId,
						                                      out strucActRelElement))
						{
							// Every row that passes calls SetFileAndItem, so a part with several
							// non-drawing CADs receives one call per CAD, in row order.
							strucActRelElement.SetFileAndItem(((PdmNodeBase)strucActRelElement).CurrentItem(),
							                                  currentItem);
						}
					}
				}
				// The level One path ends here. Every other level takes the batched path below.
				return;
			}

			// onlyCad and oneLevelOnly are both true, so no parts or part CAD rows are loaded and
			// the query runs without the representation filter.
			var respRelationsFromExpandRelatedCADIds = GetExpandPartCadRelationsWithCad(inn,
			                                                                            mi,
			                                                                            cadIdList,
			                                                                            true,
			                                                                            true);

			// go through the relevant rows
			foreach (var currentRelationTriple in respRelationsFromExpandRelatedCADIds)
			{
				// The link's Key is matched against the part ids collected above. The CAD items
				// arrive already loaded, so no request per row is needed.
				string itemId    = currentRelationTriple.Key;
				Item   currentItem = currentRelationTriple.ConfigItem;

				Util.RequireItem(currentItem,
				                 "Object of type '" + cadType + "' does not exist.",
				                 null);

				// The same drawing exclusion as on the level One path.
				if ("/" + cadType + "/" + currentItem.getProperty("classification") != cadDrawingType)
				{
					// attempt to retrieve the element with the given key
					PdmObject2 strucActRelElement = null;
					if (cadIdToStrucActRelMap.TryGetValue(itemId,
					                                      out strucActRelElement))
					{
						strucActRelElement.SetFileAndItem(((PdmNodeBase)strucActRelElement).CurrentItem(),
						                                  currentItem);
					}
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		///   Loads the instance relations of the given relations.
		/// </summary>
		/// <param name="inn">Innovator session</param>
		/// <param name="mi">Session information</param>
		/// <param name="strucActRels">Relations to expand</param>
		////////////////////////////////////////////////////////////////////////////////
		internal void ExpandObjects(Innovator inn,
		                            PdmSessionInfo mi,
		                            ICollection<PdmRelation> strucActRels)
		{
			// One descriptor for each relation to query. All of them are sent in a single batched
			// request.
			var cadIdDescriptorList = new List<SourceKey>();

			// This overload always reads instances from the BOM instance class, whichever instance
			// mode the session uses.
			string cadType = mi.GetPdmBomInstanceClass();

			foreach (var currentStructActRel in strucActRels)
			{
				// Relations with pending changes are skipped in both loops, so their instance
				// items are left untouched.
				if (!currentStructActRel.HasPendingChanges())
				{
					var currentCadDesc = new SourceKey
					                     {
						                     ItemType = cadType,
						                     SourceId = ((PdmNodeBase)currentStructActRel).CurrentItem().getID()
					                     };
					cadIdDescriptorList.Add(currentCadDesc);
				}
			}

			// If every relation has pending changes, the request is still sent, with an empty AML
			// body.
			var respRelationsFromExpandRelatedCADIds = GetRelationsBySource(inn,
			                                                                cadIdDescriptorList);

			foreach (var currentStructActRel in strucActRels)
			{
				if (!currentStructActRel.HasPendingChanges())
				{
					string currentStructActRelCadId = ((PdmNodeBase)currentStructActRel).CurrentItem().getID();

					// load items based on IDs
					List<Item> resultItem = null;
					// A relation whose id has no instance rows gets no SetInstanceItems call at
					// all. ExpandElement behaves differently and passes its result on even when it
					// is empty or null.
					if (respRelationsFromExpandRelatedCADIds.TryGetValue(currentStructActRelCadId,
					                                                     out resultItem))
					{
						currentStructActRel.SetInstanceItems(((PdmNodeBase)currentStructActRel).CurrentItem(),
						                                     resultItem);
					}
				}
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		///   Expands a single relation or object.
		/// </summary>
		/// <param name="inn">Innovator session</param>
		/// <param name="mi">Session information</param>
		/// <param name="pdmObject">Relation or object to expand</param>
		////////////////////////////////////////////////////////////////////////////////
		internal void ExpandElement(Innovator inn,
		                            PdmSessionInfo mi,
		                            PdmNodeBase pdmObject)
		{
			// Dispatches on the runtime type. A null pdmObject fails both type tests, and the
			// GetType call in the final branch then throws NullReferenceException.
			if (pdmObject is PdmRelation)
			{
				// cast locally
				var castedPdmObject = (PdmRelation)pdmObject;

				// do the getting loop if needed based on expand method
				if (mi.IsUseBomPartStructure() || mi.IsUseCadInstance())
				{
					// The BOM instance class is used in BOM part structure mode, also when CAD
					// instances are enabled.
					string cadType = mi.IsUseBomPartStructure() ? mi.GetPdmBomInstanceClass() : mi.GetPdmCadInstanceClass();
					// Unlike the batch overload, this path reads the instances directly with one
					// request per relation and does not check for pending changes.
					var relatedItems = GetRelatedItems(inn,
					                                   ((PdmNodeBase)castedPdmObject).CurrentItem().getID(),
					                                   cadType);

					// set the result
					castedPdmObject.SetInstanceItems(((PdmNodeBase)castedPdmObject).CurrentItem(),
					                                 relatedItems);
				}
				else
				{
					// When neither mode is enabled the relation still gets a SetInstanceItems
					// call, with null instances.
					castedPdmObject.SetInstanceItems(((PdmNodeBase)castedPdmObject).CurrentItem(),
					                                 null);
				}
			}
			else if (pdmObject is PdmObject2)
			{
				// create a singleton collection
				var singletonCollection = new List<PdmObject2>(1);
				// Single objects go through the batch overload, so single and batched expansion
				// share one code path.
				singletonCollection.Add((PdmObject2)pdmObject);

				// call the batch expand
				ExpandObjects(inn,
				              mi,
				              singletonCollection);
			}
			else
			{
				throw new ArgumentException("Not a valid argument type: [" + pdmObject.GetType().Name + "]");
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		/// <summary>
		///   Gets the part CAD relations of the given sources that point to the latest CAD generation.
		/// </summary>
		////////////////////////////////////////////////////////////////////////////////
		public Item GetLatestGenerationPartCads(Innovator inn,
		                                        List<string> cadIds)
		{
			// The same IN list feeds only the inner query; the outer query joins back on its
			// SOURCE_ID values.
			string cadIdsSqlStr = ToSqlInList(cadIds);

			// Inner query: for each source, the highest generation among the CAD versions it links
			// to through part_cad.
			string lastGenCadIdsSqlStr = @"
SELECT pcad.SOURCE_ID,
       Max(cad.GENERATION) MAX_GEN
FROM   [part_cad] pcad
       INNER JOIN [cad] cad
               ON cad.ID = pcad.RELATED_ID
WHERE  pcad.SOURCE_ID IN ( " + cadIdsSqlStr + @" )
GROUP  BY pcad.SOURCE_ID";

			// Outer query: returns the part_cad rows that point at CADs of exactly that
			// generation. A source linked to generations 1 and 3 yields only the row to generation
			// 3, while two linked CADs that both have generation 3 both come back.
			string cadPartRelSqlStr = @"
SELECT pcad.ID,
       pcad.SOURCE_ID,
       pcad.RELATED_ID
FROM   (" + lastGenCadIdsSqlStr + @") max_qry
       INNER JOIN [part_cad] pcad
               ON max_qry.SOURCE_ID = pcad.SOURCE_ID
       INNER JOIN [cad] cad
               ON cad.ID = pcad.RELATED_ID
                  AND max_qry.MAX_GEN = cad.GENERATION";

			// Each row carries the ID, SOURCE_ID and RELATED_ID of a part_cad relationship.
			return inn.applySQL(cadPartRelSqlStr);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expand a list of *PART* items to their children *CAD* items.
		////////////////////////////////////////////////////////////////////////////////
		public Item GetPartCadRelations(Innovator           inn,
		                                ICollection<string> parts)
		{
			// No session info is passed and onlyCad is true, so the representation filter is never
			// built. A session info the instance already holds can still send the call to the
			// custom method.
			return GetExpandPartCadRelations(inn,
			                                 null,
			                                 parts,
			                                 true);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expand a list of *PART* items to their children *CAD* items.
		////////////////////////////////////////////////////////////////////////////////
		public Item GetExpandPartCadRelations(Innovator           inn,
		                                      PdmSessionInfo      mi,
		                                      ICollection<string> parts,
		                                      bool                onlyCad,
		                                      HashSet<string>     allowedCADTypes = null)
		{
			// if the aras utils' session info has not been set AND
			// this session info is not null, set it
			if ((sessionInfo == null) && (mi != null))
			{
				// The adopted session info stays on the instance and affects Log and every later
				// call.
				sessionInfo = mi;
			}

			// The same IN list feeds both SQL parts and, in custom mode, the PartIds parameter.
			string partList = ToSqlInList(parts);
			string filterPartCadString = "";
			string filterValue = "";
			string filterColumn = "";
			string unresolvableValue = "";

			// get the filter string if needed
			if (!onlyCad &&
			    sessionInfo != null &&
			    sessionInfo.GetDefault3DRepType(out filterValue) &&
			    sessionInfo.GetRepTypeAttribute(out filterColumn) &&
			    sessionInfo.GetDefault2DRepType(out unresolvableValue))
			{
				// Reached only when onlyCad is false and all three settings exist. The && chain
				// stops at the first missing setting and leaves the remaining out values empty.
				string threeDRepTypesKey = "3DRepTypes";

				// retrieve the representation types allowed for 3D
				string requiredThreeDTypes = "";
				if (sessionInfo.HasSessionValue(threeDRepTypesKey))
				{
					// 3DRepTypes holds session value keys separated by '|'.
					requiredThreeDTypes = sessionInfo.GetSessionValues()[threeDRepTypesKey];
				}

				sessionInfo.WriteLog("ExpandUtil.GetExpandPartCadRelations -> ThreeDRepTypesStr:'" + requiredThreeDTypes + "'",
				                       1);

				// warning! Possibility of empty string!
				string accepted3dClasses = "";
				if (!Util.IsNullOrEmpty(requiredThreeDTypes))
				{
					string[] requiredThreeDTypes_l = Util.SplitByDelimiter(requiredThreeDTypes,
					                                                       "|",
					                                                       StringSplitOptions.None);
					for (int i = 0; i < requiredThreeDTypes_l.Length; i++)
					{
						// Each key is replaced by its session value with the first five characters
						// removed, then escaped, so every referenced value must be at least five
						// characters long. For example, keys k1|k2 might give the trimmed values
						// Asm and Prt.
						requiredThreeDTypes_l[i] = EscapeSqlValue(sessionInfo.GetSessionValues()[requiredThreeDTypes_l[i]].Substring(5));
					}

					// Joining with ',' gives Asm','Prt, which the surrounding IN ('...') turns
					// into ('Asm','Prt'). With no 3D types configured the lists become IN ('').
					accepted3dClasses = Util.JoinWithSeparator("','",
					                                           requiredThreeDTypes_l);
				}

				sessionInfo.WriteLog("ExpandUtil.GetExpandPartCadRelations -> Accepted3DClasses:'" + accepted3dClasses + "'",
				                       1);

				StringBuilder directCadFilter = new StringBuilder();
				// Types supplied by the caller replace the default 3D value. Each one becomes an
				// equality test, and the tests are joined by OR.
				if (allowedCADTypes != null && allowedCADTypes.Count > 0)
				{
					int count = 0;
					foreach (string cadClass in allowedCADTypes)
					{
						directCadFilter.Append("(direct_cad." + filterColumn + " = '" + EscapeSqlValue(cadClass) + "')");
						// OR goes between entries and never after the last one.
						if (++count < allowedCADTypes.Count)
						{
							directCadFilter.Append(" OR ");
						}
					}
				}
				else
				{
					directCadFilter.Append("(direct_cad." + filterColumn + " = '" + EscapeSqlValue(filterValue) + "')");
				}

				// Extra join condition on direct_cad. It keeps versions whose representation
				// column matches the chosen types or is NULL and whose classification is an
				// accepted 3D class. It also keeps versions that carry the default 2D value and
				// whose classification is not an accepted 3D class.
				filterPartCadString = "AND ((((" + directCadFilter.ToString() + ") OR (direct_cad." + filterColumn + " IS NULL) ) AND direct_cad.classification IN ('" + accepted3dClasses + "')) OR (direct_cad." + filterColumn + " = '" + EscapeSqlValue(unresolvableValue) + "' AND direct_cad.classification NOT IN ('" + accepted3dClasses + "')))";
			}

			Log("ExpandUtil.GetExpandPartCadRelations -> InList:'" + partList + "', FilterPartCadString:'" + filterPartCadString + "'");

			// be default we consider this a default implementation
			bool useDefaultImplementationInsteadOfCustom = true;
			string fullClassName = "";

			// check if the config setting has been set
			if (sessionInfo != null)
			{
				// A configured method name switches to the custom implementation. Without session
				// info the default SQL is always used.
				fullClassName = sessionInfo.GetFilteredModelsForParts();
				if (!Util.IsNullOrEmpty(fullClassName))
				{
					useDefaultImplementationInsteadOfCustom = false;
				}
			}

			// execute the custom implementation
			Item result = null;
			if (useDefaultImplementationInsteadOfCustom)
			{
				// expand method
				Log("ExpandUtil.GetExpandPartCadRelations -> default implementation");

				StringBuilder directCads = new StringBuilder();
				// Inner query: every CAD version current_cad that has an equal or older version
				// direct_cad in the same configuration, linked through part_cad to one of the
				// input parts. Each row also carries related_cad_gen, the newest generation up to
				// current_cad's that any part links to, not only the input parts.
				directCads.AppendLine(@" SELECT current_cad.ID, current_cad.MAJOR_REV, current_cad.GENERATION, current_cad.CONFIG_ID, ");
				directCads.AppendLine(@" ( ");
				directCads.AppendLine("\tSELECT MAX(cad_version_set.GENERATION) max_gen ");
				directCads.AppendLine("\t\tFROM [CAD] cad_version_set ");
				directCads.AppendLine("\t\tINNER JOIN PART_CAD pcad ");
				directCads.AppendLine("\t\t\tON pcad.RELATED_ID = cad_version_set.ID ");
				directCads.AppendLine("\t\t\tAND cad_version_set.CONFIG_ID = current_cad.CONFIG_ID ");
				directCads.AppendLine("\t\t\tAND cad_version_set.GENERATION <= current_cad.GENERATION ");
				directCads.AppendLine("\tGROUP BY cad_version_set.CONFIG_ID ");
				directCads.AppendLine(@" ) related_cad_gen");
				directCads.AppendLine(@" FROM [CAD] current_cad ");
				directCads.AppendLine(@" INNER JOIN [CAD] direct_cad ");
				directCads.AppendLine("\tON direct_cad.CONFIG_ID = current_cad.CONFIG_ID ");
				directCads.AppendLine("\tAND direct_cad.GENERATION <= current_cad.GENERATION ");
				// Appended right after the join condition, so its leading AND narrows which
				// direct_cad rows join.
				directCads.AppendLine(filterPartCadString);
				directCads.AppendLine(@" INNER JOIN PART_CAD direct_pcads");
				directCads.AppendLine("\tON direct_cad.ID = direct_pcads.RELATED_ID");
				directCads.AppendLine(@" WHERE direct_pcads.source_id IN " + partList);

				StringBuilder relatedCads = new StringBuilder();
				// Outer query: maps each part_cad link of the input parts to EXPANDED_ID, the
				// newest version in the configuration whose nearest linked generation is the one
				// that link points to.
				relatedCads.AppendLine(@" SELECT related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID, ");
				relatedCads.AppendLine(" \t\t(SELECT ID from [CAD] where CONFIG_ID = related_cads.CONFIG_ID and GENERATION = MAX(related_cads.GENERATION)) EXPANDED_ID ");
				relatedCads.AppendLine(@" FROM ");
				relatedCads.AppendLine(@" ( ");
				relatedCads.Append(directCads);
				relatedCads.AppendLine(@" ) related_cads");
				relatedCads.AppendLine(@" INNER JOIN [CAD] direct_cads ");
				relatedCads.AppendLine("\tON related_cads.CONFIG_ID = direct_cads.CONFIG_ID ");
				relatedCads.AppendLine("\tAND related_cads.related_cad_gen = direct_cads.GENERATION ");
				relatedCads.AppendLine(@" INNER JOIN PART_CAD related_pcads ");
				relatedCads.AppendLine("\tON direct_cads.id = related_pcads.RELATED_ID ");
				relatedCads.AppendLine(@" INNER JOIN PART parts ");
				relatedCads.AppendLine("\tON parts.id = related_pcads.source_id");
				relatedCads.AppendLine(@" WHERE related_pcads.source_id IN " + partList);
				// Released parts follow only versions that have the same MAJOR_REV as the linked
				// version.
				relatedCads.AppendLine("\tAND ((parts.IS_RELEASED = 0) OR ((parts.IS_RELEASED = 1) AND (related_cads.MAJOR_REV = direct_cads.MAJOR_REV)))");
				// Worked example: a configuration with generations 1, 2 and 3, and part P linked
				// only to 1. Every version has related_cad_gen 1, so EXPANDED_ID is generation 3.
				// If another part links generation 2, versions 2 and 3 get related_cad_gen 2 and P
				// expands to 1. If P is released and only generation 3 has a different major
				// revision, P expands to 2.
				relatedCads.AppendLine(@" GROUP BY related_cads.CONFIG_ID, related_cads.related_cad_gen, related_pcads.SOURCE_ID, related_pcads.ID, related_pcads.RELATED_ID ");

				// Each row carries SOURCE_ID (part), ID (part_cad), RELATED_ID (linked CAD) and
				// EXPANDED_ID.
				result = inn.applySQL(relatedCads.ToString());
			}
			else
			{
				// expand method
				Log("ExpandUtil.GetExpandPartCadRelations -> custom implementation ('" + fullClassName + "')");

				// define the expected parameters
				IDictionary<string,
				            string> params_l = new Dictionary<string,
				                                              string>();
				// The custom method receives the finished SQL IN list and the filter fragment, not
				// raw ids.
				params_l.Add("PartIds",
				             partList);
				params_l.Add("FilterPartCadString",
				             filterPartCadString);

				try
				{
					// Callers read source_id and expanded_id from whichever path ran, so the
					// custom method's rows are consumed the same way as the default query's.
					PdmNodeUtil pdmNodeUtil = new PdmNodeUtil();

					// call the invokation
					result = pdmNodeUtil.CallCustomServerMethodWithInputDict(inn,
					                                                         sessionInfo,
					                                                         sessionInfo.GetTempFileWriter(),
					                                                         Util,
					                                                         fullClassName,
					                                                         params_l);

					// in case of PLM error
					Util.RequireItem(result);
				}
				catch (System.Exception ex)
				{
					// Failures are logged and swallowed. result stays null when the call itself
					// throws, and keeps the returned item when the RequireItem check throws.
					Log("ExpandUtil.GetExpandPartCadRelations -> caught error while trying to call '" + fullClassName +
					    "': '" + ex.Message + "'");
					Log(ex.StackTrace);
				}
			}

			return result;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expand a list of *PART* items to their children *CAD* items.
		////////////////////////////////////////////////////////////////////////////////
		public IList<ConfigurationLink> GetExpandPartCadRelationsWithCad(Innovator           inn,
		                                                                 PdmSessionInfo      mi,
		                                                                 ICollection<string> parts,
		                                                                 bool                onlyCad,
		                                                                 bool                oneLevelOnly,
		                                                                 HashSet<string>     allowedCADTypes = null)
		{
			// if the aras utils' session info has not been set AND
			// this session info is not null, set it
			if ((sessionInfo == null) && (mi != null))
			{
				// Same adoption as in GetExpandPartCadRelations, done before TraceScope reads the
				// field.
				sessionInfo = mi;
			}

			// this is the variable that we'll be returning
			IList<ConfigurationLink> result = new List<ConfigurationLink>();

			// indent messages by 1
			using (TraceScope trw = new TraceScope("ExpandUtil.GetExpandPartCadRelationsWithCAD",
			                                       sessionInfo,
			                                       true))
			{
				// The trace messages in this scope mark the progress of each phase.
				trw.WriteMessage("start");

				// key is cad id, value is the cad
				IDictionary<string,
				            Item> cadIdToCadHashtable = new Dictionary<string,
				                                                       Item>();

				// key is part id, value is the part
				IDictionary<string,
				            Item> partIdToPartHashtable = new Dictionary<string,
				                                                         Item>();

				// key is cad id, value is the part_cad
				IDictionary<string,
				            Item> partCadIdToPartCadHashtable = new Dictionary<string,
				                                                               Item>();

				// execute the query
				Item queryResult = GetExpandPartCadRelations(inn,
				                                             mi,
				                                             parts,
				                                             oneLevelOnly,
				                                             allowedCADTypes);

				// oneLevelOnly is what the query received as its onlyCad flag, so it alone decides
				// whether the representation filter applies. This method's own onlyCad only
				// controls the part and part_cad loading below.
				trw.WriteMessage("after GetExpandPartCadRelations");

				// in case we have got results
				if (queryResult.getItemCount() > 0)
				{
					// set up local vars to reduce code verbosity
					IDictionary<string,
					            List<string>> cadIdToPartRelIdHashtable = new Dictionary<string,
					                                                                     List<string>>();
					// Maps a part_cad row id to its expanded CAD id. Filled only when parts and
					// relations are wanted.
					IDictionary<string,
					            string> partCadIdToPartCadRelHashtable = new Dictionary<string,
					                                                                    string>();

					Log("ExpandUtil.GetExpandPartCadRelationsWithCAD -> first three retrieved items");

					// read the results from the variable
					for (int i = 0; i < queryResult.getItemCount(); i++)
					{
						Item currentRow = queryResult.getItemByIndex(i);

						// limit the debug output amount
						if (i < 3)
						{
							// Only the first three rows are written out, which keeps the log
							// small.
							Log("ExpandUtil.GetExpandPartCadRelationsWithCAD -> CurrentItem (" +
							    (i + 1) + "/" + queryResult.getItemCount() + "):'" +
							    currentRow.node.OuterXml + "'");
						}

						// Rows are grouped by expanded CAD. One CAD can serve several parts, and a
						// part listed twice for the same CAD stays listed twice.
						string expandedCadId = currentRow.getProperty("expanded_id");

						// get all the CADs we need to expand
						if (cadIdToPartRelIdHashtable.ContainsKey(expandedCadId))
						{
							cadIdToPartRelIdHashtable[expandedCadId].Add(currentRow.getProperty("source_id"));
						}
						else
						{
							cadIdToPartRelIdHashtable.Add(expandedCadId,
							                              new List<string>() { currentRow.getProperty("source_id") });
						}

						// create the connection between the cad and part_cad
						if (!onlyCad)
						{
							// Keyed by the part_cad row id from the ID column.
							partCadIdToPartCadRelHashtable.Add(currentRow.getID(),
							                                   currentRow.getProperty("expanded_id"));
						}
					}

					trw.WriteMessage("after iterating through retrieved items");

					// The CAD type name comes from the session's file type attribute and decides
					// which attributes are fetched.
					string requestedCADAttrs = sessionInfo.GetPdmAttributesString(mi.GetFileTypeAttrValue(), true, false);

					Log("PdmAttrsToRetrieve:'" + requestedCADAttrs + "'");

					// fetching the CAD items
					Item resp = Util.GetItemsSetBasedById(inn,
					                                      mi.GetFileTypeAttrValue(),
					                                      cadIdToPartRelIdHashtable.Keys,
					                                      requestedCADAttrs);

					trw.WriteMessage("after 'GetItemsSetBasedById'");

					// cad cache construction
					var respRowIter_l = resp.dom.CreateNavigator().Select(".//Result/Item[@type='CAD']");
					// The XPath matches only items whose type attribute is literally CAD, and only
					// ids that came from the query are kept.
					while (respRowIter_l.Count > 0 && respRowIter_l.MoveNext())
					{
						// convert the XML to an Item
						Item convertedElement = null;
						Util.LoadXmlToItem(respRowIter_l.Current.OuterXml,
						                   inn,
						                   ref convertedElement);
						string cadId = convertedElement.getID();

						// only fetch the relevant items
						if (cadIdToPartRelIdHashtable.ContainsKey(cadId))
						{
							cadIdToCadHashtable.Add(cadId,
							                        convertedElement);
						}
					}

					trw.WriteMessage("after filling up 'CadIdToCadHashtable'");

					// performing the below only in case we need to retrieve the
					// CAD and the Part objects
					if (!onlyCad)
					{
						// Part cache creation
						HashSet<string> uniquePartIdSet = new HashSet<string>();

						// Each part is fetched once, even when it links several CADs.
						foreach (var currentPartIdCollection in cadIdToPartRelIdHashtable.Values)
						{
							uniquePartIdSet.UnionWith(currentPartIdCollection);
						}

						var respRowIter_ll = Util.GetItemsSetBasedById(inn,
						                                               mi.GetPdmPartClass(),
						                                               uniquePartIdSet)
						                         .dom.CreateNavigator()
						                         .Select(".//Result/Item[@type='Part']");
						// Only Item nodes typed Part are read, and any without an id are skipped.
						while (respRowIter_ll.Count > 0 && respRowIter_ll.MoveNext())
						{
							Item convertedElement = null;
							Util.LoadXmlToItem(respRowIter_ll.Current.OuterXml,
							                   inn,
							                   ref convertedElement);
							string partId = convertedElement.getID();

							if (!Util.IsNullOrEmpty(partId))
							{
								partIdToPartHashtable.Add(partId,
								                          convertedElement);
							}
						}

						// Part CAD relations cache creation
						var respRowIter_lll = Util.GetItemsSetBasedById(inn,
						                                                mi.GetPartToCadDocRelation(),
						                                                partCadIdToPartCadRelHashtable.Keys)
						                          .dom.CreateNavigator()
						                          .Select(".//Result/Item[@type='Part CAD']");
						while (respRowIter_lll.Count > 0 && respRowIter_lll.MoveNext())
						{
							Item convertedElement = null;
							Util.LoadXmlToItem(respRowIter_lll.Current.OuterXml,
							                   inn,
							                   ref convertedElement);

							// Matches relationship rows back to their expanded CAD through the id
							// map built from the query.
							if (partCadIdToPartCadRelHashtable.ContainsKey(convertedElement.getID()))
							{
								var cadId = partCadIdToPartCadRelHashtable[convertedElement.getID()];

								// Only the first part_cad per CAD is kept, so parts sharing a CAD
								// also share that relationship in the output.
								if (!Util.IsNullOrEmpty(cadId) && !partCadIdToPartCadHashtable.ContainsKey(cadId))
								{
									partCadIdToPartCadHashtable.Add(cadId,
									                                convertedElement);
								}
							}
						}
					}

					trw.WriteMessage("after '!ExpandOnlyCad' block");

					// go through the found CADs with parts
					foreach (var cadIt in cadIdToCadHashtable)
					{
						string cadId = cadIt.Key;
						var cad   = cadIt.Value;

						Item currentPartCad = null;
						Item currentPart   = null;

						if (partCadIdToPartCadHashtable.ContainsKey(cadId))
						{
							currentPartCad = partCadIdToPartCadHashtable[cadId];
						}

						foreach (string currentPartId in cadIdToPartRelIdHashtable[cadId])
						{
							if (partIdToPartHashtable.ContainsKey(currentPartId))
							{
								currentPart = partIdToPartHashtable[currentPartId];
							}

							// One ConfigurationLink for each CAD and part id pair. CADs missing
							// from the fetch produce no links, and with onlyCad both the part and
							// the part_cad stay null.
							result.Add(new ConfigurationLink(currentPartId,
							                                 cad,
							                                 currentPart,
							                                 currentPartCad));
						}
					}

					trw.WriteMessage("after filling up the list to return");
				}

				trw.WriteMessage("end");
			}

			return result;
		}

		////////////////////////////////////////////////////////////////////////////////
		private void BuildResolutionFilter(Innovator inn,
		                                   string resolution,
		                                   out string result)
		{
			string conditionResult = null;

			// Looks up the named Filter Condition Set. Its condition_set_string holds the options
			// joined by '+'.
			Item conditionDescriptor = inn.newItem("Filter Condition Set",
			                                       "get");
			conditionDescriptor.setProperty("condition_set_name",
			                                resolution);

			conditionDescriptor = conditionDescriptor.apply();

			Util.RequireItem(conditionDescriptor);

			conditionResult = conditionDescriptor.getProperty("condition_set_string");

			// This error is raised outside the try block, so it is not wrapped.
			if (conditionResult == null)
			{
				throw new PwbException("Filter condition for '{0}' could not be found.",
				                       resolution);
			}

			try
			{
				// split up the resolution
				string[] simpleRes_l = conditionResult.Split('+');

				if (simpleRes_l.Length == 0)
				{
					result = string.Empty;
					return;
				}

				// The terms are ORed inside one pair of parentheses, so callers can AND or NOT the
				// whole filter as a single expression.
				result = @"(";

				for (int i = 0; i < simpleRes_l.Length; i++)
				{
					// A term starting with '#' is a number matched against an option range. For
					// example, #5 gives (eff.[BOM_EFF_TYPE] = 'option range' AND (5 BETWEEN
					// eff.[RANGE_FROM] AND eff.[RANGE_TO])).
					if (simpleRes_l[i].StartsWith("#"))
					{
						int value;
						if (Int32.TryParse(simpleRes_l[i].Substring(1),
						                   out value))
						{
							result += string.Format(@"(eff.[BOM_EFF_TYPE] = 'option range' AND ({0} BETWEEN eff.[RANGE_FROM] AND eff.[RANGE_TO]))",
							                        value);
						}
						else
						{
							// A value after '#' that is not an integer aborts the build, and the
							// catch below wraps the error with the set name and the string.
							throw new PwbException("Invalid option range parameter '{0}' in '{1}' = '{2}'",
							                       simpleRes_l[i],
							                       resolution,
							                       conditionResult);
						}
					}
					else
					{
						// Any other term is an option name, compared exactly. For example, Red+#5
						// becomes ((...'option' AND eff.[BOM_EFF_OPTION] = 'Red') OR (...'option
						// range' AND (5 BETWEEN ...))).
						result += string.Format(@"(eff.[BOM_EFF_TYPE] = 'option' AND eff.[BOM_EFF_OPTION] = '{0}')",
						                        EscapeSqlValue(simpleRes_l[i]));
					}

					if (i + 1 < simpleRes_l.Length)
					{
						result += " OR ";
					}
				}

				result += ")";
			}
			catch (System.Exception ex)
			{
				// Every failure while building, including the one above, is rethrown as a single
				// PwbException that carries the original as its inner exception.
				throw new PwbException(string.Format("Erroneous filter condition '{0}'='{1}'.",
				                                     resolution,
				                                     conditionResult),
				                       ex);
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expands the BOM of the given parts left to right, filtered by the resolution
		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandLeftToRightVariantPartCad(Innovator inn,
		                                            IList<string> parts,
		                                            string bomInstanceTableProperties,
		                                            string bomTableProperties,
		                                            string alternateLeg,
		                                            string resolution)
		{
			Log("ExpandUtil.LeftToRightExpandVariantPartCadRelations -> resolution:'" + resolution + "'");
			// write the parts as SQL list
			string inList = ToSqlInList(parts);

			// write the resolution as filter
			string resolutionFilter;
			// Throws through BuildResolutionFilter when the condition set is missing or malformed,
			// before any SQL runs.
			BuildResolutionFilter(inn,
			                      resolution,
			                      out resolutionFilter);

			// create the query to be executed
			string queryToBeExecuted = @" 
  SELECT bom.[ID], bom.[RELATED_ID] 
  FROM innovator.[PART_BOM] bom 
  WHERE bom.[SOURCE_ID] IN " + inList + @" 
  AND NOT EXISTS (SELECT seff.[SOURCE_ID] FROM innovator.[SINGLE_EFFECTIVITY] seff WHERE seff.[SOURCE_ID] = bom.[ID])
  AND NOT EXISTS (SELECT exeff.[SOURCE_ID] FROM innovator.[EXPRESSION_EFFECTIVITY] exeff WHERE exeff.[SOURCE_ID] = bom.[ID])
  GROUP BY bom.[ID], bom.[RELATED_ID] 
UNION 
  SELECT bom.[ID], bom.[RELATED_ID] 
  FROM 
    innovator.[PART_BOM] bom 
    INNER JOIN innovator.[SINGLE_EFFECTIVITY] seff ON seff.[SOURCE_ID] = bom.[ID] 
    INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = seff.[RELATED_ID] 
  WHERE bom.[SOURCE_ID] IN " + inList + @" AND " + resolutionFilter + @" 
  GROUP BY bom.[ID], bom.[RELATED_ID] 
UNION 
  ( 
    SELECT bom.[ID], bom.[RELATED_ID] 
    FROM 
      innovator.[PART_BOM] bom 
      INNER JOIN innovator.[EXPRESSION_EFFECTIVITY] exeff ON exeff.[SOURCE_ID] = bom.[ID] 
      INNER JOIN innovator.[BOM_EFFECTIVITY_OPERATOR] effop ON effop.[ID] = exeff.[RELATED_ID] 
    WHERE 
	  bom.[SOURCE_ID] IN " + inList + @"
      AND effop.[ID] IN
      (
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        GROUP BY op.[ID] 
      EXCEPT
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        WHERE NOT " + resolutionFilter + @" 
        GROUP BY op.[ID] 
      )
    GROUP BY bom.[ID], bom.[RELATED_ID] 
  ) ";

			// Three branches, deduplicated by UNION. The first takes BOM rows of the given parents
			// with no effectivity at all. The second takes rows whose single effectivity satisfies
			// the filter. The third takes rows whose expression operator has every operand
			// effectivity satisfying the filter: all operators minus those with a failing operand,
			// so operators with no operands never qualify. Returns each BOM row's ID and its child
			// RELATED_ID.
			return inn.applySQL(queryToBeExecuted);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expands the BOM of the given parts right to left, filtered by the resolution
		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandRightToLeftVariantPartCad(Innovator inn,
		                                            IList<string> parts,
		                                            string bomInstanceTableProperties,
		                                            string bomTableProperties,
		                                            string alternateLeg,
		                                            string resolution)
		{
			// write the parts as SQL list
			string inList = ToSqlInList(parts);

			// write the resolution as filter
			string resolutionFilter;
			// Same filter build as the left-to-right variant. Here the resolution is logged only
			// after the build succeeds.
			BuildResolutionFilter(inn,
			                      resolution,
			                      out resolutionFilter);

			Log("ExpandUtil.RightToLeftExpandVariantPartCadRelations -> resolution:'" + resolution + "'");

			// create the query to be executed
			string queryToBeExecuted = @" 
  SELECT bom.[ID], bom.[SOURCE_ID] 
  FROM innovator.[PART_BOM] bom 
  WHERE bom.[RELATED_ID] IN " + inList + @" 
  AND NOT EXISTS (SELECT seff.[SOURCE_ID] FROM innovator.[SINGLE_EFFECTIVITY] seff WHERE seff.[SOURCE_ID] = bom.[ID])
  AND NOT EXISTS (SELECT exeff.[SOURCE_ID] FROM innovator.[EXPRESSION_EFFECTIVITY] exeff WHERE exeff.[SOURCE_ID] = bom.[ID])
  GROUP BY bom.[ID], bom.[SOURCE_ID] 
UNION 
  SELECT bom.[ID], bom.[SOURCE_ID] 
  FROM 
    innovator.[PART_BOM] bom 
    INNER JOIN innovator.[SINGLE_EFFECTIVITY] seff ON seff.[SOURCE_ID] = bom.[ID] 
    INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = seff.[RELATED_ID] 
  WHERE bom.[RELATED_ID] IN " + inList + @" AND " + resolutionFilter + @" 
  GROUP BY bom.[ID], bom.[SOURCE_ID] 
UNION 
  ( 
    SELECT bom.[ID], bom.[SOURCE_ID] 
    FROM 
      innovator.[PART_BOM] bom 
      INNER JOIN innovator.[EXPRESSION_EFFECTIVITY] exeff ON exeff.[SOURCE_ID] = bom.[ID] 
      INNER JOIN innovator.[BOM_EFFECTIVITY_OPERATOR] effop ON effop.[ID] = exeff.[RELATED_ID] 
    WHERE 
	  bom.[RELATED_ID] IN " + inList + @"
      AND effop.[ID] IN
      (
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        GROUP BY op.[ID] 
      EXCEPT
	    SELECT op.[ID] 
	    FROM
          innovator.[BOM_EFFECTIVITY_OPERATOR] op 
          INNER JOIN innovator.[BOM_EFFECTIVITY_OPERAND] effopd ON effopd.[SOURCE_ID] = op.[ID] 
          INNER JOIN innovator.[BOM_EFFECTIVITY] eff ON eff.ID = effopd.[RELATED_ID] 
        WHERE NOT " + resolutionFilter + @" 
        GROUP BY op.[ID] 
      )
    GROUP BY bom.[ID], bom.[SOURCE_ID] 
  ) ";

			// Mirror of the left-to-right query. Rows are matched on RELATED_ID, so the given ids
			// are children, and each row returns the BOM ID with its parent SOURCE_ID.
			return inn.applySQL(queryToBeExecuted);
		}

		////////////////////////////////////////////////////////////////////////////////
		// Call this method to expand the given structure using alternate
		// query language based expand method
		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandCadOrPartRelations(Innovator inn,
		                                     string inputIdList,
		                                     string rootNodeType,
		                                     string alternateLeg,
		                                     string legClassification,
		                                     string resolution,
		                                     IDictionary<string,
		                                                 string
		                                     >      typeToNumberedTypeMap)
		{
			// Stays null for any root type other than CAD or Part.
			Item ret_l = null;

			// call CAD based resolved expand
			if (rootNodeType == "CAD")
			{
				string cad;
				// A missing key leaves the variable null, and string.Format then writes it as an
				// empty select value in the request.
				typeToNumberedTypeMap.TryGetValue("CAD",
				                                  out cad);

				string bomRelationship;
				// The leg's own name is the key for its select list.
				typeToNumberedTypeMap.TryGetValue(alternateLeg,
				                                  out bomRelationship);

				// this is the Instance Relationship of CAD
				string cadInstance;
				typeToNumberedTypeMap.TryGetValue("CAD Instance",
				                                  out cadInstance);

				// The map values serve as the select lists for each type, and inputIdList becomes
				// the root item's id.
				ret_l = ExpandCadStructureLeftToRight(inn,
				                                      inputIdList,
				                                      alternateLeg,
				                                      legClassification,
				                                      cad,
				                                      bomRelationship,
				                                      cadInstance,
				                                      resolution);
			} // call Part based resolved expand
			else if (rootNodeType == "Part")
			{
				// the Part itself
				string part;
				typeToNumberedTypeMap.TryGetValue("Part",
				                                  out part);

				// this is the BOM Relationship of Parts
				string partBom;
				typeToNumberedTypeMap.TryGetValue("Part BOM",
				                                  out partBom);

				// this is the Instance Relationship of Parts
				string bomInstance;
				typeToNumberedTypeMap.TryGetValue("BOM Instance",
				                                  out bomInstance);

				// this is the 3D expansion relationship Of Parts
				string partCad;
				typeToNumberedTypeMap.TryGetValue("Part CAD",
				                                  out partCad);

				// this is a 3D representation of a Part
				string cad;
				typeToNumberedTypeMap.TryGetValue("CAD",
				                                  out cad);

				// Part mode builds its request from the map values and the id alone.
				ret_l = ExpandPartStructureLeftToRight(inn,
				                                       inputIdList,
				                                       part,
				                                       partBom,
				                                       bomInstance,
				                                       partCad,
				                                       cad);
			}

			return ret_l;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expands a CAD structure left to right
		////////////////////////////////////////////////////////////////////////////////
		private Item ExpandCadStructureLeftToRight(Innovator inn,
		                                           string cadId,
		                                           string alternateLeg,
		                                           string legClassification,
		                                           string cadTableProperties,
		                                           string bomTableProperties,
		                                           string bomInstanceTableProperties,
		                                           string resolution)
		{
			string amlRequest = null;

			// Without a leg classification, a plain repeat-config request is sent with the given
			// resolution and the leg type as the repeated relationship.
			if (string.IsNullOrEmpty(legClassification))
			{
				amlRequest = string.Format(@"
<AML>
 <Item type='CAD' id='{0}' action='GetItemRepeatConfig' select='{1}' resolution ='{2}'>
  <Relationships>
   <Item type='{5}' action='get' select='{3}' repeatProp='related_id' repeatTimes='0'>
    <Relationships>
     <Item type='CAD Instance' action='get' select='{4}'>
     </Item>
    </Relationships>
   </Item>
  </Relationships>
 </Item>
</AML>
",
				                           cadId,
				                           cadTableProperties,
				                           resolution,
				                           bomTableProperties,
				                           bomInstanceTableProperties,
				                           alternateLeg);
			}
			else
			{
				// These are the outer ({8}) and inner ({7}) actions. Both can change only when
				// session info is present.
				string actionAlias = "GetItemRepeatConfig";
				string defaultActionAlias = "PE_GetResolvedStructure";
				if (sessionInfo != null)
				{
					// choose the expand method
					if (sessionInfo.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.Three)
					{
						// Level Three gives both actions the same name.
						actionAlias = defaultActionAlias = "PWBPE_GetResolvedStructure";
					}

					// override the action if needed!
					string overridingActionName = sessionInfo.GetExpandCadStrucAction();

					// Util.IsNullOrEmpty returning false for the override name is the condition
					// under which the outer action is replaced and the switch is traced.
					if (!Util.IsNullOrEmpty(overridingActionName))
					{
						sessionInfo.GetTempFileWriter().WriteLine("PdmTree.ExpandCadStructureRelationLeftToRight -> overriding action ('" +
						                                          actionAlias + "' -> '" + overridingActionName + "')",
						                                          true);
						// The override replaces only the outer action. The inner repeated
						// relationship keeps defaultActionAlias.
						actionAlias = overridingActionName;
					}
				}
				
				// Compared with the plain request, this one filters the leg by classification and
				// fetches the related CAD with the CAD select list.
				amlRequest = string.Format(@"
<AML>
	<Item type='CAD' id='{0}' action='{8}' select='{1}' resolution ='{2}'>
	<Relationships>
	<Item type='{5}' action='{7}' select='{3}' repeatProp='related_id' repeatTimes='0'>
		<classification condition='eq'>{6}</classification>
		<related_id select='{1}'>
			<Item type='CAD' action='get'></Item>
		</related_id>
		<Relationships>
			<Item type='CAD Instance' action='get' select='{4}'>
			</Item>
		</Relationships>
	</Item>
	</Relationships>
	</Item>
</AML>
",
				                           cadId,
				                           cadTableProperties,
				                           resolution,
				                           bomTableProperties,
				                           bomInstanceTableProperties,
				                           alternateLeg,
				                           legClassification,
				                           defaultActionAlias,
				                           actionAlias);
			}

			// Errors are not checked here; the caller receives the applied result unchanged.
			Item ret_l = inn.applyAML(amlRequest);

			return ret_l;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Expands a Part structure left to right
		////////////////////////////////////////////////////////////////////////////////
		private Item ExpandPartStructureLeftToRight(Innovator inn,
		                                            string partId,
		                                            string partTableProperties,
		                                            string bomTableProperties,
		                                            string bomInstanceTableProperties,
		                                            string partCadProperties,
		                                            string cadTableProperties)
		{
			// A single request loads the Part, its BOM repeated through related_id with BOM
			// Instance children, and its Part CAD links with the related CAD, each with its own
			// select list.
			string amlRequest = string.Format(@"
<AML>
 <Item type='Part' id='{0}' action='GetItemRepeatConfig' select='{1}'>
  <Relationships>
   <Item type='Part BOM' select='{2}' repeatProp='related_id' repeatTimes='0'>
    <Relationships>
     <Item type='BOM Instance' action='get' select='{3}'>
     </Item>
    </Relationships>
   </Item>
   <Item type='Part CAD' select='{4}'>
    <related_id>
     <Item type='CAD' action='get' select='{5}'>
     </Item>
    </related_id>
   </Item>
  </Relationships>
 </Item>
</AML>
",
			                                  partId,
			                                  partTableProperties,
			                                  bomTableProperties,
			                                  bomInstanceTableProperties,
			                                  partCadProperties,
			                                  cadTableProperties);

			Item ret_l = inn.applyAML(amlRequest);

			return ret_l;
		}

		////////////////////////////////////////////////////////////////////////////////
		public void SplitExpandResult(Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> inputObjs,
		                              Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> inputRels,
		                              out List<PdmObject2> outputObjs,
		                              out List<PdmRelation> outputRels)
		{
			outputObjs = new List<PdmObject2>();
			outputRels = new List<PdmRelation>();

			// sessionInfo must be set, because it supplies the writer and environment for every
			// new node.
			TempFileWriter w = sessionInfo.GetTempFileWriter();

			// helper Id->Activity dictionary for faster activity search by Id
			Dictionary<string,
			           PdmObject2> idToActivityMap = new Dictionary<string,
			                                                        PdmObject2>();

			// loop through the Objs
			foreach (var currentInObj in inputObjs)
			{
				Item elem = currentInObj.Value.GetItem();
				// Nodes are keyed by item id. A repeated id makes Add throw.
				idToActivityMap.Add(elem.getID(),
				                    new PdmObject2(sessionInfo.GetEnvironmentAttributeValues(),
				                                   sessionInfo,
				                                   ref elem,
				                                   ref w));
			}

			// loop through the Rels
			foreach (var currentInRel in inputRels)
			{
				var   relElem  = currentInRel.Value.RelItem;
				// Both ends must be among inputObjs, otherwise the indexer throws
				// KeyNotFoundException.
				PdmObject2 leftAct = idToActivityMap[currentInRel.Value.LeftObjItem.getID()];
				PdmObject2 rightAct = idToActivityMap[currentInRel.Value.RightObjItem.getID()];

				// Relations point at the shared PdmObject2 wrappers, so objects and relations in
				// the output reference the same instances.
				outputRels.Add(new PdmRelation(sessionInfo.GetEnvironmentAttributeValues(),
				                               sessionInfo,
				                               leftAct,
				                               relElem,
				                               rightAct,
				                               true,
				                               ref w));
			}

			// prepare the output
			foreach (var currentInObj in idToActivityMap)
			{
				outputObjs.Add(currentInObj.Value);
			}
		}

		////////////////////////////////////////////////////////////////////////////////
		public Item ExpandPartCadRelation(string inputId,
		                                  string inputType,
		                                  string relationshipNameToQuery,
		                                  bool isLeftToRight)
		{
			Item result;
			// Left to right reuses the SQL part CAD expand for this single id.
			if (isLeftToRight)
			{
				List<string> localInputId_l = new List<string>();
				localInputId_l.Add(inputId);

				result = GetPartCadRelations(sessionInfo.GetEnvironmentAttributeValues(),
				                             localInputId_l);
			}
			else
			{
				// Right to left asks the server action PE_GetRelatedParts for relationships of the
				// given type whose source is a Part.
				string queryStr = "<AML><Item type='" + inputType + "' id='" + inputId + "' action='PE_GetRelatedParts' resolution='Standard' ><Relationships><Item type='" + relationshipNameToQuery + "'><source_id><Item type='Part' /></source_id></Item></Relationships></Item></AML>";

				// execute the query
				try
				{
					sessionInfo.Log("ExpandUtil.ExpandPartCadRelation -> AMLRequest:",
					                       1);
					sessionInfo.Log(queryStr,
					                       1);

					// get the results
					result = sessionInfo.GetEnvironmentAttributeValues().applyAML(queryStr);
					// Error code 0 means nothing was found, and the method returns null.
					if (result.isError() && result.getErrorCode() == "0")
					{
						return null;
					}

					// retrieve the config Id
					Item sourceItem = sessionInfo.GetEnvironmentAttributeValues().getItemById(inputType,
					                                                                          inputId);

					// Keeps only the nested relationship items of the response.
					result = result.getItemsByXPath("//Item/Relationships/Item");

					string sourceConfigIdValue = sourceItem.getProperty("config_id");
					sessionInfo.Log("ExpandUtil.ExpandPartCadRelation -> IsLeftToRight:'" +
					                       isLeftToRight.ToString() + "' -> SourceId:'" + inputId +
					                       "', SourceType:'" + inputType + "', SourceConfigIdValue:'" + sourceConfigIdValue + "'",
					                       1);

					// create a new result item
					Item resultAsItem = sessionInfo.GetEnvironmentAttributeValues().newItem();
					// Starts from an item with no node, so that only the relationships appended
					// below end up in it.
					resultAsItem.node = null;

					foreach (var currentRelItem in Util.ToItemArray(result))
					{
						// get the lazy instantiated object
						Item currentRelatedObjectItem = currentRelItem.getPropertyItem("related_id");
						if (currentRelatedObjectItem != null)
						{
							// The related item is fetched again with a get so that its config_id
							// can be read.
							currentRelatedObjectItem = currentRelatedObjectItem.apply("get");
							var currentRelatedObjectConfigIdValue = currentRelatedObjectItem.getProperty("config_id");

							sessionInfo.Log("ExpandUtil.ExpandPartCadRelation -> CurrentId:'" + currentRelatedObjectItem.getID() +
							                       "', CurrentRelatedObjectItemConfigId:'" + currentRelatedObjectConfigIdValue + "'",
							                       1);

							// Only relationships whose related item shares the source item's
							// config_id are kept.
							if (currentRelatedObjectConfigIdValue == sourceConfigIdValue)
							{
								resultAsItem.appendItem(currentRelItem);
							}
						}
					}

					result = resultAsItem;
				}
				catch (System.Exception ex)
				{
					sessionInfo.GetTempFileWriter().WriteLine("ExpandUtil.ExpandPartCadRelation -> Exception: '{0}'", ex.Message);
					sessionInfo.GetTempFileWriter().WriteLine("ExpandUtil.ExpandPartCadRelation -> Stack Trace: {0}", ex.StackTrace);
					// Any exception is logged to the temp file writer, and the method returns
					// null.
					return null;
				}
			}

			// in case of empty query result
			if (result == null)
			{
				// Both paths end here. Null and error results are logged and returned as null, so
				// callers see null both for no result and for failure.
				sessionInfo.Log("ExpandUtil.ExpandPartCadRelation -> no result!",
				                       1);
				return null;
			}

			if (result.isError())
			{
				sessionInfo.Log("ExpandUtil.ExpandPartCadRelation -> result: '" + result.getErrorString() +
				                       "'/'" + result.getErrorDetail() + "'",
				                       1);
				return null;
			}

			return result;
		}

		////////////////////////////////////////////////////////////////////////////////
		// Class storing the information about relations to be expanded
		////////////////////////////////////////////////////////////////////////////////
		private class SourceKey
		{
			/// <summary>
			/// Describes one batched get in GetRelationsBySource: relationships of ItemType whose
			/// source_id is SourceId.
			/// </summary>
			public string SourceId;
			public string ItemType;
		}
	}
}

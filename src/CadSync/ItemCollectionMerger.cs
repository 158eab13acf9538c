/*
 * Gathers PDM relations by expanding an object's tree through PdmTreeExpander, then compares them
 * with a reference object or with stored version data and marks each relation whose item differs
 * with the id it supersedes. FetchCombinedItems is the shared step: it runs a part-structure
 * expansion and a part-to-CAD-document expansion on one expander and joins both lists.
 * FindChangedItems and FindClassificationMismatches build on it. MergeClassifiedItems separately
 * decides, per part number and classification, which object goes into the caller's result
 * dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using Mappings;
using PdmActions;
using PwbArasCommon;

namespace CadSync
{
	/// <summary>
	/// Collects related items of PDM objects and merges or redirects them to the matching revisions.
	/// </summary>
	internal class ItemCollectionMerger
	{
		/// <summary>
		/// Expands one relation class from the root object with empty-result reporting switched
		/// off; when Expand returns false the caller gets an empty collection rather than null, so
		/// the result can be iterated without a check.
		/// </summary>
		public ICollection<PdmRelation> FetchAndSyncItems(Innovator innovator, PdmSessionInfo sessionInfo, XmlDocument xmlDom, TempFileWriter logger, PdmObject2 rootObject, string relationClass, string expandFilter, bool followForward, string targetClass)
		{
			PdmTreeExpander expander = new PdmTreeExpander(innovator, sessionInfo, rootObject, ref logger);
			expander.SetReportEmptyResults(false);
			string selectAttributes = "";
			string message = "";
			if (expander.Expand(relationClass, expandFilter, followForward, targetClass, selectAttributes, ref message, true))
			{
				return expander.GetRelations();
			}
			return new Dictionary<string, PdmRelation>().Values;
		}

		/// <summary>
		/// Expands the session's BOM part-structure relation forward, limited to the session's PDM
		/// part class, with the expander's default settings.
		/// </summary>
		protected ICollection<PdmRelation> FetchItemsByKeyedName(PdmTreeExpander expander, PdmSessionInfo sessionInfo)
		{
			expander.SetReportEmptyResults(false);
			string message = "";
			string relationClass = sessionInfo.GetBomPartStructMainClass();
			bool followForward = true;
			string targetClass = sessionInfo.GetPdmPartClass();
			expander.ExpandWithDefaults(relationClass, followForward, targetClass, ref message);
			return expander.GetRelations();
		}

		/// <summary>
		/// Expands the session's part-to-CAD-document relation forward with no target class
		/// restriction.
		/// </summary>
		public ICollection<PdmRelation> FetchAllItems(PdmTreeExpander expander, PdmSessionInfo sessionInfo)
		{
			expander.SetReportEmptyResults(false);
			string message = "";
			string relationClass = sessionInfo.GetPartToCadDocRelation();
			bool followForward = true;
			string targetClass = "";
			expander.ExpandWithDefaults(relationClass, followForward, targetClass, ref message);
			return expander.GetRelations();
		}

		/// <summary>
		/// Same relation as FetchAllItems, but followed backward.
		/// </summary>
		public ICollection<PdmRelation> FetchItemsWithoutFlag(PdmTreeExpander expander, PdmSessionInfo sessionInfo)
		{
			expander.SetReportEmptyResults(false);
			string message = "";
			string relationClass = sessionInfo.GetPartToCadDocRelation();
			bool followForward = false;
			string targetClass = "";
			expander.ExpandWithDefaults(relationClass, followForward, targetClass, ref message);
			return expander.GetRelations();
		}

		/// <summary>
		/// Duplicates across the two lists are kept.
		/// </summary>
		public ICollection<PdmRelation> FetchCombinedItems(PdmTreeExpander expander, PdmSessionInfo sessionInfo)
		{
			ICollection<PdmRelation> combined = new List<PdmRelation>();
			ICollection<PdmRelation> partRelations = FetchItemsByKeyedName(expander, sessionInfo);
			// ClearCaches runs on the shared expander after the part relations are read and before
			// the document expansion, so these three calls must stay in this order.
			expander.ClearCaches();
			ICollection<PdmRelation> documentRelations = FetchAllItems(expander, sessionInfo);
			foreach (PdmRelation relation in partRelations)
			{
				combined.Add(relation);
			}
			foreach (PdmRelation relation in documentRelations)
			{
				combined.Add(relation);
			}
			return combined;
		}

		/// <summary>
		/// Matches current and reference relations by the target id taken from the item that Lock
		/// returns, then compares the relations' own item ids; targets missing from the reference
		/// tree are skipped. Example: reference relation R1 and current relation C1 both reach
		/// target T with different ids, so C1 is marked as superseding R1 and returned.
		/// </summary>
		public ICollection<PdmRelation> FindChangedItems(Innovator innovator, PdmSessionInfo sessionInfo, ref XmlDocument xmlDom, ref TempFileWriter logger, PdmObject2 referenceObject, PdmObject2 currentObject)
		{
			ICollection<PdmRelation> changed = new List<PdmRelation>();
			PdmTreeExpander referenceExpander = new PdmTreeExpander(innovator, sessionInfo, referenceObject, ref logger);
			ICollection<PdmRelation> referenceRelations = FetchCombinedItems(referenceExpander, sessionInfo);
			PdmTreeExpander currentExpander = new PdmTreeExpander(innovator, sessionInfo, currentObject, ref logger);
			ICollection<PdmRelation> currentRelations = FetchCombinedItems(currentExpander, sessionInfo);

			IDictionary<string, PdmRelation> referenceByTarget = new Dictionary<string, PdmRelation>();
			foreach (PdmRelation relation in referenceRelations)
			{
				// Dictionary.Add throws if two reference relations point at the same target id, so the
				// reference tree must not reach one target twice.
				referenceByTarget.Add(((PdmNodeBase)relation.Lock()).CurrentItem().getID(), relation);
			}

			foreach (PdmRelation relation in currentRelations)
			{
				((PdmNodeBase)relation).Lock();
				string targetId = ((PdmNodeBase)relation.Lock()).CurrentItem().getID();
				if (referenceByTarget.ContainsKey(targetId))
				{
					string currentId = ((PdmNodeBase)relation).CurrentItem().getID();
					string referenceId = ((PdmNodeBase)referenceByTarget[targetId]).CurrentItem().getID();
					if (referenceId != currentId)
					{
						((PdmNodeBase)relation).SetSupersedes(referenceId);
						changed.Add(relation);
					}
				}
			}
			return changed;
		}

		/// <summary>
		/// Same comparison as FindChangedItems, but the expected relation id comes from
		/// versionInfo.FindRightRelation for the target; a null result leaves the current relation
		/// untouched.
		/// </summary>
		public ICollection<PdmRelation> FindClassificationMismatches(Innovator innovator, PdmSessionInfo sessionInfo, ref XmlDocument xmlDom, ref TempFileWriter logger, VersionedItemInfo versionInfo, PdmObject2 currentObject)
		{
			ICollection<PdmRelation> changed = new List<PdmRelation>();
			PdmTreeExpander expander = new PdmTreeExpander(innovator, sessionInfo, currentObject, ref logger);
			foreach (PdmRelation relation in FetchCombinedItems(expander, sessionInfo))
			{
				((PdmNodeBase)relation).Lock();
				string targetId = ((PdmNodeBase)relation.Lock()).CurrentItem().getID();
				RelationshipData rightRelation = versionInfo.FindRightRelation(targetId);
				if (rightRelation != null)
				{
					string currentId = ((PdmNodeBase)relation).CurrentItem().getID();
					string expectedId = rightRelation.ObjectId;
					if (expectedId != currentId)
					{
						((PdmNodeBase)relation).SetSupersedes(expectedId);
						changed.Add(relation);
					}
				}
			}
			return changed;
		}

		/// <summary>
		/// The key is the part number attribute concatenated with the classification. A fetched
		/// item with that key replaces any object with a different id; otherwise, among objects
		/// sharing a key, the higher generation wins. Remove on a missing key does nothing, so each
		/// Remove then Add acts as set-or-replace on result.
		/// </summary>
		public void MergeClassifiedItems(Innovator innovator, PdmSessionInfo sessionInfo, ICollection<PdmObject2> objects, string itemType, HashSet<string> ids, ref IDictionary<string, PdmObject2> result, ref TempFileWriter logger)
		{
			string numberAttribute = sessionInfo.GetFilePartNumberAttr();
			string classificationAttribute = "classification";
			IDictionary<string, PdmObject2> newestByKey = new Dictionary<string, PdmObject2>(objects.Count * 2);
			IDictionary<string, PdmObject2> fetchedByKey = new Dictionary<string, PdmObject2>(ids.Count * 2);

			// With no ids the query is skipped and only the generation comparison applies.
			if (ids.Count >= 1)
			{
				HashSet<string> selectAttributes = new HashSet<string>();
				bool found = false;
				sessionInfo.GetPdmAttributes(itemType, true, out found, ref selectAttributes, false);
				ItemQueryService queryService = new ItemQueryService(innovator, sessionInfo, logger);
				foreach (Item fetched in queryService.GetItemsFromIdsWithSelect(itemType, ids.ToList(), selectAttributes.ToList()))
				{
					Item item = fetched;
					PdmObject2 pdmObject = new PdmObject2(innovator, sessionInfo, ref item, ref logger);
					string number = item.getProperty(numberAttribute);
					string classification = item.getProperty(classificationAttribute);
					// The first fetched item for a key wins; later ones are ignored.
					if (!fetchedByKey.ContainsKey(number + classification))
					{
						fetchedByKey.Add(number + classification, pdmObject);
					}
				}
			}

			foreach (PdmObject2 pdmObject in objects)
			{
				string number = ((PdmNodeBase)pdmObject).CurrentItem().getProperty(numberAttribute);
				string classification = ((PdmNodeBase)pdmObject).CurrentItem().getProperty(classificationAttribute);
				string key = number + classification;
				PdmObject2 other = null;
				if (fetchedByKey.TryGetValue(key, out other))
				{
					if (((PdmNodeBase)pdmObject).CurrentItem().getID() != ((PdmNodeBase)other).CurrentItem().getID())
					{
						result.Remove(key);
						result.Add(key, other);
					}
				}
				else if (newestByKey.TryGetValue(key, out other))
				{
					// uint.Parse throws if the generation property is missing or not a
					// non-negative whole number.
					uint generation = uint.Parse(((PdmNodeBase)pdmObject).CurrentItem().getProperty("generation"));
					uint otherGeneration = uint.Parse(((PdmNodeBase)other).CurrentItem().getProperty("generation"));
					// Example: A with generation 2 is seen first and stored in newestByKey; B with
					// generation 3 then replaces A there and in result. Had B been generation 1, A
					// would go into result; equal generations change nothing.
					if (generation > otherGeneration)
					{
						newestByKey.Remove(key);
						newestByKey.Add(key, pdmObject);
						result.Remove(key);
						result.Add(key, pdmObject);
					}
					else if (otherGeneration > generation)
					{
						result.Remove(key);
						result.Add(key, other);
					}
				}
				else
				{
					// The first object for a key is only recorded here and enters result only if a
					// later object with the same key has a different generation.
					newestByKey.Add(key, pdmObject);
				}
			}
		}
	}
}

/*
 * Expands requested parts to their CAD documents with one database call per item.
 * ReadRequestedSourceIds looks up each requested part separately by class and ID, keeps only those
 * that exist, records their BOM child instance names, and throws when none exist.
 * GetFilteredCadDocsForParts fetches the Part CAD relations for all part IDs in one query and
 * loads each relation's Part CAD, Part and CAD items by ID. It passes each set of three to the
 * ProcessResult delegate and maps each CAD ID to the instance names recorded for its part.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	internal class GetFilteredModelsExpandLvlOneAdapter : AbstractFilteredModelExpand
	{
		public GetFilteredModelsExpandLvlOneAdapter(Innovator InnovatorObj, PwbServerAddin.Base.ArasUtil ArasUtilObj, TempFileWriter Log)
			: base(InnovatorObj, ArasUtilObj, Log)
		{
		}

		public override List<string> ReadRequestedSourceIds(IList<XmlElement> SourceObjectXmlElements, ref IDictionary<string, string> InstanceNamesToRemoveDict)
		{
			List<string> sourceObjectIds = new List<string>();
			foreach (XmlElement oneObjectXmlElement in SourceObjectXmlElements)
			{
				string partId = null;
				string partClass = null;
				GetSourceObjectInfoFromRequest(oneObjectXmlElement, ref partId, ref partClass);

				// One lookup per requested element; a missing part is only logged, so later
				// elements are still processed.
				Item partItem = _InnovatorObj.getItemById(partClass, partId);
				if (partItem != null)
				{
					sourceObjectIds.Add(partId);

					if (InstanceNamesToRemoveDict != null)
					{
						string instanceNamesToRemove = GetBomChildInstanceNames(oneObjectXmlElement);
						if (instanceNamesToRemove != null && instanceNamesToRemove.Length > 0)
						{
							// Dictionary.Add throws if the same part ID appears twice with
							// instance names, so such duplicates in the request end the whole
							// read.
							InstanceNamesToRemoveDict.Add(partId, instanceNamesToRemove);
						}
					}
				}
				else
				{
					_Log.WriteLine("GetFilteredModelsForParts.PerformAction -> " + partClass +
						" with ID " + partId + " does not exist.");
				}
			}
			// An empty result is an error here: three requested IDs of which none exist throw,
			// while one existing ID returns a one-element list.
			if (sourceObjectIds.Count == 0)
			{
				throw new PwbException("Object to be loaded does not exist.");
			}
			return sourceObjectIds;
		}

		public override IDictionary<string, PdmObject> GetFilteredCadDocsForParts(List<string> PartIds, bool IgnoreRepType,
			HashSet<string> SelectedRepTypes, ProcessResultItems ProcessResult,
			IDictionary<string, string> InstanceNamesToRemoveDict,
			out IDictionary<string, string> InstanceNamesToRemoveForCadDict, out int FilteredCadItemsCount)
		{
			// The output dictionary exists only when the caller asked for instance-name tracking;
			// the null checks inside the loop rely on this.
			if (InstanceNamesToRemoveDict != null)
			{
				InstanceNamesToRemoveForCadDict = new Dictionary<string, string>();
			}
			else
			{
				InstanceNamesToRemoveForCadDict = null;
			}

			// Relationships are processed to get the parts' CAD documents
			IDictionary<string, PdmObject> ListOfNonBomCadObjToExpand = new Dictionary<string, PdmObject>();

			using (TimeTrace prof = new TimeTrace("PdmAction.GetFilteredCadDocsForParts", _PdmSessionInfoObj, true))
			{
				prof.Log("regular expand method start");

				PwbServerAddin.Base.ExpandUtil expandUtilObj = new PwbServerAddin.Base.ExpandUtil(_ArasUtilObj);
				Item partCadList = expandUtilObj.GetExpandPartCadRelations(_InnovatorObj, _PdmSessionInfoObj, PartIds, IgnoreRepType,
					SelectedRepTypes);

				_ArasUtilObj.CheckItem(partCadList);

				// A negative item count is reported as zero, and the loop condition below then
				// runs no iterations.
				FilteredCadItemsCount = partCadList.getItemCount() < 0 ? 0 : partCadList.getItemCount();

				for (int i = 0; i < partCadList.getItemCount(); ++i)
				{
					Item partCadItem = partCadList.getItemByIndex(i);

					// id of the specified drawing,
					// source_id of the associated part
					// expanded_id of the referenced part or drawing
					string partCadId = partCadItem.getProperty("id");
					string partId = partCadItem.getProperty("source_id");
					string expandedId = partCadItem.getProperty("expanded_id");

					// Each relation costs three further getItemById calls, so the time grows with
					// the number of relations; each CheckItem carries a message naming the item
					// type.
					Item partCadDocItem = _InnovatorObj.getItemById("Part CAD", partCadId);
					_ArasUtilObj.CheckItem(partCadDocItem, "Object of type 'Part CAD' does not exist.");

					Item partItem = _InnovatorObj.getItemById("Part", partId);
					_ArasUtilObj.CheckItem(partItem, "Object of type 'Part' does not exist.");

					Item cadDocItem = _InnovatorObj.getItemById("CAD", expandedId);
					_ArasUtilObj.CheckItem(cadDocItem, "Object of type 'CAD' does not exist.");

					ProcessResult(ref partItem, ref cadDocItem, ref partCadDocItem, ref ListOfNonBomCadObjToExpand);

					if (InstanceNamesToRemoveDict != null && InstanceNamesToRemoveForCadDict != null)
					{
						string instanceNamesToRemove = null;
						// The first relation for a CAD ID wins: if two parts reference the same
						// CAD, it keeps the instance names of whichever part comes first in
						// partCadList.
						if (InstanceNamesToRemoveDict.TryGetValue(partId, out instanceNamesToRemove)
							&& !InstanceNamesToRemoveForCadDict.ContainsKey(expandedId))
						{
							InstanceNamesToRemoveForCadDict.Add(expandedId, instanceNamesToRemove);
						}
					}
				}
				prof.Log("regular expand method end");
			}
			return ListOfNonBomCadObjToExpand;
		}
	}
}

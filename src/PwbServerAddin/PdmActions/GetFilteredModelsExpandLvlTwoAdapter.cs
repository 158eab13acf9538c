/*
 * Set-based version of the filtered expand. ReadRequestedSourceIds collects all requested IDs,
 * fetches them with one query against the BOM object type, returns the IDs found and logs the
 * missing ones without throwing, so it can return an empty list. GetFilteredCadDocsForParts gets
 * parts, Part CAD relations and CAD items already loaded through GetExpandPartCadRelationsWithCAD.
 * It splits the part list into batches when a maximum expand size is configured and can save
 * flexible item info for the CAD documents. It then passes each set of three to ProcessResult
 * while mapping CAD IDs to instance names.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using Aras.IOM;

using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	internal class GetFilteredModelsExpandLvlTwoAdapter : AbstractFilteredModelExpand
	{
		public GetFilteredModelsExpandLvlTwoAdapter(Innovator InnovatorObj, PwbServerAddin.Base.ArasUtil ArasUtilObj, TempFileWriter Log)
			: base(InnovatorObj, ArasUtilObj, Log)
		{
		}

		public override List<string> ReadRequestedSourceIds(IList<XmlElement> SourceObjectXmlElements, ref IDictionary<string, string> InstanceNamesToRemoveDict)
		{
			List<string> sourceObjectIds = new List<string>();

			// 1. putting the object IDs requested to an array
			HashSet<string> requestedIds = new HashSet<string>();
			foreach (XmlElement oneObjectXmlElement in SourceObjectXmlElements)
			{
				string partId = null;
				string partClass = null;
				GetSourceObjectInfoFromRequest(oneObjectXmlElement, ref partId, ref partClass);
				// Repeated IDs collapse in the set, so each is queried once; the set is later
				// reused to track which IDs were not returned.
				requestedIds.Add(partId);

				if (InstanceNamesToRemoveDict != null)
				{
					string instanceNamesToRemove = GetBomChildInstanceNames(oneObjectXmlElement);
					if (instanceNamesToRemove != null && instanceNamesToRemove.Length > 0)
					{
						// Dictionary.Add throws if a part ID repeats with instance names, even
						// though the ID set tolerates the repeat.
						InstanceNamesToRemoveDict.Add(partId, instanceNamesToRemove);
					}
				}
			}

			// 2. getting the items from the DB
			Item partList = _ArasUtilObj.GetItemsSetBasedById(_InnovatorObj, _PdmSessionInfoObj.GetArasBomObjectType(), requestedIds);
			_ArasUtilObj.CheckItem(partList);

			// 3. checking the result itemList if all required ids found
			for (int i = 0; i < partList.getItemCount(); ++i)
			{
				string idFound = partList.getItemByIndex(i).getID();
				// Removing each found ID leaves only the missing ones in requestedIds and keeps a
				// repeated result row from being added twice.
				if (requestedIds.Contains(idFound))
				{
					sourceObjectIds.Add(idFound);
					requestedIds.Remove(idFound);
				}
			}
			// Missing IDs are only logged: requesting A, B and C when only A and C exist returns A
			// and C and logs B.
			if (requestedIds.Count > 0)
			{
				string[] idNotFoundArray = new String[requestedIds.Count];
				requestedIds.CopyTo(idNotFoundArray);
				_Log.WriteLine("GetFilteredModelsForParts.PerformAction -> " + _PdmSessionInfoObj.GetArasBomObjectType() +
					" with IDs: " + _ArasUtilObj.StringJoin(",", idNotFoundArray) + " do not exist");
			}
			// The order of the returned IDs follows the database result, not the request.
			return sourceObjectIds;
		}

		public override IDictionary<string, PdmObject> GetFilteredCadDocsForParts(List<string> PartIds, bool IgnoreRepType,
			HashSet<string> SelectedRepTypes, ProcessResultItems ProcessResult,
			IDictionary<string, string> InstanceNamesToRemoveDict,
			out IDictionary<string, string> InstanceNamesToRemoveForCadDict, out int FilteredCadItemsCount)
		{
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
				prof.Log("performance expand method start");

				PwbServerAddin.Base.ExpandUtil expandUtilObj = new PwbServerAddin.Base.ExpandUtil(_ArasUtilObj);

				// Batching applies only when a positive maximum is set and the part count exceeds
				// it; zero or a negative value means one call for all parts.
				int expMax = _PdmSessionInfoObj.GetMaxPartCadExpandSize();
				bool applyLoop = expMax > 0 && PartIds.Count > expMax;

				IList<ExpandedModel> expandFnResult = null;

				if (!applyLoop)
				{
					expandFnResult = expandUtilObj.GetExpandPartCadRelationsWithCAD(
						_InnovatorObj, _PdmSessionInfoObj, PartIds, false, IgnoreRepType, SelectedRepTypes);
				}
				else
				{
					expandFnResult = new List<ExpandedModel>();
					_Log.WriteLine("PdmAction.GetFilteredCadDocsForParts -> PartIds.Count:'" +
						PartIds.Count +	"', MaxPartCadExpandSize:'" + expMax + "'");

					// Trace: 25 IDs with expMax 10 give ranges 0 to 10, 10 to 20 and 20 to 25, the
					// last batch taking the remaining 5; i advances by length at the end of each
					// pass.
					for (int i = 0; i < PartIds.Count;)
					{
						int remaining = PartIds.Count - i;
						int length = 0;
						if (remaining > expMax)
						{
							length = expMax;
						}
						else
						{
							length =  remaining;
						}

						_Log.WriteLine("PdmAction.GetFilteredCadDocsForParts -> processing part ID index '" +
							i + "' to '" + (i + length) + "'" );
						List<string> idsArg = PartIds.GetRange(i, length);
						IList<ExpandedModel> fn = expandUtilObj.GetExpandPartCadRelationsWithCAD(
							_InnovatorObj, _PdmSessionInfoObj, idsArg, false, IgnoreRepType, SelectedRepTypes);
						for (int n = 0; n < fn.Count; ++n)
						{
							expandFnResult.Add(fn[n]);
						}

						i += length;
					}
				}

				prof.Log("performance expand -> after _ExpandUtilObj.GetExpandPartCadRelationsWithCAD");

				// Flexible item info is gathered for all CAD documents in one call before any
				// ProcessResult runs; one PdmObject is built per expanded entry, so a CAD reached
				// through several parts appears more than once.
				if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
				{
					List<PdmObject> lpd = new List<PdmObject>();
					foreach (ExpandedModel em in expandFnResult)
					{
						Item docItem = em.Cad;
						PdmObject pd = new PdmObject(_InnovatorObj, _PdmSessionInfoObj, ref docItem, ref _Log);
						lpd.Add(pd);
					}
					_PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("GetFilteredModelsForParts", lpd);
				}

				// Counts expanded entries, so a CAD linked to several parts is counted once per
				// link.
				FilteredCadItemsCount = expandFnResult.Count;
				foreach (ExpandedModel em in expandFnResult)
				{
					string partId = em.PartId;

					Item partCadDocItem = em.PartCad;
					_ArasUtilObj.CheckItem(partCadDocItem, "Object of type 'Part CAD' does not exist.");

					Item partItem = em.Part;
					_ArasUtilObj.CheckItem(partItem, "Object of type 'Part' does not exist.");

					Item cadDocItem = em.Cad;
					_ArasUtilObj.CheckItem(cadDocItem, "Object of type 'CAD' does not exist.");

					ProcessResult(ref partItem, ref cadDocItem, ref partCadDocItem, ref ListOfNonBomCadObjToExpand);

					if (InstanceNamesToRemoveDict != null && InstanceNamesToRemoveForCadDict != null)
					{
						string instanceNamesToRemove = null;
						if (InstanceNamesToRemoveDict.TryGetValue(partId, out instanceNamesToRemove))
						{
							// The CAD ID comes from the loaded CAD item, and the first part that
							// claims a CAD ID keeps its instance names.
							string expandedId = cadDocItem.getID();
							if (!InstanceNamesToRemoveForCadDict.ContainsKey(expandedId))
							{
								InstanceNamesToRemoveForCadDict.Add(expandedId, instanceNamesToRemove);
							}
						}
					}
				}
				prof.Log("performance expand -> after filling up ListOfNonBomCadObjToExpand");
			}
			return ListOfNonBomCadObjToExpand;
		}
	}
}

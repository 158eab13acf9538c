/*
 * Reads "partToFileInfo" and "partToFilePdmTreeInfo" child elements of the request and treats each
 * one as a group of parts whose filtered CAD documents are looked up through
 * GetFilteredCadDocsForParts. A filter string is taken only from a sole partToFileInfo element.
 * Each group gets its own expand adapter, chosen by the session's performance expand level.
 * Occurrence attributes are collected only when non-BOM 3D CAD documents are enabled. Collected
 * user messages are written into the response after each group.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Aras.IOM;
using PwbServerAddin.Base;
using System.Collections;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
	class GetFilteredModelsForParts : PdmAction
	{
		public GetFilteredModelsForParts(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log)
			: base( InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
		{
		}


		public override XmlResponseStringInfo PerformAction()
		{
			_Log.WriteLine("GetFilteredModelsForParts.PerformAction", true);

			bool bExpandNonBomSubStructure = _PdmSessionInfoObj.UseNonBom3DCadDocs();

			IList<XmlElement> inputNodeList = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, new List<string> { "partToFileInfo", "partToFilePdmTreeInfo" });

			string FilterInfoStr = "";
			try
			{
				IList<XmlElement> PartToFileInfoNodeList = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement, "partToFileInfo");
				// Only one partToFileInfo element may supply a filter; with none or several,
				// FilterInfoStr stays empty.
				if (PartToFileInfoNodeList.Count == 1)
				{
					string tempPartToFileFilterInfoStr = PartToFileInfoNodeList[0].GetAttribute("filter");
					// An empty value or "*" is treated as no filter.
					if (!_ArasUtilObj.IsNullOrEmpty(tempPartToFileFilterInfoStr) && !tempPartToFileFilterInfoStr.Equals("*"))
					{
						FilterInfoStr = tempPartToFileFilterInfoStr;
					}
				}
			}
			catch(Exception e)
			{
				// A failure while reading the filter is only logged, and the groups are still
				// processed without a filter.
				_Log.WriteLine("GetFilteredModelsForParts.PerformAction -> caught exception:'" + e.Message + "'", true);
				_Log.WriteLine(e.StackTrace, true);
			}
			_Log.WriteLine("GetFilteredModelsForParts.PerformAction -> FilterInfoStr:'" + FilterInfoStr + "'", true);

			foreach (XmlElement customExpandXmlElement in inputNodeList)
			{
				ProcessGetFilModOnPartGroup(customExpandXmlElement, bExpandNonBomSubStructure, FilterInfoStr);
			}
			return _XmlResponseStringInfoObj;
		}


		/// <summary>
		/// Processes one group of requested parts and retrieves the filtered CAD documents for them.
		/// </summary>
		private void ProcessGetFilModOnPartGroup(XmlElement customExpandXmlElement, bool bExpandNonBomSubStructure, 
			string expandFilter)
		{
			bool ignoreRepType = false;
			// The attribute value "ignoreRepType" turns off the rep-type count check at the end.
			if (_RequestFunctionElement.GetAttribute("information") == "ignoreRepType")
			{
				ignoreRepType = true;
			}

			// Filtering is switched on by the attribute's presence alone, even when its value is
			// empty.
			bool filterNonBomRepTypes = _RequestFunctionElement.HasAttribute("FilterNonBomRepTypes");
			string NonBomReptypesToFilter = _RequestFunctionElement.GetAttribute("FilterNonBomRepTypes");

			// This check runs after the request attributes have been read; a null group stops
			// processing of the remaining groups.
			if (customExpandXmlElement == null)
			{
				_Log.WriteLine("GetFilteredModelsForParts.ProcessGetFilModOnPartGroup -> CustomExpandXmlElement == null !", true);
				throw new System.ApplicationException("GetFilteredModelsForParts.ProcessGetFilModOnPartGroup -> CustomExpandXmlElement == null !");
			}

			// retrieve the Part-to-CAD relation and the Document class from session configuration
			string part2CadRel = _PdmSessionInfoObj.GetPartToCadDocRelation();
			string cadDocClass = _PdmSessionInfoObj.GetCadFileType();

			// get input nodes
			IList<XmlElement> partPersistIdNodeList = _XmlUtilObj.GetChildXmlElements(customExpandXmlElement, "o");

			AbstractFilteredModelExpand filteredModelExpandObj = null;
			// Level One selects the level-one adapter; any other level falls back to the level-two
			// adapter.
			if (_PdmSessionInfoObj.UsePerformanceExpandMethod() == PerformanceExpandMethodLevel.One)
			{
				filteredModelExpandObj = new GetFilteredModelsExpandLvlOneAdapter(_Innovator, _ArasUtilObj, _Log);
			}
			else
			{
				filteredModelExpandObj = new GetFilteredModelsExpandLvlTwoAdapter(_Innovator, _ArasUtilObj, _Log);
			}

			// This stays null unless non-BOM sub-structures are expanded; the reader may fill it
			// by reference.
			IDictionary<string, string> occAttrDict = null;
			if (bExpandNonBomSubStructure)
			{
				occAttrDict = new Dictionary<string, string>();
			}

			List<string> partIdList = filteredModelExpandObj.ReadRequestedSourceIds(partPersistIdNodeList, ref occAttrDict);

			List<string> repTypeList = null;
			if (filterNonBomRepTypes)
			{
				repTypeList = new List<string>();
				ArasUtilBase arasUtilObjLocal = new ArasUtilBase();
				// The attribute value is split on '|' into the rep types to be filtered.
				repTypeList = arasUtilObjLocal.StringToList(NonBomReptypesToFilter, "|", StringSplitOptions.None);
			}

			// Returns the number of CAD items found, which is compared with the part count below.
			int iResultCount = GetFilteredCadDocsForParts(partIdList, ignoreRepType, occAttrDict, expandFilter, repTypeList, "", "", "");

			// may only be processed with (singular) 3D-Rep-Type
			string default3DRepTypeName;
			// The check runs only when rep types are not ignored and a default 3D rep type is
			// configured. For example, 5 parts with 4 CAD items produce a log entry, and the user
			// is not told.
			if (!ignoreRepType && GetSessionInfo().Default3DRepType(out default3DRepTypeName) && 
				iResultCount != partIdList.Count)
			{
				_Log.WriteLine("Filtering for '" + default3DRepTypeName + "' Part CAD Rep Type returned " +
					"incorrect number of CAD Items (Part Item count=" + partIdList.Count + 
					", Filtered CAD Item count=" + iResultCount + ")", true);
			}

			AddUserMessagesToResponseXml();
		}

	}
}

/*
 * Answers a request for the CAD documents of parts. Each "partToFileInfo" or
 * "partToFilePdmTreeInfo" child of the request is handled as one group by
 * ProcessGetFilModOnPartGroup. A filter attribute is read once, only when exactly one
 * partToFileInfo element exists, and is applied to every group. Per group, a part expansion chosen
 * by the session's performance level returns part master ids, and GetFilteredCadDocsForParts
 * produces the filtered CAD documents for them. A result count that differs from the part count is
 * only logged.
 */
using System.Collections.Generic;
using CadSync;
using PwbServerAddin.Base;

namespace PdmActions
{
    internal class GetFilteredModelsAction : PdmAction
    {
        public GetFilteredModelsAction(Aras.IOM.Innovator CurrentInnovator, System.Xml.XmlElement CurrentRequestFunctionElement, PdmSessionInfo registeredPreWindchillSettings, ref PwbArasCommon.TempFileWriter Logger) :
            base(CurrentInnovator, CurrentRequestFunctionElement, registeredPreWindchillSettings, ref Logger)
        {

        }

        public override ResponseStringInfo CreateResponse()
        {
            LogWriter.WriteLine("GetFilteredModelsForParts.PerformAction", true);

            // CAD iteration info, and with it the end-item/config-spec map, is requested only when
            // non-BOM 3D CAD documents are in use.
            bool IncludeCadIterationInfoInResponse = SessionInfo.IsUseNonBom3DCadDocs();
            IList<System.Xml.XmlElement> xmlElementList = XmlQuery.FindChildElements(RequestElement, new List<string>() { "partToFileInfo", "partToFilePdmTreeInfo" });

            // the partToFileInfo element may carry a filter attribute, which restricts the returned CAD Documents
            string FilterInfoStr = "";
            try
            {
                IList<System.Xml.XmlElement> localxmlElementList = XmlQuery.FindChildElements(RequestElement, "partToFileInfo");
                // the filter attribute is only taken if there is exactly one "partToFileInfo" element
                if (localxmlElementList.Count == 1)
                {
                    System.Xml.XmlElement partToFileInfo = localxmlElementList[0];
                    string filter = partToFileInfo.GetAttribute("filter");
                    // An empty filter or "*" means no filtering, so FilterInfoStr stays empty.
                    if ((!ArasHelper.IsNullOrEmpty(filter)) && (!filter.Equals("*")))
                    {
                        FilterInfoStr = filter;
                    }
                }
            }
            catch (System.Exception e)
            {
                LogWriter.WriteLine("GetFilteredModelsForParts.PerformAction -> caught exception:'" + e.Message + "'", true);
                LogWriter.WriteLine(e.StackTrace, true);
            }

            LogWriter.WriteLine("GetFilteredModelsForParts.PerformAction -> FilterInfoStr:'" + FilterInfoStr + "'", true);

            foreach (System.Xml.XmlElement partToFileInfoElement in xmlElementList)
            {
                ProcessGetFilModOnPartGroup(partToFileInfoElement, IncludeCadIterationInfoInResponse, FilterInfoStr);
            }

            return ResponseFunction;
        }

        private void ProcessGetFilModOnPartGroup(System.Xml.XmlElement e, bool _IncludeCadIterationInfoInResponse, string filterInfoStr)
        {
            bool FilterForNonEmptyRepresentations = false;
            // The ignoreRepType flag and the FilterNonBomRepTypes attribute are read from the
            // request element, so every group gets the same values.
            if (RequestElement.GetAttribute("information") == "ignoreRepType")
            {
                FilterForNonEmptyRepresentations = true;
            }

            bool hasAttributeFilterNonBomRepTypes = RequestElement.HasAttribute("FilterNonBomRepTypes");
            string _filterNonBomRepTypes = RequestElement.GetAttribute("FilterNonBomRepTypes");

            if (e == null)
            {
                LogWriter.WriteLine("GetFilteredModelsForParts.ProcessGetFilModOnPartGroup -> CustomExpandXmlElement == null !", true);
                throw new System.ApplicationException("GetFilteredModelsForParts.ProcessGetFilModOnPartGroup -> CustomExpandXmlElement == null !");
            }

            string strExtractedWcType = SessionInfo.GetPartToCadDocRelation();
            string strRelShipToPartMaster = SessionInfo.GetFileTypeAttrValue();

            System.Collections.Generic.IList<System.Xml.XmlElement> xmlElementListPartInfo = XmlQuery.FindChildElements(e, "o");

            CadPartsActionBase expandObjectPart = null;
            // Performance level One uses FilteredPartsCadAction; every other level uses
            // FilteredModelsForPartsAction.
            if (SessionInfo.GetPerformanceExpandMethodLevel() == PerformanceExpandMethodLevel.One)
            {
                expandObjectPart = new FilteredPartsCadAction(Innovator, ArasHelper, LogWriter);
            }
            else
            {
                expandObjectPart = new FilteredModelsForPartsAction(Innovator, ArasHelper, LogWriter);
            }

            IDictionary<string, string> endItemAndConfigSpecMap = null;
            // The map stays null unless iteration info is wanted. GetFilteredModels receives it by
            // ref and may fill it.
            if (_IncludeCadIterationInfoInResponse)
            {
                endItemAndConfigSpecMap = new System.Collections.Generic.Dictionary<string, string>();
            }
            List<string> workPartMasterIds = expandObjectPart.GetFilteredModels(xmlElementListPartInfo, ref endItemAndConfigSpecMap);

            List<string> _FilterNonBomRepTypes = null;
            // The rep-type list is built only when the attribute exists, by splitting its value on
            // '|'; otherwise null is passed.
            if (hasAttributeFilterNonBomRepTypes)
            {
                _FilterNonBomRepTypes = new System.Collections.Generic.List<string>();
                ArasUtilities partUtil = new ArasUtilities();
                _FilterNonBomRepTypes = partUtil.SplitToList(_filterNonBomRepTypes, "|", System.StringSplitOptions.None);
            }

            int AmountMountPointFiltredUnits = GetFilteredCadDocsForParts(workPartMasterIds, FilterForNonEmptyRepresentations, endItemAndConfigSpecMap, filterInfoStr, _FilterNonBomRepTypes, "", "", "");

            string Part_CAD_RepType_Filter;
            // the check on the Part CAD Rep Type filter only matters if "FilterForNonEmptyRepresentations" is false
            if (!FilterForNonEmptyRepresentations && GetSessionInfo2().GetDefault3DRepType(out Part_CAD_RepType_Filter))
            {
                // Example: 5 part masters but 4 filtered CAD documents, with a default 3D rep type
                // and no ignoreRepType, writes a log line and nothing else.
                if (AmountMountPointFiltredUnits != workPartMasterIds.Count)
                {
                    LogWriter.WriteLine("Filtering for '" + Part_CAD_RepType_Filter + "' Part CAD Rep Type returned incorrect number of CAD Items " +
                        "(Part Item count=" + workPartMasterIds.Count.ToString() + ", Filtered CAD Item count=" + AmountMountPointFiltredUnits.ToString() + ")", true);
                }
            }

            // Messages queued during this group are sent before the next group starts.
            this.ProcessPendingMessages();
        }
    }
}

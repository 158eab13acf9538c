using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PwbServerAddin.PdmActions
{
    /// <summary>
    /// Handles a query request: runs a search for the item type in the request and either reports
    /// how many hits there were or returns the hits themselves, trimmed to the session's result
    /// limit.
    /// </summary>
    class Query : PdmAction
    {
        private bool m_OnlyCount;

        public Query(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        public override XmlResponseStringInfo PerformAction()
        {
            using var TimeTrace = new TimeTrace("Query.PerformAction", _PdmSessionInfoObj, true);
            string Information = string.Empty;
            if (_RequestFunctionElement.HasAttribute("information"))
            {
                Information = _RequestFunctionElement.GetAttribute("information");
            }
            _Log.WriteLine("Query.PerformAction from CAD client '" + _PdmSessionInfoObj.GetCadClient() + "', information:'" + Information + "'", true);

            // The item type comes from the first "a" value under the single "o" element. A request
            // with no "o" element, or with several, is rejected further down.
            string QueryItemType = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, new List<String>() { "o", "a" });
            int MaxResults = _PdmSessionInfoObj.MaxQueryResults();
            IList<XmlElement> AttributeConditions = _XmlUtilObj.GetChildXmlElements(_RequestFunctionElement,
                       new List<String>() { "o", "d", "a" });

            TimeTrace.Log("parsed XML");
            IDictionary<string, string> QueryAttributes = new Dictionary<string, string>();
            // Only non-empty conditions become query attributes. If an attribute name appears
            // twice, the first value wins and the later one is logged and dropped.
            foreach (XmlElement Condition in AttributeConditions)
            {
                string AttributeName = Condition.GetAttribute("name");
                string AttributeValue = Condition.InnerText;
                if (!_ArasUtilObj.IsNullOrEmpty(AttributeValue))
                {
                    if (QueryAttributes.ContainsKey(AttributeName))
                    {
                        _Log.WriteLine("Query.PerformAction -> dialog attribute '" + AttributeName + "' already exists !", true);
                    }
                    else
                    {
                        QueryAttributes.Add(AttributeName, AttributeValue);
                    }
                }
            }

            // CustomAttributes and CustomAttributeDefaultValues are indexed together. The loop
            // walks CustomAttributes, so the defaults array must be at least as long as the
            // attributes array.
            _PdmSessionInfoObj.UseCustomEnvironment(out bool UsingCustomEnvironment, out string[] CustomAttributes, out _,
                                          out string[] CustomAttributeDefaultValues);
            if (UsingCustomEnvironment && (CustomAttributeDefaultValues.Length > 0))
            {
                _Log.WriteLine("Query.PerformAction -> custom attributes with default values:" + CustomAttributes.Length.ToString() +
                                     "/" + CustomAttributeDefaultValues.Length.ToString(), true);
                for (int i = 0; i < CustomAttributes.Length; i++)
                {
                    var CustomAttribute = CustomAttributes[i];
                    var CustomDefaultValue = CustomAttributeDefaultValues[i];
                    if (QueryAttributes.ContainsKey(CustomAttribute))
                    {
                        // The default value is put in front of the user's value, separated by a
                        // comma. For example, default "A" and user input "B" become "A,B". Custom
                        // attributes the user left empty stay out of the query.
                        QueryAttributes[CustomAttribute] = CustomDefaultValue + "," + QueryAttributes[CustomAttribute];
                    }
                }
            }

            string Generation = _XmlUtilObj.GetFirstXmlNodeValue(_RequestFunctionElement, "generation");

            // Exactly one "o" element is allowed; any other count throws before the query runs.
            var QueryObjElement = _RequestFunctionElement.SelectNodes("o");
            if (QueryObjElement.Count != 1)
            {
                throw new PwbException("Query.PerformAction -> Nodes.Count == " + QueryObjElement.Count.ToString() + " != 1 !");
            }
            if (((XmlElement)QueryObjElement[0]).GetAttribute("onlyCount") == "true")
            {
                m_OnlyCount = true;
            }

            int ConfiguredMaxCount = _PdmSessionInfoObj.MaxCountResults();
            // A count-only request drops the normal result limit. It uses the configured count
            // limit instead, or 0 (no limit) when no count limit is configured.
            if (m_OnlyCount)
            {
                if (ConfiguredMaxCount > 0)
                {
                    // when querying for count, limit max result of count to configured query count to avoid unbounded queries
                    MaxResults = ConfiguredMaxCount;
                }
                else
                {
                    // if no MaxCountResults configured set MaxResults to ZERO for NO LIMIT (unbounded query)
                    MaxResults = 0;
                }
            }

            var QueryUtilObj = new QueryUtil(_Innovator, _PdmSessionInfoObj, _Log);
            var QueryResultItem =
                QueryUtilObj.PerformQuery(QueryItemType, MaxResults, QueryAttributes, Generation, true, Information);
            // An error item whose code is "0" is not reported to the user. It falls through and is
            // handled as a result, which in list mode means an empty hit list.
            if (QueryResultItem.isError() && (QueryResultItem.getErrorCode() != "0"))
            {
                AddErrorMessageToUser(QueryResultItem);
                return _XmlResponseStringInfoObj;
            }

            if (m_OnlyCount)
            {
                int QueryItemCount = QueryResultItem.getItemCount();
                if (QueryItemCount == 1)
                {
                    AddMessageToUser("Found " + QueryItemCount.ToString() +
                        " item which matches the query criteria.");
                }
                else if ((ConfiguredMaxCount > 0) && (QueryItemCount > ConfiguredMaxCount))
                {
                    AddMessageToUser("Found more than " + ConfiguredMaxCount.ToString() +
                        " items which match the query criteria.");
                }
                else
                {
                    AddMessageToUser("Found " + QueryItemCount.ToString() +
                        " items which match the query criteria.");
                }
            }
            else
            {
                TimeTrace.Log("before GetResultObjectList");
                List<PdmObject> QueryResultList = GetResultObjectList(QueryResultItem);
                TimeTrace.Log("after GetResultObjectList");

                // A list of exactly MaxResults + 1 hits means the limit was exceeded. The extra
                // item is removed and a warning is added. For example, with a limit of 100 and 101
                // hits, 100 are returned along with the warning. A limit of 0 means no trimming.
                if ((MaxResults > 0) && (QueryResultList.Count == (MaxResults + 1)))
                {
                    QueryResultList.RemoveAt(QueryResultList.Count - 1);
                    AddMessageToUser("More than " + MaxResults.ToString() + " items found !", MessageType.Warning);
                }

                if (QueryResultList.Count > 0)
                {
                    if (_PdmSessionInfoObj.FlexibleItemInfoIsSwitchedOn())
                    {
                        _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("Query", QueryResultList);
                        TimeTrace.Log("after RetrieveAndSaveFlexibleItemInfo");
                    }

                    if (_PdmSessionInfoObj.IsPreLoadPdmNodeData())
                    {
                        _ExpandUtilObj.PreLoadNodeData(_Innovator, _PdmSessionInfoObj, QueryResultList);
                    }
                    TimeTrace.Log("after PreLoadData");

                    if (_PdmSessionInfoObj.IsPreFetchPartsForCADAttributeMapping() && !_PdmSessionInfoObj.UseBomPartStructure())
                    {
                        // Only the type of the first result is checked, so parts are prefetched
                        // for the whole list only when that first hit is a CAD file type.
                        if (_PdmSessionInfoObj.IsCadFileType(QueryResultList[0].InternalItem.getType()))
                        {
                            _ArasUtilObj.fetchPartsForQueryResult(QueryResultList);
                            TimeTrace.Log("after fetchPartsForQueryResult");
                        }
                    }

                    _Log.WriteLine("Query.PerformAction -> QueryResultList.Count:" + QueryResultList.Count.ToString(), true);

                    if (_PdmSessionInfoObj.UseNx())
                    {
                        _Log.WriteLine("Query.PerformAction -> Set Family Part Flag for NX CAD documents", true);
                        // Results are keyed by item id so the family-part flag is set once per
                        // distinct CAD document, even if the same id appears in the list more than
                        // once.
                        IDictionary<string, PdmObject> UniqueCadDocs = new Dictionary<string, PdmObject>();
                        foreach (PdmObject PdmObj in QueryResultList)
                        {
                            if (!UniqueCadDocs.ContainsKey(PdmObj.InternalItem.getID()))
                            {
                                UniqueCadDocs.Add(PdmObj.InternalItem.getID(), PdmObj);
                            }
                        }
                        if (UniqueCadDocs.Count > 0)
                        {
                            _Log.WriteLine("Query.PerformAction -> Set Family Part Flag for " + UniqueCadDocs.Count.ToString() +
                                            " NX CAD documents ", true);
                            var PdmTree = new PdmTree(_Innovator, _PdmSessionInfoObj, null, ref _Log);
                            PdmTree.SetObjects(UniqueCadDocs);
                            PdmTree.SetIsFamilyPartFlag();
                        }
                    }

                    bool ShowNewestVersionInfo = _PdmSessionInfoObj.UseShowNewestVersionInfo();

                    // retrieve flex item model data now and reuse retrieved attributes for response
                    _PdmSessionInfoObj.RetrieveAndSaveFlexibleItemInfo("Query", QueryResultList);
                    // This goes through RetrieveAndSaveFlexibleItemInfo again, even when the
                    // flexible item info switch is off, so the response is built from the
                    // attributes it retrieves.
                    _ResponseFactory.GetXmlElement(QueryResultList, ShowNewestVersionInfo, ref _ResponseFunctionXmlElement);
                    TimeTrace.Log("after _ResponseFactory.GetXmlElement");
                    TimeTrace.Log("after creating response XML");
                }
                else
                {
                    // An empty result is returned as the marker value NO_OBJECTS_FOUND, not as an
                    // empty list.
                    _XmlResponseStringInfoObj.AddTextXmlElementToResponse("return", "NO_OBJECTS_FOUND");
                }
            }

            return _XmlResponseStringInfoObj;
        }

        /// <summary>
        /// Wraps each item of the query result in a PdmObject, keeping the order of the result.
        /// </summary>
        private List<PdmObject> GetResultObjectList(Item ResultItem)
        {
            int ItemsCount = ResultItem.getItemCount();
            List<PdmObject> RetList = new List<PdmObject>(ItemsCount);

            for (int i = 0; i < ItemsCount; i++)
            {
                Item Itm = ResultItem.getItemByIndex(i);
                var PdmObject = new PdmObject(_Innovator, GetSessionInfo(), ref Itm, ref _Log);
                RetList.Add(PdmObject);
            }
            return RetList;
        }
    }
}

/*
 * Answers a query request. It reads the item type and attribute conditions from the request XML,
 * merges configured custom default values into the conditions and runs
 * ItemQueryService.PerformQuery with a result limit. In count-only mode it reports only how many
 * items matched. Otherwise it wraps each result in a PdmObject2, trims the overflow entry,
 * optionally preloads data, prefetches parts and sets NX family flags, then appends the objects to
 * ResponseElement. The returned ResponseFunction carries the items, a NO_OBJECTS_FOUND marker or a
 * reported error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Aras.IOM;
using CadSync;
using Mappings;
using PwbServerAddin.Base;
using PwbArasCommon;

namespace PdmActions
{
    class QueryAction : CadSync.PdmAction
    {
        /// <summary>
        /// Set from the onlyCount attribute of the request's o element; this class only ever sets
        /// it to true, and it starts false for each new instance.
        /// </summary>
        private bool m_OnlyCount;

        public QueryAction(Innovator InnovatorObj, XmlElement RequestFunctionElement, PdmSessionInfo PdmSessionInfoObj, ref TempFileWriter Log) :
            base(InnovatorObj, RequestFunctionElement, PdmSessionInfoObj, ref Log)
        {
        }

        public override ResponseStringInfo CreateResponse()
        {
            using var TimeTrace = new TraceScope("Query.PerformAction", SessionInfo, true);
            string Information = string.Empty;
            if (RequestElement.HasAttribute("information"))
            {
                Information = RequestElement.GetAttribute("information");
            }
            LogWriter.WriteLine("Query.PerformAction from CAD client '" + SessionInfo.GetCadClient() + "', information:'" + Information + "'", true);

            // The item type comes from the element path o, a and the attribute conditions from o,
            // d, a; MaxResults starts at the session's configured query limit.
            string QueryItemType = XmlQuery.GetElementValue(RequestElement, new List<String>() { "o", "a" });
            int MaxResults = SessionInfo.GetMaxQueryResults();
            IList<XmlElement> AttributeConditions = XmlQuery.FindChildElements(RequestElement,
                       new List<String>() { "o", "d", "a" });

            TimeTrace.WriteMessage("parsed XML");
            IDictionary<string, string> QueryAttributes = new Dictionary<string, string>();
            foreach (XmlElement Condition in AttributeConditions)
            {
                string AttributeName = Condition.GetAttribute("name");
                string AttributeValue = Condition.InnerText;
                // Conditions with an empty value are skipped. For a duplicate name the first value
                // is kept and later ones are only logged: two Name conditions "A*" and "B*" leave
                // Name = "A*".
                if (!ArasHelper.IsNullOrEmpty(AttributeValue))
                {
                    if (QueryAttributes.ContainsKey(AttributeName))
                    {
                        LogWriter.WriteLine("Query.PerformAction -> dialog attribute '" + AttributeName + "' already exists !", true);
                    }
                    else
                    {
                        QueryAttributes.Add(AttributeName, AttributeValue);
                    }
                }
            }

            SessionInfo.GetEnvironmentAttributes(out bool UsingCustomEnvironment, out string[] CustomAttributes, out _,
                                          out string[] CustomAttributeDefaultValues);
            if (UsingCustomEnvironment && (CustomAttributeDefaultValues.Length > 0))
            {
                LogWriter.WriteLine("Query.PerformAction -> custom attributes with default values:" + CustomAttributes.Length.ToString() +
                                     "/" + CustomAttributeDefaultValues.Length.ToString(), true);
                // The loop reads CustomAttributeDefaultValues at every index of CustomAttributes,
                // so it needs at least as many default values as custom attributes.
                for (int i = 0; i < CustomAttributes.Length; i++)
                {
                    var CustomAttribute = CustomAttributes[i];
                    var CustomDefaultValue = CustomAttributeDefaultValues[i];
                    if (QueryAttributes.ContainsKey(CustomAttribute))
                    {
                        // Only attributes the user already filled in are changed, by putting the
                        // default in front: default "X" and user value "Y" give "X,Y".
                        QueryAttributes[CustomAttribute] = CustomDefaultValue + "," + QueryAttributes[CustomAttribute];
                    }
                }
            }

            string Generation = XmlQuery.GetElementValue(RequestElement, "generation");

            var QueryObjElement = RequestElement.SelectNodes("o");
            // Exactly one o element is required; zero or several raise a PwbException before any
            // query runs.
            if (QueryObjElement.Count != 1)
            {
                throw new PwbException("Query.PerformAction -> Nodes.Count == " + QueryObjElement.Count.ToString() + " != 1 !");
            }
            if (((XmlElement)QueryObjElement[0]).GetAttribute("onlyCount") == "true")
            {
                m_OnlyCount = true;
            }

            int ConfiguredMaxCount = SessionInfo.GetMaxCountResults();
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

            var QueryUtilObj = new ItemQueryService(Innovator, SessionInfo, LogWriter);
            var QueryResultItem =
                QueryUtilObj.PerformQuery(QueryItemType, MaxResults, QueryAttributes, Generation, true, Information);
            // An error item whose error code is "0" is not reported and falls through to the
            // normal result handling below; any other error is reported and ends the action.
            if (QueryResultItem.isError() && (QueryResultItem.getErrorCode() != "0"))
            {
                ReportItemError(QueryResultItem);
                return ResponseFunction;
            }

            if (m_OnlyCount)
            {
                int QueryItemCount = QueryResultItem.getItemCount();
                // The message depends on the count. Exactly 1 uses the singular. Above a positive
                // configured limit, for example 101 with a limit of 100, it says "more than 100".
                // Otherwise the exact count is shown.
                if (QueryItemCount == 1)
                {
                    ShowInformation("Found " + QueryItemCount.ToString() +
                        " item which matches the query criteria.");
                }
                else if ((ConfiguredMaxCount > 0) && (QueryItemCount > ConfiguredMaxCount))
                {
                    ShowInformation("Found more than " + ConfiguredMaxCount.ToString() +
                        " items which match the query criteria.");
                }
                else
                {
                    ShowInformation("Found " + QueryItemCount.ToString() +
                        " items which match the query criteria.");
                }
            }
            else
            {
                TimeTrace.WriteMessage("before GetResultObjectList");
                List<PdmObject2> QueryResultList = GetResultObjectList(QueryResultItem);
                TimeTrace.WriteMessage("after GetResultObjectList");

                // A list of exactly MaxResults + 1 entries is treated as overflow: with MaxResults
                // 50 and 51 results, the last one is removed and "More than 50 items found !" is
                // shown. With MaxResults 0 nothing is trimmed.
                if ((MaxResults > 0) && (QueryResultList.Count == (MaxResults + 1)))
                {
                    QueryResultList.RemoveAt(QueryResultList.Count - 1);
                    ShowMessage("More than " + MaxResults.ToString() + " items found !", MessageType.Warning);
                }

                if (QueryResultList.Count > 0)
                {
                    if (SessionInfo.IsClaimAsNewGenerationEnabled())
                    {
                        SessionInfo.RetrieveAndSaveFlexibleItemInfo("Query", QueryResultList);
                        TimeTrace.WriteMessage("after RetrieveAndSaveFlexibleItemInfo");
                    }

                    if (SessionInfo.IsPreLoadPdmNodeData())
                    {
                        // Preloading is controlled by a session setting, and the whole list is
                        // passed to ItemLoader.ExpandObjects in one call.
                        ItemLoader.ExpandObjects(Innovator, SessionInfo, QueryResultList);
                    }
                    TimeTrace.WriteMessage("after PreLoadData");

                    if (SessionInfo.IsPreFetchPartsForCadAttributeMapping() && !SessionInfo.IsUseBomPartStructure())
                    {
                        // Only the first result's item type decides whether parts are fetched for
                        // the whole list.
                        if (SessionInfo.IsCadClass(((PdmNodeBase)QueryResultList[0]).CurrentItem().getType()))
                        {
                            ArasHelper.fetchPartsForQueryResult(QueryResultList);
                            TimeTrace.WriteMessage("after fetchPartsForQueryResult");
                        }
                    }

                    LogWriter.WriteLine("Query.PerformAction -> QueryResultList.Count:" + QueryResultList.Count.ToString(), true);

                    if (SessionInfo.IsNxClient())
                    {
                        LogWriter.WriteLine("Query.PerformAction -> Set Family Part Flag for NX CAD documents", true);
                        // Results are keyed by item id so each item gets the family part flag
                        // once; for duplicate ids the first PdmObject2 is kept.
                        IDictionary<string, PdmObject2> UniqueCadDocs = new Dictionary<string, PdmObject2>();
                        foreach (PdmObject2 PdmObj in QueryResultList)
                        {
                            if (!UniqueCadDocs.ContainsKey(((PdmNodeBase)PdmObj).CurrentItem().getID()))
                            {
                                UniqueCadDocs.Add(((PdmNodeBase)PdmObj).CurrentItem().getID(), PdmObj);
                            }
                        }
                        if (UniqueCadDocs.Count > 0)
                        {
                            LogWriter.WriteLine("Query.PerformAction -> Set Family Part Flag for " + UniqueCadDocs.Count.ToString() +
                                            " NX CAD documents ", true);
                            var PdmTree = new PdmTreeExpander(Innovator, SessionInfo, null, ref LogWriter);
                            PdmTree.SetObjects(UniqueCadDocs);
                            PdmTree.SetIsFamilyPartFlags();
                        }
                    }

                    bool ShowNewestVersionInfo = SessionInfo.IsAlwaysShowNewestVersionInfo();

                    // retrieve flex item model data now and reuse retrieved attributes for response
                    SessionInfo.RetrieveAndSaveFlexibleItemInfo("Query", QueryResultList);
                    ResponseBuilder.AppendItems(QueryResultList, ShowNewestVersionInfo, ref ResponseElement);
                    TimeTrace.WriteMessage("after _ResponseFactory.GetXmlElement");
                    TimeTrace.WriteMessage("after creating response XML");
                }
                else
                {
                    // An empty result after trimming adds a return element with NO_OBJECTS_FOUND
                    // instead of items.
                    ResponseFunction.AppendElement("return", "NO_OBJECTS_FOUND");
                }
            }

            return ResponseFunction;
        }

        /// <summary>
        /// Wraps each item of the result, in index order, in a PdmObject2. The list is sized up
        /// front to the item count, and a result with no items gives an empty list.
        /// </summary>
        private List<PdmObject2> GetResultObjectList(Item ResultItem)
        {
            int ItemsCount = ResultItem.getItemCount();
            List<PdmObject2> RetList = new List<PdmObject2>(ItemsCount);

            for (int i = 0; i < ItemsCount; i++)
            {
                Item Itm = ResultItem.getItemByIndex(i);
                var PdmObject = new PdmObject2(Innovator, GetSessionInfo2(), ref Itm, ref LogWriter);
                RetList.Add(PdmObject);
            }
            return RetList;
        }
    }
}

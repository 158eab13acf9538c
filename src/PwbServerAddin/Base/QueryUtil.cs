/*
 * Looks up Aras items for the server add-in, either from lists of IDs or from attribute criteria
 * turned into one AML get query. ID lookups run from GetItemsFromIds, QueryItemsFromString or
 * QueryItemsFromXmlElementList into QueryItemsFromIds. That method either sends a SQL statement or
 * calls GetItemsFromIds3 for an AML idlist get, and both paths end in ResultItemToList, which
 * drops bad items and can restore the requested order. PerformQuery builds criteria from a
 * dictionary, lets a configured server method rewrite them, adds session-driven sorting and file
 * or structure subqueries, and returns the raw result item. Every request goes through the
 * Innovator connection, session settings and log given to the constructor.
 */
using Aras.IOM;
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// Keeps no query state between calls. Each method builds its request only from its arguments
    /// and the session settings, so one instance can serve repeated lookups.
    /// </summary>
    internal class QueryUtil
    {
        /// <summary>
        /// Connection that every AML and SQL request below is sent through.
        /// </summary>
        private Innovator _Innovator;
        private PdmSessionInfo _SessionInfo;
        private TempFileWriter _Log;
        /// <summary>
        /// Helper built from the same session and log. It supplies the emptiness tests, item
        /// checks, table names and method items used below.
        /// </summary>
        private ArasUtil _ArasUtilObj;


        public QueryUtil(Innovator InnovatorObj, PdmSessionInfo SessionInfo, TempFileWriter Log)
        {
            _Innovator = InnovatorObj;
            _SessionInfo = SessionInfo;
            _Log = Log;
            _ArasUtilObj = new ArasUtil(_SessionInfo, _Log);
        }

        #region GetItemsFromIds

        /// <summary>
        /// Get an ArasItem from a HashSet containing the IDs as strings
        /// </summary>
        /// <param name="TypeStr">Itemtype</param>
        /// <param name="IdSet">Hashset with ids</param>
        /// <param name="SelectAttributes">Attributes to select</param>
        /// <returns></returns>
        public List<Item> GetItemsFromIds(string TypeStr, HashSet<string> IdSet, List<string> SelectAttributes = null)
        {
            // The copy follows the set's enumeration order, and the list overload does not keep
            // order, so the results come back in server order.
            List<string> IdList = new List<string>();
            foreach(string CurrId in IdSet)
            {
                IdList.Add(CurrId);
            }
            return GetItemsFromIds(TypeStr, IdList, SelectAttributes);
        }

        /// <summary>
        /// Joins the select names into the form GetItemsFromIds3 expects and runs the AML idlist
        /// path with KeepOrder off.
        /// </summary>
        public List<Item> GetItemsFromIds(string TypeStr, List<string> IdList, List<string> SelectAttributes = null)
        {
            List<Item> ResultItemList = new List<Item>();
            try
            {
                StringBuilder SelectSb = new StringBuilder();
                // Each name gets a leading comma because the string is appended directly after
                // 'config_id'. For example, name and state give ',name,state', which becomes
                // select='config_id,name,state'.
                if (SelectAttributes != null)
                {
                    foreach(string CurrSelectAtrribute in SelectAttributes)
                    {
                        SelectSb.Append(",");
                        SelectSb.Append(CurrSelectAtrribute);
                    }
                }

                ResultItemList = QueryItemsFromIds(TypeStr, IdList, "QueryUtil.GetItemsFromIds", SelectSb.ToString(), true);
            }
            catch (Exception Ex)
            {
                _Log.WriteLine("QueryUtil.GetItemsFromIds -> Exception: '{0}'", Ex.Message);
                _Log.WriteLine("QueryUtil.GetItemsFromIds -> Stack Trace: {0}", Ex.StackTrace);
            }

            _Log.WriteLine("QueryUtil.GetItemsFromIds -> found (" + ResultItemList.Count.ToString() + "/" + IdList.Count.ToString() + ") items", true);
            return ResultItemList;
        }

        /// <summary>
        /// Works like the list overload but takes a ready select string. When that string is
        /// non-empty it must start with a comma, for the same reason as above.
        /// </summary>
        public List<Item> GetItemsFromIds2(string TypeStr, List<string> IdList, string SelectStr)
        {
            List<Item> ResultItemList = new List<Item>();
            try
            {
                string IdListStr = String.Join(",", IdList.ToArray());
                _Log.WriteLine("QueryUtil.GetItemsFromIds -> TypeStr:'" + TypeStr + "', IdListStr:'" + IdListStr + "', IdList.Count:'" + IdList.Count.ToString() + "'", true);
                _Log.Flush();
                // An empty list, or one whose joined text ArasUtil judges empty (for example a
                // list holding one empty string), is answered without a server call.
                if ((IdList.Count == 0)||(_ArasUtilObj.IsNullOrEmpty(IdListStr)))
                {
                    _Log.WriteLine("QueryUtil.GetItemsFromIds -> no ID information, returning!", true);
                    _Log.Flush();
                    return ResultItemList;
                }
                ResultItemList = QueryItemsFromIds(TypeStr, IdListStr, "QueryUtil.GetItemsFromIds2", SelectStr, true);
            }
            catch (Exception Ex)
            {
                _Log.WriteLine("QueryUtil.GetItemsFromIds2 -> Exception: '{0}'", Ex.Message);
                _Log.WriteLine("QueryUtil.GetItemsFromIds2 -> Stack Trace: {0}", Ex.StackTrace);
            }

            _Log.WriteLine("QueryUtil.GetItemsFromIds2 -> found (" + ResultItemList.Count.ToString() + "/" + IdList.Count.ToString() + ") items", true);
            _Log.Flush();
            return ResultItemList;
        }

        /// <summary>
        /// PdmNodeUtil turns the input into a map from item type to a comma-joined ID string. One
        /// idlist query is run per type and the results are concatenated in the map's order.
        /// Exceptions from a query are not caught here.
        /// </summary>
        public List<Item> QueryItemsFromString(string CustomItemInfoInputStr)
        {
            List<Item> QueriedObjectList = new List<Item>();
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
            Dictionary<string, string> TypeToIdsDict = PdmNodeUtilObj.StringToIdListForQueryDict(CustomItemInfoInputStr);

            foreach (KeyValuePair<string, string> Curr in TypeToIdsDict)
            {
                List<Item> TmpList = QueryItemsFromIds(Curr.Key, Curr.Value, "QueryUtil.QueryItemsFromString");
                QueriedObjectList.AddRange(TmpList);
            }
            return QueriedObjectList;
        }

        /// <summary>
        /// Same per-type grouping and concatenation as QueryItemsFromString, with the type-to-IDs
        /// map built from the XML elements instead of a string.
        /// </summary>
        public List<Item> QueryItemsFromXmlElementList(ICollection<XmlElement> XmlElemList)
        {
            List<Item> QueriedObjectList = new List<Item>();
            PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
            Dictionary<string, string> TypeToIdsDict = PdmNodeUtilObj.XmlElementListToIdListForQueryDict(XmlElemList);

            foreach (KeyValuePair<string, string> Curr in TypeToIdsDict)
            {
                List<Item> TmpList = QueryItemsFromIds(Curr.Key, Curr.Value, "QueryUtil.QueryItemsFromXmlElementList");
                QueriedObjectList.AddRange(TmpList);
            }
            return QueriedObjectList;
        }
        #endregion

        #region GetItemsById
        /// <summary>
        /// Joins the IDs with commas and returns an empty list without querying when there is
        /// nothing to look up. Otherwise it forwards every option unchanged to the string overload.
        /// </summary>
        public List<Item> QueryItemsFromIds(string TypeStr, List<string> IdList, string ContextInfo, string SelectStr = null, bool UseCachedItems = true, bool UseSql = false, bool KeepOrder = false, TempFileWriter Log = null)
        {
            string IdListStr = String.Join(",", IdList.ToArray());
            _Log.WriteLine("QueryUtil.QueryItemsFromIds -> TypeStr:'" + TypeStr + "', IdListStr:'" + IdListStr + "', IdList.Count:'" + IdList.Count.ToString() + "'", true);
            _Log.Flush();

            if ((IdList.Count == 0) || (_ArasUtilObj.IsNullOrEmpty(IdListStr)))
            {
                _Log.WriteLine("QueryUtil.QueryItemsFromIds -> no ID information, returning!", true);
                _Log.Flush();
                return new List<Item>();
            }
            return QueryItemsFromIds(TypeStr, IdListStr, ContextInfo, SelectStr, UseCachedItems, UseSql, KeepOrder, Log);
        }
        
        /// <summary>
        /// Sends the request as SQL when UseSql is set and as an AML idlist get otherwise. A
        /// non-null Log redirects the query logging away from the instance log.
        /// </summary>
        public List<Item> QueryItemsFromIds(string TypeStr, string IdListStr, string ContextInfo, string SelectStr = null, bool UseCachedItems = true, bool UseSql= false, bool KeepOrder = false, TempFileWriter Log = null)
        {
            _Log.WriteLine("QueryUtil.QueryItemsFromIds '" + TypeStr + "' / '" + IdListStr + "' / '" + ContextInfo + "' / '" + SelectStr + "' / '" + UseSql.ToString() + "' / '" + UseCachedItems.ToString() + "'", true);
            using (TimeTrace TmpTrace = new TimeTrace("QueryUtil.QueryItemsFromIds", _SessionInfo, true))
            {
                if (UseSql)
                {
                    TempFileWriter QueryLog = _Log;
                    if (Log != null)
                    {
                        QueryLog = Log;
                    }
                    // Without a select string the SQL reads every column. On this path SelectStr
                    // is a plain SQL column list, unlike the AML path, where it is glued after
                    // config_id.
                    string AttributesToSelect = "*";
                    if (!String.IsNullOrEmpty(SelectStr))
                    {
                        AttributesToSelect = SelectStr;
                    }
                    string TableName = _ArasUtilObj.GetTableNameFromItemType(TypeStr);
                    string IdAttr = "ID";
                    // Only IDs that survive ToSqlIdList reach the IN list. The table name comes
                    // from the item type through ArasUtil and is bracket-quoted.
                    string QueryString = "SELECT " + AttributesToSelect + " FROM [" + TableName + "] WHERE [" + TableName + "]." + IdAttr + " IN (" + ToSqlIdList(IdListStr) + ")";
                    QueryLog.WriteLine("QueryUtil.QueryItemsFromIds > QueryString:'" + QueryString + "'", true);
                    Item QueryResultItem = _Innovator.applySQL(QueryString);
                    _ArasUtilObj.CheckItem(QueryResultItem, "Object of type '" + TypeStr + "' does not exist.");
                    TmpTrace.Log("after _Innovator.applySQL");

                    // The unfiltered IdListStr is used for ordering, so with KeepOrder each entry
                    // must match an ID returned by the server exactly.
                    return ResultItemToList(IdListStr, KeepOrder, QueryLog, QueryResultItem);
                }
                else
                {
                    return GetItemsFromIds3(TypeStr, IdListStr, SelectStr, KeepOrder, Log);
                }
            }
        }

        /// <summary>
        /// Rebuilds a comma list into quoted SQL literals. Entries are trimmed of spaces and single
        /// quotes, and any entry that is empty or contains a character other than a letter or digit
        /// is dropped. For example, "abc, 'D1' ,x-y" gives "'abc','D1'". Null or empty input
        /// returns an empty string.
        /// </summary>
        private string ToSqlIdList(string IdListStr)
        {
            if (String.IsNullOrEmpty(IdListStr))
            {
                return "";
            }
            List<string> SafeIdList = new List<string>();
            foreach (string CurrId in IdListStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string TrimmedId = CurrId.Trim().Trim('\'');
                bool IsValid = TrimmedId.Length > 0;
                foreach (char CurrChar in TrimmedId)
                {
                    if (!Char.IsLetterOrDigit(CurrChar))
                    {
                        IsValid = false;
                        break;
                    }
                }
                if (IsValid)
                {
                    SafeIdList.Add("'" + TrimmedId + "'");
                }
            }
            return String.Join(",", SafeIdList.ToArray());
        }

        public List<Item> GetItemsFromIds3(string TypeStr, string IdListStr, string SelectStr = null, bool KeepOrder = false, TempFileWriter Log = null)
        {
            using (TimeTrace TmpTrace = new TimeTrace("QueryUtil.GetItemsFromIds3", _SessionInfo, true))
            {
                List<Item> List = new List<Item>();
                TempFileWriter QueryLog = _Log;
                if (Log != null)
                {
                    QueryLog = Log;
                }
                QueryLog.WriteLine("QueryUtil.GetItemsFromIds3 -> '"+ TypeStr + "', '" + IdListStr + "', '" + SelectStr + "'", true);
                // Turning '|' into ',' lets the idlist attribute and the later KeepOrder split use
                // the same separator. For example, 'A|B|C' becomes 'A,B,C'.
                if (IdListStr.Contains("|")) // Since order does seem to be lost if we do not distinguish between "," and "|"
                {
                    IdListStr = IdListStr.Replace("|", ",");
                    QueryLog.WriteLine("QueryUtil.GetItemsFromIds3 -> changed IdListStr to '" + IdListStr + "'", true);
                }
                string AmlString;
                // Without SelectStr the server returns its default properties. With it, config_id
                // is always selected first and SelectStr is appended directly, so it must begin
                // with a comma.
                if (String.IsNullOrEmpty(SelectStr))
                {
                    AmlString = "<AML><Item type='{0}' action='get' idlist=\"{1}\" ></Item></AML>";
                }
                else
                {
                    AmlString = "<AML><Item type='{0}' action='get' idlist=\"{1}\" select='config_id" + SelectStr + "'></Item></AML>";
                }

                // Type and ID list are XML-escaped before being formatted in, so quotes or
                // ampersands in them stay inside the attribute values.
                Item QueryRes = _Innovator.applyAML(String.Format(AmlString, SecurityElement.Escape(TypeStr), SecurityElement.Escape(IdListStr)));
                TmpTrace.Log("after _Innovator.applyAML");

                // An error result is logged and turned into an empty list rather than thrown.
                if (QueryRes.isError())
                {
                    QueryLog.WriteLine("QueryUtil.GetItemsFromIds -> QueryResultItem.isError(): '" + QueryRes.getErrorString() + "' / '" + QueryRes.getErrorDetail() + "'", true);
                    QueryLog.Flush();
                    return List;
                }

                List = ResultItemToList(IdListStr, KeepOrder, QueryLog, QueryRes);
                TmpTrace.Log("after ResultItemToList");
                return List;
            }
        }

        /// <summary>
        /// Turns a result item into a list. Items that fail CheckItem are skipped. With KeepOrder,
        /// items are re-sorted to follow the order of IDs in IdListStr; otherwise they stay in
        /// server order, duplicates included.
        /// </summary>
        private List<Item> ResultItemToList(string IdListStr, bool KeepOrder, TempFileWriter LocalLog, Item QueryResultItem)
        {
            List<Item> List = new List<Item>();
            List<string> OrderIdList = new List<string>();
            Dictionary<string, Item> ItemDict = new Dictionary<string, Item>();
            if (KeepOrder)
            {
                // IDs are compared exactly as they appear between commas, with no trimming.
                string[] IdList = IdListStr.Split(new char[] { ',' });
                for (int i = 0; i < IdList.Length; i++)
                {
                    OrderIdList.Add(IdList[i]);
                }
            }
           
            int CadCnt = QueryResultItem.getItemCount();
            for (int i = 0; i < CadCnt; i++)
            {
                Item CurrCad = QueryResultItem.getItemByIndex(i);
                // A bad entry is logged and skipped, so one failing item does not lose the rest of
                // the result.
                try
                {
                    _ArasUtilObj.CheckItem(CurrCad);
                }
                catch (Exception Ex)
                {
                    LocalLog.WriteLine("QueryUtil.GetItemsFromIds (checking current item) -> Exception: '{0}'", Ex.Message);
                    LocalLog.WriteLine("QueryUtil.GetItemsFromIds (checking current item) -> Stack Trace: {0}", Ex.StackTrace);
                    continue;
                }

                if (!KeepOrder)
                {
                    List.Add(CurrCad);
                }
                else if (!ItemDict.ContainsKey(CurrCad.getID()))
                {
                    ItemDict.Add(CurrCad.getID(), CurrCad);
                }
            }
            
            if (KeepOrder)
            {
                // Output follows the request. IDs the server did not return are skipped, and an ID
                // requested twice appears twice. For example, a request 'B,A,C' answered with A
                // and B gives [B, A].
                foreach (string CurrOrderId in OrderIdList)
                {
                    if (ItemDict.TryGetValue(CurrOrderId, out Item CurrItem))
                    {
                        List.Add(CurrItem);
                    }
                }
            }

            return List;
        }
        #endregion


        #region PerformQuery
        /// <summary>
        /// Convenience form. It builds a criteria map holding the classification (only if
        /// non-empty) and one key attribute, and queries with no row limit.
        /// </summary>
        public List<Item> PerformQuery(string PdmClass, string Classification, string KeyAttrName, string KeyAttrValue, bool UseNumbersAsDates = true, string Information = "")
        {
            IDictionary<string, string> Attributes = new Dictionary<string, string>();
            if (!_ArasUtilObj.IsNullOrEmpty(Classification))
            {
                Attributes.Add("classification", Classification);
            }
            Attributes.Add(KeyAttrName, KeyAttrValue);
            return PerformQuery(PdmClass, Attributes, UseNumbersAsDates, Information);
        }

        /// <summary>
        /// Runs the query with MaxResults 0, so no maxRecords is sent. The result item is flattened
        /// into a list through getItemCount and getItemByIndex.
        /// </summary>
        public List<Item> PerformQuery(string PdmClass, IDictionary<string, string> Attributes, bool UseNumbersAsDates = true, string Information = "")
        {
            Item QueryResult = PerformQuery(PdmClass, 0, Attributes, UseNumbersAsDates, Information);
            List<Item> List = new List<Item>();
            int Cnt = QueryResult.getItemCount();
            for (int i = 0; i < Cnt; i++)
            {
                Item CurrItem = QueryResult.getItemByIndex(i);
                List.Add(CurrItem);
            }
            return List;
        }

        /// <summary>
        /// Passes null for RequestGenerationInfo, so no generation ordering or id criterion is
        /// added.
        /// </summary>
        public Item PerformQuery(string PdmClass, int MaxResults, IDictionary<string, string> Attributes, bool UseNumbersAsDates = true, string Information = "")
        {
            return PerformQuery(PdmClass, MaxResults, Attributes, null, UseNumbersAsDates, Information);
        }

        /// <summary>
        /// Builds one AML get for the main type of PdmClass, applies it, and returns the raw
        /// result, which may be an error item. The Attributes dictionary is changed in place:
        /// generation may be added, custom results are merged in, all entries are cleared when an
        /// id is given, and comma-list entries are removed. Callers should therefore not reuse the
        /// dictionary they pass.
        /// </summary>
        public Item PerformQuery(string PdmClass, int MaxResults, IDictionary<string, string> Attributes, string RequestGenerationInfo, bool UseNumbersAsDates = true, string Information = "")
        {
            using (TimeTrace TmpTrace = new TimeTrace("QueryUtil.PerformQuery", _SessionInfo, true))
            {
                string OrderByStr = "";
                string RelationshipQueryStr = "";
                // Any non-null RequestGenerationInfo, even an empty string, requests ordering by
                // generation and adds an "id is not null" criterion.
                if (RequestGenerationInfo != null)
                {
                    OrderByStr = "orderBy='generation'";
                    RelationshipQueryStr = "<id condition='is not'>null</id>";
                }

                // A configured session sort attribute replaces the generation ordering entirely.
                string SortOrderStr = _SessionInfo.QueryOrderByAttribute();
                if (SortOrderStr != "")
                {
                    OrderByStr = "orderBy='";
                    OrderByStr += SortOrderStr;
                    OrderByStr += "'";
                }

                // CID value for new revisions where generation has not been defined nicely...
                if((Attributes.ContainsKey(_SessionInfo.RevisionAttribute()))&&(!Attributes.ContainsKey("generation")))
                {
                    Attributes.Add("generation", "*");
                }

                // AttributesChanged = { CurrDialogAttributeItemName, AmlString } --> Directly request selection
                // AttributesChanged = { CurrDialogAttributeItemName+"_singleValue", CurrValue } --> Submit changed attribute with single value

                IDictionary<string, string> AttributesChanged = CallCustomMethod_PreProcQryDlgAttrs(PdmClass, MaxResults, Attributes, RequestGenerationInfo, UseNumbersAsDates);
                // Returned entries override criteria of the same name and add new ones. Their
                // values are later copied raw into the AML, bypassing the type lookup and the
                // escaping.
                if (AttributesChanged != null)
                {
                    foreach(KeyValuePair<string, string> Curr in AttributesChanged)
                    {
                        if (!Attributes.ContainsKey(Curr.Key))
                        {
                            _Log.WriteLine("QueryUtil.PerformQuery -> adding changed attribute '" + Curr.Key + "' -> '" + Curr.Value + "'", true);
                            Attributes.Add(Curr.Key, Curr.Value);
                        }
                        else
                        {
                            _Log.WriteLine("QueryUtil.PerformQuery -> changing attribute '" + Curr.Key + "' from '" + Attributes[Curr.Key] + "' to '" + Curr.Value + "'", true);
                            Attributes[Curr.Key] = Curr.Value;
                        }
                    }
                }

                string IdListOption = "";
                // An 'id' criterion turns the query into an idlist get. Clearing the dictionary
                // drops every other criterion, including those just supplied by the custom method,
                // so the caching and value loops below have nothing left to do.
                if (Attributes.ContainsKey("id"))
                {
                    string IdList;
                    if(Attributes.TryGetValue("id", out IdList))
                    {
                        IdListOption = " idlist='" + SecurityElement.Escape(IdList) + "' ";
                        Attributes.Clear(); // No further details needed here
                    }
                }

                PdmNodeUtil PdmNodeUtilObj = new PdmNodeUtil();
                // Criteria always target the main type. A subclass part of PdmClass becomes a
                // classification condition further down.
                string PdmMainClass = PdmNodeUtilObj.GetPdmMainClass(PdmClass);

                // When no link-check attribute is configured, the CAD file part-number attribute
                // is used instead.
                string LinkCheckAttr = _SessionInfo.GetCadLinkCheckQueryAttribute();
                if (_ArasUtilObj.IsNullOrEmpty(LinkCheckAttr))
                {
                    LinkCheckAttr = _SessionInfo.GetCadFilePartNumberAttr();
                }

                bool UseCustomEnvironment;
                string[] CustomEnvAttrName;
                string[] CustomEnvAttrValue;
                _SessionInfo.UseCustomEnvironment(out UseCustomEnvironment, out CustomEnvAttrName, out CustomEnvAttrValue);

                // We assume maxRecords means: fetch maxRecords
                // Thus we have to request maxRecords+1 records, to get the information if there are more than maxRecords! 
                string AmlString = "<Item type='" + PdmMainClass + "' action='get' " + IdListOption + OrderByStr;
                // For example, MaxResults 50 requests maxRecords='51'. A value of 0 or below sets
                // no limit.
                if (MaxResults > 0)
                {
                    AmlString += " maxRecords='" + (MaxResults + 1).ToString() + "'";
                }
                string AttributesToSelect = _SessionInfo.GetPdmAttrsToRetrieve(PdmMainClass, true);
                _Log.WriteLine("QueryUtil.PerformQuery -> AttributesToSelect:'" + AttributesToSelect + "'", true);
                // A null select list leaves out the select attribute, so the server's default
                // selection applies.
                if (AttributesToSelect != null)
                {
                    AmlString += " select=\"";
                    AmlString += AttributesToSelect;
                    AmlString += "\"";
                }

                // CR query is much too slow if we do not restrict the queried info flags
                if ((!String.IsNullOrEmpty(Information))&&(Information != "-"))
                {
                    _Log.WriteLine("QueryUtil.PerformQuery -> Information:'" + Information + "'", true);
                    foreach (KeyValuePair<string, string> KV in _ArasUtilObj.StringToStringDict(Information, ",", "="))
                    {
                        _Log.WriteLine("'" + KV.Key + "' -> '" + KV.Value + "'", true);
                        AmlString += " " + KV.Key + "='" + SecurityElement.Escape(KV.Value) + "'";
                    }
                }
                // The opening tag is closed here. Everything appended after this point is a child
                // criterion or subquery.
                AmlString += " >";

                // Custom environment names are used only when the name and value arrays have the
                // same length. A name whose criterion holds several comma-separated values gets an
                // <or> block instead of a plain criterion.
                if ((UseCustomEnvironment)&&(CustomEnvAttrName.Length == CustomEnvAttrValue.Length))
                {
                    for (int i = 0; i < CustomEnvAttrName.Length; i++)
                    {
                        _Log.WriteLine("QueryUtil.PerformQuery -> custom environment attribute '" + CustomEnvAttrName[i] + "' / '" + CustomEnvAttrValue[i] + "'", true);
                        AmlString += EnableCommaSeparatedValuesForAttr(Attributes, CustomEnvAttrName[i]);
                    }
                }
                // Appending a null snippet adds nothing. An attribute with a single value
                // therefore stays in the dictionary and is handled by the regular loop below.
                AmlString += EnableCommaSeparatedValuesForAttr(Attributes, LinkCheckAttr);

                // The external-owner attribute gets the same comma-list handling as the link-check
                // attribute.
                string ExternalOwner = EnableCommaSeparatedValuesForAttr(Attributes, _SessionInfo.GetExternalOwnerAttrName());
                AmlString += ExternalOwner;

                _Log.WriteLine("QueryUtil.PerformQuery -> AmlString so far:'" + AmlString + "'", true);
                // The "id is not null" criterion is placed after the <or> blocks, among the other
                // child criteria.
                AmlString += RelationshipQueryStr;

                // Only when PdmClass names a subclass is the query narrowed by classification.
                if (PdmMainClass != PdmClass)
                {
                    string ItemSubClass = PdmNodeUtilObj.GetPdmSubClass(PdmClass);
                    AmlString += "<classification condition='eq'>" + ItemSubClass + "</classification>";
                }

                #region CacheProperties
                // The criteria that will reach ProcessRegularAttributeValue are collected first:
                // non-empty ones that the custom method did not supply. Their property definitions
                // for the main type can then be cached in one step before each one is looked up
                // individually.
                PdmTypeInfo TypeInfo = _SessionInfo.GetTypeInfo();
                List<string> PropertyCacheList = new List<string>();
                foreach (string CurrAttrName in Attributes.Keys)
                {
                    string AttrValue;
                    if (Attributes.TryGetValue(CurrAttrName, out AttrValue))
                    {
                        if (!String.IsNullOrEmpty(AttrValue))
                        {
                            if (AttributesChanged == null)
                            {
                                PropertyCacheList.Add(CurrAttrName);
                            }
                            else if (!AttributesChanged.ContainsKey(CurrAttrName))
                            {
                                PropertyCacheList.Add(CurrAttrName);
                            }
                        }
                    }
                }
                if (0 < PropertyCacheList.Count)
                {
                    TypeInfo.CacheProperties(PdmMainClass, PropertyCacheList);
                }

                // Custom-method entries are appended verbatim, since the method is expected to
                // return ready AML for them. All other entries are converted according to their
                // data type.
                foreach (string CurrAttrName in Attributes.Keys)
                {
                    string AttrValue;
                    if ((Attributes.TryGetValue(CurrAttrName, out AttrValue))&&(!_ArasUtilObj.IsNullOrEmpty(AttrValue)))
                    {
                        if (AttributesChanged == null)
                        {
                            AmlString = ProcessRegularAttributeValue(AmlString, UseNumbersAsDates, PdmMainClass, TypeInfo, CurrAttrName, AttrValue);
                        }
                        else if (!AttributesChanged.ContainsKey(CurrAttrName))
                        {
                            AmlString = ProcessRegularAttributeValue(AmlString, UseNumbersAsDates, PdmMainClass, TypeInfo, CurrAttrName, AttrValue);
                        }
                        else
                        {
                            _Log.WriteLine("QueryUtil.PerformQuery -> Special case (customer method), the AML string syntax is already expected here: " + AttrValue, true);
                            AmlString += AttrValue;
                        }
                    }
                }
                #endregion

                // CAD file queries always pull the native file item. When the requested authoring
                // tool is not the session's CAD client, the file in the configured external-format
                // property is fetched too, provided that setting is non-empty.
                if (_SessionInfo.IsCadFileType(PdmMainClass))
                {
                    if (Attributes.Keys.Contains("authoring_tool")
                           && _SessionInfo.GetSessionInfoDictionary().ContainsKey("cadClient")
                           && Attributes["authoring_tool"].Equals(_SessionInfo.GetSessionInfoDictionary()["cadClient"]))
                    {
                        AmlString += "<native_file>";
                        AmlString += "<Item type='File' action='get'></Item>";
                        AmlString += "</native_file>";
                    }
                    else
                    {
                        AmlString += "<native_file>";
                        AmlString += "<Item type='File' action='get'></Item>";
                        AmlString += "</native_file>";
                        if (!string.IsNullOrEmpty(_SessionInfo.GetSessionInfoDictionary()["ExternalCadFormatAttr"]))
                        {
                            AmlString += "<" + _SessionInfo.GetSessionInfoDictionary()["ExternalCadFormatAttr"] + ">";
                            AmlString += "<Item type='File' action='get'></Item>";
                            AmlString += "</" + _SessionInfo.GetSessionInfoDictionary()["ExternalCadFormatAttr"] + ">";
                        }
                    }
                }

                // With NX enabled, Family-classified CAD Structure relationships are fetched:
                // directly for CAD file types, or for BOM types through Part CAD to the linked CAD
                // item. CAD file types take the first branch.
                if ((_SessionInfo.UseNx())&&(_SessionInfo.IsCadFileType(PdmMainClass)))
                {
                    AmlString += "<Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships>";
                }
                else if ((_SessionInfo.UseNx())&&(_SessionInfo.IsArasBomObjectType(PdmMainClass)))
                {
                    AmlString += "<Relationships><Item type ='Part CAD' action='get' select='related_id'>";
                    AmlString += "<related_id><Item type ='CAD' action='get' select='id'>";
                    AmlString += "<Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships>";
                    AmlString += "</Item></related_id>";
                    AmlString += "</Item></Relationships>";
                }
                AmlString += "</Item>";

                _Log.WriteLine("QueryUtil.PerformQuery -> AmlString:", true);
                _Log.WriteLine(AmlString, true);

                TmpTrace.Log("created AML");
                // The finished AML is loaded and applied as one request. A single non-collection
                // result is logged in full, and the result is returned unchanged, so callers must
                // check it for errors themselves.
                Item Query = _Innovator.newItem();
                Query.loadAML(AmlString);
                Item Res = Query.apply();
                TmpTrace.Log("performed query");
                if ((Res != null)&&(!(Res.isCollection())))
                {
                    _Log.WriteLine("QueryUtil.PerformQuery -> single result:'" + Res.ToString() + "'", true);
                }
                return Res;
            }
        }


        /// <summary>
        /// Appends one criterion for AttrName, shaped by the property's data_type on the main type.
        /// Item properties become a nested keyed_name search, parseable dates become a one-second
        /// range, and everything else becomes an escaped like condition.
        /// </summary>
        private string ProcessRegularAttributeValue(string AmlString, bool UseNumbersAsDates, string PdmMainClass, PdmTypeInfo PdmTypeInfoObj, string AttrName, string AttrValue)
        {
            Item TypeInfoItem = PdmTypeInfoObj.GetProperty(PdmMainClass, AttrName);
            string DataType = TypeInfoItem.getProperty("data_type");
            _Log.WriteLine("QueryUtil.ProcessRegularAttributeValue -> '" + AttrName + "' / '" + DataType + "'", true);

            // For an item property the criterion searches the referenced type named by
            // data_source. For example, AttrName x with value P1 becomes <x><Item type='T'
            // action='get'><keyed_name condition='like'>P1</keyed_name></Item></x>.
            if ("item" == DataType)
            {
                string TypeName = TypeInfoItem.getPropertyAttribute("data_source", "name");
                AmlString += "<" + AttrName + ">";
                AmlString += "<Item type='" + TypeName + "' action='get'>";
                AmlString += "<keyed_name condition='like'>" + SecurityElement.Escape(AttrValue) + "</keyed_name>";
                AmlString += "</Item>";
                AmlString += "</" + AttrName + ">";
            }
            else
            {
                DateTime TmpDatetime = new DateTime();
                bool ConvertToDate = false;
                // A range is built only when UseNumbersAsDates is true, the type is 'date' and
                // DateTime.TryParse succeeds. Otherwise the text is matched with like.
                if (UseNumbersAsDates)
                {
                    if ("date" == DataType)
                    {
                        ConvertToDate = DateTime.TryParse(AttrValue, out TmpDatetime);
                    }
                }

                if (ConvertToDate)
                {
                    // The range covers exactly one second. A value parsed as 10:15:30 gives ge
                    // 10:15:30 and lt 10:15:31 on that day, so stored values within that second
                    // still match.
                    AmlString += "<and>";
                    AmlString += "<" + AttrName + " condition='ge'>" + TmpDatetime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + AttrName + ">";
                    AmlString += "<" + AttrName + " condition='lt'>" + TmpDatetime.AddSeconds(1).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + AttrName + ">";
                    AmlString += "</and>";
                }
                else
                {
                    AmlString += "<" + AttrName + " condition='like'>" + SecurityElement.Escape(AttrValue) + "</" + AttrName + ">";
                }
            }
            return AmlString;
        }


        /// <summary>
        /// These helpers each append one condition to AmlString and return the new string. Values
        /// are XML-escaped; attribute names are written as given.
        /// </summary>
        public string ReturnRegularAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString += "<" + AttrName + " condition='like'>" + SecurityElement.Escape(AttrValue) + "</" + AttrName + ">";
            return AmlString;
        }

        public string ReturnMoreThanAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString += "<" + AttrName + " condition=\"gt\">" + SecurityElement.Escape(AttrValue) + "</" + AttrName + ">";
            return AmlString;
        }

        public string ReturnLessThanAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString += "<" + AttrName + " condition=\"lt\">" + SecurityElement.Escape(AttrValue) + "</" + AttrName + ">";
            return AmlString;
        }

        /// <summary>
        /// Both bounds go into one element. For example, values 5 and 9 give &lt;x
        /// condition="between"&gt;5 and 9&lt;/x&gt;.
        /// </summary>
        public string ReturnBetweenAttrQueryString(string AmlString, string AttrName, string AttrValue1, string AttrValue2)
        {
            AmlString += "<" + AttrName + " condition=\"between\">" + SecurityElement.Escape(AttrValue1) + " and " + SecurityElement.Escape(AttrValue2) + "</" + AttrName + ">";
            return AmlString;
        }

        /// <summary>
        /// Builds the same one-second window as ProcessRegularAttributeValue, but without a data
        /// type check. Text that does not parse as a date falls back to a plain like condition.
        /// </summary>
        public string ReturnDateTimeAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            DateTime TmpDatetime = new DateTime();
            if (DateTime.TryParse(AttrValue, out TmpDatetime))
            {
                AmlString += "<and>";
                AmlString += "<" + AttrName + " condition='ge'>" + TmpDatetime.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + AttrName + ">";
                AmlString += "<" + AttrName + " condition='lt'>" + TmpDatetime.AddSeconds(1).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + AttrName + ">";
                AmlString += "</and>";
            }
            else
            {
                AmlString = ReturnRegularAttrQueryString(AmlString, AttrName, AttrValue);
            }
            return AmlString;
        }

        
        /// <summary>
        /// Lets a server method, named by the active config setting
        /// CustomMethod_PreProcQryDlgAttrs, rewrite the query criteria. Returns null when no method
        /// is configured, which PerformQuery treats as no changes.
        /// </summary>
        public IDictionary<string, string> CallCustomMethod_PreProcQryDlgAttrs(string PdmClass, int MaxResults, IDictionary<string, string> Attributes, string RequestGenerationInfo, bool UseNumbersAsDates = true)
        {
            using (new TimeTrace("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs", _SessionInfo))
            {
                IDictionary<string, string> CustomizedAttributes = null;
                string Method_CustomMethod_PreProcQryDlgAttrs = _SessionInfo.GetActiveConfigSetting("CustomMethod_PreProcQryDlgAttrs");
                if (!String.IsNullOrEmpty(Method_CustomMethod_PreProcQryDlgAttrs))
                {
                    _Log.WriteLine("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs -> Attributes (before call)", true);
                    foreach (KeyValuePair<string, string> Curr in Attributes)
                    {
                        _Log.WriteLine("'" + Curr.Key + "' -> '" + Curr.Value + "'", true);
                    }
                    // The method receives the type and classification split from PdmClass, the
                    // current criteria as a nested item, and the active configuration name. Its
                    // result is passed through CheckItem before being read back into a dictionary.
                    Item PdmQueryItem = _ArasUtilObj.CreateMethodItem(Method_CustomMethod_PreProcQryDlgAttrs);
                    string PdmType = "";
                    string PdmSubType = "";
                    PdmNodeUtil TmpPdmNodeUtil = new PdmNodeUtil();
                    TmpPdmNodeUtil.GetPdmClassInformation(PdmClass, ref PdmType, ref PdmSubType);
                    PdmQueryItem.setProperty("Type", PdmType);
                    PdmQueryItem.setProperty("Classification", PdmSubType);
                    Item AttributesItem = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, Attributes);
                    PdmQueryItem.setPropertyItem("QueryDialogAttrs", AttributesItem);
                    PdmQueryItem.setProperty(_SessionInfo.PwbConfigurationItemNameStr, _SessionInfo.SessionInfoDataObj.ActiveConfigurationObj.Name);
                    Item QueryResItem = PdmQueryItem.apply();

                    _ArasUtilObj.CheckItem(QueryResItem);
                    CustomizedAttributes = _ArasUtilObj.DialogAttrsItemToDictionary(QueryResItem);

                    _Log.WriteLine("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs -> ResultAttributes (after call)", true);
                    foreach (KeyValuePair<string, string> Curr in CustomizedAttributes)
                    {
                        _Log.WriteLine("'" + Curr.Key + "' -> '" + Curr.Value + "'", true);
                    }
                }

                return CustomizedAttributes;
            }
        }

        /// <summary>
        /// Turns a criterion holding several comma-separated values into an &lt;or&gt; of like
        /// conditions. For example, "A,B" gives &lt;or&gt;&lt;X condition = 'like'
        /// &gt;A&lt;/X&gt;&lt;X condition = 'like' &gt;B&lt;/X&gt;&lt;/or&gt;. A missing attribute,
        /// or a value with at most one non-empty part such as "A,", returns null and leaves the
        /// entry in place.
        /// </summary>
        private string EnableCommaSeparatedValuesForAttr(IDictionary<string, string> Attributes, string AttrName)
        {
            if (Attributes.ContainsKey(AttrName))
            {
                string[] LinkCheckValues = Attributes[AttrName].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (LinkCheckValues.Length > 1)
                {
                    string AmlSnippet = "<or>";
                    foreach (string CurrLinkCheckValue in LinkCheckValues)
                    {
                        AmlSnippet += "<" + AttrName + " condition = 'like' >" + SecurityElement.Escape(CurrLinkCheckValue) + "</" + AttrName + ">";
                    }
                    AmlSnippet += "</or>";
                    // Removing the entry keeps the later regular loop from adding a second
                    // condition for the same name.
                    Attributes.Remove(AttrName);
                    return AmlSnippet;
                }
            }
            return null;
        }
        #endregion
    }
}

/*
 * Builds and runs Innovator queries for the CAD sync code and returns the results as lists of
 * Items. ID queries pass from the set and list helpers through QueryItemsFromIds to
 * QueryItemsFromIdString. That method either sends an AML get with an idlist through
 * GetItemsByAml, or sends an SQL statement through applySQL. Both paths share ResultItemToList,
 * which skips failing items and can restore the requested ID order. Attribute queries pass from
 * QueryByClassification and QueryItemList to PerformQuery, which lets an optional configured
 * server method rewrite the attributes and then assembles AML text from session configuration and
 * property data types.
 */
#pragma warning disable 0618 // disable warning about old compatability for C version of PWB

using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;
using System.Security;

using Aras.IOM;

using PwbArasCommon;
using PwbServerAddin.Base;


namespace CadSync {
    /// <summary>
    /// This class provides query methods
    /// </summary>
    internal class ItemQueryService {

        /// <summary>
        /// These fields are set once in the constructor. _ArasUtil is built from the same session
        /// and log writer.
        /// </summary>
        private Innovator _Innovator;
        private PdmSessionInfo _PwbServer;
        private TempFileWriter _TempFileWriter;

        private ArasUtil _ArasUtil;


        public ItemQueryService(Innovator inn, PdmSessionInfo pwb, TempFileWriter tw) {
            _Innovator = inn;
            _PwbServer = pwb;
            _TempFileWriter = tw;

            _ArasUtil = new PwbServerAddin.Base.ArasUtil(this._PwbServer, this._TempFileWriter);
        }


        /// <summary>
        /// Get a list of items by type and IdList
        /// </summary>
        /// <param name="TypeStr">a string with an Aras Innovator Type value</param>
        /// <param name="IdList">a hashset with a list of Ids</param>
        /// <param name="PropertyMapping">a list with attributes to put in the select</param>
        /// <returns>a list of items</returns>
        public List<Aras.IOM.Item> GetItemsFromIdSet(string TypeStr, HashSet<string> IdList, List<string> PropertyMapping = null)
        {
            // The IDs are copied in whatever order the set enumerates them, so the order of the
            // result is not tied to insertion order.
            List<string> myList = new List<string>();
            foreach (string value in IdList)
            {
                myList.Add(value);
            }
            return GetItemsFromIdsWithSelect(TypeStr, myList, PropertyMapping);
        }


        /// <summary>
        /// Get a list of items by type and IdList
        /// </summary>
        /// <param name="TypeStr">a string with an Aras Innovator Type value</param>
        /// <param name="IdList">a list of strings with a list of Ids</param>
        /// <param name="PropertyMapping">a list with attributes to put in the select</param>
        /// <returns>a list of items</returns>
        public List<Aras.IOM.Item> GetItemsFromIdsWithSelect(string TypeStr, List<string> IdList, List<string> PropertyMapping = null)
        {
            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

            try
            {
                // Each property gets a leading comma, so [name, state] gives ",name,state".
                // Through QueryItemsFromIds, QueryItemsFromIdString and GetItemsByAml, this is
                // appended after config_id, giving select='config_id,name,state'. With no mapping,
                // the clause is empty and no select attribute is sent.
                StringBuilder selectBuilder = new StringBuilder();
                if (PropertyMapping != null)
                {
                    foreach (string property in PropertyMapping)
                    {
                        selectBuilder.Append(",");
                        selectBuilder.Append(property);
                    }
                }
                ResultList = this.QueryItemsFromIds(TypeStr, IdList, "QueryUtil.GetItemsFromIds", selectBuilder.ToString(), true);
            }
            catch (Exception E)
            {
                // The exception is logged and not rethrown. ResultList is assigned only after a
                // successful call, so an empty list is returned in that case.
                _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds -> Exception: '{0}'", E.Message);
                _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds -> Stack Trace: {0}", E.StackTrace);
            }

            // Logs found against requested, for example (2/3) when one ID matched nothing or its
            // item was skipped.
            _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds -> found (" + ResultList.Count.ToString() + "/" + IdList.Count.ToString() + ") items", true);

            return ResultList;
        }

        /**
         * return a list of items from an Innovator Type and a list of IDs
         * <param name="TypeStr">the Innovator type of the items</param>
         * <param name="IdList">a list of item IDs</param>
         * <param name="SelectClause">the select clause of the query</param>
         * <returns>a list of items</returns>
         * */
        public List<Aras.IOM.Item> GetItemsFromIdsBySelectString(string TypeStr, List<string> IdList, string SelectClause)
        {
            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

            try
            {
                // For example, [A1, B2] gives "A1,B2". That same string is what gets logged and
                // sent.
                string idListString = string.Join(",", IdList.ToArray());

                _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds -> TypeStr:'" + TypeStr + "', IdListStr:'" + idListString + "', IdList.Count:'" + IdList.Count + "'", true);
                _TempFileWriter.Flush();

                // An empty list or an empty joined ID string ends the query
                // early with an empty result and no round trip to the server.
                if (IdList.Count == 0 || _ArasUtil.IsNullOrEmpty(idListString))
                {
                    _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds -> no ID information, returning!", true);
                    _TempFileWriter.Flush();
                    return ResultList;
                }

                // SelectClause goes through unchanged and is appended straight after config_id in
                // GetItemsByAml, so it must begin with a comma, for example ",name".
                ResultList = this.QueryItemsFromIdString(TypeStr, idListString, "QueryUtil.GetItemsFromIds2", SelectClause, true);
            }
            catch (Exception E)
            {
                // As in GetItemsFromIdsWithSelect, the exception is only logged and an empty list
                // is returned.
                _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds2 -> Exception: '{0}'", E.Message);
                _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds2 -> Stack Trace: {0}", E.StackTrace);
            }

            _TempFileWriter.WriteLine("QueryUtil.GetItemsFromIds2 -> found (" + ResultList.Count.ToString() + "/" + IdList.Count.ToString() + ") items", true);
            _TempFileWriter.Flush();

            return ResultList;
        }

        /// <summary>
        /// Reads an XML block with Catia Queries and returns a list of matching items
        /// </summary>
        /// <param name="XmlElementWithQueries">an XML string with Query information</param>
        /// <returns>a list of items</returns>
        public List<Aras.IOM.Item> QueryItemsFromString(string XmlElementWithQueries)
        {
            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

            PdmNodeUtil nodeUtil = new PdmNodeUtil();

            // ParseIdListForQueryDict yields one Innovator type and its comma-joined ID string per
            // entry. Each type is queried on its own over AML, and the sub-results are appended in
            // the order the pairs are enumerated.
            foreach (KeyValuePair<string, string> dict in nodeUtil.ParseIdListForQueryDict(XmlElementWithQueries)) {
                List<Aras.IOM.Item> SubList = this.QueryItemsFromIdString(dict.Key, dict.Value, "QueryUtil.QueryItemsFromString", null, true);
                ResultList.AddRange(SubList);
            }

            return ResultList;
        }

        /// <summary>
        /// Reads an XmlElementList with Catia Queries and returns a list of matching items
        /// </summary>
        /// <param name="xmlElementCollection">XmlElements with Query information</param>
        /// <returns>a list of items</returns>
        public List<Aras.IOM.Item> QueryItemsFromXmlElements(ICollection<XmlElement> xmlElementCollection) {
            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

            PdmNodeUtil nodeUtil = new PdmNodeUtil();

            // Same per-type loop as QueryItemsFromString, but the type and ID pairs are grouped
            // from XmlElements instead of an XML string.
            foreach (KeyValuePair<string, string> dict in nodeUtil.GetIdListsByTypeFromXml(xmlElementCollection)) {
                List<Aras.IOM.Item> SubList = this.QueryItemsFromIdString(dict.Key, dict.Value, "QueryUtil.QueryItemsFromXmlElementList", null, true);
                ResultList.AddRange(SubList);
            }

            return ResultList;
        }

        /// <summary>
        /// Return a list of Item objects with a given type and a list of ids
        /// </summary>
        /// <param name="TypeStr">Type string, type of item to return</param>
        /// <param name="IdList">list of ids</param>
        /// <param name="caller">description of the caller</param>
        /// <param name="SelectClause"></param>
        /// <returns></returns>
        public List<Aras.IOM.Item> QueryItemsFromIds(string TypeStr, List<string> IdList, string caller, string SelectClause = null, bool useLegacyCatiaQueryStyle = true, bool useSqlQueryStyle = false, bool preserveIdListOrder = false, TempFileWriter customLogFile = null) { 
            // The IDs are joined with commas, for example [A, B] becomes "A,B".
            // QueryItemsFromIdString expects this form.
            string idListString = string.Join(",", IdList.ToArray());

            _TempFileWriter.WriteLine("QueryUtil.QueryItemsFromIds -> TypeStr:'" + TypeStr + "', IdListStr:'" + idListString + "', IdList.Count:'" + IdList.Count + "'", true);
            _TempFileWriter.Flush();

            // This is the same early exit as in GetItemsFromIdsBySelectString, so an empty ID list
            // never reaches the AML or SQL path.
            if (IdList.Count == 0 || _ArasUtil.IsNullOrEmpty(idListString))
            {
                _TempFileWriter.WriteLine("QueryUtil.QueryItemsFromIds -> no ID information, returning!", true);
                _TempFileWriter.Flush();
                return new List<Aras.IOM.Item>();
            }

            return this.QueryItemsFromIdString(TypeStr, idListString, caller, SelectClause, useLegacyCatiaQueryStyle, useSqlQueryStyle, preserveIdListOrder, customLogFile);
        }

        /// <summary>
        /// useSqlQueryStyle alone picks the path: false sends the ID string to GetItemsByAml, and
        /// true builds an SQL SELECT and sends it through applySQL. Both paths convert the result
        /// through ResultItemToList, and customLogFile redirects their logging.
        /// </summary>
        public List<Aras.IOM.Item> QueryItemsFromIdString(string TypeStr, string IdListStr, string callerDescription, string SelectClause = null, bool useLegacyCatiaQueryStyle = true, bool useSqlQueryStyle = false, bool preserveIdListOrder = false, TempFileWriter customLogFile = null)
        {
            _TempFileWriter.WriteLine("QueryUtil.QueryItemsFromIds '" + TypeStr + "' / '" + IdListStr + "' / '" + callerDescription + "' / '" + SelectClause + "' / '" + useSqlQueryStyle.ToString() + "' / '" + useLegacyCatiaQueryStyle.ToString() + "'", true);

            // The trace scope is disposed when either branch returns.
            using (TraceScope block = new TraceScope("QueryUtil.QueryItemsFromIds", _PwbServer, true))
            {
                if (!useSqlQueryStyle) {
                    return this.GetItemsByAml(TypeStr, IdListStr, SelectClause, preserveIdListOrder, customLogFile);

                } else {
                    TempFileWriter myFile = this._TempFileWriter;
                    if (customLogFile != null) {
                        myFile = customLogFile;
                    }

                    // The clause is used only if it consists solely of word characters,
                    // whitespace, commas, dots, asterisks and square brackets. Otherwise * is
                    // selected, so "name, [state]" passes and "name;" falls back to *.
                    string SelectClauseString = "*";
                    if (!string.IsNullOrEmpty(SelectClause) && Regex.IsMatch(SelectClause, @"^[\w\s,\.\*\[\]]+$")) {
                        SelectClauseString = SelectClause;
                    }

                    string tableName = _ArasUtil.GetTableNameFromItemType(TypeStr);
                    string colName = "ID";

                    // For example, table T and IDs "A1,B2" give SELECT * FROM [T] WHERE [T].ID IN
                    // ('A1','B2').
                    string QueryString = "SELECT " + SelectClauseString + " FROM [" + tableName + "] WHERE [" + tableName + "]." + colName + " IN (" + BuildQuotedIdList(IdListStr) + ")";

                    myFile.WriteLine("QueryUtil.QueryItemsFromIds > QueryString:'" + QueryString + "'", true);
                    Item ResultListAsMultipleItems = this._Innovator.applySQL(QueryString);

                    // The applySQL result is checked with a message naming the type before it is
                    // converted.
                    _ArasUtil.RequireItem(ResultListAsMultipleItems, "Object of type '" + TypeStr + "' does not exist.", null);

                    block.WriteMessage("after _Innovator.applySQL");


                    List<Aras.IOM.Item> ResultList = this.ResultItemToList(IdListStr, preserveIdListOrder, myFile, ResultListAsMultipleItems);

                    return ResultList;
                }

            }

        }

        /// <summary>
        /// Splits on commas, trims spaces and then single quotes, and keeps only IDs made of ASCII
        /// letters and digits, each wrapped in single quotes. For example, " 'AB12' ,x-1, C3" gives
        /// 'AB12','C3', and x-1 is dropped for its hyphen. Null or empty input gives an empty
        /// string.
        /// </summary>
        private static string BuildQuotedIdList(string IdListStr)
        {
            if (string.IsNullOrEmpty(IdListStr))
            {
                return string.Empty;
            }

            List<string> quotedIds = new List<string>();
            foreach (string id in IdListStr.Split(','))
            {
                string trimmedId = id.Trim().Trim('\'');
                if (Regex.IsMatch(trimmedId, "^[A-Za-z0-9]+$"))
                {
                    quotedIds.Add("'" + trimmedId + "'");
                }
            }
            return string.Join(",", quotedIds.ToArray());
        }

        /// <summary>
        /// Return a list of items for a given Innovator Type (saved in TypeStr) and a given list of items (saved in idListString). All attributes are taken into account.
        /// </summary>
        /// <param name="TypeStr"></param>
        /// <param name="IdListStr"></param>
        /// <param name="SelectClause"></param>
        /// <returns></returns>
        public List<Aras.IOM.Item> GetItemsByAml(string TypeStr, string IdListStr, string SelectClause = null, bool preserveIdListOrder = false, TempFileWriter customLogFile = null)
        {
            using (TraceScope block = new TraceScope("QueryUtil.GetItemsFromIds3", this._PwbServer, true))
            {
                List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

                TempFileWriter myFile = this._TempFileWriter;
                if (customLogFile != null)
                {
                    myFile = customLogFile;
                }

                myFile.WriteLine("QueryUtil.GetItemsFromIds3 -> '" + TypeStr + "', '" + IdListStr + "', '" + SelectClause + "'", true);

                // Pipe separators become commas, so "A|B" is sent as idlist "A,B". The changed
                // string is also what ResultItemToList splits to restore order.
                if (IdListStr.Contains("|")) {
                    IdListStr = IdListStr.Replace("|", ",");
                    myFile.WriteLine("QueryUtil.GetItemsFromIds3 -> changed IdListStr to '" + IdListStr + "'", true);
                }

                string tmp;
                // {0} and {1} receive the XML-escaped type and ID list. SecurityElement.Escape
                // escapes both quote kinds, so neither value can close its attribute.
                if (string.IsNullOrEmpty(SelectClause))
                {
                    tmp = "<AML><Item type='{0}' action='get' idlist=\"{1}\" ></Item></AML>";
                }
                else
                {
                    // SelectClause is joined into the format template itself before String.Format
                    // runs, so it must contain no { or } characters.
                    tmp = "<AML><Item type='{0}' action='get' idlist=\"{1}\" select='config_id" + SelectClause + "'></Item></AML>";
                }
                Item ResultListAsMultipleItems = this._Innovator.applyAML(String.Format(tmp, SecurityElement.Escape(TypeStr), SecurityElement.Escape(IdListStr)));
                block.WriteMessage("after _Innovator.applyAML");

                // An error result is logged with its error string and detail and yields an empty
                // list instead of an exception.
                if (ResultListAsMultipleItems.isError()) {
                    myFile.WriteLine("QueryUtil.GetItemsFromIds -> QueryResultItem.isError(): '" + ResultListAsMultipleItems.getErrorString() + "' / '" + ResultListAsMultipleItems.getErrorDetail() + "'", true);
                    myFile.Flush();
                    return ResultList;
                }

                ResultList = ResultItemToList(IdListStr, preserveIdListOrder, myFile, ResultListAsMultipleItems);
                block.WriteMessage("after ResultItemToList");

                return ResultList;
            }
        }

        /// <summary>
        /// With preserveIdListOrder false, items keep the server's order, duplicates included. With
        /// it true, items are indexed by ID, the first one for each ID is kept, and they are
        /// emitted in IdListStr order. IDs with no item are skipped, and a repeated ID repeats its
        /// item. For example, "C,A,B,A" with results B and A gives A, B, A. The split does not
        /// trim, so " A" would not match A.
        /// </summary>
        private List<Aras.IOM.Item> ResultItemToList(string IdListStr, bool preserveIdListOrder, TempFileWriter myFile, Item ResultListAsMultipleItems)
        {
            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();

            List<string> ids = new List<string>();
            Dictionary<string, Aras.IOM.Item> dict = new Dictionary<string, Aras.IOM.Item>();

            if (preserveIdListOrder)
            {
                string[] tmpArr = IdListStr.Split(',');
                for (int i = 0; i < tmpArr.Length; i++)
                {
                    ids.Add(tmpArr[i]);
                }
            }

            int ResultItemCount = ResultListAsMultipleItems.getItemCount();
            for (int i = 0; i < ResultItemCount; i++)
            {
                Aras.IOM.Item tmpItem = ResultListAsMultipleItems.getItemByIndex(i);

                try
                {
                    // An item that fails the check is logged and skipped, and the rest are still
                    // converted.
                    _ArasUtil.RequireItem(tmpItem);
                }
                catch (Exception E)
                {
                    myFile.WriteLine("QueryUtil.GetItemsFromIds (checking current item) -> Exception: '{0}'", E.Message);
                    myFile.WriteLine("QueryUtil.GetItemsFromIds (checking current item) -> Stack Trace: {0}", E.StackTrace);
                    continue;
                }

                if (!preserveIdListOrder)
                {
                    ResultList.Add(tmpItem);
                }
                else {
                    if (!dict.ContainsKey(tmpItem.getID())) {
                        dict.Add(tmpItem.getID(), tmpItem);
                    }
                }
            } // for (int i = 0; i < ResultItemCount; i++)

            if (preserveIdListOrder)
            {
                foreach (string key in ids)
                {
                    Aras.IOM.Item value;
                    if (dict.TryGetValue(key, out value))
                    {
                        ResultList.Add(value);
                    }
                }
            }

            return ResultList;
        }

        /// <summary>
        /// For example, catiaTypeString "Drawing", key "item_number" and value "12*" give
        /// {classification: Drawing, item_number: 12*}. PerformQuery may change this dictionary,
        /// but it is local to this call.
        /// </summary>
        public List<Aras.IOM.Item> QueryByClassification(string typeString, string catiaTypeString, string key, string value, bool useLatestVersions = true, string information = "")
        {
            IDictionary<string, string> dialogAttrDict = new Dictionary<string, string>();
            // The classification condition is added only when catiaTypeString is not
            // empty. Add throws if key is "classification" and that entry is already
            // present.
            if (!_ArasUtil.IsNullOrEmpty(catiaTypeString))
            {
                dialogAttrDict.Add("classification", catiaTypeString);
            }
            dialogAttrDict.Add(key, value);

            return this.QueryItemList(typeString, dialogAttrDict, useLatestVersions, information);
        }

        /// <summary>
        /// Perform a query in Innovator
        /// </summary>
        /// <param name="typeString">Innovator content Type</param>
        /// <param name="dialogAttrDict">Query dialog attributes</param>
        public List<Aras.IOM.Item> QueryItemList(string typeString, IDictionary<string, string> dialogAttrDict, bool useLatestVersions = true, string information = "")
        {
            // MaxResults 0 adds no maxRecords attribute, and QueryWithDefaults passes a null
            // caller, so no generation ordering is used. PerformQuery changes the given dictionary
            // in place: it may add generation, merge pre-processed entries, clear everything for
            // an id query and remove attributes turned into OR blocks. The caller's dictionary
            // differs afterwards.
            Aras.IOM.Item ResultListAsMultipleItems = this.QueryWithDefaults(typeString, 0, dialogAttrDict, useLatestVersions, information);

            List<Aras.IOM.Item> ResultList = new List<Aras.IOM.Item>();
            // Items are copied in the order the result item holds them.
            int ResultCount = ResultListAsMultipleItems.getItemCount();
            for (int i = 0; i < ResultCount; i++)
            {
                Aras.IOM.Item item = ResultListAsMultipleItems.getItemByIndex(i);
                ResultList.Add(item);
            }

            return ResultList;
        }

        public Aras.IOM.Item QueryWithDefaults(string typeString, int MaxResults, IDictionary<string, string> dialogAttrDict, bool useLatestVersions = true, string information = "")
        {
            // Passes a null caller, so PerformQuery adds neither generation ordering nor the id
            // selector.
            return this.PerformQuery(typeString, MaxResults, dialogAttrDict, null, useLatestVersions, information);
        }

        /// <summary>
        /// Perform query in Innovator
        /// </summary>
        /// <param name="typeString">Innovator content Type</param>
        /// <param name="MaxResults">maximum number of results, 0 for no limit</param>
        /// <param name="dialogAttrDict">Query dialog attributes</param>
        /// <param name="caller">if set, the results are ordered by generation</param>
        /// <returns></returns>
        public Aras.IOM.Item PerformQuery(string typeString, int MaxResults, IDictionary<string, string> dialogAttrDict, string caller, bool useLatestVersions = true, string information = "")
        {
            using (TraceScope block = new TraceScope("QueryUtil.PerformQuery", this._PwbServer, true))
            {
                string orderByClause = "";
                string generationSelectorString = "";
                // A non-null caller, whatever its value, orders by generation and adds an "id is
                // not null" condition to the query.
                if (caller != null)
                {
                    orderByClause = "orderBy='generation'";
                    generationSelectorString = @"<id condition='is not'>null</id>";
                }

                // A non-empty configured order replaces any earlier orderBy, including the
                // generation order chosen from the caller.
                string customOrderClause = this._PwbServer.GetQueryOrderByAttribute();
                if (customOrderClause != "")
                {
                    orderByClause = @"orderBy='";
                    orderByClause += customOrderClause;
                    orderByClause += @"'";
                }

                // When the revision attribute is queried and no generation entry exists,
                // generation "*" is added. It then runs through the regular attribute loop below
                // like any other entry.
                if (dialogAttrDict.ContainsKey(this._PwbServer.GetRevisionAttribute()) && !dialogAttrDict.ContainsKey("generation"))
                {
                    dialogAttrDict.Add("generation", "*");
                }

                IDictionary<string, string> newDlgAttrDict =
                    this.CallCustomPreProcessMethod(typeString, MaxResults, dialogAttrDict, caller, useLatestVersions);

                // Returned entries are added, or overwrite existing values. Keys that come from
                // newDlgAttrDict are later appended as raw AML text rather than converted as
                // regular attributes.
                if (newDlgAttrDict != null) {
                    foreach (KeyValuePair<string, string> newItem in newDlgAttrDict)
                    {
                        if (!dialogAttrDict.ContainsKey(newItem.Key)) {
                            _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> adding changed attribute '" + newItem.Key + "' -> '" + newItem.Value + "'", true);
                            dialogAttrDict.Add(newItem.Key, newItem.Value);
                        }
                        else {
                            _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> changing attribute '" + newItem.Key + "' from '" + dialogAttrDict[newItem.Key] + "' to '" + newItem.Value + "'", true);
                            dialogAttrDict[newItem.Key] = newItem.Value;
                        }
                    }
                }
                
                string idListClause = "";
                string idValue;
                // The escaped id value becomes an idlist attribute and all other dialog entries
                // are dropped, including pre-processed ones. Later parts that read the dictionary
                // then add nothing, while the classification, file and relationship parts still
                // can.
                if (dialogAttrDict.ContainsKey("id") && dialogAttrDict.TryGetValue("id", out idValue)) {
                    idListClause = " idlist='" + SecurityElement.Escape(idValue) + "' ";
                    // "id" invokes no attribute selectors
                    dialogAttrDict.Clear();
                }

                PdmNodeUtil nodeUtil = new PdmNodeUtil();
                // ArasType is the AML item type. When it differs from typeString, the GetSubClass
                // value is added below as an eq classification condition.
                string ArasType = nodeUtil.GetMainClass(typeString);

                string xmlGenBlockBeforeClassification = this._PwbServer.GetCadLinkCheckQueryAttribute();
                // If the configured block name is empty, the file part number
                // attribute is used instead.
                if (_ArasUtil.IsNullOrEmpty(xmlGenBlockBeforeClassification))
                {
                    xmlGenBlockBeforeClassification = this._PwbServer.GetFilePartNumberAttr();
                }

                bool addEnvironmentAttributes1;
                string[] otherEnvironmentAttrNameArr;
                string[] otherEnvironmentAttrValueArr;
                // Only the configured names drive the OR blocks below; the configured values are
                // just logged. A length mismatch between the two arrays skips the environment
                // attributes entirely.
                this._PwbServer.GetEnvironmentAttributes(out addEnvironmentAttributes1, out otherEnvironmentAttrNameArr, out otherEnvironmentAttrValueArr);

                String amlString = @"<Item type='" + ArasType + "' action='get' " + idListClause + orderByClause;
                // The limit is sent as one more record than requested, so 50 gives
                // maxRecords='51'.
                if (MaxResults > 0) {
                    amlString += " maxRecords='" + (MaxResults + 1) + "'";
                }
                
                // A null attribute string leaves out the select attribute, so the server decides
                // which properties come back.
                string attrToSelect = this._PwbServer.GetPdmAttributesString(ArasType, true, false);
                _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> AttributesToSelect:'" + attrToSelect + "'", true);
                if (attrToSelect != null) {
                    amlString += @" select=""";
                    amlString += attrToSelect;
                    amlString += @"""";
                }

                // Empty or "-" adds nothing. Otherwise the text is read as comma-separated
                // key=value pairs, for example "page=2,pagesize=25" gives page='2' pagesize='25'.
                // VerifyName throws XmlException for a key that is not a valid XML name.
                if (!string.IsNullOrEmpty(information) && information != "-") {
                    // in case there is custom additional information, e.g. how many items, pages,...
                    _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> Information:'" + information + "'", true);
                    foreach (KeyValuePair<string, string> item in _ArasUtil.ParseDictionary(information, ",", "=")) {
                        _TempFileWriter.WriteLine("'" + item.Key + "' -> '" + item.Value + "'", true);
                        amlString += " " + XmlConvert.VerifyName(item.Key) + "='" + SecurityElement.Escape(item.Value) + "'";
                    }
                }

                // Closes the Item start tag. Everything appended after this is a child condition
                // element.
                amlString += @" >";


                if (addEnvironmentAttributes1 && otherEnvironmentAttrNameArr.Length == otherEnvironmentAttrValueArr.Length)
                {
                    for (int i = 0; i < otherEnvironmentAttrNameArr.Length; i++)
                    {
                        _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> custom environment attribute '" + otherEnvironmentAttrNameArr[i] + "' / '" + otherEnvironmentAttrValueArr[i] + "'", true);
                        // A null return appends nothing, and the attribute then stays in the
                        // dictionary for the regular loop.
                        amlString += this.getProcessedORBlockWithReplacement(dialogAttrDict, otherEnvironmentAttrNameArr[i]);
                    }
                }

                // The block name configured above, or the file part number attribute, gets the
                // same OR handling as the environment attributes.
                amlString += this.getProcessedORBlockWithReplacement(dialogAttrDict, xmlGenBlockBeforeClassification);

                amlString += this.getProcessedORBlockWithReplacement(dialogAttrDict, this._PwbServer.GetExternalOwnerAttrName());

                _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> AmlString so far:'" + amlString + "'", true);
                amlString += generationSelectorString;

                if (ArasType != typeString)
                {
                    string ArasTypeCAD = nodeUtil.GetSubClass(typeString);
                    amlString += "<classification condition='eq'>" + ArasTypeCAD + "</classification>";
                }

                PdmTypeInfo builder = this._PwbServer.GetItemLoader();

                // Collects the non-empty keys that were not supplied by pre-processing. Their
                // property definitions are loaded in one CacheProperties call before the loop
                // below reads them one by one with GetCachedProperty.
                List<string> changedAttrList = new List<string>();
                foreach (string key in dialogAttrDict.Keys) {
                    string value;
                    if (dialogAttrDict.TryGetValue(key, out value) && !string.IsNullOrEmpty(value)) {
                        if (newDlgAttrDict == null || !newDlgAttrDict.ContainsKey(key))
                        {
                            changedAttrList.Add(key);
                        }
                    }
                }
                if (0 < changedAttrList.Count) { // don't even try to get the attribute list if there are no non-empty query attributes
                    builder.CacheProperties(ArasType, changedAttrList);
                }

                // Each non-empty entry is either converted by data type or, when it came from the
                // pre-process method, appended as raw AML.
                foreach (string key in dialogAttrDict.Keys)
                {
                    string value;
                    if (dialogAttrDict.TryGetValue(key, out value) && !this._ArasUtil.IsNullOrEmpty(value))
                    {
                        if (newDlgAttrDict == null) {
                            amlString = this.ProcessRegularAttributeValue(amlString, useLatestVersions, ArasType, builder, key, value);
                        }
                        else if (!newDlgAttrDict.ContainsKey(key)) {
                            amlString = this.ProcessRegularAttributeValue(amlString, useLatestVersions, ArasType, builder, key, value);
                        }
                        else {
                            // special case (customer method), the AML string syntax is already expected here
                            _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> Special case (customer method), the AML string syntax is already expected here: " + value, true);
                            amlString += value;
                        }
                    }
                }

                // Both branches request native_file as a File sub-query. The extra file property
                // named by ExternalCadFormatAttr is requested only when authoring_tool does not
                // match the session's cadClient.
                if (this._PwbServer.IsCadClass(ArasType))
                {
                    // The indexer on GetSessionValues() in the else branch throws
                    // KeyNotFoundException if "ExternalCadFormatAttr" is not configured.
                    if (dialogAttrDict.Keys.Contains("authoring_tool") && this._PwbServer.GetSessionValues().ContainsKey("cadClient") && dialogAttrDict["authoring_tool"].Equals(this._PwbServer.GetSessionValues()["cadClient"])) {
                        amlString += "<native_file>";
                        amlString += "<Item type='File' action='get'></Item>";
                        amlString += "</native_file>";
                    }
                    else
                    {
                        amlString += "<native_file>";
                        amlString += "<Item type='File' action='get'></Item>";
                        amlString += "</native_file>";
                        if (!string.IsNullOrEmpty(this._PwbServer.GetSessionValues()["ExternalCadFormatAttr"])) {
                            amlString += "<" + this._PwbServer.GetSessionValues()["ExternalCadFormatAttr"] + ">";
                            amlString += "<Item type='File' action='get'></Item>";
                            amlString += "</" + this._PwbServer.GetSessionValues()["ExternalCadFormatAttr"] + ">";
                        }
                    }
                }

                // For NX, a CAD item gets its Family CAD Structure relationships. A Part gets the
                // same, reached through its Part CAD related CAD items.
                if (this._PwbServer.IsNxClient() && this._PwbServer.IsCadClass(ArasType))
                {
                    amlString += "<Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships>";
                }
                else if (this._PwbServer.IsNxClient() && this._PwbServer.IsPartClass(ArasType))
                {
                    amlString += "<Relationships><Item type ='Part CAD' action='get' select='related_id'><related_id><Item type ='CAD' action='get' select='id'><Relationships><Item type ='CAD Structure' classification='Family' action='get' select='id,related_id,classification' ></Item></Relationships></Item></related_id></Item></Relationships>";
                }

                amlString += "</Item>";

                _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> AmlString:", true);
                _TempFileWriter.WriteLine(amlString, true);

                block.WriteMessage("created AML");


                // The AML is loaded into a new item and applied, and the result is returned as it
                // comes back, error items included. Callers such as QueryItemList read it only
                // through getItemCount and getItemByIndex.
                Innovator myInnovator = this._Innovator;
                Item itemNode = myInnovator.newItem();
                itemNode.loadAML(amlString);
                Aras.IOM.Item dbRet = itemNode.apply();


                block.WriteMessage("performed query");

                if (dbRet != null && !dbRet.isCollection())
                {
                    _TempFileWriter.WriteLine("QueryUtil.PerformQuery -> single result:'" + dbRet.ToString() + "'", true);
                }


                return dbRet;
            }
        }

        /// <summary>
        /// The key is checked as an XML name, and its property definition is read from the cache
        /// filled in PerformQuery. Item properties become a nested keyed_name like query, dates
        /// become a one-second window when useLatestVersions is true, and every other value becomes
        /// an escaped like condition. The result is the input AML with the new condition appended.
        /// </summary>
        private string ProcessRegularAttributeValue(string amlString, bool useLatestVersions, string ArasType, PdmTypeInfo builder, string key, string value)
        {
            key = XmlConvert.VerifyName(key);
            Item node = builder.GetCachedProperty(ArasType, key);
            string data_type = node.getProperty("data_type");
            _TempFileWriter.WriteLine("QueryUtil.ProcessRegularAttributeValue -> '" + key + "' / '" + data_type + "'", true);

            // special handling for 'Item' data_type, e.g. in case of CAD -> Part CAD JournalPartNames
            if ("item" == data_type)
            {
                // The type of the nested item is read from the name attribute of the property's
                // data_source.
                string tmpType = node.getPropertyAttribute("data_source", "name");
                amlString += "<" + key + ">";
                amlString += "<Item type='" + tmpType + "' action='get'>";
                amlString += "<keyed_name condition='like'>" + SecurityElement.Escape(value) + "</keyed_name>";
                amlString += "</Item>";
                amlString += "</" + key + ">";
            }
            else {
                DateTime tmpDate = new DateTime();
                bool tmpParsed = false;
                if (useLatestVersions && "date" == data_type) {
                    tmpParsed = DateTime.TryParse(value, out tmpDate);
                }

                if (tmpParsed)
                {
                    amlString += "<and>";
                    // The lower bound is inclusive and the upper bound exclusive, so the window
                    // covers the one parsed second, e.g. 10:15:30 gives ge 10:15:30 and lt
                    // 10:15:31. The format drops the time zone and any fraction of a second.
                    amlString += "<" + key + " condition='ge'>" + tmpDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + key + ">";
                    amlString += "<" + key + " condition='lt'>" + tmpDate.AddSeconds(1.0).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + key + ">";
                    amlString += "</and>";
                }
                else
                {
                    amlString += "<" + key + " condition='like'>" + SecurityElement.Escape(value) + "</" + key + ">";
                }
            }

            return amlString;
        }

        /// <summary>
        /// The key is used as the element name as given, so it must be a valid XML name; only the
        /// value is escaped. The same holds for the other Append methods.
        /// </summary>
        public string AppendLikeCondition(string amlString, string key, string value)
        {
            amlString += "<" + key + " condition='like'>" + SecurityElement.Escape(value) + "</" + key + ">";
            return amlString;
        }

        public string AppendGreaterThanCondition(string amlString, string key, string value)
        {
            amlString += "<" + key + " condition=\"gt\">" + SecurityElement.Escape(value) + "</" + key + ">";
            return amlString;
        }

        public string AppendLessThanCondition(string amlString, string key, string value)
        {
            amlString += "<" + key + " condition=\"lt\">" + SecurityElement.Escape(value) + "</" + key + ">";
            return amlString;
        }

        public string AppendBetweenCondition(string amlString, string key, string fromValue, string toValue)
        {
            // For example, fromValue 1 and toValue 5 give <key condition="between">1 and 5</key>.
            amlString += "<" + key + " condition=\"between\">" + SecurityElement.Escape(fromValue) + " and " + SecurityElement.Escape(toValue) + "</" + key + ">";
            return amlString;
        }

        /// <summary>
        /// Builds the same one-second window as ProcessRegularAttributeValue, but does not depend
        /// on useLatestVersions. A value that does not parse as a date becomes a like condition.
        /// </summary>
        public string AppendDateCondition(string amlString, string key, string value)
        {
            DateTime tmpDate = new DateTime();
            if (DateTime.TryParse(value, out tmpDate))
            {
                amlString += "<and>";
                amlString += "<" + key + " condition='ge'>" + tmpDate.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + key + ">";
                amlString += "<" + key + " condition='lt'>" + tmpDate.AddSeconds(1.0).ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss") + "</" + key + ">";
                amlString += "</and>";
            }
            else
            {
                amlString = this.AppendLikeCondition(amlString, key, value);
            }
            return amlString;
        }

        /// <summary>
        /// Call the configured custom method to pre-process the query dialog attributes
        /// </summary>
        /// <returns>the changed attributes, or null if no custom method is configured</returns>
        public IDictionary<string, string> CallCustomPreProcessMethod(string typeString, int MaxResults, IDictionary<string, string> dialogAttrDict, string caller, bool useLatestVersions = true)
        {
            using (new TraceScope("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs", this._PwbServer, true))
            {
                IDictionary<string, string> resultDict = null;
                // With no configured method name, null is returned and PerformQuery leaves the
                // dictionary as it was.
                string methodName = this._PwbServer.GetConfigValue("CustomMethod_PreProcQryDlgAttrs");
                if (!string.IsNullOrEmpty(methodName))
                {
                    _TempFileWriter.WriteLine("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs -> Attributes (before call)", true);
                    foreach (KeyValuePair<string, string> pair in dialogAttrDict)
                    {
                        _TempFileWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value + "'", true);
                    }

                    Item methodItem = _ArasUtil.CreateMethodItem(methodName);
                    PdmNodeUtil nodeUtil = new PdmNodeUtil();
                    string mainClass = "";
                    string subClass = "";
                    // typeString is split into a main class and a subclass, which are sent as the
                    // Type and Classification properties.
                    nodeUtil.SplitClassPath(typeString, ref mainClass, ref subClass);
                    methodItem.setProperty("Type", mainClass);
                    methodItem.setProperty("Classification", subClass);
                    // The current dialog attributes travel to the server method as one item
                    // property.
                    Item attrItem = _ArasUtil.DialogAttrsDictionaryToItem(this._Innovator, dialogAttrDict);
                    methodItem.setPropertyItem("QueryDialogAttrs", attrItem);
                    // The configuration name is passed so the server method can read the same
                    // configuration.
                    methodItem.setProperty(this._PwbServer.GetConfigurationItemNameKey(), this._PwbServer.GetSessionData().SessionState.Name);
                    // The method result is checked, then read back into a dictionary. That
                    // dictionary holds the entries PerformQuery merges and treats as raw AML.
                    Item resultItem = methodItem.apply();
                    _ArasUtil.RequireItem(resultItem);
                    resultDict = _ArasUtil.DialogAttrsItemToDictionary(resultItem);

                    _TempFileWriter.WriteLine("QueryUtil.CallCustomMethod_PreProcQryDlgAttrs -> ResultAttributes (after call)", true);
                    foreach (KeyValuePair<string, string> pair in resultDict)
                    {
                        _TempFileWriter.WriteLine("'" + pair.Key + "' -> '" + pair.Value + "'", true);
                    }
                }

                return resultDict;
            }
        }

        /// <summary>
        /// Splits the attribute's value on commas and drops empty parts. With two or more parts it
        /// returns an OR of like conditions and removes the attribute, so the regular loop does not
        /// add it again. For example, "A*,B*" gives &lt;or&gt; with one like element for A* and one
        /// for B*. With a single part, such as "A,", or with the attribute absent, it returns null
        /// and leaves the entry unchanged.
        /// </summary>
        private string getProcessedORBlockWithReplacement(IDictionary<string, string> dialogAttrDict, string attrName) 
        {
            if (dialogAttrDict.ContainsKey(attrName))
            {
                string[] valueArr = dialogAttrDict[attrName].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (valueArr.Length > 1) {
                    string orExpression = "<or>";
                    foreach (string addValue in valueArr) {
                        orExpression = orExpression + "<" + attrName + " condition = 'like' >" + SecurityElement.Escape(addValue) + "</" + attrName + ">";
                    }
                    orExpression += "</or>";

                    dialogAttrDict.Remove(attrName);

                    return orExpression;
                }
            }

            return null;
        }
    }
}

/*
 * Supplies shared constants and helpers for server code working against Aras Innovator.
 * ExpressionNames builds configuration-expression property names from a lowercase "ts_" prefix
 * plus fixed suffixes, alongside item type names and operator keywords. ArasUtilities joins and
 * splits delimited text. It also serializes flat and two-level string dictionaries into a
 * pipe-and-equals format that its Parse methods read back, and it rejects keys or values that
 * contain a separator. It reads Variable items after a session-cache lookup, opens per-database,
 * per-user trace files and tests identity membership. It changes item ownership under a
 * temporarily granted Super User identity, which a finally block revokes only when that call
 * granted it.
 */
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Security;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin.Base;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace CadSync
{
    /// <summary>
    /// Static initializers of these readonly strings run in declaration order, so PropertyPrefix,
    /// DateProperty and the other bases must stay above the fields built from them; a field read
    /// before its initializer runs is still null, and null concatenated with "filter" would quietly
    /// give "filter" without the prefix.
    /// </summary>
    internal class ExpressionNames
    {
        /// <summary>
        /// Evaluates to "ts_", so every derived property name below is lowercase, e.g.
        /// FilterProperty is "ts_filter" and LotProperty is "ts_lot".
        /// </summary>
        private static readonly string PropertyPrefix = ("TS_").ToLower();

        public static readonly string FilterProperty = PropertyPrefix + "filter";

        public static readonly string NameProperty = PropertyPrefix + "name";


        public static readonly string OptionName = "TS_Option";

        public static readonly string ConfigurationExpressionProperty = PropertyPrefix + "configuration_expression";

        public static readonly string ConfigurationExpressionIdProperty = PropertyPrefix + "configuration_expression_id";

        public static readonly string OperationProperty = PropertyPrefix + "operation";

        private const string TypePrefix = "TS_";
        private const string FromSuffix = "_from";
        private const string ToSuffix = "_to";
        private const string NumberSuffix = "_nb";

        public const string Levels = "levels";

        public const string LeftToRight = "leftToRight";

        public static readonly string LotProperty = PropertyPrefix + ("Lot").ToLower();

        public static readonly string DateProperty = PropertyPrefix + ("Date").ToLower();

        public static readonly string MilestoneProperty = PropertyPrefix + ("Milestone").ToLower();

        private const string MilestoneWord = "Milestone";
        private const string LotWord = "Lot";
        private const string DateWord = "Date";

        private static readonly string RangeBase = PropertyPrefix + ("Range").ToLower();

        private const string RangeWord = "Range";

        /// <summary>
        /// RangeBase plus "_from" gives "ts_range_from"; the rank, date and milestone pairs follow
        /// the same pattern, e.g. "ts_milestone_to".
        /// </summary>
        public static readonly string RangeFromProperty = RangeBase + FromSuffix;

        public static readonly string RangeToProperty = RangeBase + ToSuffix;

        public static readonly string RankBase = PropertyPrefix + ("Rank").ToLower();

        private const string OptionWord = "Option";

        public static readonly string RankFromProperty = RankBase + FromSuffix;

        public static readonly string RankToProperty = RankBase + ToSuffix;

        public static readonly string DateFromProperty = DateProperty + FromSuffix;

        private const string SerialWord = "Serial";
        private const string NumberWord = "Number";

        public static readonly string DateToProperty = DateProperty + ToSuffix;

        public static readonly string MilestoneFromProperty = MilestoneProperty + FromSuffix;

        public static readonly string MilestoneToProperty = MilestoneProperty + ToSuffix;


        private const string RankWord = "Rank";

        /// <summary>
        /// Adds the "_nb" suffix before the range suffixes, so the pair below is
        /// "ts_serial_nb_from" and "ts_serial_nb_to".
        /// </summary>
        public static readonly string SerialBase = ((PropertyPrefix + ("Serial").ToLower()) + NumberSuffix);

        public static readonly string SerialFromProperty = SerialBase + FromSuffix;

        public static readonly string SerialToProperty = SerialBase + ToSuffix;


        public const string ConfigurationExpressionName = "TS_ConfigurationExpression";

        public const string BomConfigurationName = "TS_BOMConfiguration";

        public const string ConfExprBomConfigName = "TS_ConfExprBOMConfig";

        /// <summary>
        /// Lowercases the whole concatenation, giving "ts_option", while the item type name
        /// OptionName keeps its mixed case "TS_Option".
        /// </summary>
        public static readonly string OptionProperty = (PropertyPrefix + ("Option")).ToLower();

        public const string PvOptionName = "TS_PVOption";

        public const string ProductVariantName = "TS_ProductVariant";

        public const string SubexpressionName = "TS_Subexpression";

        public const string LotName = "TS_Lot";

        public const string MilestoneName = "TS_Milestone";

        /// <summary>
        /// Not lowercased like its neighbours, but "ts_" plus "size" is already lowercase.
        /// </summary>
        public static readonly string SizeProperty = (PropertyPrefix + ("size"));

        /// <summary>
        /// Human-readable titles, kept apart from the lowercase property names above.
        /// </summary>
        public static class DisplayLabels
        {
            public static readonly string ClassificationTitle = "classification";

            public const string DateIntervalTitle = ("Date Interval");

            public const string LotTitle = "Lot";

            public static readonly string SerialRangeTitle = "Serial Range";

            public const string OptionTitle = "Option";

            public static readonly string MilestoneRangeTitle = "Milestone Range";

            public static readonly string SerialNumberMilestoneTitle = "Serial Number Milestone";

            public static readonly string DateMilestoneTitle = "Date Milestone";

            public static readonly string RankRangeTitle = "Rank Range";
        }

        /// <summary>
        /// Operator keywords kept as uppercase literal strings.
        /// </summary>
        public static class LogicOperators
        {
            public const string NopOperator = "NOP";

            public const string NotOperator = "NOT";

            public const string AndOperator = "AND";

            public const string OrOperator = "OR";
        }
    }


    /// <summary>
    /// Holds no fields, so each result depends only on the arguments and the server state they
    /// query; OpenTempFileWriter keeps its lookups in the caller's ref arguments instead.
    /// </summary>
    internal class ArasUtilities
    {
        public void RequireNotNull(object value) => this.RequireNotNull(value, null);

        /// <summary>
        /// Throws PwbException for a null value; with a message the text is the message plus "
        /// (object is null)", e.g. "Part missing (object is null)", otherwise just "object is
        /// null".
        /// </summary>
        public void RequireNotNull(object value, string message)
        {
            if (value == null)
            {
                throw new PwbException((message != null) ? (message + " (object is null)") : "object is null", "");
            }
        }

        public bool IsNullOrEmpty(string text) => CommonUtil.IsEmptyText(text);

        /// <summary>
        /// With defaultTrue set, an empty value and any text other than "false" in any case count
        /// as true, so "no" yields true; otherwise only "true" in any case counts, so "yes" yields
        /// false.
        /// </summary>
        public bool ReadBoolFlag(string value, bool defaultTrue = false)
        {
            if (defaultTrue)
            {
                if (this.IsNullOrEmpty(value))
                {
                    return true;
                }
                // Reached only when IsNullOrEmpty returned false; a null value reaching ToLower
                // throws.
                bool isFalse = value.ToLower().Equals("false");
                if (isFalse)
                {
                    return false;
                }
                return true;
            }
            else
            {
                if (this.IsNullOrEmpty(value))
                {
                    return false;
                }
                bool isTrue = value.ToLower().Equals("true");
                return isTrue;
            }
        }

        public string TrimBraces(string text) => this.TrimChars(text, '{', '}');

        /// <summary>
        /// TrimStart and TrimEnd strip every repeated leading or trailing character, so "{{id}}"
        /// becomes "id"; a null text throws NullReferenceException.
        /// </summary>
        public string TrimChars(string text, char startChar, char endChar)
        {
            text = text.TrimStart(startChar);
            return text.TrimEnd(endChar);
        }

        public string JoinWithSeparator(string separator, string[] parts)
        {
            // Presizes the builder at 32 characters per part plus separators, e.g. three parts
            // with "," give 2 + 96 = 98; an empty array gives minus the separator length, and the
            // next line lifts anything below one to 1 because StringBuilder rejects a negative
            // capacity.
            int capacity = (separator.Length * (parts.Length - 1)) + (parts.Length * 32);
            capacity = (capacity > 0) ? capacity : 1;
            StringBuilder stringBuilder = new StringBuilder(capacity);
            for (int i = 0; i < parts.Length; i++)
            {
                stringBuilder.Append(parts[i]);
                bool hasNext = i < (parts.Length - 1);
                if (hasNext)
                {
                    stringBuilder.Append(separator);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The default option value 0 is StringSplitOptions.None, so empty pieces are kept: "a||b"
        /// with "|" yields "a", "", "b".
        /// </summary>
        public string[] SplitByDelimiter(string text, string delimiter = "|", StringSplitOptions options = 0) => text.Split(new string[]
        {
            delimiter
        }, options);

        public List<string> SplitToList(string text, string delimiter = "|", StringSplitOptions options = 0)
        {
            List<string> list = new List<string>();
            foreach (string part in this.SplitByDelimiter(text, delimiter, options))
            {
                list.Add(part);
            }
            return list;
        }

        /// <summary>
        /// Writes each dictionary with SerializeDictionary and joins the results with
        /// listSeparator, e.g. {a=1, b=2} and {c=3} give "a=1|b=2||c=3"; an empty list yields "".
        /// </summary>
        public string ParseNestedDictionary(List<Dictionary<string, string>> dictionaries, string listSeparator = "||", string pairSeparator = "|", string keyValueSeparator = "=")
        {
            StringBuilder stringBuilder = new StringBuilder();
            int count = 0;
            foreach (Dictionary<string, string> dictionary in dictionaries)
            {
                string serialized = this.SerializeDictionary(dictionary, pairSeparator, keyValueSeparator, "", "");
                stringBuilder.Append(serialized);
                int next;
                count = (next = count + 1);
                // count is incremented before the check, so no separator follows the last
                // dictionary.
                bool hasNext = next < dictionaries.Count;
                if (hasNext)
                {
                    stringBuilder.Append(listSeparator);
                }
            }
            return stringBuilder.ToString();
        }

        public string JoinList(List<string> items, string separator = "|")
        {
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < items.Count; i++)
            {
                stringBuilder.Append(items[i]);
                bool hasNext = i < (items.Count - 1);
                if (hasNext)
                {
                    stringBuilder.Append(separator);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Splits on commas only, with no trimming, so "a, b,a" yields {"a", " b"}; an empty string
        /// yields a set holding one empty string.
        /// </summary>
        public HashSet<string> SplitToSet(string text)
        {
            HashSet<string> hashSet = new HashSet<string>();
            string[] parts = text.Split(",".ToCharArray());
            foreach (string part in parts)
            {
                bool isNew = !hashSet.Contains(part);
                if (isNew)
                {
                    hashSet.Add(part);
                }
            }
            return hashSet;
        }

        /// <summary>
        /// Joins with commas in the set's enumeration order, which HashSet does not guarantee to
        /// match insertion order.
        /// </summary>
        public string JoinSet(HashSet<string> items)
        {
            StringBuilder stringBuilder = new StringBuilder();
            int count = 0;
            foreach (string item in items)
            {
                stringBuilder.Append(item);
                int next;
                count = (next = count + 1);
                bool hasNext = next < items.Count;
                if (hasNext)
                {
                    stringBuilder.Append(",");
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Writes each outer key, keySeparator, then its inner dictionary, joining entries with
        /// entrySeparator: {P:{a=1}, Q:{b=2, c=3}} becomes "P||a=1|||Q||b=2|c=3", which
        /// ParseDictionaryOfDictionaries reads back.
        /// </summary>
        public string SerializeDictionary(IDictionary<string, IDictionary<string, string>> dictionary, string entrySeparator = "|||", string keySeparator = "||", string pairSeparator = "|", string keyValueSeparator = "=")
        {
            StringBuilder stringBuilder = new StringBuilder();
            int count = 0;
            foreach (KeyValuePair<string, IDictionary<string, string>> keyValuePair in dictionary)
            {
                // The outer separators are passed as the inner call's reserved separators, so
                // inner keys and values containing "|||" or "||" are rejected; the outer keys
                // themselves go unchecked.
                string serializedValue = this.SerializeDictionary(keyValuePair.Value, pairSeparator, keyValueSeparator, entrySeparator, keySeparator);
                string entry = keyValuePair.Key + keySeparator + serializedValue;
                stringBuilder.Append(entry);
                int next;
                count = (next = count + 1);
                bool hasNext = next < dictionary.Count;
                if (hasNext)
                {
                    stringBuilder.Append(entrySeparator);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Each key and value is checked against every separator before it is written, so the
        /// output splits back unambiguously; null or empty keys and values pass the check.
        /// </summary>
        public string SerializeDictionary(IDictionary<string, string> dictionary, string pairSeparator = "|", string keyValueSeparator = "=", string reservedSeparator = "", string otherReservedSeparator = "")
        {
            StringBuilder stringBuilder = new StringBuilder();
            int count = 0;
            foreach (KeyValuePair<string, string> keyValuePair in dictionary)
            {
                this.EnsureNoSeparator("Key", keyValuePair.Key, pairSeparator);
                this.EnsureNoSeparator("Key", keyValuePair.Key, keyValueSeparator);
                this.EnsureNoSeparator("Value", keyValuePair.Value, pairSeparator);
                this.EnsureNoSeparator("Value", keyValuePair.Value, keyValueSeparator);
                // Empty reserved separators are skipped because string.Contains with an empty
                // string is true for every non-empty value and would reject all input.
                bool checkReserved = !string.IsNullOrEmpty(reservedSeparator);
                if (checkReserved)
                {
                    this.EnsureNoSeparator("Key", keyValuePair.Key, reservedSeparator);
                    this.EnsureNoSeparator("Value", keyValuePair.Value, reservedSeparator);
                }
                bool checkOtherReserved = !string.IsNullOrEmpty(otherReservedSeparator);
                if (checkOtherReserved)
                {
                    this.EnsureNoSeparator("Key", keyValuePair.Key, otherReservedSeparator);
                    this.EnsureNoSeparator("Value", keyValuePair.Value, otherReservedSeparator);
                }
                stringBuilder.Append(keyValuePair.Key + keyValueSeparator + keyValuePair.Value);
                int next;
                count = (next = count + 1);
                bool hasNext = next < dictionary.Count;
                if (hasNext)
                {
                    stringBuilder.Append(pairSeparator);
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// By the same Contains rule, pairSeparator and keyValueSeparator must be non-empty or
        /// every non-empty key is rejected; a null separator makes Contains throw
        /// ArgumentNullException.
        /// </summary>
        private void EnsureNoSeparator(string label, string value, string separator)
        {
            bool isEmpty = string.IsNullOrEmpty(value);
            if (!isEmpty)
            {
                bool containsSeparator = value.Contains(separator);
                if (containsSeparator)
                {
                    throw new PwbException(string.Concat(new string[]
                    {
                        "The \"",
                        label,
                        "\" string \"",
                        value,
                        "\" contains the \"",
                        separator,
                        "\" substring, this is not allowed !"
                    }), "");
                }
            }
        }

        /// <summary>
        /// Splits on entrySeparator before keySeparator, because the shorter "||" also occurs
        /// inside "|||" and would cut entries in the wrong places. Each entry must yield exactly
        /// two parts: "P||a=1" gives key P with inner text "a=1", while "P" alone or "P||x||y"
        /// throws PwbException. A repeated key makes Dictionary.Add throw; null or empty text
        /// returns an empty dictionary.
        /// </summary>
        public IDictionary<string, IDictionary<string, string>> ParseDictionaryOfDictionaries(string text, string entrySeparator = "|||", string keySeparator = "||", string pairSeparator = "|", string keyValueSeparator = "=")
        {
            Dictionary<string, IDictionary<string, string>> dictionary = new Dictionary<string, IDictionary<string, string>>();
            bool isEmpty = string.IsNullOrEmpty(text);
            Dictionary<string, IDictionary<string, string>> result;
            if (isEmpty)
            {
                result = dictionary;
            }
            else
            {
                string[] entries = text.Split(new string[]
                {
                    entrySeparator
                }, StringSplitOptions.None);
                foreach (string entry in entries)
                {
                    string[] nameValue = entry.Split(new string[]
                    {
                        keySeparator
                    }, StringSplitOptions.None);
                    bool invalid = nameValue.Length != 2;
                    if (invalid)
                    {
                        throw new PwbException(string.Concat(new string[]
                        {
                            "ArasUtil.StringToStringDictionary -> NameValueArray.Length == ",
                            nameValue.Length.ToString(),
                            " != 2 for string '",
                            entry,
                            "' !"
                        }), "");
                    }
                    string key = nameValue[0];
                    string valueText = nameValue[1];
                    // An inner text of "", as written for an empty inner dictionary, parses to an
                    // empty dictionary, so "P||" round-trips.
                    IDictionary<string, string> innerDictionary = this.ParseDictionary(valueText, pairSeparator, keyValueSeparator);
                    dictionary.Add(key, innerDictionary);
                }
                result = dictionary;
            }
            return result;
        }

        /// <summary>
        /// Every piece between pair separators must contain keyValueSeparator exactly once, so
        /// "a=1|b=" gives a=1 and b="" but "a=1|" (empty trailing piece) and "a=b=c" throw
        /// PwbException; a duplicate key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public IDictionary<string, string> ParseDictionary(string text, string pairSeparator = "|", string keyValueSeparator = "=")
        {
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            bool isEmpty = string.IsNullOrEmpty(text);
            Dictionary<string, string> result;
            if (isEmpty)
            {
                result = dictionary;
            }
            else
            {
                string[] pairs = text.Split(new string[]
                {
                    pairSeparator
                }, StringSplitOptions.None);
                foreach (string pair in pairs)
                {
                    string[] nameValue = pair.Split(new string[]
                    {
                        keyValueSeparator
                    }, StringSplitOptions.None);
                    bool invalid = nameValue.Length != 2;
                    if (invalid)
                    {
                        throw new PwbException(string.Concat(new string[]
                        {
                            "ArasUtil.StringToStringDictionary -> NameValueArray.Length == ",
                            nameValue.Length.ToString(),
                            " != 2 for string '",
                            pair,
                            "' !"
                        }), "");
                    }
                    string key = nameValue[0];
                    string value = nameValue[1];
                    dictionary.Add(key, value);
                }
                result = dictionary;
            }
            return result;
        }

        /// <summary>
        /// Reads the session cache first and queries the Variable item only when no string is
        /// cached; the comparison is exact and case-sensitive, so "True" yields false, as does a
        /// failed lookup, which leaves "".
        /// </summary>
        public bool IsVariableTrue(Innovator innovator, string variableName)
        {
            CachingHelper.TryGetFromSessionCache(variableName, out object cached);
            string text = cached as string;
            bool notCached = text == null;
            if (notCached)
            {
                this.TryGetVariableValue(innovator, variableName, out text);
            }
            return text != null && text == "true";
        }

        /// <summary>
        /// Each out value is the cached object cast with as, so a missing entry or a non-string
        /// object gives null.
        /// </summary>
        public void LoadSessionValues(string firstKey, string secondKey, string thirdKey, string fourthKey, out string firstValue, out string secondValue, out string thirdValue, out string fourthValue)
        {
            CachingHelper.TryGetFromSessionCache(firstKey, out object cached1);
            firstValue = (cached1 as string);
            CachingHelper.TryGetFromSessionCache(secondKey, out object cached2);
            secondValue = (cached2 as string);
            CachingHelper.TryGetFromSessionCache(thirdKey, out object cached3);
            thirdValue = (cached3 as string);
            CachingHelper.TryGetFromSessionCache(fourthKey, out object cached4);
            fourthValue = (cached4 as string);
        }

        /// <summary>
        /// The first three values reach AddOrUpdateSessionCache unguarded, and it throws
        /// ArgumentNullException on null, so they must be non-null; only the fourth is skipped when
        /// null. The flag is stored as "true" or "false", the exact text IsVariableTrue matches.
        /// </summary>
        public void StoreSessionValues(string flagKey, bool flagValue, string firstKey, string secondKey, string thirdKey, string fourthKey, string firstValue, string secondValue, string thirdValue, string fourthValue)
        {
            CachingHelper.AddOrUpdateSessionCache(flagKey, flagValue ? "true" : "false");
            CachingHelper.AddOrUpdateSessionCache(firstKey, firstValue);
            CachingHelper.AddOrUpdateSessionCache(secondKey, secondValue);
            CachingHelper.AddOrUpdateSessionCache(thirdKey, thirdValue);
            bool hasFourth = fourthValue != null;
            if (hasFourth)
            {
                CachingHelper.AddOrUpdateSessionCache(fourthKey, fourthValue);
            }
        }

        /// <summary>
        /// The ref arguments act as caches kept by the caller: each empty one is filled on the
        /// first call and reused afterwards. Without a directory, or when traceUsers lists names
        /// and the login is not among them, it returns a TempFileWriter with empty directory and
        /// name.
        /// </summary>
        public TempFileWriter OpenTempFileWriter(Innovator innovator, string directoryVariable, string usersVariable, string filePrefix, ref string directory, ref string loginName, ref string databaseName, ref string traceUsers, bool writerFlag = false)
        {
            bool noDirectory = string.IsNullOrEmpty(directory);
            if (noDirectory)
            {
                string text;
                bool found = this.TryGetVariableValue(innovator, directoryVariable, out text);
                if (found)
                {
                    directory = text;
                }
            }
            // If the lookup fails or gives an empty value, directory stays empty and the variable
            // is queried again on the next call.
            bool stillNoDirectory = string.IsNullOrEmpty(directory);
            TempFileWriter result;
            if (stillNoDirectory)
            {
                result = new TempFileWriter("", "", FileMode.Append, false);
            }
            else
            {
                // The login is resolved before the user filter below, which matches against it.
                bool noLogin = string.IsNullOrEmpty(loginName);
                if (noLogin)
                {
                    string userID = innovator.getUserID();
                    Item item = innovator.getItemById("User", userID);
                    this.RequireItem(item, "Object of type 'User' does not exist.", null);
                    loginName = item.getProperty("login_name");
                }
                bool noDatabase = string.IsNullOrEmpty(databaseName);
                if (noDatabase)
                {
                    databaseName = innovator.getConnection().GetDatabaseName();
                }
                // Builds prefix + database + "_" + login + ".txt", e.g. prefix "trace_", database
                // "Main" and login "admin" give "trace_Main_admin.txt".
                StringBuilder stringBuilder = new StringBuilder(filePrefix);
                stringBuilder.Append(databaseName + "_");
                stringBuilder.Append(loginName);
                stringBuilder.Append(".txt");
                // null marks traceUsers as not yet looked up, while "" means no filter; a failed
                // lookup sets it to "", so tracing then covers every user.
                bool usersUnknown = traceUsers == null;
                if (usersUnknown)
                {
                    this.TryGetVariableValue(innovator, usersVariable, out traceUsers);
                }
                bool allUsers = string.IsNullOrEmpty(traceUsers);
                if (allUsers)
                {
                    result = new TempFileWriter(directory, stringBuilder.ToString(), FileMode.Append, writerFlag);
                }
                else
                {
                    // The list is pipe-separated and compared by ordinal string equality, so
                    // "Admin" does not match the login "admin" and spaces around names are kept.
                    bool userListed = traceUsers.Split(new char[]
                    {
                        '|'
                    }).Contains(loginName);
                    if (userListed)
                    {
                        result = new TempFileWriter(directory, stringBuilder.ToString(), FileMode.Append, writerFlag);
                    }
                    else
                    {
                        result = new TempFileWriter("", "", FileMode.Append, false);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// On a null or error result value becomes "" and the method returns false; otherwise value
        /// is the item's value property, which may itself be null.
        /// </summary>
        public bool TryGetVariableValue(Innovator innovator, string variableName, out string value)
        {
            Item item = innovator.newItem("Variable", "get");
            item.setProperty("name", variableName);
            Item variable = item.apply();
            bool failed = variable == null || variable.isError();
            bool result;
            if (failed)
            {
                value = "";
                result = false;
            }
            else
            {
                value = variable.getProperty("value");
                result = true;
            }
            return result;
        }

        public void RequireItem(Item item) => this.RequireItem(item, null, null);

        public void RequireItem(Item item, string message, string detail = null) => CommonUtil.CheckItem(item, message, detail);

        /// <summary>
        /// A null item or a negative item count gives an empty array; otherwise the result holds
        /// getItemByIndex for each index in order.
        /// </summary>
        public Item[] ToItemArray(Item item)
        {
            bool isNull = item == null;
            Item[] result;
            if (isNull)
            {
                result = new Item[0];
            }
            else
            {
                int count = Math.Max(0, item.getItemCount());
                Item[] items = new Item[count];
                for (int i = 0; i < count; i++)
                {
                    Item itemByIndex = item.getItemByIndex(i);
                    items[i] = itemByIndex;
                }
                result = items;
            }
            return result;
        }

        /// <summary>
        /// Prefers the single node; only when node is null does it concatenate each entry of
        /// nodeList, and with neither it returns "". A null item throws NullReferenceException.
        /// </summary>
        public string GetItemXml(Item item)
        {
            StringBuilder stringBuilder = new StringBuilder();
            bool hasNode = item.node != null;
            if (hasNode)
            {
                stringBuilder.Append(item.node.OuterXml);
            }
            else
            {
                bool hasNodeList = item.nodeList != null;
                if (hasNodeList)
                {
                    for (int i = 0; i < item.nodeList.Count; i++)
                    {
                        XmlNode xmlNode = item.nodeList[i];
                        stringBuilder.Append(xmlNode.OuterXml);
                    }
                }
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Looks up the identity by keyed name and checks its id against the active identity list
        /// of the current call context, so identities added with GrantIdentity count too. A null
        /// name or a failed lookup yields false.
        /// </summary>
        public bool IsIdentityMember(Innovator innovator, PdmSessionInfo sessionInfo, string identityName)
        {
            bool noName = identityName == null;
            bool result;
            if (noName)
            {
                result = false;
            }
            else
            {
                Item identityItem = innovator.getItemByKeyedName("Identity", identityName);
                bool failed = identityItem == null || identityItem.isError();
                if (failed)
                {
                    result = false;
                }
                else
                {
                    CallContext callContext = ((IOMConnection)innovator.getConnection()).CCO;
                    result = callContext.Permissions.IdentityListHasId(callContext.Permissions.IdentitiesList, identityItem.getID());
                }
            }
            return result;
        }

        /// <summary>
        /// Runs the edit with the Super User identity granted and revokes it in the finally block
        /// only when this call added it, so an identity the caller already held stays in place even
        /// if apply throws. The action is "update" when getLockStatus returns 1 and "edit"
        /// otherwise, and owned_by_id is set from the owner item.
        /// </summary>
        protected Item ReassignItemOwner(Innovator innovator, Item item, Item owner)
        {
            Identity identity = Identity.GetByName("Super User");
            bool granted = this.GrantIdentity(innovator, identity);
            Item result;
            try
            {
                item.getLockStatus();
                string action = (item.getLockStatus() == 1) ? "update" : "edit";
                Item update = innovator.newItem(item.getType(), action);
                update.setID(item.getID());
                update.setAttribute("version", "0");
                update.setPropertyItem("owned_by_id", owner);
                result = update.apply();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (granted)
                {
                    this.RevokeIdentity(innovator, identity);
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same elevated sequence as ReassignItemOwner, but writes an empty owned_by_id
        /// instead of an owner item.
        /// </summary>
        protected Item ClearItemOwner(Innovator innovator, Item item)
        {
            Identity identity = Identity.GetByName("Super User");
            bool granted = this.GrantIdentity(innovator, identity);
            Item result;
            try
            {
                item.getLockStatus();
                string action = (item.getLockStatus() == 1) ? "update" : "edit";
                Item update = innovator.newItem(item.getType(), action);
                update.setID(item.getID());
                update.setAttribute("version", "0");
                update.setProperty("owned_by_id", "");
                result = update.apply();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (granted)
                {
                    this.RevokeIdentity(innovator, identity);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns false without granting when the identity is already active, so callers that
        /// revoke only on true never remove an identity they did not add.
        /// </summary>
        public bool GrantIdentity(Innovator innovator, Identity identity)
        {
            CallContext callContext = ((IOMConnection)innovator.getConnection()).CCO;
            if (callContext.Permissions.IdentityListHasId(callContext.Permissions.IdentitiesList, identity.Id))
            {
                return false;
            }
            callContext.Permissions.GrantIdentity(identity);
            // Returns whether this call's grant added the identity to the active list; the
            // owner-change methods use this result to decide whether to revoke.
            return callContext.Permissions.IdentityListHasId(callContext.Permissions.IdentitiesList, identity.Id);
        }

        /// <summary>
        /// Revokes unconditionally; the owner-change methods call it only after a true result from
        /// GrantIdentity.
        /// </summary>
        public void RevokeIdentity(Innovator innovator, Identity identity)
        {
            CallContext callContext = ((IOMConnection)innovator.getConnection()).CCO;
            callContext.Permissions.RevokeIdentity(identity);
        }
    }

    /// <summary>
    /// Holds named objects of any type in a public, mutable dictionary; every holder of the bag
    /// reads and writes the same map.
    /// </summary>
    internal class ContextBag
    {
        public IDictionary<string, object> Items = new Dictionary<string, object>();
    }
}

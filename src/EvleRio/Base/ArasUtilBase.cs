/*
 * Gathers helpers for Aras server methods: null and item checks, boolean parsing, and flat string
 * encodings of lists, sets and one- or two-level dictionaries. Each nesting level uses its own
 * separator ('=' inside a pair, then '|', '||', '|||'), and the dictionary writers reject keys or
 * values containing the separators they are given, so the matching parsers can split them back. A
 * second group reads Variable items and the session cache to decide whether and where a
 * per-database, per-user log file is written. AddOwner and RemoveOwner change an item's owner
 * while the Super User identity is granted, revoking it in a finally block.
 */
using Aras.IOM;
using Aras.Server.Core;
using Aras.Server.Security;
using NordelixArasCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace EvleRio.Base
{
    /// <summary>
    /// Holds no fields, so every method works only on its arguments, the Innovator connection
    /// passed in, the static CachingHelper session cache and the static Permissions state.
    /// </summary>
    class ArasUtilBase
    {
        public ArasUtilBase()
        {
        }

        public void CheckForNull(object ObjToCheck)
        {
            CheckForNull(ObjToCheck, null);
        }

        public void CheckForNull(object ObjToCheck, String ErrorStringIfNull)
        {
            if (null == ObjToCheck)
            {
                // With the message 'Part missing' the exception text becomes 'Part missing (object
                // is null)'; without a message it is just 'object is null'.
                throw new NordelixException((ErrorStringIfNull != null ? (ErrorStringIfNull + " (object is null)") : "object is null"), "");
            }
        }

        public Boolean IsNullOrEmpty(String Str)
        {
            return CommonUtil.IsNullOrEmpty(Str);
        }

        /// <summary>
        /// The default decides which spelling is tested. With DefaultValue false only a
        /// case-insensitive 'true' (for example 'TRUE') gives true, and null, empty or any other
        /// text gives false. With DefaultValue true only a case-insensitive 'false' gives false,
        /// and null, empty or 'abc' give true.
        /// </summary>
        public Boolean ParseBoolean(String BoolValue, bool DefaultValue = false)
        {
            if (!DefaultValue)
            {
                if (IsNullOrEmpty(BoolValue))
                {
                    return false;
                }

                if (BoolValue.ToLower().Equals("true"))
                {
                    return true;
                }

                return false;
            }

            //DefaultValue

            if (IsNullOrEmpty(BoolValue))
            {
                return true;
            }

            //Parse the value
            if (BoolValue.ToLower().Equals("false"))
            {
                return false;
            }

            return true;
        }

        public String TrimString(String StringToTrim)
        {
            // Strips every leading '{' and every trailing '}', so '{{A1B2}}' becomes 'A1B2'.
            return TrimString(StringToTrim, '{', '}');
        }

        /// <summary>
        /// TrimStart and TrimEnd remove whole runs of the character, not just one. The input must
        /// not be null, since TrimStart is called on it directly.
        /// </summary>
        public String TrimString(String StringToTrim, char StartChar, char EndChar)
        {
            //Remove from head
            StringToTrim = StringToTrim.TrimStart(StartChar);

            //Remove from tail
            StringToTrim = StringToTrim.TrimEnd(EndChar);

            return StringToTrim;
        }

        /// <summary>
        /// Puts JoinString between items and none after the last, so ', ' with {'a','b','c'} gives
        /// 'a, b, c'. The capacity guess assumes about 32 characters per item.
        /// </summary>
        public String StringJoin(String JoinString, String[] Array)
        {
            int LengthToReserve = JoinString.Length * (Array.Length - 1) + Array.Length * 32;

            // For an empty array the estimate is minus JoinString.Length, and StringBuilder
            // rejects a negative capacity, so the value is raised to 1. The loop then appends
            // nothing and the result is an empty string.
            LengthToReserve = LengthToReserve > 0 ? LengthToReserve : 1;

            StringBuilder SBCommaSeparatedString = new StringBuilder(LengthToReserve);

            for (int i = 0; i < Array.Length; i++)
            {
                SBCommaSeparatedString.Append(Array[i]);

                if (i < Array.Length - 1)
                {
                    SBCommaSeparatedString.Append(JoinString);
                }
            }

            return SBCommaSeparatedString.ToString();
        }

        /// <summary>
        /// Splits on the whole delimiter string, not on its separate characters, so '||' turns
        /// 'a||b|c' into 'a' and 'b|c'. With the default None option empty pieces are kept, so
        /// 'a||b' split on '|' gives three items.
        /// </summary>
        public String[] StringToArray(String stringToParse, String delimiter = "|", StringSplitOptions options = StringSplitOptions.None)
        {
            return stringToParse.Split(new[] { delimiter }, options);
        }

        /// <summary>
        /// Copies the StringToArray result into a new list, so the same delimiter and split-option
        /// rules apply.
        /// </summary>
        public List<String> StringToList(String StringToParse, String delimiter = "|", StringSplitOptions options = StringSplitOptions.None)
        {
            List<String> ResultList = new List<String>();

            foreach (String item in StringToArray(StringToParse, delimiter, options))
            {
                ResultList.Add(item);
            }

            return ResultList;
        }

        /// <summary>
        /// Serializes each dictionary with StringDictToString and puts levelThreeDelimiter only
        /// between dictionaries, using the counter i. For example, [{a=1, b=2}, {c=3}] becomes
        /// 'a=1|b=2||c=3'.
        /// </summary>
        public String ListDictToString(List<Dictionary<String, String>> listOfDict, String levelThreeDelimiter = "||", String levelTwoDelimiter = "|", String levelOneDelimiter = "=")
        {
            StringBuilder SBListOfDictAsString = new StringBuilder();

            int i = 0;
            foreach (Dictionary<String, String> Dict in listOfDict)
            {
                String DictAsString = StringDictToString(Dict, levelTwoDelimiter, levelOneDelimiter);
                SBListOfDictAsString.Append(DictAsString);

                if (++i < listOfDict.Count)
                {
                    SBListOfDictAsString.Append(levelThreeDelimiter);
                }
            }

            return SBListOfDictAsString.ToString();
        }

        /// <summary>
        /// An empty list gives an empty string.
        /// </summary>
        public String ListToString(List<String> list, String delimiter = "|")
        {
            StringBuilder SBResult = new StringBuilder();

            for (int i = 0; i < list.Count; i++)
            {
                SBResult.Append(list[i]);

                if (i < list.Count - 1)
                {
                    //Add delimiter after every entry except the last one
                    SBResult.Append(delimiter);
                }
            }

            return SBResult.ToString();
        }

        /// <summary>
        /// Splits on commas only and does not trim, so 'a, b,a' gives the items 'a', ' b' and 'a',
        /// and the set {'a', ' b'}.
        /// </summary>
        public HashSet<String> StringToHashSet(String StringToParse)
        {
            HashSet<String> HashSetResult = new HashSet<String>();

            foreach (String StrItem in StringToParse.Split(",".ToCharArray()))
            {
                if (!HashSetResult.Contains(StrItem))
                {
                    HashSetResult.Add(StrItem);
                }
            }

            return HashSetResult;
        }

        /// <summary>
        /// Writes the items comma-separated in the set's enumeration order, which HashSet does not
        /// tie to insertion order. A round trip through StringToHashSet keeps the members but not
        /// necessarily their order.
        /// </summary>
        public String HashSetToString(HashSet<String> HashSetObj)
        {
            StringBuilder SBResult = new StringBuilder();

            int i = 0;
            foreach (String StrItem in HashSetObj)
            {
                SBResult.Append(StrItem);

                if (++i < HashSetObj.Count)
                {
                    SBResult.Append(",");
                }
            }

            return SBResult.ToString();
        }

        /// <summary>
        /// Writes each outer entry as Key + '||' + its inner dictionary and puts '|||' between
        /// outer entries. For example, {P: {x=1, y=2}, Q: {z=3}} gives 'P||x=1|y=2|||Q||z=3'.
        /// StringToStringDictDict with the same separators reverses it.
        /// </summary>
        public String StringDictDictToString(IDictionary<String, IDictionary<String, String>> Dict, String LevelFourString = "|||", String LevelThreeString = "||", String LevelTwoString = "|", String LevelOneString = "=")
        {
            StringBuilder SBResultStr = new StringBuilder();

            int i = 0;
            foreach (var Entry in Dict)
            {
                // The two outer separators are passed in so inner keys and values are also checked
                // against them; a value holding '||' would otherwise split wrongly when parsed
                // back.
                String ValueStr = StringDictToString(Entry.Value, LevelTwoString, LevelOneString, LevelFourString, LevelThreeString);
                String ResultStr = Entry.Key + LevelThreeString + ValueStr;

                SBResultStr.Append(ResultStr);

                if (++i < Dict.Count)
                {
                    SBResultStr.Append(LevelFourString);
                }
            }

            return SBResultStr.ToString();
        }

        /// <summary>
        /// Writes Key + LevelOneString + Value pairs separated by LevelTwoString in the
        /// dictionary's enumeration order, so {a=1, b=2} gives 'a=1|b=2'. The two optional strings
        /// are only checked for, never written, and an empty one skips its check.
        /// </summary>
        public String StringDictToString(IDictionary<String, String> Dict, String LevelTwoString = "|", String LevelOneString = "=", String LevelFourStringForChecking = "", String LevelThreeStringForChecking = "")
        {
            StringBuilder SBResultStr = new StringBuilder();

            int i = 0;
            foreach (var Entry in Dict)
            {
                // A key or value that contains a separator is rejected because the parser splits
                // on these strings. For example, a pair written as 'a=b=c' would no longer split
                // into exactly two parts.
                CheckSubstringNotContained("Key", Entry.Key, LevelTwoString);
                CheckSubstringNotContained("Key", Entry.Key, LevelOneString);
                CheckSubstringNotContained("Value", Entry.Value, LevelTwoString);
                CheckSubstringNotContained("Value", Entry.Value, LevelOneString);

                if (!string.IsNullOrEmpty(LevelFourStringForChecking))
                {
                    CheckSubstringNotContained("Key", Entry.Key, LevelFourStringForChecking);
                    CheckSubstringNotContained("Value", Entry.Value, LevelFourStringForChecking);
                }

                if (!string.IsNullOrEmpty(LevelThreeStringForChecking))
                {
                    CheckSubstringNotContained("Key", Entry.Key, LevelThreeStringForChecking);
                    CheckSubstringNotContained("Value", Entry.Value, LevelThreeStringForChecking);
                }

                SBResultStr.Append(Entry.Key + LevelOneString + Entry.Value);

                if (++i < Dict.Count)
                {
                    SBResultStr.Append(LevelTwoString);
                }
            }

            return SBResultStr.ToString();
        }

        /// <summary>
        /// Null or empty strings pass; otherwise a match throws a NordelixException naming the
        /// field, the string and the separator. Contains returns true for an empty SubStr, so
        /// separators passed here must be non-empty, which is why StringDictToString skips the
        /// optional checks when those strings are empty.
        /// </summary>
        private void CheckSubstringNotContained(String Name, String StrToCheck, String SubStr)
        {
            if (string.IsNullOrEmpty(StrToCheck))
            {
                return;
            }

            if (StrToCheck.Contains(SubStr))
            {
                throw new NordelixException("The \"" + Name + "\" string \"" + StrToCheck + "\" contains the \"" + SubStr + "\" substring, this is not allowed !", "");
            }
        }

        /// <summary>
        /// Splits first on LevelFourString, then each part on LevelThreeString into key and inner
        /// text, then the inner text with StringToStringDict. The longest separator must go first
        /// because '|' is contained in '||' and '|||'. Trace: 'P||x=1|||Q||z=3' gives 'P||x=1' and
        /// 'Q||z=3', then 'P' and 'x=1'.
        /// </summary>
        public IDictionary<String, IDictionary<String, String>> StringToStringDictDict(String DictContentStr, String LevelFourString = "|||", String LevelThreeString = "||", String LevelTwoString = "|", String LevelOneString = "=")
        {
            Dictionary<String, IDictionary<String, String>> DictResult = new Dictionary<String, IDictionary<String, String>>();

            // Null or empty input returns an empty dictionary instead of throwing.
            if (string.IsNullOrEmpty(DictContentStr))
            {
                return DictResult;
            }

            foreach (String QuadrupleStr in DictContentStr.Split(new String[] { LevelFourString }, StringSplitOptions.None))
            {
                String[] TempStrArray = QuadrupleStr.Split(new String[] { LevelThreeString }, StringSplitOptions.None);
                // Each outer part must hold exactly one LevelThreeString, so both 'P' and
                // 'P||a||b' throw.
                if (TempStrArray.Length != 2)
                {
                    throw new NordelixException("ArasUtil.StringToStringDictionary -> NameValueArray.Length == " + TempStrArray.Length + " != 2 for string '" + QuadrupleStr + "' !", "");
                }
                String Key = TempStrArray[0];
                String Value = TempStrArray[1];

                IDictionary<String, String> ValueDict = StringToStringDict(Value, LevelTwoString, LevelOneString);

                // Dictionary.Add throws an ArgumentException when the same outer key appears
                // twice.
                DictResult.Add(Key, ValueDict);
            }

            return DictResult;
        }

        /// <summary>
        /// Splits 'a=1|b=2' on '|' into pairs and each pair on '=' into key and value. A pair with
        /// no '=' or with two of them throws, and a repeated key makes Dictionary.Add throw. Empty
        /// inner text, as in the outer part 'P||', returns an empty dictionary.
        /// </summary>
        public IDictionary<String, String> StringToStringDict(String DictContentStr, String LevelTwoString = "|", String LevelOneString = "=")
        {
            Dictionary<String, String> DictResult = new Dictionary<String, String>();

            if (string.IsNullOrEmpty(DictContentStr))
            {
                return DictResult;
            }

            foreach (String PairStr in DictContentStr.Split(new String[] { LevelTwoString }, StringSplitOptions.None))
            {
                String[] TempStrArray = PairStr.Split(new String[] { LevelOneString }, StringSplitOptions.None);
                if (TempStrArray.Length != 2)
                {
                    throw new NordelixException("ArasUtil.StringToStringDictionary -> NameValueArray.Length == " + TempStrArray.Length + " != 2 for string '" + PairStr + "' !", "");
                }
                String Key = TempStrArray[0];
                String Value = TempStrArray[1];

                DictResult.Add(Key, Value);
            }

            return DictResult;
        }

        /// <summary>
        /// Reads the flag from the session cache first. When the cached object is not a string, it
        /// reads the Variable item named by the key. Only the exact lower-case text 'true' counts,
        /// so 'True' or a missing variable gives false. The Variable value is not written to the
        /// cache here.
        /// </summary>
        public Boolean GetUseServerSessionCache(Innovator InnovatorObj, String UseServerSessionCacheKey)
        {
            object UseServerSessionCacheValueObj;
            CachingHelper.TryGetFromSessionCache(UseServerSessionCacheKey, out UseServerSessionCacheValueObj);
            String UseServerSessionCacheValue = UseServerSessionCacheValueObj as String;

            if (null == UseServerSessionCacheValue)
            {
                VariableExists(InnovatorObj, UseServerSessionCacheKey, out UseServerSessionCacheValue);
            }

            return (null != UseServerSessionCacheValue && "true" == UseServerSessionCacheValue);
        }

        /// <summary>
        /// Reads four cached values by key. Each out value is null whenever the cached object is
        /// not a string. GetServerLogObj treats a null or empty log directory, user name or
        /// database name as unknown and looks it up, and it treats a null restrict list as not yet
        /// read.
        /// </summary>
        public void TryGetServerLogInfoFromSessionCache(String ConfiguredServerLogDirFromSessionCacheKey, String CurrentUserNameFromSessionCacheKey, String CurrentDatabaseNameFromSessionCacheKey, String CurrentRestrictLogToUsersFromSessionCacheKey,//Input
                                                        out String ConfiguredServerLogDirFromSessionCacheValue, out String CurrentUserNameFromSessionCacheValue, out String CurrentDatabaseNameFromSessionCacheValue, out String CurrentRestrictLogToUsersFromSessionCacheValue)//Output
        {
            //Get from Cache
            object ConfiguredServerLogDirFromSessionCacheObj;
            CachingHelper.TryGetFromSessionCache(ConfiguredServerLogDirFromSessionCacheKey, out ConfiguredServerLogDirFromSessionCacheObj);
            ConfiguredServerLogDirFromSessionCacheValue = ConfiguredServerLogDirFromSessionCacheObj as String;

            object CurrentUserNameFromSessionCacheObj;
            CachingHelper.TryGetFromSessionCache(CurrentUserNameFromSessionCacheKey, out CurrentUserNameFromSessionCacheObj);
            CurrentUserNameFromSessionCacheValue = CurrentUserNameFromSessionCacheObj as String;

            object CurrentDatabaseNameFromSessionCacheObj;
            CachingHelper.TryGetFromSessionCache(CurrentDatabaseNameFromSessionCacheKey, out CurrentDatabaseNameFromSessionCacheObj);
            CurrentDatabaseNameFromSessionCacheValue = CurrentDatabaseNameFromSessionCacheObj as String;

            object CurrentRestrictLogToUsersFromSessionCacheObj;
            CachingHelper.TryGetFromSessionCache(CurrentRestrictLogToUsersFromSessionCacheKey, out CurrentRestrictLogToUsersFromSessionCacheObj);
            CurrentRestrictLogToUsersFromSessionCacheValue = CurrentRestrictLogToUsersFromSessionCacheObj as String;
        }

        /// <summary>
        /// Stores the flag as the text 'true' or 'false', the form GetUseServerSessionCache
        /// compares against, and stores the three log values as given.
        /// </summary>
        public void SaveInSessionCache(String UseServerSessionCacheKey, Boolean UseServerSessionCache,
                                       String ConfiguredServerLogDirFromSessionCacheKey, String CurrentUserNameFromSessionCacheKey, String CurrentDatabaseNameFromSessionCacheKey, String CurrentRestrictLogToUsersFromSessionCacheKey,
                                       String ConfiguredServerLogDirFromSessionCacheValue, String CurrentUserNameFromSessionCacheValue, String CurrentDatabaseNameFromSessionCacheValue, String CurrentRestrictLogToUsersFromSessionCacheValue)
        {
            //Add them to the cache
            CachingHelper.AddOrUpdateSessionCache(UseServerSessionCacheKey, (UseServerSessionCache ? "true" : "false"));

            CachingHelper.AddOrUpdateSessionCache(ConfiguredServerLogDirFromSessionCacheKey, ConfiguredServerLogDirFromSessionCacheValue);

            CachingHelper.AddOrUpdateSessionCache(CurrentUserNameFromSessionCacheKey, CurrentUserNameFromSessionCacheValue);

            CachingHelper.AddOrUpdateSessionCache(CurrentDatabaseNameFromSessionCacheKey, CurrentDatabaseNameFromSessionCacheValue);

            // A null restrict list is not stored, since GetServerLogObj reads null as not yet
            // looked up. An empty string, which VariableExists yields when the variable is
            // missing, is cached and means logging for every user.
            if (null != CurrentRestrictLogToUsersFromSessionCacheValue)
            {
                CachingHelper.AddOrUpdateSessionCache(CurrentRestrictLogToUsersFromSessionCacheKey, CurrentRestrictLogToUsersFromSessionCacheValue);
            }
        }

        /// <summary>
        /// Resolves the log directory, user login name, database name and user restriction. It
        /// keeps any non-empty values already in the ref arguments and writes looked-up values back
        /// into them, so the caller can cache them. For example, prefix 'Log_', database 'PLM' and
        /// login 'admin' give the file name 'Log_PLM_admin.txt'. LazyInitializiation is passed on
        /// only for enabled logs.
        /// </summary>
        public TempFileWriter GetServerLogObj(Innovator InnovatorObj, String ServerLogDirStr, String RestrictLogToUsersVarName, String ServerLogFileNamePrefix, ref String ConfiguredServerLogDir, ref String CurrentUserName, ref String CurrentDatabaseName, ref String CurrentRestrictLogToUsers, bool LazyInitializiation = false)
        {
            //Get the server log dir
            if (string.IsNullOrEmpty(ConfiguredServerLogDir))
            {
                String ServerLogDirValue;
                if (VariableExists(InnovatorObj, ServerLogDirStr, out ServerLogDirValue))
                {
                    ConfiguredServerLogDir = ServerLogDirValue;
                }
            }

            // Checked again because a missing Variable leaves the ref unchanged, and an existing
            // one may hold an empty value.
            if (string.IsNullOrEmpty(ConfiguredServerLogDir))
            {
                //We disable logging for this session/transaction
                return new TempFileWriter("", "", System.IO.FileMode.Append, false);
            }

            //Get the current user
            if (string.IsNullOrEmpty(CurrentUserName))
            {
                String UserID = InnovatorObj.getUserID();
                Item User = InnovatorObj.getItemById("User", UserID);
                // The User item is checked before login_name is read, with a message for the case
                // where no User item comes back.
                CheckItem(User, "Object of type 'User' does not exist.");

                CurrentUserName = User.getProperty("login_name");
            }

            //Get the current Database
            if (string.IsNullOrEmpty(CurrentDatabaseName))
            {
                CurrentDatabaseName = InnovatorObj.getConnection().GetDatabaseName();
            }

            //Build the log filename
            StringBuilder SBLogFileName = new StringBuilder(ServerLogFileNamePrefix);

            SBLogFileName.Append(CurrentDatabaseName + "_");

            SBLogFileName.Append(CurrentUserName);

            SBLogFileName.Append(".txt");

            //Get the list of users for which we should log ...
            if (null == CurrentRestrictLogToUsers)
            {
                // Only null triggers the query. VariableExists sets '' when the variable is
                // missing, and that empty value, once passed back in, skips the query and enables
                // logging for all users.
                VariableExists(InnovatorObj, RestrictLogToUsersVarName, out CurrentRestrictLogToUsers);
            }

            //Check if logging is enabled for that variable
            if (String.IsNullOrEmpty(CurrentRestrictLogToUsers))
            {
                //We log for all
                return new TempFileWriter(ConfiguredServerLogDir, SBLogFileName.ToString(), System.IO.FileMode.Append, LazyInitializiation);
            }

            // The restriction is a '|'-separated list of login names compared exactly and
            // case-sensitively, so 'admin|editor' enables logging for 'admin' but not for 'Admin'
            // or 'adm'.
            if (CurrentRestrictLogToUsers.Split(new char[] { '|' }).Contains(CurrentUserName))
            {
                return new TempFileWriter(ConfiguredServerLogDir, SBLogFileName.ToString(), System.IO.FileMode.Append, LazyInitializiation);
            }

            //We disable logging for this session/transaction
            return new TempFileWriter("", "", System.IO.FileMode.Append, false);
        }

        /// <summary>
        /// Runs a get query on Variable items filtered by name. A null or error result sets
        /// VarValue to '' and returns false; otherwise VarValue is the item's value property and
        /// the result is true. Callers in this class rely on that '' from the failure case.
        /// </summary>
        public Boolean VariableExists(Innovator InnovatorObj, String VarName, out String VarValue)
        {
            Item VarItem = InnovatorObj.newItem("Variable", "get");
            VarItem.setProperty("name", VarName);
            Item VarResult = VarItem.apply();

            if (null == VarResult || VarResult.isError())
            {
                VarValue = "";
                return false;
            }

            VarValue = VarResult.getProperty("value");

            return true;
        }

        public void CheckItem(Aras.IOM.Item ItemObjToCheck)
        {
            CheckItem(ItemObjToCheck, null, null);
        }

        /// <summary>
        /// Delegates to CommonUtil.CheckItem; the one-argument overload passes null for both
        /// messages.
        /// </summary>
        public void CheckItem(Aras.IOM.Item ItemObjToCheck, String ErrorStringIfFailed, String InternalResponseString = null)
        {
            CommonUtil.CheckItem(ItemObjToCheck, ErrorStringIfFailed, InternalResponseString);
        }

        /// <summary>
        /// Copies the items of a query result into an array by index; a null result gives an empty
        /// array.
        /// </summary>
        public Item[] GetResultItemList(Item resultItem)
        {
            if (null == resultItem)
            {
                return new Item[] { };
            }

            // Math.Max turns any negative count into 0, since a negative array size would throw.
            int ResultCount = Math.Max(0, resultItem.getItemCount());

            Item[] ItemArray = new Item[ResultCount];

            for (int i = 0; i < ResultCount; i++)
            {
                Item Item = resultItem.getItemByIndex(i);
                ItemArray[i] = Item;
            }

            return ItemArray;
        }

        /// <summary>
        /// Prefers the single node, and concatenates the nodes of nodeList in order only when node
        /// is null. With neither set, the result is an empty string.
        /// </summary>
        public String GetOuterXmlString(Item ItemObj)
        {
            StringBuilder SBResult = new StringBuilder();

            if (null != ItemObj.node)
            {
                SBResult.Append(ItemObj.node.OuterXml);
            }
            else if (ItemObj.nodeList != null)
            {
                for (int i = 0; i < ItemObj.nodeList.Count; i++)
                {
                    XmlNode node = ItemObj.nodeList[i];
                    SBResult.Append(node.OuterXml);
                }
            }

            return SBResult.ToString();
        }

        /// <summary>
        /// Looks up the Identity by keyed name and tests whether its id is in
        /// Permissions.Current.IdentitiesList. A null name or a null or error lookup gives false.
        /// </summary>
        public Boolean HasIdentity(Innovator InnovatorObj, PdmSessionInfo PdmSessionInfoObj, String IdentityName)
        {
            if (IdentityName == null)
            {
                return false;
            }

            //-------------------------------
            //  Get Identity Item by name
            //-------------------------------
            Item IdentityItemByKeyedName = InnovatorObj.getItemByKeyedName("Identity", IdentityName);

            if (IdentityItemByKeyedName == null || IdentityItemByKeyedName.isError())
            {
                //Identity with this name was no found, user is not part of this Identity
                return false;
            }

            if (Permissions.Current.IdentitiesList.Contains(IdentityItemByKeyedName.getID()))
            {
                return true;
            }

            return false;
        }

        //--- Authentication / Grant Permission ---

        /// <summary>
        /// Add owner for specified item
        /// </summary>
        /// <param name="InnovatorObj">Innovator object</param>
        /// <param name="TargetItem">Item to add owner</param>
        /// <param name="OwnerIdentity">Identity to be owner</param>
        protected Item AddOwner(Innovator InnovatorObj, Item TargetItem, Item OwnerIdentity)
        {
            // The grant happens before the try so the finally block can undo it.
            // WorldSecurityIdentityLatch is true only when GrantIdentity returned true, and only
            // then is the identity revoked.
            Identity WorldSecurityIdentity = Identity.GetByName("Super User");

            //Grant "Super User" to the current user
            bool WorldSecurityIdentityLatch = GrantIdentity(InnovatorObj, WorldSecurityIdentity);
            try
            {
                TargetItem.getLockStatus();

                // A lock status of 1 sends an update request and any other status an edit request,
                // built for the target item's type and id.
                string action = TargetItem.getLockStatus() == 1 ? "update" : "edit";
                Item updateTargetItem = InnovatorObj.newItem(TargetItem.getType(), action);

                updateTargetItem.setID(TargetItem.getID());
                updateTargetItem.setAttribute("version", "0");
                updateTargetItem.setPropertyItem("owned_by_id", OwnerIdentity);
                // The apply result is returned as is, and the finally block revokes the identity
                // before the caller receives it.
                return updateTargetItem.apply();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                //Clear rights
                if (WorldSecurityIdentityLatch)
                {
                    // Runs on both success and exception, so the elevated identity does not
                    // outlive this call.
                    RevokeIdentity(InnovatorObj, WorldSecurityIdentity);
                }
            }
        }

        /// <summary>
        /// Performs the same elevated edit as AddOwner, but sets owned_by_id to an empty string
        /// instead of an identity item, which clears the owner.
        /// </summary>
        protected Item RemoveOwner(Innovator InnovatorObj, Item TargetItem)
        {
            Identity WorldSecurityIdentity = Identity.GetByName("Super User");

            //Grant "Super User" to the current user
            bool WorldSecurityIdentityLatch = GrantIdentity(InnovatorObj, WorldSecurityIdentity);
            try
            {
                TargetItem.getLockStatus();

                var action = (TargetItem.getLockStatus() == 1 ? "update" : "edit");
                var updateTargetItem = InnovatorObj.newItem(TargetItem.getType(), action);

                updateTargetItem.setID(TargetItem.getID());
                updateTargetItem.setAttribute("version", "0");
                updateTargetItem.setProperty("owned_by_id", "");
                return updateTargetItem.apply();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                //Clear rights
                if (WorldSecurityIdentityLatch)
                {
                    RevokeIdentity(InnovatorObj, WorldSecurityIdentity);
                }
            }
        }

        /// <summary>
        /// Returns the value of Permissions.GrantIdentity; AddOwner and RemoveOwner revoke only
        /// when it is true.
        /// </summary>
        public bool GrantIdentity(Innovator InnovatorObj, Identity plmIdentity)
        {
            return Permissions.GrantIdentity(plmIdentity);
        }

        public void RevokeIdentity(Innovator InnovatorObj, Identity plmIdentity)
        {
            Permissions.RevokeIdentity(plmIdentity);
        }
    }
}

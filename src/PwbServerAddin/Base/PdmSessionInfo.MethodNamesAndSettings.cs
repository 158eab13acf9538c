using System;
using System.Collections.Generic;
using Aras.IOM;
using System.Linq;
using Client;
using PwbArasCommon;
using PwbServerAddin.PwbApi;

namespace PwbServerAddin.Base
{
    internal partial class PdmSessionInfo
    {

        public  HashSet<string> GetDerivedFilesAttrs()
        {
            // Entries of the "DerivedFiles" setting are comma-separated and each is split at its
            // last '|'. Only the part after that '|' is collected, so "STEP|step_file" yields
            // "step_file" and "a|b|c" yields "c". If the setting is missing, the set comes back
            // empty.
            var DerivedFilesAttrs = new HashSet<string>();
            if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey("DerivedFiles"))
            {
                foreach (var FileTypeAndProp in _SessionInfoDataObj.SessionInfoHashtable["DerivedFiles"].Split(
                    new char[] { ',' }))
                {
                    var PosFormatSep = FileTypeAndProp.LastIndexOf('|');
                    // An entry with no '|' (-1), or with '|' as its first character (0), adds
                    // nothing. Duplicate names collapse into one set member.
                    if (PosFormatSep > 0)
                    {
                        DerivedFilesAttrs.Add(FileTypeAndProp.Substring(PosFormatSep + 1));
                    }
                }
            }

            return DerivedFilesAttrs;
        }

        /// <summary>
        /// Built once per instance on first use. Later changes to the underlying setting are not
        /// seen by this cached set.
        /// </summary>
        private HashSet<string> GetMultiLineAttrNameSet()
        {
            if (_MultiLineAttrNameSet == null)
            {
                _MultiLineAttrNameSet = GetHashSetFromServerSettingValue(_MultiLineAttrNamesStr);
            }
            return _MultiLineAttrNameSet;
        }

        /// <summary>
        /// Empty entries are skipped, so a trailing or doubled separator in the setting adds no
        /// empty name. Each accepted string is logged.
        /// </summary>
        private HashSet<string> GetHashSetFromServerSettingValue(string SettingName)
        {
            HashSet<string> HashSetObj = new HashSet<string>();
            foreach (string oneString in GetStringValueListFromSessionInfo(SettingName))
            {
                if (_ArasUtilObj.IsNullOrEmpty(oneString))
                    continue;
                _Log.WriteLine("PdmSessionInfo.GetHashSetFromServerSettingValue -> '" + SettingName +
                               "': adding string '" + oneString + "' to set", true);
                HashSetObj.Add(oneString);
            }
            return HashSetObj;
        }
        public string ConfigurationExpressionType()
        {
            return "TS_ConfigurationExpression";
        }

        public string BomConfigurationType()
        {
            return "TS_BOMConfiguration";
        }

        /// <summary>
        /// The BOM part structure class always qualifies. The CAD document structure class
        /// qualifies only while UseCadStructureVariantExpand() is on.
        /// </summary>
        public bool IsReferenceRelationTypeForVariantExpand(string RelationMainClass)
        {
            if (RelationMainClass == GetArasBomPartStructMainClass())
            {
                return true;
            }
            if (UseCadStructureVariantExpand() && RelationMainClass == GetCadDocStructMainClass())
            {
                return true;
            }

            return false;
        }

        public string GetNXCreatePartMode()
        {
            return _SessionInfoDataObj.SessionInfoHashtable["NX_CreatePartMode"];
        }

        /// <summary>
        /// A null or empty value is refused and leaves the stored mode unchanged. The return value
        /// tells the caller whether the value was stored.
        /// </summary>
        public bool SetNXCreatePartMode(string value)
        {
            if (_ArasUtilObj.IsNullOrEmpty(value))
            {
                return false;
            }
            UpdateOrSetSessionInfo("NX_CreatePartMode", value);

            return true;
        }

        /// <summary>
        /// NX Programming Model Property
        /// </summary>
        private string ShowCadStrcExpResChildDocGenInfoStr
        {
            get { return "ShowCadStrcExpResChildDocGenInfo"; }
        }

        public bool ShowCadStrcExpResChildDocGenInfo()
        {
            // A missing or unparseable value counts as false.
            return _ArasUtilObj.ParseBoolean(GetSessionInfoDictionary()[ShowCadStrcExpResChildDocGenInfoStr], false);
        }
        // end NX Custom Method Properties

        ///
        /// Start Config Setting acccessors
        ///
        /// Custom Method names
        public string PreProcCreDlgAttrsConfigSettingStr
        {
            get { return "CustomMethod_PreProcCreDlgAttrs"; }
        }

        public string PreProcUpdItemDlgAttrsConfigSettingStr
        {
            get { return "CustomMethod_PreProcUpdItemDlgAttrs"; }
        }

        public string PreProcRelCreAttrsConfigSettingStr
        {
            get { return "CustomMethod_PreProcRelCreAttrs"; }
        }

        public string GetPreProcRelCreAttrsMethodName()
        {
            return GetActiveConfigSetting(PreProcRelCreAttrsConfigSettingStr);
        }

        public string PostProcNewItemConfigSettingStr
        {
            get { return "CustomMethod_PostProcNewItem"; }
        }

        public string GetPostProcNewItemMethodName()
        {
            return GetActiveConfigSetting(PostProcNewItemConfigSettingStr);
        }

        private string ProcessReplaceInstanceSettingStr
        {
            get { return "CustomMethod_ProcessReplaceInstance"; }
        }

        public string GetProcessReplaceInstanceMethodName()
        {
            return GetActiveConfigSetting(ProcessReplaceInstanceSettingStr);
        }

        private string TypeInfoPropertyCustomMethodSettingStr
        {
            get { return "CustomMethod_GetTypeInfoProperty"; }
        }

        /// <summary>
        /// Get method name for the GetTypeInfoProperty custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetTypeInfoPropertyCustomMethodName()
        {
            return GetActiveConfigSetting(TypeInfoPropertyCustomMethodSettingStr);
        }

        private string MultiLevelExpandSettingStr
        {
            get { return "CustomMethod_MultiLevelExpand"; }
        }
        public string GetMultiLevelExpandMethodName()
        {
            return GetActiveConfigSetting(MultiLevelExpandSettingStr);
        }

        private string FilteredModelsForPartsSettingStr
        {
            get { return "CustomMethod_GetFilteredModelsForParts"; }
        }

        /// <summary>
        /// Get method name for the GetFilteredModelsForParts custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetFilteredModelsForPartsMethodName()
        {
            return GetActiveConfigSetting(FilteredModelsForPartsSettingStr);
        }

        public string PreProcessCadStructureSettingStr
        {
            get { return "CustomMethod_PreProcessCadStructure"; }
        }

        /// <summary>
        /// Get method name for the PreProcessCadStructure custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetPreProcessCadStructureMethodName()
        {
            return GetActiveConfigSetting(PreProcessCadStructureSettingStr);
        }

        public string ValidateStructureChangesSettingStr
        {
            get { return "CustomMethod_ValidateStructureChanges"; }
        }

        /// <summary>
        /// Get method name for the ValidateStructureChanges custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetValidateStructureChangesMethodName()
        {
            return GetActiveConfigSetting(ValidateStructureChangesSettingStr);
        }

        public string GetCustomItemInfoSettingStr
        {
            get { return "CustomMethod_GetCustomItemInfo"; }
        }

        /// <summary>
        /// Get method name for the GetCustomItemInfo custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetCustomItemInfoMethodName()
        {
            return GetActiveConfigSetting(GetCustomItemInfoSettingStr);
        }

        private string CheckPostProcUpdateSettingStr
        {
            get { return "CustomMethod_CheckPostProcUpdate"; }
        }

        /// <summary>
        /// Get method name for the CheckPostProcUpdate custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetCheckPostProcUpdateMethodName()
        {
            return GetActiveConfigSetting(CheckPostProcUpdateSettingStr);
        }

        private string GetTypeInfoPropertySelectAttrsSettingStr
        {
            get { return "TypeInfoPropertySelectAttrs"; }
        }

        /// <summary>
        /// Get method name for the GetTypeInfoPropertySelectAttrs custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public string GetTypeInfoPropertySelectAttrsStr()
        {
            return GetActiveConfigSetting(GetTypeInfoPropertySelectAttrsSettingStr);
        }

        private string PwbNxUseLegacyMatrixTrafosSettingStr
        {
            get { return "PwbNxUseLegacyMatrixTrafos"; }
        }

        /// <summary>
        /// Switch for 3x3 or 3x4 matrix transformations
        /// CAUTION: Use of legacy methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public bool PwbNxUseLegacyMatrixTrafos()
        {
            // Falls back to false when the setting is absent or not a boolean.
            var LegacyValue = GetActiveConfigSetting(PwbNxUseLegacyMatrixTrafosSettingStr);

            return _ArasUtilObj.ParseBoolean(LegacyValue, false);
        }

        private string GetFileOfCadDocExceptionSettingStr
        {
            get { return "GetFileOfCadDocException"; }
        }

        /// <summary>
        /// Get method name for the GetFileOfCadDocException custom method
        /// CAUTION: Use of custom methods may affect BOM demonstration for customers
        /// </summary>
        /// <returns></returns>
        public bool GetFileOfCadDocException()
        {
            var ActiveConfigSetting = GetActiveConfigSetting(GetFileOfCadDocExceptionSettingStr);

            // Unlike the other switches, the fallback here is
            // _GetFileOfCadDocExceptionDefaultValue rather than a fixed false.
            return _ArasUtilObj.ParseBoolean(ActiveConfigSetting, _GetFileOfCadDocExceptionDefaultValue);
        }

        public string SyncCadToBomSettingStr
        {
            get { return "CustomMethod_SyncCadToBom"; }
        }

        public string GetSyncCadToBomMethodName()
        {
            return GetActiveConfigSetting(SyncCadToBomSettingStr);
        }
        /// End Custom Method names

        /// <summary>
        /// Selector for the incoming custom method call to a CAD adapter -
        /// MethodCallInfo is a dictionary write-only attribute at ItemType RootInfo
        /// used to inform the CAD adapter about upcoming custom method calls
        /// Set by client DLL and then executed at server
        /// </summary>
        public string MethodCallInfo
        {
            get { return "MethodCallInfo"; }
        }

        /// <summary>
        /// MethodName in MethodCallInfo - RootInfo attribute
        /// </summary>
        public string MethodName
        {
            get { return "MethodName"; }
        }

        /// <summary>
        /// CustomServerMethodParameters is a settable RootInfo attribute that can be used by a CAD adapter
        /// to send parameters to a Server-side method
        /// </summary>
        public string CustomServerMethodParameters
        {
            get { return "CustomServerMethodParameters"; }
        }

        /// <summary>
        /// Dictionary used for inputs/outputs for the ServerApi method
        /// </summary>
        public string ServerApiOutput
        {
            get { return "ServerApiOutput"; }
        }

        /// <summary>
        /// Added 30.6.2021 - for parameters from client to server for tables
        /// to specify which attributes make the key for the client cache
        /// </summary>
        public string TableAttrNames
        {
            get { return "TableAttrNames"; }
        }

        public bool DeleteNotLoadedInstances()
        {
            string DeleteNotLoadedInstances = _SessionInfoDataObj.SessionInfoHashtable["DeleteNotLoadedInstances"];

            return _ArasUtilObj.ParseBoolean(DeleteNotLoadedInstances, false);
        }

        public bool NonBomFilesAllowed()
        {
            string NonBomFilesAllowed = _SessionInfoDataObj.SessionInfoHashtable["NonBomFilesAllowed"];

            return _ArasUtilObj.ParseBoolean(NonBomFilesAllowed, false);
        }

        /// <summary>
        /// Returns a flag to determine if relationships in the context of CAD data
        /// should be always queried when the CAD instance is MasterBom,
        /// overriding the internal decisions used to determine if relationship queries in nonBOM should be skipped
        /// </summary>
        /// <returns></returns>
        public bool AlwaysQueryRelInCtr()
        {
            string AlwaysQueryRelInCtr = _SessionInfoDataObj.SessionInfoHashtable["AlwaysQueryRelInCtr"];

            return _ArasUtilObj.ParseBoolean(AlwaysQueryRelInCtr, false);
        }

        /// <summary>
        /// Returns if relationships without properties used in the context of a CAD structure option should never be queried, even if the instance is a MasterBom
        /// </summary>
        /// <returns></returns>
        public bool NeverQueryRelInCtr()
        {
            string NeverQueryRelInCtr = _SessionInfoDataObj.SessionInfoHashtable["NeverQueryRelInCtr"];

            return _ArasUtilObj.ParseBoolean(NeverQueryRelInCtr, false);
        }

        /// <summary>
        /// Returns a flag to determine if data from CAD should only be written back to Aras when changed from last known values
        /// </summary>
        /// <returns></returns>
        public bool OnlyUpdateChangedAttributes()
        {
            string OnlyUpdateChangedAttributes = _SessionInfoDataObj.SessionInfoHashtable["OnlyUpdateChangedAttributes"];

            return _ArasUtilObj.ParseBoolean(OnlyUpdateChangedAttributes, false);
        }

        public List<string> GetEnvironmentAttributeNames()
        {
            return _SessionInfoDataObj._EnvironmentAttributeNames;
        }

        public List<string> GetEnvironmentAttributeValues()
        {
            return _SessionInfoDataObj._EnvironmentAttributeValues;
        }

        public List<string> GetEnvironmentAttributeDefaultValues()
        {
            return _SessionInfoDataObj._EnvironmentAttributeDefaultValues;
        }

        /// <summary>
        /// Sets up a hashmap for the additional API parameters from client to server and server to client
        /// Outer dict: data sets, e.g. "Options", "DialogData", ...
        /// Inner dict: Key-value pairs for each data set
        /// </summary>
        /// <param name="serverApiDataType"></param>
        /// <param name="mainKey"></param>
        /// <param name="subKey"></param>
        /// <param name="value"></param>
        public void SetServerApiData(string serverApiDataType, string mainKey, string subKey, string value)
        {
            // Check data type
            if (!GetServerApiData().ContainsKey(serverApiDataType))
            {
                GetServerApiData().Add(serverApiDataType, new Dictionary<string, IDictionary<string, string>>());
            }

            var serverApiData = GetServerApiData()[serverApiDataType];
            if (!serverApiData.ContainsKey(mainKey))
            {
                serverApiData.Add(mainKey, new Dictionary<string, string>());
            }

            var serverApiItem = serverApiData[mainKey];
            if (!serverApiItem.ContainsKey(subKey))
            {
                serverApiItem.Add(subKey, value);
                return;
            }
            serverApiItem[subKey] = value;
        }

        /// <summary>
        /// Gets value from cached server API param
        /// Types in serverApiDataType correspond to specific parameter for ServerMethod in Datasheets
        /// </summary>
        /// <param name="serverApiDataType"></param>
        /// <param name="mainKey"></param>
        /// <param name="subKey"></param>
        /// <param name="value"></param>
        public void GetServerApiData(string serverApiDataType, string mainKey, string subKey, out string value)
        {
            value = "";

            if (!GetServerApiData().ContainsKey(serverApiDataType))
            {
                return;
            }

            var serverApiData = GetServerApiData()[serverApiDataType];
            if (!serverApiData.ContainsKey(mainKey))
            {
                return;
            }

            var serverApiItem = serverApiData[mainKey];
            if (serverApiItem.ContainsKey(subKey))
            {
                value = serverApiItem[subKey];
            }
        }

        /// <summary>
        /// Gets cached value for server API param
        /// Additional parameters subtypes have type structure Dictionary<string, string>
        /// </summary>
        /// <param name="serverApiDataType">Server API param, e.g. "DialogData"</param>
        /// <param name="mainKey">Name of server API param dictionary, e.g. "DocInfo"</param>
        /// <param name="valueDict">Returns param dictionary only if data type and main key exist, otherwise null</param>
        public void GetServerApiData(string serverApiDataType, string mainKey, out IDictionary<string, string> valueDict)
        {
            valueDict = null;

            if (!GetServerApiData().ContainsKey(serverApiDataType))
            {
                return;
            }

            var serverApiData = GetServerApiData()[serverApiDataType];
            if (!serverApiData.ContainsKey(mainKey))
            {
                return;
            }

            valueDict = serverApiData[mainKey];
        }

        /// <summary>
        /// Gets main keys for general SoapServerMethod parameter dictionary
        /// </summary>
        /// <returns></returns>
        public List<string> GetServerApiMainKeys()
        {
            return GetServerApiData().Keys.ToList();
        }

        /// <summary>
        /// Returns the keys used to specify dialog data sets sent back from the Server
        /// </summary>
        /// <returns></returns>
        public HashSet<string> GetServerApiDialogKeySet()
        {
            if (!GetServerApiData().ContainsKey(ServerApiData.DialogData.ToString()))
            {
                GetServerApiData().Add(ServerApiData.DialogData.ToString(), new Dictionary<string, IDictionary<string, string>>());
            }

            // The caller gets a new set, so adding or removing keys in it does not touch the
            // cache.
            return new HashSet<string>(GetServerApiData()[ServerApiData.DialogData.ToString()].Keys);
        }

        /// <summary>
        /// Takes all custom method result item and converts back to the nested server API data
        /// </summary>
        /// <param name="resultItem"></param>
        public void ProcessCustomMethodResultItem(Item resultItem)
        {
            var keyValuePairs = new Dictionary<string, string>();

            foreach (var serverApiKey in GetServerApiMainKeys())
            {
                var dataStr = resultItem.getProperty(serverApiKey);
                _Log.WriteLine("PdmSessionInfo.ProcessCustomMethodResultItem -> processing serverApiMainKey '" + serverApiKey + "' (return)", true);

                // Empty or missing properties are skipped, so the cached data for those types
                // keeps its previous content instead of being cleared.
                if (!string.IsNullOrEmpty(dataStr))
                {
                    keyValuePairs.Add(serverApiKey, dataStr);
                }
            }

            // Each returned type replaces its cached data as a whole; see
            // StringDictToServerApiData.
            StringDictToServerApiData(keyValuePairs);
        }

        /// <summary>
        /// Gets all cached data used as input/output parameters for the ServerApi function
        /// </summary>
        /// <returns></returns>
        private IDictionary<string, IDictionary<string, IDictionary<string, string>>> GetServerApiData()
        {
            return _ServerApiData;
        }

        /// <summary>
        /// Takes all cached data used as input/output parameters for the ServerApi function and
        /// converts it to a string Dictionary
        /// </summary>
        /// <param name="keyValuePairs"></param>
        public void ServerApiDataToStringDict(out Dictionary<string, string> keyValuePairs)
        {
            keyValuePairs = new Dictionary<string, string>();

            foreach (var key in GetServerApiData().Keys)
            {
                _Log.WriteLine("PdmSessionInfo.ServerApiDataToStringDict -> processing serverApiKey '" + key + "'", true);

                // The four separator strings must be identical, and given in the same order, as
                // those in StringDictToServerApiData. Otherwise the text written here cannot be
                // read back into the same nesting.
                var valueStr = _ArasUtilObj.StringDictDictToString(GetServerApiData()[key], "@@@@@@@@@", "@@@@@@@@", "@@@@@@@", "@@@@@@");

                keyValuePairs.Add(key, valueStr);
            }
        }

        /// <summary>
        /// Takes all string data and converts it to cached input data for the ServerApi function
        /// </summary>
        /// <param name="keyValuePairs"></param>
        public void StringDictToServerApiData(in Dictionary<string, string> keyValuePairs)
        {
            foreach (var key in keyValuePairs.Keys)
            {
                _Log.WriteLine("PdmSessionInfo.StringDictToServerApiData -> processing key '" + key + "'", true);

                // Same separators and order as ServerApiDataToStringDict; the two must change
                // together.
                var strDict = _ArasUtilObj.StringToStringDictDict(keyValuePairs[key], "@@@@@@@@@", "@@@@@@@@", "@@@@@@@", "@@@@@@");

                if (!GetServerApiData().ContainsKey(key))
                {
                    GetServerApiData().Add(key, new Dictionary<string, IDictionary<string, string>>());
                }

                // Replaces the entire entry for this data type. Main keys cached earlier under the
                // same type but absent from the incoming string are dropped, not merged.
                GetServerApiData()[key] = strDict;
            }
        }

        public void SetLog(TempFileWriter Log)
        {
            _Log = Log;
        }

        public PwbServerApi PwbServerApiObj
        {
            set { _PwbServerApiObj = value; }
        }

        public string CurrentFunctionName
        {
            get { return _CurrentFunctionName; }
            set { _CurrentFunctionName = value; }
        }

        /// <summary>
        /// Aras Server sessions can be closed between separate CAD invocations - this flag can
        /// be set by Server methods to require a new session to be obtained by the client dll
        /// </summary>
        public bool Reconnect { get; set; }

        /// <summary>
        /// Aras Server sessions can be closed between separate CAD invocations - this flag can
        /// be set by Server methods to require a new session to be obtained by the client dll
        /// After restarting operation, the original CAD invocation will be continued
        /// </summary>
        public bool ReconnectStd { get; set; }

        /// <summary>
        /// Check if dict for key exists in custom attribute dict
        /// </summary>
        /// <param name="Key">Search key</param>
        /// <param name="CustomAttrDict">Output dict if specified key exists</param>
        /// <returns>Flag if key exists in custom attr dict</returns>
        public bool CustomAttrDictExists(string Key, ref IDictionary<string, string> CustomAttrDict)
        {
            // On false, CustomAttrDict is left exactly as the caller passed it in.
            if (_CustomItemAttrHt.ContainsKey(Key))
            {
                CustomAttrDict = _CustomItemAttrHt[Key];
                return true;
            }
            return false;
        }

        public Dictionary<string, string> RenamedItemNumbers
        {
            get { return _RenamedItemNumbers; }
        }

        /// <summary>
        /// Dialog properties with a root instance for getting the structure after a create model dialog was checked in
        /// </summary>
        public string ArchiveRootPartNumber
        {
            get { return _ArchiveRootPartNumber; }
        }

        public string ArchiveContentFileName
        {
            get { return _ArchiveContentFileName; }
        }

        /// <summary>
        /// The id and the checksum are both stored as keys, each mapping to itself, in the same
        /// per-type dictionary. The pair relation is not kept, and a checksum equal to an already
        /// stored id or checksum is added only once.
        /// </summary>
        public void AddObjToBeReturned(string TypeStr, string IdStr, string ChecksumStr)
        {
            IDictionary<string, string> Ht = null;
            if (AdditionalObjsToBeReturned.ContainsKey(TypeStr))
            {
                Ht = AdditionalObjsToBeReturned[TypeStr];
            }
            else
            {
                Ht = new Dictionary<string, string>();
                AdditionalObjsToBeReturned.Add(TypeStr, Ht);
            }

            if (!Ht.ContainsKey(IdStr))
            {
                Ht.Add(IdStr, IdStr);
            }

            if (!Ht.ContainsKey(ChecksumStr))
            {
                Ht.Add(ChecksumStr, ChecksumStr);
            }
        }

        /// <summary>
        /// Objects to be returned back to the client side during Soap calls
        /// Sorted by itemtypes and including id/checksum pairs
        /// </summary>
        public IDictionary<string, IDictionary<string, string>> AdditionalObjsToBeReturned
        {
            // Created lazily, so callers never see null here.
            get
            {
                if (_AdditionalObjsToBeReturned == null)
                {
                    _AdditionalObjsToBeReturned = new Dictionary<string, IDictionary<string, string>>();
                }
                return _AdditionalObjsToBeReturned;
            }
        }

        /// <summary>
        /// Key-Value pairs, specifying the inputs for the current soap request (SetElementParameters)
        /// </summary>
        public Dictionary<string, string> RequestInputAttrs
        {
            get { return _RequestInputAttrs; }
        }

        public bool NonBomInBomMode
        {
            get { return _NonBomInBomMode; }
        }

        public Innovator GetInnovatorObj()
        {
            return _InnovatorObj;
        }

        public ArasUtil GetArasUtilObj()
        {
            return _ArasUtilObj;
        }

        /// <summary>
        /// Used to hold identity of system in which a SOAP-External method runs
        /// so any SOAP Error Exception helps to determine the source of error 
        /// </summary>
        public string CurrentContextForSoapError { get; set; }
        #region Stack-based time tracing


        /// <summary>
        /// An immutable record of one logged trace line. The durations and server time are stored
        /// as already formatted strings.
        /// </summary>
        public class TimeTraceEntry
        {
            private readonly int _CurrentStackDepth;
            private readonly string _Info;
            private readonly string _LastEntryInfo;
            private readonly string _TimeDiffFromLastEntry;
            private readonly string _TimeDiffFromStart;
            private readonly string _CurrentServerTime;

            public TimeTraceEntry(int CurrentStackDepth, string Info, string LastEntryInfo, string TimeDiffFromLastEntry, string TimeDiffFromStart, string CurrentServerTime)
            {
                _CurrentStackDepth = CurrentStackDepth;
                _Info = Info;
                _LastEntryInfo = LastEntryInfo;
                _TimeDiffFromLastEntry = TimeDiffFromLastEntry;
                _TimeDiffFromStart = TimeDiffFromStart;
                _CurrentServerTime = CurrentServerTime;
            }

            public void GetData(out int CurrentStackDepth, out string Info, out string LastEntryInfo, out string TimeDiffFromLastEntry, out string TimeDiffFromStart, out string CurrentServerTime)
            {
                CurrentStackDepth = _CurrentStackDepth;
                Info = _Info;
                LastEntryInfo = _LastEntryInfo;
                TimeDiffFromLastEntry = _TimeDiffFromLastEntry;
                TimeDiffFromStart = _TimeDiffFromStart;
                CurrentServerTime = _CurrentServerTime;
            }
        }
        #endregion
        /// <summary>
        /// The switch is read only on the first call and then cached for the life of this instance.
        /// A missing, empty or unparseable setting leaves tracing off.
        /// </summary>
        public bool TimeTraceOn()
        {
            if (!_TimeTraceSwitchInitialized)
            {
                var TimeTraceOnSetting = GetSessionInfoDictionary()[TimeTraceOnStr];
                if (!_ArasUtilObj.IsNullOrEmpty(TimeTraceOnSetting))
                {
                    if (_ArasUtilObj.ParseBoolean(TimeTraceOnSetting, false))
                    {
                        _TimeTraceOn = true;
                    }
                }
                _TimeTraceSwitchInitialized = true;
            }

            return _TimeTraceOn;
        }

        /// <summary>
        /// Every push must be matched by PopTimeTraceStack. Because the on/off switch is cached,
        /// both calls see the same state and stay balanced.
        /// </summary>
        public void PushTimeTraceStack(string MethodName)
        {
            if (!TimeTraceOn())
            {
                return;
            }
            if (_TimeTraceList == null)
            {
                _TimeTraceList = new List<TimeTraceEntry>();
            }

            // The stack depth written to the log and to TimeTraceEntry counts this new entry, so a
            // top-level method is at depth 1.
            var EntryObj = new TimeTraceInfo { _MethodName = MethodName, _CurrentCheckpoint = "start", _TimeAtMethodStart = DateTime.Now, _TimeAtCurrentCheckpoint = DateTime.Now };
            _TimeTraceInfoStack.Push(EntryObj);

            // With a positive minimum duration the start line is neither logged nor listed. Only
            // later checkpoints that pass the threshold appear.
            if (GetTimeTraceMinDuration() > 0)
            {
                return;
            }
            _Log.WriteLine("TIME " + _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + _TimeTraceInfoStack.Count.ToString() + "/" + _TimeTraceInfoStack.Peek()._MethodName + "(" + _TimeTraceInfoStack.Peek()._CurrentCheckpoint + ")", true);

            _TimeTraceList.Add(new TimeTraceEntry(_TimeTraceInfoStack.Count, MethodName + "(start)", "(start)", "00:00:00", "00:00:00", _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint.ToString("HH:mm:ss.fff")));
        }

        /// <summary>
        /// Prints the "end" checkpoint before popping, because the print reads the top frame.
        /// Passing false prints the end even when the method was faster than the minimum.
        /// </summary>
        public void PopTimeTraceStack(bool ObserveMinDurationAtDispose)
        {
            if (!TimeTraceOn())
            {
                return;
            }
            UpdateAndPrintTimeTraceInfo("end", ObserveMinDurationAtDispose);
            _TimeTraceInfoStack.Pop();
        }

        public void TimeTrace(string Info)
        {
            if (!TimeTraceOn())
            {
                return;
            }
            UpdateAndPrintTimeTraceInfo(Info, true);
        }

        /// <summary>
        /// Checkpoint state is moved forward before the threshold test. A suppressed checkpoint
        /// still becomes the "previous" one, so the next delta is measured from it.
        /// </summary>
        private void UpdateAndPrintTimeTraceInfo(string Info, bool ObserveMinDuration = true)
        {
            _TimeTraceInfoStack.Peek()._PreviousCheckpoint = _TimeTraceInfoStack.Peek()._CurrentCheckpoint;
            _TimeTraceInfoStack.Peek()._CurrentCheckpoint = Info;
            _TimeTraceInfoStack.Peek()._TimeAtPreviousCheckpoint = _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint;
            _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint = DateTime.Now;
            var TotalDurationFromStart = _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint - _TimeTraceInfoStack.Peek()._TimeAtMethodStart;
            var DurationFromSameMethodLevelLastCheckpoint = _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint - _TimeTraceInfoStack.Peek()._TimeAtPreviousCheckpoint;
            // The threshold applies to the time since method start, not to the time since the last
            // checkpoint. For example, with a minimum of 1.0, a checkpoint 0.4 s after start is
            // skipped, while one at 1.2 s is printed even if its own delta is only 0.1 s.
            if (TotalDurationFromStart.TotalSeconds < GetTimeTraceMinDuration() & ObserveMinDuration)
            {
                return;
            }

            var CurrentFunctionLabel = _TimeTraceInfoStack.Peek()._MethodName + "( \"" + _TimeTraceInfoStack.Peek()._CurrentCheckpoint + "\" )";

            var StrBuild = new System.Text.StringBuilder("TIME ");
            StrBuild.Append(_TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            StrBuild.Append(" " + _TimeTraceInfoStack.Count.ToString());
            StrBuild.Append("/" + CurrentFunctionLabel);
            StrBuild.Append(": [" + _TimeTraceInfoStack.Peek()._PreviousCheckpoint + "]");
            StrBuild.Append(DurationFromSameMethodLevelLastCheckpoint + ", [start]" + TotalDurationFromStart);
            _Log.WriteLine(StrBuild.ToString(), true);

            // Relies on PushTimeTraceStack having created _TimeTraceList and pushed a frame for
            // the current method.
            _TimeTraceList.Add(new TimeTraceEntry(_TimeTraceInfoStack.Count, CurrentFunctionLabel, _TimeTraceInfoStack.Peek()._PreviousCheckpoint, DurationFromSameMethodLevelLastCheckpoint.ToString(), TotalDurationFromStart.ToString(), _TimeTraceInfoStack.Peek()._TimeAtCurrentCheckpoint.ToString("HH:mm:ss.fff")));
        }

        /// <summary>
        /// Stays null until the first push while tracing is on.
        /// </summary>
        public List<TimeTraceEntry> TimeTraceList
        {
            get
            {
                return _TimeTraceList;
            }
        }

        /// <summary>
        /// The value is in seconds, is read once and then cached. It defaults to 1.0 when the
        /// setting is missing or fails double.TryParse, which parses using the current culture. A
        /// value of 0 or below disables filtering, so every start and checkpoint is logged.
        /// </summary>
        double GetTimeTraceMinDuration()
        {
            if (!_TimeTraceMinDurationSet)
            {
                if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(TimeTraceMinDurationStr))
                {
                    var TimeTraceMinDurationSetting = _SessionInfoDataObj.SessionInfoHashtable[TimeTraceMinDurationStr];
                    // This initial value is overwritten by TryParse either way. The fallback of
                    // 1.0 is set below.
                    double MinDurationSetting = 1.0;
                    if (double.TryParse(TimeTraceMinDurationSetting, out MinDurationSetting))
                    {
                        _TimeTraceMinDuration = MinDurationSetting;
                        _TimeTraceMinDurationSet = true;
                        return _TimeTraceMinDuration;
                    }
                }
                _TimeTraceMinDuration = 1.0;
                _TimeTraceMinDurationSet = true;
            }

            return _TimeTraceMinDuration;
        }

        /// <summary>
        /// Read once and cached. An unparseable value gives level 1. A missing or empty setting
        /// leaves _TraceLevel at whatever value it already had.
        /// </summary>
        public int GetTraceLevel()
        {
            if (!_TraceLevelInitialized)
            {
                var TraceLevelSetting = GetSessionInfoDictionary()["TraceLevel"];
                if (!_ArasUtilObj.IsNullOrEmpty(TraceLevelSetting))
                {
                    if (!Int32.TryParse(TraceLevelSetting, out _TraceLevel))
                    {
                        _TraceLevel = 1;
                    }

                }
                _TraceLevelInitialized = true;
            }
            return _TraceLevel;
        }

        /// <summary>
        /// The mutable state of one method frame on the trace stack. The checkpoint fields are
        /// shifted forward on every traced checkpoint.
        /// </summary>
        private class TimeTraceInfo
        {
            public string _MethodName = "";
            public DateTime _TimeAtMethodStart = DateTime.Now;
            public DateTime _TimeAtCurrentCheckpoint = DateTime.Now;
            public DateTime _TimeAtPreviousCheckpoint = DateTime.Now;
            public string _CurrentCheckpoint = "";
            public string _PreviousCheckpoint = "";
        }
    }
}

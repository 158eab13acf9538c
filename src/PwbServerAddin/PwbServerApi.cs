/*
 * Serves server methods as their entry point to the CAD-client session: it reads client input from
 * the session's server API data, queries, creates and changes items, and writes results back. The
 * constructor builds session info (_AccessMgrObj) from the calling method Item and configuration
 * name, then creates the ArasUtil, ItemQueryService and ConfigFilterUtil helpers over that same
 * session and log; most public methods hand off to one of them and flush the log. Dialogs, input
 * items, custom parameters and CAD models are read with GetServerApiValue, while dialogs, table
 * data, autoname values and log lines are written with SetServerApiValue. Messages and per-part or
 * per-file info collect on the instance until GetResultItem turns them, plus the server API data,
 * into one result Item. GetFilteredStructureAml and GetNeighbourhoodAml build structure AML
 * strings by running expand actions and editing the returned XML in place.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Text;
using System.Reflection;
using Aras.Server.Core;
using System.Diagnostics;
using System.Linq;
using System.Collections;
using System.Globalization;
using Aras.Server.Security;
using PwbServerAddin.Base;
using Aras.IOM;
using PwbArasCommon;

namespace PwbServerAddin
{
    public class PwbServerApi : PwbApiBase
    {
        /// <summary>
        /// Root element of the XML given to SetRequestXml; PreProcessCadStructure reads its
        /// psnNodeGroups from here, so it only holds a value after SetRequestXml has parsed a
        /// request.
        /// </summary>
        private System.Xml.XmlElement _RequestFunctionXmlElement;
        /// <summary>
        /// Becomes true once SetResultSuccess is called; from then on GetResultItem uses the
        /// explicit value instead of deciding success from whether error messages exist.
        /// </summary>
        private bool _ResultSuccessWasSet;

        /// <summary>
        /// Session info created in the constructor from the configuration name and CAD client.
        /// Every helper below takes it as an argument, and the server API data it holds is both the
        /// source of client input and the target of output such as dialogs, table data and log
        /// lines.
        /// </summary>
        private readonly CadSync.PdmSessionInfo _AccessMgrObj;

        /// <summary>
        /// ArasUtil, ItemQueryService and ConfigFilterUtil are all built in the constructor over
        /// the same session info and log, so they share its configuration and write to the same
        /// log.
        /// </summary>
        private readonly Base.ArasUtil _ArasUtilObj;

        private readonly CadSync.ItemQueryService _QueryUtilObj;

        private readonly CadSync.ConfigFilterUtil _ConfigUtilObj;

        /// <summary>
        /// Items whose type/id list becomes the ItemsToReturn entry of the result item;
        /// SetItemsToReturn replaces this list object with the caller's list rather than copying
        /// entries.
        /// </summary>
        private List<Item> _ItemsToReturn = new List<Item>();

        /// <summary>
        /// Names accepted by SetRequestXml. The constructor adds only the pre-process request name,
        /// so every other name is rejected with an exception.
        /// </summary>
        private readonly HashSet<string> _AvailableRequests = new HashSet<string>();

        /// <summary>
        /// Name of the one request registered in _AvailableRequests; SetRequestXml compares against
        /// it to decide whether to run PreProcessCadStructure.
        /// </summary>
        private readonly string _PreProcessCadStructureName = "PreProcessCadStructure";

        /// <summary>
        /// Filled by PreProcessCadStructure with one entry per psnNodeGroup. It is never cleared,
        /// so a second pre-process request on the same instance appends further entries.
        /// </summary>
        private readonly List<CadNodeInfo> _CadNodeInfoList = new List<CadNodeInfo>();
        /// <summary>
        /// Name of the last request accepted by SetRequestXml; GetResultItem only writes it to the
        /// log.
        /// </summary>
        private string _ActiveRequest = "";

        /// <summary>
        /// One list shared by every CadPsnNodeGroupInfo built in PreProcessCadStructure, which
        /// receives it by ref.
        /// </summary>
        private List<PdmActions.TypedMessage> HandledExceptionList = new List<PdmActions.TypedMessage>();



        /// <summary>
        /// Messages for the client by severity, joined with '|' into the result item.
        /// AddMessageToUser refuses text containing '|', so the joined value can be split back into
        /// the same messages.
        /// </summary>
        private readonly List<string> _InfoMessages = new List<string>();
        private readonly List<string> _WarningMessages = new List<string>();

        private readonly List<string> _ErrorMessages = new List<string>();

        /// <summary>
        /// Per part number (or, below, per file name) key/value pairs sent in the result item with
        /// separators built from '|'. Neither field is readonly because SetPartNumberInfo and
        /// SetFileNameInfo pass it by ref, which C# does not allow for a readonly field outside a
        /// constructor.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> _PartNumberDictDict = new Dictionary<string, IDictionary<string, string>>();

        private IDictionary<string, IDictionary<string, string>> _FileNameDictDict = new Dictionary<string, IDictionary<string, string>>();

        /// <summary>
        /// Holds the value passed to SetResultSuccess; it only affects the result once
        /// _ResultSuccessWasSet is true.
        /// </summary>
        private bool _ConstructAndReturnAttrValues = true;

        /// <summary>
        /// Name/value pairs from AddInfoForClient, written to the result as InternalInfoDict with
        /// '|' between entries and '=' between name and value.
        /// </summary>
        private readonly IDictionary<string, string> _InternalInfoDict = new Dictionary<string, string>();

        /// <summary>
        /// Returned by GetApiVersion; it is separate from the assembly version that GetPwbVersion
        /// reads.
        /// </summary>
        private readonly string _ApiVersion = "2.2.0";

        /// <summary>
        /// XML lookup helper used to find pdmMessage elements in SyncToBomApi and node groups in
        /// PreProcessCadStructure.
        /// </summary>
        private readonly PdmActions.XmlUtils _ExpandUtil = new PdmActions.XmlUtils();
        /// <summary>
        /// Used by ItemListToIdList to reduce a pdm Class value to its main type.
        /// </summary>
        private readonly CadSync.PdmNodeUtil _DynDlgUtil = new CadSync.PdmNodeUtil();

        /// <summary>
        /// The order of steps matters: session info must exist before any Log call with a trace
        /// level above 1, because Log asks it for the current trace level, and each helper object
        /// takes it as a constructor argument. A missing configuration name falls back to the
        /// calling item's PwbConfigurationItemName property; if reading that throws, the exception
        /// is swallowed and the name is passed on null or empty.
        /// </summary>
        public PwbServerApi(Item CallingMethodItem, string ServerConfigName = null, string CadClient = null) : base(CallingMethodItem)
        {

            if (string.IsNullOrEmpty(ServerConfigName))
            {
                try
                {
                    ServerConfigName = CallingMethodItem.getProperty("PwbConfigurationItemName");
                }
                catch (Exception)
                {
                }
            }

            // An explicit CadClient argument wins; otherwise the calling item's cadClient property
            // is used, which may itself be empty.
            string effectiveCadClient = string.IsNullOrEmpty(CadClient) ? _CallingMethodItem.getProperty("cadClient") : CadClient;

            // A warning from creating session info is only logged further down, not shown to the
            // user. A null result ends construction with an exception, so every later member can
            // rely on _AccessMgrObj being set.
            _AccessMgrObj = CadSync.SessionInfoFactory.Create(_Innovator, ref _Log, false, ServerConfigName, "PwbServerApi", effectiveCadClient, UseServerSessionCache, out var warningMessage, this, null, null, null);
            if (_AccessMgrObj == null)
            {
                throw new Mappings.PwbResponseBuildException("_PdmSessionInfoObj == null");
            }
            Log("PwbServerApi.PwbServerApi -> values: '" + UseServerSessionCache + "' / '" + ConfiguredServerLogDirFromSessionCacheValue + "' / '"
                + CurrentUserNameFromSessionCacheValue + "' / '" + CurrentDatabaseNameFromSessionCacheValue + "' / '" + CurrentRestrictLogToUsersFromSessionCacheValue + "'", 2);

            // Values go to the session cache only when caching is on and they were not just read
            // from it, so cached values are not written back a second time.
            if (UseServerSessionCache && !RetrievedFromCache)
            {
                Log("-> saving values to session cache", 2);
                CacheHelper.StoreSessionValues(UseServerSessionCacheKey, UseServerSessionCache, ConfiguredServerLogDirFromSessionCacheKey,
                    CurrentUserNameFromSessionCacheKey, CurrentDatabaseNameFromSessionCacheKey,
                    CurrentRestrictLogToUsersFromSessionCacheKey, ConfiguredServerLogDirFromSessionCacheValue,
                    CurrentUserNameFromSessionCacheValue, CurrentDatabaseNameFromSessionCacheValue,
                    CurrentRestrictLogToUsersFromSessionCacheValue
                );
            }

            Log("PwbServerApi.PwbServerApi -> _CallingMethodName:'" + _CallingMethodName + "', ServerConfigName:'" + ServerConfigName + "'");
            if (!string.IsNullOrEmpty(warningMessage))
            {
                Log("PwbServerApi.PwbServerApi -> UserWarning:'" + warningMessage + "'");
            }

            _ArasUtilObj = new PwbServerAddin.Base.ArasUtil(_AccessMgrObj, _Log);
            _QueryUtilObj = new CadSync.ItemQueryService(_Innovator, _AccessMgrObj, _Log);
            _ConfigUtilObj = new CadSync.ConfigFilterUtil(_Innovator, _AccessMgrObj, _Log);
            // Registering the name here is what lets SetRequestXml accept the pre-process request.
            _AvailableRequests.Add(_PreProcessCadStructureName);


            // Copies each server API key that the calling item carries as a non-empty property
            // into the session's server API data; keys without a value on the item are left out
            // rather than stored empty. If the session knows two keys and the item has a value for
            // only one, the dictionary passed on holds just that one entry. A key returned twice
            // by GetServerApiKeys would make Add throw.
            Dictionary<string, string> serverApiKeyCheckDict = new Dictionary<string, string>();
            foreach (string serverApiMainKey in _AccessMgrObj.GetServerApiKeys())
            {
                string serverApiPropValue = _CallingMethodItem.getProperty(serverApiMainKey);
                Log("PwbServerApi.PwbServerApi -> processing serverApiMainKey '" + serverApiMainKey + "'", 2);
                if (!string.IsNullOrEmpty(serverApiPropValue))
                {
                    serverApiKeyCheckDict.Add(serverApiMainKey, serverApiPropValue);
                }
            }
            _AccessMgrObj.StringDictToServerApiData(in serverApiKeyCheckDict);

            // Only NX clients get the create-part mode, taken from the calling item's
            // createPartMode property.
            if (_AccessMgrObj.IsNxClient())
            {
                _AccessMgrObj.SetNxCreatePartMode(_CallingMethodItem.getProperty("createPartMode"));
            }
            Log("PwbServerApi.PwbServerApi -> '" + _CallingMethodName + "' done", 2);
        }

        /// <summary>
        /// The finalizer only forwards to Dispose(false); the cleanup itself is in the base class.
        /// </summary>
        ~PwbServerApi()
        {
            Dispose(false);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        /// <summary>
        /// Converts a dialog attribute string into a dictionary through ArasUtil, then flushes the
        /// log so helper output is written as the call returns; most wrappers in this class follow
        /// the same pattern.
        /// </summary>
        public IDictionary<string, string> DialogAttrsStringToDictionary(string ItemXmlString)
        {
            IDictionary<string, string> dict = _ArasUtilObj.DialogAttrsStringToDictionary(ItemXmlString);
            FlushLog();
            return dict;
        }

        public IDictionary<string, string> DialogAttrsItemToDictionary(Item DialogItemObj)
        {
            IDictionary<string, string> dict = _ArasUtilObj.DialogAttrsItemToDictionary(DialogItemObj);
            FlushLog();
            return dict;
        }

        /// <summary>
        /// Keeps a reference to the caller's list, so items the caller adds to it afterwards still
        /// reach GetResultItem.
        /// </summary>
        public void SetItemsToReturn(List<Item> ItemsToReturn)
        {
            _ItemsToReturn = ItemsToReturn;
        }

        public Item DialogAttrsDictionaryToItem(IDictionary<string, string> DialogAttrs)
        {
            Item retItemObj = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, DialogAttrs);
            FlushLog();
            return retItemObj;
        }

        /// <summary>
        /// Builds the ItemsToReturn value for the result item. Items with no type are given one
        /// first: a Class property, such as a pdm class path, is reduced by GetMainClass to its
        /// main type and set on the item, so the caller's items are changed in place. Items with
        /// neither a type nor a Class property stay untyped.
        /// </summary>
        private string ItemListToIdList(List<Item> ItemList)
        {
            CadSync.PdmNodeUtil objAdapter = new CadSync.PdmNodeUtil();
            foreach (Item ItemObj in ItemList)
            {
                if (string.IsNullOrEmpty(ItemObj.getType()))
                {
                    string pdmClass = ItemObj.getProperty("Class");
                    if (!string.IsNullOrEmpty(pdmClass))
                    {
                        string arasType = _DynDlgUtil.GetMainClass(pdmClass);
                        ItemObj.setType(arasType);
                    }
                }
            }
            return objAdapter.BuildTypeIdStringFromItems(ItemList);
        }

        public string GetValueOfVariable(string Name)
        {
            string variableValue = _ArasUtilObj.GetValueByName(Name, _Innovator);
            FlushLog();
            return variableValue;
        }

        public bool CurrentUserHasIdentity(string IdentityName)
        {
            bool retVal = _ArasUtilObj.IsIdentityMember(_Innovator, _AccessMgrObj, IdentityName);
            FlushLog();
            return retVal;
        }

        public int GetRelationshipCount(Item ParentItem, string RelationshipType)
        {
            int retVal = _ArasUtilObj.GetRelationshipCount(ParentItem, RelationshipType, _Innovator);
            FlushLog();
            return retVal;
        }

        public string GetThumbnailFileId(Item ItemObj)
        {
            string fileId = _ArasUtilObj.GetThumbnailFileId(ItemObj);
            FlushLog();
            return fileId;
        }

        public string GetNextAutonameSequence(string SequenceName)
        {
            string seqVal = _ArasUtilObj.GetNextAutonameSequence(_Innovator, SequenceName);
            FlushLog();
            return seqVal;
        }

        /// <summary>
        /// ReadBoolFlag decides which texts count as true or false; DefaultValue is handed to it as
        /// the fallback.
        /// </summary>
        public bool ParseBoolean(string BoolValue, bool DefaultValue = false)
        {
            return _ArasUtilObj.ReadBoolFlag(BoolValue, DefaultValue);
        }

        public bool IsNullOrEmpty(string Str)
        {
            return _ArasUtilObj.IsNullOrEmpty(Str);
        }

        public void CheckItem(Item ItemObj)
        {
            _ArasUtilObj.RequireItem(ItemObj);
        }

        /// <summary>
        /// Same check as the one-argument overload but with the caller's error text; the third
        /// argument is passed as null.
        /// </summary>
        public void CheckItem(Item ItemObjToCheck, string ErrorStringIfFailed)
        {
            _ArasUtilObj.RequireItem(ItemObjToCheck, ErrorStringIfFailed, null);
        }

        public string GetApiVersion()
        {
            return _ApiVersion;
        }

        /// <summary>
        /// Splits on '|' with StringSplitOptions.None, so empty entries between separators are
        /// kept; StringListToString is the matching join.
        /// </summary>
        public List<string> StringToList(string StringToParse)
        {
            return _ArasUtilObj.SplitToList(StringToParse, "|", StringSplitOptions.None);
        }

        /// <summary>
        /// Returns one dictionary per file with the keys filename, id, timestamp and checksum,
        /// built from four parallel lists filled by GetSpecificCadFilesInformation. The lists must
        /// have equal length, because entry i combines element i of each; a mismatch throws before
        /// any entry is built, leaving the output list empty.
        /// </summary>
        public void GetSpecificCadFilesInfo(string ItemId, out List<IDictionary<string, string>> RelatedSpecificCadFiles)
        {
            RelatedSpecificCadFiles = new List<IDictionary<string, string>>();

            List<string> FileNames = new List<string>();
            List<string> FileItemIds = new List<string>();
            List<string> FileTimeStamps = new List<string>();
            List<string> FileChecksums = new List<string>();
            string LogMsg;
            _ArasUtilObj.GetSpecificCadFilesInformation(_Innovator, ItemId, FileNames, FileItemIds, FileTimeStamps, FileChecksums, out LogMsg);

            if (FileNames.Count != FileItemIds.Count || FileItemIds.Count != FileTimeStamps.Count || FileTimeStamps.Count != FileChecksums.Count)
            {
                throw new PwbArasCommon.PwbException("PwbServerApi.GetSpecificCadFilesInfo -> FileNames.Count != FileItemIds.Count (" + FileNames.Count +
                           " != " + FileItemIds.Count + ") !", "");
            }
            for (int i = 0; i < FileNames.Count; i++)
            {
                IDictionary<string, string> newEntry =
                    new Dictionary<string, string>()
                        {{"filename", FileNames[i]}, {"id", FileItemIds[i]}, {"timestamp", FileTimeStamps[i]}, {"checksum", FileChecksums[i]}};
                RelatedSpecificCadFiles.Add(newEntry);
            }
        }

        /// <summary>
        /// Joins with '|' and no trailing separator: ["a","b","c"] gives "a|b|c", a single entry
        /// gives just that entry, and an empty list gives an empty string.
        /// </summary>
        public string StringListToString(List<string> StringList)
        {
            StringBuilder OutputStrBuilder = new StringBuilder();

            for (int i = 0; i < StringList.Count; i++)
            {
                OutputStrBuilder.Append(StringList[i]);
                if ((i + 1) < StringList.Count)
                {
                    OutputStrBuilder.Append("|");
                }
            }
            return OutputStrBuilder.ToString();
        }

        /// <summary>
        /// Takes the type from the wrapped item but the classification and id from the Attr
        /// collection, then forwards to the string overload.
        /// </summary>
        public void GetRelatedItems(PwbServerAddin.PwbApi.Obj StartObj, string RelationType, string RelationClassification, bool IsLeftToRight, 
            out List<PwbServerAddin.PwbApi.Rel> RelatedItems, string InstanceRelationType = "", bool specialPartCadHandling = false)
        {
            GetRelatedItems(StartObj.GetItem().getType(), StartObj.Attr["classification"], StartObj.Attr["id"], RelationType, RelationClassification, 
                IsLeftToRight, out RelatedItems, InstanceRelationType, specialPartCadHandling
                );
        }

        /// <summary>
        /// Runs the lookup through RelationshipExpander and wraps each ExpandResult.Rel in a
        /// PwbApi.Rel; RelatedItems is always assigned, and is empty when nothing is returned.
        /// </summary>
        public void GetRelatedItems(string StartItemType, string StartItemClassification, string StartItemId, string RelationType, string RelationClassification, bool IsLeftToRight,
            out List<PwbServerAddin.PwbApi.Rel> RelatedItems, string InstanceRelationType = "", bool specialPartCadHandling = false
            )
        {
            RelatedItems = new List<PwbServerAddin.PwbApi.Rel>();
            CadSync.RelationshipExpander expandUtil = new CadSync.RelationshipExpander(_AccessMgrObj);
            List<PwbServerAddin.Base.ExpandResult.Rel> expandResultRelatedItems;
            expandUtil.GetRelatedItems(StartItemType, StartItemClassification, StartItemId, RelationType, RelationClassification, IsLeftToRight, out expandResultRelatedItems,
                InstanceRelationType, specialPartCadHandling);

            foreach (PwbServerAddin.Base.ExpandResult.Rel erRel in expandResultRelatedItems)
            {
                RelatedItems.Add(new PwbServerAddin.PwbApi.Rel(erRel));
            }
        }

        /// <summary>
        /// Multi-level expand through RelationshipExpander.ExpandMultiLevel, returning objects and
        /// relations in two separate dictionaries.
        /// </summary>
        private void GetRelatedItemsUsingCustomMultiExpandMethod(string StartItemType, string StartItemClassification, string StartItemId, string RelationType, string RelationClassification,
            bool IsLeftToRight, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> ItemObjDict, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> ItemRelDict,
            string InstanceRelationType = ""
            )
        {
            CadSync.RelationshipExpander expandUtil = new CadSync.RelationshipExpander(_AccessMgrObj);
            expandUtil.ExpandMultiLevel(StartItemType, StartItemClassification, StartItemId, RelationType, RelationClassification, IsLeftToRight, out ItemObjDict, out ItemRelDict, InstanceRelationType);
        }

        /// <summary>
        /// Same inputs and outputs as the multi-level variant above, but runs ExpandSingleLevel.
        /// </summary>
        private void GetRelatedItemsUsingStandardExpandUtil(string StartItemType, string StartItemClassification, string StartItemId, string RelationType, string RelationClassification,
            bool IsLeftToRight, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Obj> ItemObjDict, out Dictionary<string, PwbServerAddin.Base.ExpandResult.Rel> ItemRelDict,
            string InstanceRelationType = ""
            )
        {
            CadSync.RelationshipExpander expandUtil = new CadSync.RelationshipExpander(_AccessMgrObj);
            expandUtil.ExpandSingleLevel(StartItemType, StartItemClassification, StartItemId, RelationType, RelationClassification, IsLeftToRight, out ItemObjDict, out ItemRelDict, InstanceRelationType);
        }

        /// <summary>
        /// Splits a pdm class path into type and classification with SplitClassPath; both outputs
        /// start as empty strings and keep that value for any part SplitClassPath does not set.
        /// </summary>
        public void PdmClassToTypeInfo(string PdmClass, out string Type, out string Classification)
        {
            string arasType = "";
            string clsfStr = "";
            CadSync.PdmNodeUtil objAdapter = new CadSync.PdmNodeUtil();
            objAdapter.SplitClassPath(PdmClass, ref arasType, ref clsfStr);
            Type = arasType;
            Classification = clsfStr;
        }

        /// <summary>
        /// Reads back a result item built by GetResultItem, for example one returned by another
        /// call, and re-adds its InfoMessages, WarningMessages and ErrorMessages to this instance's
        /// lists under the same severity.
        /// </summary>
        public void AddMessagesFromResultItem(Item ResultItem)
        {
            IDictionary<string, string> ResultDict = _ArasUtilObj.DialogAttrsItemToDictionary(ResultItem);

            AddMessagesFromResultItemFromDict(ResultDict, "InfoMessages");
            AddMessagesFromResultItemFromDict(ResultDict, "WarningMessages");
            AddMessagesFromResultItemFromDict(ResultDict, "ErrorMessages");
        }

        /// <summary>
        /// A missing key is logged and skipped. A present value is split on '|', the separator
        /// StringListToString uses, so "x|y" becomes two messages; split pieces can never contain
        /// '|', so AddMessageToUser will not reject them. An empty value adds nothing.
        /// </summary>
        private void AddMessagesFromResultItemFromDict(IDictionary<string, string> ResultDict, string InfoDictKey)
        {
            if (!ResultDict.ContainsKey(InfoDictKey))
            {
                _Log.WriteLine("PwbServerApi.AddMessagesFromResultItem -> key '" + InfoDictKey + "' does not exist in dictionary", true);
                return;
            }
            string InfoDictValueStr = ResultDict[InfoDictKey];

            _Log.WriteLine("PwbServerApi.AddMessagesFromResultItem -> InfoDictValueStr:'" + InfoDictValueStr + "' for key '" + InfoDictKey + "'", true);

            if (!_ArasUtilObj.IsNullOrEmpty(InfoDictValueStr))
            {
                foreach (string tmpMsg in InfoDictValueStr.Split('|'))
                {
                    if (InfoDictKey == "InfoMessages")
                    {
                        AddMessageToUser(tmpMsg, MessageType.Information);
                    }
                    else if (InfoDictKey == "WarningMessages")
                    {
                        AddMessageToUser(tmpMsg, MessageType.Warning);
                    }
                    else if (InfoDictKey == "ErrorMessages")
                    {
                        AddMessageToUser(tmpMsg, MessageType.Error);
                    }
                }
            }
        }

        /// <summary>
        /// Plain Log calls use trace level 1, which is written whenever a log exists.
        /// </summary>
        public override void Log(string Str)
        {
            int traceLevel = 1;
            Log(Str, traceLevel);
        }

        /// <summary>
        /// Level 1 and below are always written. Higher levels are written only when the session
        /// trace level is at least that high, with the level noted: Log(s, 2) is written with "
        /// (trace level 2)" when the session level is 2 or 3 and dropped when it is 1. The log is
        /// flushed either way, and a null _Log makes the call do nothing.
        /// </summary>
        public void Log(string Str, int TraceLevel)
        {
            if (_Log == null)
            {
                return;
            }

            bool logThis = true;
            string postfixStr = "";
            if (TraceLevel > 1)
            {
                if (_AccessMgrObj.GetTraceLevel() >= TraceLevel)
                {
                    postfixStr = " (trace level " + TraceLevel + ")";
                }
                else
                {
                    logThis = false;
                }
            }
            if (logThis)
            {
                _Log.WriteLine("Log from '" + _CallingMethodName + "'" + postfixStr + ":" + Str, true);
            }
            FlushLog();
        }

        /// <summary>
        /// Runs the syncStrucFileToPart action for one object by building the same request XML a
        /// client would send: one function element holding one o element whose a children give
        /// Class, OBID and NodeType OBJECT, with pwbCreateNewVersion False. Messages is always
        /// assigned; each entry is a two-element array of text and type.
        /// </summary>
        public void SyncToBomApi(string Type, string Id, out List<string[]> Messages)
        {
            Messages = new List<string[]>();

            try
            {
                XmlDocument reqamlDoc = new XmlDocument();
                reqamlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><request customization=\"Aras\" />");

                XmlElement myElem0 = reqamlDoc.CreateElement("function");
                myElem0.SetAttribute("name", "syncStrucFileToPart");
                myElem0.SetAttribute("information", "-");
                reqamlDoc.DocumentElement.AppendChild(myElem0);

                XmlElement myElemO = reqamlDoc.CreateElement("o");
                myElemO.SetAttribute("pwbCreateNewVersion", "False");
                myElem0.AppendChild(myElemO);

                XmlElement myElemA1 = reqamlDoc.CreateElement("a");
                myElemO.AppendChild(myElemA1);
                myElemA1.SetAttribute("name", "Class");
                XmlText txtA1 = reqamlDoc.CreateTextNode(Type);
                myElemA1.AppendChild(txtA1);

                XmlElement myElemA2 = reqamlDoc.CreateElement("a");
                myElemO.AppendChild(myElemA2);
                myElemA2.SetAttribute("name", "OBID");
                XmlText txtA2 = reqamlDoc.CreateTextNode(Id);
                myElemA2.AppendChild(txtA2);

                XmlElement myElemA3 = reqamlDoc.CreateElement("a");
                myElemO.AppendChild(myElemA3);
                myElemA3.SetAttribute("name", "NodeType");
                XmlText txtA3 = reqamlDoc.CreateTextNode("OBJECT");
                myElemA3.AppendChild(txtA3);

                // The action runs in-process on this session and log; its response is searched
                // along pdmMessages/pdmMessage, and each found element's text and type attribute
                // become one returned entry.
                CadSync.ResponseStringInfo outInfo = new PdmActions.SyncStrucCadToBomAction(this.InnovatorObj, myElem0, this._AccessMgrObj, ref this._Log).CreateResponse();

                List<string> pdmMessagesXPath = new List<string>() { "pdmMessages", "pdmMessage" };
                foreach (XmlElement pdmMessageXmlElem in _ExpandUtil.FindChildElements(outInfo.ResponseElement(), pdmMessagesXPath))
                {
                    string[] tmpEntry = new string[2];
                    tmpEntry[0] = pdmMessageXmlElem.InnerText;
                    tmpEntry[1] = pdmMessageXmlElem.GetAttribute("type");
                    Messages.Add(tmpEntry);
                }
            }
            catch (Exception Ex)
            {
                // No exception leaves this method: it is logged with its stack trace and added as
                // one entry with type ERROR, after any messages already collected before the
                // failure.
                _Log.WriteLine("SyncToBomApi -> Exception: '" + Ex.Message + "'", true);
                _Log.WriteLine("SyncToBomApi -> Stack Trace:", true);
                _Log.WriteLine(Ex.StackTrace, true);
                string[] tmpEntry = new string[2];
                tmpEntry[0] = Ex.Message;
                tmpEntry[1] = "ERROR";
                Messages.Add(tmpEntry);
            }
        }

        /// <summary>
        /// Reads the CATDrawingType session value; GetFilteredStructureAml compares the same value
        /// against the class paths of Part CAD links.
        /// </summary>
        public string GetDrawingType()
        {
            return _AccessMgrObj.GetSessionValues()["CATDrawingType"];
        }

        /// <summary>
        /// Gathers what a dialog-update method needs from the current call: the general dialog info
        /// built from the calling item, three single input items and the BOM parts held in the
        /// session, all read from server API data. The two optional arguments are filled only when
        /// passed in; CadLinks is appended to, not cleared, while InputObjectAttrDict is cleared
        /// first.
        /// </summary>
        public void GetGeneralDynDlgUpdInfo(out PwbServerAddin.PwbApi.GeneralDlgInfo GenlDlgInfo, 
            List<PwbServerAddin.PwbApi.CadLink> CadLinks = null, IDictionary<string, string> InputObjectAttrDict = null)
        {
            Item outItem = GetCallingMethod();
            GenlDlgInfo = new PwbServerAddin.PwbApi.GeneralDlgInfo(outItem);

            GenlDlgInfo.SetDialogInputItem(PwbServerAddin.PwbApi.InputItem.CorrespondingPdmObj, GetInputItem(PwbServerAddin.PwbApi.InputItem.CorrespondingPdmObj));
            GenlDlgInfo.SetDialogInputItem(PwbServerAddin.PwbApi.InputItem.DuplicateSourceFile, GetInputItem(PwbServerAddin.PwbApi.InputItem.DuplicateSourceFile));
            GenlDlgInfo.SetDialogInputItem(PwbServerAddin.PwbApi.InputItem.DuplicateSourcePart, GetInputItem(PwbServerAddin.PwbApi.InputItem.DuplicateSourcePart));

            IDictionary<string, string> bomPartItemsCacheDict;
            // BOM parts are stored as a dictionary whose values are attribute strings; each value
            // is turned back into an Item, and conversions that give null are left out.
            _AccessMgrObj.GetServerApiEntry(PwbServerAddin.PwbApi.ServerApiData.InputItemListData.ToString(), PwbServerAddin.PwbApi.InputItemList.BomPartsInSession.ToString(), out bomPartItemsCacheDict);

            List<Item> bomPartItemList = new List<Item>();
            if (bomPartItemsCacheDict != null)
            {
                foreach(KeyValuePair<string, string> idItemAttrPair in bomPartItemsCacheDict)
                {
                    Item bomPartItem = DialogAttrsDictionaryToItem(DialogAttrsStringToDictionary(idItemAttrPair.Value));
                    if (bomPartItem != null)
                    {
                        bomPartItemList.Add(bomPartItem);
                    }
                }
            }
            _Log.WriteLine("bomPartItemList.Count:" + bomPartItemList.Count, true);
            GenlDlgInfo.SetDialogInputItemList(PwbServerAddin.PwbApi.InputItemList.BomPartsInSession, bomPartItemList);

            // CAD links are stored on the calling item as three '|'-separated properties read in
            // parallel: entry i of the link types, PDM file keys and PDM file classes makes one
            // CadLink. Classes "A|B", types "t1|t2" and keys "k1|k2" add two links. Unequal counts
            // add no links and only write the three counts to the log.
            if (CadLinks != null)
            {
                string clsfPartPdmFileStr = outItem.getProperty("Dlg-CadLink-PdmFileClasses");
                if (!string.IsNullOrEmpty(clsfPartPdmFileStr))
                {
                    string[] typePartPdmFileStrArr = clsfPartPdmFileStr.Split("|".ToCharArray());
                    string[] partLinkTypeStrArr = outItem.getProperty("Dlg-CadLink-LinkTypes").Split("|".ToCharArray());
                    string[] idPartPdmFileStrArr = outItem.getProperty("Dlg-CadLink-PdmFileKeys").Split("|".ToCharArray());
                    if ((partLinkTypeStrArr.Length == idPartPdmFileStrArr.Length) && (idPartPdmFileStrArr.Length == typePartPdmFileStrArr.Length))
                    {
                        for (int i = 0; i < idPartPdmFileStrArr.Length; i++)
                        {
                            CadLinks.Add(
                                new PwbServerAddin.PwbApi.CadLink() { Type = partLinkTypeStrArr[i], CadId = idPartPdmFileStrArr[i], CadType = typePartPdmFileStrArr[i] }
                                );
                        }
                    }
                    else
                    {
                        _Log.WriteLine("PwbServerApi.GetGeneralDynDlgUpdInfo -> CAD link lengths are not consistent:", true);
                        _Log.WriteLine("link types:" + partLinkTypeStrArr.Length + ", CAD IDs:" + idPartPdmFileStrArr.Length + ", CAD types:" + typePartPdmFileStrArr.Length, true);
                    }
                }
            }

            // The target dictionary is emptied even when the calling item has no ObjectAttributes,
            // so a reused dictionary never keeps old entries; Add cannot meet a duplicate because
            // the source is itself a dictionary.
            if (InputObjectAttrDict != null)
            {
                InputObjectAttrDict.Clear();
                string ObjAttrStr = outItem.getProperty("ObjectAttributes");
                if (!string.IsNullOrEmpty(ObjAttrStr))
                {
                    IDictionary<string, string> InputObjectAttrIntermedDict = DialogAttrsStringToDictionary(ObjAttrStr);
                    foreach (string InputObjectAttrKey in InputObjectAttrIntermedDict.Keys)
                    {
                        InputObjectAttrDict.Add(InputObjectAttrKey, InputObjectAttrIntermedDict[InputObjectAttrKey]);
                    }
                }
            }
        }

        /// <summary>
        /// Looks the item up under InputItemData with the enum name as both slot and key; no stored
        /// value gives null rather than an empty Item.
        /// </summary>
        private Item GetInputItem(PwbServerAddin.PwbApi.InputItem InputItem)
        {
            Item retItem = null;
            string serverApiData;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.InputItemData.ToString(), InputItem.ToString(), InputItem.ToString(), out serverApiData);
            if (!string.IsNullOrEmpty(serverApiData))
            {
                retItem = DialogAttrsDictionaryToItem(DialogAttrsStringToDictionary(serverApiData));
            }
            return retItem;
        }

        /// <summary>
        /// Custom parameters live under ServerApiInput in the Default slot, keyed by the session's
        /// custom-parameters key; with none stored an empty dictionary is returned, so callers need
        /// no null check.
        /// </summary>
        public IDictionary<string, string> GetCustomParameters()
        {
            string serverApiData;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.ServerApiInput.ToString(), PwbServerAddin.PwbApi.ApiCommSlot.Default.ToString(), _AccessMgrObj.CustomServerMethodParametersKey(), out serverApiData);
            if (string.IsNullOrEmpty(serverApiData))
            {
                return new Dictionary<string, string>();
            }
            return DialogAttrsStringToDictionary(serverApiData);
        }

        /// <summary>
        /// All entries of the ModifiedCadModels slot, one dictionary per model; an empty slot gives
        /// an empty list.
        /// </summary>
        public List<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>> GetModifiedCadModels()
        {
            return GetCadModelServerApiData(PwbServerAddin.PwbApi.ApiCommSlot.Default.ToString(), PwbServerAddin.PwbApi.ApiCommSlot.ModifiedCadModels.ToString());
        }

        /// <summary>
        /// The ActiveCadModel slot must hold exactly one model; zero or several throw.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> GetActiveCadModel()
        {
            var activeCadModelList = GetCadModelServerApiData(PwbServerAddin.PwbApi.ApiCommSlot.Default.ToString(), PwbServerAddin.PwbApi.ApiCommSlot.ActiveCadModel.ToString());
            if (activeCadModelList.Count != 1)
            {
                throw new PwbException("PwbServerApi.GetActiveCadModel -> activeCadModelList.Count == " + activeCadModelList.Count + " != 1 !", "");
            }
            return activeCadModelList[0];
        }

        /// <summary>
        /// Settings may be absent, giving an empty dictionary, but more than one entry throws.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>> GetSettings()
        {
            var settingsList = GetCadModelServerApiData(PwbServerAddin.PwbApi.ApiCommSlot.Default.ToString(), PwbServerAddin.PwbApi.ApiCommSlot.Settings.ToString());
            if (settingsList.Count == 0)
            {
                return new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();
            }
            else if (settingsList.Count != 1)
            {
                throw new PwbException("PwbServerApi.GetSettings -> settingsList.Count == " + settingsList.Count + " != 1 !", "");
            }
            return settingsList[0];
        }

        /// <summary>
        /// Decodes a slot holding several CAD models. Models are separated by "@@@@@"; each model
        /// is parsed with "@@@@" between entries and "@@@" between name and value, and each value
        /// is a dialog attribute string turned into an inner dictionary. Sections whose inner
        /// dictionary is empty are dropped. An empty slot gives an empty list.
        /// </summary>
        public List<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>> GetCadModelServerApiData(string majorSlot, string minorSlot)
        {
            string serverApiData;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.ServerApiInput.ToString(), majorSlot, minorSlot, out serverApiData);

            var retVal = new List<System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>>();

            if (string.IsNullOrEmpty(serverApiData))
            {
                return retVal;
            }

            _Log.WriteLine("cadModelsStr:\n'" + serverApiData + "'", true);

            // The five-@ separator is split first; it contains the four- and three-@ separators as
            // substrings, so parsing in the other order would cut models apart at the wrong
            // places.
            foreach (string cadModelStr in _ArasUtilObj.SplitToList(serverApiData, "@@@@@", StringSplitOptions.None))
            {
                var cadModelData = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>();

                var outerDict = _ArasUtilObj.ParseDictionary(cadModelStr, "@@@@", "@@@");

                foreach (var entry in outerDict)
                {
                    _Log.WriteLine(" '" + entry.Key + "' -> '" + entry.Value + "'", true);
                    System.Collections.Generic.Dictionary<string, string> innerDict = DialogAttrsStringToDictionary(entry.Value) as System.Collections.Generic.Dictionary<string, string>;

                    if (innerDict.Count > 0)
                    {
                        cadModelData.Add(entry.Key, innerDict);
                    }
                }
                retVal.Add(cadModelData);
            }
            return retVal;
        }

        /// <summary>
        /// Rebuilds the dynamic dialog the client sent for this ordinal, or returns null when the
        /// client sent none.
        /// </summary>
        public PwbServerAddin.PwbApi.Dlg GetDynDlgFromClient(in PwbServerAddin.PwbApi.DlgOrdinal DialogOrdinal,
            PwbServerAddin.PwbApi.DlgContext DialogContext = PwbServerAddin.PwbApi.DlgContext.Invalid
            )
        {
            return GetDynDlgFromClientImpl(DialogOrdinal.ToString(), DialogContext.ToString());
        }

        /// <summary>
        /// Reads three entries under DialogData for the key: GeneralDialogInfo is required, and
        /// without it null is returned; DialogAttributes and DialogAttributeTypes are optional and
        /// passed on as null when absent. They become the first, second and third dictionary of the
        /// new Dlg, in that order. The leading loop only logs the calling item's d elements.
        /// </summary>
        private PwbServerAddin.PwbApi.Dlg GetDynDlgFromClientImpl(in string DialogKey, in string DialogContext)
        {
            foreach (var xmlObj in GetCallingMethod().dom.GetElementsByTagName("d"))
            {
                _Log.WriteLine("dlgXmlNodeList entry:'" + xmlObj.ToString() + "'", true);
            }

            IDictionary<string, string> dlgDefOcDict = null;
            string retDlgDefSpStr;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.DialogData.ToString(), DialogKey, "GeneralDialogInfo", out retDlgDefSpStr);
            if (!string.IsNullOrEmpty(retDlgDefSpStr))
            {
                dlgDefOcDict = DialogAttrsStringToDictionary(retDlgDefSpStr);
            }

            if (dlgDefOcDict == null)
            {
                return null;
            }

            IDictionary<string, string> dlgDefSpDict = null;
            string retDlgDefOcStr;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.DialogData.ToString(), DialogKey, "DialogAttributes", out retDlgDefOcStr);
            if (!string.IsNullOrEmpty(retDlgDefOcStr))
            {
                dlgDefSpDict = DialogAttrsStringToDictionary(retDlgDefOcStr);
            }

            IDictionary<string, string> dlgDefTypDict = null;
            string retDlgDefTypStr;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.DialogData.ToString(), DialogKey, "DialogAttributeTypes", out retDlgDefTypStr);
            if (!string.IsNullOrEmpty(retDlgDefTypStr))
            {
                dlgDefTypDict = DialogAttrsStringToDictionary(retDlgDefTypStr);
            }

            return new PwbServerAddin.PwbApi.Dlg(this, dlgDefOcDict, dlgDefSpDict, dlgDefTypDict, DialogContext);
        }

        /// <summary>
        /// Starts a dialog that the client did not send, with only key, class, form and context
        /// set.
        /// </summary>
        public PwbServerAddin.PwbApi.Dlg CreateNewDynDlg(in PwbServerAddin.PwbApi.DlgOrdinal DialogOrdinal, 
            in string ClassStr, in string FormStr, in string ContextStr)
        {
            return CreateNewDynDlgImpl(DialogOrdinal.ToString(), ClassStr, FormStr, ContextStr);
        }

        /// <summary>
        /// No attribute or type dictionaries are given and the Dlg context argument is empty; the
        /// context text travels in the dictionary under CtxDynDlgServerStr instead.
        /// </summary>
        private PwbServerAddin.PwbApi.Dlg CreateNewDynDlgImpl(in string Key, in string ClassStr, in string FormStr, in string ContextStr)
        {
            IDictionary<string, string> dlgDefOcDict = new Dictionary<string, string>()
            {
                {"key", Key}
                ,{"class", ClassStr}
                ,{"form", FormStr}
                ,{PwbServerAddin.PwbApi.GeneralDlgInfo.CtxDynDlgServerStr, ContextStr}
            };


            return new PwbServerAddin.PwbApi.Dlg(this, dlgDefOcDict, null, null, "");
        }

        /// <summary>
        /// Stores the dialog's XML in the OutputDialogXml entry for its ordinal.
        /// CallServerMethodFromClient writes the same entry for the Primary ordinal, so for Primary
        /// whichever of the two runs last decides what is stored.
        /// </summary>
        public void SetDynDlgOutputInfo(in PwbServerAddin.PwbApi.DlgOrdinal DialogOrdinal, 
            in PwbServerAddin.PwbApi.Dlg DialogToReturn)
        {
            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.DialogData.ToString(), DialogOrdinal.ToString(), "OutputDialogXml", DialogToReturn.ToXml());
        }

        /// <summary>
        /// Writes one log line per pair at trace level 1, or the word null for a null dictionary.
        /// </summary>
        public void LogDictionaryContent(IDictionary<string, string> DictToLog)
        {
            if (DictToLog == null)
            {
                Log("null");
                return;
            }

            foreach (var keyValuePair in DictToLog)
            {
                Log("'" + keyValuePair.Key + "' -> '" + keyValuePair.Value + "'");
            }
        }

        /// <summary>
        /// IsCadDoc and IsPart judge only the type part of the class path; the classification is
        /// not looked at.
        /// </summary>
        public bool IsCadDoc(string PdmClass)
        {
            string Type;
            string ItemClassification;
            PdmClassToTypeInfo(PdmClass, out Type, out ItemClassification);
            return _AccessMgrObj.IsCadType(Type);
        }

        public bool IsPart(string PdmClass)
        {
            string Type;
            string ItemClassification;
            PdmClassToTypeInfo(PdmClass, out Type, out ItemClassification);
            return _AccessMgrObj.IsPartType(Type);
        }

        /// <summary>
        /// True only when the class path has a classification equal to the session's family-part
        /// value; the type part plays no role.
        /// </summary>
        public bool IsFamilytemplate(string PdmClass)
        {
            bool FamilyTemplate = false;
            string Type;
            string ItemClassification;
            PdmClassToTypeInfo(PdmClass, out Type, out ItemClassification);
            if (ItemClassification != null)
            {
                FamilyTemplate = ItemClassification.Equals(_AccessMgrObj.GetCadFamilyPartAttributeValue());
            }
            return FamilyTemplate;
        }

        /// <summary>
        /// Stores AutonameValue in the OutputInfoDict part of the method output data.
        /// </summary>
        public void SetAutonameValue(string autonameValue)
        {
            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                PwbServerAddin.PwbApi.MethodOutputDataType.OutputInfoDict.ToString(), "AutonameValue", autonameValue);
        }

        /// <summary>
        /// Appends to the LogLines entry by reading it, adding '|' and the new line, and writing it
        /// back: after AddLogLine("a") and AddLogLine("b") the entry is "a|b". The first line is
        /// stored without a separator.
        /// </summary>
        public void AddLogLine(string logLine)
        {
            string currentLogLines;
            _AccessMgrObj.GetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                PwbServerAddin.PwbApi.MethodOutputDataType.OutputInfoDict.ToString(), "LogLines", out currentLogLines);

            if (string.IsNullOrEmpty(currentLogLines))
            {
                currentLogLines = logLine;
            }
            else
            {
                currentLogLines = currentLogLines + "|" + logLine;
            }

            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                PwbServerAddin.PwbApi.MethodOutputDataType.OutputInfoDict.ToString(), "LogLines", currentLogLines);
        }

        /// <summary>
        /// Wraps one table in a one-element list so both public overloads take the same path.
        /// </summary>
        public void SetTableContentData(PwbServerAddin.PwbApi.TableContent tableData)
        {
            List<PwbServerAddin.PwbApi.TableContent> tableDataList = new List<PwbServerAddin.PwbApi.TableContent>();
            tableDataList.Add(tableData);
            SetTableContentData(tableDataList);
        }

        /// <summary>
        /// Writes the list of table names first, under the plain table-data entry, then for each
        /// table its dialog ordinal, row-name flag, column names, NLS value columns, row names and
        /// row contents under that table's entry. Rows are split into two lists filled in the same
        /// loop, so row names and contents keep matching positions.
        /// </summary>
        public void SetTableContentData(List<PwbServerAddin.PwbApi.TableContent> tableDataList)
        {
            List<string> tableNameList = new List<string>();
            foreach (PwbServerAddin.PwbApi.TableContent tableData in tableDataList)
            {
                tableNameList.Add(tableData.GetName());
            }
            SetTableContentData("", _AccessMgrObj.TableAttrNamesKey(), tableNameList);

            foreach (PwbServerAddin.PwbApi.TableContent tableData in tableDataList)
            {
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.CorrespDlgOrdinal.ToString(), tableData.CorrespondingDialog.ToString());
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.ShowRowNames.ToString(), tableData.ShowRowNames.ToString());
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.ColumnNames.ToString(), tableData.ColumnNames);
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.NlsValueColumns.ToString(), tableData.NlsValueColumns);

                List<string> rowNames = new List<string>();
                List<Dictionary<string, string>> rowNvSetList = new List<Dictionary<string, string>>();
                foreach (Tuple<string, Dictionary<string, string>> row in tableData.Rows)
                {
                    rowNames.Add(row.Item1);
                    rowNvSetList.Add(row.Item2);
                }
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.RowNames.ToString(), rowNames);
                SetTableContentData(tableData.GetName(), PwbServerAddin.PwbApi.TableDataAttr.Content.ToString(), rowNvSetList);
            }
        }

        private void SetTableContentData(string tableName, string dataAttribute, string dataContent)
        {
            _Log.WriteLine("PwbServerApi.SetTableContentData (string) -> '" + dataAttribute + "' -> '" + dataContent + "'", true);

            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                PwbServerAddin.PwbApi.MethodOutputDataType.TableData.ToString() + "@@@" + tableName, dataAttribute, dataContent);
        }

        private void SetTableContentData(string tableName, string dataAttribute, List<string> dataStringList)
        {
            _Log.WriteLine("PwbServerApi.SetTableContentData (string list) -> '" + dataAttribute + "' ->", true);
            foreach (string dataString in dataStringList)
            {
                _Log.WriteLine(" '" + dataString + "'", true);
            }

            if (dataStringList.Count == 1)
            {
                dataStringList.Add("<@@dummy@@>");
            }

            string methodOutputData;
            if (string.IsNullOrEmpty(tableName))
            {
                methodOutputData = PwbServerAddin.PwbApi.MethodOutputDataType.TableData.ToString();
            }
            else
            {
                methodOutputData = PwbServerAddin.PwbApi.MethodOutputDataType.TableData.ToString() + "@@@" + tableName;
            }

            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                methodOutputData, dataAttribute, _ArasUtilObj.JoinList(dataStringList, "@@@"));
        }

        private void SetTableContentData(string tableName, string dataAttribute, List<Dictionary<string, string>> dataNvSetList)
        {
            _Log.WriteLine("PwbServerApi.SetTableContentData (nvset list) -> '" + dataAttribute + "' ->", true);

            foreach (Dictionary<string, string> dataNvSet in dataNvSetList)
            {
                _Log.WriteLine(" entry:", true);
                foreach (var entry in dataNvSet)
                {
                    _Log.WriteLine("  '" + entry.Key + "' -> '" + entry.Value + "'", true);
                }
            }

            string dataNvSetListStr = _ArasUtilObj.ParseNestedDictionary(dataNvSetList, "@@@@", "@@@", "=");

            if (dataNvSetList.Count == 1)
            {
                dataNvSetListStr += "@@@@<@@dummy@@>";
            }

            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.MethodOutputData.ToString(),
                PwbServerAddin.PwbApi.MethodOutputDataType.TableData.ToString() + "@@@" + tableName, dataAttribute, dataNvSetListStr);
        }

        /// <summary>
        /// Assembly version of this add-in, not the fixed _ApiVersion.
        /// </summary>
        public string GetPwbVersion()
        {
            return GetType().Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Read from the file version info of the assembly file on disk, so it depends on the
        /// assembly having a file location.
        /// </summary>
        public string GetPwbCopyRight()
        {
            return FileVersionInfo.GetVersionInfo(GetType().Assembly.Location).LegalCopyright;
        }

        /// <summary>
        /// Sends the call with an empty parameter dictionary.
        /// </summary>
        public void CallServerMethodFromClient(string methodName)
        {
            var parameters = new Dictionary<string, string>();
            CallServerMethodFromClient(methodName, parameters);
        }

        /// <summary>
        /// Answers the client with a Primary dialog whose form carries control values asking it to
        /// call a server method. For method name M the form holds a ctrlValues object with
        /// ActionFromServer set to CallCustomServerMethod and ActionDataFromServer holding the
        /// serialized method name and parameters.
        /// </summary>
        public void CallServerMethodFromClient(string methodName, Dictionary<string, string> parameters)
        {
            string methodOutputXml = "<dialog key=\"Primary\"><form>";
            ConvertDictionaryToXml(ReturnCallServerMethodAction(methodName, parameters), ref methodOutputXml);
            methodOutputXml += "</form></dialog>";
            _AccessMgrObj.SetServerApiValue(PwbServerAddin.PwbApi.ServerApiData.DialogData.ToString(), PwbServerAddin.PwbApi.DlgOrdinal.Primary.ToString(), "OutputDialogXml", methodOutputXml);
        }

        /// <summary>
        /// Each ControlSetting name gets the suffix FromServer, so Action becomes ActionFromServer,
        /// before the pairs are written as a ctrlValues object appended to outputXml.
        /// </summary>
        private void ConvertDictionaryToXml(Dictionary<PwbServerAddin.PwbApi.ControlSetting, string> Dictionary, ref string outputXml)
        {
            IDictionary<string, string> nameValues = new Dictionary<string, string>();
            foreach (var keyValuePair in Dictionary)
            {
                nameValues.Add(keyValuePair.Key.ToString() + "FromServer", keyValuePair.Value);
            }

            PdmActions.XmlUtils xmlUtil = new PdmActions.XmlUtils();
            xmlUtil.BuildObjectXml("ctrlValues", nameValues, null, ref outputXml);
        }

        public void SetClaimedIsNewGenAttr(Item itemObj, bool value)
        {
            _ArasUtilObj.SetClaimedIsNewGenAttr(itemObj, value);
        }

        /// <summary>
        /// ActionData is a two-level dictionary: the method-call-info key maps to a dictionary
        /// holding the method name, and the custom-parameters key maps to the caller's own
        /// parameter dictionary, which is referenced, not copied. SerializeDictionary flattens it
        /// with ';', ':', ',' and '=' as separators, in the same level order as
        /// StringDictDictToString.
        /// </summary>
        private Dictionary<PwbServerAddin.PwbApi.ControlSetting, string> ReturnCallServerMethodAction(string methodName, Dictionary<string, string> parameters)
        {
            IDictionary<string, IDictionary<string, string>> outerDict = new Dictionary<string, IDictionary<string, string>>();
            IDictionary<string, string> innerDict = new Dictionary<string, string>();
            innerDict.Add(_AccessMgrObj.MethodNameKey(), methodName);
            outerDict.Add(_AccessMgrObj.MethodCallInfoKey(), innerDict);
            IDictionary<string, string> prmDict = parameters;
            outerDict.Add(_AccessMgrObj.CustomServerMethodParametersKey(), prmDict);

            Dictionary<PwbServerAddin.PwbApi.ControlSetting, string> setting = new Dictionary<PwbServerAddin.PwbApi.ControlSetting, string>()
            {
                {
                    PwbServerAddin.PwbApi.ControlSetting.Action, PwbServerAddin.PwbApi.CustomAction.CallCustomServerMethod.ToString()
                },
                {
                    PwbServerAddin.PwbApi.ControlSetting.ActionData, _ArasUtilObj.SerializeDictionary(outerDict,";", ":", ",", "=")
                }
            };

            return setting;
        }

        /// <summary>
        /// The external owner is resolved by session info; the cadClient overload passes null on
        /// when no client is given.
        /// </summary>
        public string GetExternalOwner(Item ItemObj)
        {
            return _AccessMgrObj.GetExternalOwner(ItemObj);
        }

        public string GetExternalOwnerFromCadClient(string cadClient = null)
        {
            return _AccessMgrObj.GetExternalOwnerForCadClient(cadClient);
        }

        /// <summary>
        /// Reports whether claim-as-new-generation is enabled in the session.
        /// </summary>
        public bool FlexibleItemInfoIsSwitchedOn()
        {
            return _AccessMgrObj.IsClaimAsNewGenerationEnabled();
        }

        public string GetClaimedIsNewGenAttr()
        {
            return _AccessMgrObj.GetClaimedIsNewGenAttr();
        }

        /// <summary>
        /// Creates one item of the given type and classification with the given attributes through
        /// ArasUtil.
        /// </summary>
        public Item CreateItem(string Type, string Classification, IDictionary<string, string> Attributes)
        {
            Item createdItem = _ArasUtilObj.CreateItem(_Innovator, Type, Classification, Attributes);
            FlushLog();
            return createdItem;
        }

        /// <summary>
        /// Relations are created in KeepVersion mode, and the session flag
        /// IsCreateDeleteRelsUpdSrcItem is passed on as well. LeftItem goes by ref to the helper,
        /// but this method received it by value, so the caller's variable keeps its original item.
        /// A non-empty helper message is logged.
        /// </summary>
        public Item CreateRelation(Item LeftItem, Item RightItem, string PdmClass, IDictionary<string, string> Attributes)
        {
            Base.ArasUtil.VersionMode matchItemType = Base.ArasUtil.VersionMode.KeepVersion;
            string LogMsg;
            Item RetVal = _ArasUtilObj.CreateRelation(_Innovator, ref LeftItem, RightItem, PdmClass, Attributes, matchItemType, _AccessMgrObj.IsCreateDeleteRelsUpdSrcItem(), out LogMsg);
            if (!_ArasUtilObj.IsNullOrEmpty(LogMsg))
            {
                _Log.WriteLine("PwbServerApi.CreateRelation -> LogMsg:[" + LogMsg + "]", true);
            }
            FlushLog();
            return RetVal;
        }

        /// <summary>
        /// Needs the relation's source item. It comes from the Rel's left object when present;
        /// otherwise it is fetched by source_id, with the item type chosen from the relation type:
        /// Part BOM and Part CAD give Part, CAD Structure gives CAD, and the two construction space
        /// relation types give PwbConstructionSpace. Any other relation type, or an empty
        /// source_id, throws before anything is deleted. The fetched source item and the delete
        /// result must both pass CheckItem.
        /// </summary>
        public void DeleteRelation(PwbServerAddin.PwbApi.Rel RelToDelete)
        {
            Item leftItem = null;
            var leftObj = RelToDelete.GetLeftObj();
            if (leftObj != null)
            {
                leftItem = leftObj.GetItem();
            }
            if (leftItem == null)
            {
                string LeftItemId = RelToDelete.Attr["source_id"];
                string ItemType = RelToDelete.GetRelItem().getType();
                string ItemClassification = "";
                if (ItemType == "Part BOM" || ItemType == "Part CAD")
                {
                    ItemClassification = "Part";
                }
                else if (ItemType == "CAD Structure")
                {
                    ItemClassification = "CAD";
                }
                else if (ItemType == "PwbConstructionSpaceCAD" || ItemType == "PwbConstructionSpaceBOM")
                {
                    ItemClassification = "PwbConstructionSpace";
                }
                if (string.IsNullOrEmpty(LeftItemId) || string.IsNullOrEmpty(ItemClassification))
                {
                    throw new PwbException("PwbServerApi.DeleteRelation -> cannot retrieve source item from type '" + ItemClassification + "' and id '" + LeftItemId + "' !", "");
                }
                leftItem = _Innovator.getItemById(ItemClassification, LeftItemId);
                CheckItem(leftItem);
            }
            string AmlString;
            string LogMsg;
            Item result = _ArasUtilObj.DeleteRelation(_Innovator, ref leftItem, RelToDelete.GetRelItem().getID(),
                RelToDelete.GetRelItem().getType(), Base.ArasUtil.VersionMode.KeepVersion, _AccessMgrObj.IsCreateDeleteRelsUpdSrcItem(), out AmlString, out LogMsg);
            _Log.WriteLine("PwbServerApi.DeleteRelation -> AmlString:", true);
            _Log.WriteLine(AmlString, true);
            _Log.WriteLine(LogMsg, true);
            _Log.WriteLine("PwbServerApi.DeleteRelation -> deleted relation on '" + leftItem.getID() + "' -> '" + RelToDelete.GetRelItem().getType() + "'/'" + RelToDelete.GetRelItem().getID() + "'", true);
            CheckItem(result);
        }

        public Item LockItem(Item itemToLock)
        {
            Item retVal = _ArasUtilObj.LockItem(_Innovator, itemToLock);
            FlushLog();
            return retVal;
        }

        public Item UnlockItem(Item itemToUnlock)
        {
            Item retVal = _ArasUtilObj.UnlockItem(_Innovator, itemToUnlock);
            FlushLog();
            return retVal;
        }

        /// <summary>
        /// Looks the identity up by name; an unknown name returns false without calling ArasUtil,
        /// and a known one returns what GrantIdentity reports.
        /// </summary>
        public bool GrantIdentity(string plmIdentityName)
        {
            Identity plmIdentity = Identity.GetByName(plmIdentityName);

            if (plmIdentity != null)
            {
                if (_ArasUtilObj.GrantIdentity(_Innovator, plmIdentity))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// An unknown identity name is ignored without an error.
        /// </summary>
        public void RevokeIdentity(string plmIdentityName)
        {
            Identity plmIdentity = Identity.GetByName(plmIdentityName);

            if (plmIdentity != null)
            {
                _ArasUtilObj.RevokeIdentity(_Innovator, plmIdentity);
            }
        }

        /// <summary>
        /// Classification query on one key attribute; the two trailing arguments to
        /// QueryByClassification are fixed to false and an empty string.
        /// </summary>
        public List<Item> PerformQuery(string PdmClass, string Classification, string KeyAttrName, string KeyAttrValue)
        {
            List<Item> resultObjectsItemList = _QueryUtilObj.QueryByClassification(PdmClass, Classification, KeyAttrName, KeyAttrValue, false, "");
            FlushLog();
            return resultObjectsItemList;
        }

        /// <summary>
        /// Asks the query service to treat an empty result as an error and to run as a multi-item
        /// query rather than a single one.
        /// </summary>
        public List<Item> GetItemsFromIds(string TypeStr, string IdListStr, string SelectStr = null)
        {
            bool ErrorIfNothingFound = true;
            bool IsSingleQuery = false;
            List<Item> retList = _QueryUtilObj.QueryItemsFromIdString(TypeStr, IdListStr, "PwbServerApi.GetItemsFromIds", SelectStr, ErrorIfNothingFound, IsSingleQuery, true, _Log);
            FlushLog();
            return retList;
        }

        public string ConfigurationExpressionType()
        {
            return _AccessMgrObj.GetTsConfigurationExpressionName();
        }

        public string BomConfigurationType()
        {
            return _AccessMgrObj.GetTsBomConfigurationName();
        }

        public string OrigCadPartnumberAttr()
        {
            return _AccessMgrObj.GetOrigCadPartnumberAttr();
        }

        /// <summary>
        /// Writes the configuration item ID onto the relation through
        /// ConfigFilterUtil.UpdateItemProperty and returns the item it gives back; the
        /// configuration helpers below follow the same delegate-and-flush pattern.
        /// </summary>
        public Item SetConfigItemIdToRelation(Item RelationItem, string ConfigItemId)
        {
            Item retItem = _ConfigUtilObj.UpdateItemProperty(RelationItem, ConfigItemId);
            FlushLog();
            return retItem;
        }

        public Item CreateSerialRangeConfigExpression(string NameStr, string BooleanOperationStr)
        {
            Item retItem = _ConfigUtilObj.CreateConfigExpressionItem(NameStr, BooleanOperationStr);
            FlushLog();
            return retItem;
        }

        public Item CreateSerialRangeConfigExpression(IDictionary<string, string> AttributesConfigExpression)
        {
            Item retItem = _ConfigUtilObj.CreateConfigExpressionItemFromAttrs(AttributesConfigExpression);
            FlushLog();
            return retItem;
        }

        public Item CreateSerialRangeConfigItem(string NameStr, int StartOfRange, int EndOfRange)
        {
            Item retItem = _ConfigUtilObj.CreateSerialRangeItem(NameStr, StartOfRange, EndOfRange);
            FlushLog();
            return retItem;
        }

        public Item CreateSerialRangeConfigItem(IDictionary<string, string> AttributesConfigExpression)
        {
            Item retItem = _ConfigUtilObj.CreateSerialRangeConfigItem(AttributesConfigExpression);
            FlushLog();
            return retItem;
        }

        public Item CreateConfigExprToConfigItemRelation(Item NewlyCreatedConfigExprItem, Item NewlyCreatedConfigItem)
        {
            Item retItem = _ConfigUtilObj.CreateExpressionToConfigItemRelation(NewlyCreatedConfigExprItem, NewlyCreatedConfigItem);
            FlushLog();
            return retItem;
        }

        /// <summary>
        /// Without explicit bounds the overall range is 1 to 9999; the relation type is only
        /// written to the log.
        /// </summary>
        public void GetRangeConfigInfoOnRelation(Item MultiQtyRelItem, string InstanceName, string ConfigurationContext,
            out List<int> StartRanges, out List<int> EndRanges, int GlobalStartRange = 1, int GlobalEndRange = 9999)
        {
            string RelType = MultiQtyRelItem.getType();
            _Log.WriteLine("PwbServerApi.GetRangeConfigInfoOnRelation -> RelType:'" + RelType + "'", true);

            _ConfigUtilObj.GetRangeConfigInfoOnRelation(MultiQtyRelItem, InstanceName, ConfigurationContext, out StartRanges, out EndRanges, GlobalStartRange, GlobalEndRange);
            FlushLog();
        }

        public IDictionary<string, List<string>> DialogStringListAttrsItemToDictionary(Item DialogItemObj)
        {
            IDictionary<string, List<string>> dict = _ArasUtilObj.DialogStringListAttrsItemToDictionary(DialogItemObj);
            FlushLog();
            return dict;
        }

        public void SetConfigToInstances(string ExistingInstanceName, string NewInstanceName, Item MultiQtyRelItem, Item ConfigItemForExistingInstance,
            Item ConfigItemForNewInstance, string ConfigurationContext)
        {
            _ConfigUtilObj.SetConfigToInstances(ExistingInstanceName, NewInstanceName, MultiQtyRelItem, ConfigItemForExistingInstance, ConfigItemForNewInstance, ConfigurationContext);
            FlushLog();
        }

        /// <summary>
        /// Returns the AML of a Part or CAD structure below one item, filtered by configuration.
        /// The string is the AML on success, empty when an expand gives nothing usable, "Error: "
        /// plus the item error text for an erroring multi-level result, and the bare exception
        /// message when the multi-level path throws. Exceptions from the argument checks and the
        /// standard expand are not caught here.
        /// </summary>
        public string GetFilteredStructureAml(
            string StartItemId, string StartItemType, string RelationType, string RelationClassification, 
            string ConfigurationName, IDictionary<string, string> SelectAttrs, string Resolution = "",
            string loadWithLinks = "false", Dictionary<string, Dictionary<string, string>> VariantConfigValues = null
            )
        {
            Log("PwbServerApi.GetFilteredStructureAml -> '" + StartItemId + "' / '" + StartItemType + "' / '" + RelationType + "' / '"
                    + RelationClassification + "' / '" + ConfigurationName + "' / '" + SelectAttrs.Count + "' / '" + Resolution + "'");

            // SelectAttrs is changed in place: for each of the seven type keys Part, Part BOM, BOM
            // Instance, Part CAD, CAD Structure, CAD Instance and CAD, a non-empty value is
            // replaced by the session's expanded attribute string, and the caller sees the
            // rewritten values. Only Part and CAD are expanded with the flag set to true. A null
            // SelectAttrs already throws in the log line above.
            string partTypeAttrs;
            SelectAttrs.TryGetValue("Part", out partTypeAttrs);
            if (!string.IsNullOrEmpty(partTypeAttrs))
            {
                partTypeAttrs = _AccessMgrObj.GetPdmAttributesString("Part", true, partTypeAttrs);
                SelectAttrs["Part"] = partTypeAttrs;
            }

            string bomTypeAttrs;
            SelectAttrs.TryGetValue("Part BOM", out bomTypeAttrs);
            if (!string.IsNullOrEmpty(bomTypeAttrs))
            {
                bomTypeAttrs = _AccessMgrObj.GetPdmAttributesString("Part BOM", false, bomTypeAttrs);
                SelectAttrs["Part BOM"] = bomTypeAttrs;
            }

            string bomInstanceTypeAttrs;
            SelectAttrs.TryGetValue("BOM Instance", out bomInstanceTypeAttrs);
            if (!string.IsNullOrEmpty(bomInstanceTypeAttrs))
            {
                bomInstanceTypeAttrs = _AccessMgrObj.GetPdmAttributesString("BOM Instance", false, bomInstanceTypeAttrs);
                SelectAttrs["BOM Instance"] = bomInstanceTypeAttrs;
            }

            string partCadTypeAttrs;
            SelectAttrs.TryGetValue("Part CAD", out partCadTypeAttrs);
            if (!string.IsNullOrEmpty(partCadTypeAttrs))
            {
                partCadTypeAttrs = _AccessMgrObj.GetPdmAttributesString("Part CAD", false, partCadTypeAttrs);
                SelectAttrs["Part CAD"] = partCadTypeAttrs;
            }

            string cadStructTypeAttrs;
            SelectAttrs.TryGetValue("CAD Structure", out cadStructTypeAttrs);
            if (!string.IsNullOrEmpty(cadStructTypeAttrs))
            {
                cadStructTypeAttrs = _AccessMgrObj.GetPdmAttributesString("CAD Structure", false, cadStructTypeAttrs);
                SelectAttrs["CAD Structure"] = cadStructTypeAttrs;
            }

            string cadInstanceTypeAttrs;
            SelectAttrs.TryGetValue("CAD Instance", out cadInstanceTypeAttrs);
            if (!string.IsNullOrEmpty(cadInstanceTypeAttrs))
            {
                cadInstanceTypeAttrs = _AccessMgrObj.GetPdmAttributesString("CAD Instance", false, cadInstanceTypeAttrs);
                SelectAttrs["CAD Instance"] = cadInstanceTypeAttrs;
            }

            string cadTypeAttrs;
            SelectAttrs.TryGetValue("CAD", out cadTypeAttrs);
            if (!string.IsNullOrEmpty(cadTypeAttrs))
            {
                cadTypeAttrs = _AccessMgrObj.GetPdmAttributesString("CAD", true, cadTypeAttrs);
                SelectAttrs["CAD"] = cadTypeAttrs;
            }

            // Builds the configuration text for the expands. For a CAD start it is the
            // configuration name, '|', and the resolution, with the resolution defaulting to
            // AsSaved and that default written back: name R1 without resolution gives
            // "R1|AsSaved", no name with resolution Latest gives "Latest". For a Part start it is
            // just the configuration name, possibly empty.
            string configString = "";
            if (StartItemType == "CAD")
            {
                if (!string.IsNullOrEmpty(ConfigurationName))
                {
                    configString = ConfigurationName + "|";
                }
                if (string.IsNullOrEmpty(Resolution))
                {
                    configString += "AsSaved";
                    Resolution = "AsSaved";
                }
                else
                {
                    configString += Resolution;
                }
            }
            else
            {
                configString = ConfigurationName;
            }

            string outXmlString = "";
            // The trace scope covers the rest of the method, including the early returns, and
            // records the step markers below.
            using (CadSync.TraceScope th = new CadSync.TraceScope("PwbServerApi.GetFilteredStructureAml", _AccessMgrObj, false))
            {
                th.WriteMessage("start");
                if (_ArasUtilObj.IsNullOrEmpty(StartItemId))
                {
                    throw new PwbException("The source item ID must not be empty", "");
                }

                // Only the two start types this method can expand are accepted; the checks run
                // after SelectAttrs has already been rewritten.
                if (!(StartItemType == "Part" || StartItemType == "CAD"))
                {
                    throw new PwbException("The item type has to be 'Part' or 'CAD'", "");
                }

                // At performance level Three the session value UsePerformanceExpandMethod is set
                // to 2 for the expands that follow, and it stays set in the session after this
                // call.
                if (_AccessMgrObj.GetPerformanceExpandMethodLevel() == Base.PerformanceExpandMethodLevel.Three)
                {
                    _AccessMgrObj.GetSessionValues()["UsePerformanceExpandMethod"] = "2";
                }

                // A configured multi-level expand setting keeps the Part path below away from the
                // standard expand even without a configuration.
                bool UsingCustomMultiExpandMethod = !_ArasUtilObj.IsNullOrEmpty(_AccessMgrObj.GetMultiLevelExpand());

                // Since && binds tighter than ||, the standard expand runs when either a CAD start
                // has no configuration name and no variant values, or the configuration text is
                // empty, there are no variant values, non-BOM 3D CAD docs are off and no custom
                // multi-level expand is set. A Part start with configuration R1 never takes this
                // path; a CAD start without a name always does unless variant values are given.
                if (StartItemType == "CAD" && string.IsNullOrEmpty(ConfigurationName) && VariantConfigValues == null
                    || string.IsNullOrEmpty(configString) && VariantConfigValues == null && !_AccessMgrObj.IsUseNonBom3DCadDocs() && !UsingCustomMultiExpandMethod)
                {
                    // With loadWithLinks "true" the expand gets an empty classification instead of
                    // RelationClassification.
                    string standardExpandClsf = RelationClassification;
                    if (loadWithLinks == "true")
                    {
                        standardExpandClsf = "";
                    }
                    PdmActions.ExpandUtil configUtil = new PdmActions.ExpandUtil(_ArasUtilObj);
                    Item resultItem = configUtil.ExpandCadOrPartRelations(this._Innovator, StartItemId, StartItemType,
                        RelationType, standardExpandClsf, configString, SelectAttrs);
                    th.WriteMessage("after ExpandUtil.GetItemRepeatConfig(...)");
                    // A null result becomes an empty string, not an error text.
                    if (resultItem == null)
                    {
                        Log("PwbServerApi.GetFilteredStructureAml -> 'ExpandUtil.GetItemRepeatConfig' returned null");
                        return "";
                    }
                    outXmlString = resultItem.node.OuterXml;
                }
                else
                {
                    Log("PwbServerApi.GetFilteredStructureAml -> UsingCustomMultiExpandMethod:'" + UsingCustomMultiExpandMethod + "'");

                    // The whole multi-level path sits in this try, so any failure comes back as
                    // the exception message in place of AML.
                    try
                    {
                        Log("PwbServerApi.GetFilteredStructureAml -> before first MultiLevelExpand");
                        string ErrorString = "";
                        // ErrorString is only logged; whether to stop depends on the returned
                        // item, so a failed start-item lookup, which returns null, ends in an
                        // empty string rather than the error text.
                        Item ResultItem = MultiLevelExpand(StartItemId, StartItemType, RelationType, RelationClassification, configString, SelectAttrs, ref ErrorString, VariantConfigValues);
                        Log("PwbServerApi.GetFilteredStructureAml -> after first MultiLevelExpand");
                        th.WriteMessage("after MultiLevelExpand '" + StartItemId + "'/'" + StartItemType + "'/'" + RelationType + "'/'" + RelationClassification + "'/'" + ConfigurationName + "' (upper level)");
                        if (ErrorString != "")
                        {
                            Log("PwbServerApi.GetFilteredStructureAml -> ErrorString:'" + ErrorString + "'");
                        }
                        if (ResultItem == null)
                        {
                            Log("PwbServerApi.GetFilteredStructureAml -> 'MultiLevelExpand' returned null");
                            return "";
                        }
                        if (ResultItem.isError())
                        {
                            Log("PwbServerApi.GetFilteredStructureAml -> 'MultiLevelExpand' returned '" + ResultItem.getErrorString() + "'");
                            return "Error: " + ResultItem.getErrorString();
                        }
                        // A collection result counts as unusable and gives an empty string.
                        if (ResultItem.isCollection())
                        {
                            Log("PwbServerApi.GetFilteredStructureAml -> 'ResultItem' is a collection!");
                            return "";
                        }
                        th.WriteMessage("after MultiLevelExpand error handling (upper level)");

                        // For a Part start the BOM tree is enriched with CAD data: each part
                        // element gets its Part CAD link grafted in, and, depending on settings,
                        // linked CAD documents are expanded or refetched in place. All changes are
                        // made to ResultItem's XML, which becomes the output.
                        if (StartItemType == "Part")
                        {
                            Log("PwbServerApi.GetFilteredStructureAml -> IsBom is true");

                            List<XmlElement> NewPartXmlNodeList = new List<XmlElement>();
                            List<Item> PartItemList = new List<Item>();
                            // The element list points into ResultItem's own XML, while each Item
                            // in PartItemList is loaded from a copy of one element; the lists
                            // share indexes, so position i names the same part in both. Edits only
                            // reach the output through the element list.
                            GetPartXmlNodes(ResultItem, ref NewPartXmlNodeList, ref PartItemList);
                            th.WriteMessage("after GetPartXmlNodes");
                            Log("PwbServerApi.GetFilteredStructureAml -> PartItemList.Count:" + PartItemList.Count);
                            string BATypeAttr = _AccessMgrObj.GetPartToCadDocRelation();
                            string BASelectStr = "";
                            if (SelectAttrs.ContainsKey(BATypeAttr))
                            {
                                BASelectStr = "related_id";
                                string FileSelect = SelectAttrs[BATypeAttr];
                                if (!_ArasUtilObj.IsNullOrEmpty(FileSelect))
                                {
                                    BASelectStr += ",";
                                    BASelectStr += FileSelect;
                                }
                            }
                            List<string> LeafCadIdList = new List<string>();
                            Dictionary<string, XmlElement> OrigLeafCadXmlElemHt = new Dictionary<string, XmlElement>();
                            Log("PwbServerApi.GetFilteredStructureAml -> before 'PartItemList.Count' (" + PartItemList.Count + ")");

                            // A part used in several places appears several times in PartItemList;
                            // the HashSet keeps the first occurrence of each ID, in order, for the
                            // database query.
                            HashSet<string> tmpPartHs = new HashSet<string>();
                            List<string> PartIds = new List<string>();
                            foreach (Item PartItem in PartItemList)
                            {
                                if (tmpPartHs.Add(PartItem.getID()))
                                {
                                    PartIds.Add(PartItem.getID());
                                }
                            }

                            PdmActions.ExpandUtil dbUtil = new PdmActions.ExpandUtil(_ArasUtilObj);

                            // Splitting is used only when the limit is positive and the number of
                            // distinct part IDs exceeds it; a zero or negative limit means one
                            // query for all IDs.
                            int MaxPartCadExpandSize = _AccessMgrObj.GetMaxPartCadExpandSize();
                            Boolean UseSplitting = (MaxPartCadExpandSize > 0)
                                && (PartIds.Count > MaxPartCadExpandSize);

                            IList<CadSync.ConfigurationLink> RelatedCadObjInfoList =  null;

                            if (!UseSplitting)
                            {
                                RelatedCadObjInfoList = dbUtil.GetExpandPartCadRelationsWithCad(InnovatorObj, _AccessMgrObj, PartIds, false, false, null);
                            }
                            else
                            {
                                RelatedCadObjInfoList = new List<CadSync.ConfigurationLink>();
                                _Log.WriteLine("PwbServerApi.GetFilteredStructureAml -> PartIds.Count:'" + PartIds.Count + "', MaxPartCadExpandSize:'" + MaxPartCadExpandSize + "'", true);
                                // Queries in consecutive batches of at most MaxPartCadExpandSize
                                // IDs and concatenates the results. With 2500 IDs and a limit of
                                // 1000, currLength is 1000, 1000 and then the remaining 500,
                                // covering indexes 0-999, 1000-1999 and 2000-2499, and the loop
                                // ends when currStartIndex reaches 2500.
                                int currStartIndex = 0;
                                while (currStartIndex < PartIds.Count)
                                {
                                    var currRemainingLength = (PartIds.Count - currStartIndex);
                                    var currLength = 0;
                                    if (currRemainingLength > MaxPartCadExpandSize)
                                    {
                                        currLength = MaxPartCadExpandSize;
                                    }
                                    else
                                    {
                                        currLength = currRemainingLength;
                                    }
                                    _Log.WriteLine("PwbServerApi.GetFilteredStructureAml -> processing part ID index '" + currStartIndex + "' to '" + (currStartIndex + currLength) + "'", true);
                                    List<string> currPartIdList = PartIds.GetRange(currStartIndex, currLength);
                                    IList<CadSync.ConfigurationLink> currRetList = dbUtil.GetExpandPartCadRelationsWithCad(InnovatorObj, _AccessMgrObj, currPartIdList, false, false, null);
                                    for (int listIndex = 0; listIndex < currRetList.Count; listIndex++)
                                    {
                                        RelatedCadObjInfoList.Add(currRetList[listIndex]);
                                    }
                                    currStartIndex += currLength;
                                }
                            }

                            // Maps each part ID, the link's Key, to its Part CAD link, skipping
                            // links whose class path "/" + file type + "/" + classification equals
                            // the session's drawing type; with file type CAD and classification
                            // Drawing the compared path is "/CAD/Drawing". A second remaining link
                            // with the same Key makes Add throw, which the surrounding catch turns
                            // into the returned message.
                            Dictionary<string, CadSync.ConfigurationLink> PartIdToBaObjInfoHt = new Dictionary<string, CadSync.ConfigurationLink>();
                            string DrTypeAttr = _AccessMgrObj.GetSessionValues()["CATDrawingType"];
                            string PartPdmClass = _AccessMgrObj.GetFileTypeAttrValue();
                            foreach (CadSync.ConfigurationLink ObjInfo in RelatedCadObjInfoList)
                            {
                                var currPartPdmClass = "/" + PartPdmClass + "/" + ObjInfo.ConfigItem.getProperty("classification");
                                if (currPartPdmClass != DrTypeAttr)
                                {
                                    PartIdToBaObjInfoHt.Add(ObjInfo.Key, ObjInfo);
                                }
                            }

                            th.WriteMessage("before 'PartItemList.Count' loop");

                            // Walks every part occurrence, repeats included, so each place a part
                            // appears in the tree gets its own grafted link; parts without a link,
                            // or whose link has no parent item, stay unchanged.
                            for (int i = 0; i < PartItemList.Count; i++)
                            {
                                Item CurrPartItem = PartItemList[i];
                                CadSync.ConfigurationLink ObjInfo = null;
                                if (PartIdToBaObjInfoHt.TryGetValue(CurrPartItem.getID(), out ObjInfo))
                                {
                                    if (ObjInfo != null && ObjInfo.ParentItem != null)
                                    {
                                        List<XmlNode> NewRelatedItemObjList = new List<XmlNode>();
                                        XmlNode CurrNewPartNode = NewPartXmlNodeList[i];
                                        // Adds the Part CAD relationship and its related CAD item
                                        // under this part element and returns that CAD item
                                        // element in the list.
                                        GetRelatedNodesForBa(ObjInfo, CurrNewPartNode, NewRelatedItemObjList);
                                        // Only with non-BOM 3D CAD docs enabled are the linked CAD
                                        // documents processed further; otherwise the grafted link
                                        // data stays as fetched and LeafCadIdList remains empty.
                                        if (_AccessMgrObj.IsUseNonBom3DCadDocs())
                                        {
                                            th.WriteMessage("before 'RelatedItemObjList' loop");
                                            foreach (XmlNode RelatedObj in NewRelatedItemObjList)
                                            {
                                                XmlElement RelatedObjXmlElem = RelatedObj as XmlElement;
                                                if (RelatedObjXmlElem == null)
                                                {
                                                    throw new PwbException("PwbServerApi.GetFilteredStructureAml -> RelatedObjXmlElem == null !", "");
                                                }
                                                string SecRelatedObjTypeAttr = RelatedObjXmlElem.GetAttribute("type");
                                                string SecRelatedObjIdAttr = RelatedObjXmlElem.GetAttribute("id");
                                                // Class path of the linked CAD in the form
                                                // "/type/classification"; it stays empty when the
                                                // element has no classification child, and the catch
                                                // only logs, so a lookup failure also leaves it
                                                // empty.
                                                string SecRelatedObjPdmFileClsf = "";
                                                try
                                                {
                                                    XmlNode SecRelatedObjClsfNode = RelatedObjXmlElem.SelectSingleNode("classification");
                                                    if (SecRelatedObjClsfNode != null)
                                                    {
                                                        string SecRelatedObjClsfStr = SecRelatedObjClsfNode.InnerText;
                                                        SecRelatedObjPdmFileClsf = "/" + SecRelatedObjTypeAttr + "/" + SecRelatedObjClsfStr;
                                                    }
                                                }
                                                catch (Exception ex2)
                                                {
                                                    _Log.WriteLine("PwbServerApi.GetFilteredStructureAml -> caught error:", ex2.StackTrace);
                                                }
                                                // CAT parts and drawings are recorded once per ID
                                                // for one bulk fetch after the loop; every other CAD
                                                // document is expanded as its own CAD Structure tree
                                                // that replaces the grafted element.
                                                if (_AccessMgrObj.IsCatPartType(SecRelatedObjPdmFileClsf) || _AccessMgrObj.IsCatDrawingType(SecRelatedObjPdmFileClsf))
                                                {
                                                    if (!OrigLeafCadXmlElemHt.ContainsKey(SecRelatedObjIdAttr))
                                                    {
                                                        LeafCadIdList.Add(SecRelatedObjIdAttr);
                                                        OrigLeafCadXmlElemHt.Add(SecRelatedObjIdAttr, RelatedObjXmlElem);
                                                    }
                                                }
                                                else
                                                {
                                                    string SecRelatedObjResultStructType = "CAD Structure";
                                                    string SecRelatedObjResultStructClsf = "Structure";
                                                    // Configuration text for the lower-level expand:
                                                    // name and resolution joined with '|' when both
                                                    // exist, either one alone, or AsSaved when both are
                                                    // empty. Name R1 without resolution gives "R1"; both
                                                    // empty give "AsSaved".
                                                    string ConfigStr = "";
                                                    if (!string.IsNullOrEmpty(ConfigurationName))
                                                    {
                                                        ConfigStr = ConfigurationName;
                                                    }
                                                    if (!string.IsNullOrEmpty(Resolution))
                                                    {
                                                        if (!string.IsNullOrEmpty(ConfigStr))
                                                        {
                                                            ConfigStr += "|";
                                                        }
                                                        ConfigStr += Resolution;
                                                    }
                                                    else if (string.IsNullOrEmpty(ConfigStr))
                                                    {
                                                        ConfigStr = "AsSaved";
                                                    }
                                                    string SecondErrorStr = "";
                                                    Item SecondExpandItem = MultiLevelExpand(SecRelatedObjIdAttr, SecRelatedObjTypeAttr,
                                                        SecRelatedObjResultStructType, SecRelatedObjResultStructClsf, ConfigStr, SelectAttrs, ref SecondErrorStr);
                                                    th.WriteMessage("after MultiLevelExpand '" + SecRelatedObjIdAttr + "'/'" + SecRelatedObjTypeAttr + "'/'" + SecRelatedObjPdmFileClsf
                                                        + "'/'" + SecRelatedObjResultStructType + "'/'" + SecRelatedObjResultStructClsf + "'/'" + ConfigurationName + "' (lower level)");
                                                    // Any failure of the lower-level expand is only
                                                    // logged and the grafted element stays as it was;
                                                    // the first matching check in this chain decides
                                                    // which message is written.
                                                    if (SecondErrorStr != "")
                                                    {
                                                        Log("PwbServerApi.GetFilteredStructureAml -> ErrorString2:'" + SecondErrorStr + "'");
                                                    }
                                                    else if (SecondExpandItem == null)
                                                    {
                                                        Log("PwbServerApi.GetFilteredStructureAml -> 'MultiLevelExpand' returned null");
                                                    }
                                                    else if (SecondExpandItem.isError())
                                                    {
                                                        Log("PwbServerApi.GetFilteredStructureAml -> 'MultiLevelExpand' returned '" + SecondExpandItem.getErrorString() + "'");
                                                    }
                                                    else if (SecondExpandItem.isCollection())
                                                    {
                                                        Log("PwbServerApi.GetFilteredStructureAml -> 'ResultItem' is a collection!");
                                                    }
                                                    else
                                                    {
                                                        th.WriteMessage("after MultiLevelExpand error handling (lower level)");
                                                        var CurrRelatedObjXmlNodeToReplace = SecondExpandItem.node;
                                                        // The expanded CAD tree belongs to another
                                                        // XmlDocument, so it is imported into the result's
                                                        // document before it replaces the grafted element.
                                                        ReplaceXmlNodeInDifferentDocument(CurrRelatedObjXmlNodeToReplace, RelatedObjXmlElem);
                                                        th.WriteMessage("after ReplaceXmlNodeInDifferentDocument");
                                                    }
                                                }
                                            }
                                            th.WriteMessage("after 'RelatedItemObjList' loop");
                                        }
                                        th.WriteMessage("end processing single PartItemWithPartCadRels");
                                    }
                                    th.WriteMessage("after processing 'PartItemWithPartCadRels'");
                                }
                            }
                            Log("PwbServerApi.GetFilteredStructureAml -> after 'PartItemList.Count'");

                            // Leaf CAD documents are fetched in one query with the select list
                            // given for the file type, and each fetched item replaces the element
                            // recorded for its ID; IDs the query does not return keep their
                            // grafted element.
                            string execCadTypeAttr = _AccessMgrObj.GetFileTypeAttrValue();
                            string execCadSelectStr = "";
                            if (SelectAttrs.ContainsKey(execCadTypeAttr))
                            {
                                execCadSelectStr = SelectAttrs[execCadTypeAttr];
                            }

                            Log("PwbServerApi.GetFilteredStructureAml -> before QueryUtilObj.GetItemsFromIds: CADType:'" + execCadTypeAttr + "', LeafCadIdList.Count:'" + LeafCadIdList.Count + "', CadSelectStr:'" + execCadSelectStr + "'");
                            th.WriteMessage("before QueryUtilObj.GetItemsFromIds");
                            CadSync.ItemQueryService queryUtil = new CadSync.ItemQueryService(this._Innovator, this._AccessMgrObj, this._Log);
                            List<Item> CadResultItemList = queryUtil.GetItemsFromIdsBySelectString(execCadTypeAttr, LeafCadIdList, execCadSelectStr);
                            th.WriteMessage("after QueryUtilObj.GetItemsFromIds");
                            Log("PwbServerApi.GetFilteredStructureAml -> after QueryUtilObj.GetItemsFromIds: sizes: CADType:'" + execCadTypeAttr 
                                + ", CadSelectStr:'" + execCadSelectStr + "', OrigLeafCadXmlElemHt.Count:'" + OrigLeafCadXmlElemHt.Count
                                + "', LeafCadIdList.Count:'" + LeafCadIdList.Count + "', CadResultItemList.Count:'" + CadResultItemList.Count + "'");
                            foreach (Item CADObj in CadResultItemList)
                            {
                                if (OrigLeafCadXmlElemHt.ContainsKey(CADObj.getID()))
                                {
                                    ReplaceXmlNodeInDifferentDocument(CADObj.node, OrigLeafCadXmlElemHt[CADObj.getID()]);
                                }
                            }
                            Log("PwbServerApi.GetFilteredStructureAml -> after 'PartItemList.Count'");

                            th.WriteMessage("after 'PartItemList.Count' loop");
                        }
                        Log("PwbServerApi.GetFilteredStructureAml -> after 'IsBom' code block");
                        th.WriteMessage("after 'IsBom' code block");

                        // With a configuration name, the root element gets an attribute, named by
                        // the session value EffectivityXmlAttrName, holding that name.
                        if (!_ArasUtilObj.IsNullOrEmpty(ConfigurationName))
                        {
                            string crAttrStr = _AccessMgrObj.GetRequiredSessionValue("EffectivityXmlAttrName");
                            var currEntry = ResultItem.node.SetAttributeNode(crAttrStr, "");
                            currEntry.Value = ConfigurationName;
                        }

                        outXmlString = ResultItem.node.OuterXml;
                        Log("PwbServerApi.GetFilteredStructureAml -> after passing ResultItem.node.OuterXml");

                        th.WriteMessage("after passing ResultItem.node.OuterXml");
                    }
                    catch (Exception Ex)
                    {
                        // The exception message itself is returned in place of AML, without an
                        // "Error: " prefix.
                        Log("PwbServerApi.GetFilteredStructureAml -> caught exception:'" + Ex.Message + "'");
                        Log(Ex.StackTrace);
                        return Ex.Message;
                    }
                }

                // Inserts the resolution right after "<Item " at index 6, so "<Item type=..."
                // becomes "<Item  resolution = "AsSaved" type=...". For a CAD start Resolution is
                // never empty here, since the AsSaved default was written back above, so this
                // applies whenever the AML starts that way.
                if (StartItemType == "CAD" && !string.IsNullOrEmpty(Resolution) && outXmlString.StartsWith("<Item "))
                {
                    outXmlString = outXmlString.Insert(6, " resolution = \"" + Resolution + "\" ");
                }
                Log("PwbServerApi.GetFilteredStructureAml -> before returning AML string");

                th.WriteMessage("before returning AML string");
            }
            Log("PwbServerApi.GetFilteredStructureAml -> before returning FilteredStructureAmlString");
            return outXmlString;
        }

        /// <summary>
        /// These five helpers each return the AML string with one more condition on AttrName added
        /// by the query service: like, greater than, less than, between two values, and date.
        /// </summary>
        public string ReturnRegularAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString = _QueryUtilObj.AppendLikeCondition(AmlString, AttrName, AttrValue);
            return AmlString;
        }

        public string ReturnMoreThanAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString = _QueryUtilObj.AppendGreaterThanCondition(AmlString, AttrName, AttrValue);
            return AmlString;
        }

        public string ReturnLessThanAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString = _QueryUtilObj.AppendLessThanCondition(AmlString, AttrName, AttrValue);
            return AmlString;
        }

        public string ReturnBetweenAttrQueryString(string AmlString, string AttrName, string AttrValue1, string AttrValue2)
        {
            AmlString = _QueryUtilObj.AppendBetweenCondition(AmlString, AttrName, AttrValue1, AttrValue2);
            return AmlString;
        }

        public string ReturnDateTimeAttrQueryString(string AmlString, string AttrName, string AttrValue)
        {
            AmlString = _QueryUtilObj.AppendDateCondition(AmlString, AttrName, AttrValue);
            return AmlString;
        }

        /// <summary>
        /// Accepts XML only for registered request names. The XML is parsed into a new document and
        /// its root kept for the request handler; for the pre-process request the handler runs at
        /// once, so its results are in GetCadNodeInfoList when this returns. Malformed XML throws
        /// from the parser, after _ActiveRequest has already been updated.
        /// </summary>
        public void SetRequestXml(string RequestName, string RequestXml)
        {
            if (!_AvailableRequests.Contains(RequestName))
            {
                throw new PwbException("The request \"" + RequestName + "\" is not supported!", "");
            }

            _ActiveRequest = RequestName;
            _Log.WriteLine("PwbServerApi.SetRequestXml -> RequestName:'" + RequestName + "', RequestXml:'" + RequestXml + "'", true);
            XmlDocument CurrDoc = new XmlDocument();
            CurrDoc.InnerXml = RequestXml;
            _RequestFunctionXmlElement = CurrDoc.DocumentElement;
            if (_RequestFunctionXmlElement == null)
            {
                throw new PwbException("PwbServerApi.SetRequestXml -> _RequestFunctionXmlElement == null !", "");
            }

            if (RequestName == _PreProcessCadStructureName)
            {
                PreProcessCadStructure();
            }
        }

        /// <summary>
        /// Returns the live list, not a copy, so entries added by later pre-process requests show
        /// up in it.
        /// </summary>
        public List<CadNodeInfo> GetCadNodeInfoList()
        {
            return _CadNodeInfoList;
        }

        /// <summary>
        /// Messages go to the list for their severity; a type other than Information, Warning or
        /// Error adds nothing. Banning '|' keeps GetResultItem's '|'-joined lists splittable into
        /// the same messages.
        /// </summary>
        public void AddMessageToUser(string Message, MessageType Type = MessageType.Information)
        {
            if (Message.Contains("|"))
            {
                throw new PwbException("\"" + Message + "\" contains the \"|\" character, this is not allowed!", "");
            }

            if (Type == MessageType.Information)
            {
                _InfoMessages.Add(Message);
            }
            else if (Type == MessageType.Warning)
            {
                _WarningMessages.Add(Message);
            }
            else if (Type == MessageType.Error)
            {
                _ErrorMessages.Add(Message);
            }
        }

        /// <summary>
        /// Stores key/value information for the client per part number; SetFileNameInfo does the
        /// same keyed by file name, although its parameter is also named PartNumber.
        /// </summary>
        public void SetPartNumberInfo(string PartNumber, string Key, string Value)
        {
            SetDictionaryInfo(PartNumber, Key, Value, ref _PartNumberDictDict);
        }

        public void SetFileNameInfo(string PartNumber, string Key, string Value)
        {
            SetDictionaryInfo(PartNumber, Key, Value, ref _FileNameDictDict);
        }

        /// <summary>
        /// Adds or overwrites one value under an outer key: setting (P1, color, red) then (P1,
        /// color, blue) leaves P1 with color blue, and a new outer key gets a fresh inner
        /// dictionary. Key and value must not contain '|' because GetResultItem joins these
        /// dictionaries with separators built from '|'; the outer key is not checked. A null Key or
        /// Value throws from Contains.
        /// </summary>
        public void SetDictionaryInfo(string PartNumber, string Key, string Value, ref IDictionary<string, IDictionary<string, string>> Dict)
        {
            if (Key.Contains("|"))
            {
                throw new PwbException("The key \"" + Key + "\" contains the \"|\" character, this is not allowed!", "");
            }
            if (Value.Contains("|"))
            {
                throw new PwbException("The value \"" + Value + "\" contains the \"|\" character, this is not allowed!", "");
            }

            if (!Dict.ContainsKey(PartNumber))
            {
                IDictionary<string, string> NewInnerKeyValHt = new Dictionary<string, string>() { { Key, Value } };
                Dict.Add(PartNumber, NewInnerKeyValHt);
                return;
            }
            if (Dict[PartNumber].ContainsKey(Key))
            {
                Dict[PartNumber][Key] = Value;
                return;
            }
            Dict[PartNumber].Add(Key, Value);
        }

        /// <summary>
        /// An explicit call overrides the default rule in GetResultItem; even
        /// SetResultSuccess(true) wins while error messages exist.
        /// </summary>
        public void SetResultSuccess(bool ResultSuccess)
        {
            _ConstructAndReturnAttrValues = ResultSuccess;
            _ResultSuccessWasSet = true;
        }

        /// <summary>
        /// Builds the result item returned to the client: messages, part number and file name info,
        /// internal info and items to return become properties of an Item with Class
        /// PwbServerApiResultItem, marked with isPwbResultItem, followed by the session's server
        /// API data. Nothing is reset, so a later call returns the same content plus anything added
        /// since.
        /// </summary>
        public Item GetResultItem()
        {
            _Log.WriteLine("PwbServerApi.GetResultItem -> RequestName:'" + _ActiveRequest + "'", true);
            IDictionary<string, string> ApiResultDict = new Dictionary<string, string>()
            {
                {"InfoMessages", StringListToString(_InfoMessages)}
                ,{"WarningMessages", StringListToString(_WarningMessages)}
                ,{"ErrorMessages", StringListToString(_ErrorMessages)}
                ,{"partNumberInfo", StringDictDictToString(_PartNumberDictDict, "||||", "|||", "||", "|")}
                ,{"fileNameInfo", StringDictDictToString(_FileNameDictDict, "||||", "|||", "||", "|")}
                ,{"InternalInfoDict", StringDictToString(_InternalInfoDict, "|", "=")}
                ,{"ItemsToReturn", ItemListToIdList(_ItemsToReturn)}
            };

            // Result success is the value given to SetResultSuccess if it was called; otherwise
            // false when at least one error message exists and true in every other case, so
            // warnings alone leave it true.
            string ResultSuccessStr = "true";
            if (_ResultSuccessWasSet)
            {
                ResultSuccessStr = _ConstructAndReturnAttrValues ? "true" : "false";
            }
            else if (_ErrorMessages.Count > 0)
            {
                ResultSuccessStr = "false";
            }
            ApiResultDict.Add("resultSuccess", ResultSuccessStr);
            ApiResultDict.Add("Class", "PwbServerApiResultItem");

            Item retItem = _ArasUtilObj.DialogAttrsDictionaryToItem(_Innovator, ApiResultDict);

            retItem.setAttribute("isPwbResultItem", "true");

            // Copies the session's server API data, as returned by ServerApiDataToStringDict, onto
            // the result item as properties.
            foreach (string mainKey in _AccessMgrObj.GetServerApiKeys())
            {
                Dictionary<string, string> serverApiProp;
                _AccessMgrObj.ServerApiDataToStringDict(out serverApiProp);
                foreach (KeyValuePair<string, string> keyValue in serverApiProp)
                {
                    retItem.setProperty(keyValue.Key, keyValue.Value);
                }
            }

            return retItem;
        }

        /// <summary>
        /// Readable listing for logs: each pair as 'k'-&gt;'v', with "; " and a newline between
        /// pairs and nothing after the last.
        /// </summary>
        public string GetDictionaryString(IDictionary<string, string> StringDict)
        {
            StringBuilder OutputStrBuilder = new StringBuilder();
            int i = 0;
            foreach (KeyValuePair<string, string> entry in StringDict)
            {
                OutputStrBuilder.Append("'" + entry.Key + "'->'" + entry.Value + "'");
                if ((i = i + 1) < StringDict.Count)
                {
                    OutputStrBuilder.Append("; " + Environment.NewLine);
                }
            }
            return OutputStrBuilder.ToString();
        }

        public List<Item> QueryItemsForCustomItemInfo(string CustomItemInfoInputStr)
        {
            return _QueryUtilObj.QueryItemsFromString(CustomItemInfoInputStr);
        }

        public bool IsUserStandardPartAdmin()
        {
            return _AccessMgrObj.IsUserStandardPartAdmin();
        }

        public bool ItemIsStandardPart(Item ItemObj)
        {
            return _AccessMgrObj.IsStandardPart(ItemObj);
        }

        public bool IsUserTemplateFileAdmin()
        {
            return _AccessMgrObj.IsUserTemplateFileAdmin();
        }

        public bool ItemIsTemplateFile(Item ItemObj)
        {
            return _AccessMgrObj.IsTemplateFile(ItemObj);
        }

        public bool ItemIsSuperseded(Item ItemObj)
        {
            return _AccessMgrObj.IsSuperseded(ItemObj);
        }

        public bool IsInReconnectContext()
        {
            return _AccessMgrObj.IsNonBomInBomMode();
        }

        /// <summary>
        /// The three flags are passed by ref, so CheckEnvironment sees their incoming values and
        /// may change them.
        /// </summary>
        public void CheckForEnvironmentAttributes(Item ItemObj, ref bool IsEditAllowed, ref bool IsCheckOutAllowed, ref bool CheckOutAsNewGeneration)
        {
            _AccessMgrObj.CheckEnvironment(ItemObj, ref IsEditAllowed, ref IsCheckOutAllowed, ref CheckOutAsNewGeneration);
        }

        public IDictionary<string, string> GetSessionInfoDictionary()
        {
            return _AccessMgrObj.GetSessionValues();
        }

        /// <summary>
        /// With the defaults, '|' separates entries and '=' separates name from value.
        /// </summary>
        public IDictionary<string, string> StringToStringDict(string DictContentStr, string LevelTwoString = "|", string LevelOneString = "=")
        {
            return _ArasUtilObj.ParseDictionary(DictContentStr, LevelTwoString, LevelOneString);
        }

        /// <summary>
        /// Updates attributes only on an item this session may change. Lock status 2, locked by
        /// another user, always throws; 0, not locked, throws unless ClaimIfNeeded, in which case
        /// the item is locked first and unlocked after the update; any other status goes straight
        /// to the update. If the update throws after a claim, the unlock is not reached and the
        /// item stays locked.
        /// </summary>
        public Item UpdateAttrs(Dictionary<string, string> Attrs, Item ItemToUpdate, bool ClaimIfNeeded = false)
        {
            bool ClaimedDuringUpdate = false;
            int LockStatus = ItemToUpdate.getLockStatus();
            string ItemType = ItemToUpdate.getType();
            string ItemId = ItemToUpdate.getID();
            if (LockStatus == 2)
            {
                _Log.WriteLine("PwbServerApi.UpdateAttrs -> ERROR: " + ItemType + " with ID: '" + ItemId + "' is locked by another User. Attribute Update not possible.", true);
                throw new PwbException("PwbServerApi.UpdateAttrs -> " + ItemType + " with ID: '" + ItemId + "' is locked by another User. Attribute Update not possible.", "");
            }
            if (LockStatus == 0)
            {
                if (ClaimIfNeeded)
                {
                    _Log.WriteLine("Claiming: " + ItemType + " with ID: '" + ItemId + "'.", true);
                    ItemToUpdate.lockItem();
                    ClaimedDuringUpdate = true;
                }
                else
                {
                    _Log.WriteLine("PwbServerApi.UpdateAttrs -> ERROR: " + ItemType + " with ID: '" + ItemId + "' is not locked. Attribute Update not possible.", true);
                    throw new PwbException("PwbServerApi.UpdateAttrs -> " + ItemType + " with ID: '" + ItemId + "' is not locked. Attribute Update not possible.", "");
                }
            }
            CadSync.PdmNodeUtil objAdapter = new CadSync.PdmNodeUtil();
            Item updatedItemObj = objAdapter.UpdateItemAttributes(Attrs, ItemToUpdate, _Log);
            if (ClaimedDuringUpdate)
            {
                _Log.WriteLine("Unclaiming: " + ItemType + " with ID: '" + ItemId + "' which was locked by PWB.", true);

                updatedItemObj.unlockItem();
            }
            return updatedItemObj;
        }

        /// <summary>
        /// Same lock rules as UpdateAttrs, but the item is updated as it stands through
        /// PdmNodeUtil.UpdateItem rather than from an attribute dictionary.
        /// </summary>
        public Item UpdateItem(Item ItemToUpdate, bool ClaimIfNeeded=false)
        {
            bool ClaimedDuringUpdate = false;
            int LockStatus = ItemToUpdate.getLockStatus();
			string ItemType = ItemToUpdate.getType();
			string ItemId = ItemToUpdate.getID();
            if (LockStatus == 2)
            {
                _Log.WriteLine("PwbServerApi.UpdateItem -> ERROR: " + ItemType + " with ID: '" + ItemId + "' is locked by another User. Item Update not possible.", true);
                throw new PwbException("PwbServerApi.UpdateItem -> " + ItemType + " with ID: '" + ItemId + "' is locked by another User. Item Update not possible.", "");
            }
            if (LockStatus == 0)
            {
                if (ClaimIfNeeded)
                {
                    _Log.WriteLine("PwbServerApi.UpdateItem -> Claiming: " + ItemType + " with ID: '" + ItemId + "'.", true);
                    ItemToUpdate.lockItem();
                    ClaimedDuringUpdate = true;
                }
                else
                {
                    _Log.WriteLine("PwbServerApi.UpdateItem -> ERROR: " + ItemType + " with ID: '" + ItemId + "' is not locked. Item Update not possible.", true);
                    throw new PwbException("PwbServerApi.UpdateItem -> " + ItemType + " with ID: '" + ItemId + "' is not locked. Item Update not possible.", "");
                }
            }
            CadSync.PdmNodeUtil objAdapter = new CadSync.PdmNodeUtil();
            Item updatedItemObj = objAdapter.UpdateItem(ItemToUpdate, _Log);
            if (ClaimedDuringUpdate)
            {
                _Log.WriteLine("PwbServerApi.UpdateItem -> Unclaiming: " + ItemType + " with ID: '" + ItemId + "' which was locked by PWB.", true);
                updatedItemObj.unlockItem();
            }
            return updatedItemObj;
        }

        public List<string> GetMainKeyList()
        {
            return _AccessMgrObj.GetServerApiKeys();
        }

        public HashSet<string> GetDynDlgKeySet()
        {
            return _AccessMgrObj.GetDialogDataKeys();
        }

        /// <summary>
        /// Adds or overwrites one pair sent to the client in InternalInfoDict; unlike the
        /// part-number info, names and values are not checked for '|' or '='.
        /// </summary>
        public void AddInfoForClient(string AttrName, string AttrValue)
        {
            if (_InternalInfoDict.ContainsKey(AttrName))
            {
                _InternalInfoDict[AttrName] = AttrValue;
                return;
            }
            _InternalInfoDict.Add(AttrName, AttrValue);
        }

        /// <summary>
        /// GetCatalogType and GetProcessType each read one session value by a fixed key.
        /// </summary>
        public string GetCatalogType()
        {
            return _AccessMgrObj.GetSessionValues()["CatalogType"];
        }
        
        public string GetProcessType()
        {
            return _AccessMgrObj.GetSessionValues()["CATProcessType"];
        }

        /// <summary>
        /// Runs the neighbourhood expand for one context object by building the request XML a
        /// client would send, applying per-type select lists and a bounding box, and returns the
        /// resulting AML. On any exception it returns an empty string and puts the message in
        /// ErrorMessages; on success ErrorMessages is empty.
        /// </summary>
        public string GetNeighbourhoodAml(string ContextObjKey, string ContextObjectClass, string RelationClass,
            string Relationship, string AdditionalExpandInfo, IDictionary<string, string> SelectAttrs, string Clearance, string CompletlyIn,
            string sxMin, string syMin, string szMin, string sxMax, string syMax, string szMax, out string ErrorMessages, string expandInfo = null)
        {
            try
            {
                Dictionary<string, List<string>> SelectDict = new Dictionary<string, List<string>>();
                // The request holds one o element with key and class attributes, an r element for
                // the relation and AdditionalInfo, and a neigbour element carrying clearance and
                // completlyIn.
                string BuildTag = "<function name=\"expandNeighborhood\" information=\"-\"><o>";
                BuildTag += "<a name=\"" + _AccessMgrObj.GetKeyAttribute() + "\">" + ContextObjKey + "</a>";

                BuildTag += "<a name=\"" + _AccessMgrObj.GetClassAttribute() + "\">" + ContextObjectClass + "</a><r>";
                BuildTag += "<a name=\"" + _AccessMgrObj.GetClassAttribute() + "\">" + RelationClass + "</a>";
                BuildTag += "<a name=\"" + _AccessMgrObj.GetRelationshipAttribute() + "\">" + Relationship + "</a>";
                BuildTag += "<a name=\"AdditionalInfo\">" + AdditionalExpandInfo + "</a></r>";
                BuildTag += "<neigbour><a name=\"clearance\">" + Clearance + "</a>";

                BuildTag += "<a name =\"completlyIn\">" + CompletlyIn + "</a></neigbour></o></function>";

                XmlDocument CurrDoc = new XmlDocument();
                CurrDoc.LoadXml(BuildTag);

                #region Create and Fill SelectDict
                // Each known type key in SelectAttrs becomes a list of attribute names: the value
                // is expanded by the session, split on commas, trimmed and de-duplicated keeping
                // first order, so "id, name,id" gives [id, name]. Only Part and CAD are expanded
                // with the flag set to true. Unlike GetFilteredStructureAml, SelectAttrs itself is
                // not changed.
                string PartAttr;
                SelectAttrs.TryGetValue("Part", out PartAttr);
                if (!string.IsNullOrEmpty(PartAttr))
                {
                    PartAttr = _AccessMgrObj.GetPdmAttributesString("Part", true, PartAttr);
                    string[] tmpPartArr = PartAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpPartArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("Part", NewAttrList);
                }

                string PartBomAttr;
                SelectAttrs.TryGetValue("Part BOM", out PartBomAttr);
                if (!string.IsNullOrEmpty(PartBomAttr))
                {
                    PartBomAttr = _AccessMgrObj.GetPdmAttributesString("Part BOM", false, PartBomAttr);
                    string[] tmpPartBomArr = PartBomAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpPartBomArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("Part BOM", NewAttrList);
                }

                string BomInstanceAttr;
                SelectAttrs.TryGetValue("BOM Instance", out BomInstanceAttr);
                if (!string.IsNullOrEmpty(BomInstanceAttr))
                {
                    BomInstanceAttr = _AccessMgrObj.GetPdmAttributesString("BOM Instance", false, BomInstanceAttr);
                    string[] tmpBomInstanceArr = BomInstanceAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpBomInstanceArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("BOM Instance", NewAttrList);
                }

                string PartCadAttr;
                SelectAttrs.TryGetValue("Part CAD", out PartCadAttr);
                if (!string.IsNullOrEmpty(PartCadAttr))
                {
                    PartCadAttr = _AccessMgrObj.GetPdmAttributesString("Part CAD", false, PartCadAttr);
                    string[] tmpPartCadArr = PartCadAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpPartCadArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("Part CAD", NewAttrList);
                }

                string CadStructAttr;
                SelectAttrs.TryGetValue("CAD Structure", out CadStructAttr);
                if (!string.IsNullOrEmpty(CadStructAttr))
                {
                    CadStructAttr = _AccessMgrObj.GetPdmAttributesString("CAD Structure", false, CadStructAttr);
                    string[] tmpCadStructArr = CadStructAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpCadStructArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("CAD Structure", NewAttrList);
                }

                string CadInstanceAttr;
                SelectAttrs.TryGetValue("CAD Instance", out CadInstanceAttr);
                if (!string.IsNullOrEmpty(CadInstanceAttr))
                {
                    CadInstanceAttr = _AccessMgrObj.GetPdmAttributesString("CAD Instance", false, CadInstanceAttr);
                    string[] tmpCadInstanceArr = CadInstanceAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpCadInstanceArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("CAD Instance", NewAttrList);
                }

                string CadAttr;
                SelectAttrs.TryGetValue("CAD", out CadAttr);
                if (!string.IsNullOrEmpty(CadAttr))
                {
                    CadAttr = _AccessMgrObj.GetPdmAttributesString("CAD", true, CadAttr);
                    string[] tmpCadArr = CadAttr.Split(",".ToCharArray());
                    List<string> NewAttrList = new List<string>();
                    foreach (string tmpAttr in tmpCadArr)
                    {
                        if (!NewAttrList.Contains(tmpAttr.Trim()))
                        {
                            NewAttrList.Add(tmpAttr.Trim());
                        }
                    }
                    SelectDict.Add("CAD", NewAttrList);
                }
                #endregion

                ErrorMessages = "";
                XmlElement CurrDocRootElem = CurrDoc.DocumentElement;

                PdmActions.ExpandNeighborhoodAction expandUtil = new PdmActions.ExpandNeighborhoodAction(_Innovator, CurrDocRootElem, _AccessMgrObj, ref _Log, true, expandInfo);
                expandUtil.SubtreeFilters = SelectDict;
                // Coordinates are parsed with the invariant culture, so "1.5" means one and a half
                // on any server locale; text that is not a number throws and ends in the catch
                // below.
                expandUtil.SetBoundingBox(Convert.ToDouble(sxMin.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(syMin.Trim(), CultureInfo.InvariantCulture), 
                    Convert.ToDouble(szMin.Trim(), CultureInfo.InvariantCulture),
                    Convert.ToDouble(sxMax.Trim(), CultureInfo.InvariantCulture), Convert.ToDouble(syMax.Trim(), CultureInfo.InvariantCulture),
                    Convert.ToDouble(szMax.Trim(), CultureInfo.InvariantCulture)
                );
                expandUtil.CreateResponse();
                // The AML is read from ProcessPendingMessages once CreateResponse has run.
                string ExpandData = expandUtil.ProcessPendingMessages;
                CadSync.PdmNodeUtil objAdapter = new CadSync.PdmNodeUtil();
                // For a CAD context the resolution given in AdditionalExpandInfo is inserted after
                // "<Item " in the same way as in GetFilteredStructureAml.
                if (objAdapter.GetMainClass(ContextObjectClass) == "CAD")
                {
                    if (!string.IsNullOrEmpty(AdditionalExpandInfo) && ExpandData.StartsWith("<Item "))
                    {
                        ExpandData = ExpandData.Insert(6, " resolution = \"" + AdditionalExpandInfo + "\" ");
                    }
                }
                return (ExpandData);
            }
            catch (Exception ex)
            {
                _Log.WriteLine("GetNeighbourhoodAml -> Exception: '" + ex.Message + "'", true);
                _Log.WriteLine("GetNeighbourhoodAml -> Stack Trace:", true);
                _Log.WriteLine(ex.StackTrace, true);
                ErrorMessages = ex.Message;
            }
            return ("");
        }

        public Item RunServerMethodCode()
        {
            using (PwbServerApi ApiObj = new PwbServerApi(GetCallingMethod()))
            {
            }

            return null;
        }

        /// <summary>
        /// Handles the pre-process request: for each psnNodeGroup under psnNodeGroups in the
        /// request root, a CadPsnNodeGroupInfo is built and its public object appended to
        /// _CadNodeInfoList. Each group gets its own response function element to collect errors,
        /// while the handled-exception list is shared by all groups. The part number is read only
        /// for the log.
        /// </summary>
        private void PreProcessCadStructure()
        {
            string FunctionName = _RequestFunctionXmlElement.GetAttribute("name");
            _Log.WriteLine("PwbServerApi.PreProcessCadStructure -> FunctionName:'" + FunctionName + "'", true);

            string NodeGroupsXPath = "psnNodeGroups";
            string NodeGroupXPath = "psnNodeGroup";

            XmlElement NodeGroupsXmlElem = _ExpandUtil.FindFirstChild(_RequestFunctionXmlElement, NodeGroupsXPath);
            foreach (XmlElement NodeGroupXmlElem in _ExpandUtil.FindChildElements(NodeGroupsXmlElem, NodeGroupXPath))
            {
                string PartNumberStr = _ExpandUtil.GetSingleNodeValue(NodeGroupXmlElem, "partNumber");
                _Log.WriteLine("PwbServerApi.PreProcessCadStructure -> PartNumber:'" + PartNumberStr + "'", true);

                XmlElement ErrorXmlElem = CadSync.PdmAction.CreateResponseFunction(_RequestFunctionXmlElement);

                CadSync.CadPsnNodeGroupInfo currNodeGroup = new CadSync.CadPsnNodeGroupInfo(_Innovator, _AccessMgrObj, NodeGroupXmlElem, ref ErrorXmlElem, ref HandledExceptionList, ref _Log);

                _CadNodeInfoList.Add(currNodeGroup.GetPublicObject());
            }
        }

        /// <summary>
        /// The defaults give four levels from "|||" down to "="; GetResultItem passes its own
        /// longer '|' separators.
        /// </summary>
        public string StringDictDictToString(IDictionary<string, IDictionary<string, string>> Dict, string LevelFourString = "|||",
            string LevelThreeString = "||", string LevelTwoString = "|", string LevelOneString = "=")
        {
            return _ArasUtilObj.SerializeDictionary(Dict, LevelFourString, LevelThreeString, LevelTwoString, LevelOneString);
        }

        /// <summary>
        /// Flat form: the two lower separators are passed as empty strings because a flat
        /// dictionary has no deeper levels.
        /// </summary>
        public string StringDictToString(IDictionary<string, string> Dict, string LevelTwoString = "|", string LevelOneString = "=")
        {
            return _ArasUtilObj.SerializeDictionary(Dict, LevelTwoString, LevelOneString, "", "");
        }

        /// <summary>
        /// Grafts one Part CAD link into the part element, inside that element's own document: a
        /// Relationships child gets an Item for the Part CAD relation with type, id and typeid from
        /// the link's parent item plus copies of all its properties except related_id. A new
        /// related_id element then holds an Item for the linked CAD with type, typeId and id and
        /// copies of all its properties. The list passed in is cleared and left with only that CAD
        /// Item element.
        /// </summary>
        private void GetRelatedNodesForBa(CadSync.ConfigurationLink ObjInfo, XmlNode PartNode, List<XmlNode> NewRelatedItemObjList = null)
        {
            XmlDocument PartRootDoc = PartNode.OwnerDocument;
            XmlNode PartNodeRels = PartNode.SelectSingleNode("Relationships");
            if (PartNodeRels == null)
            {
                PartNodeRels = PartRootDoc.CreateElement("Relationships", PartNode.NamespaceURI);
            }
            // AppendChild on an existing Relationships child moves it to the end of the part
            // element; a newly created one is attached there.
            PartNode.AppendChild(PartNodeRels);

            Item currRelatedBaObj = ObjInfo.ParentItem;

            string partCadId = currRelatedBaObj.getProperty("id");
            string partCadASAType = currRelatedBaObj.getPropertyAttribute("id", "type");
            string partCadItemType = currRelatedBaObj.getProperty("itemtype");

            XmlElement partCadRelXmlElem = PartRootDoc.CreateElement("Item", PartNode.NamespaceURI);

            partCadRelXmlElem.SetAttribute("type", partCadASAType);
            partCadRelXmlElem.SetAttribute("id", partCadId);
            partCadRelXmlElem.SetAttribute("typeid", partCadItemType);

            PartNodeRels.AppendChild(partCadRelXmlElem);

            foreach (XmlNode CurRelPropNode in currRelatedBaObj.node.ChildNodes)
            {
                // related_id is skipped because it is rebuilt below with the full CAD item inside.
                if (CurRelPropNode.Name != "related_id")
                {
                    CopyXmlNodeToDifferentDocument(CurRelPropNode, PartRootDoc, partCadRelXmlElem);
                }
            }

            XmlElement partCadRelCadXmlElem = PartRootDoc.CreateElement("related_id", PartNode.NamespaceURI);
            partCadRelXmlElem.AppendChild(partCadRelCadXmlElem);
            Item secondLevelRelated = ObjInfo.ConfigItem;

            string relatedCadObjId = secondLevelRelated.getProperty("id");
            string relatedCadObjName = secondLevelRelated.getPropertyAttribute("id", "keyed_name");
            string relatedCadObjASAType = secondLevelRelated.getPropertyAttribute("id", "type");
            string relatedCadObjItemType = secondLevelRelated.getProperty("itemtype");

            partCadRelCadXmlElem.SetAttribute("keyed_name", relatedCadObjName);
            partCadRelCadXmlElem.SetAttribute("type", relatedCadObjASAType);

            XmlElement partCadRelCadItemXmlElem = PartRootDoc.CreateElement("Item", PartNode.NamespaceURI);
            partCadRelCadXmlElem.AppendChild(partCadRelCadItemXmlElem);

            partCadRelCadItemXmlElem.SetAttribute("type", relatedCadObjASAType);
            partCadRelCadItemXmlElem.SetAttribute("typeId", relatedCadObjItemType);
            partCadRelCadItemXmlElem.SetAttribute("id", relatedCadObjId);

            foreach (XmlNode CurRelObjPropNode in secondLevelRelated.node.ChildNodes)
            {
                CopyXmlNodeToDifferentDocument(CurRelObjPropNode, PartRootDoc, partCadRelCadItemXmlElem);
            }

            if (NewRelatedItemObjList != null)
            {
                NewRelatedItemObjList.Clear();
                NewRelatedItemObjList.Add(partCadRelCadItemXmlElem);
            }
        }

        /// <summary>
        /// A node from another XmlDocument cannot be appended directly; ImportNode makes a copy
        /// owned by the target document, which can then go under NewParentNode.
        /// </summary>
        private void CopyXmlNodeToDifferentDocument(XmlNode XmlNodeToCopy, XmlDocument NewRootElemDocument, XmlNode NewParentNode)
        {
            if (XmlNodeToCopy == null)
            {
                throw new PwbException("PwbServerApi.CopyXmlNodeToDifferentDocument -> XmlNodeToCopy == null !", "");
            }
            XmlNode DeepCopyNode = XmlNodeToCopy.CloneNode(true);
            XmlNode NewNode = NewRootElemDocument.ImportNode(DeepCopyNode, true);
            NewParentNode.AppendChild(NewNode);
        }

        /// <summary>
        /// Swaps the target node for an imported deep copy of XmlNodeToCopy; the target must have a
        /// parent node, and the source document is left untouched.
        /// </summary>
        private void ReplaceXmlNodeInDifferentDocument(XmlNode XmlNodeToCopy, XmlNode ReplaceXmlNodeInDifferentDocument)
        {
            if (XmlNodeToCopy == null)
            {
                throw new PwbException("PwbServerApi.ReplaceXmlNodeInDifferentDocument -> ReplaceXmlNodeInDifferentDocument == null !", "");
            }
            XmlDocument CurrDoc = ReplaceXmlNodeInDifferentDocument.OwnerDocument;
            XmlNode DeepCopyNode = XmlNodeToCopy.CloneNode(true);
            XmlNode NewNode = CurrDoc.ImportNode(DeepCopyNode, true);
            ReplaceXmlNodeInDifferentDocument.ParentNode.ReplaceChild(NewNode, ReplaceXmlNodeInDifferentDocument);
        }

        /// <summary>
        /// Collects the root part and all nested parts in pre-order, then loads each element's
        /// OuterXml into a separate Item. Both lists end with equal length and matching order,
        /// which callers rely on to pair element i with item i. Both are cleared first, so earlier
        /// content is lost.
        /// </summary>
        private void GetPartXmlNodes(Item OriginalItem, ref List<XmlElement> PartXmlElemList, ref List<Item> PartItemList)
        {
            PartXmlElemList.Clear();
            PartItemList.Clear();
            GetChildPartXmlNodesRecursive(OriginalItem.node, ref PartXmlElemList);
            foreach (XmlElement ChildPartXmlNode in PartXmlElemList)
            {
                if (ChildPartXmlNode == null)
                {
				     throw new PwbException("PwbServerApi.GetChildPartXmlNodes -> ChildPartXmlNode == null !", "");
                }
                Item currItem = null;
				string ChildPartXmlNodeString = ChildPartXmlNode.OuterXml;
                _ArasUtilObj.LoadXmlToItem(ChildPartXmlNodeString, _Innovator, ref currItem);
				_ArasUtilObj.RequireItem(currItem);
                PartItemList.Add(currItem);
            }
            if (PartXmlElemList.Count != PartItemList.Count)
            {
                throw new PwbException("PwbServerApi.GetPartXmlNodes -> PartXmlElemList.Count (" + PartXmlElemList.Count + ") != PartItemList.Count (" + PartItemList.Count + ") !", "");
            }
        }

        /// <summary>
        /// Adds the element itself, then recurses into each child part reached through
        /// Relationships/Item of type Part BOM, related_id of type Part, Item of type Part. A part
        /// used under two parents is visited once per use, so it appears more than once in the
        /// list.
        /// </summary>
        private void GetChildPartXmlNodesRecursive(XmlElement ParentPartXmlNode, ref List<XmlElement> PartXmlElemList)
        {
            PartXmlElemList.Add(ParentPartXmlNode);
            foreach (XmlElement ChildPartXmlNode in ParentPartXmlNode.SelectNodes("Relationships/Item[@type=\"Part BOM\"]/related_id[@type=\"Part\"]/Item[@type=\"Part\"]"))
            {
                if (ChildPartXmlNode == null)
                {
                    throw new PwbException("PwbServerApi.GetChildPartXmlNodesRecursive -> ChildPartXmlNode == null !", "");
                }
                GetChildPartXmlNodesRecursive(ChildPartXmlNode, ref PartXmlElemList);
            }
        }

        /// <summary>
        /// Loads the start item, builds a PdmTreeExpander over it and runs a left-to-right expand
        /// with per-level select strings. A missing or erroring start item returns null with
        /// ErrorString set; the expand's own result is returned unchecked for the caller to test.
        /// </summary>
        private Item MultiLevelExpand(
            string StartItemId, string StartItemType, string RelationType, string RelationClassification, string Config, 
            IDictionary<string, string> SelectAttrs, ref string ErrorString, 
            Dictionary<string, Dictionary<string, string>> VariantConfigValues = null)
        {
            Item StartItemObj = this._Innovator.getItemById(StartItemType, StartItemId);
            if (StartItemObj == null)
            {
                ErrorString = "PwbServerApi.GetConfiguredStructure -> 'getItemById' returned null";
                return null;
            }
            if (StartItemObj.isError())
            {
                ErrorString = StartItemObj.getErrorString();
                return null;
            }

            Mappings.PdmObject2 eItem = new Mappings.PdmObject2(this._Innovator, this._AccessMgrObj, ref StartItemObj, ref this._Log);
            PdmActions.PdmTreeExpander expItm = new PdmActions.PdmTreeExpander(this._Innovator, this._AccessMgrObj, eItem, ref this._Log);
            // Only a Part start counts as BOM; every other type, CAD included, uses the CAD type
            // names for the select strings.
            bool IsBom = StartItemType == "Part";
            string UpperLevelSelectStr;
            string LowerLevelSelectStr;
            string BaLevelSelectStr;
            GetSelectStrings(IsBom, SelectAttrs, out UpperLevelSelectStr, out LowerLevelSelectStr, out BaLevelSelectStr);
            _Log.WriteLine("PwbServerApi.MultiLevelExpand -> select attributes for type:'" + StartItemType 
                + "' -> '" + UpperLevelSelectStr + "' / '" + LowerLevelSelectStr +"' / '" + BaLevelSelectStr + "'", true);

            return expItm.LeftToRightExpand(StartItemId, StartItemType, RelationType, RelationClassification, "", Config, 
                UpperLevelSelectStr, LowerLevelSelectStr, BaLevelSelectStr, VariantConfigValues);
        }

        /// <summary>
        /// Finds the newest generation of the object's item and wraps it in a new Obj; item_number,
        /// major_rev and generation are read only for the log lines. CheckItem throws when no valid
        /// item comes back.
        /// </summary>
        public PwbServerAddin.PwbApi.Obj GetNewestGenerationOfObj(PwbServerAddin.PwbApi.Obj startObj)
        {
            Item startItem = startObj.GetItem();
            _Log.WriteLine("PwbServerApi.GetNewestGenerationOfItem for " + startItem.getType() + ": '" 
                + startObj.Attr["item_number"] + "', " + startObj.Attr["major_rev"] + "." + startObj.Attr["generation"] + " ;", true);
            string warnMsg;
            Item newestItem = _ArasUtilObj.GetNewestGenerationOfItem(InnovatorObj, startItem, out warnMsg, true, null);

            CheckItem(newestItem);
            PwbServerAddin.PwbApi.Obj foundNewestObj = new PwbServerAddin.PwbApi.Obj(newestItem);

            _Log.WriteLine("PwbServerApi.GetNewestGenerationOfItem found newest Generation " + newestItem.getType() + ": '"
                + foundNewestObj.Attr["item_number"] + "', " + foundNewestObj.Attr["major_rev"] + "." + foundNewestObj.Attr["generation"] + " ;", true);

            return foundNewestObj;
        }

        /// <summary>
        /// Builds select lists for the three expand levels: child item, relation and instance,
        /// named Part, Part BOM and BOM Instance for a BOM, otherwise CAD, CAD Structure and CAD
        /// Instance. Each list is the requested attributes plus what the expand needs: id for
        /// items, id and related_id for relations, id for instances, and the configuration
        /// expression attribute on relations and instances when one is set. A BOM with Part BOM
        /// "quantity" and no such attribute gives quantity, id and related_id; a type missing from
        /// SelectAttrs gives an empty string.
        /// </summary>
        private void GetSelectStrings(bool IsBom, IDictionary<string, string> SelectAttrsHt, out string UpperLevelSelectStr, out string LowerLevelSelectStr,
            out string BaLevelSelectStr)
        {
            HashSet<string> GeneralIfMissNecAttr = new HashSet<string>() { "id" };
            HashSet<string> GeneralNecAttr = new HashSet<string>() { "id", "related_id" };
            HashSet<string> BaNecAttr = new HashSet<string>() { "id" };
            string ChildItemType = IsBom ? "Part" : "CAD";
            string RelatedItemType = IsBom ? "Part BOM" : "CAD Structure";
            string InstanceItemType = IsBom ? "BOM Instance" : "CAD Instance";
            string BaIdAttr;
            if (!string.IsNullOrEmpty(BaIdAttr = _AccessMgrObj.GetConfigurationExpressionAttribute()))
            {
                GeneralNecAttr.Add(BaIdAttr);
                BaNecAttr.Add(BaIdAttr);
            }
            UpperLevelSelectStr = "";
            LowerLevelSelectStr = "";
            BaLevelSelectStr = "";
            foreach (KeyValuePair<string, string> KeyValPair in SelectAttrsHt)
            {
                if (KeyValPair.Key == ChildItemType)
                {
                    HashSet<string> UpperLevelUnivAttr = _ArasUtilObj.SplitToSet(KeyValPair.Value);
                    UpperLevelUnivAttr.UnionWith(GeneralIfMissNecAttr);
                    UpperLevelSelectStr = _ArasUtilObj.JoinSet(UpperLevelUnivAttr);
                }
                else if (KeyValPair.Key == RelatedItemType)
                {
                    HashSet<string> LowerLevelUnivAttr = _ArasUtilObj.SplitToSet(KeyValPair.Value);
                    LowerLevelUnivAttr.UnionWith(GeneralNecAttr);
                    LowerLevelSelectStr = _ArasUtilObj.JoinSet(LowerLevelUnivAttr);
                }
                else if (KeyValPair.Key == InstanceItemType)
                {
                    HashSet<string> BaUnivAttr = _ArasUtilObj.SplitToSet(KeyValPair.Value);
                    BaUnivAttr.UnionWith(BaNecAttr);
                    BaLevelSelectStr = _ArasUtilObj.JoinSet(BaUnivAttr);
                }
            }
        }
    }
}

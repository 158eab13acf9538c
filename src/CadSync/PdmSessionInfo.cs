/*
 * Builds and serves the settings of one CAD client's session against Innovator. The constructor
 * records the CAD client and its external owner, then Init fills SessionInfoData.Entries from the
 * loaded configuration item, using the defaults given in code. It also merges the
 * attribute-mapping strings and rejects contradictory settings. A session marked FromCache skips
 * most of that rebuild and reads the entries it already holds. Nearly every other member reads one
 * of three sources: Entries (setting values), Values (per-client key names that point into
 * Entries) or the configuration Settings, with lazily parsed caches for lists such as promote
 * states. The class also works out per-item edit and claim rights, keeps a stack-based timing
 * trace written to the temp file, and holds a three-level server API dictionary that is serialized
 * to and from strings.
 */
using Aras.IOM;
using Mappings;
using PdmActions;
using PwbArasCommon;
using PwbServerAddin;
using PwbServerAddin.Base;
using PwbServerAddin.PwbApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace CadSync
{
    internal class PdmSessionInfo
    {
        /// <summary>
        /// GetItemConfigInfo compares Item.getLockStatus with these: 1 grants edit, 0 grants claim,
        /// and any other status grants neither before the later restrictions run.
        /// </summary>
        private const int LockedByUser = 1;
        private const int NotLocked = 0;

        /// <summary>
        /// SetCadClient stores these client names under "cadClient". GetExternalOwnerForCadClient
        /// and GetAuthoringToolForCadClient switch on them, and any other name falls to their "-"
        /// branch.
        /// </summary>
        public const string CatiaClientName = "CATIA";
        public const string NxClientName = "NX";
        public const string CreoClientName = "Creo";
        /// <summary>
        /// External-owner values stored as ExternalOwnerAttrValue. Init and
        /// GetConfigurationItemNameAttrForCad choose the configuration item from them, and
        /// GetItemConfigInfo compares them with each item's external owner property.
        /// </summary>
        private const string CatiaExternalOwner = "CyteNo.Mechanical.CATIA";
        private const string NxExternalOwner = "CyteNo.Mechanical.NX";
        private const string CreoExternalOwner = "CyteNo.Mechanical.Creo";
        /// <summary>
        /// Fallback configuration item names that Init uses when neither the caller nor the
        /// Innovator variable supplies one.
        /// </summary>
        public const string ConfigurationItemType = "Configuration";
        public const string NxConfigurationItemName = "Configuration NX";
        public const string CreoConfigurationItemName = "Configuration Creo";
        /// <summary>
        /// Session keys and defaults for the part-family settings. Init writes them only in
        /// CreoClientName sessions, so in every other session the two getters return an empty
        /// string.
        /// </summary>
        private const string PartFamilyInstanceNameAttrKey = "PartFamilyInstanceNameAttr";
        private const string DefaultPartFamilyInstanceNameAttr = "pwb_part_family_instance_name";
        private const string PartFamilyInstanceRelKey = "PartFamilyInstanceRel";
        private const string DefaultPartFamilyInstanceRel = "PwbPartFamilyInstance";
        public const string PartFamilyInstancesKey = "partFamilyInstances";
        /// <summary>
        /// Session key read by IsMultishapeSpecialPermissionUpdate. Init writes no value for it, so
        /// the flag reads false until something stores exactly "true".
        /// </summary>
        public const string MultishapeSpecialPermissionUpdate = "MultishapeSpecialPermissionUpdate";

        /// <summary>
        /// Replaces the writer behind every logging path in this class. WriteLog drops messages
        /// while it is null, but many methods call it directly and need a writer.
        /// </summary>
        public void SetTempFileWriter(TempFileWriter tempFileWriter)
        {
            this.tempFileWriter = tempFileWriter;
        }

        /// <summary>
        /// State the caller hands in and keeps. Entries holds setting values, Values holds
        /// per-client key names, Items caches fetched items, and SessionState holds the loaded
        /// configuration. When FromCache is set it arrives filled, and Init skips rebuilding it.
        /// </summary>
        private readonly SessionInfoData sessionData;

        // from main connection
        readonly Innovator innovator;
        /// <summary>
        /// GetItemLoader returns this. Init uses it to read the property length of the CAD
        /// part-number attribute.
        /// </summary>
        readonly PdmTypeInfo typeInfo;
        private TempFileWriter tempFileWriter;
        private PwbServerApi serverApi;
        /// <summary>
        /// When true, Init also stores the Innovator port variables and the part revisions. Without
        /// a server API it also stores the part-number property length, and the constructor keeps
        /// Init's error message instead of clearing it.
        /// </summary>
        readonly bool calledByGetPdmSessionInfo;
        /// <summary>
        /// Compared with "PwbServerApi" to suppress some of Init's logging, and with "revise" to
        /// decide whether Init loads the default permission items.
        /// </summary>
        private string currentFunctionName;
        readonly ArasUtil arasUtil;
        readonly PdmNodeUtil nodeUtil;

        /// <summary>
        /// While set through SetDisabled, IsMultiLineAttr answers false for every attribute.
        /// </summary>
        private bool disabled;
        /// <summary>
        /// Guards ParseKeyedNameForCad, so the KeyedNameForCad setting is split only once per
        /// instance.
        /// </summary>
        private bool keyedNameForCadParsed;
        /// <summary>
        /// Lazily built sets from pipe-separated session values. Null means not yet read, and once
        /// built they are not rebuilt when the setting changes.
        /// </summary>
        private HashSet<string> returnAttributeItemNames;
        private HashSet<string> multiLineAttrNames;
        /// <summary>
        /// Default handed to InitBoolSetting and ReadBoolFlag for the GetFileOfCadDocException
        /// setting.
        /// </summary>
        private bool getFileOfCadDocExceptionDefault;

        // from configuration
        private bool nonBomInBomMode = false;
        /// <summary>
        /// The flag above, nonBomInBomMode, makes GetItemConfigInfo deny both edit and claim while
        /// it is set. permissionFlagTwo is only stored and returned in this class.
        /// </summary>
        private bool permissionFlagTwo = false;

        /// <summary>
        /// Default Permission items of the CAD and Part item types. Init loads them only when the
        /// current function name is "revise"; otherwise both stay null.
        /// </summary>
        private Item cadDefaultPermissionItem;
        private Item partDefaultPermissionItem;

        /// <summary>
        /// The two halves of the KeyedNameForCad setting once ParseKeyedNameForCad has split it.
        /// Both stay empty when the setting is empty.
        /// </summary>
        private string keyedNameRefAttr = "";
        private string keyedNameRefValue = "";
        /// <summary>
        /// Caches GetKeyedNameOfRefObject results by item ID alone, for the life of this instance.
        /// A failed lookup is not cached, so it is retried on the next call.
        /// </summary>
        readonly IDictionary<string, string> keyedNameCache = new Dictionary<string, string>();

        /// <summary>
        /// Each of these three sets is filled by its getter on the first call and reused
        /// afterwards, so it reflects the settings as they were at that moment.
        /// </summary>
        readonly HashSet<string> defaultItemAttributes = new HashSet<string>();    // configuration attribute names to return for items for identification
        readonly HashSet<string> defaultRevisionAttributes = new HashSet<string>();    // configuration attribute names to return for CadDocs for identification 
        readonly HashSet<string> defaultRelationshipAttributes = new HashSet<string>();    // configuration attribute names to return for relation items for identification 

        /// <summary>
        /// Promote source-to-target state maps for the default, Part and CAD kinds.
        /// GetPromoteStates parses each one on the first request for that kind.
        /// </summary>
        Dictionary<string, string> promoteStates = null;
        Dictionary<string, string> partPromoteStates = null;
        Dictionary<string, string> cadPromoteStates = null;
        /// <summary>
        /// Type names (each key equals its value) that IgnoreClassificationForType parses once from
        /// the IgnoreClassificationForTypes setting.
        /// </summary>
        Dictionary<string, string> ignoreClassificationForTypes = null;

        /// <summary>
        /// Prefix of the configuration keys that name extra attributes to fetch per item type. For
        /// example, "GetPdmAttributes_Part" lists the attributes for Part.
        /// </summary>
        readonly string GetPdmAttributesPrefix = "GetPdmAttributes_";
        readonly string ReturnAttributeItemsOfTypeKey = "ReturnAttributeItemsOfType";

        readonly string MultiLineAttrNamesKey = "MultiLineAttrNames";

        /// <summary>
        /// Three-level store: main key (six created here, one per ServerApiData member), then sub
        /// key, then key/value. SetServerApiValue adds missing levels, while
        /// StringDictToServerApiData replaces whole main entries.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, IDictionary<string, string>>> serverApiData = new Dictionary<string, IDictionary<string, IDictionary<string, string>>>()
        {
            { ServerApiData.DialogData.ToString(), new Dictionary<string, IDictionary<string, string>>() },
            { ServerApiData.InputItemData.ToString(), new Dictionary<string, IDictionary<string, string>>() },
            { ServerApiData.InputItemListData.ToString(), new Dictionary<string, IDictionary<string, string>>() },
            { ServerApiData.ServerApiInput.ToString(), new Dictionary<string, IDictionary<string, string>>() },
            { ServerApiData.ServerApiOutput.ToString(), new Dictionary<string, IDictionary<string, string>>() },
            { ServerApiData.MethodOutputData.ToString(), new Dictionary<string, IDictionary<string, string>>() }
        };

        /// <summary>
        /// Per-item info keyed by item ID. GetFlexibleItemInfoForItems replaces it as a whole, and
        /// TryGetFlexibleItemInfo reads it.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> flexibleItemInfo = new Dictionary<string, IDictionary<string, string>>();

        public Dictionary<string, Item> itemsById = new Dictionary<string, Item>();

        /// <summary>
        /// The constructor sets this to true. SetPdmAttrsToReturn changes it, and while it is true
        /// IsPdmAttrToReturn accepts every name.
        /// </summary>
        private bool returnAllPdmAttrs = false;

        /// <summary>
        /// Attribute names chosen by SetPdmAttrsToReturn, each key equal to its value.
        /// pdmAttrsToReturn below is only handed out by GetPdmAttrsToReturn and is not filled here.
        /// </summary>
        readonly Dictionary<string, string> requestedPdmAttrs = new Dictionary<string, string>();
        readonly Dictionary<string, string> pdmAttrsToReturn = new Dictionary<string, string>();

        /// <summary>
        /// Session keys for the archive root part-number attribute and the archive content
        /// file-name attribute. GetInstanceNameAttrKey and GetFileNameAttrKey return them.
        /// </summary>
        readonly string ArchiveRootPartNumberKey = "ArchiveRootPartNumber";
        readonly string ArchiveContentFileNameKey = "ArchiveContentFileName";
        private string sourceSessionKey = "";

        /// <summary>
        /// Created on first use by GetConfigurationDictionaries.
        /// </summary>
        private IDictionary<string, IDictionary<string, string>> configurationDictionaries = null;

        /// <summary>
        /// Serialized with the separators "@@@" and "@@" into the RequestInputAttrs value that
        /// GetFlexibleItemInfoForItems logs and sends to the custom item-info method.
        /// </summary>
        readonly Dictionary<string, string> serverApiInputs = new Dictionary<string, string>();
        /// <summary>
        /// SetUseBomPartStructure sets this to the inverse of the new value whenever that setting
        /// actually changes.
        /// </summary>
        private bool nonBomDerivedMode = false;

        /// <summary>
        /// Session keys for the flag that IsUseNonBomCadDocs reads, and for the attribute name and
        /// value returned by GetDocumentSupersedeAttr and GetDocumentSupersedeValue.
        /// </summary>
        readonly string Use2DCatProductKey = "Use2DCatProduct";
        readonly string CatPrd2DAttributeKey = "2DCatPrdAttribute";
        readonly string CatPrd2DAttributeTrueValueKey = "2DCatPrdAttributeTrueValue";

        /// <summary>
        /// Only stored and read back here, through SetServerApiName and GetServerApiName.
        /// </summary>
        private string serverApiName = null;
        private readonly string TimeTraceOnKey = "TimeTraceOn";
        private readonly string TimeTraceMinDurationKey = "TimeTraceMinDuration";

        /// <summary>
        /// Created by the first BeginTrace that runs while tracing is on. GetTraceRecords returns
        /// null until then.
        /// </summary>
        private List<TraceRecord> traceRecords;

        /// <summary>
        /// One frame per traced function on traceFrames. It holds the function's start time plus
        /// the name and time of the current and previous notification, and WriteTraceNotification
        /// derives interval and total durations from these.
        /// </summary>
        private class TraceFrame
        {
            public string SubFunctionName = "";
            public DateTime FunctionStartTime = DateTime.Now;
            public DateTime NotifyTime = DateTime.Now;
            public DateTime PreviousNotifyTime = DateTime.Now;
            public string NotifyName = "";
            public string PreviousNotifyName = "";
        }

        /// <summary>
        /// Immutable row added for every trace line written. GetValues hands its six values back
        /// through out parameters.
        /// </summary>
        public class TraceRecord
        {
            private readonly int level;
            private readonly string functionName;
            private readonly string previousNotifyName;
            private readonly string intervalDuration;
            private readonly string totalDuration;
            private readonly string time;

            public TraceRecord(int level, string functionName, string previousNotifyName, string intervalDuration, string totalDuration, string time)
            {
                this.level = level;
                this.functionName = functionName;
                this.previousNotifyName = previousNotifyName;
                this.intervalDuration = intervalDuration;
                this.totalDuration = totalDuration;
                this.time = time;
            }

            public void GetValues(out int level, out string functionName, out string previousNotifyName, out string intervalDuration, out string totalDuration, out string time)
            {
                level = this.level;
                functionName = this.functionName;
                previousNotifyName = this.previousNotifyName;
                intervalDuration = this.intervalDuration;
                totalDuration = this.totalDuration;
                time = this.time;
            }
        }

        /// <summary>
        /// Holds the item type for IsCadTypeMapped. Its two Matches overloads let one instance act
        /// as the Predicate for both the standard and the user mapping lists.
        /// </summary>
        private sealed class RelationTypeFilter
        {
            public string RelationType;

            internal bool Matches(CatiaNameMapping mapping)
            {
                return mapping.RelationType == RelationType;
            }

            internal bool Matches(CatiaLabelMapping mapping)
            {
                return mapping.RelationType == RelationType;
            }
        }

        /// <summary>
        /// Trace settings are read lazily. Each *Read flag makes its getter parse the session value
        /// once and keep the result for this instance.
        /// </summary>
        private int traceLevel = 1;

        private bool traceEnabledRead = false;
        private bool traceEnabled = false;

        private bool traceLevelRead = false;

        private double traceMinDuration = 1.0;
        private bool traceMinDurationRead = false;

        /// <summary>
        /// BeginTrace pushes and EndTrace pops. WriteTraceNotification works on the top frame, so
        /// every EndTrace or StartTraceCall needs an earlier BeginTrace while tracing is on.
        /// </summary>
        private Stack<TraceFrame> traceFrames = new Stack<TraceFrame>();

        public SessionInfoData GetSessionData()
        {
            return sessionData;
        }

        /// <summary>
        /// The order of steps matters. Entries is reset first for a fresh session. The CAD client
        /// and external owner are stored before Init, because Init chooses the configuration item
        /// from them. The environment lists are validated before any of that. Exceptions from Init
        /// are logged with their stack trace to the temp file and rethrown.
        /// </summary>
        public PdmSessionInfo(Innovator innovator, ref TempFileWriter tempFileWriter, bool calledByGetPdmSessionInfo, string configurationItemName, string currentFunctionName, string cadClient, out string errorMessage, ref SessionInfoData sessionData, PwbServerApi serverApi = null, List<string> environmentAttributeNames = null, List<string> environmentAttributeValues = null, List<string> environmentAttributeSelectors = null)
        {
            this.innovator = innovator;
            typeInfo = new PdmTypeInfo(this.innovator, this);
            arasUtil = new ArasUtil(this);
            this.sessionData = sessionData;
            this.tempFileWriter = tempFileWriter;
            this.calledByGetPdmSessionInfo = calledByGetPdmSessionInfo;
            this.currentFunctionName = currentFunctionName;

            // A fresh session starts with empty item and entry tables. A cached one keeps what it
            // holds, and the client values written next overwrite its previous ones.
            if (!this.sessionData.FromCache)
            {
                this.sessionData.Items = new Dictionary<string, Item>();
                this.sessionData.Entries = new Dictionary<string, string>();
            }

            nodeUtil = new PdmNodeUtil();

            // Every PDM attribute is returned until SetPdmAttrsToReturn narrows the list.
            returnAllPdmAttrs = true;

            this.serverApi = serverApi;

            // Names and values are parallel lists that CheckEnvironment compares index by index,
            // so a missing value list or a count mismatch is rejected. The selectors list is
            // stored unchecked and may be null.
            if (environmentAttributeNames != null)
            {
                if (environmentAttributeValues == null || (environmentAttributeNames.Count != environmentAttributeValues.Count))
                {
                    throw new PwbArasCommon.PwbException("Different number of EnvironmentAttributeNames and EnvironmentAttributeValues", "");
                }
                else
                {
                    this.sessionData.ItemNames = environmentAttributeNames;
                    this.sessionData.ItemAliases = environmentAttributeValues;
                    this.sessionData.ItemTags = environmentAttributeSelectors;
                }
            }

            // Both values land in Entries through SetSessionConfig. For a name other than the
            // three client constants, the external owner becomes "-".
            SetCadClient(cadClient);
            SetExternalOwnerAttrValue(GetExternalOwnerForCadClient(cadClient));

            try
            {
                Init(innovator, configurationItemName, out errorMessage);
            }
            catch (Exception e)
            {
                this.tempFileWriter.WriteLine("PdmSessionInfo.PdmSessionInfo -> caught exception:'" + e.Message + "'", true);
                this.tempFileWriter.WriteLine(e.StackTrace, true);
                throw;
            }

            // Only GetPdmSessionInfo callers see Init's error message; every other caller receives
            // an empty string.
            if (!calledByGetPdmSessionInfo)
                errorMessage = "";
        }


        /// <summary>
        /// Works in three stages: it builds settings and mapping strings when the session is not
        /// cached, it gathers per-call data (part revisions, revise permissions) every time, and it
        /// runs consistency checks on fresh sessions. Each InitSetting stores the configured value
        /// for its key, or else the default given here.
        /// </summary>
        private void Init(Innovator sessionInnovator, string configurationItemName, out string errorMessage)
        {
            errorMessage = "";

            if (!sessionData.FromCache)
            {
                Log("PdmSessionInfo.Init -> initializing", 1);

                // With no name from the caller, the name comes from an Innovator variable chosen
                // by the external owner, and failing that from the client. Example: owner
                // NxExternalOwner with no variable gives "Configuration NX", while an unrecognised
                // owner such as "-" falls to "Configuration Creo".
                if (string.IsNullOrEmpty(configurationItemName))
                {
                    configurationItemName = arasUtil.GetValueByName(GetConfigurationItemNameAttrForCad(), innovator);
                    if (arasUtil.IsNullOrEmpty(configurationItemName))
                    {
                        if (CatiaExternalOwner.Equals(GetExternalOwnerAttrValue()))
                        {
                            configurationItemName = ConfigurationItemType;
                        }
                        else if (NxExternalOwner.Equals(GetExternalOwnerAttrValue()))
                        {
                            configurationItemName = NxConfigurationItemName;
                        }
                        else
                        {
                            configurationItemName = CreoConfigurationItemName;
                        }
                    }
                }
                Log("PdmSessionInfo.Init -> configuration item name:'" + configurationItemName + "'", 1);

                // Stored under "PwbConfigurationItemName" whatever the client, so
                // GetConfigurationItemAttrValue can read it back.
                sessionData.SetValue(GetConfigurationItemNameKey(), configurationItemName);

                // ConfigurationLoader loads the configuration item. Its Settings, mapping lists
                // and ModifiedOn back every later GetConfigValue call and mapping loop, and it may
                // report a problem through errorMessage.
                sessionData.SessionState = new ConfigurationLoader(configurationItemName, innovator, this, arasUtil, out errorMessage);

                // basic setting
                InitSetting("TraceLevel", "1");

                // TimeTraceOn has no default. When the configuration lacks it, GetConfigValue
                // yields null and InitSetting stores null, which IsTraceEnabled reads as off. The
                // trace keys are written here, before the TraceScope below, because IsTraceEnabled
                // and GetTraceLevel read them with the indexer.
                InitSetting(TimeTraceOnKey, GetConfigValue(TimeTraceOnKey));
                InitSetting(TimeTraceMinDurationKey, "1.0");
            }

            // The scope wraps the rest of Init. Its WriteMessage calls mark progress points
            // between groups of settings.
            using (TraceScope traceScope = new TraceScope("PdmSessionInfo.Init", this, true))
            {
                if (!sessionData.FromCache)
                {
                    // Each port variable is copied only when Innovator has it, so these keys may
                    // be missing from Entries.
                    if (calledByGetPdmSessionInfo)
                    {
                        string portValue;
                        if (arasUtil.TryGetVariableValue(innovator, "PwbOpenInCatiaPort", out portValue))
                        {
                            sessionData.SetValue("PwbOpenInCatiaPort", portValue);
                        }
                        if (arasUtil.TryGetVariableValue(innovator, "PwbOpenInNXPort", out portValue))
                        {
                            sessionData.SetValue("PwbOpenInNXPort", portValue);
                        }
                        if (arasUtil.TryGetVariableValue(innovator, "PwbOpenInCreoPort", out portValue))
                        {
                            sessionData.SetValue("PwbOpenInCreoPort", portValue);
                        }
                    }

                    traceScope.WriteMessage("after creating Configuration item");

                    // basic setting
                    string useCatiaSpecificAttributes = GetConfigValue("UseCatiaSpecificAttributes");
                    // A missing or empty value means false. It is stored before
                    // PrepareEnvironmentSpecificAttrs, which reads it to choose between the two
                    // key-name tables.
                    if (arasUtil.IsNullOrEmpty(useCatiaSpecificAttributes))
                    {
                        useCatiaSpecificAttributes = "false";
                    }

                    sessionData.SetValue("UseCatiaSpecificAttributes", useCatiaSpecificAttributes);

                    // The configuration item's ModifiedOn, returned later by
                    // GetConfigItemTimeStamp.
                    sessionData.SetValue("PwbConfigItemTimeStamp", sessionData.SessionState.ModifiedOn);

                    string useLegacyErrorReturnMethod = GetConfigValue("UseLegacyErrorReturnMethod");
                    // Only the exact string "true" turns this on; any other value, including
                    // "True", stores "false".
                    if (!string.IsNullOrEmpty(useLegacyErrorReturnMethod) && useLegacyErrorReturnMethod == "true")
                    {
                        sessionData.SetValue("UseLegacyErrorReturnMethod", "true");
                    }
                    else
                    {
                        sessionData.SetValue("UseLegacyErrorReturnMethod", "false");
                    }
                    // basic setting
                    PrepareEnvironmentSpecificAttrs();

                    traceScope.WriteMessage("after PrepareEnvironmentSpecificAttrs");

                    // The inertia list key is fixed here rather than taken from the Values table.
                    // From this point, getters such as GetDocStructRelTypeKey resolve through the
                    // Values table built just above, so they cannot be used earlier in Init.
                    sessionData.SetValue("InertiaAttributeNames", "CadInertiaAttributes");

                    // user rights
                    InitSetting("StandardPartAdmin", "Standard Part Administrator");

                    InitSetting("TemplateFileAdmin", "Template File Administrator");
                    InitBoolSetting(ShowCadStructureExpandChildDocGenInfoKey(), true);

                    // The identity names come from the two settings just written, configured or
                    // default. The membership answers are stored as "true"/"false" strings, which
                    // IsUserStandardPartAdmin and IsUserTemplateFileAdmin read.
                    string standardPartAdmin = sessionData.Entries["StandardPartAdmin"];
                    string templateFileAdmin = sessionData.Entries["TemplateFileAdmin"];

                    string isStandardPartAdmin = arasUtil.IsIdentityMember(innovator, this, standardPartAdmin) ? "true" : "false";
                    sessionData.SetValue("UserIsStandardPartAdmin", isStandardPartAdmin);
                    string isTemplateFileAdmin = arasUtil.IsIdentityMember(innovator, this, templateFileAdmin) ? "true" : "false";
                    sessionData.SetValue("UserIsTemplateFileAdmin", isTemplateFileAdmin);

                    traceScope.WriteMessage("after HasIdentity");

                    // Dialog behavior settings

                    InitBoolSetting("ShowCreateDialogsDuringUpdate", true);
                    InitSetting("GroupAttributeNameForUserAttributes", "GroupAttributeNameForUserAttributes");
                    InitBoolSetting("RefreshPartDlgAttrsDuringUpdate", false);

                    // create item settings

                    sessionData.SetValue("PWBServerModuleVersion", System.Reflection.Assembly.GetAssembly(GetType()).GetName().Version.ToString());

                    // A configured value, even an empty one, is copied. When the setting is
                    // absent, no key is written at all.
                    string initialVersionPart = GetConfigValue("InitialVersionPart");
                    if (initialVersionPart != null)
                    {
                        sessionData.SetValue("InitialPwbVersionPart", initialVersionPart);
                    }

                    // A derived-file format is switched on only by a value that bool.TryParse
                    // reads as true, such as "true" or "True". Otherwise the format key stays
                    // unset, which IsPdfDerivedFileEnabled and Is3DXmlDerivedFileEnabled treat as
                    // off.
                    string updateDerivedPdfFile = GetConfigValue("UpdateDerivedPdfFile");
                    if (!arasUtil.IsNullOrEmpty(updateDerivedPdfFile))
                    {
                        var tryResult = false;
                        bool.TryParse(updateDerivedPdfFile, out tryResult);
                        if (tryResult)
                            sessionData.SetValue("CATPdfCheckInOutFormat", "PDF");
                    }
                    string updateDerived3DxmlFile = GetConfigValue("UpdateDerived3DxmlFile");
                    if (!arasUtil.IsNullOrEmpty(updateDerived3DxmlFile))
                    {
                        var tryResult = false;
                        bool.TryParse(updateDerived3DxmlFile, out tryResult);
                        if (tryResult)
                            sessionData.SetValue("CAT3DXmlCheckInOutFormat", "3DXML");
                    }

                    InitSetting("CreateDeleteRelsUpdSrcItem", "true");

                    string initialVersionCadDoc = GetConfigValue("InitialVersionCadDoc");
                    if (initialVersionCadDoc != null)
                    {
                        sessionData.SetValue("InitialPwbVersionFile", initialVersionCadDoc);
                    }

                    // configurable schema
                    InitSetting("keyAttribute", "OBID");
                    InitSetting("classAttribute", "Class");
                    InitSetting("relationshipAttribute", "Relationship");
                    InitSetting("leftRelationshipAttribute", "Left");
                    InitSetting("rightRelationshipAttribute", "Right");
                    InitSetting("leftRelationClassAttribute", "Class1");
                    InitSetting("rightRelationClassAttribute", "Class2");

                    // Pipe-separated lists that GetIdentifyingAttributes and
                    // GetIdentifyingAttributes2D split with GetSessionValueList, dropping empty
                    // parts.
                    InitSetting("IdentifyingAttributes", "item_number");
                    InitSetting("IdentifyingAttributes2D", "item_number");

                    InitBoolSetting("RenameCadDocsRelatedToPart", true);

                    InitSetting("ObjSupersededByAttr", "pwb_superseded_by");

                    InitBoolSetting("CheckAttributeValueLength", false);

                    // The revision attribute also enters GetDefaultRevisionAttributes, and
                    // IsRevisionIdentifyingAttr checks whether it is one of the identifying
                    // attributes.
                    InitSetting("RevisionAttribute", "major_rev");
                    InitSetting("ReviseAs", "");
                    InitSetting("ReviseWithMethod", "");

                    InitSetting("DeleteRelatedFilesAs", "Super User");
                    // IsDeleteOrphanFilesAtUpdate treats any value other than exactly "false" as
                    // on.
                    InitSetting("DeleteOrphanFilesAtUpdate", "false");

                    InitBoolSetting("UseBomPartStructure", false);
                    InitBoolSetting("UseCadIsMaster", false);
                    InitBoolSetting("UseBomInstance", false);

                    InitBoolSetting("UseParentCadToCreateChild", false);

                    // When set, GetConfigItemConfigAttrs adds this attribute name to the
                    // attributes fetched for CAD items.
                    InitSetting("ExternalCadFormatAttr", "");
                    InitSetting("ImportExternalCadFormat", "");

                    // Pipe-separated type names. The checks at the end of Init forbid listing the
                    // CAD type, and also the part class when UseBomPartStructure is on.
                    InitSetting("IgnoreClassificationForTypes", "");


                    // These four settings have no default. A missing configuration value is stored
                    // as null, which the matching getters turn into 0, false or an empty string.
                    string maxQueryResultsKey = "MaxQueryResults";
                    InitSetting(maxQueryResultsKey, GetConfigValue(maxQueryResultsKey));
                    string maxCountResultsKey = "MaxCountResults";
                    InitSetting(maxCountResultsKey, GetConfigValue(maxCountResultsKey));

                    string checkForDuplicateInstanceNamesKey = "CheckForDuplicateInstanceNames";
                    InitSetting(checkForDuplicateInstanceNamesKey, GetConfigValue(checkForDuplicateInstanceNamesKey));

                    string queryOrderByAttributeKey = "QueryOrderByAttribute";
                    InitSetting(queryOrderByAttributeKey, GetConfigValue(queryOrderByAttributeKey));

                    // Values outside the accepted sets are turned into an empty string by the
                    // getters: "cad", "part" or "both" for lock/unlock, "cad" alone for promote,
                    // and "template", "member" or "both" for family lock/unlock.
                    InitSetting("BomPartStructureLockUnlockRelatedItem", "both");
                    InitSetting("BomPartStructurePromoteRelatedItem", "cad");

                    InitSetting("FamilyLockUnlockRelatedMemberItem", "member");
                    InitSetting("FamilyPromoteReviseRelatedMemberItem", "member");

                    InitBoolSetting("CadStructureCheckForPartAtDuplicate", false);

                    InitBoolSetting("NonBomFilesAllowed", false);

                    InitBoolSetting("UseAllCatiaLinkTypes", false);

                    InitBoolSetting("UseOrigCatiaLinkTypeName-Drawing", false);
                    InitBoolSetting("UseOrigCatiaLinkTypeName-Reference", false);

                    InitSetting("BomPartStructRelType", "Part BOM");

                    // The session keys for these relation types come from the Values table, so
                    // CATIA-specific and generic sessions store the same defaults under different
                    // key names.
                    InitSetting(GetDocStructRelTypeKey(), "/CAD Structure/Structure");

                    InitSetting(GetDocToDrwRelTypeKey(), "/CAD Structure/Drawing");

                    InitSetting(GetModelLinkRelTypeKey(), "/CAD Structure/Reference");

                    InitSetting(GetDesignTableRelTypeKey(), "PwbCadDesignTable");

                    InitSetting(GetProcessProductRelTypeKey(), "/CAD Structure/CATProcessProduct");

                    InitSetting(GetProcessResourcesRelTypeKey(), "/CAD Structure/CATProcessResource");

                    InitSetting("DefaultDocStructRelExpandMode", "AsSaved");
                    InitSetting("SpecialDocStructRelExpandModes", "Current|Released");

                    InitSetting("CadStructureExpandAsSavedValue", "AsSaved");
                    InitSetting("CadStructureExpandCurrentValue", "Current");
                    InitSetting("CadStructureExpandReleasedValue", "Released");
                    InitSetting("CadStructureExpandDefaultValue", "AsSaved");

                    InitSetting("BomPartStructMainClass", "Part BOM");
                    InitSetting("BomPartStructSubClass", "");

                    InitSetting(GetDocStructMainClassKey(), "CAD Structure");

                    InitSetting(GetDocStructSubClassKey(), "Structure");

                    InitSetting(GetGeometryLinkSubClassKey(), "Reference");

                    InitSetting(GetDrawingLinkSubClassKey(), "Drawing");

                    InitSetting(GetProcessProductLinkSubClassKey(), "CATProcessProduct");
                    InitSetting(GetProcessResourceLinkSubClassKey(), "CATProcessResource");

                    // GetItemConfigInfo reads this property on each item and compares it with the
                    // session's external owner to decide whether the item belongs to this client.
                    InitSetting("ExternalOwnerAttrName", "external_owner");

                    InitSetting("LastModifiedByAttrName", "modified_by_id");
                    InitSetting("LastModifiedOnAttrName", "modified_on");

                    InitSetting("NxIsAssemblyAttrName", "pwbnx_is_assembly");
                    InitSetting("NxHas3dAttrName", "pwbnx_has_3d");
                    InitSetting("NxHasDrawingAttrName", "pwbnx_has_drawing");

                    // performance settings
                    InitSetting("MultiExpandChunkSize", "10");

                    // GetMultiExpandChunkSize and GetMaxPartCadExpandSize read these with
                    // int.Parse, so a configured value must be a whole number.
                    InitSetting("MaxPartCadExpandSize", "0");

                    InitBoolSetting("PreLoadPdmNodeData", true);

                    InitBoolSetting("PreFetchPartsForCADAttributeMapping", true);

                    InitBoolSetting("IsCreateNewVersionForced", false);

                    InitBoolSetting("VersioningEnabled", true);
                    InitBoolSetting("VersioningBOMObjectsDisabled", true);

                    // Recomputed from the stored CAD client with the same rule the constructor
                    // used, so an unknown client yields "-". The authoring tool is the client name
                    // itself, or "-".
                    sessionData.SetValue("ExternalOwnerAttrValue", GetExternalOwnerForCadClient(null));
                    sessionData.SetValue(GetDocAuthoringToolKey(), GetAuthoringToolForCadClient(null));

                    // Parsed leniently: a missing, empty or unparsable value leaves false. The
                    // result is stored lower-case, as "true" or "false".
                    bool useDesignTables = false;
                    string useDesignTablesValue = GetConfigValue("UseDesignTables");
                    if (!arasUtil.IsNullOrEmpty(useDesignTablesValue))
                    {
                        bool.TryParse(useDesignTablesValue, out useDesignTables);
                    }
                    sessionData.SetValue("UseDesignTables", useDesignTables.ToString().ToLower());

                    InitSetting(CadStructureAttrsToCopyToNewGenKey(), "");

                    // When multishape is on, GetConfigItemConfigAttrs adds SpecificCadFilesAttr
                    // for CAD items and MultishapeInfoAttr for parts; both are written just below.
                    InitBoolSetting("UseMultishape", false);
                    InitSetting("MultishapeMaxLevels", "0");
                    InitBoolSetting("MultishapeSpecialPermissions", false);

                    InitSetting("MultishapeInfoAttr", "pwb_multishape_info");


                    InitSetting("SpecificCadFilesAttr", "pwb_specific_cadfiles");
                    InitSetting("CadFilesRelatedItemAttr", "attached_file");

                    InitSetting("MultishapeInfoXmlTag", "multishapeInfo");

                    InitSetting("CADFilesStateAttr", "state");
                    InitSetting("CADFilesReadOnlyState", "Released");


                    InitSetting("CADFilesAdditionalKeepAttrs", "");

                    InitSetting("CADFilesCommentsAttr", "comments");
                    InitSetting("CADFilesClassificationAttr", "classification");

                    InitSetting("MultishapeDefaultContextDistance", "-1");

                    // Empty by default, which keeps IsClaimAsNewGenerationEnabled false until this
                    // names an attribute.
                    InitSetting(ClaimedIsNewGenAttrKey(), "");

                    InitSetting("PropagateNewGen", "true");

                    // GetConfigItemConfigAttrs adds this attribute for the CAD structure
                    // relationship class, but only when it is non-empty.
                    InitSetting(PositionIndexAttrKey(), "");

                    InitSetting(ChildPosIndexInfoXmlTagKey(), "childPosIndexInfo");

                    InitSetting(PwbDataVersionAttrKey(), "pwb_data_version");

                    InitSetting("PwbNativeFileIsStaleAttr", "pwb_native_file_is_stale");

                    bool expandLinksOnMultiExpand = false;
                    string expandLinksOnMultiExpandValue = GetConfigValue("ExpandLinksOnMultiExpand");
                    if (!arasUtil.IsNullOrEmpty(expandLinksOnMultiExpandValue))
                    {
                        bool.TryParse(expandLinksOnMultiExpandValue, out expandLinksOnMultiExpand);
                    }
                    sessionData.SetValue("ExpandLinksOnMultiExpand", expandLinksOnMultiExpand.ToString().ToLower());

                    // GetPerformanceExpandMethodLevel maps "1", "2" and "3" to the three levels
                    // and treats anything else as level one.
                    InitSetting("UsePerformanceExpandMethod", "2");

                    InitBoolSetting("SendToCadUseAmlAttributes", true);

                    // ExpandCadStructure
                    InitSetting("ExpandCadStrucAction", "");

                    InitSetting("ExpandCadStrucResolutionAmlTag", "resolution");

                    InitSetting("ExpandCadStrucRepeatProp", "");

                    InitBoolSetting("UseStandardDateFormat", false);

                    // Expected as two pipe-separated parts. Once a non-empty value is read,
                    // ParseKeyedNameForCad throws on any other count.
                    InitSetting("KeyedNameForCad", "");

                    InitBoolSetting("ResetCadPartNumberIfChanged", false);

                    InitBoolSetting("RollbackCadOnError", false);

                    traceScope.WriteMessage("after standard CAD settings");

                    InitSetting("SyncToBomOnUpdateMethod", "");
                    InitSetting("SyncToBomOnValidateMethod", "");
                    InitSetting("SyncToBomGetPartsForCadMethod", "");
                    InitSetting("SyncToBomGetCadsForPartMethod", "");
                    InitSetting("SyncToBomWasCadInStructureMethod", "");
                    InitSetting("SyncToBomExpandPartBomMethod", "");


                    InitSetting("ReconnectAtUpdateMethod", "PwbReconnectAtUpdate");

                    InitSetting("CustomMethod_SaveUsedMaterials", "");

                    InitSetting("CustomMethod_FetchPartnumber", "");

                    InitSetting("CustomMethod_FetchNomenclature", "");

                    InitSetting("CustomMethod_ContextProduct", "");

                    InitSetting("CustomMethod_DefineMultishape", "");
                    InitSetting("CustomMethod_UpdateMultishapeFileAttrs", "");

                    InitSetting("CustomMethod_CadTreeIconInfo", "");

                    InitSetting("CadTreeIconInfoNotInPdm", "");
                    InitSetting("CadTreeIconInfoUsePartInfo", "");

                    InitSetting("OrigCadPartnumberAttr", "");

                    InitSetting("CustomMethod_ProcessCatalogContent", "");

                    InitSetting("PwbPdmUpdMainDialogMethod", "PwbGetPdmUpdateMainDialog");

                    InitSetting("PwbCreateItemDialogMethod", "PwbGetCreateItemDialog");
                    InitSetting("PwbActionsOnCadItemMethod", "PwbGetItemActionsDialog");

                    // The part-family keys exist only in CreoClientName sessions. Their getters
                    // check ContainsKey and return an empty string elsewhere.
                    if (GetCadClient() == CreoClientName)
                    {
                        InitSetting(PartFamilyInstanceNameAttrKey, DefaultPartFamilyInstanceNameAttr);
                        InitSetting(PartFamilyInstanceRelKey, DefaultPartFamilyInstanceRel);
                    }

                    InitBoolSetting("AlignVersionsInCadStructure", true);
                    InitBoolSetting("CheckForDuplicateCadStructure", true);

                    // Unlike most neighbouring flags, a missing or empty value means true here,
                    // and the configured text is stored without parsing.
                    string usePerformanceUpdate = GetConfigValue("UsePerformanceUpdate");
                    if (arasUtil.IsNullOrEmpty(usePerformanceUpdate))
                    {
                        usePerformanceUpdate = "true";
                    }
                    sessionData.SetValue("UsePerformanceUpdate", usePerformanceUpdate);

                    string useCadInstance = GetConfigValue("UseCadInstance");
                    if (arasUtil.IsNullOrEmpty(useCadInstance))
                    {
                        useCadInstance = "true";
                    }
                    sessionData.SetValue("UseCadInstance", useCadInstance);

                    // Defaults to false. When true, it enables the archive mapping check at the
                    // end of Init.
                    string useArchives = GetConfigValue("UseArchives");
                    if (arasUtil.IsNullOrEmpty(useArchives))
                    {
                        useArchives = "false";
                    }
                    sessionData.SetValue("UseArchives", useArchives);

                    bool useNonBom3DCadDocs = false;
                    string useNonBom3DCadDocsValue = GetConfigValue("UseNonBom3DCadDocs");
                    if (IsUseBomPartStructure() && !arasUtil.IsNullOrEmpty(useNonBom3DCadDocsValue))       // can never be true if UseBomPartStructure is not true
                    {
                        bool.TryParse(useNonBom3DCadDocsValue, out useNonBom3DCadDocs);
                    }
                    // Stored lower-case. ExpandNonBomCadInBom below is written only when this is
                    // true, and IsExpandNonBomCadInBom checks this flag before it reads that key.
                    sessionData.SetValue("UseNonBom3DCadDocs", useNonBom3DCadDocs.ToString().ToLower());

                    if (useNonBom3DCadDocs)
                    {
                        bool expandNonBomCadInBom = true;
                        string expandNonBomCadInBomValue = GetConfigValue("ExpandNonBomCadInBom");
                        if (!arasUtil.IsNullOrEmpty(expandNonBomCadInBomValue))
                        {
                            bool.TryParse(expandNonBomCadInBomValue, out expandNonBomCadInBom);
                        }
                        sessionData.SetValue("ExpandNonBomCadInBom", expandNonBomCadInBom.ToString().ToLower());
                    }

                    // Defaults to true, but IsDisableUniqueStdAttributeCheck honours it only when
                    // non-BOM 3D CAD docs are on. Otherwise the duplicate check in the standard
                    // mapping loop below applies.
                    bool disableUniqueStdAttributeCheck = true;
                    string disableUniqueStdAttributeCheckValue = GetConfigValue("DisableUniqueStdAttributeCheck");
                    if (!arasUtil.IsNullOrEmpty(disableUniqueStdAttributeCheckValue))
                    {
                        bool.TryParse(disableUniqueStdAttributeCheckValue, out disableUniqueStdAttributeCheck);
                    }
                    sessionData.SetValue("DisableUniqueStdAttributeCheck", disableUniqueStdAttributeCheck.ToString().ToLower());

                    InitSetting("EnableFileCloneCreation", "false");

                    string attrMappingOnlyForCurrentFiles = GetConfigValue("AttrMappingOnlyForCurrentFiles");
                    if (arasUtil.IsNullOrEmpty(attrMappingOnlyForCurrentFiles))
                    {
                        attrMappingOnlyForCurrentFiles = "false";
                    }
                    sessionData.SetValue("AttrMappingOnlyForCurrentFiles", attrMappingOnlyForCurrentFiles);

                    string useSeparateRelationsForInstances = GetConfigValue("UseSeparateRelationsForInstances");
                    if (arasUtil.IsNullOrEmpty(useSeparateRelationsForInstances))
                    {
                        useSeparateRelationsForInstances = "false";
                    }
                    sessionData.SetValue("UseSeparateRelationsForInstances", useSeparateRelationsForInstances);

                    string alwaysShowNewestVersionInfo = GetConfigValue("AlwaysShowNewestVersionInfo");
                    if (arasUtil.IsNullOrEmpty(alwaysShowNewestVersionInfo))
                    {
                        alwaysShowNewestVersionInfo = "false";
                    }
                    sessionData.SetValue("AlwaysShowNewestVersionInfo", alwaysShowNewestVersionInfo);

                    // The rep-type keys exist only when RepTypeAttribute is configured.
                    // GetRepTypeSetting reports false for a missing key, and NonBom3DRepType is
                    // the only one allowed to be empty.
                    string repTypeAttribute = GetConfigValue("RepTypeAttribute");
                    if (!arasUtil.IsNullOrEmpty(repTypeAttribute))
                    {
                        sessionData.SetValue("RepTypeAttribute", repTypeAttribute);

                        InitSetting("Default3DRepType", "CAD_3D");
                        InitSetting("NonBom3DRepType", "");

                        InitSetting("Default2DRepType", "CAD_2D");

                        InitBoolSetting("CheckBomCadRepType", false);

                        InitSetting("3DRepTypes", "CATProductType|CATPartType|CATV4ModelType|CATCgrType|CMIArchiveType");
                    }

                    // Rejected at the end of Init when UseBomPartStructure is on.
                    bool enableDuplicateSupersede = false;
                    string enableDuplicateSupersedeValue = GetConfigValue("EnableDuplicateSupersede");
                    if (!arasUtil.IsNullOrEmpty(enableDuplicateSupersedeValue))
                    {
                        bool.TryParse(enableDuplicateSupersedeValue, out enableDuplicateSupersede);
                    }
                    sessionData.SetValue("EnableDuplicateSupersede", enableDuplicateSupersede.ToString().ToLower());

                    bool allowNonBom3DCadDocAsRoot = false;
                    string allowNonBom3DCadDocAsRootValue = GetConfigValue("AllowNonBom3DCadDocAsRoot");
                    if (IsUseNonBom3DCadDocs() && !arasUtil.IsNullOrEmpty(allowNonBom3DCadDocAsRootValue))     // can never be true if UseNonBom3DCadDocs is not 'true'
                    {
                        bool.TryParse(allowNonBom3DCadDocAsRootValue, out allowNonBom3DCadDocAsRoot);
                    }
                    sessionData.SetValue("AllowNonBom3DCadDocAsRoot", allowNonBom3DCadDocAsRoot.ToString().ToLower());

                    // Stored only when non-BOM 3D CAD docs are on. Otherwise the value is logged
                    // as ignored and the key stays absent.
                    string nonBom3DCadDocIsDefaultKey = "NonBom3DCadDocIsDefault";
                    string nonBom3DCadDocIsDefault = GetConfigValue(nonBom3DCadDocIsDefaultKey);
                    if (!arasUtil.IsNullOrEmpty(nonBom3DCadDocIsDefault))
                    {
                        if (IsUseNonBom3DCadDocs())
                        {
                            sessionData.SetValue(nonBom3DCadDocIsDefaultKey, nonBom3DCadDocIsDefault);
                        }
                        else
                        {
                            GetTempFileWriter().WriteLine("PdmSessionInfo.Init -> '" + nonBom3DCadDocIsDefaultKey + "' is only valid if 'UseNonBom3DCadDocs' is set to 'true'!", true);
                        }
                    }

                    bool allowBomInNonBomStructure = false;
                    string allowBomInNonBomStructureValue = GetConfigValue("AllowBomInNonBomStructure");
                    if (IsUseNonBom3DCadDocs() && !arasUtil.IsNullOrEmpty(allowBomInNonBomStructureValue))     // can never be true if UseNonBom3DCadDocs is not 'true'
                    {
                        bool.TryParse(allowBomInNonBomStructureValue, out allowBomInNonBomStructure);
                    }
                    sessionData.SetValue("AllowBomInNonBomStructure", allowBomInNonBomStructure.ToString().ToLower());

                    bool bomInNonBomAllowUpdateOfBom = false;
                    string bomInNonBomAllowUpdateOfBomValue = GetConfigValue("BomInNonBomAllowUpdateOfBom");
                    if (IsUseNonBom3DCadDocs() && !arasUtil.IsNullOrEmpty(bomInNonBomAllowUpdateOfBomValue))     // can never be true if UseNonBom3DCadDocs is not 'true'
                    {
                        bool.TryParse(bomInNonBomAllowUpdateOfBomValue, out bomInNonBomAllowUpdateOfBom);
                    }
                    sessionData.SetValue("BomInNonBomAllowUpdateOfBom", bomInNonBomAllowUpdateOfBom.ToString().ToLower());

                    // When on, IsBomStructureClass also counts the CAD structure main class as a
                    // BOM structure class.
                    InitBoolSetting("UseCadStructureVariantExpand", false);

                    InitSetting("ConfigurationExpressionAttribute", "ts_configuration_expression");

                    InitSetting("EffectivityXmlAttrName", "effectivity");

                    // The four getters for these settings turn an empty value into "-".
                    InitSetting("SetConfigAtInstanceRelation", "SetConfig_InstRel");
                    InitSetting("SetConfigAtReferenceRelation", "SetConfig_RefRel");
                    InitSetting("RemoveConfigAtInstanceRelation", "RemoveConfig_InstRel");
                    InitSetting("RemoveConfigAtReferenceRelation", "RemoveConfig_RefRel");

                    InitBoolSetting("ShowNewestVersionLockedBy", false);

                    InitBoolSetting("SuppressLockRelationWarning", false);

                    // instance attributes
                    InitSetting(GetBomInstTrafoAttrKey(), "pwb_transformation_matrix");
                    // Keys and defaults both come from the Values table. For example, in a generic
                    // session GetBomInstNameAttrKey() is "BomInstNameAttribute" and its default is
                    // "pwb_cad_instance_name".
                    InitSetting(GetBomInstNameAttrKey(), GetBomInstNameAttrVal());
                    InitSetting(GetBomInstDescriptionAttrKey(), GetBomInstDescriptionAttrVal());
                    InitSetting(GetBomInstActivateBomAttrKey(), GetBomInstActivateBomAttrVal());

                    InitSetting(GetDocStructTrafoAttrKey(), "pwb_transformation_matrix");
                    InitSetting(GetDocStructInstanceNameAttrKey(), GetDocStructInstanceNameAttrVal());
                    InitSetting(GetDocStructInstanceDescriptionAttrKey(), GetDocStructInstanceDescriptionAttrVal());

                    InitSetting(GetCadInstTrafoAttrKey(), "transformation_matrix");
                    InitSetting(GetCadInstNameAttrKey(), "name");
                    InitSetting(GetCadInstDescriptionAttrKey(), "description");
                    InitSetting(GetCadInstActivateBomAttrKey(), GetCadInstActivateBomAttrVal());

                    // Pipe-separated names that GetMultiLineAttrNames reads lazily for
                    // IsMultiLineAttr.
                    InitSetting(MultiLineAttrNamesKey, "description");

                    // Either branch stores the configured value when one exists, and an empty
                    // string otherwise.
                    string inst2DProdRelIdAttrKey = "Inst2DProdRelIdAttr";
                    string inst2DProdRelIdAttr = GetConfigValue(inst2DProdRelIdAttrKey);
                    if (!arasUtil.IsNullOrEmpty(inst2DProdRelIdAttr))
                    {
                        InitSetting(inst2DProdRelIdAttrKey, inst2DProdRelIdAttr);
                    }
                    else
                    {
                        InitSetting(inst2DProdRelIdAttrKey, "");
                    }

                    // standard part / family settings
                    InitSetting("CadStandardPartAttribute", "CadStandardPartAttributeName", "is_standard");
                    // The three-argument InitSetting reads the configuration under a different
                    // name from the session key. Here the setting "PartStandardPartAttributeName"
                    // fills the session key "PartStandardPartAttribute".
                    InitSetting("PartStandardPartAttribute", "PartStandardPartAttributeName", "classification");
                    InitSetting("CadFamilyPartAttribute", "CadFamilyPartAttributeName", "classification");
                    InitSetting("CadStandardPartAttributeValue", "CadStandardPartAttributeValue", "1");
                    InitSetting("PartStandardPartAttributeValue", "PartStandardPartAttributeValue", "Standard");
                    InitSetting("CadFamilyPartAttributeValue", "CadFamilyPartAttributeValue", "Mechanical/Partfamily");

                    // A missing or empty value means false. When true, the checks at the end of
                    // Init require the 2D attribute name written below.
                    string use2DCatProduct = GetConfigValue(Use2DCatProductKey);
                    if (arasUtil.IsNullOrEmpty(use2DCatProduct))
                    {
                        use2DCatProduct = "false";
                    }
                    sessionData.SetValue(Use2DCatProductKey, use2DCatProduct);
                    InitSetting(CatPrd2DAttributeKey, "");
                    InitSetting(CatPrd2DAttributeTrueValueKey, "1");

                    // Stored as "attribute|value". GetTemplateAttribute splits it and throws
                    // unless there are exactly two parts, so the default gives ("is_template",
                    // "1").
                    InitSetting("TemplateAttribute", "is_template|1");

                    InitBoolSetting("UseConfigPartNumberAttrForGetConfigStruc", false);

                    // The session key comes from the Values table ("cadPartNumberAttribute" in a
                    // generic session), while the configuration is read under "PartNumberAttr".
                    InitSetting(GetPartNumberAttributeKey(), "PartNumberAttr", "item_number");

                    InitSetting("PdmBomInstanceClass", "BOM Instance");
                    InitSetting("PdmCadInstanceClass", "CAD Instance");
                    InitSetting("InstanceConfigItemAttribute", "pwb_instance_config_item");

                    // The part class name compared by IsPartType, IsPartClass and the mapping
                    // loops. It also decides the combining order of standard mappings below.
                    InitSetting("PdmPartClass", "Part");
                    InitSetting("DefaultPdmPartClass", "/Part/Assembly");

                    InitSetting("BomQuantityAttr", "quantity");
                    InitSetting("UpdateQuantityMethod", "");

                    InitSetting(GetFilePartNumberAttrKey(), "CadDocNumberAttr", "item_number");

                    InitSetting("PwbPartToCadDocRelation", "Part CAD");
                    InitSetting("PwbFamilyRelation", "/CAD Structure/Family");
                    InitSetting("PwbPartToCadDocInstanceRelation", "Part CAD Instance");

                    InitSetting(GetDesignTableFileDocNumberAttrKey(), "DocNumberAttr", "item_number");

                    InitSetting("AuthoringToolVersionAttr", "authoring_tool_version");

                    InitSetting("ExecuteResultClassAttribute", "itname");

                    // CAD item types
                    string cadTypeName = "CAD";
                    // The CAD item type name is stored under the key from GetFileTypeAttr
                    // ("CadFileType" or "CatiaFileType") and read back by GetFileTypeAttrValue.
                    // The class paths below are built from the same default name.
                    InitSetting(GetFileTypeAttr(), cadTypeName);

                    // Only GetPdmSessionInfo callers without a server API read this. It reads the
                    // length of the CAD part-number property named by the entry written just
                    // above.
                    if (calledByGetPdmSessionInfo && serverApi == null)
                    {
                        PdmTypeInfo itemLoader = GetItemLoader();
                        string propertyLength = null;
                        itemLoader.GetPropertyLength(sessionInnovator, cadTypeName, sessionData.Entries[GetFilePartNumberAttrKey()], out propertyLength);
                        InitSetting("FilePartNumberAttrLength", propertyLength);
                    }

                    // Class paths such as "/CAD/Mechanical/Part". GetExtensionByClass matches
                    // class paths against their endings, while the Is*Type checks compare them
                    // exactly.
                    InitSetting("CATPartType", "/" + cadTypeName + "/Mechanical/Part");
                    InitSetting("CATProductType", "/" + cadTypeName + "/Mechanical/Assembly");
                    InitSetting("CATDrawingType", "/" + cadTypeName + "/Mechanical/Drawing");
                    InitSetting("CATCgrType", "/" + cadTypeName + "/Mechanical/cgr");
                    InitSetting("CATV4ModelType", "/" + cadTypeName + "/Mechanical/CatiaV4Model");
                    InitSetting("CMIArchiveType", "/" + cadTypeName + "/Mechanical/Archive");
                    InitSetting("FamilyTemplate", "/" + cadTypeName + "/Mechanical/Partfamily");

                    // Five optional generic shape types, each with its own extension.
                    // GetExtensionByClass skips a type that is empty.
                    InitSetting("GenericShapeType1", "");
                    InitSetting("GenericShapeExtension1", "");
                    InitSetting("GenericShapeType2", "");
                    InitSetting("GenericShapeExtension2", "");
                    InitSetting("GenericShapeType3", "");
                    InitSetting("GenericShapeExtension3", "");
                    InitSetting("GenericShapeType4", "");
                    InitSetting("GenericShapeExtension4", "");
                    InitSetting("GenericShapeType5", "");
                    InitSetting("GenericShapeExtension5", "");

                    // GetDesignTableMainClass and GetDesignTableSubClass split this path on "/".
                    // IsDesignTableType does a substring test against it.
                    InitSetting("CATDesignTableType", "/Document/Specification");
                    InitSetting("CATDesignTableFileRelType", "Document File");

                    InitSetting("CatalogType", "/" + cadTypeName + "/Mechanical/catalog");
                    InitSetting("UseFloatingCatalogContent", "false");
                    InitSetting("CatalogPartIdentifier", "PWB_PART");
                    InitSetting("CatalogCadIdentifier", "PWB_CAD");

                    InitSetting("CATProcessType", "/" + cadTypeName + "/Mechanical/CATProcess");

                    InitSetting("NativeFileAttribute", "native_file");
                    InitSetting("ViewableFileAttribute", "viewable_file");
                    InitSetting("ViewFileAttribute", "view_file");

                    InitSetting("CadFilesRelation", "CADFiles");

                    InitBoolSetting(IndependentNativeFileNameKey(), false);

                    // part item types
                    string partTypeName = "Part";
                    InitSetting("PartType", partTypeName);
                    string componentClassification = "Component";
                    InitSetting("ComponentClassification", componentClassification);
                    string assemblyClassification = "Assembly";
                    InitSetting("AssemblyClassification", assemblyClassification);
                    // These compose to "/Part/Component" and "/Part/Assembly" unless the
                    // classification settings above are configured.
                    InitSetting("ComponentPartType", "/" + partTypeName + "/" + componentClassification);
                    InitSetting("AssemblyPartType", "/" + partTypeName + "/" + assemblyClassification);

                    // GetInstanceNameAttrKey returns "ArchiveRootPartNumber" and
                    // GetFileNameAttrKey returns "ArchiveContentFileName". The archive check at
                    // the end of Init reads the second.
                    InitSetting(GetInstanceNameAttrKey(), "item_number");
                    InitSetting(GetFileNameAttrKey(), "external_id");

                    InitSetting("CreateThumbnailsFromTypes", ".CATPart|.CATDrawing");

                    InitSetting("PwbCadDocToFileRelation", "-");

                    InitSetting("CATProductCheckInOutFormat", "-");
                    InitSetting("CATPartCheckInOutFormat", "-");
                    InitSetting("CATDrawingCheckInOutFormat", "-");
                    InitSetting("CMIArchiveCheckInOutFormat", "-");
                    InitSetting("CATCgrCheckInOutFormat", "-");
                    InitSetting("CATDesignTableCheckInOutFormat", "-");
                    InitSetting("GenericShapeCheckInOutFormat1", "-");
                    InitSetting("GenericShapeCheckInOutFormat2", "-");
                    InitSetting("GenericShapeCheckInOutFormat3", "-");
                    InitSetting("GenericShapeCheckInOutFormat4", "-");
                    InitSetting("GenericShapeCheckInOutFormat5", "-");

                    InitSetting("CreateNewVersionPwbInfoAttribute", "PwbCreateNewVersion");
                    InitSetting("CreatedNewRevisionPwbInfoAttribute", "PwbCreatedNewRevision");

                    // The default is whatever the CAD part-number attribute resolved to above, so
                    // this line has to follow that setting.
                    InitSetting("CadLinkCheckQueryAttribute", GetFilePartNumberAttr());

                    InitSetting("GetMethodResultMethodAttribute", "Method");
                    InitSetting("GetMethodResultMethodItemBodyAttribute", "MethodItemBody");
                    InitSetting("GetMethodResultMethodAdditionalInfoAttribute", "AdditionalInformation");

                    InitSetting("NX_CreatePartMode", "false");

                    InitSetting("IsObjRefAttrTargetPwbInfoAttribute", "PwbIsObjRefAttrTarget");

                    InitSetting("OpenInArasClientUri", "");

                    traceScope.WriteMessage("after other settings");

                    // attribute mapping support

                    HashSet<string> standardAttrNames = new HashSet<string>();
                    // Merges standard mappings into entries keyed by CAD attribute name. A mapping
                    // whose config string ends with the part class goes after an existing entry;
                    // any other goes in front. Example: an existing "desc|PdmToCad|File" plus a
                    // new "desc||Part" gives "desc|PdmToCad|File,desc||Part". Neither is CadToPdm,
                    // so changingCount is 2 and Init throws unless the check is disabled.
                    for (int i = 0; i < sessionData.SessionState.StandardAttributes.Count; i++)
                    {
                        CatiaNameMapping mapping = sessionData.SessionState.StandardAttributes[i];
                        // Both reference-description names resolve to the key from the Values
                        // table, so their mappings share one entry.
                        string attrName = ResolveStandardAttrName(mapping.CatiaName);
                        standardAttrNames.Add(attrName);
                        if (sessionData.Entries.ContainsKey(attrName))
                        {
                            string combinedMapping = null;
                            if (mapping.ConfigString.EndsWith(GetPdmPartClass()))
                            {
                                combinedMapping = sessionData.Entries[attrName] + "," + mapping.ConfigString;
                            }
                            else
                            {
                                combinedMapping = mapping.ConfigString + "," + sessionData.Entries[attrName];
                            }

                            string[] mappingStrings = combinedMapping.Split(',');
                            int changingCount = 0;
                            foreach (string mappingString in mappingStrings)
                            {
                                // IsUpdatedAtCreate is true only for CadToPdm, so changingCount
                                // counts the other mappings, those through which PDM changes the
                                // CAD attribute. More than one of them for the same attribute is a
                                // configuration error.
                                if (!IsUpdatedAtCreate(mappingString))
                                {
                                    changingCount++;
                                }
                            }
                            if (changingCount > 1 && !IsDisableUniqueStdAttributeCheck())
                            {
                                throw new PwbArasCommon.PwbException("PdmSessionInfo.Init -> There are " + changingCount + " PDM standard attributes that change the '" + attrName + "' property", "");
                            }

                            sessionData.Entries[attrName] = combinedMapping;
                        }
                        else
                        {
                            sessionData.SetValue(attrName, mapping.ConfigString);
                        }
                    }
                    // The CAD attribute names are stored comma-joined under the key from
                    // GetStandardAttributeNames. GetConfigItemConfigAttrs walks this list back to
                    // each mapping entry.
                    if (standardAttrNames.Count > 0)
                    {
                        string[] names = new string[standardAttrNames.Count];
                        standardAttrNames.CopyTo(names);
                        sessionData.SetValue(GetStandardAttributeNames(), arasUtil.JoinWithSeparator(",", names));
                    }

                    // For inertia attributes only the first mapping per CAD name is kept, and
                    // later ones with the same name are dropped. The standard and user loops
                    // combine instead.
                    HashSet<string> inertiaAttrNames = new HashSet<string>();
                    for (int i = 0; i < sessionData.SessionState.InertiaAttributes.Count; i++)
                    {
                        CadMappingAttribute mapping = sessionData.SessionState.InertiaAttributes[i];
                        inertiaAttrNames.Add(mapping.CadName);

                        if (!sessionData.Entries.ContainsKey(mapping.CadName))
                        {
                            sessionData.SetValue(mapping.CadName, mapping.ConfigString);
                        }
                    }
                    if (inertiaAttrNames.Count > 0)
                    {
                        string[] names = new string[inertiaAttrNames.Count];
                        inertiaAttrNames.CopyTo(names);
                        sessionData.SetValue(GetInertiaAttributeNames(), arasUtil.JoinWithSeparator(",", names));
                    }

                    // User mappings use lists rather than sets, so names and labels stay paired by
                    // position and repeats are kept. A repeated Innovator name has its config
                    // strings comma-appended in order.
                    List<string> userAttrNames = new List<string>();
                    List<string> userAttrLabels = new List<string>();
                    for (int i = 0; i < sessionData.SessionState.UserAttributes.Count; i++)
                    {
                        CatiaLabelMapping mapping = sessionData.SessionState.UserAttributes[i];
                        userAttrNames.Add(mapping.InnovatorName);
                        userAttrLabels.Add(mapping.CatiaLabel);
                        if (sessionData.Entries.ContainsKey(mapping.InnovatorName))
                        {
                            string combinedMapping = sessionData.Entries[mapping.InnovatorName] + "," + mapping.ConfigString;
                            sessionData.Entries[mapping.InnovatorName] = combinedMapping;
                        }
                        else
                        {
                            sessionData.SetValue(mapping.InnovatorName, mapping.ConfigString);
                        }
                    }
                    if (userAttrNames.Count > 0)
                    {
                        sessionData.SetValue(GetUdpNamesAttribute(), arasUtil.JoinWithSeparator(",", userAttrNames.ToArray()));
                        sessionData.SetValue(GetUdpDisplayNamesAttribute(), arasUtil.JoinWithSeparator(",", userAttrLabels.ToArray()));
                    }

                    // Drawing attributes follow the inertia rule: the first mapping per CAD name
                    // wins.
                    HashSet<string> drawingAttrNames = new HashSet<string>();
                    for (int i = 0; i < sessionData.SessionState.DrawingAttributes.Count; i++)
                    {
                        DrawingAttribute mapping = sessionData.SessionState.DrawingAttributes[i];
                        drawingAttrNames.Add(mapping.CadName);

                        if (!sessionData.Entries.ContainsKey(mapping.CadName))
                        {
                            sessionData.SetValue(mapping.CadName, mapping.ConfigString);
                        }
                    }
                    if (drawingAttrNames.Count > 0)
                    {
                        string[] names = new string[drawingAttrNames.Count];
                        drawingAttrNames.CopyTo(names);
                        sessionData.SetValue("CadDrawingAttributes", arasUtil.JoinWithSeparator(",", names));
                    }

                    // Only derived files with CreateDerived "1" are listed. GetDerivedFileNames
                    // and GetDerivedFileExtensions split this comma-joined value.
                    HashSet<string> derivedFiles = new HashSet<string>();
                    for (int i = 0; i < sessionData.SessionState.DerivedFiles.Count; i++)
                    {
                        DerivedFile derivedFile = sessionData.SessionState.DerivedFiles[i];
                        if (derivedFile.CreateDerived == "1")
                        {
                            derivedFiles.Add(derivedFile.ConfigString);
                        }
                    }
                    if (derivedFiles.Count > 0)
                    {
                        string[] names = new string[derivedFiles.Count];
                        derivedFiles.CopyTo(names);
                        sessionData.SetValue("DerivedFiles", arasUtil.JoinWithSeparator(",", names));
                    }

                    traceScope.WriteMessage("after attribute mapping settings");

                    // sync/validate/cad cache meta data

                    InitSetting("CadCacheFileItemProperty", "");

                    // custom methods for defined actions

                    InitSetting("CustomMethod_PostProcUpdateInfo", "");

                    InitSetting(CheckPostProcUpdateKey(), "");

                    InitSetting("CustomMethod_PostProcUpdate", "");

                    InitSetting(GetSyncCadToBomKey(), "");

                    InitSetting("CustomMethod_GetStandardPart", "");

                    InitSetting("CustomMethod_CheckCatiaEnvironment", "");

                    InitSetting("CustomMethod_PreProcRelInstCreAttrs", "");
                    InitSetting("CustomMethod_PreProcBomInstAttrs", "");

                    InitSetting(TypeInfoPropertyKey(), "");

                    InitSetting(TypeInfoPropertySelectAttrsKey(), "");

                    InitBoolSetting(NxUseLegacyMatrixTrafosKey(), false);

                    InitBoolSetting(GetFileOfCadDocExceptionKey(), getFileOfCadDocExceptionDefault);

                    // custom method for defined actions (server configuration)

                    InitSetting(ProcessReplaceInstanceKey(), "");

                    InitSetting(MultiLevelExpandKey(), "");

                    InitSetting(FilteredModelsForPartsKey(), "");

                    InitSetting(GetPreProcessCadStructureKey(), "");

                    InitBoolSetting("PreProcessCadStructureBeforeUpdate", false);

                    InitSetting(GetValidateStructureChangesKey(), "");

                    // GetCustomItemInfo reads this key from the configuration, not from Entries. A
                    // missing or empty value selects the built-in item-info path.
                    InitSetting(GetCustomItemInfoKey(), "");

                    // LDM-580
                    // check promote attributes
                    InitSetting("PromoteSourceStates", "Preliminary|In Review");
                    // ReadPromoteStates pairs these by position: Preliminary goes to In Review,
                    // and In Review goes to Released. The Part and CAD variants default to empty,
                    // which gives empty maps.
                    InitSetting("PromoteTargetStates", "In Review|Released");

                    InitSetting("PromotePartSourceStates", "");
                    InitSetting("PromotePartTargetStates", "");

                    InitSetting("PromoteCADSourceStates", "");
                    InitSetting("PromoteCADTargetStates", "");

                    // Stored only here; no getter for it exists in this class.
                    InitSetting("DuplicateDeleteAction", "Delete");

                    InitBoolSetting("UseServerMethodsForAutoname", true);

                    // Init only logs this setting and does not interpret it. The logging is
                    // skipped when the current function is "PwbServerApi".
                    string autonameDlgAttrValueKey = "CustomizationBasedAutonameDlgAttrValue";
                    InitSetting(autonameDlgAttrValueKey, "");
                    string autonameDlgAttrValue = "";
                    if (sessionData.Entries.ContainsKey(autonameDlgAttrValueKey))
                    {
                        if (!currentFunctionName.Equals("PwbServerApi"))
                        {
                            tempFileWriter.WriteLine("PdmSessionInfo.Init -> server setting '" + autonameDlgAttrValueKey + "' is set", true);
                        }
                        autonameDlgAttrValue = sessionData.Entries[autonameDlgAttrValueKey];
                    }
                    if (!currentFunctionName.Equals("PwbServerApi"))
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.Init -> server setting '" + autonameDlgAttrValueKey + "' has value '" + autonameDlgAttrValue + "'", true);
                    }

                    InitSetting("CustomCorrespondingPartActionForDuplicate", "");

                    InitBoolSetting("PreventOverwritingFilesOfOtherUsers", false);
                    InitBoolSetting("ModifyConfigItems", false);
                    InitSetting(ReturnAttributeItemsOfTypeKey, "");

                    InitBoolSetting("EditBomConfigItems", false);

                    InitSetting("MaxNumberOfNodesPerRequest", "0");

                    InitSetting("ArasWindowTitleSubString", "Aras Innovator");

                    InitBoolSetting("DeleteNotLoadedInstances", false);
                    InitBoolSetting("AlwaysQueryRelInCtr", false);
                    InitBoolSetting("NeverQueryRelInCtr", false);

                    InitBoolSetting("OnlyUpdateChangedAttributes", false);
                }

                // This block runs for cached sessions too, so every GetPdmSessionInfo call
                // re-reads the part revisions. Example: a revision property "A B C" is stored as
                // "A|B|C".
                if (calledByGetPdmSessionInfo)
                {
                    tempFileWriter.WriteLine("'_CalledByGetPdmSessionInfo' is true", true);

                    InitSetting("PartRevisionItemName", "Default");
                    string partRevisionItemName = sessionData.Entries["PartRevisionItemName"];
                    string partRevisions = GetPartRevisionsString(partRevisionItemName);
                    partRevisions = partRevisions.Replace(" ", "|");
                    tempFileWriter.WriteLine("PartRevisions:'" + partRevisions + "'", true);
                    InitSetting("PartRevisions", partRevisions);
                }

                if (!currentFunctionName.Equals("PwbServerApi"))
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.Init -> _CurrentFunctionName:'" + currentFunctionName + "'", true);
                }
                // Default permission items are loaded only when the current function name is
                // exactly "revise". Other calls leave both fields null.
                if (currentFunctionName.Equals("revise"))  // -------------------- revise? --------------------
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.Init -> called by 'Revise'", true);

                    cadDefaultPermissionItem = GetDefaultPermissionItemForItemType("CAD");

                    if (cadDefaultPermissionItem != null)
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.Init -> _CadDefaultPermissionItem:'" + cadDefaultPermissionItem.node.OuterXml + "'", true);
                    }

                    partDefaultPermissionItem = GetDefaultPermissionItemForItemType("Part");

                    if (partDefaultPermissionItem != null)
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.Init -> _PartDefaultPermissionItem:'" + partDefaultPermissionItem.node.OuterXml + "'", true);
                    }
                }

                // Consistency checks run only on freshly built sessions, and each violation throws
                // a PwbException naming the setting. The CAD type may not be listed in
                // IgnoreClassificationForTypes.
                if (!sessionData.FromCache)
                {
                    // Check invalid setting combinations

                    if (IgnoreClassificationForType(GetFileTypeAttrValue()))
                    {
                        throw new PwbArasCommon.PwbException("Configuration error: 'IgnoreClassificationForTypes' must not contain '" + GetFileTypeAttrValue() + "' !", "");
                    }
                    // In BOM part-structure mode the part class may not be listed either, and
                    // duplicate supersede is refused.
                    if (IsUseBomPartStructure())   // always false, if 'UseBomPartStructure' is not set to 'true'
                    {
                        if (IgnoreClassificationForType(GetPdmPartClass()))
                        {
                            throw new PwbArasCommon.PwbException("Configuration error: If 'UseBomPartStructure' is 'true' then 'IgnoreClassificationForTypes' must not contain '" + GetPdmPartClass() + "' !", "");
                        }
                        if (IsEnableDuplicateSupersede())
                        {
                            throw new PwbArasCommon.PwbException("Configuration error: If 'UseBomPartStructure' is 'true' then 'EnableDuplicateSupersede' must not be 'true',  because that functionality is only available in the CAD structure mode.", "");
                        }
                    }

                    // IsUseNonBomCadDocs reads the Use2DCatProduct flag, so turning it on requires
                    // the 2D attribute name setting to be non-empty.
                    if (IsUseNonBomCadDocs() && arasUtil.IsNullOrEmpty(GetDocumentSupersedeAttr()))
                    {
                        throw new PwbArasCommon.PwbException("Configuration error: If '" + Use2DCatProductKey + "' is set to 'true' then '" + CatPrd2DAttributeKey + "' has to be set !", "");
                    }

                    // With archives on, no standard or user mapping on the CAD type may write the
                    // archive content file-name attribute from CAD. That covers both CadToPdm and
                    // bidirectional (empty direction) mappings; a PdmToCad mapping of it passes.
                    if (IsUseArchives())
                    {
                        string archiveContentAttr = GetArchiveContentFileNameAttr();

                        foreach (CatiaNameMapping mapping in sessionData.SessionState.StandardAttributes)
                        {
                            bool isCadToPdm = TranslateMappingDirection(GetAttrUpdateDirectionFromValue(mapping.ConfigString)) == MappingDirection.CadToPdm;
                            bool isBidirectional = TranslateMappingDirection(GetAttrUpdateDirectionFromValue(mapping.ConfigString)) == MappingDirection.Empty;

                            if ((mapping.InnovatorName == archiveContentAttr) &&
                                (isCadToPdm || isBidirectional) &&
                                mapping.RelationType == GetFileTypeAttrValue())
                            {
                                throw new PwbArasCommon.PwbException("Configuration error: The standard attribute '" + mapping.CatiaName + "' is mapped to '" + mapping.InnovatorName + "', this will break the 'Archive' functionality. Please contact your administrator!", "");
                            }
                        }

                        foreach (CatiaLabelMapping mapping in sessionData.SessionState.UserAttributes)
                        {
                            bool isCadToPdm = TranslateMappingDirection(GetAttrUpdateDirectionFromValue(mapping.ConfigString)) == MappingDirection.CadToPdm;
                            bool isBidirectional = TranslateMappingDirection(GetAttrUpdateDirectionFromValue(mapping.ConfigString)) == MappingDirection.Empty;
                            if ((mapping.InnovatorName == archiveContentAttr) &&
                                (isCadToPdm || isBidirectional) &&
                                mapping.RelationType == GetFileTypeAttrValue())
                            {
                                throw new PwbArasCommon.PwbException("Configuration error: The user attribute '" + mapping.CatiaLabel + "' is mapped to '" + mapping.InnovatorName + "', this will break the 'Archive' functionality. Please contact your administrator!", "");
                            }
                        }
                    }
                }
            }
        }


        private static string CadClientKey()
        {
            return "cadClient";
        }

        /// <summary>
        /// Goes through SetSessionConfig, so an existing value, such as one in a cached session, is
        /// overwritten and the change is logged.
        /// </summary>
        public void SetCadClient(string cadClient)
        {
            SetSessionConfig(CadClientKey(), cadClient);
        }

        public string GetCadClient()
        {
            if (!sessionData.Entries.ContainsKey(CadClientKey()))
            {
                return null;
            }
            return sessionData.Entries[CadClientKey()];
        }

        // returns the ExternalOwnerAttrValue identifying the session's PDM vendor
        // (only works with internally supported variables)
        public string GetExternalOwnerForCadClient(string cadClient = null)
        {
            // An empty argument falls back to the stored client. Any other name, or no stored
            // client, logs and yields "-".
            if (string.IsNullOrEmpty(cadClient))
            {
                cadClient = GetCadClient();
            }
            switch (cadClient)
            {
                case CatiaClientName:
                    return CatiaExternalOwner;
                case NxClientName:
                    return NxExternalOwner;
                case CreoClientName:
                    return CreoExternalOwner;
                default:
                    tempFileWriter.WriteLine("PdmSessionInfo.GetExternalOwnerFromCadClient -> no CAD client information, returning '-'.", true);
                    return "-";
            }
        }

        // returns the Authoring Tool identifying the session's PDM vendor
        // (only works with internally supported variables)
        private string GetAuthoringToolForCadClient(string cadClient = null)
        {
            // Same fallback rule as GetExternalOwnerForCadClient; the three recognised names map
            // to themselves.
            if (string.IsNullOrEmpty(cadClient))
            {
                cadClient = GetCadClient();
            }
            switch (cadClient)
            {
                case CatiaClientName:
                    return CatiaClientName;
                case NxClientName:
                    return NxClientName;
                case CreoClientName:
                    return CreoClientName;
                default:
                    tempFileWriter.WriteLine("PdmSessionInfo.GetAuthoringToolFromCadClient -> no CAD client information, returning '-'.", true);
                    return "-";
            }
        }

        public string GetConfigurationItemNameKey()
        {
            return "PwbConfigurationItemName";
        }

        public string GetNxConfigurationItemNameKey()
        {
            return "PwbConfigurationItemNXName";
        }

        public string GetCreoConfigurationItemNameKey()
        {
            return "PwbConfigurationItemCreoName";
        }

        /// <summary>
        /// Names the Innovator variable that holds the configuration item name. That is the NX or
        /// Creo key for those external owners, and "PwbConfigurationItemName" otherwise.
        /// </summary>
        public string GetConfigurationItemNameAttrForCad()
        {
            if (NxExternalOwner.Equals(GetExternalOwnerAttrValue()))
            {
                return GetNxConfigurationItemNameKey();
            }
            if (CreoExternalOwner.Equals(GetExternalOwnerAttrValue()))
            {
                tempFileWriter.WriteLine("PdmSessionInfo.PwbConfigurationVarNameStr -> is Creo", true);
                return GetCreoConfigurationItemNameKey();
            }
            return GetConfigurationItemNameKey();
        }

        private string ClaimedIsNewGenAttrKey()
        {
            return "ClaimedIsNewGenAttr";
        }

        /// <summary>
        /// Returns an empty string outside CreoClientName sessions, where Init does not write this
        /// key.
        /// </summary>
        public string GetPartFamilyInstanceNameAttr()
        {
            if (sessionData.Entries.ContainsKey(PartFamilyInstanceNameAttrKey))
            {
                return sessionData.Entries[PartFamilyInstanceNameAttrKey];
            }
            return string.Empty;
        }

        public string GetPartFamilyInstanceRel()
        {
            if (sessionData.Entries.ContainsKey(PartFamilyInstanceRelKey))
            {
                return sessionData.Entries[PartFamilyInstanceRelKey];
            }
            return string.Empty;
        }

        /// <summary>
        /// Tests the external owner stored at construction, not the client name. A session whose
        /// owner is "-" is not NX.
        /// </summary>
        public bool IsNxClient()
        {
            return sessionData.Entries["ExternalOwnerAttrValue"].Equals(NxExternalOwner);
        }

        public string GetClaimedIsNewGenAttr()
        {
            return sessionData.Entries[ClaimedIsNewGenAttrKey()];
        }

        /// <summary>
        /// Claiming as a new generation needs a session outside BOM part-structure mode and a
        /// configured ClaimedIsNewGenAttr. GetItemConfigInfo and GetDefaultItemAttributes both
        /// depend on it.
        /// </summary>
        public bool IsClaimAsNewGenerationEnabled()
        {
            if (IsUseBomPartStructure())
            {
                return false;
            }
            if (string.IsNullOrEmpty(GetClaimedIsNewGenAttr()))
            {
                return false;
            }
            return true;
        }

        private string PositionIndexAttrKey()
        {
            return "PositionIndexAttr";
        }

        public string GetPositionIndexAttr()
        {
            return sessionData.Entries[PositionIndexAttrKey()];
        }

        private string ChildPosIndexInfoXmlTagKey()
        {
            return "ChildPosIndexInfoXmlTag";
        }

        public string GetChildPosIndexInfoXmlTag()
        {
            return sessionData.Entries[ChildPosIndexInfoXmlTagKey()];
        }

        private string PwbDataVersionAttrKey()
        {
            return "PwbDataVersionAttr";
        }

        public string GetPwbDataVersionAttr()
        {
            return sessionData.Entries[PwbDataVersionAttrKey()];
        }

        private string IndependentNativeFileNameKey()
        {
            return "IndependentNativeFileName";
        }

        public bool IsIndependentNativeFile()
        {
            string value = sessionData.Entries[IndependentNativeFileNameKey()];
            return arasUtil.ReadBoolFlag(value, false);
        }


        /// <summary>
        /// Splits the design table class path on "/" and drops empty parts. With the default
        /// "/Document/Specification", index 0 is "Document" and index 1 is "Specification"; any
        /// other index gives an empty string.
        /// </summary>
        private string GetDesignTableClassPart(int index)
        {
            string[] classParts = sessionData.Entries["CATDesignTableType"].Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            if (index >= 0 && index < classParts.Length)
            {
                return classParts[index];
            }

            return string.Empty;
        }


        public void SetServerApi(PwbServerApi serverApi)
        {
            this.serverApi = serverApi;
        }

        public void SetCurrentFunctionName(string currentFunctionName)
        {
            this.currentFunctionName = currentFunctionName;
        }

        public string GetCurrentFunctionName()
        {
            return currentFunctionName;
        }

        /// <summary>
        /// Reads the info saved by the last RetrieveAndSaveFlexibleItemInfo call. itemInfo is left
        /// untouched when the ID is absent.
        /// </summary>
        public bool TryGetFlexibleItemInfo(string id, ref IDictionary<string, string> itemInfo)
        {
            if (flexibleItemInfo.ContainsKey(id))
            {
                itemInfo = flexibleItemInfo[id];
                return true;
            }
            return false;
        }


        public bool IsNonBomInBomMode()
        {
            return nonBomInBomMode;
        }

        public void SetNonBomInBomMode(bool value)
        {
            nonBomInBomMode = value;
        }

        public bool IsPermissionFlagTwo()
        {
            return permissionFlagTwo;
        }

        public void SetPermissionFlagTwo(bool value)
        {
            permissionFlagTwo = value;
        }


        public Dictionary<string, string> GetPdmAttrsToReturn()
        {
            return pdmAttrsToReturn;
        }

        public string GetInstanceNameAttrKey()
        {
            return ArchiveRootPartNumberKey;
        }

        public string GetFileNameAttrKey()
        {
            return ArchiveContentFileNameKey;
        }

        public void SetSourceSessionKey(string value)
        {
            sourceSessionKey = value;
        }

        public string GetSourceSessionKey()
        {
            return sourceSessionKey;
        }

        /// <summary>
        /// Each key is stored mapped to itself, so the inner dictionary acts as a set. Keys already
        /// present are left alone, and the named dictionary is created on first use.
        /// </summary>
        public void AddConfigurationDictionaryEntry(string dictionaryName, string firstKey, string secondKey)
        {
            IDictionary<string, string> dictionary = null;
            if (GetConfigurationDictionaries().ContainsKey(dictionaryName))
            {
                dictionary = GetConfigurationDictionaries()[dictionaryName];
            }
            else
            {
                dictionary = new Dictionary<string, string>();
                GetConfigurationDictionaries().Add(dictionaryName, dictionary);
            }
            if (!dictionary.ContainsKey(firstKey))
            {
                dictionary.Add(firstKey, firstKey);
            }
            if (!dictionary.ContainsKey(secondKey))
            {
                dictionary.Add(secondKey, secondKey);
            }
        }

        public IDictionary<string, IDictionary<string, string>> GetConfigurationDictionaries()
        {
            if (configurationDictionaries == null)
            {
                configurationDictionaries = new Dictionary<string, IDictionary<string, string>>();
            }
            return configurationDictionaries;
        }

        public Dictionary<string, string> GetServerApiInputs()
        {
            return serverApiInputs;
        }

        public bool IsNonBomDerivedMode()
        {
            return nonBomDerivedMode;
        }


        /// <summary>
        /// Returns the Innovator connection passed to the constructor.
        /// </summary>
        public Innovator GetEnvironmentAttributeValues()
        {
            return innovator;
        }
        public ArasUtil GetArasUtil()
        {
            return arasUtil;
        }


        public string GetServerApiName()
        {
            return serverApiName;
        }


        public void SetServerApiName(string value)
        {
            serverApiName = value;
        }

        /// <summary>
        /// Read once per instance. Only a non-empty TimeTraceOn that ReadBoolFlag accepts as true
        /// turns tracing on. The key is read with the indexer, and Init writes it for fresh
        /// sessions.
        /// </summary>
        public bool IsTraceEnabled()
        {
            if (!traceEnabledRead)
            {
                string value = GetSessionValues()[TimeTraceOnKey];

                if (!arasUtil.IsNullOrEmpty(value) && arasUtil.ReadBoolFlag(value, false))
                {
                    traceEnabled = true;
                }

                traceEnabledRead = true;
            }

            return traceEnabled;
        }

        /// <summary>
        /// Pushes a frame even when no start line is written. With a positive minimum duration (1.0
        /// s by default) the start line is skipped and only slow notifications appear later. With a
        /// minimum of 0 or less, every start is logged and recorded.
        /// </summary>
        public void BeginTrace(string functionName)
        {

            if (!IsTraceEnabled())
            {
                return;
            }

            if (traceRecords == null)
            {
                traceRecords = new List<TraceRecord>();
            }


            TraceFrame frame = new TraceFrame();
            frame.SubFunctionName = functionName;
            frame.NotifyName = "start";
            frame.FunctionStartTime = System.DateTime.Now;
            frame.NotifyTime = System.DateTime.Now;

            traceFrames.Push(frame);


            if (GetTraceMinDuration() > 0)
            {
                return;
            }

            tempFileWriter.WriteLine("TIME " + traceFrames.Peek().NotifyTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + traceFrames.Count.ToString() + "/" + traceFrames.Peek().SubFunctionName + "(" + traceFrames.Peek().NotifyName + ")", true);
            traceRecords.Add(new TraceRecord(traceFrames.Count, functionName + "(start)", "(start)",
                                         "00:00:00", "00:00:00", traceFrames.Peek().NotifyTime.ToString("HH:mm:ss.fff")));
        }

        /// <summary>
        /// Logs the "end" notification for the top frame, then pops the frame. With onlyIfSlow
        /// true, the end line appears only when the whole function took at least the minimum
        /// duration.
        /// </summary>
        public void EndTrace(bool onlyIfSlow)
        {

            if (!IsTraceEnabled())
            {
                return;
            }

            WriteTraceNotification("end", onlyIfSlow);
            traceFrames.Pop();

        }

        /// <summary>
        /// Marks a named step inside the current traced function. The slow-only rule always applies
        /// here.
        /// </summary>
        public void StartTraceCall(string notifyName)
        {

            if (!IsTraceEnabled())
            {
                return;
            }

            WriteTraceNotification(notifyName);
        }


        /// <summary>
        /// Moves the current notification to previous, then measures the interval since the
        /// previous notification and the total since the function start. Example with a 1.0 s
        /// minimum: start at t=0, step at t=0.8 s, end at t=1.5 s. The step (total 0.8 s) is
        /// dropped, and the end (interval 0.7 s, total 1.5 s) is written and recorded.
        /// </summary>
        private void WriteTraceNotification(string notifyName, bool onlyIfSlow = true)
        {

            traceFrames.Peek().PreviousNotifyName = traceFrames.Peek().NotifyName;
            traceFrames.Peek().NotifyName = notifyName;
            traceFrames.Peek().PreviousNotifyTime = traceFrames.Peek().NotifyTime;
            traceFrames.Peek().NotifyTime = System.DateTime.Now;

            TimeSpan totalDuration = traceFrames.Peek().NotifyTime - traceFrames.Peek().FunctionStartTime;
            TimeSpan intervalDuration = traceFrames.Peek().NotifyTime - traceFrames.Peek().PreviousNotifyTime;

            // A bitwise & on two bools evaluates both sides. A notification is skipped only when
            // it is fast and onlyIfSlow is set.
            if (totalDuration.TotalSeconds < GetTraceMinDuration() & onlyIfSlow)
            {
                return;
            }

            string sfun = traceFrames.Peek().SubFunctionName + "( \"" + traceFrames.Peek().NotifyName + "\" )";
            StringBuilder sb = new StringBuilder("TIME ");
            sb.Append(traceFrames.Peek().NotifyTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            sb.Append(" " + traceFrames.Count.ToString());
            sb.Append("/" + sfun);
            sb.Append(": [" + traceFrames.Peek().PreviousNotifyName + "]");
            sb.Append(intervalDuration.ToString() + ", [start]" + totalDuration.ToString());

            tempFileWriter.WriteLine(sb.ToString(), true);
            traceRecords.Add(new TraceRecord(traceFrames.Count, sfun, traceFrames.Peek().PreviousNotifyName, intervalDuration.ToString(),
                                         totalDuration.ToString(), traceFrames.Peek().NotifyTime.ToString("HH:mm:ss.fff")));
        }


        public List<TraceRecord> GetTraceRecords()
        {
            return traceRecords;
        }

        /// <summary>
        /// Parsed once per instance. A missing or unparsable value falls back to 1.0 seconds.
        /// </summary>
        private double GetTraceMinDuration()
        {
            if (!traceMinDurationRead)
            {
                if (sessionData.Entries.ContainsKey(TimeTraceMinDurationKey))
                {
                    string value = sessionData.Entries[TimeTraceMinDurationKey];

                    double duration = 1;
                    if (double.TryParse(value, out duration))
                    {
                        traceMinDuration = duration;
                        traceMinDurationRead = true;
                        return traceMinDuration;
                    }
                }
                traceMinDuration = 1.0;
                traceMinDurationRead = true;
            }

            return traceMinDuration;
        }

        /// <summary>
        /// Parsed once per instance. An empty value keeps the initial 1, and an unparsable one is
        /// set back to 1 after TryParse has zeroed it. WriteLog compares message levels against
        /// this.
        /// </summary>
        public int GetTraceLevel()
        {
            if (!traceLevelRead)
            {
                string value = GetSessionValues()["TraceLevel"];
                if (!arasUtil.IsNullOrEmpty(value))
                {
                    if (!int.TryParse(value, out traceLevel))
                        traceLevel = 1;
                }

                traceLevelRead = true;
            }


            return traceLevel;
        }


        /// <summary>
        /// Maps each node to its current item and delegates. Unlike the List overload, it does not
        /// skip null entries.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string pdmAction, ICollection<PdmObject2> pdmObjects)
        {
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (ICollection<PdmObject>)", true);
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + pdmAction + "'", true);

            List<Item> items = new List<Item>();

            foreach (PdmObject2 pdmObject in pdmObjects)
            {
                items.Add(((PdmNodeBase)pdmObject).CurrentItem());
            }

            RetrieveAndSaveFlexibleItemInfo(pdmAction, items);
        }

        /// <summary>
        /// Skips null nodes, then delegates to the item-list overload.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string pdmAction, List<PdmObject2> pdmObjects)
        {
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (List<PdmObject>)", true);
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + pdmAction + "'", true);

            List<Item> items = new List<Item>();

            foreach (PdmObject2 pdmObject in pdmObjects)
            {
                if (pdmObject != null)
                {
                    items.Add(((PdmNodeBase)pdmObject).CurrentItem());
                }
            }

            RetrieveAndSaveFlexibleItemInfo(pdmAction, items);
        }


        // Innovator... -> PDM item config info
        private void RetrieveAndSaveFlexibleItemInfo(string pdmAction, List<Item> items)
        {
            // An empty item list returns early and leaves the saved info as it was. Otherwise the
            // items' type/ID string goes to GetFlexibleItemInfoForItems.
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (List<Item>)", true);
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + pdmAction + "'", true);


            if (items.Count == 0)
            {
                return;
            }

            PdmNodeUtil util = new PdmNodeUtil();
            var objsString = util.BuildTypeIdStringFromItems(items);

            GetFlexibleItemInfoForItems(pdmAction, objsString, ref flexibleItemInfo);
        }

        /// <summary>
        /// Wraps each "o" child of the element as a VersionedItemInfo and passes their type/ID
        /// string on. Unlike the list overloads, it has no early return for an empty set.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string pdmAction, XmlElement objectsElement)
        {
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (XmlElement)", true);
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + pdmAction + "'", true);

            List<VersionedItemInfo> versionedItems;
            ReadVersionedItems(objectsElement, out versionedItems);
            PdmNodeUtil util = new PdmNodeUtil();
            string objsString = util.BuildTypeIdStringFromItems(versionedItems);

            GetFlexibleItemInfoForItems(pdmAction, objsString, ref flexibleItemInfo);
        }

        /// <summary>
        /// Builds "type||id1|id2..." with repeated IDs removed, keeping the first occurrence.
        /// Example: ("CAD", [a, b, a]) gives "CAD||a|b". An empty ID list returns without touching
        /// the saved info.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string pdmAction, string itemType, List<string> ids)
        {
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (string, List<string>)", true);
            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + pdmAction + "'", true);

            if (ids.Count == 0)
            {
                return;
            }

            StringBuilder inputString = new StringBuilder(itemType + "||");

            int count = 0;

            HashSet<string> handledIds = new HashSet<string>();
            foreach (string id in ids)
            {
                if (!handledIds.Contains(id))
                {
                    handledIds.Add(id);
                    if (++count > 1)
                    {
                        inputString.Append("|");
                    }
                    inputString.Append(id);
                }
            }

            tempFileWriter.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo(string, List<string>) -> input string'" + inputString.ToString() + "'", true);

            GetFlexibleItemInfoForItems(pdmAction, inputString.ToString(), ref flexibleItemInfo);
        }


        // retrieves the flexible part of the item config info for the input items (default implementation or custom server method)
        // and saves it into the given dictionary
        private void GetFlexibleItemInfoForItems(string pdmAction, string inputObjsString, ref IDictionary<string, IDictionary<string, string>> resultInfo)
        {

            // On either path resultInfo is replaced by a freshly parsed dictionary rather than
            // merged, so info from earlier calls is dropped. Without a custom method, each queried
            // item is run through GetItemConfigInfo. With one, the method's
            // "CustomItemInfoObjConfigSettings" value is parsed with the same separators.
            using (TraceScope traceScope = new TraceScope("PdmSessionInfo.GetFlexibleItemInfoForItems", this, true))
            {
                // The server API inputs are serialized with the separators "@@@" and "@@". They
                // are logged, and on the custom path they are sent as RequestInputAttrs.
                string RequestInputAttrsStr = arasUtil.SerializeDictionary((IDictionary<string, string>)GetServerApiInputs(), "@@@", "@@", "", "");

                tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems ->  -> PdmAction:'" + pdmAction + "' -> InputObjsStr:'" + inputObjsString + "' RequestInputAttrsStr:'" + RequestInputAttrsStr + "'", true);

                traceScope.WriteMessage("After retrieving the input information");

                string customMethodName = GetCustomItemInfo();
                if (string.IsNullOrEmpty(customMethodName))
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> default implementation", true);

                    // to be used in the 'Information Summary' form
                    IDictionary<string, IDictionary<string, string>> itemInfos = new Dictionary<string, IDictionary<string, string>>();

                    ItemQueryService queryService = new ItemQueryService(innovator, this, tempFileWriter);
                    // Each item ID may appear only once in the query result, since Dictionary.Add
                    // rejects a repeated key.
                    foreach (Item item in queryService.QueryItemsFromString(inputObjsString))
                    {
                        Log("  -> '" + item.getType() + "' / '" + item.getID() + "'", 1);

                        // saving returnObj info
                        bool isEditAllowed;
                        bool isClaimAllowed;
                        bool claimAsNewGeneration;
                        bool createNewGenAtUpdate;
                        GetItemConfigInfo(item, out IDictionary<string, string> itemInfo, out isEditAllowed, out isClaimAllowed, out claimAsNewGeneration, out createNewGenAtUpdate);

                        itemInfos.Add(item.getID(), itemInfo);
                    }

                    traceScope.WriteMessage("After calling the hardcoded server method");

                    // The per-item dictionaries are serialized and parsed back with "|||", "||",
                    // "|" and "=", the format the custom method returns. Both paths therefore
                    // store the same shape.
                    string resultString = arasUtil.SerializeDictionary(itemInfos, "|||", "||", "|", "=");


                    tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> ResultObjConfigSettingsStr:'" + resultString + "'", true);

                    resultInfo = arasUtil.ParseDictionaryOfDictionaries(resultString, "|||", "||", "|", "=");

                }
                else
                {

                    // Any exception from the custom method is logged and swallowed. resultInfo
                    // then keeps its previous content, as it also does when the result lacks the
                    // settings key.
                    try
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> trying to call '" + customMethodName + "'", true);

                        // The custom method receives the action, the type/ID string and the
                        // serialized server API inputs under these three keys.
                        IDictionary<string, string> inputDict = new Dictionary<string, string>();
                        inputDict.Add("PdmAction", pdmAction);
                        inputDict.Add("CustomItemInfoInputObjs", inputObjsString);
                        inputDict.Add("RequestInputAttrs", RequestInputAttrsStr);

                        PdmNodeUtil util = new PdmNodeUtil();

                        Item resultItem = util.CallCustomServerMethodWithInputDict(innovator, this, GetTempFileWriter(), arasUtil, customMethodName, inputDict);

                        traceScope.WriteMessage("After calling the custom server method");

                        arasUtil.RequireItem(resultItem);

                        // to be used in the 'Information Summary' form
                        if (resultItem != null)
                        {
                            IDictionary<string, string> resultDict = arasUtil.DialogAttrsItemToDictionary(resultItem);

                            // now updating the items' flexible method info
                            string settingsKey = "CustomItemInfoObjConfigSettings";

                            if (resultDict.ContainsKey(settingsKey))
                            {
                                string resultString = resultDict[settingsKey];

                                tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> ResultObjConfigSettingsStr:'" + resultString + "'", true);

                                resultInfo = arasUtil.ParseDictionaryOfDictionaries(resultString, "|||", "||", "|", "=");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are not rethrown, so callers see the earlier flexible info
                        // rather than an error.
                        tempFileWriter.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> caught error while trying to call '" + customMethodName + "': '" + ex.Message + "'", true);
                        tempFileWriter.WriteLine(ex.StackTrace, true);

                    }
                }

                traceScope.WriteMessage("After processing the output");
            }
        }


        // Item -> PDM item config info
        public void GetItemConfigInfo(Item item, out IDictionary<string, string> itemInfo, out bool isEditAllowed, out bool isClaimAllowed, out bool claimAsNewGeneration, out bool createNewGenAtUpdate)
        {
            // Starts from the lock status (1 edit, 0 claim, anything else neither) and then only
            // removes rights, except that a released item that is not a relationship may be
            // claimed as a new generation. Standard-part and template-file items need the matching
            // admin role. Superseded items, non-BOM-in-BOM mode and items owned by another client
            // lose both rights, and CheckEnvironment runs last while a right remains.
            itemInfo = new Dictionary<string, string>();

            int lockStatus = item.getLockStatus();
            isEditAllowed = (lockStatus == LockedByUser);
            isClaimAllowed = (lockStatus == NotLocked);
            claimAsNewGeneration = false;

            if (IsStandardPart(item) && !IsUserStandardPartAdmin())
            {
                isEditAllowed = false;
                isClaimAllowed = false;
            }
            if (IsTemplateFile(item) && !IsUserTemplateFileAdmin())
            {
                isEditAllowed = false;
                isClaimAllowed = false;
            }
            var isReleased = false;
            // A relationship item has a source_id, so it never counts as released here. Example:
            // an unlocked, released CAD item with claim-as-new-generation enabled may be claimed
            // (as a new generation) but not edited.
            if (item.getProperty("is_released") == "1" && string.IsNullOrEmpty(item.getProperty("source_id")))
            {
                if (IsClaimAsNewGenerationEnabled())
                {
                    isClaimAllowed = true;
                    claimAsNewGeneration = true;
                }
                else
                {
                    isClaimAllowed = false;
                    claimAsNewGeneration = false;
                }

                isEditAllowed = false;
                isReleased = true;
            }
            if (IsSuperseded(item))
            {
                isEditAllowed = false;
                isClaimAllowed = false;
            }
            if (IsNonBomInBomMode())
            {
                isEditAllowed = false;
                isClaimAllowed = false;
            }
            // The owner check covers only items that are not relationships, parts or design
            // tables. Such an item whose external owner differs from the session's, for instance
            // "-" in an unknown-client session, loses both rights.
            if (string.IsNullOrEmpty(item.getProperty("source_id")) &&
                !IsPartType(item.getType()) &&
                !IsDesignTableType(item.getType()) &&
                GetExternalOwnerForCadClient((string)null) != item.getProperty(GetExternalOwnerAttrName()))
            {
                isEditAllowed = false;
                isClaimAllowed = false;
                claimAsNewGeneration = false;
            }
            if (isEditAllowed || isClaimAllowed)
            {
                CheckEnvironment(item, ref isEditAllowed, ref isClaimAllowed, ref claimAsNewGeneration);
            }

            itemInfo.Add("ItemNumber", item.getProperty("item_number", ""));
            itemInfo.Add("Type", item.getType());
            itemInfo.Add("Id", item.getID());

            // After the rights are settled, a released item reports ClaimAsNewGeneration true even
            // if it was cleared above. CreateNewGenAtUpdate is true for released items and for
            // unreleased ones whose "pwb_claimed_is_new_gen" is not "1"; for example, an
            // unreleased item with "1" gives false.
            var isNotReleased = !isReleased;
            if (!isNotReleased)
            {
                claimAsNewGeneration = true;
            }
            var claimedIsNewGen = item.getProperty("pwb_claimed_is_new_gen") == "1";
            createNewGenAtUpdate = !isNotReleased | !claimedIsNewGen;

            // Flags are stored lower-case, as "true" or "false", next to ItemNumber (empty when
            // missing), Type and Id.
            itemInfo.Add("IsEditAllowed", isEditAllowed.ToString().ToLower());
            itemInfo.Add("IsClaimAllowed", isClaimAllowed.ToString().ToLower());
            itemInfo.Add("ClaimAsNewGeneration", claimAsNewGeneration.ToString().ToLower());
            itemInfo.Add("CreateNewGenAtUpdate", createNewGenAtUpdate.ToString().ToLower());
        }

        private static void ReadVersionedItems(XmlElement objectsElement, out List<VersionedItemInfo> versionedItems)
        {
            // Each child named "o" that FindChildElements returns becomes one VersionedItemInfo,
            // which BuildTypeIdStringFromItems later turns into the type/ID input string.
            XmlUtils xmlUtils = new XmlUtils();
            IList<XmlElement> objectElements = xmlUtils.FindChildElements(objectsElement, "o");
            versionedItems = new List<VersionedItemInfo>();

            foreach (XmlElement objectElement in objectElements)
            {
                versionedItems.Add(new VersionedItemInfo(objectElement));
            }
        }


        // saves current Innovator default for template files (for template / family) 
        // into the given dictionary
        public void CheckForDefaultTemplateFileInfo(ItemQueryService queryService, string attrName, string docNumber, ref IDictionary<string, string> templateInfo)
        {
            // Recognises three attribute names, each tied to the part, product or drawing class;
            // any other name is logged and adds nothing. The query filters on the template
            // attribute and the document number. The answer is stored as "type|id|fileId" with "-"
            // for each part not found, e.g. "-|-|-" when the query does not return exactly one
            // item.
            string partTemplateKey = "DefaultCatPrtTemplateFileName";
            string productTemplateKey = "DefaultCatPrdTemplateFileName";
            string drawingTemplateKey = "DefaultCatDrwTemplateFileName";
            string itemClass = "";

            int maxResults = 0;
            IDictionary<string, string> queryAttrs = new Dictionary<string, string>();

            string templateAttr; string templateValue;
            GetTemplateAttribute(out templateAttr, out templateValue);
            queryAttrs.Add(templateAttr, templateValue);

            string docNumberAttr = GetFilePartNumberAttr();

            tempFileWriter.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> " + attrName + "'/'" + docNumber + "'", true);

            if (attrName.Equals(partTemplateKey))
            {
                itemClass = GetSessionValues()["CATPartType"];
                queryAttrs.Add(docNumberAttr, docNumber);
            }
            else if (attrName.Equals(productTemplateKey))
            {
                itemClass = GetSessionValues()["CATProductType"];
                queryAttrs.Add(docNumberAttr, docNumber);
            }
            else if (attrName.Equals(drawingTemplateKey))
            {
                itemClass = GetSessionValues()["CATDrawingType"];
                queryAttrs.Add(docNumberAttr, docNumber);
            }
            else
            {
                tempFileWriter.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> ignoring attribute name '" + attrName + "'", true);
                return;
            }

            Item queryResult = queryService.QueryWithDefaults(itemClass, maxResults, queryAttrs, true, "");
            string docType = "-";
            string docId = "-";
            string fileId = "-";
            if (!queryResult.isError())
            {
                int count = queryResult.getItemCount();

                if (count != 1)
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> query for default template documents -> Count == '" + count + "' != 1 !", true);
                }
                else
                {
                    Item docItem = queryResult.getItemByIndex(0);

                    Item fileItem = arasUtil.GetFileOfCadDoc(innovator, docItem);
                    // check for file
                    if (fileItem == null)
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> " + "FileItem == null !", true);
                    }

                    docType = docItem.getType();
                    docId = docItem.getID();

                    if (fileItem != null)
                    {
                        fileId = fileItem.getID();
                    }
                    else
                    {
                        fileId = "-";
                    }
                }
            }
            else
            {
                tempFileWriter.WriteLine("error:" + queryResult.getErrorString(), true);
            }

            // templateInfo.Add rejects a key that is already present, so each template kind can be
            // added once per dictionary.
            if (attrName.Equals("DefaultCatPrtTemplateFileName"))
            {
                templateInfo.Add("DefaultCatPrtTemplate", docType + "|" + docId + "|" + fileId);
            }
            else if (attrName.Equals("DefaultCatPrdTemplateFileName"))
            {
                templateInfo.Add("DefaultCatPrdTemplate", docType + "|" + docId + "|" + fileId);
            }
            else if (attrName.Equals("DefaultCatDrwTemplateFileName"))
            {
                templateInfo.Add("DefaultCatDrwTemplate", docType + "|" + docId + "|" + fileId);
            }
        }


        // returns whether the given attribute is configured as multi-line attribute
        public bool IsMultiLineAttr(string attrName)
        {
            // A disabled session has no multi-line attributes. Otherwise the name must appear in
            // the pipe-separated MultiLineAttrNames setting, which is "description" by default.
            if (IsDisabled())
            {
                return false;
            }

            if (GetMultiLineAttrNames().Contains(attrName))
            {
                return true;
            }

            return false;
        }


        public void SetDisabled(bool value)
        {
            disabled = value;
        }

        public bool IsDisabled()
        {
            return disabled;
        }

        // returns a string containing all revisions ('|' is the delimiter) assigned to an existing part item
        // used in the 'Create part' dialog for determining the list of possible revisions for an existing part
        string GetPartRevisionsString(string partRevisionItemName)
        {
            // Returns the "revision" property of the single Revision item with this keyed name. No
            // match, several matches, a query error or an exception all give an empty string.
            tempFileWriter.WriteLine("PdmSessionInfo.GetPartRevisionsString -> PartRevisionItemName:'" + partRevisionItemName + "'", true);

            IDictionary<string, string> queryAttrs = new Dictionary<string, string>();
            // Revision item name
            queryAttrs.Add("keyed_name", partRevisionItemName);

            ItemQueryService queryService = new ItemQueryService(innovator, this, tempFileWriter);
            try
            {
                Item queryResult = queryService.QueryWithDefaults("Revision", 10, queryAttrs, true, "");

                if (!queryResult.isError())
                {
                    int count = queryResult.getItemCount();

                    if (count != 1)
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Count == '" + count + "' != 1 !", true);
                    }
                    else
                    {
                        string revisionString = queryResult.getItemByIndex(0).getProperty("revision");

                        tempFileWriter.WriteLine("RevisionString:'" + revisionString + "'", true);

                        return revisionString;
                    }
                }
                else
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.GetPartRevisionsString -> " + queryResult.getErrorString(), true);
                }
            }
            catch (Exception e)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Exception: '{0}'", e.Message);
                tempFileWriter.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Stack Trace: {0}", e.StackTrace);
            }

            return "";
        }

        /// <summary>
        /// Fetches the ItemType by name, then walks its Allowed Permission relationships for the
        /// first one with is_default "1" that has a related item. A null, error or collection
        /// result, or no default at all, is logged and returns null.
        /// </summary>
        private Item GetDefaultPermissionItemForItemType(string itemTypeName)
        {
            Item query = innovator.newItem("ItemType", "get");

            query.setProperty("name", itemTypeName);

            // get the ItemType item of the item
            Item itemTypeItem = query.apply();

            if (itemTypeItem == null)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + itemTypeName + ") -> ItemTypeItem == null", true);
                return null;
            }
            if (itemTypeItem.isError())
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + itemTypeName + ") -> ItemTypeItem is error:'" + itemTypeItem.getErrorString() + "'", true);
                return null;
            }
            if (itemTypeItem.isCollection())
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + itemTypeName + ") -> ItemTypeItem is collection !", true);
                return null;
            }

            ExpandUtil expandUtil = new ExpandUtil(arasUtil);
            // get the Allowed Permission items
            foreach (Item allowedPermission in expandUtil.GetRelatedItems(innovator, itemTypeItem.getID(), "Allowed Permission"))
            {
                // get the default (is_default='1') permission
                if (allowedPermission.getProperty("is_default").Equals("1"))
                {
                    // return related Permission item
                    Item permissionItem = allowedPermission.getRelatedItem();
                    if (permissionItem != null)
                    {
                        tempFileWriter.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + itemTypeName + ") -> default permission item:'" + permissionItem.node.OuterXml + "'", true);
                        return permissionItem;
                    }
                }
            }
            tempFileWriter.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + itemTypeName + ") -> could not retrieve default permission item !", true);
            return null;
        }

        /// <summary>
        /// Public entry point to InitSetting, so a configured value for the key wins over the
        /// default passed in.
        /// </summary>
        public void ApplySetting(string key, string defaultValue)
        {
            InitSetting(key, defaultValue);
        }

        /// <summary>
        /// Reads and writes under the same name; the overload below does the work.
        /// </summary>
        private void InitSetting(string key, string defaultValue)
        {
            InitSetting(key, key, defaultValue);
        }

        /// <summary>
        /// Any configured value, even an empty string, replaces the default. Only a missing setting
        /// (null from GetConfigValue) uses defaultValue, which may itself be null. Existing keys
        /// are overwritten through the indexer and new ones are added with SetValue.
        /// </summary>
        private void InitSetting(string key, string configKey, string defaultValue)
        {
            string configValue = GetConfigValue(configKey);
            if (configValue == null)
            {
                if (sessionData.Entries.ContainsKey(key))
                {
                    sessionData.Entries[key] = defaultValue;
                }
                else
                {
                    sessionData.SetValue(key, defaultValue);
                }
            }
            else
            {
                if (sessionData.Entries.ContainsKey(key))
                {
                    sessionData.Entries[key] = configValue;
                }
                else
                {
                    sessionData.SetValue(key, configValue);
                }
            }
        }

        /// <summary>
        /// Same key for configuration and session; the overload below does the work.
        /// </summary>
        private void InitBoolSetting(string key, bool defaultValue)
        {
            InitBoolSetting(key, key, defaultValue);
        }

        /// <summary>
        /// Only the exact strings "true" and "false" change the value. Values such as "True" or
        /// "yes" are logged and ignored, and a missing or empty one keeps the default. The key is
        /// always written, as "true" or "false".
        /// </summary>
        private void InitBoolSetting(string key, string configKey, bool defaultValue)
        {
            bool value = defaultValue;
            string configValue = GetConfigValue(configKey);
            if (!arasUtil.IsNullOrEmpty(configValue))
            {
                if ("true" == configValue)
                {
                    value = true;
                }
                else if ("false" == configValue)
                {
                    value = false;
                }
                else
                {
                    tempFileWriter.WriteLine("Invalid session value '{0}' for setting '{1}' not used!", configValue, configKey);
                }
            }

            sessionData.SetValue(key, value ? "true" : "false");
        }

        /// <summary>
        /// Builds "/main/sub" and finds the file type whose configured class path ends with it.
        /// Example in a CatiaClientName session: ("CAD", "Mechanical/Part") gives
        /// "/CAD/Mechanical/Part", which matches the default CATPartType, so the result is
        /// "CATPart". In a CreoClientName session, subclass "Mechanical/creo_xyz" gives "xyz".
        /// </summary>
        public string GetExtensionByClass(string mainClass, string subClass)
        {
            string classPath = "/" + mainClass + "/" + subClass;

            string extension = string.Empty;
            try
            {
                string cadClient = GetCadClient();
                if (cadClient == CatiaClientName)
                {
                    if (sessionData.Entries["CATPartType"].EndsWith(classPath))
                    {
                        extension = "CATPart";
                    }
                    else if (sessionData.Entries["CATProductType"].EndsWith(classPath))
                    {
                        extension = "CATProduct";
                    }
                    else if (sessionData.Entries["CATDrawingType"].EndsWith(classPath))
                    {
                        extension = "CATDrawing";
                    }
                    else if (sessionData.Entries["CATCgrType"].EndsWith(classPath))
                    {
                        extension = "cgr";
                    }
                    else if (sessionData.Entries["CATV4ModelType"].EndsWith(classPath))
                    {
                        extension = "model";
                    }
                    else if (sessionData.Entries["CMIArchiveType"].EndsWith(classPath))
                    {
                        extension = "CMIArchive";
                    }
                    else if (sessionData.Entries["CATDesignTableType"].EndsWith(classPath))
                    {
                        extension = "xlsx";
                    }
                    else if (sessionData.Entries["CatalogType"].EndsWith(classPath))
                    {
                        extension = "catalog";
                    }
                    else if (sessionData.Entries["CATProcessType"].EndsWith(classPath))
                    {
                        extension = "CATProcess";
                    }
                    else if (!arasUtil.IsNullOrEmpty(sessionData.Entries["GenericShapeType1"]) && sessionData.Entries["GenericShapeType1"].EndsWith(classPath))
                    {
                        extension = sessionData.Entries["GenericShapeExtension1"];
                    }
                    else if (!arasUtil.IsNullOrEmpty(sessionData.Entries["GenericShapeType2"]) && sessionData.Entries["GenericShapeType2"].EndsWith(classPath))
                    {
                        extension = sessionData.Entries["GenericShapeExtension2"];
                    }
                    else if (!arasUtil.IsNullOrEmpty(sessionData.Entries["GenericShapeType3"]) && sessionData.Entries["GenericShapeType3"].EndsWith(classPath))
                    {
                        extension = sessionData.Entries["GenericShapeExtension3"];
                    }
                    else if (!arasUtil.IsNullOrEmpty(sessionData.Entries["GenericShapeType4"]) && sessionData.Entries["GenericShapeType4"].EndsWith(classPath))
                    {
                        extension = sessionData.Entries["GenericShapeExtension4"];
                    }
                    else if (!arasUtil.IsNullOrEmpty(sessionData.Entries["GenericShapeType5"]) && sessionData.Entries["GenericShapeType5"].EndsWith(classPath))
                    {
                        extension = sessionData.Entries["GenericShapeExtension5"];
                    }
                }
                else if (cadClient == CreoClientName)
                {
                    string creoPrefix = "Mechanical/creo_";
                    if (sessionData.Entries["CATPartType"].EndsWith(classPath))
                    {
                        extension = "prt";
                    }
                    else if (sessionData.Entries["CATProductType"].EndsWith(classPath))
                    {
                        extension = "asm";
                    }
                    else if (sessionData.Entries["CATDrawingType"].EndsWith(classPath))
                    {
                        extension = "drw";
                    }
                    else if (subClass.StartsWith(creoPrefix))
                    {
                        extension = subClass.Substring(creoPrefix.Length);
                    }
                }
            }
            catch (NullReferenceException e)
            {
                // A null class-path entry makes EndsWith throw. It is logged and reported to the
                // caller as an ArgumentException.
                tempFileWriter.WriteLine("Erroneous type configuration.", e);
                throw new ArgumentException("Erroneous type configuration.");
            }

            // No match, or a client other than the two handled, logs and returns an empty string
            // without caching anything.
            if (arasUtil.IsNullOrEmpty(extension))
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetExtensionByClass -> Wrong PDM class type:'" + classPath + "'", true);
                return "";
            }

            // The first result per class path is stored in Entries and returned by later calls
            // without matching again. A configuration setting named by the path without its
            // leading slash, e.g. "CAD/Mechanical/Part", overrides the derived extension.
            if (!sessionData.Entries.ContainsKey(classPath))
            {
                string configuredExtension = GetConfigValue(classPath.Substring(1));

                if (!arasUtil.IsNullOrEmpty(configuredExtension))
                {
                    InitSetting(classPath, configuredExtension);
                }
                else
                {
                    InitSetting(classPath, extension);
                }
            }

            return sessionData.Entries[classPath];
        }

        public string GetConfigValue(string key)
        {
            // Reads the loaded configuration's settings directly. Null means the setting is
            // absent, while an empty string is a configured empty value.
            if (!sessionData.SessionState.Settings.TryGetValue(key, out string value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// Changes the in-memory configuration settings, which later GetConfigValue and InitSetting
        /// calls see. Entries already written are not touched.
        /// </summary>
        public void SetConfigValue(string key, string value)
        {
            Dictionary<string, string> settings = sessionData.SessionState.Settings;

            if (settings.ContainsKey(key))
            {
                settings[key] = value;
            }
            else
            {
                settings.Add(key, value);
            }

        }

        public List<CatiaNameMapping> GetStandardAttributeMappings()
        {
            return sessionData.SessionState.StandardAttributes;
        }

        /// <summary>
        /// With no group, returns the configuration's own list. With a group, returns a new list
        /// holding that group's mappings plus those that have no group.
        /// </summary>
        public List<CatiaLabelMapping> GetUserAttributeMappings(string group = "")
        {
            if (group != null && group != "")
            {
                List<CatiaLabelMapping> mappings = new List<CatiaLabelMapping>();

                for (int i = 0; i < sessionData.SessionState.UserAttributes.Count; i++)
                {
                    if (sessionData.SessionState.UserAttributes[i].Group == null)
                    {
                        mappings.Add(sessionData.SessionState.UserAttributes[i]);
                    }
                    else
                    {
                        if (sessionData.SessionState.UserAttributes[i].Group.Equals(group))
                        {
                            mappings.Add(sessionData.SessionState.UserAttributes[i]);
                        }
                    }
                }
                return mappings;
            }

            return sessionData.SessionState.UserAttributes;
        }

        public List<DrawingAttribute> GetDrawingAttributeMappings()
        {
            return sessionData.SessionState.DrawingAttributes;
        }

        /// <summary>
        /// Produces "InnovatorName|direction|type", the three-part format the mapping-string
        /// readers expect. Example: name "description", direction "Cad -&gt; Innovator" and
        /// relation "CAD" give "description|CadToPdm|File".
        /// </summary>
        public string BuildMappingString(MappingAttribute mapping)
        {
            StringBuilder sb = new StringBuilder(mapping.InnovatorName + "|");
            sb.Append(TransformAttrMappingDirection(mapping.Direction) + "|");
            sb.Append(TransformAttrMappingPdmItem(mapping.RelationType));
            return sb.ToString();
        }
        /// <summary>
        /// Both reference-description spellings map to the description-reference key from the
        /// Values table; every other name is returned as given.
        /// </summary>
        private string ResolveStandardAttrName(string attrName)
        {
            if (attrName == "CadReferenceDescription" || attrName == "CatiaReferenceDescription")
            {
                return GetDescriptionReferenceAttr();
            }
            return attrName;
        }


        // returns whether the given innovator attribute needs an update at -Create*
        public bool IsUpdatedAtCreate(string mappingString)
        {
            // Only CadToPdm mappings are written at create; PdmToCad and bidirectional (empty)
            // ones are not. Any other middle part throws.
            string direction = GetAttrUpdateDirectionFromValue(mappingString);

            switch (direction)
            {
                case "PdmToCad":
                    return false;
                case "CadToPdm":
                    return true;
                case "":
                    return false;
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + direction + "' !", "");
            }
        }

        // returns whether the given innovator attribute needs an update at -Update and -Move
        public bool IsUpdatedAtUpdate(string mappingString)
        {
            // Differs from IsUpdatedAtCreate only for bidirectional mappings, which are written at
            // update. Example: "desc||File" is false at create and true at update.
            string direction = GetAttrUpdateDirectionFromValue(mappingString);

            switch (direction)
            {
                case "PdmToCad":
                    return false;
                case "CadToPdm":
                    return true;
                case "":
                    return true;
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + direction + "' !", "");
            }
        }

        /// <summary>
        /// Maps the configuration's arrow notation to the internal direction words. "&lt;-" becomes
        /// PdmToCad, "-&gt;" becomes CadToPdm, and "&lt; - &gt;" becomes the empty bidirectional
        /// value; the two spellings on the left are equivalent.
        /// </summary>
        private string TransformAttrMappingDirection(string direction)
        {
            switch (direction)
            {
                case "Cad <- Innovator":
                case "Catia <- Innovator":
                    return "PdmToCad";
                case "Cad -> Innovator":
                case "Catia -> Innovator":
                    return "CadToPdm";
                case "Cad < - > Innovator":
                case "Catia < - > Innovator":
                    return "";
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingDirectionString -> invalid input string '" + direction + "' !", "");
            }
        }

        /// <summary>
        /// "CAD" and "File" both become "File", and "Part" stays "Part". The mapping-string readers
        /// compare the third part with these two words.
        /// </summary>
        public string TransformAttrMappingPdmItem(string relationType)
        {
            switch (relationType)
            {
                case "Part":
                    return "Part";
                case "CAD":
                    return "File";
                case "File":
                    return "File";    // LDM-721
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TransformAttrMappingPdmItemString -> invalid input string '" + relationType + "' !", "");
            }
        }

        /// <summary>
        /// The string and enum overloads are inverses of each other, and unknown input throws on
        /// both.
        /// </summary>
        public MappingDirection TranslateMappingDirection(string direction)
        {
            switch (direction)
            {
                case "PdmToCad":
                    return MappingDirection.PdmToCad;
                case "CadToPdm":
                    return MappingDirection.CadToPdm;
                case "":
                    return MappingDirection.Empty;
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TranslateMappingDirection -> invalid input string '" + direction + "' !", "");
            }
        }

        public string TranslateMappingDirection(MappingDirection direction)
        {
            switch (direction)
            {
                case MappingDirection.PdmToCad:
                    return "PdmToCad";
                case MappingDirection.CadToPdm:
                    return "CadToPdm";
                case MappingDirection.Empty:
                    return "";
                default:
                    throw new PwbArasCommon.PwbException("PdmSessionUtil.TranslateMappingDirection -> invalid input string '" + direction.ToString() + "' !", "");
            }
        }

        /// <summary>
        /// Returns the live Entries dictionary, so callers that write to it change the session for
        /// everyone sharing this SessionInfoData.
        /// </summary>
        public IDictionary<string, string> GetSessionValues()
        {
            return sessionData.Entries;
        }


        /// <summary>
        /// Unlike InitSetting, this stores the value as given, ignoring the configuration, and logs
        /// whether the key was added or changed.
        /// </summary>
        private void SetSessionConfig(string key, string value)
        {
            if (!sessionData.Entries.ContainsKey(key))
            {
                tempFileWriter.WriteLine("SetPwbSessionConfig.PerformAction -> adding '" + key + "'/'" + value + "'", true);

                sessionData.SetValue(key, value);
            }
            else
            {
                tempFileWriter.WriteLine("SetPwbSessionConfig.PerformAction -> changing '" + key + "'/'" + sessionData.Entries[key] + "' to '" + value + "'", true);

                sessionData.Entries[key] = value;
            }
        }

        // returns true, if at least one standard or user attribute mapping refers to the CAD item type
        public bool IsCadTypeMapped()
        {
            // One filter instance serves both lists through its two Matches overloads. The answer
            // is true as soon as either list holds a mapping on the CAD type.
            RelationTypeFilter filter = new RelationTypeFilter();
            filter.RelationType = GetFileTypeAttrValue();
            return (sessionData.SessionState.StandardAttributes.Exists(new Predicate<CatiaNameMapping>(filter.Matches))) ||
                   (sessionData.SessionState.UserAttributes.Exists(new Predicate<CatiaLabelMapping>(filter.Matches)));
        }


        public bool IsPdfDerivedFileEnabled()
        {
            // The key exists only when Init found UpdateDerivedPdfFile true, and it then holds
            // "PDF"; an absent key means off.
            if (sessionData.Entries.ContainsKey("CATPdfCheckInOutFormat"))
            {
                bool enabled = false;

                string format = sessionData.Entries["CATPdfCheckInOutFormat"];
                if (!arasUtil.IsNullOrEmpty(format) && format.Equals("PDF"))
                {
                    enabled = true;
                }

                return enabled;
            }

            return false;
        }

        public bool Is3DXmlDerivedFileEnabled()
        {
            // Same rule as the PDF check: the key is written only when UpdateDerived3DxmlFile
            // parsed true.
            if (sessionData.Entries.ContainsKey("CAT3DXmlCheckInOutFormat"))
            {
                bool enabled = false;

                string format = sessionData.Entries["CAT3DXmlCheckInOutFormat"];
                if (!arasUtil.IsNullOrEmpty(format) && format.Equals("3DXML"))
                {
                    enabled = true;
                }

                return enabled;
            }

            return false;
        }

        public bool IsCreateDeleteRelsUpdSrcItem()
        {
            // Only the exact string "true" counts; the default is "true".
            if (sessionData.Entries["CreateDeleteRelsUpdSrcItem"].Equals("true"))
            {
                return true;
            }
            return false;
        }

        public bool IsUserStandardPartAdmin()
        {
            string value = sessionData.Entries["UserIsStandardPartAdmin"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsStandardPart(Item item)
        {
            // Chooses the attribute name and value by the item's type attribute. Part-class items
            // use the part settings ("classification" equal to "Standard" by default), and CAD
            // items use the CAD settings ("is_standard" equal to "1"). Other types have no
            // attribute, so they are not standard parts.
            string itemType = item.node.GetAttribute("type");
            string attrName = GetStandardPartAttributeForType(itemType);
            string attrValue = GetStandardPartAttributeValueForType(itemType);
            return (attrName != null) && item.getProperty(attrName) == attrValue;
        }

        public bool IsUserTemplateFileAdmin()
        {
            string value = sessionData.Entries["UserIsTemplateFileAdmin"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsTemplateFile(Item item)
        {
            // Applies only to items whose type is in the CAD class, and compares the template
            // attribute ("is_template" equal to "1" by default).
            string itemType = item.node.GetAttribute("type");

            if (!IsCadClass(itemType))
            {
                return false;
            }

            string templateAttr; string templateValue; GetTemplateAttribute(out templateAttr, out templateValue);
            return item.getProperty(templateAttr) == templateValue;
        }

        public bool IsFamilyTemplateItem(Item item)
        {
            // First looks for a classification child element equal to the FamilyTemplate class
            // path. Failing that, it compares the CAD family attribute with its configured value
            // ("classification" equal to "Mechanical/Partfamily" by default).
            foreach (XmlNode childNode in item.node.ChildNodes)
            {
                XmlElement childElement = childNode as XmlElement;
                if (childElement == null)
                {
                    continue;
                }
                if (childElement.Name.Equals("classification") && !string.IsNullOrEmpty(childElement.InnerText))
                {
                    if (IsFamilyTemplateType(childElement.InnerText))
                    {
                        return true;
                    }
                }
            }

            string familyAttr = GetCadFamilyPartAttribute();
            string familyValue = GetCadFamilyPartAttributeValue();
            if (familyAttr != null)
            {
                return item.getProperty(familyAttr) == familyValue;
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Does nothing unless environment names and values were given with equal counts. Without a
        /// custom method, the first item property (missing counts as "") that differs from its
        /// value denies edit and claim. With one, the method item gets the item, both lists and the
        /// configuration name, and its EnvironmentOk attribute must be present and not "false" for
        /// the rights to stay. claimAsNewGeneration is not changed here.
        /// </summary>
        public void CheckEnvironment(Item item, ref bool isEditAllowed, ref bool isClaimAllowed, ref bool claimAsNewGeneration)
        {
            // Get list of attributes whose values are passed to ItemToCheckCustomizationMethod
            List<string> attributeNames = GetRequestedAttributeNames();
            if (attributeNames != null)
            {
                // Get list of environment variables passed to ItemToCheckCustomizationMethod
                List<string> attributeValues = GetRequestedAttributeValues();
                if (attributeValues != null)
                {
                    if (attributeValues.Count == attributeNames.Count)
                    {
                        string methodName = GetCheckCatiaEnvironmentMethod();

                        if (string.IsNullOrEmpty(methodName))
                        {
                            // validate environment
                            for (int i = 0; i < attributeNames.Count; i++)
                            {
                                if (item.getProperty(attributeNames[i], "") != attributeValues[i])
                                {
                                    isEditAllowed = false;
                                    isClaimAllowed = false;
                                    return;
                                }
                            }
                        }
                        else
                        {
                            Item methodItem = arasUtil.CreateMethodItem(methodName);
                            methodItem.setPropertyItem("ItemToCheck", item);

                            // PwbServerApi is built here for its StringListToString helper, with
                            // no other inputs.
                            PwbServerApi api = new PwbServerApi(methodItem, null, null);

                            methodItem.setProperty("EnvironmentAttributeNames", api.StringListToString(attributeNames));
                            methodItem.setProperty("EnvironmentAttributeValues", api.StringListToString(attributeValues));
                            methodItem.setProperty(GetConfigurationItemNameKey(), GetSessionData().SessionState.Name);

                            try
                            {
                                Item resultItem = methodItem.apply();
                                arasUtil.RequireItem(resultItem);
                                string environmentOk = resultItem.getAttribute("EnvironmentOk", "");
                                if (string.IsNullOrEmpty(environmentOk) || environmentOk == "false")
                                {
                                    isEditAllowed = false;
                                    isClaimAllowed = false;
                                }
                            }
                            catch (PwbArasCommon.PwbException ex)
                            {
                                // PwbExceptions from the method are logged and rethrown, so the
                                // caller receives the error rather than a changed right.
                                tempFileWriter.WriteLine("BuildAttributeDictionary.ActionMethodItem " + methodName + " failed:" + ex.Message, true);
                                throw;
                            }
                        }
                    }
                }
            }
        }

        public bool IsShowCreateDialogsDuringUpdate()
        {
            string value = sessionData.Entries["ShowCreateDialogsDuringUpdate"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public string GetGroupAttributeNameForUserAttributes()
        {
            return sessionData.Entries["GroupAttributeNameForUserAttributes"];
        }

        public bool IsRefreshPartDlgAttrsDuringUpdate()
        {
            string value = sessionData.Entries["RefreshPartDlgAttrsDuringUpdate"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsCadClass(string classPath)
        {
            // Compares the main class that SplitClassPath yields with the configured CAD item type
            // name.
            string mainClass = "";
            string subClass = "";
            nodeUtil.SplitClassPath(classPath, ref mainClass, ref subClass);
            string cadType = sessionData.Entries[GetFileTypeAttr()];

            return mainClass == cadType;
        }
        public bool IsDesignTableType(string itemType)
        {
            // A substring test against the design table class path. With
            // "/Document/Specification", the item type "Document" matches.
            return sessionData.Entries["CATDesignTableType"].Contains(itemType);
        }

        public string GetConfigItemTimeStamp()
        {
            return sessionData.Entries["PwbConfigItemTimeStamp"];
        }
        public bool IsUseLegacyErrorReturnMethod()
        {
            string value = sessionData.Entries["UseLegacyErrorReturnMethod"];
            return arasUtil.ReadBoolFlag(value, false);
        }


        public string GetDesignTableMainClass()
        {
            return GetDesignTableClassPart(0);
        }
        public string GetDesignTableSubClass()
        {
            return GetDesignTableClassPart(1);
        }

        public bool IsPartClass(string classPath)
        {
            // Compares the main class that SplitClassPath yields with the part class name, "Part"
            // by default.
            string mainClass = "";
            string subClass = "";
            nodeUtil.SplitClassPath(classPath, ref mainClass, ref subClass);
            return GetPdmPartClass().Equals(mainClass);
        }

        public string GetAutonameRule()
        {
            // Reads pwbAutonameRule, which Init does not write; SetAutonameRule stores it.
            return GetSessionValues()["pwbAutonameRule"];
        }

        public void SetAutonameRule(string rule)
        {
            // Goes through InitSetting, so a configured pwbAutonameRule wins over the rule passed
            // in.
            InitSetting("pwbAutonameRule", rule);
        }

        public string GetSyncToBomOnUpdateMethod()
        {
            return GetSessionValues()["SyncToBomOnUpdateMethod"];
        }
        public string GetSyncToBomOnValidateMethod()
        {
            return GetSessionValues()["SyncToBomOnValidateMethod"];
        }
        public string GetSyncToBomGetPartsForCadMethod()
        {
            return GetSessionValues()["SyncToBomGetPartsForCadMethod"];
        }
        public string GetSyncToBomGetCadsForPartMethod()
        {
            return GetSessionValues()["SyncToBomGetCadsForPartMethod"];
        }
        public string GetSyncToBomGetHasBomMethod()
        {
            return GetSessionValues()["SyncToBomGetHasBomMethod"];
        }
        public string GetReconnectAtUpdateMethod()
        {
            return GetSessionValues()["ReconnectAtUpdateMethod"];
        }
        public string GetSaveUsedMaterialsMethod()
        {
            return GetSessionValues()["CustomMethod_SaveUsedMaterials"];
        }
        public string GetFetchPartnumberMethod()
        {
            return GetSessionValues()["CustomMethod_FetchPartnumber"];
        }
        public string GetFetchNomenclatureMethod()
        {
            return GetSessionValues()["CustomMethod_FetchNomenclature"];
        }
        public string GetContextProductMethod()
        {
            return GetSessionValues()["CustomMethod_ContextProduct"];
        }
        public string GetDefineMultishapeMethod()
        {
            return GetSessionValues()["CustomMethod_DefineMultishape"];
        }
        public string GetUpdateMultishapeFileAttrsMethod()
        {
            return GetSessionValues()["CustomMethod_UpdateMultishapeFileAttrs"];
        }
        public string GetCadTreeIconInfoMethod()
        {
            return GetSessionValues()["CustomMethod_CadTreeIconInfo"];
        }
        public bool IsCadTreeIconInfoUsePartInfo()
        {
            // An empty value, the default, means false.
            string value = GetSessionValues()["CadTreeIconInfoUsePartInfo"];
            if (string.IsNullOrEmpty(value)) return false;
            return arasUtil.ReadBoolFlag(value, false);
        }
        public string GetOrigCadPartnumberAttr()
        {
            return GetSessionValues()["OrigCadPartnumberAttr"];
        }
        public string GetProcessCatalogContentMethod()
        {
            return GetSessionValues()["CustomMethod_ProcessCatalogContent"];
        }
        public bool IsCheckForDuplicateCadStructure()
        {
            string value = GetSessionValues()["CheckForDuplicateCadStructure"];
            return arasUtil.ReadBoolFlag(value, false);
        }



        public void GetEnvironmentAttributes(out bool hasAttributes, out string[] names, out string[] values)
        {
            GetEnvironmentAttributes(out hasAttributes, out names, out values, out string[] selectors);
        }

        public void GetEnvironmentAttributes(out bool hasAttributes, out string[] names, out string[] values, out string[] selectors)
        {
            // Reports no attributes when the name list is null or empty, leaving all three arrays
            // null. Otherwise it copies names and values, and selectors when they exist.
            hasAttributes = true;
            names = null;
            values = null;
            selectors = null;

            if (sessionData.ItemNames == null || sessionData.ItemNames.Count == 0)
            {
                hasAttributes = false;
            }

            if (hasAttributes)
            {
                names = sessionData.ItemNames.ToArray();
                values = sessionData.ItemAliases.ToArray();
                selectors = sessionData.ItemTags?.ToArray();
            }

        }

        public bool IsUseBomPartStructure()
        {
            // The flag read by most BOM-dependent getters; SetUseBomPartStructure can change it
            // after Init.
            string value = sessionData.Entries["UseBomPartStructure"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public void SetUseBomPartStructure(string useBomPartStructure)
        {
            // Accepts only "true" or "false". When the value actually changes, nonBomDerivedMode
            // becomes its inverse; for example, switching to "false" sets it to true. An unchanged
            // value leaves nonBomDerivedMode as it was.
            if (!useBomPartStructure.Equals("true") && !useBomPartStructure.Equals("false"))
            {
                throw new PwbArasCommon.PwbException("PdmSessionInfo.SetUseBomPartStructure -> UseBomPartStructureStr is invalid ('" + useBomPartStructure + "', should be 'true' or 'false'", "");
            }

            string currentValue = sessionData.Entries["UseBomPartStructure"];

            if (!useBomPartStructure.Equals(currentValue))
            {
                nonBomDerivedMode = !arasUtil.ReadBoolFlag(useBomPartStructure, false);

                tempFileWriter.WriteLine("PdmSessionInfo.SetUseBomPartStructure -> changing value of 'UseBomPartStructure' from '" + currentValue + "' to '" + useBomPartStructure + "', set _NonBomInBomMode to '" + IsNonBomDerivedMode() + "'", true);

                sessionData.Entries["UseBomPartStructure"] = useBomPartStructure;
            }
        }

        public bool IgnoreClassificationForType(string itemType)
        {
            // Parses the pipe-separated setting once per instance; later changes to the entry are
            // not seen. Matching is exact and case-sensitive.
            if (ignoreClassificationForTypes == null)
            {
                ignoreClassificationForTypes = new Dictionary<string, string>();

                string configuredTypes = sessionData.Entries["IgnoreClassificationForTypes"];
                if (!arasUtil.IsNullOrEmpty(configuredTypes))
                {
                    string[] types = configuredTypes.Split('|');
                    if (types.Length > 0)
                    {
                        foreach (string type in types)
                        {
                            if (!ignoreClassificationForTypes.ContainsKey(type))
                            {
                                ignoreClassificationForTypes.Add(type, type);

                                tempFileWriter.WriteLine("PdmSessionInfo.IgnoreClassificationForType -> Added '" + type + "' to _IgnoreClassificationForTypesHashtable", true);
                            }
                        }
                    }
                }
            }

            if (ignoreClassificationForTypes.ContainsKey(itemType))
            {
                return true;
            }

            return false;
        }

        public bool IsUseDesignTables()
        {
            string value = sessionData.Entries["UseDesignTables"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        private string CadStructureAttrsToCopyToNewGenKey()
        {
            return "CadStructureAttrsToCopyToNewGen";
        }

        public List<string> GetCadStructureAttrsToCopyToNewGen()
        {
            // Reads the configuration directly rather than the session entry, and keeps empty
            // parts, so "a||b" gives "a", "", "b".
            List<string> attrs = new List<string>();

            string configuredAttrs = GetConfigValue(CadStructureAttrsToCopyToNewGenKey());
            if (!string.IsNullOrEmpty(configuredAttrs))
            {
                string[] attrNames = configuredAttrs.Split('|');
                foreach (string attrName in attrNames)
                {
                    attrs.Add(attrName);
                }
            }

            return attrs;
        }

        public bool IsUseMultishape()
        {
            string value = sessionData.Entries["UseMultishape"];

            return arasUtil.ReadBoolFlag(value, false);
        }
        public bool IsMultishapeSpecialPermissions()
        {
            string value = sessionData.Entries["MultishapeSpecialPermissions"];

            return arasUtil.ReadBoolFlag(value, false);
        }
        public bool IsMultishapeSpecialPermissionUpdate()
        {
            // Safe when the key is missing; only the exact value "true" counts.
            if (sessionData.Entries.ContainsKey(MultishapeSpecialPermissionUpdate) && sessionData.Entries[MultishapeSpecialPermissionUpdate] == "true")
            {
                return true;
            }
            return false;
        }


        public bool IsExpandLinksOnMultiExpand()
        {
            string value = sessionData.Entries["ExpandLinksOnMultiExpand"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public PerformanceExpandMethodLevel GetPerformanceExpandMethodLevel()
        {
            // Unrecognised levels fall back to level one; Init's default is "2".
            string configuredLevel = sessionData.Entries["UsePerformanceExpandMethod"];

            PerformanceExpandMethodLevel level = PerformanceExpandMethodLevel.One;

            switch (configuredLevel.ToLower())
            {
                case "1":
                    level = PerformanceExpandMethodLevel.One;
                    break;
                case "2":
                    level = PerformanceExpandMethodLevel.Two;
                    break;
                case "3":
                    level = PerformanceExpandMethodLevel.Three;
                    break;
            }

            return level;
        }

        // used by 'send to cad' and 'synchronize to BOM'
        public bool IsSendToCadUseAmlAttributes()
        {
            string value = sessionData.Entries["SendToCadUseAmlAttributes"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public string GetExpandCadStrucAction()
        {
            return sessionData.Entries["ExpandCadStrucAction"];
        }
        public string GetExpandCadStrucResolutionAmlTag()
        {
            return sessionData.Entries["ExpandCadStrucResolutionAmlTag"];
        }
        public string GetExpandCadStrucRepeatProp()
        {
            return sessionData.Entries["ExpandCadStrucRepeatProp"];
        }

        public bool IsUseStandardDateFormat()
        {
            string value = sessionData.Entries["UseStandardDateFormat"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public void GetKeyedNameForCad(ref string refAttr, ref string refValue)
        {
            // The setting is parsed on first use, and both ref values come back empty when it is
            // not configured.
            ParseKeyedNameForCad();
            refAttr = keyedNameRefAttr;
            refValue = keyedNameRefValue;
        }


        public bool HasKeyedNameForCad()
        {
            // True only when a reference attribute name was configured.
            ParseKeyedNameForCad();
            if (arasUtil.IsNullOrEmpty(keyedNameRefAttr))
            {
                return false;
            }
            return true;
        }

        private void ParseKeyedNameForCad()
        {
            // Splits "ref_attr|ref_value" once. A non-empty value with any other part count throws
            // each time until parsing succeeds, because the parsed flag is set only after a good
            // split.
            if (!keyedNameForCadParsed)
            {
                string value = sessionData.Entries["KeyedNameForCad"];

                if (!arasUtil.IsNullOrEmpty(value))
                {
                    List<string> parts = arasUtil.SplitToList(value, "|", StringSplitOptions.None);

                    if (parts.Count != 2)
                    {
                        throw new PwbArasCommon.PwbException("'KeyedNameForCad' setting is not configured correctly ('ref_object_attribute_name|keyed_name_of_ref_object') !", "");
                    }

                    keyedNameRefAttr = parts[0];
                    keyedNameRefValue = parts[1];
                }

                keyedNameForCadParsed = true;
            }
        }

        public string GetKeyedNameOfRefObject(string itemType, string id, string selectAttr)
        {
            // Cached answers are keyed by ID alone. On failure the ID itself is returned and not
            // cached, so the next call asks Innovator again. On success the selected property is
            // cached.
            if (keyedNameCache.ContainsKey(id))
            {
                return keyedNameCache[id];
            }
            string keyedName = id;

            Item refItem = innovator.newItem(itemType, "get");
            refItem.setProperty("id", id);
            refItem.setAttribute("select", selectAttr);

            refItem = refItem.apply();

            try
            {
                arasUtil.RequireItem(refItem);
            }
            catch (Exception ex)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.GetKeyedNameForCad -> error retrieving ref obj ('" + ex.Message + "'), returning '" + keyedName + "'", true);

                return keyedName;
            }

            keyedName = refItem.getProperty(selectAttr);
            keyedNameCache.Add(id, keyedName);

            return keyedName;
        }


        public bool IsUsePerformanceUpdate()
        {
            string value = sessionData.Entries["UsePerformanceUpdate"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsUseCadInstance()
        {
            string value = sessionData.Entries["UseCadInstance"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsUseNonBomCadDocs()
        {
            // Reads the Use2DCatProduct flag.
            string value = sessionData.Entries[Use2DCatProductKey];
            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsUseArchives()
        {
            string value = sessionData.Entries["UseArchives"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsUseNonBom3DCadDocs()
        {
            // Non-BOM 3D CAD docs are off whenever the session is not in BOM part-structure mode,
            // whatever value was stored.
            if (!IsUseBomPartStructure())
            {
                return false;
            }

            string value = sessionData.Entries["UseNonBom3DCadDocs"];

            return arasUtil.ReadBoolFlag(value, false);
        }
        public bool IsExpandNonBomCadInBom()
        {
            // The gate comes first because Init writes ExpandNonBomCadInBom only when non-BOM 3D
            // CAD docs are on.
            if (!IsUseNonBom3DCadDocs())
            {
                return false;
            }

            string value = sessionData.Entries["ExpandNonBomCadInBom"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsDisableUniqueStdAttributeCheck()
        {
            // Outside non-BOM 3D mode this is false, so Init's unique standard-attribute check
            // applies.
            if (!IsUseNonBom3DCadDocs())
            {
                return false;
            }

            string value = sessionData.Entries["DisableUniqueStdAttributeCheck"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsNonBom3DCadDocIsDefault()
        {
            // The gate comes first; Init stores this key only when non-BOM 3D CAD docs are on and
            // a value is configured.
            if (!IsUseNonBom3DCadDocs())
            {
                return false;
            }

            string value = sessionData.Entries["NonBom3DCadDocIsDefault"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsEnableFileCloneCreation()
        {
            string value = sessionData.Entries["EnableFileCloneCreation"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsUseSeparateRelationsForInstances(string relationType)
        {
            // A CAD structure relation needs UseCadInstance, and any other relation needs
            // UseBomPartStructure, before UseSeparateRelationsForInstances is consulted.
            bool useSeparateRelations = false;

            bool isCadRelation = (relationType == GetDocStructMainClass());  // CAD relationship type?
            if (isCadRelation)
            {
                if (IsUseCadInstance())
                {
                    string value = sessionData.Entries["UseSeparateRelationsForInstances"];

                    useSeparateRelations = arasUtil.ReadBoolFlag(value, false);
                }
            }
            else
            {
                if (IsUseBomPartStructure())
                {
                    string value = sessionData.Entries["UseSeparateRelationsForInstances"];

                    useSeparateRelations = arasUtil.ReadBoolFlag(value, false);
                }
            }

            return useSeparateRelations;
        }

        public bool IsUseCatiaSpecificAttributes()
        {
            string value = sessionData.Entries["UseCatiaSpecificAttributes"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsAlwaysShowNewestVersionInfo()
        {
            string value = sessionData.Entries["AlwaysShowNewestVersionInfo"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool GetRepTypeAttribute(out string value)
        {
            // True with the configured name when RepTypeAttribute was set; false with an empty
            // value otherwise.
            return GetRepTypeSetting("RepTypeAttribute", out value);
        }

        public bool GetDefault3DRepType(out string value)
        {
            return GetRepTypeSetting("Default3DRepType", out value);
        }

        public bool GetDefault2DRepType(out string value)
        {
            return GetRepTypeSetting("Default2DRepType", out value);
        }

        public bool GetNonBom3DRepType(out string value)
        {
            // The only rep-type setting allowed to be empty; an empty value returns false instead
            // of throwing.
            return GetRepTypeSetting("NonBom3DRepType", out value, true);
        }

        public bool IsCheckBomCadRepType()
        {
            string value = sessionData.Entries["CheckBomCadRepType"];

            return arasUtil.ReadBoolFlag(value, false);
        }




        private bool GetRepTypeSetting(string key, out string value, bool emptyAllowed = false)
        {
            // A missing key gives false and an empty value. A present but empty value throws
            // unless emptyAllowed, and a non-empty one gives true.
            bool found = false;

            value = "";

            if (sessionData.Entries.ContainsKey(key))
            {
                value = sessionData.Entries[key];
                if (arasUtil.IsNullOrEmpty(value))
                {
                    if (!emptyAllowed)
                        throw new PwbArasCommon.PwbException("No '" + key + "' defined for 'PartCadFilterAttribute' server configuration", "");
                }
                else
                {
                    found = true;
                }
            }

            return found;
        }

        public bool IsAttrMappingOnlyForCurrentFiles()
        {
            string value = sessionData.Entries["AttrMappingOnlyForCurrentFiles"];
            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsEnableDuplicateSupersede()
        {
            string value = sessionData.Entries["EnableDuplicateSupersede"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsUseCadStructureVariantExpand()
        {
            string value = sessionData.Entries["UseCadStructureVariantExpand"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public string GetConfigurationExpressionAttribute()
        {
            // Throws rather than returning an empty name; the default is
            // "ts_configuration_expression".
            string value = sessionData.Entries["ConfigurationExpressionAttribute"];

            if (arasUtil.IsNullOrEmpty(value))
            {
                throw new PwbArasCommon.PwbException("PdmSessionInfo.ConfigurationExpressionAttribute -> value not set !", "");
            }

            return value;
        }

        public string GetSetConfigAtInstanceRelation()
        {
            // An empty setting becomes "-", and the three getters below follow the same rule.
            string value = sessionData.Entries["SetConfigAtInstanceRelation"];

            if (arasUtil.IsNullOrEmpty(value))
            {
                value = "-";
            }

            return value;
        }

        public string GetSetConfigAtReferenceRelation()
        {
            string value = sessionData.Entries["SetConfigAtReferenceRelation"];

            if (arasUtil.IsNullOrEmpty(value))
            {
                value = "-";
            }

            return value;
        }
        public string GetRemoveConfigAtInstanceRelation()
        {
            string value = sessionData.Entries["RemoveConfigAtInstanceRelation"];

            if (arasUtil.IsNullOrEmpty(value))
            {
                value = "-";
            }

            return value;
        }
        public string GetRemoveConfigAtReferenceRelation()
        {
            string value = sessionData.Entries["RemoveConfigAtReferenceRelation"];

            if (arasUtil.IsNullOrEmpty(value))
            {
                value = "-";
            }

            return value;
        }

        public bool IsCreateNewVersionForced()
        {
            string value = sessionData.Entries["IsCreateNewVersionForced"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsVersioningEnabled()
        {
            string value = sessionData.Entries["VersioningEnabled"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsShowNewestVersionLockedBy()
        {
            string value = sessionData.Entries["ShowNewestVersionLockedBy"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsSuppressLockRelationWarning()
        {
            string value = sessionData.Entries["SuppressLockRelationWarning"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsVersioningBomObjectsDisabled()
        {
            string value = sessionData.Entries["VersioningBOMObjectsDisabled"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsPreLoadPdmNodeData()
        {
            string value = sessionData.Entries["PreLoadPdmNodeData"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool IsPreFetchPartsForCadAttributeMapping()
        {
            string value = sessionData.Entries["PreFetchPartsForCADAttributeMapping"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public int GetMultiExpandChunkSize()
        {
            // int.Parse throws on a non-numeric value; the default is "10".
            return int.Parse(sessionData.Entries["MultiExpandChunkSize"]);
        }

        public int GetMaxPartCadExpandSize()
        {
            return int.Parse(sessionData.Entries["MaxPartCadExpandSize"]);
        }


        public void GetTemplateAttribute(out string attrName, out string attrValue)
        {
            // Splits "attr|value"; with the default this gives ("is_template", "1").
            GetTwoAttrValues("TemplateAttribute", out attrName, out attrValue);
        }


        private void GetTwoAttrValues(string key, out string first, out string second)
        {
            // Exactly two pipe-separated parts are required; "a|b|c" or "a" throws.
            string[] values = sessionData.Entries[key].Split('|');

            if (values.Length != 2)
            {
                throw new PwbArasCommon.PwbException("PdmSessionInfo.GetTwoAttrValues -> SessionHtValArray.Length == " + values.Length + " != 2 !", "");
            }

            first = values[0];
            second = values[1];
        }

        public string GetConfigurationItemAttrValue()
        {
            return sessionData.Entries[GetConfigurationItemNameKey()];
        }

        public string GetPartToCadDocRelation()
        {
            return sessionData.Entries["PwbPartToCadDocRelation"];
        }

        public string GetPartToCadDocInstanceRelation()
        {
            return sessionData.Entries["PwbPartToCadDocInstanceRelation"];
        }

        public string GetFamilyRelation()
        {
            return sessionData.Entries["PwbFamilyRelation"];
        }


        // returns whether the given item type is the 'cad' item type
        public bool IsCadType(string itemType)
        {
            // Exact comparison with the configured CAD item type name.
            if (GetFileTypeAttrValue().Equals(itemType))
            {
                return true;
            }
            return false;
        }

        // return the 'CAD' item type's name
        public string GetFileTypeAttrValue()
        {
            // Two lookups: the key name from the Values table, then its value in Entries, which is
            // "CAD" by default.
            return sessionData.Entries[GetFileTypeAttr()];
        }

        // returns whether the given class is the archive document type
        public bool IsArchiveType(string mainClass, string subClass)
        {
            // Exact match, so ("CAD", "Mechanical/Archive") matches the default
            // "/CAD/Mechanical/Archive".
            string classPath = "/" + mainClass + "/" + subClass;

            string archiveType = this.sessionData.Entries["CMIArchiveType"];

            return classPath == archiveType;
        }




        public string GetBomInstTrafoAttr()
        {
            return sessionData.Entries[GetBomInstTrafoAttrKey()];
        }

        public string GetCadDocInstanceRelation()
        {
            // Returns the BOM instance name attribute setting, the same entry that the
            // BomInstNameAttr key selects.
            return sessionData.Entries[GetBomInstNameAttrKey()];
        }

        public string GetBomInstDescriptionAttr()
        {
            return sessionData.Entries[GetBomInstDescriptionAttrKey()];
        }

        public string GetBomInstActivateBomAttr()
        {
            return sessionData.Entries[GetBomInstActivateBomAttrKey()];
        }

        public string GetDocStructTrafoAttr()
        {
            return sessionData.Entries[GetDocStructTrafoAttrKey()];
        }

        public string GetDocStructInstanceNameAttr()
        {
            return sessionData.Entries[GetDocStructInstanceNameAttrKey()];
        }

        public string GetDocStructInstanceDescriptionAttr()
        {
            return sessionData.Entries[GetDocStructInstanceDescriptionAttrKey()];
        }

        public string GetCadInstTrafoAttr()
        {
            return sessionData.Entries[GetCadInstTrafoAttrKey()];
        }

        public string GetCadInstNameAttr()
        {
            return sessionData.Entries[GetCadInstNameAttrKey()];
        }

        public string GetCadInstDescriptionAttr()
        {
            return sessionData.Entries[GetCadInstDescriptionAttrKey()];
        }

        public string GetCadInstActivateBomAttr()
        {
            return sessionData.Entries[GetCadInstActivateBomAttrKey()];
        }

        public string GetInst2DProdRelIdAttr()
        {
            return sessionData.Entries["Inst2DProdRelIdAttr"];
        }



        public string GetDocStructSubClass()
        {
            return sessionData.Entries[GetDocStructSubClassKey()];
        }

        public string GetGeometryLinkSubClass()
        {
            return sessionData.Entries[GetGeometryLinkSubClassKey()];
        }

        public string GetProcessProductLinkSubClass()
        {
            return sessionData.Entries[GetProcessProductLinkSubClassKey()];
        }

        public string GetProcessResourceLinkSubClass()
        {
            return sessionData.Entries[GetProcessResourceLinkSubClassKey()];
        }

        public string GetDrawingLinkSubClass()
        {
            return sessionData.Entries[GetDrawingLinkSubClassKey()];
        }

        public string GetDocStructMainClass()
        {
            return sessionData.Entries[GetDocStructMainClassKey()];
        }

        public string GetDocAuthoringTool()
        {
            return sessionData.Entries[GetDocAuthoringToolKey()];
        }

        public string GetExternalOwnerAttrName()
        {
            return sessionData.Entries["ExternalOwnerAttrName"];
        }

        public string GetExternalOwnerAttrValue()
        {
            return sessionData.Entries["ExternalOwnerAttrValue"];
        }

        public bool SetExternalOwnerAttrValue(string value)
        {
            // Null or empty values are ignored and reported as false. Otherwise the value is
            // stored through SetSessionConfig and true is returned.
            if (arasUtil.IsNullOrEmpty(value))
            {
                return false;
            }

            SetSessionConfig("ExternalOwnerAttrValue", value);

            return true;
        }

        public string GetPdmBomInstanceClass()
        {
            return sessionData.Entries["PdmBomInstanceClass"];
        }

        public string GetPdmCadInstanceClass()
        {
            return sessionData.Entries["PdmCadInstanceClass"];
        }

        public string GetInstanceConfigItemAttribute()
        {
            return sessionData.Entries["InstanceConfigItemAttribute"];
        }

        public string GetBomPartStructRelType()
        {
            return sessionData.Entries["BomPartStructRelType"];
        }

        public string GetCadStructureExpandAsSavedValue()
        {
            return sessionData.Entries["CadStructureExpandAsSavedValue"];
        }
        public string GetCadStructureExpandCurrentValue()
        {
            return sessionData.Entries["CadStructureExpandCurrentValue"];
        }
        public string GetCadStructureExpandReleasedValue()
        {
            return sessionData.Entries["CadStructureExpandReleasedValue"];
        }
        public string GetCadStructureExpandDefaultValue()
        {
            return sessionData.Entries["CadStructureExpandDefaultValue"];
        }

        public string GetBomPartStructMainClass()
        {
            return sessionData.Entries["BomPartStructMainClass"];
        }

        public string GetBomPartStructSubClass()
        {
            return sessionData.Entries["BomPartStructSubClass"];
        }

        // returns whether the given item type is the 'part' item type
        public bool IsPartType(string itemType)
        {
            if (GetPdmPartClass().Equals(itemType))
            {
                return true;
            }

            return false;
        }

        // return the 'Part' item type's name (e.g. "Part")
        public string GetPdmPartClass()
        {
            return sessionData.Entries["PdmPartClass"];
        }

        public string GetBomQuantityAttr()
        {
            return sessionData.Entries["BomQuantityAttr"];
        }

        public string GetUpdateQuantityMethod()
        {
            return sessionData.Entries["UpdateQuantityMethod"];
        }

        public string GetCadPartNumberAttr()
        {
            return sessionData.Entries[GetPartNumberAttributeKey()];
        }

        public string GetFilePartNumberAttr()
        {
            return sessionData.Entries[GetFilePartNumberAttrKey()];
        }

        public string GetDesignTableFileDocNumberAttr()
        {
            return sessionData.Entries[GetDesignTableFileDocNumberAttrKey()];
        }

        public bool IsUseConfigPartNumberAttrForGetConfigStruc()
        {
            string value = sessionData.Entries["UseConfigPartNumberAttrForGetConfigStruc"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public Item GetDefaultCadPermissionItem()
        {
            return cadDefaultPermissionItem;
        }
        public Item GetDefaultPartPermissionItem()
        {
            return partDefaultPermissionItem;
        }



        public string GetCadStandardPartAttribute()
        {
            return sessionData.Entries["CadStandardPartAttribute"];
        }

        public string GetPartStandardPartAttribute()
        {
            return sessionData.Entries["PartStandardPartAttribute"];
        }

        public string GetCadStandardPartAttributeValue()
        {
            return sessionData.Entries["CadStandardPartAttributeValue"];
        }

        public string GetPartStandardPartAttributeValue()
        {
            return sessionData.Entries["PartStandardPartAttributeValue"];
        }

        public string GetCadFamilyPartAttribute()
        {
            return sessionData.Entries["CadFamilyPartAttribute"];
        }

        public string GetCadFamilyPartAttributeValue()
        {
            return sessionData.Entries["CadFamilyPartAttributeValue"];
        }


        public string GetDocumentSupersedeAttr()
        {
            return sessionData.Entries[CatPrd2DAttributeKey];
        }

        public string GetDocumentSupersedeValue()
        {
            return sessionData.Entries[CatPrd2DAttributeTrueValueKey];
        }


        public string GetCadRelatedRelation()
        {
            return sessionData.Entries[GetDocStructRelTypeKey()];
        }

        public string GetCadRelatedRelation2()
        {
            return sessionData.Entries[GetProcessProductRelTypeKey()];
        }

        public string GetProcessResourcesRelation()
        {
            return sessionData.Entries[GetProcessResourcesRelTypeKey()];
        }

        public string GetModelLinkRelType()
        {
            return sessionData.Entries[GetModelLinkRelTypeKey()];
        }

        public string GetDesignTableRelType()
        {
            return sessionData.Entries[GetDesignTableRelTypeKey()];
        }

        public string GetDesignTableType()
        {
            return sessionData.Entries["CATDesignTableType"];
        }

        public string GetCadLinkCheckQueryAttribute()
        {
            return sessionData.Entries["CadLinkCheckQueryAttribute"];
        }

        public string GetDesignTableFileRelType()
        {
            return sessionData.Entries["CATDesignTableFileRelType"];
        }

        public string GetNativeFileAttribute()
        {
            return sessionData.Entries["NativeFileAttribute"];
        }

        public string GetLastModifiedOnAttrName()
        {
            return sessionData.Entries["LastModifiedOnAttrName"];
        }

        public string GetViewableFileAttribute()
        {
            return sessionData.Entries["ViewableFileAttribute"];
        }

        public string GetViewFileAttribute()
        {
            return sessionData.Entries["ViewFileAttribute"];
        }

        public string GetCadFilesRelation()
        {
            return sessionData.Entries["CadFilesRelation"];
        }

        public string GetCadFilesRelatedItemAttr()
        {
            return sessionData.Entries["CadFilesRelatedItemAttr"];
        }

        public string GetCadFilesStateAttr()
        {
            return sessionData.Entries["CADFilesStateAttr"];
        }

        public string GetCadFilesReadOnlyState()
        {
            return sessionData.Entries["CADFilesReadOnlyState"];
        }

        public string GetCadFilesCommentsAttr()
        {
            return sessionData.Entries["CADFilesCommentsAttr"];
        }

        public string GetCadFilesClassificationAttr()
        {
            return sessionData.Entries["CADFilesClassificationAttr"];
        }

        public bool IsAlignVersionsInCadStructure()
        {
            string value = sessionData.Entries["AlignVersionsInCadStructure"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        // returns the name of the standard part attribute for the given item type
        public string GetStandardPartAttributeForType(string itemType)
        {
            // The part class uses the part setting and the CAD type uses the CAD setting; any
            // other type gets null, which IsStandardPart treats as not standard.
            string attrName = null;

            if (itemType == GetPdmPartClass())
            {
                attrName = GetPartStandardPartAttribute();
            }
            else if (itemType == GetFileTypeAttrValue())
            {
                attrName = GetCadStandardPartAttribute();
            }
            else
            {
                attrName = null;
            }

            return attrName;
        }

        // returns the standard part attribute value that identifies a "standard part" for the given item type
        public string GetStandardPartAttributeValueForType(string itemType)
        {
            // Mirrors GetStandardPartAttributeForType and returns the value that marks a standard
            // part, or null for other types.
            string attrValue = null;

            if (itemType == GetPdmPartClass())
            {
                attrValue = GetPartStandardPartAttributeValue();
            }
            else if (itemType == GetFileTypeAttrValue())
            {
                attrValue = GetCadStandardPartAttributeValue();
            }
            else
            {
                attrValue = null;
            }

            return attrValue;
        }

        // returns the promote source/target states for 'Part', 'CAD' or the default item kind
        // (returns the cached dictionary directly, no copy is made)
        public void GetPromoteStates(out Dictionary<string, string> states, string itemKind = "")
        {
            // Each kind is parsed on its first request and cached for the instance. Any kind other
            // than "Part" or "CAD" uses the default pair of settings.
            if (itemKind == "Part")
            {
                if (partPromoteStates == null)
                {
                    ReadPromoteStates(out partPromoteStates, "PromotePartSourceStates", "PromotePartTargetStates");
                }

                states = partPromoteStates;
            }
            else if (itemKind == "CAD")
            {
                if (cadPromoteStates == null)
                {
                    ReadPromoteStates(out cadPromoteStates, "PromoteCADSourceStates", "PromoteCADTargetStates");
                }

                states = cadPromoteStates;
            }
            else
            {
                if (promoteStates == null)
                {
                    ReadPromoteStates(out promoteStates, "PromoteSourceStates", "PromoteTargetStates");
                }

                states = promoteStates;
            }
        }

        private void ReadPromoteStates(out Dictionary<string, string> states, string sourceKey, string targetKey)
        {
            // Pairs source and target states by position. An empty list on either side gives an
            // empty map, unequal counts throw, and a repeated source state throws.
            states = new Dictionary<string, string>();

            string sourceStates = sessionData.Entries[sourceKey];
            string targetStates = sessionData.Entries[targetKey];

            if (string.IsNullOrEmpty(sourceStates) || string.IsNullOrEmpty(targetStates))
            {
                return;
            }

            string[] sources = sourceStates.Split('|');
            string[] targets = targetStates.Split('|');

            if (sources.Length != targets.Length)
            {
                throw new PwbArasCommon.PwbException("PdmSessionInfo.GetPromoteStates -> different lengths (" + sources.Length + " / " + targets.Length + ") !", "");
            }

            for (int i = 0; i < sources.Length; i++)
            {
                string source = sources[i];
                if (states.ContainsKey(source))
                {
                    throw new PwbArasCommon.PwbException("PdmSessionInfo.GetPromoteStates -> promote source state '" + source + "' already exists !", "");
                }

                states.Add(source, targets[i]);
            }
        }

        public bool IsUseServerMethodsForAutoname()
        {
            string value = sessionData.Entries["UseServerMethodsForAutoname"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsPreventOverwritingFilesOfOtherUsers()
        {
            string value = sessionData.Entries["PreventOverwritingFilesOfOtherUsers"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsModifyConfigItems()
        {
            string value = sessionData.Entries["ModifyConfigItems"];

            return arasUtil.ReadBoolFlag(value, false);
        }


        public bool HasSessionValue(string key)
        {
            return sessionData.Entries.ContainsKey(key);
        }

        public string GetRequiredSessionValue(string key)
        {
            // Throws a PwbException naming the key instead of letting the dictionary fail.
            if (!HasSessionValue(key))
            {
                throw new PwbArasCommon.PwbException("Server configuration attribute '" + key + "' does not exist!", "");
            }
            return sessionData.Entries[key];
        }

        public string GetAttrUpdateDirection(string key)
        {
            // Mapping strings have three pipe-separated parts: name, direction and type, and part
            // 1 is the direction. An entry holding several comma-joined mappings splits into more
            // than three parts and throws.
            string[] parts = GetRequiredSessionValue(key).Split('|');

            if (parts.Length == 3)
            {
                return parts[1];
            }

            throw new PwbArasCommon.PwbException("PdmSessionInfo.GetAttrUpdateDirection ('" + key + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        public string GetAttrUpdateDirectionFromValue(string mappingString)
        {
            // Same rule applied to a single mapping string; "description|CadToPdm|File" gives
            // "CadToPdm".
            string[] parts = mappingString.Split('|');

            if (parts.Length == 3)
            {
                return parts[1];
            }

            throw new PwbArasCommon.PwbException("PdmSessionInfo.GetAttrUpdateDirectionFromValue ('" + mappingString + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        public string GetMappedAttrName(string key)
        {
            // Part 0 is the Innovator attribute name; the same three-part rule applies.
            string[] parts = GetRequiredSessionValue(key).Split('|');

            if (parts.Length == 3)
            {
                return parts[0];
            }

            throw new PwbArasCommon.PwbException("PdmSessionInfo.GetMappedAttrName ('" + key + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        public string GetMappedAttrNameFromValue(string mappingString)
        {
            string[] parts = mappingString.Split('|');

            if (parts.Length == 3)
            {
                return parts[0];
            }

            throw new PwbArasCommon.PwbException("PdmSessionInfo.GetMappedAttrNameFromValue ('" + mappingString + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        public string GetReferencedType(string key)
        {
            // Part 2 is the referenced type, "Part" or "File" after TransformAttrMappingPdmItem.
            string[] parts = GetRequiredSessionValue(key).Split('|');

            if (parts.Length == 3)
            {
                return parts[2];
            }

            throw new PwbArasCommon.PwbException("PdmSessionUti.GetReferencedType ('" + key + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        public string GetReferencedTypeFromValue(string mappingString)
        {
            string[] parts = mappingString.Split('|');

            if (parts.Length == 3)
            {
                return parts[2];
            }

            throw new PwbArasCommon.PwbException("PdmSessionUti.GetReferencedTypeFromValue ('" + mappingString + "') -> Wrong Number of Arguments (" + parts.Length + ") in mapping string", "");
        }

        // -------------------- debugging -----------------------------

        public void LogSet(HashSet<string> values, string header = "", int level = 1)
        {
            // Numbers the entries from 1. A null set is logged as "Set:null" rather than skipped.
            if (!arasUtil.IsNullOrEmpty(header))
            {
                Log(header, level);
            }

            if (values != null)
            {
                int i = 0;
                foreach (var value in values)
                {
                    Log(String.Concat((++i).ToString(), ": '", value, "'"), level);
                }
            }
            else
            {
                Log("Set:null", level);
            }
        }

        public void LogDictionary(IDictionary<string, string> values, string header = "", int level = 1)
        {
            // Same layout as LogSet, one "key -> value" line per entry.
            if (!arasUtil.IsNullOrEmpty(header))
            {
                Log(header, level);
            }

            if (values != null)
            {
                int i = 0;
                foreach (var entry in values)
                {
                    Log(String.Concat((++i).ToString(), ": '", entry.Key, "' -> '", entry.Value, "'"), level);
                }
            }
            else
            {
                Log("Dict:null", level);
            }
        }

        public void Log(string message, int level = 1)
        {
            WriteLog(message, level);
        }

        public void WriteLog(string message, int level = 1)
        {
            // Level 1 and below are always written. A higher level is written only when
            // GetTraceLevel is at least that level, with a suffix. Example: level 3 with
            // TraceLevel 2 is dropped, while TraceLevel 3 writes " (trace level 3)".
            if (tempFileWriter == null)
            {
                return;
            }

            bool write = true;
            string suffix = "";

            if (level > 1)
            {
                if (GetTraceLevel() >= level)
                {
                    suffix = " (trace level " + level + ")";
                }
                else
                {
                    write = false;
                }
            }

            if (write)
            {
                tempFileWriter.WriteLine(message + suffix, true);
            }
        }

        // -------------------- HashSet/Hashtable I/O --------------------

        public void WriteDictionary(TempFileWriter writer, IDictionary<string, string> values, string header)
        {
            // Delegates to PdmNodeUtil with the writer given rather than this session's writer.
            nodeUtil.LogDictionary(writer, values, header);

        }

        public TempFileWriter GetTempFileWriter()
        {
            return tempFileWriter;
        }

        public PdmTypeInfo GetItemLoader()
        {
            return typeInfo;
        }


        // ------------------------------------------------------------

        public Item GetUserItem(string id)
        {
            return GetCachedItemById("User", id);
        }

        // Innovator specific
        public Item GetCachedItemById(string itemType, string id)
        {
            // Cached in the shared session Items by ID alone, whatever the item type. A fetched
            // item goes through RequireItem before it is cached.
            Item item = null;

            if (!sessionData.Items.TryGetValue(id, out item))
            {
                item = innovator.getItemById(itemType, id);

                arasUtil.RequireItem(item, "Object of type '" + itemType + "' does not exist.", null);

                sessionData.Items.Add(id, item);
            }
            return item;
        }


        public string GetKeyAttribute()
        {
            return sessionData.Entries["keyAttribute"];
        }

        public string GetClassAttribute()
        {
            return sessionData.Entries["classAttribute"];
        }

        public string GetRelationshipAttribute()
        {
            return sessionData.Entries["relationshipAttribute"];
        }

        public List<string> GetIdentifyingAttributes()
        {
            return GetSessionValueList("IdentifyingAttributes");
        }

        public List<string> GetIdentifyingAttributes2D()
        {
            return GetSessionValueList("IdentifyingAttributes2D");
        }

        public string GetObjSupersededByAttr()
        {
            return sessionData.Entries["ObjSupersededByAttr"];
        }

        public bool IsSuperseded(Item item)
        {
            // An item counts as superseded when the configured superseded-by property is
            // non-empty.
            return !string.IsNullOrEmpty(item.getProperty(GetObjSupersededByAttr()));
        }


        public string GetExternalOwner(Item item)
        {
            return item.getProperty(GetExternalOwnerAttrName());
        }



        public string GetRevisionAttribute()
        {
            return sessionData.Entries["RevisionAttribute"];
        }

        public string GetReviseAs()
        {
            return sessionData.Entries["ReviseAs"];
        }

        public string GetDeleteRelatedFilesAs()
        {
            return sessionData.Entries["DeleteRelatedFilesAs"];
        }

        public bool IsDeleteOrphanFilesAtUpdate()
        {
            // Any value other than exactly "false", including "False", counts as on.
            if (sessionData.Entries["DeleteOrphanFilesAtUpdate"].Equals("false"))
            {
                return false;
            }
            return true;
        }

        public string GetReviseWithMethod()
        {
            return sessionData.Entries["ReviseWithMethod"];
        }

        public string GetStandardPartMethod()
        {
            return sessionData.Entries["CustomMethod_GetStandardPart"];
        }

        public string GetCheckCatiaEnvironmentMethod()
        {
            return sessionData.Entries["CustomMethod_CheckCatiaEnvironment"];
        }

        public string GetPreProcRelInstCreAttrsMethod()
        {
            return sessionData.Entries["CustomMethod_PreProcRelInstCreAttrs"];
        }

        public string GetPreProcBomInstAttrsMethod()
        {
            return sessionData.Entries["CustomMethod_PreProcBomInstAttrs"];
        }

        public bool IsRevisionIdentifyingAttr()
        {
            // Computed once and stored as "RevIsIdAttr" in the shared entries, so a cached session
            // reuses the answer. With the defaults, "major_rev" is not in "item_number", so it is
            // false.
            if (!sessionData.Entries.ContainsKey("RevIsIdAttr"))  // save value
            {
                string revisionAttr = GetRevisionAttribute();

                var identifyingAttrs = GetIdentifyingAttributes();

                if (identifyingAttrs.Contains(revisionAttr))
                {
                    sessionData.SetValue("RevIsIdAttr", "true");
                }
                else
                {
                    sessionData.SetValue("RevIsIdAttr", "false");
                }
            }

            string value = sessionData.Entries["RevIsIdAttr"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsRenameCadDocsRelatedToPart()
        {
            string value = sessionData.Entries["RenameCadDocsRelatedToPart"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsCheckAttributeValueLength()
        {
            string value = sessionData.Entries["CheckAttributeValueLength"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public int GetMaxQueryResults()
        {
            // Parsed as a short. Example: "500" gives 500. A missing setting (stored null) gives
            // 0, and "40000" overflows; that exception and any other are caught, giving 0.
            int maxResults = 0;

            try
            {
                string value = GetSessionValues()["MaxQueryResults"];
                if (value != null)
                {
                    maxResults = short.Parse(value);
                }
                else
                {
                    maxResults = 0;
                }

                if (value != null)
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.MaxQueryResults -> '" + value + "' / '" + maxResults + "'", true);
                }
                else
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.MaxQueryResults -> 'null' / '" + maxResults + "'", true);
                }
            }
            catch (Exception e)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.MaxQueryResults -> Exception: '" + e.Message + "' / '" + maxResults + "'", true);
                maxResults = 0;
            }

            return maxResults;
        }

        public int GetMaxCountResults()
        {
            // Same parsing and fallbacks as GetMaxQueryResults.
            int maxResults = 0;

            try
            {
                string value = GetSessionValues()["MaxCountResults"];
                if (value != null)
                {
                    maxResults = short.Parse(value);
                }
                else
                {
                    maxResults = 0;
                }

                if (value != null)
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.MaxCountResults -> '" + value + "' / '" + maxResults + "'", true);
                }
                else
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.MaxCountResults -> 'null' / '" + maxResults + "'", true);
                }
            }
            catch (Exception e)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.MaxCountResults -> Exception: '" + e.Message + "' / '" + maxResults + "'", true);
                maxResults = 0;
            }
            return maxResults;
        }


        public bool IsCheckForDuplicateInstanceNames()
        {
            // A missing configuration value is stored as null and reads as false.
            string value = GetSessionValues()["CheckForDuplicateInstanceNames"];

            if (arasUtil.IsNullOrEmpty(value))
                return false;
            return arasUtil.ReadBoolFlag(value, false);
        }

        public string GetQueryOrderByAttribute()
        {
            // A null or empty value becomes an empty string.
            string value = GetSessionValues()["QueryOrderByAttribute"];

            if (arasUtil.IsNullOrEmpty(value))
                return "";
            return value;
        }

        public string GetBomPartStructureLockUnlockRelatedItem()
        {
            // Empty unless in BOM part-structure mode and the value is "cad", "part" or "both".
            if (!IsUseBomPartStructure())
            {
                return "";
            }

            string value = GetSessionValues()["BomPartStructureLockUnlockRelatedItem"];

            if (arasUtil.IsNullOrEmpty(value) || (!value.Equals("cad") && !value.Equals("part") && !value.Equals("both")))
            {
                return "";
            }

            return value;
        }

        public string GetBomPartStructurePromoteRelatedItem()
        {
            // Needs BOM part-structure mode, or an NX session with NX_CreatePartMode "true". Even
            // then only "cad" passes, and anything else gives an empty string.
            if (!IsUseBomPartStructure() && (!IsNxClient() || !GetNxCreatePartMode().Equals("true")))
            {
                return "";
            }

            string value = GetSessionValues()["BomPartStructurePromoteRelatedItem"];
            if (arasUtil.IsNullOrEmpty(value) || !value.Equals("cad"))
            {
                return "";
            }

            return value;
        }

        public string GetFamilyLockUnlockRelatedMemberItem()
        {
            // Only "template", "member" or "both" pass; anything else becomes an empty string.
            string value = GetSessionValues()["FamilyLockUnlockRelatedMemberItem"];

            if (arasUtil.IsNullOrEmpty(value) || (!value.Equals("template") && !value.Equals("member") && !value.Equals("both")))
            {
                return "";
            }

            return value;
        }

        public string GetFamilyPromoteReviseRelatedMemberItem()
        {
            // Every non-empty value except "template" passes unchanged.
            string value = GetSessionValues()["FamilyPromoteReviseRelatedMemberItem"];
            if (arasUtil.IsNullOrEmpty(value) || value.Equals("template"))
            {
                return "";
            }

            return value;
        }

        public bool IsCadStructureCheckForPartAtDuplicate()
        {
            string value = sessionData.Entries["CadStructureCheckForPartAtDuplicate"];

            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsCatPartType(string classPath)
        {
            // This and the following type checks compare the full class path exactly, so a
            // trailing slash or different case does not match.
            string type = GetSessionValues()["CATPartType"];

            return classPath.Equals(type);
        }

        public bool IsCatProductType(string classPath)
        {
            string type = GetSessionValues()["CATProductType"];

            return classPath.Equals(type);
        }

        public bool IsCatDrawingType(string classPath)
        {
            string type = GetSessionValues()["CATDrawingType"];

            return classPath.Equals(type);
        }

        public bool IsCatV4ModelType(string classPath)
        {
            string type = GetSessionValues()["CATV4ModelType"];

            return classPath.Equals(type);
        }


        public bool IsCatalogType(string classPath)
        {
            string type = GetSessionValues()["CatalogType"];

            return classPath.Equals(type);
        }


        public bool IsCatProcessType(string classPath)
        {
            string type = GetSessionValues()["CATProcessType"];

            return classPath.Equals(type);
        }


        public bool IsGenericShapeType1(string classPath)
        {
            string type = GetSessionValues()["GenericShapeType1"];

            return classPath.Equals(type);
        }


        public bool IsGenericShapeType2(string classPath)
        {
            string type = GetSessionValues()["GenericShapeType2"];

            return classPath.Equals(type);
        }

        public bool IsGenericShapeType3(string classPath)
        {
            string type = GetSessionValues()["GenericShapeType3"];

            return classPath.Equals(type);
        }

        public bool IsGenericShapeType4(string classPath)
        {
            string type = GetSessionValues()["GenericShapeType4"];

            return classPath.Equals(type);
        }

        public bool IsGenericShapeType5(string classPath)
        {
            string type = GetSessionValues()["GenericShapeType5"];

            return classPath.Equals(type);
        }

        public bool IsFamilyTemplateType(string classPath)
        {
            // Exact comparison with the family template class path, "/CAD/Mechanical/Partfamily"
            // by default.
            string type = GetSessionValues()["FamilyTemplate"];

            return classPath.Equals(type);
        }
        public void SetPdmAttrsToReturn(string[] attrNames)
        {
            // An empty array or a lone "-" selects every attribute. A lone "NONE" selects none,
            // because the all-flag is cleared and the requested list stays empty. Otherwise each
            // name is recorded, with repeats collapsing to one entry.
            requestedPdmAttrs.Clear();

            if (attrNames.Length == 0 || (attrNames.Length == 1 && attrNames[0].Equals("-")))  // return empty attr list for performance test
            {
                returnAllPdmAttrs = true;
                return;
            }

            returnAllPdmAttrs = false;

            if (attrNames.Length == 1 && attrNames[0].Equals("NONE")) // return superseded only
            {
                return;
            }

            foreach (string attrName in attrNames)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.SetPdmAttrsToReturn -> '" + attrName + "'", true);

                if (requestedPdmAttrs.ContainsKey(attrName))
                {
                    requestedPdmAttrs[attrName] = attrName;
                }
                else
                {
                    requestedPdmAttrs.Add(attrName, attrName);
                }
            }
        }

        public bool IsPdmAttrToReturn(string attrName)
        {
            // While the all-flag is set, any name passes.
            if (returnAllPdmAttrs)  // complete list special case
            {
                return true;
            }

            if (requestedPdmAttrs.ContainsKey(attrName))
            {
                return true;
            }

            return false;
        }


        public bool IsReturnAllPdmAttrs()
        {
            return returnAllPdmAttrs;
        }

        public HashSet<string> GetDefaultItemAttributes()
        {
            // Filled once with the fixed identification attributes, plus the superseded-by
            // attribute when set and the claimed-new-generation attribute when that feature is
            // enabled at the time of the first call.
            if (defaultItemAttributes.Count == 0)
            {
                defaultItemAttributes.Add("id");
                defaultItemAttributes.Add("config_id");
                defaultItemAttributes.Add("type");
                defaultItemAttributes.Add("classification");
                defaultItemAttributes.Add("keyed_name");
                defaultItemAttributes.Add("state");
                defaultItemAttributes.Add("locked_by_id");

                if (!arasUtil.IsNullOrEmpty(GetObjSupersededByAttr()))
                {
                    defaultItemAttributes.Add(GetObjSupersededByAttr());
                }

                if (IsClaimAsNewGenerationEnabled())
                    defaultItemAttributes.Add(GetClaimedIsNewGenAttr());
            }

            return defaultItemAttributes;
        }

        public HashSet<string> GetDefaultRevisionAttributes()
        {
            // Filled once; the revision attribute is the one configured at the time of the first
            // call.
            if (defaultRevisionAttributes.Count == 0)
            {
                defaultRevisionAttributes.Add("generation");
                defaultRevisionAttributes.Add(GetRevisionAttribute());
                defaultRevisionAttributes.Add("is_current");
            }

            return defaultRevisionAttributes;
        }

        public HashSet<string> GetDefaultRelationshipAttributes()
        {
            // source_id and related_id identify the two ends of a relationship item.
            if (defaultRelationshipAttributes.Count == 0)
            {
                defaultRelationshipAttributes.Add("source_id");
                defaultRelationshipAttributes.Add("related_id");
            }

            return defaultRelationshipAttributes;
        }


        /// <summary>
        /// Collects the attributes that identify and map an item of the given type: CAD type, part
        /// class, or CAD structure relationship with a position index. For CAD it walks the
        /// standard mapping list. Example: an entry "description|CadToPdm|File,name|PdmToCad|Part"
        /// adds "description" for CAD items and "name" for parts. User mapping config strings must
        /// have three parts, or GetReferencedTypeFromValue throws.
        /// </summary>
        private void GetConfigItemConfigAttrs(string itemType, bool isVersioned, ref HashSet<string> attrNames)
        {
            List<string> collectedAttrs = new List<string>();

            if (itemType.Equals(GetFileTypeAttrValue()))
            {
                //CAD Part
                collectedAttrs.Add(GetFilePartNumberAttr());
                var identifyingAttrs = GetIdentifyingAttributes();
                collectedAttrs.AddRange(identifyingAttrs);

                // LDM-658, LDM-659
                collectedAttrs.Add(GetNativeFileAttribute());
                collectedAttrs.Add(GetLastModifiedOnAttrName());

                collectedAttrs.Add(GetExternalOwnerAttrName());

                if (IsUseMultishape())
                {
                    collectedAttrs.Add(GetRequiredSessionValue("SpecificCadFilesAttr"));
                }

                if (!string.IsNullOrEmpty(GetRequiredSessionValue("ExternalCadFormatAttr")))
                {
                    collectedAttrs.Add(GetRequiredSessionValue("ExternalCadFormatAttr"));
                }

                string standardAttrNamesKey;

                // Standard PDM attribute mapping
                standardAttrNamesKey = GetStandardAttributeNames();
                // The key is the list name from the Values table. Each listed CAD attribute name
                // is looked up again to get its comma-joined mapping strings.
                if (!string.IsNullOrEmpty(standardAttrNamesKey) && HasSessionValue(standardAttrNamesKey))
                {
                    foreach (string attrName in GetRequiredSessionValue(standardAttrNamesKey).Split(','))
                    {
                        if (HasSessionValue(attrName))
                        {
                            foreach (string mappingString in GetRequiredSessionValue(attrName).Split(','))
                            {
                                string[] parts = mappingString.Split('|');
                                if (parts.Length == 3 && parts[2] == "File")
                                {
                                    collectedAttrs.Add(parts[0]);
                                }
                            }
                        }
                    }
                }

                // Mapping from dlg to  CAD
                List<CatiaLabelMapping> userMappings = GetUserAttributeMappings();
                if ((userMappings != null) && (userMappings.Count > 0))
                {
                    foreach (CatiaLabelMapping mapping in userMappings)
                    {
                        if (GetReferencedTypeFromValue(mapping.ConfigString) == "File")   //LDM-721
                        {
                            collectedAttrs.Add(mapping.InnovatorName);
                        }
                    }
                }

                // Inertia attribute mapping
                if (HasSessionValue(GetInertiaAttributeNames()))
                {
                    // Init writes an entry for every inertia name it lists, so each lookup here
                    // finds its mapping string.
                    foreach (string attrName in GetRequiredSessionValue(GetInertiaAttributeNames()).Split(','))
                    {
                        foreach (string mappingString in GetRequiredSessionValue(attrName).Split(','))
                        {
                            string[] parts = mappingString.Split('|');
                            if (parts.Length == 3 && (parts[2] == "File"))  //LDM-721
                            {
                                collectedAttrs.Add(parts[0]);
                            }
                        }
                    }
                }


                // Drawing attribute mapping
                foreach (DrawingAttribute mapping in GetDrawingAttributeMappings())
                {
                    if (mapping.RelationType == GetFileTypeAttrValue())
                    {
                        collectedAttrs.Add(mapping.InnovatorName);
                    }
                }
            }
            else if (itemType.Equals(GetPdmPartClass()))     //Part 
            {
                collectedAttrs.Add(GetCadPartNumberAttr());
                collectedAttrs.AddRange(GetIdentifyingAttributes());

                collectedAttrs.Add(GetExternalOwnerAttrName());

                if (IsUseMultishape())
                {
                    collectedAttrs.Add(GetRequiredSessionValue("MultishapeInfoAttr"));
                }

                string standardAttrNamesKey;

                // Standard PDM attribute mapping
                standardAttrNamesKey = GetStandardAttributeNames();
                if (!string.IsNullOrEmpty(standardAttrNamesKey) && HasSessionValue(standardAttrNamesKey))
                {
                    foreach (string attrName in GetRequiredSessionValue(standardAttrNamesKey).Split(','))
                    {
                        if (HasSessionValue(attrName))
                        {
                            foreach (string mappingString in GetRequiredSessionValue(attrName).Split(','))
                            {
                                string[] parts = mappingString.Split('|');
                                if (parts.Length == 3 && parts[2] == "Part")
                                {
                                    collectedAttrs.Add(parts[0]);
                                }
                            }
                        }
                    }
                }

                // Mapping from dlg to  PART
                List<CatiaLabelMapping> userMappings = GetUserAttributeMappings();
                if (userMappings.Count > 0)
                {
                    foreach (CatiaLabelMapping mapping in userMappings)
                    {
                        if (GetReferencedTypeFromValue(mapping.ConfigString) == "Part")
                        {
                            collectedAttrs.Add(mapping.InnovatorName);
                        }
                    }
                }

                // Inertia attribute mapping
                if (HasSessionValue(GetInertiaAttributeNames()))
                {
                    foreach (string attrName in GetRequiredSessionValue(GetInertiaAttributeNames()).Split(','))
                    {
                        foreach (string mappingString in GetRequiredSessionValue(attrName).Split(','))
                        {
                            string[] parts = mappingString.Split('|');
                            if (parts.Length == 3 && parts[2] == "Part")
                            {
                                collectedAttrs.Add(parts[0]);
                            }
                        }
                    }
                }

                // Drawing attribute mapping
                foreach (DrawingAttribute mapping in GetDrawingAttributeMappings())
                {
                    if (mapping.RelationType == GetPdmPartClass())
                    {
                        collectedAttrs.Add(mapping.InnovatorName);
                    }
                }
            }
            else if (itemType.Equals(GetDocStructMainClass()) && !string.IsNullOrEmpty(GetPositionIndexAttr()))  // LDM-777
            {
                // Relationship items of the CAD structure class carry only the position index when
                // one is configured.
                collectedAttrs.Add(GetPositionIndexAttr());
            }

            // The defaults go into the caller's set first. Versioned types get generation,
            // revision and is_current, and others get source_id and related_id. Collected names
            // follow, skipping any already present.
            attrNames.UnionWith(GetDefaultItemAttributes());

            if (isVersioned)
            {
                attrNames.UnionWith(GetDefaultRevisionAttributes());
            }
            else
            {
                attrNames.UnionWith(GetDefaultRelationshipAttributes());
            }

            foreach (string attrName in collectedAttrs)
            {
                if (!attrNames.Contains(attrName))
                {
                    attrNames.Add(attrName);
                }
            }
        }


        private void GetConfiguredPdmAttributes(string itemType, ref HashSet<string> attrNames)
        {
            // Adds the pipe-separated names from "GetPdmAttributes_<itemType>" to the set. A
            // missing setting adds nothing.
            string configKey = GetPdmAttributesPrefix + itemType;
            string configuredAttrs = GetConfigValue(configKey);

            if (configuredAttrs != null)
            {
                string[] names = configuredAttrs.Split('|');

                if (names.Length > 0)
                {

                    foreach (string name in names)
                    {
                        if (!attrNames.Contains(name))
                        {
                            attrNames.Add(name);
                        }
                    }
                }
            }
        }


        public string GetPdmAttributesString(string itemType, bool isVersioned, bool onlyConfigured)
        {
            // Returns null when the type has no "GetPdmAttributes_" setting, meaning no attribute
            // restriction, and the comma-joined names otherwise. Example: "GetPdmAttributes_Part"
            // set to "name|weight" with onlyConfigured true gives "name,weight".
            bool isComplete = true; // will be set to false, if the result reflects a non-complete list
            HashSet<string> attrNames = new HashSet<string>();

            GetPdmAttributes(itemType, isVersioned, out isComplete, ref attrNames, onlyConfigured);

            if (!isComplete)  // collected specific attributes
            {
                return JoinAttributes(attrNames);
            }
            else // Return empty list of attributes
            {
                return null;
            }
        }

        public void GetPdmAttributes(string itemType, bool isVersioned, out bool isComplete, ref HashSet<string> attrNames, bool onlyConfigured)
        {
            // isComplete true means the type has no configured attribute list and attrNames is
            // left unchanged. Otherwise the configured names are added, plus the identification
            // and mapping attributes unless onlyConfigured.
            string configKey = GetPdmAttributesPrefix + itemType;

            var configuredValue = GetConfigValue(configKey);
            if (configuredValue == null)
            {
                isComplete = true;
                return;
            }
            else
            {
                isComplete = false;
            }

            HashSet<string> configItemAttrs = new HashSet<string>();
            GetConfigItemConfigAttrs(itemType, isVersioned, ref configItemAttrs);

            HashSet<string> configuredAttrs = new HashSet<string>();
            GetConfiguredPdmAttributes(itemType, ref configuredAttrs);

            if (onlyConfigured)
            {
                attrNames.UnionWith(configuredAttrs);
            }
            else
            {
                attrNames.UnionWith(configItemAttrs);
                attrNames.UnionWith(configuredAttrs);
            }
        }


        public List<string> GetConfigItemConfigAttrList(string itemType, bool isVersioned)
        {
            // Copies the identification and mapping attributes into a list; a HashSet gives no
            // ordering guarantee.
            List<string> attrList = new List<string>();

            HashSet<string> attrNames = new HashSet<string>();
            GetConfigItemConfigAttrs(itemType, isVersioned, ref attrNames);

            foreach (string attrName in attrNames)
            {
                attrList.Add(attrName);
            }

            return attrList;
        }


        public string GetPdmAttributesString(string itemType, bool isVersioned, string additionalAttrs)
        {
            // Extra names are split on "|", and if that gives one part, on "," instead. So "a,b"
            // gives a and b, while "a|b,c" gives "a" and "b,c".
            HashSet<string> attrNames = new HashSet<string>();
            if (additionalAttrs != null)
            {
                string[] names = additionalAttrs.Split('|');
                if (names.Length == 1)
                {
                    names = additionalAttrs.Split(',');
                }
                if (names.Length > 0)
                {
                    foreach (string name in names)
                    {
                        if (!attrNames.Contains(name))
                        {
                            attrNames.Add(name);
                        }
                    }
                }
            }

            GetConfigItemConfigAttrs(itemType, isVersioned, ref attrNames);

            return JoinAttributes(attrNames);
        }

        private string JoinAttributes(HashSet<string> attrNames)
        {
            // Comma-joins the names with no trailing separator; an empty set gives an empty
            // string.
            StringBuilder sb = new StringBuilder();

            int count = 0;
            foreach (string attrName in attrNames)
            {
                sb.Append(attrName);
                if (++count < attrNames.Count)
                {
                    sb.Append(",");
                }
            }

            return sb.ToString();
        }

        private List<string> GetSessionValueList(string key)
        {
            // Splits a pipe-separated entry and drops empty parts, so "a||b|" gives a and b. The
            // key must exist in Entries.
            List<string> values = new List<string>();
            string value = sessionData.Entries[key];

            if (string.IsNullOrEmpty(value))
            {
                return values;
            }

            foreach (string part in value.Split('|'))
            {
                if (!string.IsNullOrEmpty(part))
                {
                    values.Add(part);
                }
            }

            return values;
        }

        // ---------------------- retrieve other PDM stuff ----------------------

        private void PrepareEnvironmentSpecificAttrs()
        {
            // A non-empty table, for instance from a cached session, is kept as it is. The flag
            // stored just before this call chooses which table is built.
            if (sessionData.Values != null && sessionData.Values.Count > 0) { return; }

            sessionData.Values = new Dictionary<string, string>();

            // Both tables have the same logical keys but different session key names or attribute
            // defaults. For example, FilePartNumberAttr maps to "CatiaCadFilePartNumberAttr" here
            // and to "CadFilePartNumberAttr" in the generic table.
            if (IsUseCatiaSpecificAttributes())   // use special attributes for Catia
            {
                sessionData.Values.Add("InstNamePdmAttr", "pwb_catia_instance_name");

                sessionData.Values.Add("InstanceNamePwbInfoAttr", "CatiaInstanceName");
                sessionData.Values.Add("OrigInstNamePwbInfoAttr", "OrigCatiaInstanceName");

                sessionData.Values.Add("InstDescrNamePwbInfoAttr", "CatiaInstanceDescription");
                sessionData.Values.Add("InstActivateNamePwbInfoAttr", "CatiaInstanceActivateBOM");
                sessionData.Values.Add("ActivateBomStatePwbInfoAttr", "CatiaActivateBomState");

                sessionData.Values.Add("InstanceNamesPwbInfoAttr", "CatiaInstanceNames");
                sessionData.Values.Add("OrigInstNamesPwbInfoAttr", "OrigCatiaInstanceNames");
                sessionData.Values.Add("InstDescrNamesPwbInfoAttr", "CatiaInstanceDescriptions");
                sessionData.Values.Add("ActivateBomStatesPwbInfoAttr", "CatiaActivateBomStates");

                sessionData.Values.Add("MatrixAttrName", "CatiaMatrix");
                sessionData.Values.Add("MatrixIndexAttrName", "CatiaMatrixIndices");

                sessionData.Values.Add("StdPropsAttribute", "CatiaStdProps");

                sessionData.Values.Add("PartNumberPwbAttribute", "CatiaPartNumber");

                sessionData.Values.Add("DrwAttrNamesPwbAttr", "CatiaDrwAttrNames");
                sessionData.Values.Add("DrwAttrValuesPwbAttr", "CatiaDrwAttrValues");

                sessionData.Values.Add("FileNamePwbAttr", "CatiaFileName");
                sessionData.Values.Add("StandardAttributeNames", "CatiaStandardAttributes");

                sessionData.Values.Add("UDPNamesAttribute", "CatiaUDPNames");
                sessionData.Values.Add("UDPDisplayNamesAttribute", "CatiaUDPDisplayNames");
                sessionData.Values.Add("UDPValuesAttribute", "CatiaUDPValues");
                sessionData.Values.Add("UDPDirectionsAttribute", "CatiaUDPUpdateDirection");

                sessionData.Values.Add("OldFileNamePwbAttr", "PwbOldCatiaFileName");
                sessionData.Values.Add("CadUnitPwbAttr", "CatiaUnit");

                // rel types
                sessionData.Values.Add("DocStructRelType", "CatiaDocStructRelType");
                sessionData.Values.Add("DocToDrwRelType", "CatiaDocToDrwRelType");
                sessionData.Values.Add("ModelLinkRelType", "CatiaModelLinkRelType");
                sessionData.Values.Add("DesignTableRelType", "CatiaDesignTableRelType");
                sessionData.Values.Add("DocStructMainClass", "CatiaDocStructMainClass");
                sessionData.Values.Add("DocStructSubClass", "CatiaDocStructSubClass");
                sessionData.Values.Add("GeometryLinkSubClass", "CatiaGeometryLinkSubClass");
                sessionData.Values.Add("DrawingLinkSubClass", "CatiaDrawingLinkSubClass");
                sessionData.Values.Add("ProcessProductLinkSubClass", "CatiaProcessProductLinkSubClass");
                sessionData.Values.Add("ProcessResourceLinkSubClass", "CatiaProcessResourceLinkSubClass");
                sessionData.Values.Add("DocAuthoringTool", "CatiaDocAuthoringTool");

                sessionData.Values.Add("ProcessProductRelType", "CatiaProcessProductRelType");
                sessionData.Values.Add("ProcessResourcesRelType", "CatiaProcessResourcesRelType");

                // cad lib names
                sessionData.Values.Add("BomInstTrafoAttr", "CatiaTrafoAttr");

                sessionData.Values.Add("BomInstNameAttr", "CatiaInstanceNameAttribute");
                sessionData.Values.Add("BomInstNameAttrVal", "pwb_catia_instance_name");

                sessionData.Values.Add("BomInstDescriptionAttr", "CatiaInstanceDescriptionAttribute");
                sessionData.Values.Add("BomInstDescriptionAttrVal", "pwb_catia_instance_description");

                sessionData.Values.Add("BomInstActivateBomAttr", "BomInstActivateBomAttribute");
                sessionData.Values.Add("BomInstActivateBomAttrVal", "");

                sessionData.Values.Add("DocStructTrafoAttr", "CatiaDocStructTrafoAttr");

                sessionData.Values.Add("DocStructInstanceNameAttr", "CatiaDocStructInstanceNameAttribute");
                sessionData.Values.Add("DocStructInstanceNameAttrVal", "pwb_catia_instance_name");

                sessionData.Values.Add("DocStructInstanceDescriptionAttr", "CatiaDocStructInstanceDescriptionAttribute");
                sessionData.Values.Add("DocStructInstanceDescriptionAttrVal", "pwb_catia_instance_description");

                sessionData.Values.Add("CadInstTrafoAttr", "CatiaCadInstTrafoAttr");

                sessionData.Values.Add("CadInstNameAttr", "CatiaCadInstNameAttribute");

                sessionData.Values.Add("CadInstDescriptionAttr", "CatiaCadInstDescriptionAttribute");

                sessionData.Values.Add("CadInstActivateBomAttr", "CatiaInstActivateBomAttribute");
                sessionData.Values.Add("CadInstActivateBomAttrVal", "");

                // Order important for LDM-763
                sessionData.Values.Add("PartNumberAttribute", "catiaPartNumberAttribute");
                sessionData.Values.Add("FilePartNumberAttr", "CatiaCadFilePartNumberAttr");

                sessionData.Values.Add("DesignTableFileDocNumberAttr", "CatiaDesignTableFileDocNumberAttr");

                sessionData.Values.Add("FileTypeAttr", "CatiaFileType");    // only valid if mapped via 'CADStandardAttributes' method !

                sessionData.Values.Add("DescriptionReferenceAttr", "CatiaDescriptionReference");

                sessionData.Values.Add("DrawingPdmDocAttr", "CatiaDrawingPdmDocAttributes");
                sessionData.Values.Add("DrawingCadFileAttr", "CatiaDrawingCadFileAttributes");

                sessionData.Values.Add("DefinitionAttr", "CatiaDefinition");     // important for update from cad
                sessionData.Values.Add("NomenclatureAttr", "CatiaNomenclature");
                sessionData.Values.Add("RevisionAttr", "CatiaRevision");
                sessionData.Values.Add("StdAttrNameAttr", "pwb_catia_name");
                sessionData.Values.Add("UsrAttrLabelAttr", "pwb_catia_label");

                sessionData.Values.Add("PropertiesTag", "catiaProperties");
                sessionData.Values.Add("MatrixTag", "catiaMatrix");
                sessionData.Values.Add("DesignTableTag", "catiaDesignTable");

                sessionData.Values.Add("RefFileNodeAttr", "refCatiaFileNodeForSync");
                sessionData.Values.Add("RefFileNodesAttr", "refCatiaFileNodesForSync");
            }
            else
            {
                sessionData.Values.Add("InstNamePdmAttr", "pwb_cad_instance_name");

                sessionData.Values.Add("InstanceNamePwbInfoAttr", "CadInstanceName");
                sessionData.Values.Add("OrigInstNamePwbInfoAttr", "OrigCadInstanceName");

                sessionData.Values.Add("InstDescrNamePwbInfoAttr", "CadInstanceDescription");
                sessionData.Values.Add("InstActivateNamePwbInfoAttr", "CadInstanceActivateBOM");
                sessionData.Values.Add("ActivateBomStatePwbInfoAttr", "CadActivateBomState");

                sessionData.Values.Add("InstanceNamesPwbInfoAttr", "CadInstanceNames");
                sessionData.Values.Add("OrigInstNamesPwbInfoAttr", "OrigCadInstanceNames");
                sessionData.Values.Add("InstDescrNamesPwbInfoAttr", "CadInstanceDescriptions");
                sessionData.Values.Add("ActivateBomStatesPwbInfoAttr", "CadActivateBomStates");

                sessionData.Values.Add("MatrixAttrName", "CadMatrix");
                sessionData.Values.Add("MatrixIndexAttrName", "CadMatrixIndices");

                sessionData.Values.Add("StdPropsAttribute", "CadStdProps");

                sessionData.Values.Add("PartNumberPwbAttribute", "CadPartNumber");

                sessionData.Values.Add("DrwAttrNamesPwbAttr", "CadDrwAttrNames");
                sessionData.Values.Add("DrwAttrValuesPwbAttr", "CadDrwAttrValues");

                sessionData.Values.Add("FileNamePwbAttr", "CadFileName");
                sessionData.Values.Add("StandardAttributeNames", "CadStandardAttributes");

                sessionData.Values.Add("UDPNamesAttribute", "CadUDPNames");
                sessionData.Values.Add("UDPDisplayNamesAttribute", "CadUDPDisplayNames");
                sessionData.Values.Add("UDPValuesAttribute", "CadUDPValues");
                sessionData.Values.Add("UDPDirectionsAttribute", "CadUDPUpdateDirection");

                sessionData.Values.Add("OldFileNamePwbAttr", "PwbOldCadFileName");
                sessionData.Values.Add("CadUnitPwbAttr", "CadUnit");

                // rel types
                sessionData.Values.Add("DocStructRelType", "CadDocStructRelType");
                sessionData.Values.Add("DocToDrwRelType", "CadDocToDrwRelType");
                sessionData.Values.Add("ModelLinkRelType", "CadModelLinkRelType");
                sessionData.Values.Add("DesignTableRelType", "CadDesignTableRelType");
                sessionData.Values.Add("DocStructMainClass", "CadDocStructMainClass");
                sessionData.Values.Add("DocStructSubClass", "CadDocStructSubClass");
                sessionData.Values.Add("GeometryLinkSubClass", "CadGeometryLinkSubClass");
                sessionData.Values.Add("DrawingLinkSubClass", "CadDrawingLinkSubClass");
                sessionData.Values.Add("ProcessProductLinkSubClass", "CadProcessProductLinkSubClass");
                sessionData.Values.Add("ProcessResourceLinkSubClass", "CadProcessResourceLinkSubClass");
                sessionData.Values.Add("DocAuthoringTool", "CadDocAuthoringTool");

                sessionData.Values.Add("ProcessProductRelType", "CadProcessProductRelType");
                sessionData.Values.Add("ProcessResourcesRelType", "CadProcessResourcesRelType");

                // cad lib names
                sessionData.Values.Add("BomInstTrafoAttr", "BomInstTrafoAttr");

                sessionData.Values.Add("BomInstNameAttr", "BomInstNameAttribute");
                sessionData.Values.Add("BomInstNameAttrVal", "pwb_cad_instance_name");

                sessionData.Values.Add("BomInstDescriptionAttr", "BomInstDescriptionAttribute");
                sessionData.Values.Add("BomInstDescriptionAttrVal", "pwb_cad_instance_description");

                sessionData.Values.Add("BomInstActivateBomAttr", "BomInstActivateBomAttribute");
                sessionData.Values.Add("BomInstActivateBomAttrVal", "");

                sessionData.Values.Add("DocStructTrafoAttr", "CadDocStructTrafoAttr");

                sessionData.Values.Add("DocStructInstanceNameAttr", "CadDocStructInstanceNameAttribute");
                sessionData.Values.Add("DocStructInstanceNameAttrVal", "pwb_cad_instance_name");

                sessionData.Values.Add("DocStructInstanceDescriptionAttr", "CadDocStructInstanceDescriptionAttribute");
                sessionData.Values.Add("DocStructInstanceDescriptionAttrVal", "pwb_cad_instance_description");

                sessionData.Values.Add("CadInstTrafoAttr", "CadInstTrafoAttr");

                sessionData.Values.Add("CadInstNameAttr", "CadInstNameAttribute");

                sessionData.Values.Add("CadInstDescriptionAttr", "CadInstDescriptionAttribute");

                sessionData.Values.Add("CadInstActivateBomAttr", "CadInstActivateBomAttribute");
                sessionData.Values.Add("CadInstActivateBomAttrVal", "");


                // Order important for LDM-763
                sessionData.Values.Add("PartNumberAttribute", "cadPartNumberAttribute");
                sessionData.Values.Add("FilePartNumberAttr", "CadFilePartNumberAttr");

                sessionData.Values.Add("DesignTableFileDocNumberAttr", "CadDesignTableFileDocNumberAttr");

                sessionData.Values.Add("FileTypeAttr", "CadFileType");    // only valid if mapped via 'CADStandardAttributes' method !

                sessionData.Values.Add("DescriptionReferenceAttr", "CadDescriptionReference");

                sessionData.Values.Add("DrawingPdmDocAttr", "CadDrawingPdmDocAttributes");
                sessionData.Values.Add("DrawingCadFileAttr", "CadDrawingCadFileAttributes");

                sessionData.Values.Add("DefinitionAttr", "CadDefinition");     // important for update from cad
                sessionData.Values.Add("NomenclatureAttr", "CadNomenclature");
                sessionData.Values.Add("RevisionAttr", "CadRevision");
                sessionData.Values.Add("StdAttrNameAttr", "pwb_cad_name");
                sessionData.Values.Add("UsrAttrLabelAttr", "pwb_cad_label");

                sessionData.Values.Add("PropertiesTag", "cadProperties");
                sessionData.Values.Add("MatrixTag", "cadMatrix");
                sessionData.Values.Add("DesignTableTag", "cadDesignTable");

                sessionData.Values.Add("RefFileNodeAttr", "refCadFileNodeForSync");
                sessionData.Values.Add("RefFileNodesAttr", "refCadFileNodesForSync");
            }
        }

        // CAD Doc Attributes

        public string GetRefFileNodesAttr()
        {
            // The getters from here on read the Values table. They return session key names, tags
            // or fixed attribute names for this client variant, not configured values.
            return sessionData.Values["RefFileNodesAttr"];
        }

        public string GetRefFileNodeAttr()
        {
            return sessionData.Values["RefFileNodeAttr"];
        }

        public string GetRevisionAttr()
        {
            return sessionData.Values["RevisionAttr"];
        }

        // CAD Item Attributes
        public string GetNomenclatureAttr()
        {
            return sessionData.Values["NomenclatureAttr"];
        }

        public string GetDefinitionAttr()
        {
            return sessionData.Values["DefinitionAttr"];
        }

        public string GetDesignTableTag()
        {
            return sessionData.Values["DesignTableTag"];
        }


        public string GetMatrixTag()
        {
            return sessionData.Values["MatrixTag"];
        }

        public string GetPropertiesTag()
        {
            return sessionData.Values["PropertiesTag"];
        }

        // useful cad doc attribute configs
        public string GetUsrAttrLabelAttr()
        {
            return sessionData.Values["UsrAttrLabelAttr"];
        }

        public string GetStdAttrNameAttr()
        {
            return sessionData.Values["StdAttrNameAttr"];
        }

        public string GetDescriptionReferenceAttr()
        {
            return sessionData.Values["DescriptionReferenceAttr"];
        }

        public string GetFileTypeAttr()
        {
            // Returns the key, not the type name; GetFileTypeAttrValue uses it to read the CAD
            // type from Entries.
            return sessionData.Values["FileTypeAttr"];
        }

        // CAD attribute names

        public string GetDesignTableFileDocNumberAttrKey()
        {
            return sessionData.Values["DesignTableFileDocNumberAttr"];
        }

        public string GetFilePartNumberAttrKey()
        {
            // Key getters like this one are combined with Entries by the value getters, e.g.
            // GetFilePartNumberAttr gives "item_number" by default.
            return sessionData.Values["FilePartNumberAttr"];
        }

        public string GetPartNumberAttributeKey()
        {
            return sessionData.Values["PartNumberAttribute"];
        }

        public string GetCadInstDescriptionAttrKey()
        {
            return sessionData.Values["CadInstDescriptionAttr"];
        }

        public string GetCadInstActivateBomAttrVal()
        {
            return sessionData.Values["CadInstActivateBomAttrVal"];
        }

        public string GetCadInstActivateBomAttrKey()
        {
            return sessionData.Values["CadInstActivateBomAttr"];
        }

        public string GetCadInstNameAttrKey()
        {
            return sessionData.Values["CadInstNameAttr"];
        }

        public string GetCadInstTrafoAttrKey()
        {
            return sessionData.Values["CadInstTrafoAttr"];
        }

        public string GetDocStructInstanceDescriptionAttrVal()
        {
            return sessionData.Values["DocStructInstanceDescriptionAttrVal"];
        }

        public string GetDocStructInstanceDescriptionAttrKey()
        {
            return sessionData.Values["DocStructInstanceDescriptionAttr"];
        }

        public string GetDocStructInstanceNameAttrVal()
        {
            return sessionData.Values["DocStructInstanceNameAttrVal"];
        }

        public string GetDocStructInstanceNameAttrKey()
        {
            return sessionData.Values["DocStructInstanceNameAttr"];
        }

        public string GetDocStructTrafoAttrKey()
        {
            return sessionData.Values["DocStructTrafoAttr"];
        }


        public string GetBomInstDescriptionAttrVal()
        {
            return sessionData.Values["BomInstDescriptionAttrVal"];
        }

        public string GetBomInstDescriptionAttrKey()
        {
            return sessionData.Values["BomInstDescriptionAttr"];
        }

        public string GetBomInstActivateBomAttrVal()
        {
            return sessionData.Values["BomInstActivateBomAttrVal"];
        }

        public string GetBomInstActivateBomAttrKey()
        {
            return sessionData.Values["BomInstActivateBomAttr"];
        }

        public string GetBomInstNameAttrVal()
        {
            return sessionData.Values["BomInstNameAttrVal"];
        }

        public string GetBomInstNameAttrKey()
        {
            return sessionData.Values["BomInstNameAttr"];
        }


        public string GetBomInstTrafoAttrKey()
        {
            return sessionData.Values["BomInstTrafoAttr"];
        }

        public string GetDocAuthoringToolKey()
        {
            return sessionData.Values["DocAuthoringTool"];
        }

        public string GetDrawingLinkSubClassKey()
        {
            return sessionData.Values["DrawingLinkSubClass"];
        }

        public string GetProcessProductLinkSubClassKey()
        {
            return sessionData.Values["ProcessProductLinkSubClass"];
        }

        public string GetProcessResourceLinkSubClassKey()
        {
            return sessionData.Values["ProcessResourceLinkSubClass"];
        }

        public string GetGeometryLinkSubClassKey()
        {
            return sessionData.Values["GeometryLinkSubClass"];
        }

        public string GetDocStructSubClassKey()
        {
            return sessionData.Values["DocStructSubClass"];
        }

        public string GetDocStructMainClassKey()
        {
            return sessionData.Values["DocStructMainClass"];
        }

        public string GetDesignTableRelTypeKey()
        {
            return sessionData.Values["DesignTableRelType"];
        }

        public string GetModelLinkRelTypeKey()
        {
            return sessionData.Values["ModelLinkRelType"];
        }

        public string GetDocToDrwRelTypeKey()
        {
            return sessionData.Values["DocToDrwRelType"];
        }

        public string GetDocStructRelTypeKey()
        {
            return sessionData.Values["DocStructRelType"];
        }

        public string GetProcessProductRelTypeKey()
        {
            return sessionData.Values["ProcessProductRelType"];
        }

        public string GetProcessResourcesRelTypeKey()
        {
            return sessionData.Values["ProcessResourcesRelType"];
        }

        public string GetCadUnitPwbAttr()
        {
            return sessionData.Values["CadUnitPwbAttr"];
        }

        public string GetOldFileNamePwbAttr()
        {
            return sessionData.Values["OldFileNamePwbAttr"];
        }

        public string GetUdpDirectionsAttribute()
        {
            return sessionData.Values["UDPDirectionsAttribute"];
        }

        public string GetUdpValuesAttribute()
        {
            return sessionData.Values["UDPValuesAttribute"];
        }

        public string GetUdpDisplayNamesAttribute()
        {
            return sessionData.Values["UDPDisplayNamesAttribute"];
        }

        public string GetUdpNamesAttribute()
        {
            return sessionData.Values["UDPNamesAttribute"];
        }

        public string GetStandardAttributeNames()
        {
            // The key under which Init stored the comma-joined standard attribute names.
            return sessionData.Values["StandardAttributeNames"];
        }

        public string GetInertiaAttributeNames()
        {
            // Unlike its neighbours, this key name is read from Entries, where Init fixed it to
            // "CadInertiaAttributes".
            return sessionData.Entries["InertiaAttributeNames"];
        }

        public string GetArchiveRootPartNumberAttr()
        {
            // Reads the value stored under "ArchiveRootPartNumber", "item_number" by default.
            return sessionData.Entries[GetInstanceNameAttrKey()];
        }

        public string GetArchiveContentFileNameAttr()
        {
            // Reads the value stored under "ArchiveContentFileName", "external_id" by default;
            // Init's archive check uses it.
            return sessionData.Entries[GetFileNameAttrKey()];
        }

        public string GetFileNamePwbAttr()
        {
            return sessionData.Values["FileNamePwbAttr"];
        }

        public string GetDrwAttrValuesPwbAttr()
        {
            return sessionData.Values["DrwAttrValuesPwbAttr"];
        }

        public string GetDrwAttrNamesPwbAttr()
        {
            return sessionData.Values["DrwAttrNamesPwbAttr"];
        }

        public string GetPartNumberPwbAttribute()
        {
            return sessionData.Values["PartNumberPwbAttribute"];
        }

        public string GetStdPropsAttribute()
        {
            return sessionData.Values["StdPropsAttribute"];
        }

        public string GetUserDefPropsAttribute()
        {
            // A fixed name, the same in both client variants.
            return "CadUserDefProps";     //LDM-744
        }

        public string GetMatrixIndexAttrName()
        {
            return sessionData.Values["MatrixIndexAttrName"];
        }

        public string GetMatrixAttrName()
        {
            return sessionData.Values["MatrixAttrName"];
        }

        public string GetInstDescrNamePwbInfoAttr()
        {
            return sessionData.Values["InstDescrNamePwbInfoAttr"];
        }

        public string GetActivateBomStatePwbInfoAttr()
        {
            return sessionData.Values["ActivateBomStatePwbInfoAttr"];
        }

        public string GetInstActivateNamePwbInfoAttr()
        {
            return sessionData.Values["InstActivateNamePwbInfoAttr"];
        }

        public string GetOrigInstNamePwbInfoAttr()
        {
            return sessionData.Values["OrigInstNamePwbInfoAttr"];
        }

        public string GetInstanceNamePwbInfoAttr()
        {
            return sessionData.Values["InstanceNamePwbInfoAttr"];
        }

        public string GetInstDescrNamesPwbInfoAttr()
        {
            return sessionData.Values["InstDescrNamesPwbInfoAttr"];
        }

        public string GetActivateBomStatesPwbInfoAttr()
        {
            return sessionData.Values["ActivateBomStatesPwbInfoAttr"];
        }

        public string GetOrigInstNamesPwbInfoAttr()
        {
            return sessionData.Values["OrigInstNamesPwbInfoAttr"];
        }

        public string GetInstanceNamesPwbInfoAttr()
        {
            return sessionData.Values["InstanceNamesPwbInfoAttr"];
        }

        public string GetInstNamePdmAttr()
        {
            return sessionData.Values["InstNamePdmAttr"];
        }


        public HashSet<string> GetReturnAttributeItemNames()
        {
            // Built once from the pipe-separated ReturnAttributeItemsOfType setting and then
            // reused.
            if (returnAttributeItemNames == null)
            {
                returnAttributeItemNames = GetHashSetFromServerSettingValue(ReturnAttributeItemsOfTypeKey);
            }

            return returnAttributeItemNames;
        }

        public HashSet<string> GetDerivedFileNames()
        {
            // One name per comma-separated derived-file config string, kept whole.
            HashSet<string> derivedFileNames = new HashSet<string>();

            if (sessionData.Entries.ContainsKey("DerivedFiles"))
            {
                foreach (string derivedFile in sessionData.Entries["DerivedFiles"].Split(','))
                {
                    derivedFileNames.Add(derivedFile);
                }
            }

            return derivedFileNames;
        }

        public HashSet<string> GetDerivedFileExtensions()
        {
            // Takes the text after the last "|" of each derived-file string. Example: "x|y|pdf"
            // gives "pdf". A string with no "|" or starting with one is skipped.
            HashSet<string> extensions = new HashSet<string>();

            if (sessionData.Entries.ContainsKey("DerivedFiles"))
            {
                foreach (string derivedFile in sessionData.Entries["DerivedFiles"].Split(','))
                {
                    int separatorIndex = derivedFile.LastIndexOf('|');

                    if (separatorIndex > 0)
                    {
                        extensions.Add(derivedFile.Substring(separatorIndex + 1));
                    }
                }
            }

            return extensions;
        }


        private HashSet<string> GetMultiLineAttrNames()
        {
            // Built once and then reused; IsMultiLineAttr reads it.
            if (multiLineAttrNames == null)
            {
                multiLineAttrNames = GetHashSetFromServerSettingValue(MultiLineAttrNamesKey);
            }

            return multiLineAttrNames;
        }


        private HashSet<string> GetHashSetFromServerSettingValue(string key)
        {
            // Logs each value it adds. Duplicates collapse into one set entry.
            HashSet<string> values = new HashSet<string>();

            List<string> valueList = GetSessionValueList(key);

            foreach (string value in valueList)
            {
                if (!arasUtil.IsNullOrEmpty(value))
                {
                    tempFileWriter.WriteLine("PdmSessionInfo.GetHashSetFromServerSettingValue -> '" + key + "': adding string '" + value + "' to set", true);
                    values.Add(value);
                }
            }

            return values;
        }


        // PDM standard attribute to save CAD configuration expression
        public string GetTsConfigurationExpressionName()
        {
            return "TS_ConfigurationExpression";
        }


        // PDM standard attribute to save the BOM configuration
        public string GetTsBomConfigurationName()
        {
            return "TS_BOMConfiguration";
        }



        public bool IsBomStructureClass(string className)
        {
            // The BOM structure main class always counts. The CAD structure main class counts too
            // when variant expand is on.
            if (className == GetBomPartStructMainClass())
            {
                return true;
            }

            if (IsUseCadStructureVariantExpand() && className == GetDocStructMainClass())
            {
                return true;
            }

            return false;
        }

        public string GetNxCreatePartMode()
        {
            return sessionData.Entries["NX_CreatePartMode"];
        }

        public bool SetNxCreatePartMode(string value)
        {
            // Null or empty values are ignored and reported as false; others go through
            // SetSessionConfig.
            if (arasUtil.IsNullOrEmpty(value))
            {
                return false;
            }

            SetSessionConfig("NX_CreatePartMode", value);

            return true;
        }


        private string ShowCadStructureExpandChildDocGenInfoKey()
        {
            return "ShowCadStrcExpResChildDocGenInfo";
        }

        public bool IsShowCadStructureExpandChildDocGenInfo()
        {
            // Init writes this flag with a default of true.
            return arasUtil.ReadBoolFlag(GetSessionValues()[ShowCadStructureExpandChildDocGenInfoKey()], false);
        }

        public string GetPreProcCreateDialogAttrsKey()
        {
            return "CustomMethod_PreProcCreDlgAttrs";
        }

        public string GetPreProcUpdateItemDialogAttrsKey()
        {
            return "CustomMethod_PreProcUpdItemDlgAttrs";
        }

        public string GetPreProcRelationCreateAttrsKey()
        {
            return "CustomMethod_PreProcRelCreAttrs";
        }

        public string GetPreProcRelationCreateAttrs()
        {
            // This and the following custom-method getters read the configuration directly and
            // return null when the method is not configured.
            return GetConfigValue(GetPreProcRelationCreateAttrsKey());
        }


        public string GetPostProcNewItemKey()
        {
            return "CustomMethod_PostProcNewItem";
        }

        public string GetPostProcNewItem()
        {
            return GetConfigValue(GetPostProcNewItemKey());
        }


        private string ProcessReplaceInstanceKey()
        {
            return "CustomMethod_ProcessReplaceInstance";
        }

        public string GetProcessReplaceInstance()
        {
            return GetConfigValue(ProcessReplaceInstanceKey());
        }

        private string TypeInfoPropertyKey()
        {
            return "CustomMethod_GetTypeInfoProperty";
        }

        public string GetTypeInfoProperty()
        {
            return GetConfigValue(TypeInfoPropertyKey());
        }

        private string MultiLevelExpandKey()
        {
            return "CustomMethod_MultiLevelExpand";
        }

        public string GetMultiLevelExpand()
        {
            return GetConfigValue(MultiLevelExpandKey());
        }

        private string FilteredModelsForPartsKey()
        {
            return "CustomMethod_GetFilteredModelsForParts";
        }

        public string GetFilteredModelsForParts()
        {
            return GetConfigValue(FilteredModelsForPartsKey());
        }

        public string GetPreProcessCadStructureKey()
        {
            return "CustomMethod_PreProcessCadStructure";
        }

        public string GetPreProcessCadStructure()
        {
            return GetConfigValue(GetPreProcessCadStructureKey());
        }

        public string GetValidateStructureChangesKey()
        {
            return "CustomMethod_ValidateStructureChanges";
        }

        public string GetValidateStructureChanges()
        {
            return GetConfigValue(GetValidateStructureChangesKey());
        }

        public string GetCustomItemInfoKey()
        {
            return "CustomMethod_GetCustomItemInfo";
        }

        public string GetCustomItemInfo()
        {
            return GetConfigValue(GetCustomItemInfoKey());
        }



        private string CheckPostProcUpdateKey()
        {
            return "CustomMethod_CheckPostProcUpdate";
        }

        public string GetCheckPostProcUpdate()
        {
            return GetConfigValue(CheckPostProcUpdateKey());
        }

        private string TypeInfoPropertySelectAttrsKey()
        {
            return "TypeInfoPropertySelectAttrs";
        }

        public string GetTypeInfoPropertySelectAttrs()
        {
            return GetConfigValue(TypeInfoPropertySelectAttrsKey());
        }

        private string NxUseLegacyMatrixTrafosKey()
        {
            return "PwbNxUseLegacyMatrixTrafos";
        }

        public bool IsNxUseLegacyMatrixTrafos()
        {
            // Reads the configuration rather than the entry Init wrote; missing means false.
            string value = GetConfigValue(NxUseLegacyMatrixTrafosKey());

            return arasUtil.ReadBoolFlag(value, false);
        }

        private string GetFileOfCadDocExceptionKey()
        {
            return "GetFileOfCadDocException";
        }

        public bool IsGetFileOfCadDocException()
        {
            // Reads the configuration directly, falling back to getFileOfCadDocExceptionDefault
            // when the value is missing.
            string value = GetConfigValue(GetFileOfCadDocExceptionKey());

            return arasUtil.ReadBoolFlag(value, getFileOfCadDocExceptionDefault);
        }

        public string GetSyncCadToBomKey()
        {
            return "CustomMethod_SyncCadToBom";
        }

        public string GetSyncCadToBom()
        {
            return GetConfigValue(GetSyncCadToBomKey());
        }


        public string MethodCallInfoKey()
        {
            return "MethodCallInfo";
        }

        public string MethodNameKey()
        {
            return "MethodName";
        }

        public string CustomServerMethodParametersKey()
        {
            return "CustomServerMethodParameters";
        }

        public string ServerApiOutputKey()
        {
            return "ServerApiOutput";
        }

        public string TableAttrNamesKey()
        {
            return "TableAttrNames";
        }


        // advanced configuration service
        public bool IsDeleteNotLoadedInstances()
        {
            // The flags in this group are all written by Init with a default of false.
            string value = sessionData.Entries["DeleteNotLoadedInstances"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsNonBomFilesAllowed()
        {
            string value = sessionData.Entries["NonBomFilesAllowed"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsAlwaysQueryRelInCtr()
        {
            string value = sessionData.Entries["AlwaysQueryRelInCtr"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsNeverQueryRelInCtr()
        {
            string value = sessionData.Entries["NeverQueryRelInCtr"];
            return arasUtil.ReadBoolFlag(value, false);
        }

        public bool IsOnlyUpdateChangedAttributes()
        {
            string value = sessionData.Entries["OnlyUpdateChangedAttributes"];
            return arasUtil.ReadBoolFlag(value, false);
        }



        // for "ItemToCheckCustomizationMethod"

        public List<string> GetRequestedAttributeNames()
        {
            // These return the environment lists passed to the constructor; the names and values
            // have equal counts when names were given.
            return sessionData.ItemNames;
        }
        public List<string> GetRequestedAttributeValues()
        {
            return sessionData.ItemAliases;
        }
        public List<string> GetRequestedAttributeSelectors()
        {
            return sessionData.ItemTags;
        }


        // -------------------- PdmApi functions --------------------

        public void SetServerApiValue(string mainKey, string subKey, string key, string value)
        {
            // Creates any missing main or sub level, then adds or overwrites the value.
            if (!GetServerApiData().ContainsKey(mainKey))
            {
                GetServerApiData().Add(mainKey, new Dictionary<string, IDictionary<string, string>>());
            }
            IDictionary<string, IDictionary<string, string>> mainEntry = GetServerApiData()[mainKey];
            if (!mainEntry.ContainsKey(subKey))
            {
                mainEntry.Add(subKey, new Dictionary<string, string>());
            }
            IDictionary<string, string> subEntry = mainEntry[subKey];
            if (!subEntry.ContainsKey(key))
            {
                subEntry.Add(key, value);
            }
            else
            {
                subEntry[key] = value;
            }
        }

        public void GetServerApiValue(string mainKey, string subKey, string key, out string value)
        {
            // Returns an empty string when any of the three levels is missing.
            value = "";
            if (!GetServerApiData().ContainsKey(mainKey))
            {
                return;
            }
            IDictionary<string, IDictionary<string, string>> mainEntry = GetServerApiData()[mainKey];

            if (!mainEntry.ContainsKey(subKey))
            {
                return;
            }
            IDictionary<string, string> subEntry = mainEntry[subKey];

            if (subEntry.ContainsKey(key))
            {
                value = subEntry[key];
            }
        }


        public void GetServerApiEntry(string mainKey, string subKey, out IDictionary<string, string> entry)
        {
            // Returns null when the main or sub key is missing. Otherwise it returns the stored
            // dictionary itself, so writing to it changes the store.
            entry = null;

            if (!GetServerApiData().ContainsKey(mainKey))
            {
                return;
            }
            IDictionary<string, IDictionary<string, string>> mainEntry = GetServerApiData()[mainKey];

            if (!mainEntry.ContainsKey(subKey))
            {
                return;
            }
            entry = mainEntry[subKey];
        }


        public List<string> GetServerApiKeys()
        {
            // Returns a new list, so adding main keys afterwards does not change it.
            return GetServerApiData().Keys.ToList();
        }

        public HashSet<string> GetDialogDataKeys()
        {
            // Recreates the DialogData main entry if it has been removed, and returns a new set
            // holding its keys.
            if (!GetServerApiData().ContainsKey(ServerApiData.DialogData.ToString()))
            {
                GetServerApiData().Add(ServerApiData.DialogData.ToString(), new Dictionary<string, IDictionary<string, string>>());
            }
            return new HashSet<string>(GetServerApiData()[ServerApiData.DialogData.ToString()].Keys);
        }


        public void ProcessCustomMethodResultItem(Item resultItem)
        {
            // Each main key is read as a property of the result item. Non-empty values replace the
            // matching main entries through StringDictToServerApiData, and empty ones leave them
            // as they were.
            Dictionary<string, string> values = new Dictionary<string, string>();

            foreach (string serverApiKey in GetServerApiKeys())
            {
                string value = resultItem.getProperty(serverApiKey);
                tempFileWriter.WriteLine("PdmSessionInfo.ProcessCustomMethodResultItem -> processing serverApiMainKey '" + serverApiKey + "' (return)", true);
                if (!string.IsNullOrEmpty(value))
                {
                    values.Add(serverApiKey, value);
                }
            }

            StringDictToServerApiData(values);
        }


        private IDictionary<string, IDictionary<string, IDictionary<string, string>>> GetServerApiData()
        {
            return serverApiData;
        }


        public void ServerApiDataToStringDict(out Dictionary<string, string> values)
        {
            // Serializes each main entry with the four long "@" separators that
            // StringDictToServerApiData parses back.
            values = new Dictionary<string, string>();

            foreach (string serverApiKey in GetServerApiData().Keys)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.ServerApiDataToStringDict -> processing serverApiKey '" + serverApiKey + "'", true);
                string value = arasUtil.SerializeDictionary(GetServerApiData()[serverApiKey], "@@@@@@@@@", "@@@@@@@@", "@@@@@@@", "@@@@@@");
                values.Add(serverApiKey, value);
            }
        }


        public void StringDictToServerApiData(in Dictionary<string, string> keyValuePairs)
        {
            // Each given main key is replaced by its parsed dictionary rather than merged. Main
            // keys not named in the input keep their data.
            foreach (string key in keyValuePairs.Keys)
            {
                tempFileWriter.WriteLine("PdmSessionInfo.StringDictToServerApiData -> processing key '" + key + "'", true);

                IDictionary<string, IDictionary<string, string>> entry = arasUtil.ParseDictionaryOfDictionaries(keyValuePairs[key], "@@@@@@@@@", "@@@@@@@@", "@@@@@@@", "@@@@@@");
                if (!GetServerApiData().ContainsKey(key))
                {
                    GetServerApiData().Add(key, new Dictionary<string, IDictionary<string, string>>());
                }

                GetServerApiData()[key] = entry;
            }
        }

    }
}

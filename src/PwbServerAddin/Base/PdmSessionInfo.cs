/*
 * Sets up a per-session object around an Innovator connection and a caller-supplied
 * PdmSessionInfoData. The constructor builds helpers that receive this instance and clears the
 * shared caches unless the data came from cache. It then checks any environment attribute lists,
 * sets the CAD client and its external owner, and runs Init, logging and rethrowing any failure.
 * Most fields are setting-key strings, caches or flags paired with an "initialized" marker, all
 * starting at their defaults.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using Aras.IOM;
using Aras.Server.Security;
using PwbArasCommon;
using PwbServerAddin.PwbApi;

namespace PwbServerAddin.Base
{
    internal partial class PdmSessionInfo
    {
        private const string TRUE = "true";
        private const string FALSE = "false";

        /// <summary>
        /// Holds the same object the caller passed by ref, so cache and hashtable changes made here
        /// are visible to the caller.
        /// </summary>
        private readonly PdmSessionInfoData _SessionInfoDataObj;
        public PdmSessionInfoData SessionInfoDataObj { get { return _SessionInfoDataObj; } }

        /// <summary>
        /// These three values and the dictionary start empty; _KeyedNameForCadInfoInitialized
        /// starts false and marks whether they have been filled.
        /// </summary>
        private string _KeyedNameForCad_RefObjAttrName = "";
        private string _KeyedNameForCad_KeyedNameOfRefObj = "";
        private readonly IDictionary<string, string> _KeyedNameForCad_KeyToName = new Dictionary<string, string>();
        private bool _KeyedNameForCadInfoInitialized;

        /// <summary>
        /// Public CAD client names, grouped with the external-owner strings and configuration item
        /// names declared after them.
        /// </summary>
        public const string CadClientCatia = "CATIA";
        public const string CadClientNx = "NX";
        public const string CadClientCreo = "Creo";
        private const string ExternalOwnerCatiaStr = "CyteNo.Mechanical.CATIA";
        private const string ExternalOwnerNxStr = "CyteNo.Mechanical.NX";
        private const string ExternalOwnerCreoStr = "CyteNo.Mechanical.Creo";
        public const string PwbConfigItemCatiaName = "Configuration";
        public const string PwbConfigItemNxName = "Configuration NX";
        public const string PwbConfigItemCreoName = "Configuration Creo";
        private const string PartFamilyInstanceNameAttrStr = "PartFamilyInstanceNameAttr";
        private const string DefaultPartFamilyInstanceNameStr = "pwb_part_family_instance_name";
        private const string PartFamilyInstanceRelStr = "PartFamilyInstanceRel";
        private const string DefaultPartFamilyInstanceRelStr = "PwbPartFamilyInstance";
        public const string PartFamilyInstancesStr = "partFamilyInstances";
        public const string MultishapeSpecialPermissionUpdate = "MultishapeSpecialPermissionUpdate";

        private HashSet<string> _ReturnAttributeItemsOfTypeSet;
        private HashSet<string> _MultiLineAttrNameSet;
        private bool _GetFileOfCadDocExceptionDefaultValue;

        /// <summary>
        /// Three separate attribute-name sets for nodes, objects and relations, each created empty
        /// with the instance.
        /// </summary>
        private readonly HashSet<string> _NecessaryPdmAttrsNode = new HashSet<string>();
        private readonly HashSet<string> _NecessaryPdmAttrsObject = new HashSet<string>();
        private readonly HashSet<string> _NecessaryPdmAttrsRelation = new HashSet<string>();

        private readonly Innovator _InnovatorObj;
        private readonly PdmTypeInfo _PdmTypeInfoObj;
        private TempFileWriter _Log;
        private PwbServerApi _PwbServerApiObj;
        private readonly bool _CalledByGetPdmSessionInfo;
        private string _CurrentFunctionName;
        private readonly ArasUtil _ArasUtilObj;
        private readonly PdmNodeUtil _PdmNodeUtilObj;
        private Dictionary<string, string> _LifecycleStateHashtable;
        private Dictionary<string, string> _LifecyclePartStateHashtable;
        private Dictionary<string, string> _LifecycleCadStateHashtable;
        private Dictionary<string, string> _IgnoreClassificationForTypesHashtable;
        private Item _CadDefaultPermissionItem;
        private Item _PartDefaultPermissionItem;

        private readonly string _OptionalPdmAttrSettingStr = "GetPdmAttributes_";
        private readonly string _ReturnAttributeItemsOfTypeStr = "ReturnAttributeItemsOfType";
        private readonly string _MultiLineAttrNamesStr = "MultiLineAttrNames";

        private bool _ReturnAllPdmAttrs;
        public string CurrentExpandConfigurationContext { get; set; } = "";

        /// <summary>
        /// Pre-filled with six keys, each the ToString name of a ServerApiData value, and each
        /// mapped to its own empty nested dictionary.
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, IDictionary<string, string>>> _ServerApiData = new Dictionary<string, IDictionary<string, IDictionary<string, string>>>
        {
            {ServerApiData.DialogData.ToString(), new Dictionary<string, IDictionary<string, string>>()},
            {ServerApiData.InputItemData.ToString(), new Dictionary<string, IDictionary<string, string>>()},
            {ServerApiData.InputItemListData.ToString(), new Dictionary<string, IDictionary<string, string>>()},
            {ServerApiData.ServerApiInput.ToString(), new Dictionary<string, IDictionary<string, string>>()},
            {ServerApiData.ServerApiOutput.ToString(), new Dictionary<string, IDictionary<string, string>>()},
            {ServerApiData.MethodOutputData.ToString(), new Dictionary<string, IDictionary<string, string>>()}
        };
        private IDictionary<string, IDictionary<string, string>> _CustomItemAttrHt = new Dictionary<string, IDictionary<string, string>>();

        /// <summary>
        /// Public and mutable, so callers can read and replace entries directly.
        /// </summary>
        public Dictionary<string, Item> NewestGenerationOfItems = new Dictionary<string, Item>();
        private readonly Dictionary<string, string> _PdmAttrsToReturn = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _RenamedItemNumbers = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _RequestInputAttrs = new Dictionary<string, string>();
        private readonly string _Use2DCatProduct = "Use2DCatProduct";
        private readonly string _2DCatPrdAttribute = "2DCatPrdAttribute";
        private readonly string _2DCatPrdAttributeTrueValue = "2DCatPrdAttributeTrueValue";
        private IDictionary<string, IDictionary<string, string>> _AdditionalObjsToBeReturned;
        private readonly string _ArchiveRootPartNumber = "ArchiveRootPartNumber";
        private readonly string _ArchiveContentFileName = "ArchiveContentFileName";
        private string TimeTraceOnStr = "TimeTraceOn";
        private string TimeTraceMinDurationStr = "TimeTraceMinDuration";
        /// <summary>
        /// Trace settings start at level 1, with time tracing off and a minimum duration of 1.0;
        /// the *Initialized and *Set flags start false.
        /// </summary>
        private int _TraceLevel = 1;
        private bool _NonBomInBomMode;
        private List<TimeTraceEntry> _TimeTraceList;
        private bool _TraceLevelInitialized;
        private bool _TimeTraceSwitchInitialized;
        private bool _TimeTraceOn;
        private bool _TimeTraceMinDurationSet;
        private double _TimeTraceMinDuration = 1.0;
        /// <summary>
        /// Holds the open time-trace entries in last-in, first-out order.
        /// </summary>
        private Stack<TimeTraceInfo> _TimeTraceInfoStack = new Stack<TimeTraceInfo>();

        public PdmSessionInfo(Innovator InnovatorObj, ref TempFileWriter Log, bool CalledByGetPdmSessionInfo, string ServerConfigName, string CurrentFunctionName, string CadClient,
            out string UserWarning, ref PdmSessionInfoData SessionInfoDataObj, PwbServerApi PwbServerApi = null, List<string> EnvironmentAttributeNames = null, List<string> EnvironmentAttributeValues = null, List<string> EnvironmentAttributeDefaultValues = null)
        {
            _InnovatorObj = InnovatorObj;
            // PdmTypeInfo and ArasUtil receive this instance before _SessionInfoDataObj, _Log and
            // the fields after them are assigned, so those fields still hold their defaults while
            // these two constructors run.
            _PdmTypeInfoObj = new PdmTypeInfo(_InnovatorObj, this);
            _ArasUtilObj = new ArasUtil(this);
            _SessionInfoDataObj = SessionInfoDataObj;
            _Log = Log;
            _CalledByGetPdmSessionInfo = CalledByGetPdmSessionInfo;
            _CurrentFunctionName = CurrentFunctionName;

            // Data loaded from cache keeps its user cache and session hashtable; otherwise both
            // are replaced with new empty dictionaries.
            if (!_SessionInfoDataObj._FromCache)
            {
                _SessionInfoDataObj._UserCache = new Dictionary<string, Item>();
                _SessionInfoDataObj.SessionInfoHashtable = new Dictionary<string, string>();
            }

            _PdmNodeUtilObj = new PdmNodeUtil();

            // Defaults to returning every PDM attribute.
            _ReturnAllPdmAttrs = true;

            _PwbServerApiObj = PwbServerApi;

            // When names are given, values must be non-null and have the same count, so 3 names
            // with 2 values throw a PwbException. Default values are stored unchecked and may be
            // null. When names are null, all three lists on the data object keep their previous
            // values.
            if (EnvironmentAttributeNames != null)
            {
                if (EnvironmentAttributeValues == null || EnvironmentAttributeNames.Count != EnvironmentAttributeValues.Count)
                {
                    throw new PwbException("Different number of EnvironmentAttributeNames and EnvironmentAttributeValues", "");
                }
                _SessionInfoDataObj._EnvironmentAttributeNames = EnvironmentAttributeNames;
                _SessionInfoDataObj._EnvironmentAttributeValues = EnvironmentAttributeValues;
                _SessionInfoDataObj._EnvironmentAttributeDefaultValues = EnvironmentAttributeDefaultValues;
            }

            // The CAD client is set first, and the external owner derived from the same client
            // string is stored after it.
            SetCadClient(CadClient);
            SetExternalOwnerAttrValue(GetExternalOwnerFromCadClient(CadClient));

            // Init must assign UserWarning through its out parameter, because the constructor does
            // not set it on this path before returning.
            try
            {
                Init(InnovatorObj, ServerConfigName, out UserWarning);
            }
            catch (Exception e)
            {
                // Logs the message and the stack trace as two lines, then rethrows with a bare
                // throw so the original stack trace is kept.
                _Log.WriteLine("PdmSessionInfo.PdmSessionInfo -> caught exception:'" + e.Message + "'", true);
                _Log.WriteLine(e.StackTrace, true);
                throw;
            }
            // Only GetPdmSessionInfo callers get the warning produced by Init; for all other
            // callers it is replaced by an empty string.
            if (!CalledByGetPdmSessionInfo)
            {
                UserWarning = "";
            }
        }
    }
}

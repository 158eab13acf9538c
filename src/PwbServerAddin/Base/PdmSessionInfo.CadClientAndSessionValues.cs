/*
 * Reads and writes the per-session settings in PdmSessionInfo's shared session table. It also
 * derives CAD-client-specific values from them: the external owner, the configuration item
 * attribute name and the file extension for a PDM class. Settings from the active configuration
 * win over the supplied defaults, and derived file extensions are cached in the session table on
 * first use. The flexible item info path turns PDM objects, XML request elements or type/ID lists
 * into one serialized input string. A custom Aras server method or the built-in rules in
 * HardcodedGetItemConfigSettings then compute per-item edit and claim settings, and the parsed
 * result replaces _CustomItemAttrHt. Other helpers query Aras for default CATIA template
 * documents, revision sequences, default permissions and attribute mappings.
 */
using Aras.IOM;
using PwbArasCommon;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace PwbServerAddin.Base
{
    /// <summary>
    /// This class can be used to store parameters and methods for an ongoing PDM session.
    /// </summary>
    internal partial class PdmSessionInfo
    {
        /// <summary>
        /// Session table key under which SetCadClient stores the client name and from which
        /// GetCadClient reads it back.
        /// </summary>
        private static string CadClientStr => "cadClient";

        /// <summary>
        /// Stores the client name through UpdateOrSetSessionInfo; GetExternalOwnerFromCadClient,
        /// GetAuthoringToolFromCadClient and GetExtensionByClass read it back through GetCadClient
        /// when they receive no explicit client.
        /// </summary>
        public void SetCadClient(string cadClient)
        {
            UpdateOrSetSessionInfo(CadClientStr, cadClient);
        }

        /// <summary>
        /// Checks for the key first, so an unset client yields null; the CAD-dependent helpers
        /// below treat null as an unknown client.
        /// </summary>
        public string GetCadClient()
        {
            if (!_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(CadClientStr))
            {
                return null;
            }
            return _SessionInfoDataObj.SessionInfoHashtable[CadClientStr];
        }

        /// <summary>
        /// Maps a client name to its external owner string, falling back to the session's client
        /// when the argument is null or empty. Any unrecognized value, including a missing session
        /// client, is logged and yields "-", so callers should test for "-" rather than null.
        /// </summary>
        public string GetExternalOwnerFromCadClient(string cadClient = null)
        {
            if (string.IsNullOrEmpty(cadClient))
            {
                cadClient = GetCadClient();
            }

            // The case labels are constants, so matching is exact and case-sensitive; a
            // differently cased client name lands in the default branch.
            switch (cadClient)
            {
                case CadClientCatia:
                    return ExternalOwnerCatiaStr;
                case CadClientNx:
                    return ExternalOwnerNxStr;
                case CadClientCreo:
                    return ExternalOwnerCreoStr;
                default:
                    _Log.WriteLine("PdmSessionInfo.GetExternalOwnerFromCadClient -> no CAD client information, returning '-'.", true);
                    return "-";
            }
        }

        /// <summary>
        /// Same fallback to the session client as GetExternalOwnerFromCadClient, but a known client
        /// is returned unchanged. The switch therefore only validates the name, turning anything
        /// other than the three known clients into "-".
        /// </summary>
        private string GetAuthoringToolFromCadClient(string cadClient = null)
        {
            if (string.IsNullOrEmpty(cadClient))
            {
                cadClient = GetCadClient();
            }

            switch (cadClient)
            {
                case CadClientCatia:
                    return CadClientCatia;
                case CadClientNx:
                    return CadClientNx;
                case CadClientCreo:
                    return CadClientCreo;
                default:
                    _Log.WriteLine("PdmSessionInfo.GetAuthoringToolFromCadClient -> no CAD client information, returning '-'.", true);
                    return "-";
            }
        }

        public string PwbConfigurationItemNameStr => "PwbConfigurationItemName";
        public string PwbConfigurationItemNXNameStr => "PwbConfigurationItemNXName";
        public string PwbConfigurationItemCreoNameStr => "PwbConfigurationItemCreoName";

        /// <summary>
        /// Picks the configuration-item attribute name from the session's external owner value. The
        /// NX owner gives the NX name and the Creo owner gives the Creo name. Every other value,
        /// including the CATIA owner, gets the generic name. GetExternalOwnerAttrValue is called
        /// again for the Creo comparison.
        /// </summary>
        public string PwbConfigurationVarNameStr
        {
            get
            {
                if (ExternalOwnerNxStr.Equals(GetExternalOwnerAttrValue()))
                {
                    return PwbConfigurationItemNXNameStr;
                }

                if (ExternalOwnerCreoStr.Equals(GetExternalOwnerAttrValue()))
                {
                    _Log.WriteLine("PdmSessionInfo.PwbConfigurationVarNameStr -> is Creo", true);
                    return PwbConfigurationItemCreoNameStr;
                }

                return PwbConfigurationItemNameStr;
            }
        }

        /// <summary>
        /// Session table key whose value names the item attribute used for claiming as a new
        /// generation; FlexibleItemInfoIsSwitchedOn treats an empty value here as "off".
        /// </summary>
        private string ClaimedIsNewGenAttrStr => "ClaimedIsNewGenAttr";

        /// <summary>
        /// Tests for the key first, so a missing setting yields an empty string rather than
        /// reaching the indexer.
        /// </summary>
        public string GetPartFamilyInstanceNameAttr()
        {
            if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(PartFamilyInstanceNameAttrStr))
            {
                return _SessionInfoDataObj.SessionInfoHashtable[PartFamilyInstanceNameAttrStr];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same lookup pattern as GetPartFamilyInstanceNameAttr: empty string when the relationship
        /// setting is absent.
        /// </summary>
        public string GetPartFamilyInstanceRel()
        {
            if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(PartFamilyInstanceRelStr))
            {
                return _SessionInfoDataObj.SessionInfoHashtable[PartFamilyInstanceRelStr];
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the "ExternalOwnerAttrValue" entry through the indexer without a ContainsKey check
        /// and compares it with the NX owner string, so the entry is expected to be present.
        /// </summary>
        public bool UseNx()
        {
            var myAttrValue = _SessionInfoDataObj.SessionInfoHashtable["ExternalOwnerAttrValue"];
            return myAttrValue.Equals(ExternalOwnerNxStr);
        }

        /// <summary>
        /// Unlike GetCadClient, indexes the table directly without testing for the key, so this
        /// setting is expected to be present whenever it is read.
        /// </summary>
        public string GetClaimedIsNewGenAttr()
        {
            var myAttrValue = _SessionInfoDataObj.SessionInfoHashtable[ClaimedIsNewGenAttrStr];
            return myAttrValue;
        }

        /// <summary>
        /// True only when the BOM part structure is not used and the claimed-is-new-generation
        /// attribute name is non-empty. HardcodedGetItemConfigSettings uses this to decide whether
        /// a released item without a source_id may be claimed as a new generation.
        /// </summary>
        public bool FlexibleItemInfoIsSwitchedOn()
        {
            if (UseBomPartStructure())
            {
                return false;
            }
            if (string.IsNullOrEmpty(GetClaimedIsNewGenAttr()))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Session table key; GetPositionIndexAttr, like the two getters below it, reads its entry
        /// without testing for presence.
        /// </summary>
        private string PositionIndexAttr => "PositionIndexAttr";

        public string GetPositionIndexAttr()
        {
            var myAttrValue = _SessionInfoDataObj.SessionInfoHashtable[PositionIndexAttr];
            return myAttrValue;
        }

        private string ChildPosIndexInfoXmlTag => "ChildPosIndexInfoXmlTag";

        public string GetChildPosIndexInfoXmlTag()
        {
            var myAttrValue = _SessionInfoDataObj.SessionInfoHashtable[ChildPosIndexInfoXmlTag];
            return myAttrValue;
        }

        private string PwbDataVersionAttr => "PwbDataVersionAttr";

        public string GetPwbDataVersionAttr()
        {
            var myAttrValue = _SessionInfoDataObj.SessionInfoHashtable[PwbDataVersionAttr];
            return myAttrValue;
        }

        /// <summary>
        /// Session key for the independent native file name switch; UseIndependentNativeFileName
        /// converts its stored string through _ArasUtilObj.ParseBoolean with false as the second
        /// argument.
        /// </summary>
        private string IndependentNativeFileNameStr => "IndependentNativeFileName";
        public bool UseIndependentNativeFileName()
        {
            var independentNativeFileNameAttrValue = _SessionInfoDataObj.SessionInfoHashtable[IndependentNativeFileNameStr];
            var result = _ArasUtilObj.ParseBoolean(independentNativeFileNameAttrValue, false);
            return result;
        }

        /// <summary>
        /// Unwraps each PdmObject into its Aras Item and passes the list to the private
        /// List&lt;Item&gt; overload. Unlike the List&lt;PdmObject&gt; overload, this one does not
        /// skip null entries.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string PdmAction, ICollection<PdmObject> PdmObjCollection)
        {
            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (ICollection<PdmObject>)", true);

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + PdmAction + "'", true);

            var itemList = new List<Item>();

            foreach (var item in PdmObjCollection)
            {
                itemList.Add(item.InternalItem);
            }

            RetrieveAndSaveFlexibleItemInfo(PdmAction, itemList);
        }

        /// <summary>
        /// A List&lt;PdmObject&gt; argument binds to this overload rather than to the ICollection
        /// one because it is the more specific match. Null entries are skipped here before
        /// unwrapping.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string PdmAction, List<PdmObject> PdmObjList)
        {
            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (List<PdmObject>)", true);

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + PdmAction + "'", true);

            var itemList = new List<Item>();

            foreach (var item in PdmObjList)
            {
                if (item != null)
                {
                    itemList.Add(item.InternalItem);
                }
            }

            RetrieveAndSaveFlexibleItemInfo(PdmAction, itemList);
        }

        /// <summary>
        /// Shared tail of the two object-based overloads. An empty list returns before any query or
        /// server call and leaves _CustomItemAttrHt as it was. Otherwise PdmNodeUtil serializes the
        /// items into the input string that GetFlexibleItemInfoForItems expects.
        /// </summary>
        private void RetrieveAndSaveFlexibleItemInfo(string PdmAction, List<Item> ItemList)
        {
            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (List<Item>)", true);

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + PdmAction + "'", true);

            if (ItemList.Count == 0)
            {
                return;
            }

            var PdmNodeUtilObj = new PdmNodeUtil();
            var InputObjsStr = PdmNodeUtilObj.ItemListToString(ItemList);

            GetFlexibleItemInfoForItems(PdmAction, InputObjsStr, ref _CustomItemAttrHt);
        }

        /// <summary>
        /// Reads the request's "o" child elements into ObjectInputData entries and serializes them.
        /// This overload has no early return for zero objects, so an empty serialized string still
        /// reaches GetFlexibleItemInfoForItems.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string PdmAction, XmlElement RequestFunctionElement)
        {
            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (XmlElement)", true);

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + PdmAction + "'", true);

            List<ObjectInputData> inputObjList;
            GetInputObjListFromRequest(RequestFunctionElement, out inputObjList);

            var PdmNodeUtilObj = new PdmNodeUtil();
            var InputObjsStr = PdmNodeUtilObj.ObjectInputDataListToString(inputObjList);

            GetFlexibleItemInfoForItems(PdmAction, InputObjsStr, ref _CustomItemAttrHt);
        }

        /// <summary>
        /// Builds the input string by hand: the type, then "||", then the distinct IDs joined by
        /// "|". An empty ID list returns early and leaves _CustomItemAttrHt unchanged.
        /// </summary>
        public void RetrieveAndSaveFlexibleItemInfo(string PdmAction, string TypeStr, List<string> IdList)
        {
            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo (string, List<string>)", true);

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo -> PdmAction:'" + PdmAction + "'", true);

            if (IdList.Count == 0)
            {
                return;
            }

            var listString = new StringBuilder(TypeStr + "||");

            var i = 0;
            // The hash set drops repeated IDs and keeps first-seen order. The counter i advances
            // only for accepted IDs, so a "|" goes before every accepted ID after the first; type
            // "Part" with IDs a, b, a, c yields "Part||a|b|c".
            var idHashSet = new HashSet<string>();
            foreach(var id in IdList)
            {
                if (!idHashSet.Contains(id))
                {
                    idHashSet.Add(id);

                    if (++i > 1)
                    {
                        listString.Append("|");
                    }
                    listString.Append(id);
                }
            }

            _Log.WriteLine("PdmSessionInfo.RetrieveAndSaveFlexibleItemInfo(string, List<string>) -> input string'" + listString.ToString() + "'", true);

            GetFlexibleItemInfoForItems(PdmAction, listString.ToString(), ref _CustomItemAttrHt);
        }

        /// <summary>
        /// This function supports the creation of "virtual" parts (possibly for each instance of an occurrence BOM entry).
        /// Either a custom server method or a hardcoded approach can be used to do this.
        /// </summary>
        private void GetFlexibleItemInfoForItems(string PdmAction, string InputObjsStr, ref IDictionary<string, IDictionary<string, string>> CustomItemAttrHt)
        {
            // The TimeTrace records elapsed time at each checkpoint below until the using block
            // ends. CustomItemAttrHt maps item ID to a dictionary of setting name and value, and
            // is replaced as a whole, not merged, whenever a result string is obtained.
            using (var timeTrace = new TimeTrace("PdmSessionInfo.GetFlexibleItemInfoForItems", this, true))
            {
                // Serializes the request input attributes with "@@@" and "@@" as separators; the
                // same string is logged and passed to the custom method.
                var RequestInputAttrsStr = _ArasUtilObj.StringDictToString(this.RequestInputAttrs, "@@@", "@@", "", "");

                _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems ->  -> PdmAction:'"
                              + PdmAction + "' -> InputObjsStr:'" + InputObjsStr + "' RequestInputAttrsStr:'" + RequestInputAttrsStr + "'", true);

                timeTrace.Log("After retrieving the input information");

                var customServerMethodName = GetCustomItemInfoMethodName();
                // With no custom method configured, the settings are computed locally by
                // HardcodedGetItemConfigSettings for each item the input string names.
                if (string.IsNullOrEmpty(customServerMethodName))
                {
                    _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> default implementation", true);

                    IDictionary<string, IDictionary<string, string>> resultObjAttrDict = new Dictionary<string, IDictionary<string, string>>();

                    //build the PDM result string from the InputObjsStr

                    var queryUtilObj = new QueryUtil(_InnovatorObj, this, _Log);
                    // The items are queried from the same input string that the custom method
                    // would otherwise receive, so both branches work on the same object set.
                    var dataItemList = queryUtilObj.QueryItemsFromString(InputObjsStr);

                    foreach (var dataItem in dataItemList)
                    {
                        Log("  -> '" + dataItem.getType() + "' / '" + dataItem.getID() + "'", 1);
                        IDictionary<string, string> resultObjConfigSettingsHt;
                        bool IsEditAllowed;
                        bool IsClaimAllowed;
                        bool ClaimAsNewGeneration;
                        bool CreateNewGenAtUpdate;
                        HardcodedGetItemConfigSettings(dataItem, out resultObjConfigSettingsHt, out IsEditAllowed, out IsClaimAllowed, out ClaimAsNewGeneration, out CreateNewGenAtUpdate);
                        // Dictionary.Add throws on a duplicate key, so an item ID returned twice
                        // by the query ends the method with an exception; this branch has no
                        // catch.
                        resultObjAttrDict.Add(dataItem.getID(), resultObjConfigSettingsHt);
                    }

                    timeTrace.Log("After calling the hardcoded server method");
                    // The local result is serialized and parsed back with the same four separators
                    // the custom-method branch parses. Both branches thus build CustomItemAttrHt
                    // through one parser.
                    var resultObjConfigSettingsStr = _ArasUtilObj.StringDictDictToString(resultObjAttrDict, "|||", "||", "|", "=");
                    _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> ResultObjConfigSettingsStr:'" + resultObjConfigSettingsStr + "'", true);

                    CustomItemAttrHt = _ArasUtilObj.StringToStringDictDict(resultObjConfigSettingsStr, "|||", "||", "|", "=");
                }
                else
                {
                    //call the custom server method for this action and return the information in CustomItemInfoObjConfigSettings

                    try
                    {
                        _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> trying to call '" + customServerMethodName + "'", true);

                        // The custom method receives three named inputs: the action, the
                        // serialized object string and the serialized request attributes.
                        IDictionary<string, string> serverMethodInputDict = new Dictionary<string, string>();
                        serverMethodInputDict.Add("PdmAction", PdmAction);
                        serverMethodInputDict.Add("CustomItemInfoInputObjs", InputObjsStr);
                        serverMethodInputDict.Add("RequestInputAttrs", RequestInputAttrsStr);
                        PdmNodeUtil itemUtil = new PdmNodeUtil();
                        Item resultItem = itemUtil.CallCustomServerMethodWithInputDict(_InnovatorObj, this, GetLogObj(),
                            _ArasUtilObj, customServerMethodName, serverMethodInputDict);

                        timeTrace.Log("After calling the custom server method");

                        _ArasUtilObj.CheckItem(resultItem);

                        // A null result, or one lacking the CustomItemInfoObjConfigSettings
                        // attribute, leaves CustomItemAttrHt holding whatever it held before this
                        // call.
                        if (resultItem != null)
                        {
                            var resultItemDict = _ArasUtilObj.DialogAttrsItemToDictionary(resultItem);
                            var resultItemObjConfigSettingsAttrName = "CustomItemInfoObjConfigSettings";
                            if (resultItemDict.ContainsKey(resultItemObjConfigSettingsAttrName))
                            {
                                var resultObjConfigSettingsStr = resultItemDict[resultItemObjConfigSettingsAttrName];

                                _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> ResultObjConfigSettingsStr:'" + resultObjConfigSettingsStr + "'", true);

                                CustomItemAttrHt = _ArasUtilObj.StringToStringDictDict(resultObjConfigSettingsStr, "|||", "||", "|", "=");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception in the custom-method branch is logged with its stack trace
                        // and swallowed, so callers continue with the previous _CustomItemAttrHt
                        // content and see no failure.
                        _Log.WriteLine("PdmSessionInfo.GetFlexibleItemInfoForItems -> caught error while trying to call '" + customServerMethodName + "': '" + ex.Message + "'", true);
                        _Log.WriteLine(ex.StackTrace, true);
                    }
                }
                timeTrace.Log("After processing the output");
            }
        }

        /*
         * This is a VERY temporary implementation that:
         *  - either allows store and edit operations on whatever given objects are present that are still editable, or
         *  - ... on revised items claim operations are allowed
         */
        public void HardcodedGetItemConfigSettings(Item ItemObj, out IDictionary<string, string> ItemConfigDict, out bool IsEditAllowed, out bool IsClaimAllowed, out bool ClaimAsNewGeneration, out bool CreateNewGenAtUpdate)
        {
            // Rules run in sequence and each may overwrite earlier flags. The released-item rule
            // comes after the standard part and template file checks and can set IsClaimAllowed
            // back to true. The superseded, reconnect and foreign-owner rules after it clear edit
            // and claim again.
            ItemConfigDict = new Dictionary<string, string>();
            // In the Aras IOM, getLockStatus returns 0 for unlocked, 1 for locked by the current
            // user and 2 for locked by another user. So only the user's own lock starts with edit
            // allowed, only an unlocked item starts with claim allowed, and a foreign lock gets
            // neither.
            var lockStatus = ItemObj.getLockStatus();
            IsEditAllowed = (lockStatus == 1);
            IsClaimAllowed = (lockStatus == 0);
            ClaimAsNewGeneration = false;
            // Standard parts are closed to edit and claim unless the current user is a standard
            // part admin; template files below follow the same pattern with their own admin check.
            if (ItemIsStandardPart(ItemObj) && !IsUserStandardPartAdmin())
            {	// non-norm users have no permissions on these items in Aras
                IsEditAllowed = false;
                IsClaimAllowed = false;
            }
            if (ItemIsTemplateFile(ItemObj) && !IsUserTemplateFileAdmin())
            {	// non template file admin users have no permissions on these items in Aras
                IsEditAllowed = false;
                IsClaimAllowed = false;
            }
            // overrides for new genealogy logic
            var storeAsNewGenerationOverride = false;
            // A released item with no source_id cannot be edited. It may be claimed as a new
            // generation only when flexible item info is switched on. The override flag set here
            // later forces ClaimAsNewGeneration and CreateNewGenAtUpdate to true.
            if ((ItemObj.getProperty("is_released") == "1") && string.IsNullOrEmpty(ItemObj.getProperty("source_id")))
            {	// currently not possible to store/update(edit) these items, initial checkout required
                if (FlexibleItemInfoIsSwitchedOn())
                {	// simply allowing claiming, which implies update generation
                    IsClaimAllowed = true;
                    ClaimAsNewGeneration = true;
                }
                else
                {
                    IsClaimAllowed = false;
                    ClaimAsNewGeneration = false;
                }
                IsEditAllowed = false;
                storeAsNewGenerationOverride = true;
            }
            // Superseded items lose both permissions regardless of any earlier rule, including a
            // claim granted by the released-item rule.
            if (ItemIsSuperseded(ItemObj))
            {	// currently not possible to store/update(edit) these items, creating a generation
                // required (we could call this an ALWAYS generation at the time)
                IsEditAllowed = false;
                IsClaimAllowed = false;
            }
            // In a reconnect session every item is closed to edit and claim.
            if (Reconnect)
            {
                IsEditAllowed = false;
                IsClaimAllowed = false;
            }

            // An item with no source_id that is neither a part nor a design table is closed when
            // its external owner attribute differs from the current client's owner. For example,
            // an item owned by NX is closed in a CATIA session, and so is any item when the client
            // is unknown and the owner is "-".
            if ((string.IsNullOrEmpty(ItemObj.getProperty("source_id"))) 
                && (!IsPart(ItemObj.getType()) && (!IsDesignTable(ItemObj.getType())) 
                && (GetExternalOwnerFromCadClient(null) != ItemObj.getProperty(GetExternalOwnerAttrName()))))
            {
                IsEditAllowed = false;
                IsClaimAllowed = false;
                ClaimAsNewGeneration = false;
            }

            // Environment attribute checks run only while at least one permission survives, and
            // they may still change all three flags through the ref parameters.
            if (IsEditAllowed || IsClaimAllowed)
            {	// these checks doesn't make sense for no edit/claim allowed items
                CheckForEnvironmentAttributes(ItemObj, ref IsEditAllowed, ref IsClaimAllowed, ref ClaimAsNewGeneration);
            }

            // Passing "" as the second argument gives an empty string instead of null when the
            // item has no item_number.
            ItemConfigDict.Add("ItemNumber", ItemObj.getProperty("item_number",""));
            ItemConfigDict.Add("Type", ItemObj.getType());
            ItemConfigDict.Add("Id", ItemObj.getID());
            // override settings of store behavior for released generations
            var storeAsNewGenByPreCondition = !storeAsNewGenerationOverride;
            // When the released-item override fired, ClaimAsNewGeneration is set to true even if
            // IsClaimAllowed ended up false, for example with flexible item info switched off.
            if (!storeAsNewGenByPreCondition)
            {
                ClaimAsNewGeneration = true;
            }
            bool storeAsNewGenByItemAttr = ItemObj.getProperty("pwb_claimed_is_new_gen") == "1";
            // Worked cases: a released item with no source_id makes the precondition flag false,
            // so CreateNewGenAtUpdate is true. In every other case it is the inverse of
            // pwb_claimed_is_new_gen: "1" gives false, any other value (including empty) gives
            // true.
            var storeByUpdateOfCurrentVersion = !storeAsNewGenByPreCondition || !storeAsNewGenByItemAttr;

            // if (ClaimAsNewGeneration == false) its value now indicates how the object may be stored
            // (see the inverted meaning for the PDM API parameter CreateNewGenAtUpdate)
            CreateNewGenAtUpdate = storeByUpdateOfCurrentVersion;

            // Booleans are written as lowercase "true"/"false" strings. The dictionary is new on
            // each call, so these Add calls cannot collide.
            ItemConfigDict.Add("IsEditAllowed", IsEditAllowed.ToString().ToLower());
            ItemConfigDict.Add("IsClaimAllowed", IsClaimAllowed.ToString().ToLower());
            ItemConfigDict.Add("ClaimAsNewGeneration", ClaimAsNewGeneration.ToString().ToLower());
            ItemConfigDict.Add("CreateNewGenAtUpdate", CreateNewGenAtUpdate.ToString().ToLower());
        }

        /// <summary>
        /// Wraps each "o" child element of the request in an ObjectInputData, in the order XmlUtil
        /// returns them; a request without such elements yields an empty list.
        /// </summary>
        private static void GetInputObjListFromRequest(XmlElement RequestFunctionElement, out List<ObjectInputData> InputObjList)
        {
            var xmlUtilObj = new XmlUtil();

            var objsArray = xmlUtilObj.GetChildXmlElements(RequestFunctionElement, "o");

            InputObjList = new List<ObjectInputData>();

            foreach (var sObjNode in objsArray)
            {
                InputObjList.Add(new ObjectInputData(sObjNode));
            }
        }

        /// <summary>
        /// Resolves one default CATIA template document and adds its "type|id|fileId" triple to
        /// SessionInfo. Only the three Default*TemplateFileName attribute names are handled; any
        /// other name is logged and returns without touching SessionInfo.
        /// </summary>
        public void CheckForDefaultTemplateFileInfo(QueryUtil QueryUtilObj, string AttrName, string AttrValue, ref IDictionary<string, string> SessionInfo)
        {
            const string currentCatPrtTemplateFileNameAttr = "DefaultCatPrtTemplateFileName";
            const string currentCatProductTemplateFileNameAttr = "DefaultCatPrdTemplateFileName";
            const string currentCatDrawingTemplateFileNameAttr = "DefaultCatDrwTemplateFileName";

            string itemTypeStr;
            var pageSize = 0;
            IDictionary<string, string> queryFilterDict = new Dictionary<string, string>();

            string templateAttrName;
            string templateAttrValue;
            // Every query filters on the template attribute and value from
            // GetTemplateAttributeInfo, plus the CAD file part number attribute equal to
            // AttrValue.
            GetTemplateAttributeInfo(out templateAttrName, out templateAttrValue);
            queryFilterDict.Add(templateAttrName, templateAttrValue);

            var cadFilePartNumberAttr = GetCadFilePartNumberAttr();

            _Log.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> " + AttrName + "'/'" + AttrValue + "'", true);

            if (AttrName.Equals(currentCatPrtTemplateFileNameAttr))
            {
                // The item type to query is read from the session dictionary entry for the
                // matching CATIA document kind.
                itemTypeStr = GetSessionInfoDictionary()["CATPartType"];
                queryFilterDict.Add(cadFilePartNumberAttr, AttrValue);
            }
            else if (AttrName.Equals(currentCatProductTemplateFileNameAttr))
            {
                itemTypeStr = GetSessionInfoDictionary()["CATProductType"];
                queryFilterDict.Add(cadFilePartNumberAttr, AttrValue);
            }
            else if (AttrName.Equals(currentCatDrawingTemplateFileNameAttr))
            {
                itemTypeStr = GetSessionInfoDictionary()["CATDrawingType"];
                queryFilterDict.Add(cadFilePartNumberAttr, AttrValue);
            }
            else
            {
                _Log.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> ignoring attribute name '" + AttrName + "'", true);

                return;
            }
            
            var queryItem = QueryUtilObj.PerformQuery(itemTypeStr, pageSize, queryFilterDict, true, "");

            var typeStr = "-";
            var idStr = "-";
            var fileIdStr = "-";

            // Anything other than exactly one hit leaves all three fields at "-", so a missing or
            // ambiguous template yields "-|-|-".
            if (!queryItem.isError())
            {
                var resultCount = queryItem.getItemCount();
                if (resultCount != 1)
                {
                    _Log.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> query for default template documents -> Count == '" + resultCount + "' != 1 !", true);
                }
                else
                {
                    var cadDoc = queryItem.getItemByIndex(0);
                    var fileItem = _ArasUtilObj.GetFileOfCadDoc(_InnovatorObj, cadDoc);
                    // A found document without a file still records its type and ID, giving
                    // "type|id|-".
                    if (fileItem == null)
                    {
                        _Log.WriteLine("PdmSessionInfo.CheckForDefaultTemplateFileInfo -> FileItem == null !", true);
                    }
                    typeStr = cadDoc.getType();
                    idStr = cadDoc.getID();
                    fileIdStr = (fileItem != null)?fileItem.getID():"-";
                }
            }
            else
            {
                _Log.WriteLine("error:" + queryItem.getErrorString(), true);
            }

            // The output key drops the "FileName" part of the input name, e.g.
            // "DefaultCatDrwTemplateFileName" becomes "DefaultCatDrwTemplate".
            if (AttrName.Equals(currentCatPrtTemplateFileNameAttr))
            {
                SessionInfo.Add("DefaultCatPrtTemplate", typeStr + "|" + idStr + "|" + fileIdStr);
            }
            else if (AttrName.Equals(currentCatProductTemplateFileNameAttr))
            {
                SessionInfo.Add("DefaultCatPrdTemplate", typeStr + "|" + idStr + "|" + fileIdStr);
            }
            else if (AttrName.Equals(currentCatDrawingTemplateFileNameAttr))
            {
                SessionInfo.Add("DefaultCatDrwTemplate", typeStr + "|" + idStr + "|" + fileIdStr);
            }
        }

        /// <summary>
        /// ReturnOnlySimpleStrAttrs overrides the configured set: while it is true, every attribute
        /// is reported as single-line.
        /// </summary>
        public bool IsMultiLineAttribute(string Name)
        {
            if (ReturnOnlySimpleStrAttrs)
            {
                return false;
            }
            if (GetMultiLineAttrNameSet().Contains(Name))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switch consulted by IsMultiLineAttribute; while it is true, no attribute counts as
        /// multi-line.
        /// </summary>
        public bool ReturnOnlySimpleStrAttrs { get; set; }

        /// <summary>
        /// Looks up a Revision item by keyed_name and returns its revision string. Zero or several
        /// matches, a query error or an exception are logged and yield an empty string.
        /// </summary>
        private string GetPartRevisionsString(string PartRevisionItemName)
        {
            _Log.WriteLine("PdmSessionInfo.GetPartRevisionsString -> PartRevisionItemName:'" + PartRevisionItemName + "'", true);
            IDictionary<string, string> keyedName = new Dictionary<string, string>{{"keyed_name", PartRevisionItemName}};
            var queryUtil = new QueryUtil(_InnovatorObj, this, _Log);
            try
            {
                var resultItem = queryUtil.PerformQuery("Revision", 10, keyedName, true, "");

                if (!resultItem.isError())
                {
                    var count = resultItem.getItemCount();
                    if (count != 1)
                    {
                        _Log.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Count == '" + count + "' != 1 !", true);
                    }
                    else
                    {
                        var revisionsStr = resultItem.getItemByIndex(0).getProperty("revision");
                        _Log.WriteLine("RevisionString:'" + revisionsStr + "'", true);
                        return revisionsStr;
                    }
                }
                else
                {
                    _Log.WriteLine("PdmSessionInfo.GetPartRevisionsString -> " + resultItem.getErrorString(), true);
                }
            }
            catch (Exception ex)
            {
                _Log.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Exception: '{0}'", new object[] { ex.Message });
                _Log.WriteLine("PdmSessionInfo.GetPartRevisionsString -> Stack Trace: {0}", new object[] { ex.StackTrace });
            }
            return "";
        }

        /// <summary>
        /// Finds the default permission of an ItemType by name. It returns null when the ItemType
        /// query yields null, an error or a collection, or when no Allowed Permission row marked
        /// is_default "1" has a related item.
        /// </summary>
        private Item GetDefaultPermissionItemForItemType(string ItemTypeStr)
        {
            var itemTypeItemObj = _InnovatorObj.newItem("ItemType", "get");
            itemTypeItemObj.setProperty("name", ItemTypeStr);
            var itemTypeItemItem = itemTypeItemObj.apply();
            if (itemTypeItemItem == null)
            {
                _Log.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + ItemTypeStr + ") -> ItemTypeItem == null", true);
                return null;
            }
            if (itemTypeItemItem.isError())
            {
                _Log.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + ItemTypeStr + ") -> ItemTypeItem is error:'" + itemTypeItemItem.getErrorString() + "'", true);
                return null;
            }
            if (itemTypeItemItem.isCollection())
            {
                _Log.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + ItemTypeStr + ") -> ItemTypeItem is collection !", true);
                return null;
            }
            var expandUtilObj = new ExpandUtil(_ArasUtilObj);
            var allowedPermissionList = expandUtilObj.GetRelatedItems(_InnovatorObj, itemTypeItemItem.getID(), "Allowed Permission");
            // The first Allowed Permission row with is_default "1" and a non-null related item
            // wins; further defaults are not examined.
            foreach (var allowedPermissionItem in allowedPermissionList)
            {
                if (allowedPermissionItem.getProperty("is_default").Equals("1"))
                {
                    var permissionItem = allowedPermissionItem.getRelatedItem();
                    if (permissionItem != null)
                    {
                        _Log.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + ItemTypeStr + ") -> default permission item:'" + permissionItem.node.OuterXml + "'", true);

                        return permissionItem;
                    }
                }
            }
            _Log.WriteLine("PdmSessionInfo.GetDefaultPermissionItemForItemType (" + ItemTypeStr + ") -> could not retrieve default permission item !", true);
            return null;
        }

        /// <summary>
        /// The given value is only a default: when the active configuration has a setting with the
        /// same name, that setting is stored instead. SetActiveConfigSetting can therefore override
        /// later calls.
        /// </summary>
        public void SetSessionAttribute(string AttrName, string AttrValue)
        {
            AddToSessionInfoHashtable(AttrName, AttrValue);
        }

        /// <summary>
        /// Uses the session key as the configuration setting name as well.
        /// </summary>
        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, string DefaultValue)
        {
            AddToSessionInfoHashtable(SessionInfoSettingAttrName, SessionInfoSettingAttrName, DefaultValue);
        }
        /// <summary>
        /// Upsert: the configured value, or DefaultValue when the configuration lacks the setting,
        /// replaces an existing entry or is added as a new one. A configured empty string still
        /// counts as present, since only null falls back.
        /// </summary>
        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, string ConfigAttrName, string DefaultValue)
        {
            var activeConfigSettingStr = GetActiveConfigSetting(ConfigAttrName);
            if (activeConfigSettingStr == null)
            {
                if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(SessionInfoSettingAttrName))
                {
                    _SessionInfoDataObj.SessionInfoHashtable[SessionInfoSettingAttrName] = DefaultValue;
                }
                else
                {
                    _SessionInfoDataObj.AddToSessionInfoHashtable(SessionInfoSettingAttrName, DefaultValue);
                }
            }
            else
            {
                if (_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(SessionInfoSettingAttrName))
                {
                    _SessionInfoDataObj.SessionInfoHashtable[SessionInfoSettingAttrName] = activeConfigSettingStr;
                }
                else
                {
                    _SessionInfoDataObj.AddToSessionInfoHashtable(SessionInfoSettingAttrName, activeConfigSettingStr);
                }
            }
        }

        // bool version
        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, bool DefaultValue)
        {
            // Uses the session key as the configuration setting name as well.
            AddToSessionInfoHashtable(SessionInfoSettingAttrName, SessionInfoSettingAttrName, DefaultValue);
        }
        /// <summary>
        /// Boolean variant: the configured string is honoured only when it equals TRUE or FALSE
        /// exactly. Any other non-empty value is logged and ignored, and the result is stored as
        /// the TRUE or FALSE string. Unlike the string variant, it adds without first testing for
        /// an existing key.
        /// </summary>
        private void AddToSessionInfoHashtable(string SessionInfoSettingAttrName, string ConfigAttrName, bool DefaultValue)
        {
            var value = DefaultValue;
            var activeConfigSettingStr = GetActiveConfigSetting(ConfigAttrName);
            if (!_ArasUtilObj.IsNullOrEmpty(activeConfigSettingStr))
            {
                if (TRUE == activeConfigSettingStr)
                {
                    value = true;
                }
                else if (FALSE == activeConfigSettingStr)
                {
                    value = false;
                }
                else
                {
                    _Log.WriteLine("Invalid session value '{0}' for setting '{1}' not used!", new object[] { activeConfigSettingStr, ConfigAttrName });
                }
            }
            _SessionInfoDataObj.AddToSessionInfoHashtable(SessionInfoSettingAttrName, (value ? TRUE : FALSE));
        }

        /// <summary>
        /// Finds the file extension for a PDM class by matching "/main/sub" against the ends of the
        /// configured type values, first match in the order written. The result is cached in the
        /// session table under that key, and later calls return the cached value.
        /// </summary>
        public string GetExtensionByClass(string pdmMainClass, string pdmSubClass)
        {
            var key = "/" + pdmMainClass + "/" + pdmSubClass;
            string retVal = string.Empty;

            try
            {
                var cadClient = GetCadClient();
                // Clients other than CATIA and Creo leave retVal empty, so the method logs and
                // returns "".
                if (cadClient == CadClientCatia)
                {
                    if (_SessionInfoDataObj.SessionInfoHashtable["CATPartType"].EndsWith(key))
                    {
                        retVal = "CATPart";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATProductType"].EndsWith(key))
                    {
                        retVal = "CATProduct";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATDrawingType"].EndsWith(key))
                    {
                        retVal = "CATDrawing";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATCgrType"].EndsWith(key))
                    {
                        retVal = "cgr";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATV4ModelType"].EndsWith(key))
                    {
                        retVal = "model";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CMIArchiveType"].EndsWith(key))
                    {
                        retVal = "CMIArchive";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATDesignTableType"].EndsWith(key))
                    {
                        retVal = "xlsx";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CatalogType"].EndsWith(key))
                    {
                        retVal = "catalog";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATProcessType"].EndsWith(key))
                    {
                        retVal = "CATProcess";
                    }
                    else if (!_ArasUtilObj.IsNullOrEmpty(_SessionInfoDataObj.SessionInfoHashtable["GenericShapeType1"])
                      && _SessionInfoDataObj.SessionInfoHashtable["GenericShapeType1"].EndsWith(key))
                    {
                        retVal = _SessionInfoDataObj.SessionInfoHashtable["GenericShapeExtension1"];
                    }
                    else if (!_ArasUtilObj.IsNullOrEmpty(_SessionInfoDataObj.SessionInfoHashtable["GenericShapeType2"])
                      && _SessionInfoDataObj.SessionInfoHashtable["GenericShapeType2"].EndsWith(key))
                    {
                        retVal = _SessionInfoDataObj.SessionInfoHashtable["GenericShapeExtension2"];
                    }
                    else if (!_ArasUtilObj.IsNullOrEmpty(_SessionInfoDataObj.SessionInfoHashtable["GenericShapeType3"])
                      && _SessionInfoDataObj.SessionInfoHashtable["GenericShapeType3"].EndsWith(key))
                    {
                        retVal = _SessionInfoDataObj.SessionInfoHashtable["GenericShapeExtension3"];
                    }
                    else if (!_ArasUtilObj.IsNullOrEmpty(_SessionInfoDataObj.SessionInfoHashtable["GenericShapeType4"])
                      && _SessionInfoDataObj.SessionInfoHashtable["GenericShapeType4"].EndsWith(key))
                    {
                        retVal = _SessionInfoDataObj.SessionInfoHashtable["GenericShapeExtension4"];
                    }
                    else if (!_ArasUtilObj.IsNullOrEmpty(_SessionInfoDataObj.SessionInfoHashtable["GenericShapeType5"])
                      && _SessionInfoDataObj.SessionInfoHashtable["GenericShapeType5"].EndsWith(key))
                    {
                        retVal = _SessionInfoDataObj.SessionInfoHashtable["GenericShapeExtension5"];
                    }
                }
                else if (cadClient == CadClientCreo)
                {
                    var prefix = "Mechanical/creo_";
                    // Creo reuses the CATIA type keys for part, assembly and drawing. Any other
                    // subclass starting with "Mechanical/creo_" yields its remainder, e.g.
                    // "Mechanical/creo_neu" gives "neu".
                    if (_SessionInfoDataObj.SessionInfoHashtable["CATPartType"].EndsWith(key))
                    {
                        retVal = "prt";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATProductType"].EndsWith(key))
                    {
                        retVal = "asm";
                    }
                    else if (_SessionInfoDataObj.SessionInfoHashtable["CATDrawingType"].EndsWith(key))
                    {
                        retVal = "drw";
                    }
                    else if (pdmSubClass.StartsWith(prefix))
                    {
                        retVal = pdmSubClass.Substring(prefix.Length);
                    }
                }
            }
            catch (NullReferenceException ex)
            {
                // A null value in any consulted type entry surfaces as a NullReferenceException,
                // which is logged and turned into an ArgumentException for the caller.
                _Log.WriteLine("Erroneous type configuration.", new object[] { ex });
                throw new ArgumentException("Erroneous type configuration.");
            }

            if (_ArasUtilObj.IsNullOrEmpty(retVal))
            {
                _Log.WriteLine("PdmSessionInfo.GetExtensionByClass -> Wrong PDM class type:'" + key + "'", true);
                return "";
            }
            else
            {
                // Only the first successful derivation is cached. An existing entry under the key
                // is returned unchanged even if the types now map to another extension.
                if (!_SessionInfoDataObj.SessionInfoHashtable.ContainsKey(key))
                {
                    // A configuration setting named like the key without its leading slash, e.g.
                    // "Main/Sub", takes precedence over the derived extension.
                    var activeConfigSettingStr = GetActiveConfigSetting(key.Substring(1));
                    if (!_ArasUtilObj.IsNullOrEmpty(activeConfigSettingStr))
                    {
                        AddToSessionInfoHashtable(key, activeConfigSettingStr);
                    }
                    else
                    {
                        AddToSessionInfoHashtable(key, retVal);
                    }
                }
            }
            return _SessionInfoDataObj.SessionInfoHashtable[key];
        }

        /// <summary>
        /// Returns null when the active configuration lacks the setting; a stored empty string
        /// comes back as "".
        /// </summary>
        public string GetActiveConfigSetting(string SettingAttrName)
        {
            string resultValue;
            if (!_SessionInfoDataObj.ActiveConfigurationObj.Settings.TryGetValue(SettingAttrName, out resultValue))
            {
                return null;
            }
            return resultValue;
        }

        /// <summary>
        /// Upsert into the active configuration. Values set here are picked up by later
        /// AddToSessionInfoHashtable and GetExtensionByClass calls, but entries already in the
        /// session table are not refreshed.
        /// </summary>
        public void SetActiveConfigSetting(string SettingAttrName, string SettingAttrValue)
        {
            var settings = _SessionInfoDataObj.ActiveConfigurationObj.Settings;
            if (settings.ContainsKey(SettingAttrName))
            {
                settings[SettingAttrName] = SettingAttrValue;
            }
            else
            {
                settings.Add(SettingAttrName, SettingAttrValue);
            }
        }

        public List<StandardAttribute> GetStandardAttrMappings()
        {
            return _SessionInfoDataObj.ActiveConfigurationObj.StandardAttributes;
        }

        /// <summary>
        /// A null or empty group returns the configuration's full user attribute list. Otherwise a
        /// new list holds, in their original order, the entries with no group and those whose group
        /// equals the argument exactly (ordinal, case-sensitive).
        /// </summary>
        public List<UserDefAttribute> GetUserDefAttrMappings(string AttributeMappingGoup = "")
        {
            if ((AttributeMappingGoup != null) && (AttributeMappingGoup != ""))
            {
                var attributeMappingDefList = new List<UserDefAttribute>();
                for (var i = 0; i < _SessionInfoDataObj.ActiveConfigurationObj.UserAttributes.Count; i++)
                {
                    if (_SessionInfoDataObj.ActiveConfigurationObj.UserAttributes[i].Group == null)
                    {// no group was specified attribute available in all groups
                        attributeMappingDefList.Add(_SessionInfoDataObj.ActiveConfigurationObj.UserAttributes[i]);
                    }
                    else if (_SessionInfoDataObj.ActiveConfigurationObj.UserAttributes[i].Group.Equals(AttributeMappingGoup))
                    {// group matches return attributemapping
                        attributeMappingDefList.Add(_SessionInfoDataObj.ActiveConfigurationObj.UserAttributes[i]);
                    }

                }
                return attributeMappingDefList;
            }
            return _SessionInfoDataObj.ActiveConfigurationObj.UserAttributes;
        }
    }
}
